// Example host (stubs/): the part of BepInEx's loader the TORMERO plugins need (find plugin
// classes, order them by dependency, add them to a manager object so their config, logger and
// Awake run) and a stand-in for the game: a ground level and the player's head camera and hands
// (GorillaTagger). Frames run on the Unity stand-in's Engine loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.XR;

/// <summary>Stand-in for the game's player object, which the plugins find by name and read by
/// reflection: its static Instance and the two hand transforms.</summary>
public sealed class GorillaTagger : MonoBehaviour
{
    public static GorillaTagger Instance;
    public Transform leftHandTransform, rightHandTransform;
    void Awake() { Instance = this; }
}

namespace ExampleHost
{
    /// <summary>A game session: the level, the player and the loaded plugins.</summary>
    public sealed class GameHost
    {
        /// <summary>The stump ledge where the desk stands by default; the ground there lies 10 cm
        /// below the desk's stored height.</summary>
        public static readonly Vector3 Ledge = new Vector3(-62.832592f, 11.82374f, -83.421814f);
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public GameHost(string gameRoot)
        {
            Engine.Reset();
            InputDevices.Clear();
            Paths.SetGameRoot(gameRoot);
            Directory.CreateDirectory(gameRoot);
            var ground = new GameObject("Ground");
            ground.transform.position = Ledge - Vector3.up * .5f;
            ground.transform.localScale = new Vector3(60, 1, 60);
            ground.AddComponent<BoxCollider>();
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            Head = camera.transform;
            var rig = new GameObject("Player");
            var tagger = rig.AddComponent<GorillaTagger>();
            Left = tagger.leftHandTransform = new GameObject("LeftHand").transform;
            Right = tagger.rightHandTransform = new GameObject("RightHand").transform;
            // The player stands at the desk's front, facing along its yaw, hands down at the sides.
            StandAt(Ledge + Quaternion.Euler(0, 98.05786f, 0) * new Vector3(0, 0, -.75f), 98.05786f);
        }

        public Transform Head { get; }
        public Transform Left { get; }
        public Transform Right { get; }
        public GameObject Manager { get; private set; }
        public List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        /// <summary>Puts the player's feet at a point, facing the yaw, with the hands at the sides.</summary>
        public void StandAt(Vector3 feet, float yaw)
        {
            Head.SetPositionAndRotation(feet + Vector3.up * 1.6f, Quaternion.Euler(0, yaw, 0));
            Left.SetPositionAndRotation(Head.position - Head.right * .3f - Vector3.up * .7f, Head.rotation);
            Right.SetPositionAndRotation(Head.position + Head.right * .3f - Vector3.up * .7f, Head.rotation);
        }

        /// <summary>Sets a controller's grip as the headset reports it (button and analog value).</summary>
        public static void Grip(XRNode hand, bool down)
        {
            var device = InputDevices.GetDeviceAtXRNode(hand);
            device.SetFeatureValue(CommonUsages.gripButton, down);
            device.SetFeatureValue(CommonUsages.grip, down ? 1f : 0f);
        }

        /// <summary>Loads the plugin classes of the assemblies as BepInEx does: a plugin comes
        /// after those it depends on, and one whose hard dependency is missing is skipped.</summary>
        public List<BaseUnityPlugin> Load(IEnumerable<Assembly> assemblies)
        {
            var found = assemblies.SelectMany(Types)
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .GroupBy(t => t.GetCustomAttribute<BepInPlugin>().GUID).ToDictionary(g => g.Key, g => g.First());
            var order = new List<Type>();
            var visiting = new HashSet<string>();
            bool Visit(string guid)
            {
                if (!found.TryGetValue(guid, out var type)) return false;
                if (order.Contains(type)) return true;
                if (!visiting.Add(guid)) return false;
                foreach (var dep in type.GetCustomAttributes<BepInDependency>())
                    if (!Visit(dep.DependencyGUID) && dep.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency))
                    {
                        log.LogError($"Could not load [{guid}]: it needs {dep.DependencyGUID}");
                        return false;
                    }
                order.Add(type);
                return true;
            }
            foreach (string guid in found.Keys.OrderBy(g => g)) Visit(guid);
            if (Manager == null) { Manager = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(Manager); }
            foreach (var type in order)
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                log.LogInfo($"Loading [{info.Name} {info.Version}]");
                Plugins.Add((BaseUnityPlugin)Manager.AddComponent(type));
            }
            return Plugins;
        }

        static IEnumerable<Type> Types(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
