/*
 * Replaces another plugin's grip test and disk-grab step with Harmony prefixes, and reads the
 * game's controller values through reflection. Install finds the ControllerInputPoller type and
 * patches Grip and UpdateDisk. Uninstall removes the patches registered under this Harmony id.
 * GripPrefix and Trigger read the poller's float axes first and fall back to Unity XR device
 * features. DiskPrefix re-points the plugin's hand anchors and lets TormeroUpgrade claim input. It
 * also writes a diagnostic file at most once every two seconds, and starts a hold when a gripping
 * hand is within 0.32 units of the disk.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.XR;

namespace TormeroDeskFix
{
    internal static class GrabFix
    {
        private static Harmony harmony;
        private static Type poller;
        /// <summary>
        /// Unscaled time before which DiskPrefix skips writing diagnostics; it starts at zero, so
        /// the first eligible call writes.
        /// </summary>
        private static float nextDiagnostic;
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

        /// <summary>
        /// Accepts either an instance or a Type; for a Type it reads the static member with a null
        /// target. Fields win over properties, and a null object or missing member yields null, so
        /// chained reads end in null instead of throwing.
        /// </summary>
        private static object Read(object o, string n)
        {
            if (o == null) return null;
            Type t = o as Type ?? o.GetType();
            FieldInfo f = t.GetField(n, Flags);
            if (f != null) return f.GetValue(o is Type ? null : o);
            PropertyInfo p = t.GetProperty(n, Flags);
            return p == null ? null : p.GetValue(o is Type ? null : o, null);
        }

        /// <summary>
        /// Only fields are set, and a missing field is ignored; a value of an incompatible type
        /// makes SetValue throw.
        /// </summary>
        private static void Write(object o, string n, object v)
        {
            FieldInfo f = o.GetType().GetField(n, Flags);
            if (f != null) f.SetValue(o, v);
        }

        /// <summary>
        /// Returns the first type with this exact full name among the assemblies loaded at call
        /// time, or null.
        /// </summary>
        private static Type Find(string n)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = a.GetType(n);
                if (t != null) return t;
            }
            return null;
        }

        internal static void Install()
        {
            poller = Find("ControllerInputPoller");
            harmony = new Harmony("com.tormero.integrated.grab");
            Type s = typeof(Tormero.TormeroPlugin);
            MethodInfo grip = AccessTools.Method(s, "Grip");
            MethodInfo disk = AccessTools.Method(s, "UpdateDisk");
            // Both targets are checked before either is patched, so a failure leaves nothing half
            // installed.
            if (grip == null || disk == null) throw new MissingMethodException("TORMERO grip methods missing");
            harmony.Patch(grip, prefix: new HarmonyMethod(typeof(GrabFix), "GripPrefix"));
            harmony.Patch(disk, prefix: new HarmonyMethod(typeof(GrabFix), "DiskPrefix"));
        }

        internal static void Uninstall()
        {
            if (harmony != null) harmony.UnpatchAll(harmony.Id);
        }

        /// <summary>
        /// Returning false skips the original Grip and uses __result instead. For example, a poller
        /// reading of 0.5 gives true and 0.45 gives false. When neither the poller nor the XR grip
        /// feature gives a value, returning true lets the original run.
        /// </summary>
        private static bool GripPrefix(XRNode __0, ref bool __result)
        {
            object p = Read(poller, "instance");
            // Every node other than LeftHand is treated as the right hand.
            string side = __0 == XRNode.LeftHand ? "left" : "right";
            object value = Read(p, side + "ControllerGripFloat");
            if (value is float)
            {
                __result = (float)value > 0.45f;
                return false;
            }
            InputDevice d = InputDevices.GetDeviceAtXRNode(__0);
            float grip;
            if (d.TryGetFeatureValue(CommonUsages.grip, out grip))
            {
                __result = grip > 0.45f;
                return false;
            }
            return true;
        }

        /// <summary>
        /// A hand of 0 means left and any other value means right. The 0.55 threshold applies to
        /// both the poller value and the analog XR trigger. With neither available, the digital
        /// trigger button decides, and the result is false if that is missing too.
        /// </summary>
        internal static bool Trigger(int hand)
        {
            object p = Read(poller, "instance");
            object v = Read(p, (hand == 0 ? "left" : "right") + "ControllerIndexFloat");
            if (v is float) return (float)v > 0.55f;
            InputDevice d = InputDevices.GetDeviceAtXRNode(hand == 0 ? XRNode.LeftHand : XRNode.RightHand);
            float x;
            if (d.TryGetFeatureValue(CommonUsages.trigger, out x)) return x > 0.55f;
            bool b;
            return d.TryGetFeatureValue(CommonUsages.triggerButton, out b) && b;
        }

        /// <summary>
        /// Turns a Transform, any Component or a GameObject into its Transform; anything else, null
        /// included, gives null.
        /// </summary>
        private static Transform AsTransform(object o)
        {
            Transform t = o as Transform;
            if (t != null) return t;
            Component c = o as Component;
            if (c != null) return c.transform;
            GameObject g = o as GameObject;
            return g == null ? null : g.transform;
        }

        /// <summary>
        /// __0 and __1 are the left and right grip flags passed by reference, so changes made here
        /// reach the original UpdateDisk. Only a claim by AdventureDiskInput skips the original;
        /// every other path returns true after preparing fields.
        /// </summary>
        private static bool DiskPrefix(object __instance, ref bool __0, ref bool __1)
        {
            object tagger = Read(Find("GorillaTagger"), "Instance");
            // The game's hand transforms are preferred; the plugin's own left and right fields
            // serve only as a fallback and are then written back as they were.
            Transform leftAnchor = AsTransform(Read(tagger, "leftHandTransform")) ?? AsTransform(Read(__instance, "left"));
            Transform rightAnchor = AsTransform(Read(tagger, "rightHandTransform")) ?? AsTransform(Read(__instance, "right"));
            if (leftAnchor != null) Write(__instance, "left", leftAnchor);
            if (rightAnchor != null) Write(__instance, "right", rightAnchor);
            // Menu and phone reservation run first, so any change they make to the flags is seen
            // by AdventureDiskInput and by the grab test below.
            TormeroUpgrade.ReserveMenuInput(ref __0, ref __1);
            TormeroUpgrade.ReservePhoneInput(__instance, ref __0, ref __1);
            if (TormeroUpgrade.AdventureDiskInput(ref __0, ref __1)) return false;
            GameObject disk = Read(__instance, "disk") as GameObject;
            if (disk == null) return true;
            if (Time.unscaledTime > nextDiagnostic)
            {
                nextDiagnostic = Time.unscaledTime + 2f;
                // Any failure while building or writing the report is swallowed, so the grab logic
                // after it still runs.
                try
                {
                    string text = "TORMERO integrated grip fix 1.0.4" + "\nGame grip input present: " + (Read(Read(poller, "instance"), "leftControllerGripFloat") is float).ToString() + "\nLeft grip: " + __0.ToString() + "; right grip: " + __1.ToString() + "\nLeft hand: " + (leftAnchor == null ? "missing" : leftAnchor.name + "; distance " + Vector3.Distance(leftAnchor.position, disk.transform.position).ToString("F3")) + "\nRight hand: " + (rightAnchor == null ? "missing" : rightAnchor.name + "; distance " + Vector3.Distance(rightAnchor.position, disk.transform.position).ToString("F3")) + "\nHolding: " + Read(__instance, "held")?.ToString();
                    string folder = System.IO.Path.Combine(Paths.GameRootPath, "Tormero");
                    System.IO.Directory.CreateDirectory(folder);
                    // The file is overwritten each time and holds only the latest snapshot.
                    System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "GrabDiagnostics.txt"), text);
                }
                catch { }
            }
            // An existing hold is left entirely to the original method.
            if (Read(__instance, "held") is bool && (bool)Read(__instance, "held")) return true;
            Write(__instance, "prevLeftGrip", false);
            Write(__instance, "prevRightGrip", false);
            Transform holder = null;
            // Example: with both hands gripping, left at 0.30 and right at 0.20, left is taken
            // first and right then replaces it as nearer. A distance of exactly 0.32 still
            // qualifies, and on a tie the left hand keeps the hold.
            if (__0 && leftAnchor != null && Vector3.Distance(leftAnchor.position, disk.transform.position) <= 0.32f) holder = leftAnchor;
            if (__1 && rightAnchor != null && Vector3.Distance(rightAnchor.position, disk.transform.position) <= 0.32f)
                if (holder == null || Vector3.Distance(rightAnchor.position, disk.transform.position) < Vector3.Distance(holder.position, disk.transform.position)) holder = rightAnchor;
            if (holder == null) return true;
            // The grab state is set before the original runs: previousHand is seeded with the
            // holder's current position, throw velocity is zeroed, and flight and the menu are
            // turned off.
            Write(__instance, "held", true);
            Write(__instance, "holder", holder);
            Write(__instance, "previousHand", holder.position);
            Write(__instance, "throwVelocity", Vector3.zero);
            Write(__instance, "flight", false);
            Write(__instance, "menuOpen", false);
            GameObject menu = Read(__instance, "menu") as GameObject;
            if (menu != null) menu.SetActive(false);
            Write(__instance, "status", "Disk grabbed — release to open hologram");
            return true;
        }
    }
}
