// Stand-in for Unity's XR input and the Input System keyboard (stubs/). There is no headset or
// keyboard: a host or test sets the controller features and presses keys, and the plugins read
// them back through Unity's calls. Not Unity's code.
using System.Collections.Generic;

namespace UnityEngine.XR
{
    public enum XRNode { LeftEye, RightEye, CenterEye, Head, LeftHand, RightHand, GameController, TrackingReference, HardwareTracker }

    /// <summary>A named feature of a device, typed by its value.</summary>
    public struct InputFeatureUsage<T>
    {
        public string name { get; }
        public InputFeatureUsage(string usageName) { name = usageName; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> gripButton = new InputFeatureUsage<bool>("GripButton");
        public static readonly InputFeatureUsage<bool> triggerButton = new InputFeatureUsage<bool>("TriggerButton");
        public static readonly InputFeatureUsage<float> grip = new InputFeatureUsage<float>("Grip");
        public static readonly InputFeatureUsage<float> trigger = new InputFeatureUsage<float>("Trigger");
        public static readonly InputFeatureUsage<Quaternion> deviceRotation = new InputFeatureUsage<Quaternion>("DeviceRotation");
    }

    /// <summary>What a device's haptics can do.</summary>
    public struct HapticCapabilities { public bool supportsImpulse { get; internal set; } }

    /// <summary>A tracked device at an XR node. It reports the features a host has set on it;
    /// a node with none set is not connected.</summary>
    public struct InputDevice
    {
        readonly XRNode node;
        internal InputDevice(XRNode node) { this.node = node; }
        Dictionary<string, object> Features => InputDevices.State(node);
        public bool isValid => Features.Count > 0;
        bool TryGet<T>(InputFeatureUsage<T> usage, out T value)
        {
            value = default;
            if (!Features.TryGetValue(usage.name, out var v) || v is not T typed) return false;
            value = typed; return true;
        }
        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value) => TryGet(usage, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<float> usage, out float value) => TryGet(usage, out value);
        public bool TryGetFeatureValue(InputFeatureUsage<Quaternion> usage, out Quaternion value) => TryGet(usage, out value);
        /// <summary>Host side: sets what the device reports for a feature.</summary>
        public void SetFeatureValue<T>(InputFeatureUsage<T> usage, T value) => Features[usage.name] = value;
        public bool TryGetHapticCapabilities(out HapticCapabilities capabilities)
        {
            capabilities = new HapticCapabilities { supportsImpulse = isValid };
            return isValid;
        }
        /// <summary>Records the impulse; the stand-in has no motor.</summary>
        public bool SendHapticImpulse(uint channel, float amplitude, float duration)
        {
            if (!isValid) return false;
            InputDevices.impulses[node] = amplitude;
            return true;
        }
    }

    public static class InputDevices
    {
        static readonly Dictionary<XRNode, Dictionary<string, object>> state = new Dictionary<XRNode, Dictionary<string, object>>();
        internal static readonly Dictionary<XRNode, float> impulses = new Dictionary<XRNode, float>();
        internal static Dictionary<string, object> State(XRNode node)
        {
            if (!state.TryGetValue(node, out var features)) state[node] = features = new Dictionary<string, object>();
            return features;
        }
        public static InputDevice GetDeviceAtXRNode(XRNode node) => new InputDevice(node);
        /// <summary>Host side: disconnects every device.</summary>
        public static void Clear() { state.Clear(); impulses.Clear(); }
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>A key; a host presses it for the next frame.</summary>
    public sealed class KeyControl
    {
        int pressedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        /// <summary>Host side: the key goes down in the next frame.</summary>
        public void Press() => pressedFrame = Time.frameCount + 1;
    }

    /// <summary>The desktop keyboard.</summary>
    public sealed class Keyboard
    {
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl vKey { get; } = new KeyControl();
    }
}
