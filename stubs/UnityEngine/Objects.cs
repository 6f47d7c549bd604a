// Stand-in for the Unity engine's scene (stubs/): objects, GameObjects, components, transforms,
// behaviours and coroutines, and Engine, the frame loop a host steps. Written from what the
// TORMERO plugins call; it renders nothing. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum Space { World, Self }

    /// <summary>Base of everything in a scene or loaded as an asset. A destroyed object compares
    /// equal to null, as in Unity.</summary>
    public class Object
    {
        string objectName = "";
        internal bool destroyed;
        public Object() { Engine.Register(this); }
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        /// <summary>Destroys the object at the end of the frame.</summary>
        public static void Destroy(Object obj) { if (obj is not null) Engine.DestroyLater(obj); }
        /// <summary>Marks the object to outlive scene loads; the stand-in loads no scenes.</summary>
        public static void DontDestroyOnLoad(Object target) { if (target is not null) target.keepOnLoad = true; }
        internal bool keepOnLoad;
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsByType(typeof(T), mode).Cast<T>().ToArray();
        /// <summary>Live objects of the type; components only on active objects.</summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode mode) => Engine.Find(type, false);
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().Name + ")";
        internal virtual void OnDestroyed() { }
    }

    /// <summary>A scene node: a transform plus components.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }
        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            // Behaviours added while the object was inactive wake when it becomes active.
            if (activeInHierarchy) foreach (var b in GetComponentsInChildren<MonoBehaviour>(false)) Engine.Wake(b);
        }
        void Attach(Component c) { c.owner = this; components.Add(c); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>Creates the component; a MonoBehaviour's Awake runs at once on an active object.
        /// A TextMesh brings the MeshRenderer it draws with.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is TextMesh && GetComponent<MeshRenderer>() == null) AddComponent<MeshRenderer>();
            if (c is MonoBehaviour b && activeInHierarchy) Engine.Wake(b);
            return c;
        }
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.GetComponents<T>());
                foreach (Transform child in t) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
        /// <summary>A unit primitive with its mesh, renderer and collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var o = new GameObject(type.ToString());
            o.AddComponent<MeshFilter>().sharedMesh = type == PrimitiveType.Sphere ? Mesh.Sphere() : Mesh.Cube();
            o.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) o.AddComponent<SphereCollider>(); else o.AddComponent<BoxCollider>();
            return o;
        }
        internal override void OnDestroyed()
        {
            foreach (Transform child in transform) Engine.DestroyNow(child.gameObject);
            foreach (var c in components.ToArray()) Engine.DestroyNow(c);
            transform.Detach();
        }
    }

    /// <summary>Something attached to a GameObject.</summary>
    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        internal override void OnDestroyed() { owner?.components.Remove(this); }
        /// <summary>Per-frame work of engine components (audio playback).</summary>
        internal virtual void Tick(float deltaTime) { }
    }

    /// <summary>A component that can be switched off.</summary>
    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && owner != null && owner.activeInHierarchy;
    }

    /// <summary>Script base: Awake, Start, Update, LateUpdate, OnGUI and OnDestroy are called by
    /// name by the Engine loop; coroutines advance once per frame.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartRoutine(this, routine);
        public void StopAllCoroutines() => Engine.StopRoutines(this);
        internal override void OnDestroyed() { if (awake) Engine.Message(this, "OnDestroy"); Engine.StopRoutines(this); base.OnDestroyed(); }
    }

    /// <summary>Position, rotation and scale, local to the parent.</summary>
    public sealed class Transform : Component, IEnumerable
    {
        Transform parentTransform;
        readonly List<Transform> children = new List<Transform>();
        internal Transform() { }
        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            Detach();
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = p; rotation = r;
                Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
            }
        }
        internal void Detach() { parentTransform?.children.Remove(this); parentTransform = null; }
        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(q.x / s.x, q.y / s.y, q.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void Rotate(float x, float y, float z, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) localRotation = localRotation * Quaternion.Euler(x, y, z);
            else rotation = Quaternion.Euler(x, y, z) * rotation;
        }
        /// <summary>The direct child of that name, or null.</summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.gameObject.name == childName && c != null);
        /// <summary>True for this transform and for any of its descendants.</summary>
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t is not null; t = t.parentTransform) if (ReferenceEquals(t, other)) return true;
            return false;
        }
    }

    /// <summary>What a coroutine can wait on.</summary>
    public class YieldInstruction { }
    /// <summary>Resumes a coroutine after the frame's OnGUI, as Unity's end of frame.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    /// <summary>A running coroutine; yielding it waits until it ends.</summary>
    public sealed class Coroutine : YieldInstruction { internal bool done; }
    /// <summary>Work that finishes later; yielding it waits until isDone.</summary>
    public class AsyncOperation : YieldInstruction { public bool isDone { get; internal set; } }

    /// <summary>Frame timing, set by the Engine loop.</summary>
    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>The stand-in's screen: it draws nothing, but has a size.</summary>
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>A viewpoint; the one tagged MainCamera is Camera.main.</summary>
    public sealed class Camera : Behaviour
    {
        public static Camera main => Engine.Find(typeof(Camera), false).Cast<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
    }

    /// <summary>Loaded objects and built-in assets.</summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> builtin = new Dictionary<string, Object>();
        /// <summary>Every live object of the type, inactive ones and assets included.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type) => Engine.Find(type, true);
        /// <summary>Built-in fonts, by file name.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font)) return null;
            if (!builtin.TryGetValue(path, out var font) || font == null) builtin[path] = font = new Font(System.IO.Path.GetFileNameWithoutExtension(path));
            return (T)font;
        }
    }

    /// <summary>The stand-in's frame loop, which a host steps: Start, Update, coroutines, audio,
    /// LateUpdate, deferred destroys, OnGUI, end-of-frame coroutines.</summary>
    public static class Engine
    {
        sealed class Routine { public MonoBehaviour owner; public IEnumerator body; public Coroutine handle; public object wait; public int readyFrame; }
        static readonly List<Object> objects = new List<Object>();
        static readonly List<Object> doomed = new List<Object>();
        static readonly List<Routine> routines = new List<Routine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static bool endOfFrame;

        /// <summary>Exceptions thrown by scripts, which Unity logs and carries on past.</summary>
        public static List<Exception> Errors { get; } = new List<Exception>();

        /// <summary>Unloads the scene (OnDestroy runs). The clock runs on, as a game's does.</summary>
        public static void Reset()
        {
            foreach (var g in objects.OfType<GameObject>().Where(g => g.transform.parent is null).ToList()) DestroyNow(g);
            routines.Clear(); objects.Clear(); doomed.Clear(); Errors.Clear();
        }

        /// <summary>Runs frames of deltaTime seconds until the given time has passed.</summary>
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += deltaTime) Step(deltaTime);
        }

        /// <summary>Runs one frame.</summary>
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime; Time.time += deltaTime;
            foreach (var b in Behaviours()) if (!b.started) { b.started = true; Message(b, "Start"); }
            foreach (var b in Behaviours()) Message(b, "Update");
            AdvanceRoutines();
            foreach (var c in objects.OfType<Component>().ToList()) if (c.owner != null && c.owner.activeInHierarchy) c.Tick(deltaTime);
            foreach (var b in Behaviours()) Message(b, "LateUpdate");
            DestroyDoomed();
            Event.current = new Event { type = EventType.Repaint };
            foreach (var b in Behaviours()) Message(b, "OnGUI");
            endOfFrame = true; AdvanceRoutines(); endOfFrame = false;
            DestroyDoomed();
        }

        static List<MonoBehaviour> Behaviours() => objects.OfType<MonoBehaviour>().Where(b => b.awake && b.isActiveAndEnabled).ToList();

        internal static void Register(Object o) => objects.Add(o);

        internal static Object[] Find(Type type, bool includeInactive) => objects
            .Where(o => !o.destroyed && type.IsInstanceOfType(o))
            .Where(o => includeInactive || o is not Component c || (c.owner != null && c.owner.activeInHierarchy))
            .ToArray();

        internal static void Wake(MonoBehaviour b)
        {
            if (b.awake) return;
            b.awake = true;
            Message(b, "Awake");
        }

        /// <summary>Calls a script's method by name, whatever its access, if it has one.</summary>
        internal static void Message(MonoBehaviour b, string name)
        {
            if (b.destroyed && name != "OnDestroy") return;
            var key = (b.GetType(), name);
            if (!messages.TryGetValue(key, out var method))
            {
                for (Type t = b.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            if (method == null) return;
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
        }

        static void Report(Exception e)
        {
            Errors.Add(e);
            Console.Error.WriteLine("[Error  :  Unity] " + e);
        }

        internal static void DestroyLater(Object o) { if (!o.destroyed && !doomed.Contains(o)) doomed.Add(o); }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            o.OnDestroyed();
            o.destroyed = true;
            objects.Remove(o);
        }

        static void DestroyDoomed()
        {
            while (doomed.Count > 0) { var o = doomed[0]; doomed.RemoveAt(0); DestroyNow(o); }
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator body)
        {
            var r = new Routine { owner = owner, body = body, handle = new Coroutine() };
            routines.Add(r);
            Advance(r);
            return r.handle;
        }

        internal static void StopRoutines(MonoBehaviour owner)
        {
            foreach (var r in routines.Where(r => r.owner == (object)owner).ToList()) Finish(r);
        }

        static void Finish(Routine r)
        {
            routines.Remove(r); r.handle.done = true;
            (r.body as IDisposable)?.Dispose();
        }

        static void Advance(Routine r)
        {
            try
            {
                if (!r.body.MoveNext()) { Finish(r); return; }
                object wait = r.body.Current;
                // A yielded enumerator runs as a nested coroutine and is waited for.
                if (wait is IEnumerator nested) wait = StartRoutine(r.owner, nested);
                r.wait = wait;
                r.readyFrame = wait is WaitForEndOfFrame && !endOfFrame ? Time.frameCount : Time.frameCount + 1;
            }
            catch (Exception e) { Report(e); Finish(r); }
        }

        static void AdvanceRoutines()
        {
            foreach (var r in routines.ToList())
            {
                if (!routines.Contains(r)) continue;
                if (r.owner.destroyed || !r.owner.gameObject.activeInHierarchy) { Finish(r); continue; }
                if (Time.frameCount < r.readyFrame) continue;
                bool ready = r.wait switch
                {
                    WaitForEndOfFrame => endOfFrame,
                    Coroutine c => c.done,
                    AsyncOperation op => op.isDone,
                    _ => !endOfFrame,
                };
                if (ready) Advance(r);
            }
        }
    }
}
