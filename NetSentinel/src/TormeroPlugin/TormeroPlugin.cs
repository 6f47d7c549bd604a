/*
 * Builds a set of local objects in the game world and keeps them running: a desk with a dock, a
 * disk that opens a floating touch menu when thrown, a music player, overhead name tags, a
 * waypoint, a start/finish timer and a screenshot tool. Awake loads settings from JSON, prepares
 * folders, audio sources and embedded assets. Update looks up the camera and hand transforms
 * through reflection once a second, builds the world two seconds after load once a camera exists,
 * then drives the disk, touches, timer, waypoint, tags and label occlusion each frame. Settings
 * edits call Changed, which schedules a delayed Save that writes through a temporary file and
 * keeps a .bak copy. Audio loads in UnityWebRequest coroutines, and tokens discard results that
 * are no longer wanted.
 */
using BepInEx;

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.XR;
using UnityEngine.InputSystem;

namespace Tormero
{
    /// <summary>
    /// The version string here matches the one hard-coded in the read-me text, the load log line
    /// and the settings window title, so a version change touches all four.
    /// </summary>
    [BepInPlugin("com.tormero.mod", "TORMERO", "1.0.2")]
    public sealed class TormeroPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// cfg is assigned in Awake on every path, falling back to defaults, so later code reads it
        /// without null checks. root is the Tormero folder under the game root, and settingsPath is
        /// the JSON file inside it.
        /// </summary>
        Preferences cfg; string root; string settingsPath;
        /// <summary>
        /// Every TextMesh renderer made by Text is registered here so UpdateLabelVisibility can
        /// hide labels behind level geometry. Destroyed labels are pruned there rather than removed
        /// when destroyed.
        /// </summary>
        readonly List<MeshRenderer> worldLabels = new List<MeshRenderer>();
        /// <summary>
        /// Holds every material made by Mat plus the shared text material, so OnDestroy can destroy
        /// them all.
        /// </summary>
        readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// Full paths of playable files, sorted, replaced wholesale by RefreshMusic. track and
        /// musicPage index into this list, and track is checked against Count before it is shown.
        /// </summary>
        List<string> songs = new List<string>();
        /// <summary>
        /// The touchable buttons of the panel currently shown. BuildMenu rebuilds this list through
        /// ClearMenu on every redraw.
        /// </summary>
        readonly List<TouchControl> touches = new List<TouchControl>();
        /// <summary>
        /// Pool of name-tag objects that grows on demand and never shrinks. Entries beyond the
        /// current player count are deactivated.
        /// </summary>
        readonly List<GameObject> tags = new List<GameObject>();
        /// <summary>
        /// Rig components of other players, rebuilt once a second by RefreshPlayers.
        /// </summary>
        readonly List<Component> players = new List<Component>();
        /// <summary>
        /// Voice and effect clips cached by full file path, so each file is loaded from disk only
        /// once.
        /// </summary>
        readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// world is the root kept across scene loads. desk, disk and menu hang under it, and
        /// content is the root of whichever menu panel is showing.
        /// </summary>
        GameObject world, desk, disk, menu, content, waypoint, startMarker, finishMarker;
        Transform left, right, head; Camera view; Font font;
        Material dark, accent, purple, metal, textMaterial;
        Mesh boxMesh;
        float labelCheckAt;
        Type rigType, taggerType;
        AudioSource music, voice, effects;
        AudioClip click;
        /// <summary>
        /// track is -1 until a song is chosen. loadToken rises with each PlayTrack so that a
        /// slower, earlier load finishing late does not replace the newer song.
        /// </summary>
        int track = -1, musicPage, playerPage, loadToken;
        bool paused, loading, settingsOpen, photoBusy;
        /// <summary>
        /// held, flight and menuOpen are the disk's states. The prev grip flags let UpdateDisk
        /// react only to the frame a grip is pressed, and touchLatch blocks new presses until the
        /// hand leaves a button.
        /// </summary>
        bool held, menuOpen, flight, timerRunning, armed, prevLeftGrip, prevRightGrip, touchLatch;
        /// <summary>
        /// Incremented by every Say and every voice change; a voice clip plays only if its token
        /// still equals this value.
        /// </summary>
        int speechToken;
        /// <summary>
        /// Cleared in OnDestroy so that Update does nothing during teardown.
        /// </summary>
        bool alive = true;
        Transform holder;
        /// <summary>
        /// Hand position from the previous frame and the smoothed hand velocity used as the throw
        /// speed.
        /// </summary>
        Vector3 previousHand, throwVelocity;
        /// <summary>
        /// All timestamps use unscaled time, so pausing the time scale does not freeze the mod.
        /// saveAt of zero means no save is pending.
        /// </summary>
        float flightTime, bootAt, scanAt, saveAt, timerAt, nextTouch, nextTagCheck;
        /// <summary>
        /// routeKey identifies the current start/finish pair in cfg.records, and panel names the
        /// menu page BuildMenu draws.
        /// </summary>
        string panel = "Home", status = "TORMERO starting", routeKey = "";
        /// <summary>
        /// Default position and size of the desktop window; OnGUI shrinks it to fit small screens.
        /// </summary>
        Vector2 scroll; Rect window = new Rect(30, 30, 520, 700);
        TextMesh timerText, waypointText, statusText;
        /// <summary>
        /// Indexed by cfg.theme, which Sanitize and the theme buttons keep within 0..2.
        /// </summary>
        readonly Color[] colours = { new Color(.05f, .85f, 1f), new Color(.65f, .25f, 1f), new Color(1, .15f, .35f) };
        /// <summary>
        /// Index 0 is the left hand and 1 the right. Update refreshes both arrays each frame before
        /// the disk and touch code reads them.
        /// </summary>
        readonly Vector3[] handPositions = new Vector3[2];
        readonly bool[] handValid = new bool[2];

        void Awake()
        {
            // Every mod file lives under this folder next to the game.
            root = Path.Combine(Paths.GameRootPath, "Tormero");
            settingsPath = Path.Combine(root, "Settings.json");
            try
            {
                // CreateDirectory does nothing for folders that already exist, so this is safe to
                // run on every load.
                foreach (string d in new[] { "Music", "Sounds", "Voices/Male", "Voices/Female", "Photos" }) Directory.CreateDirectory(Path.Combine(root, d));
                // A missing settings file yields defaults. A parse that produces no object is
                // caught by the null check that follows.
                cfg = File.Exists(settingsPath)
                    ? JsonUtility.FromJson<Preferences>(File.ReadAllText(settingsPath))
                    : new Preferences();
                if (cfg == null) cfg = new Preferences();
            }
            catch (Exception e)
            {
                // A failed read or parse falls back first to the .bak copy that Save keeps, then
                // to defaults.
                Logger.LogWarning(e.Message);
                try
                {
                    cfg = JsonUtility.FromJson<Preferences>(File.ReadAllText(settingsPath + ".bak"));
                }
                catch { cfg = new Preferences(); }
                if (cfg == null) cfg = new Preferences();
            }
            // Sanitize runs first so every later step sees values in range. ExtractAssets never
            // overwrites existing files.
            Sanitize(); ApplyDefaultDesk(); ExtractAssets();
            // The read-me is rewritten on every load, so edits to it do not last.
            File.WriteAllText(Path.Combine(root, "READ-ME.txt"),
@"TORMERO 1.0.2 test build
V: desktop settings. The desk automatically appears at the captured stump ledge. Older desk settings migrate once to this location. V opens optional settings.
Grip near disk to grab; release with a throwing motion to open. Touch panels with a hand. Return disk to glowing dock to close.
Music: add .wav, .ogg or .mp3 to Music, then Refresh. Voice WAV files live under Voices/Male and Voices/Female.
Platform icons remain unknown unless reliable information is available; this build does not guess.
Use in a mod-permitted session. Photos are desktop mirror screenshots. No songs are bundled.
");
            // This built-in font is used by every world label made through Text.
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // Separate sources let voice lines duck the music in Update and let each stream stop
            // on its own.
            music = gameObject.AddComponent<AudioSource>(); voice = gameObject.AddComponent<AudioSource>(); effects = gameObject.AddComponent<AudioSource>();
            // A spatialBlend of 0 makes the sources fully 2D, so volume does not depend on where
            // the plugin object sits.
            foreach (var s in new[] { music, voice, effects }) { s.playOnAwake = false; s.spatialBlend = 0; }
            // 2205 mono samples at 44100 Hz gives a 0.05 s fallback click for Effect.
            click = AudioClip.Create("Tormero click", 2205, 1, 44100, false);
            // Each sample is a sine advancing 0.15 rad per sample, scaled to 0.13 and faded
            // linearly to silence. For example, sample 1102 is at about half amplitude.
            var tone = new float[2205]; for (int i = 0; i < tone.Length; i++) tone[i] = (float)(Math.Sin(i * .15) * (1 - (float)i / tone.Length) * .13);
            click.SetData(tone, 0);
            // Types are found by simple name at runtime, so the mod compiles without referencing
            // the game's assemblies. Save writes the sanitized settings straight away.
            rigType = FindType("VRRig"); taggerType = FindType("GorillaTagger"); RefreshMusic(); Save();
            // The world is built no earlier than two seconds after load, and only once Update
            // finds a camera.
            bootAt = Time.unscaledTime + 2f;
            Logger.LogInfo("TORMERO 1.0.2 loaded. Desk auto-placed on the captured stump ledge. Press V for settings.");
        }
        void ApplyDefaultDesk()
        {
            // This runs when no placement version is recorded or the desk is not marked placed. It
            // writes the fixed position and yaw and then records version 1, so later loads keep
            // any adjustments the user saved. For example, a file with deskPlaced true and version
            // 1 is left untouched.
            if (cfg.deskPlacementVersion < 1 || !cfg.deskPlaced)
            {
                cfg.deskPosition = new Vector3(-62.832592f, 11.92374f, -83.421814f);
                cfg.deskYaw = 98.05786f;
                cfg.deskPlaced = true;
                cfg.deskPlacementVersion = 1;
            }
        }
        /// <summary>
        /// Clamps loaded values into the ranges the UI and arrays expect; theme, skin and voice
        /// index three-element arrays. A null records list becomes empty because the timer code
        /// calls Find on it.
        /// </summary>
        void Sanitize() { cfg.theme = Mathf.Clamp(cfg.theme, 0, 2); cfg.skin = Mathf.Clamp(cfg.skin, 0, 2); cfg.voice = Mathf.Clamp(cfg.voice, 0, 2); cfg.size = Mathf.Clamp(cfg.size, .65f, 1.4f); cfg.brightness = Mathf.Clamp01(cfg.brightness); cfg.musicVolume = Mathf.Clamp01(cfg.musicVolume); cfg.voiceVolume = Mathf.Clamp01(cfg.voiceVolume); if (cfg.records == null) cfg.records = new List<Record>(); }
        void ExtractAssets()
        {
            // Copies every embedded resource whose name starts with "Assets/" into the mod folder,
            // removing that seven-character prefix. For example, "Assets/x.wav" is written to
            // root/x.wav. Files that already exist are skipped, so user replacements survive.
            var assembly = Assembly.GetExecutingAssembly();
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                if (!resource.StartsWith("Assets/")) continue;
                string output = Path.Combine(root, resource.Substring(7));
                if (File.Exists(output)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                using (Stream input = assembly.GetManifestResourceStream(resource))
                using (FileStream file = File.Create(output)) input.CopyTo(file);
            }
        }
        /// <summary>
        /// assembly.GetType is given a bare name, so only a type with exactly that full name
        /// matches. The first loaded assembly that has it wins; null means no match.
        /// </summary>
        static Type FindType(string name) { foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) { var match = assembly.GetType(name); if (match != null) return match; } return null; }
        /// <summary>
        /// Reads a field first, then a property, by name, public or not, static or instance.
        /// Passing a Type reads a static member. It returns null for a null target, an unknown
        /// member or any exception, so callers can chain lookups without checks.
        /// </summary>
        static object Member(object obj, string name)
        {
            if (obj == null) return null; Type type = obj as Type ?? obj.GetType();
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            try { var field = type.GetField(name, flags); if (field != null) return field.GetValue(obj is Type ? null : obj); var property = type.GetProperty(name, flags); return property == null ? null : property.GetValue(obj is Type ? null : obj, null); }
            catch { return null; }
        }
        /// <summary>
        /// When the tagger type or its Instance is missing, Member yields null and both hand
        /// transforms become null, which Update records in handValid.
        /// </summary>
        void ResolveRig()
        {
            view = Camera.main; if (view != null) head = view.transform;
            object tagger = Member(taggerType, "Instance"); left = Member(tagger, "leftHandTransform") as Transform; right = Member(tagger, "rightHandTransform") as Transform;
        }
        void Update()
        {
            if (!alive) return;
            if (Keyboard.current != null && Keyboard.current.vKey.wasPressedThisFrame) settingsOpen = !settingsOpen;
            // The rig is looked up once a second regardless of world state, so a camera or hands
            // replaced after a scene change are picked up again.
            if (Time.unscaledTime >= scanAt) { scanAt = Time.unscaledTime + 1f; ResolveRig(); RefreshPlayers(); }
            // Nothing below runs until a camera transform exists, since almost every step measures
            // from head.
            if (head == null) return;
            if (world == null && Time.unscaledTime > bootAt) { BuildWorld(); Say("online"); }
            if (world == null) return;
            // This runs the save that Changed scheduled, once its delay has passed.
            if (saveAt > 0 && Time.unscaledTime >= saveAt) { saveAt = 0; Save(); }
            handValid[0] = left != null;
            handValid[1] = right != null;
            if (left != null) handPositions[0] = left.position;
            if (right != null) handPositions[1] = right.position;
            // Grips are sampled before UpdateDisk and stored as previous values afterwards, so a
            // press edge is seen for exactly one frame. The previous values update even while the
            // desk is hidden.
            bool lg = Grip(XRNode.LeftHand), rg = Grip(XRNode.RightHand);
            if (desk.activeSelf) UpdateDisk(lg, rg); prevLeftGrip = lg; prevRightGrip = rg;
            // Buttons respond only while the menu is open, the disk is not in a hand and no photo
            // is being taken.
            if (menuOpen && !held && !photoBusy)
            {
                UpdateTouches();
                if (statusText != null) statusText.text = status;
            }
            UpdateTimer(); UpdateWaypoint(); UpdateTags(); UpdateLabelVisibility();
            // Music eases toward its target volume, dropped to 22% while a voice line plays. With
            // a factor of 7 per second at 60 fps, each frame closes about 12% of the remaining
            // gap.
            music.volume = Mathf.Lerp(music.volume, cfg.musicVolume * (voice.isPlaying ? .22f : 1), Time.unscaledDeltaTime * 7);
            voice.volume = cfg.voiceVolume;
            // The loading and paused checks keep a song that is still loading or paused on purpose
            // from counting as finished. Otherwise a finished song either replays or moves on by
            // one, with shuffle applied in NextTrack.
            if (!loading && !paused && music.clip != null && !music.isPlaying && track >= 0)
            {
                if (cfg.repeat) music.Play(); else NextTrack(1);
            }
        }
        /// <summary>
        /// Returns false when the device is absent or has no grip feature.
        /// </summary>
        bool Grip(XRNode node) { var d = InputDevices.GetDeviceAtXRNode(node); bool b; return d.TryGetFeatureValue(UnityEngine.XR.CommonUsages.gripButton, out b) && b; }
        /// <summary>
        /// Sends a short 0.035 s pulse at 0.18 strength, only to controllers that report impulse
        /// support.
        /// </summary>
        void Haptic(int hand) { var device = InputDevices.GetDeviceAtXRNode(hand == 0 ? XRNode.LeftHand : XRNode.RightHand); HapticCapabilities h; if (device.TryGetHapticCapabilities(out h) && h.supportsImpulse) device.SendHapticImpulse(0, .18f, .035f); }
        /// <summary>
        /// Takes the first supported shader from the list. Failing that, it copies any opaque scene
        /// material (render queue 2500 or below). With neither available it throws. It then forces
        /// a flat colour, a white texture and opaque settings on whichever properties that shader
        /// exposes.
        /// </summary>
        Material Mat(Color c, bool glow)
        {
            Shader s = null; foreach (string n in new[] { "GorillaTag/UberShader", "Universal Render Pipeline/Unlit", "Unlit/Color", "Unlit/Texture", "Universal Render Pipeline/Lit", "Standard" })
            {
                Shader candidate = Shader.Find(n); if (candidate != null && candidate.isSupported) { s = candidate; break; }
            }
            Material m = s != null ? new Material(s) : null;
            if (m == null)
            {
                // Opaque fallback only. Never copy a transparent source into a permanent object.
                foreach (var mr in UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
                {
                    var src = mr.sharedMaterial; if (src == null || src.shader == null || !src.shader.isSupported || src.renderQueue > 2500) continue;
                    m = new Material(src); break;
                }
            }
            if (m == null) throw new Exception("No opaque game material available for TORMERO.");
            // Shaders name their tint differently, so every common name present receives the
            // colour.
            foreach (string p in new[] { "_Color", "_BaseColor", "_TintColor" }) if (m.HasProperty(p)) m.SetColor(p, c);
            foreach (string p in new[] { "_MainTex", "_BaseMap", "_BaseTexture" }) if (m.HasProperty(p)) m.SetTexture(p, Texture2D.whiteTexture);
            // These overrides switch URP and Standard style shaders to opaque, depth-writing,
            // non-blended output, so a copied material cannot stay translucent.
            if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 0);
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 0);
            if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 0);
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 1);
            if (m.HasProperty("_ZTest")) m.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
            m.DisableKeyword("_ALPHABLEND_ON"); m.DisableKeyword("_ALPHAPREMULTIPLY_ON"); m.DisableKeyword("_ALPHATEST_ON"); m.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // Queue 2000 places the material in the opaque geometry pass. Registering it in
            // materials lets OnDestroy release it.
            m.renderQueue = 2000; m.SetOverrideTag("RenderType", "Opaque"); materials.Add(m);
            Logger.LogInfo("TORMERO material: " + m.shader.name + " supported=" + m.shader.isSupported);
            return m;
        }
        /// <summary>
        /// Builds a unit cube centred on the origin with four vertices per face, 24 in all, so each
        /// face has its own flat normal. For each face normal, two half-length axes span the face.
        /// For the forward face, the cross product of up and forward gives (.5,0,0), and forward
        /// crossed with that gives (0,.5,0). For up and down faces, forward is used as the helper
        /// so the cross product is not zero.
        /// </summary>
        Mesh MakeBoxMesh()
        {
            var mesh = new Mesh { name = "TORMERO solid box" };
            Vector3[] faces = { Vector3.forward, Vector3.back, Vector3.right, Vector3.left, Vector3.up, Vector3.down };
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var uvs = new List<Vector2>(); var triangles = new List<int>();
            foreach (Vector3 normal in faces)
            {
                Vector3 axisOne = Vector3.Cross(Mathf.Abs(normal.y) > .9f ? Vector3.forward : Vector3.up, normal).normalized * .5f;
                Vector3 axisTwo = Vector3.Cross(normal, axisOne).normalized * .5f;
                Vector3 centre = normal * .5f;
                int start = vertices.Count;
                vertices.AddRange(new[] { centre - axisOne - axisTwo, centre + axisOne - axisTwo, centre + axisOne + axisTwo, centre - axisOne + axisTwo });
                normals.AddRange(new[] { normal, normal, normal, normal });
                uvs.AddRange(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0);
            // The 24 white vertex colours match the vertex count, for shaders that multiply by
            // vertex colour.
            mesh.colors = Enumerable.Repeat(Color.white, 24).ToArray(); mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// All boxes share one mesh; because the mesh is a unit cube, the local scale equals the
        /// box's size in its parent's units.
        /// </summary>
        GameObject Box(string name, Transform parent, Vector3 pos, Vector3 size, Material mat)
        {
            if (boxMesh == null) boxMesh = MakeBoxMesh();
            var o = Node(name, parent, pos); o.transform.localScale = size;
            o.AddComponent<MeshFilter>().sharedMesh = boxMesh;
            var r = o.AddComponent<MeshRenderer>(); r.sharedMaterial = mat; r.enabled = true; return o;
        }
        /// <summary>
        /// Layer 2 is Unity's Ignore Raycast layer. Every raycast in this class uses the mask ~(1
        /// &lt;&lt; 2), so the mod's own objects never block its own tests.
        /// </summary>
        GameObject Node(string name, Transform parent, Vector3 pos) { var o = new GameObject(name); o.layer = 2; o.transform.SetParent(parent, false); o.transform.localPosition = pos; return o; }
        /// <summary>
        /// The text is first set to "M", or left as given if not empty, so the mesh has a
        /// measurable height. The object is then scaled so that height equals size, and only
        /// afterwards is the real text set. For example, a 0.5-unit-tall "M" with size .033 gives a
        /// scale of .066. Near-zero bounds fall back to size * .1.
        /// </summary>
        TextMesh Text(string text, Transform parent, Vector3 pos, float size, Color colour)
        {
            var o = Node("Label", parent, pos); var t = o.AddComponent<TextMesh>(); t.text = string.IsNullOrEmpty(text) ? "M" : text; t.font = font;
            t.fontSize = 64; t.characterSize = 1; t.anchor = TextAnchor.MiddleCenter; t.alignment = TextAlignment.Center; t.color = colour; t.richText = false;
            var renderer = o.GetComponent<MeshRenderer>();
            // One text material is created on first use and shared by every label. It samples the
            // font atlas, depth-tests with LessEqual so labels sit correctly in the scene, and
            // draws in the transparent queue 3000.
            if (textMaterial == null)
            {
                Shader shader = Shader.Find("UI/Default");
                textMaterial = shader != null && shader.isSupported ? new Material(shader) : new Material(font.material);
                textMaterial.mainTexture = font.material.mainTexture;
                textMaterial.SetInt("unity_GUIZTestMode", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
                if (textMaterial.HasProperty("_ZTest")) textMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
                textMaterial.renderQueue = 3000;
                materials.Add(textMaterial);
            }
            renderer.sharedMaterial = textMaterial;
            float height = renderer.localBounds.size.y;
            o.transform.localScale = Vector3.one * (height > .001f ? size / height : size * .1f);
            t.text = text;
            worldLabels.Add(renderer);
            return t;
        }
        /// <summary>
        /// Casts from the head to the target, stopping 2.5 cm short so the target's own surface is
        /// not counted. Triggers and layer 2 are ignored. A hit counts as blocking unless the hit
        /// object or one of its parents carries a GTPlayer, VRRig or GorillaTagger component.
        /// Targets within 6 cm of the head are never blocked.
        /// </summary>
        bool BlockedByWorld(Vector3 target)
        {
            Vector3 direction = target - head.position;
            float distance = direction.magnitude;
            if (distance < .06f) return false;
            var hits = Physics.RaycastAll(head.position, direction / distance, distance - .025f, ~(1 << 2), QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits)
            {
                bool body = false;
                for (Transform t = hit.transform; t != null && !body; t = t.parent)
                    foreach (Component c in t.GetComponents<Component>())
                        if (c != null && (c.GetType().Name == "GTPlayer" || c.GetType().Name == "VRRig" || c.GetType().Name == "GorillaTagger")) { body = true; break; }
                if (!body) return true;
            }
            return false;
        }
        /// <summary>
        /// Runs at most every 0.05 s. It walks backwards so RemoveAt does not skip entries, and
        /// leaves inactive labels alone.
        /// </summary>
        void UpdateLabelVisibility()
        {
            if (head == null || Time.unscaledTime < labelCheckAt) return;
            labelCheckAt = Time.unscaledTime + .05f;
            for (int i = worldLabels.Count - 1; i >= 0; i--)
            {
                var label = worldLabels[i]; if (label == null) { worldLabels.RemoveAt(i); continue; }
                if (!label.gameObject.activeInHierarchy) continue;
                label.enabled = !BlockedByWorld(label.transform.position);
            }
            // Reassigns the font's current atlas texture to the shared material on every check.
            if (textMaterial != null && font != null) textMaterial.mainTexture = font.material.mainTexture;
        }
        /// <summary>
        /// Points are in the new node's local space, so the line moves and rotates with its parent.
        /// </summary>
        void Line(Transform parent, Vector3[] pts, Material mat, float width, bool loop = false)
        {
            var o = Node("Light line", parent, Vector3.zero); var l = o.AddComponent<LineRenderer>(); l.useWorldSpace = false; l.positionCount = pts.Length; l.SetPositions(pts);
            l.startWidth = l.endWidth = width; l.sharedMaterial = mat; l.loop = loop;
        }
        /// <summary>
        /// Creates the four shared materials, with the accent brightness mapped from 0..1 to a
        /// 0.3..1.0 multiplier. It then builds the desk from boxes in desk-local metres, with the
        /// top at about 0.815 m and legs at x ±0.46, z ±0.19.
        /// </summary>
        void BuildWorld()
        {
            dark = Mat(new Color(.045f, .055f, .075f), false); metal = Mat(new Color(.18f, .2f, .23f), false); accent = Mat(colours[cfg.theme] * (.3f + cfg.brightness * .7f), true); purple = Mat(new Color(.62f, .22f, .9f), true);
            world = new GameObject("TORMERO local objects"); DontDestroyOnLoad(world);
            desk = Node("TORMERO desk", world.transform, Vector3.zero);
            Box("Desktop graphite surface", desk.transform, new Vector3(0f, .78f, 0f), new Vector3(1.12f, .07f, .52f), dark);
            Box("Desktop lower silver edge", desk.transform, new Vector3(0f, .742f, 0f), new Vector3(1.14f, .018f, .54f), metal);
            foreach (float x in new[] { -.46f, .46f })
            {
                foreach (float z in new[] { -.19f, .19f }) Box("Brushed steel leg", desk.transform, new Vector3(x, .36f, z), new Vector3(.065f, .72f, .065f), metal);
                Box("Support foot", desk.transform, new Vector3(x, .028f, 0f), new Vector3(.1f, .056f, .49f), dark);
                Box("Support top brace", desk.transform, new Vector3(x, .7f, 0f), new Vector3(.08f, .06f, .45f), metal);
            }
            Box("Rear stability rail", desk.transform, new Vector3(0f, .38f, .2f), new Vector3(.94f, .07f, .045f), metal);
            Box("Front inset fascia", desk.transform, new Vector3(0f, .715f, -.215f), new Vector3(.91f, .085f, .045f), dark);
            Box("Nameplate", desk.transform, new Vector3(0f, .715f, -.242f), new Vector3(.33f, .055f, .008f), metal);
            Text("TORMERO", desk.transform, new Vector3(0f, .715f, -.248f), .027f, colours[cfg.theme]);
            foreach (float x in new[] { -.39f, .39f }) Box("Short front accent", desk.transform, new Vector3(x, .793f, -.265f), new Vector3(.21f, .006f, .006f), accent);
            Box("Desk mat", desk.transform, new Vector3(.2f, .819f, 0), new Vector3(.49f, .008f, .34f), metal);
            // The dock sits at local x -0.24. Dock rests the disk 1.07 m up at that x, and
            // UpdateDisk's release test measures from 0.94 m up there.
            Box("Dock base", desk.transform, new Vector3(-.24f, .837f, 0), new Vector3(.22f, .034f, .2f), metal);
            Box("Dock rim", desk.transform, new Vector3(-.24f, .857f, 0), new Vector3(.19f, .006f, .17f), accent);
            Box("Dock centre", desk.transform, new Vector3(-.24f, .862f, 0), new Vector3(.165f, .006f, .145f), dark);
            // The disk and menu are children of world rather than the desk, so moving the desk
            // leaves them in place until Dock puts the disk back.
            disk = Node("TORMERO floppy", world.transform, Vector3.zero); BuildDisk();
            menu = Node("TORMERO hologram", world.transform, Vector3.zero); menu.SetActive(false);
            if (cfg.deskPlaced)
            {
                desk.transform.position = cfg.deskPosition; desk.transform.rotation = Quaternion.Euler(0, cfg.deskYaw, 0);
                // Docks silently so no sound plays while loading.
                Dock(false);
            }
            else
            {
                desk.SetActive(false);
                disk.SetActive(false);
                settingsOpen = true;
                status = "First use: stand on your ledge and place the desk.";
            }
        }
        /// <summary>
        /// Destroy takes effect at the end of the frame, so the old parts remain for the rest of
        /// this frame alongside the new ones.
        /// </summary>
        void BuildDisk()
        {
            for (int i = disk.transform.childCount - 1; i >= 0; i--) Destroy(disk.transform.GetChild(i).gameObject);
            var body = cfg.skin == 0 ? dark : cfg.skin == 1 ? metal : purple;
            Box("Disk shell", disk.transform, Vector3.zero, new Vector3(.16f, .17f, .018f), body);
            Box("Metal shutter", disk.transform, new Vector3(.014f, .049f, -.011f), new Vector3(.082f, .06f, .005f), metal);
            Box("Shutter slot", disk.transform, new Vector3(.035f, .051f, -.015f), new Vector3(.017f, .043f, .004f), dark);
            Box("Label", disk.transform, new Vector3(0f, -.043f, -.011f), new Vector3(.12f, .042f, .004f), accent);
        }
        void PlaceDesk()
        {
            if (head == null || desk == null) return;
            // The desk goes 0.85 m ahead along the head's facing, flattened to horizontal.
            Vector3 forward = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
            Vector3 target = head.position + forward * .85f;
            float floor = head.position.y - 1.45f;
            // The floor comes from a 3 m downward ray starting 0.2 m above the target point. If
            // nothing is hit, it is assumed to be 1.45 m below the head.
            if (Physics.Raycast(target + Vector3.up * .2f, Vector3.down, out RaycastHit hit, 3f, ~(1 << 2), QueryTriggerInteraction.Ignore)) floor = hit.point.y;
            desk.transform.position = new Vector3(target.x, floor, target.z);
            desk.transform.rotation = Quaternion.Euler(0, head.eulerAngles.y, 0);
            // StoreDesk schedules the save, and Dock puts the disk on the new dock.
            cfg.deskPlaced = true; desk.SetActive(true); disk.SetActive(true); StoreDesk(); Dock(false);
            status = "Desk placed. Adjust if needed, then Save.";
        }
        /// <summary>
        /// Only the yaw is stored; BuildWorld rebuilds the rotation from it about the up axis.
        /// </summary>
        void StoreDesk() { cfg.deskPosition = desk.transform.position; cfg.deskYaw = desk.transform.eulerAngles.y; Changed(); }
        /// <summary>
        /// Resets every disk state flag and hides the menu. The disk rests 1.07 m above the dock in
        /// desk space, and docking pauses the music when stopOnDock is set.
        /// </summary>
        void Dock(bool sound = true)
        {
            held = false; holder = null; flight = false; menuOpen = false; menu.SetActive(false);
            disk.transform.position = desk.transform.TransformPoint(new Vector3(-.24f, 1.07f, 0)); disk.transform.rotation = desk.transform.rotation;
            if (sound) { Effect("dock"); Say("docked"); }
            if (cfg.stopOnDock) { music.Pause(); paused = true; }
        }
        /// <summary>
        /// The disk has four states: idle at the dock (bobbing), held, in flight after a throw, and
        /// resting wherever it stopped while the menu is open. A grab needs a fresh grip press with
        /// that hand within 0.22 m of the disk; the first hand that qualifies takes it.
        /// </summary>
        void UpdateDisk(bool lg, bool rg)
        {
            if (!held)
            {
                for (int h = 0; h < 2; h++)
                {
                    bool down = h == 0 ? lg && !prevLeftGrip : rg && !prevRightGrip;
                    if (handValid[h] && down && Vector3.Distance(handPositions[h], disk.transform.position) < .22f)
                    {
                        held = true; holder = h == 0 ? left : right; previousHand = holder.position; throwVelocity = Vector3.zero; flight = false; menuOpen = false; menu.SetActive(false); Haptic(h); break;
                    }
                }
            }
            if (held)
            {
                // If the holding hand's transform disappears, the disk returns to the dock instead
                // of following a missing reference.
                if (holder == null) { Dock(false); return; }
                // The frame time is clamped to at least 1 ms so the velocity never divides by
                // zero.
                Vector3 p = holder.position; float d = Mathf.Max(.001f, Time.unscaledDeltaTime);
                // Velocity moves halfway toward this frame's raw hand speed, smoothing jitter
                // before release.
                throwVelocity = Vector3.Lerp(throwVelocity, (p - previousHand) / d, .5f); previousHand = p;
                disk.transform.position = p; disk.transform.rotation = holder.rotation;
                // Only the holding hand's grip matters; the other hand's grip cannot drop the
                // disk.
                bool released = holder == left ? !lg : !rg;
                if (released)
                {
                    held = false; holder = null;
                    // A release within 0.28 m of the dock point docks the disk. Any other release
                    // starts a flight, capped at 3.5 m/s.
                    if (Vector3.Distance(disk.transform.position, desk.transform.TransformPoint(new Vector3(-.24f, .94f, 0))) < .28f) Dock(); else { flight = true; flightTime = 0; throwVelocity = Vector3.ClampMagnitude(throwVelocity, 3.5f); }
                }
            }
            else if (flight)
            {
                flightTime += Time.unscaledDeltaTime;
                // Speed decays by a factor of 8 per second. At 60 fps a 3.5 m/s throw covers about
                // 0.4 m before the menu opens after 0.3 s.
                disk.transform.position += throwVelocity * Time.unscaledDeltaTime;
                throwVelocity = Vector3.Lerp(throwVelocity, Vector3.zero, Time.unscaledDeltaTime * 8f);
                if (flightTime > .30f) { flight = false; OpenMenu(); }
            }
            else if (!menuOpen)
            {
                // At rest the disk bobs ±1.4 cm and swings ±12° about the vertical.
                disk.transform.position = desk.transform.TransformPoint(new Vector3(-.24f, 1.07f + Mathf.Sin(Time.unscaledTime * 1.5f) * .014f, 0));
                disk.transform.rotation = desk.transform.rotation * Quaternion.Euler(0, Mathf.Sin(Time.unscaledTime) * 12f, 0);
            }
        }
        /// <summary>
        /// The menu is placed at the disk and faces horizontally away from the head along the
        /// head-to-disk line. If the disk is within 10 cm horizontally of the head, the head's
        /// facing is used instead.
        /// </summary>
        void OpenMenu()
        {
            if (!cfg.deskPlaced) return;
            menuOpen = true; menu.SetActive(true);
            Vector3 toward = Vector3.ProjectOnPlane(disk.transform.position - head.position, Vector3.up);
            if (toward.sqrMagnitude < .01f) toward = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            menu.transform.SetPositionAndRotation(disk.transform.position, Quaternion.LookRotation(toward.normalized));
            disk.transform.rotation = menu.transform.rotation; menu.transform.localScale = Vector3.one * cfg.size; panel = "Home"; BuildMenu(); Effect("open"); Say("interface");
        }
        /// <summary>
        /// touches empties at once so old buttons cannot fire. Destroy waits until the frame ends,
        /// so the old objects linger briefly.
        /// </summary>
        void ClearMenu() { touches.Clear(); foreach (Transform child in menu.transform) Destroy(child.gameObject); }
        /// <summary>
        /// The BoxCollider is used only for its size in UpdateTouches' hand tests. Its 0.075 m
        /// depth does not affect those tests.
        /// </summary>
        void Button(string label, Vector3 p, Vector2 size, Action action)
        {
            var o = Node(label, content.transform, p); Box("Panel", o.transform, Vector3.zero, new Vector3(size.x, size.y, .009f), dark);
            Line(o.transform, new[] { new Vector3(-size.x / 2, -size.y / 2, -.009f), new Vector3(-size.x / 2, size.y / 2, -.009f), new Vector3(size.x / 2, size.y / 2, -.009f), new Vector3(size.x / 2, -size.y / 2, -.009f) }, accent, .003f, true);
            Text(label, o.transform, new Vector3(0, 0, -.012f), .033f, Color.white); var col = o.AddComponent<BoxCollider>(); col.size = new Vector3(size.x, size.y, .075f);
            touches.Add(new TouchControl { transform = o.transform, action = action });
        }
        void Label(string s, Vector3 p, float size = .032f) { Text(s, content.transform, p, size, Color.white); }
        /// <summary>
        /// Rebuilds the whole panel on every call. Every page except Home is shifted 0.66 m to the
        /// menu's right.
        /// </summary>
        void BuildMenu()
        {
            ClearMenu(); content = Node("Panel " + panel, menu.transform, panel == "Home" ? Vector3.zero : new Vector3(.66f, 0, 0));
            statusText = Text(status, content.transform, new Vector3(0, -.49f, 0), .021f, colours[cfg.theme]);
            if (panel == "Home")
            {
                var points = new Vector3[65];
                // 65 points of radius 0.35 trace the ring, and the last point repeats the first to
                // close it.
                for (int i = 0; i < points.Length; i++) { float a = i / 64f * Mathf.PI * 2; points[i] = new Vector3(Mathf.Cos(a) * .35f, Mathf.Sin(a) * .35f, .02f); }
                Line(content.transform, points, accent, .0025f, false);
                string[] names = { "Players", "Photo", "Waypoint", "Timer", "Settings", "Music" };
                // Buttons are spaced 60° apart, starting at the top. For example, i = 1 lands at
                // 30°, about (0.303, 0.175). Each lambda captures its own n, declared inside the
                // loop.
                for (int i = 0; i < 6; i++) { string n = names[i]; float a = (90 - i * 60) * Mathf.Deg2Rad; Button(n, new Vector3(Mathf.Cos(a) * .35f, Mathf.Sin(a) * .35f, 0), new Vector2(.21f, .1f), () => { panel = n; BuildMenu(); }); }
            }
            else
            {
                Label("TORMERO / " + panel.ToUpperInvariant(), new Vector3(0, .38f, 0), .04f);
                Button("< Home", new Vector3(-.22f, -.38f, 0), new Vector2(.20f, .085f), () => { panel = "Home"; BuildMenu(); });
                Button("Dock disk", new Vector3(.22f, -.38f, 0), new Vector2(.20f, .085f), () => Dock());
                if (panel == "Music") BuildMusicPanel();
                else if (panel == "Players") BuildPlayersPanel();
                else if (panel == "Settings") BuildSettingsPanel();
                else if (panel == "Photo")
                {
                    Label("Save a clean desktop-mirror screenshot", new Vector3(0, .15f, 0), .025f);
                    Button("Take photo", new Vector3(0, 0, 0), new Vector2(.35f, .1f), () => StartCoroutine(Photo()));
                }
                else if (panel == "Waypoint")
                {
                    Button("Place ahead", new Vector3(0, .17f, 0), new Vector2(.35f, .1f), PlaceWaypoint);
                    Button("Clear waypoint", new Vector3(0, 0, 0), new Vector2(.35f, .1f), () => { Destroy(waypoint); Say("waypoint-cleared"); });
                }
                else if (panel == "Timer")
                {
                    Button("Set start here", new Vector3(-.2f, .2f, 0), new Vector2(.35f, .09f), () => SetMarker(true));
                    Button("Set finish here", new Vector3(.2f, .2f, 0), new Vector2(.35f, .09f), () => SetMarker(false));
                    Button("Arm / retry", new Vector3(-.2f, .04f, 0), new Vector2(.35f, .09f), ArmTimer);
                    Button("Reset timer", new Vector3(.2f, .04f, 0), new Vector2(.35f, .09f), () => { timerRunning = false; armed = false; status = "Timer reset"; });
                    timerText = Text(TimerStatus(), content.transform, new Vector3(0, -.15f, 0), .04f, Color.white);
                }
            }
        }
        /// <summary>
        /// A press needs the hand inside the button's face rectangle and within 8 cm of its plane.
        /// Release needs the hand outside a region 1.5 cm wider on each side and 11 cm deep. The
        /// gap keeps one press from firing twice while the hand wobbles.
        /// </summary>
        void UpdateTouches()
        {
            // Hysteresis: one fingertip enters a panel and must leave it before the next press.
            if (touchLatch)
            {
                bool still = false;
                foreach (TouchControl t in touches)
                {
                    if (t.transform == null) continue;
                    var box = t.transform.GetComponent<BoxCollider>().size;
                    for (int h = 0; h < 2; h++)
                    {
                        if (!handValid[h]) continue;
                        Vector3 q = t.transform.InverseTransformPoint(handPositions[h]);
                        if (Mathf.Abs(q.x) < box.x / 2f + .015f && Mathf.Abs(q.y) < box.y / 2f + .015f && Mathf.Abs(q.z) < .11f) still = true;
                    }
                }
                if (still) return; touchLatch = false;
                foreach (TouchControl t in touches) t.touching = false;
            }
            // A 0.32 s cooldown after each press also limits how fast presses repeat.
            if (Time.unscaledTime < nextTouch) return;
            for (int j = 0; j < touches.Count; j++)
            {
                TouchControl t = touches[j]; if (t.transform == null) continue;
                bool hit = false; int hand = 0; var box = t.transform.GetComponent<BoxCollider>().size;
                for (int h = 0; h < 2; h++)
                {
                    if (!handValid[h]) continue;
                    Vector3 p = t.transform.InverseTransformPoint(handPositions[h]);
                    if (Mathf.Abs(p.x) < box.x * .5f && Mathf.Abs(p.y) < box.y * .5f && Mathf.Abs(p.z) < .08f) { hit = true; hand = h; }
                }
                // The return after the action matters: most actions call BuildMenu, which clears
                // touches, so the loop must not continue over a list that has changed.
                if (hit && !t.touching) { t.touching = true; touchLatch = true; Haptic(hand); Effect("click"); nextTouch = Time.unscaledTime + .32f; t.action(); return; }
                t.touching = hit;
            }
        }
        void BuildSettingsPanel()
        {
            // Each settings button cycles its value. The colour and skin buttons wrap through
            // three options by modulo 3.
            Button("Colour: " + new[] { "Cyan", "Purple", "Red" }[cfg.theme], new Vector3(-.2f, .22f, 0), new Vector2(.36f, .09f), () => { cfg.theme = (cfg.theme + 1) % 3; ApplyAppearance(); BuildMenu(); });
            Button("Disk skin: " + (cfg.skin + 1), new Vector3(.2f, .22f, 0), new Vector2(.36f, .09f), () => { cfg.skin = (cfg.skin + 1) % 3; BuildDisk(); Changed(); BuildMenu(); });
            // Choosing Off stops the voice source, and the Say that follows then plays nothing.
            Button("Voice: " + new[] { "Male", "Female", "Off" }[cfg.voice], new Vector3(-.2f, .09f, 0), new Vector2(.36f, .09f), () => { cfg.voice = (cfg.voice + 1) % 3; voice.Stop(); Changed(); BuildMenu(); Say("online"); });
            Button("Preview voice", new Vector3(.2f, .09f, 0), new Vector2(.36f, .09f), () => Say("online"));
            // Brightness steps by 0.2 and wraps to 0.2 once it reaches about 1, for example 0.8,
            // 1.0, 0.2.
            Button("Brightness +", new Vector3(-.2f, -.04f, 0), new Vector2(.36f, .09f), () => { cfg.brightness = cfg.brightness >= .99f ? .2f : Mathf.Min(1, cfg.brightness + .2f); ApplyAppearance(); });
            // Size steps by 0.15 and wraps at 1.4: 0.65, 0.8, 0.95, 1.1, 1.25, 1.4, then 0.65.
            Button("Size +", new Vector3(.2f, -.04f, 0), new Vector2(.36f, .09f), () => { cfg.size = cfg.size >= 1.39f ? .65f : Mathf.Min(1.4f, cfg.size + .15f); ApplyAppearance(); });
            Button("Voice quieter", new Vector3(-.2f, -.17f, 0), new Vector2(.36f, .09f), () => { cfg.voiceVolume = Mathf.Max(0, cfg.voiceVolume - .1f); Changed(); });
            Button("Voice louder", new Vector3(.2f, -.17f, 0), new Vector2(.36f, .09f), () => { cfg.voiceVolume = Mathf.Min(1, cfg.voiceVolume + .1f); Changed(); });
        }
        /// <summary>
        /// Changes the shared accent material, so every accent-coloured object updates without a
        /// rebuild. Purple parts and label colours already built keep their old colour.
        /// </summary>
        void ApplyAppearance() { accent.color = colours[cfg.theme] * (.3f + .7f * cfg.brightness); menu.transform.localScale = Vector3.one * cfg.size; Changed(); }
        /// <summary>
        /// Each call pushes the save 0.7 s later, so a run of quick changes produces one write.
        /// </summary>
        void Changed() { saveAt = Time.unscaledTime + .7f; }
        /// <summary>
        /// The new JSON goes to a .tmp file before the old file is touched. The previous file
        /// becomes .bak, which Awake falls back to if the main file cannot be read. Failures are
        /// only logged.
        /// </summary>
        void Save()
        {
            try
            {
                string temporary = settingsPath + ".tmp";
                File.WriteAllText(temporary, JsonUtility.ToJson(cfg, true));
                if (File.Exists(settingsPath))
                {
                    File.Copy(settingsPath, settingsPath + ".bak", true);
                    File.Delete(settingsPath);
                }
                File.Move(temporary, settingsPath);
            }
            catch (Exception e) { Logger.LogWarning("Settings save: " + e.Message); }
        }
        void RefreshMusic()
        {
            // File extensions are compared in lower case, so ".MP3" matches. The page resets to
            // the first, and errors such as a missing folder show in the status line.
            try { songs = Directory.GetFiles(Path.Combine(root, "Music")).Where(p => new[] { ".wav", ".ogg", ".mp3" }.Contains(Path.GetExtension(p).ToLowerInvariant())).OrderBy(p => p).ToList(); musicPage = 0; status = songs.Count + " songs found"; }
            catch (Exception e) { status = e.Message; }
        }
        /// <summary>
        /// The result is at most n characters including the ellipsis. For example, Short("abcdefg",
        /// 5) returns "abcd…".
        /// </summary>
        static string Short(string s, int n) { return s.Length <= n ? s : s.Substring(0, n - 1) + "…"; }
        void BuildMusicPanel()
        {
            Label(track >= 0 && track < songs.Count ? Short(Path.GetFileNameWithoutExtension(songs[track]), 32) : "Add WAV / OGG / MP3 to Tormero/Music", new Vector3(0, .29f, 0), .023f);
            // Three songs per page; each button's lambda captures its own idx.
            for (int row = 0; row < 3; row++) { int idx = musicPage * 3 + row; if (idx >= songs.Count) break; Button(Short(Path.GetFileNameWithoutExtension(songs[idx]), 32), new Vector3(0, .2f - row * .075f, 0), new Vector2(.68f, .06f), () => PlayTrack(idx)); }
            Button("Prev", new Vector3(-.25f, -.05f, 0), new Vector2(.17f, .065f), () => NextTrack(-1));
            Button(paused ? "Play" : "Pause", new Vector3(0, -.05f, 0), new Vector2(.20f, .065f), ToggleMusic);
            Button("Next", new Vector3(.25f, -.05f, 0), new Vector2(.17f, .065f), () => NextTrack(1));
            Button("Shuffle " + (cfg.shuffle ? "on" : "off"), new Vector3(-.2f, -.14f, 0), new Vector2(.35f, .065f), () => { cfg.shuffle = !cfg.shuffle; Changed(); BuildMenu(); });
            Button("Repeat " + (cfg.repeat ? "on" : "off"), new Vector3(.2f, -.14f, 0), new Vector2(.35f, .065f), () => { cfg.repeat = !cfg.repeat; Changed(); BuildMenu(); });
            Button("Vol -", new Vector3(-.3f, -.23f, 0), new Vector2(.14f, .065f), () => { cfg.musicVolume = Mathf.Max(0, cfg.musicVolume - .1f); Changed(); });
            Button("Refresh", new Vector3(-.1f, -.23f, 0), new Vector2(.18f, .065f), () => { RefreshMusic(); BuildMenu(); });
            // (Count + 2) / 3 rounds the page count up, so 7 songs give 3 pages. Max(1, ...)
            // avoids dividing by zero when there are no songs.
            Button("Page >", new Vector3(.11f, -.23f, 0), new Vector2(.18f, .065f), () => { musicPage = (musicPage + 1) % Math.Max(1, (songs.Count + 2) / 3); BuildMenu(); });
            Button("Vol +", new Vector3(.31f, -.23f, 0), new Vector2(.14f, .065f), () => { cfg.musicVolume = Mathf.Min(1, cfg.musicVolume + .1f); Changed(); });
        }
        /// <summary>
        /// With no clip loaded yet, this starts the first song. Otherwise it toggles pause and
        /// redraws the music panel so the button label flips.
        /// </summary>
        void ToggleMusic() { if (music.clip == null) { if (songs.Count > 0) PlayTrack(0); } else { paused = !paused; if (paused) music.Pause(); else music.UnPause(); if (menuOpen && panel == "Music") BuildMenu(); } }
        /// <summary>
        /// Shuffle picks any index, possibly the current one. Otherwise adding Count keeps the
        /// index non-negative: with 5 songs, track 0 and dir -1 give 4, and track -1 with dir 1
        /// gives 0.
        /// </summary>
        void NextTrack(int dir) { if (songs.Count == 0) return; int next = cfg.shuffle && songs.Count > 1 ? UnityEngine.Random.Range(0, songs.Count) : (track + dir + songs.Count) % songs.Count; PlayTrack(next); }
        /// <summary>
        /// loading stops Update from treating the stopped source as a finished song while the new
        /// file loads.
        /// </summary>
        void PlayTrack(int idx) { if (idx < 0 || idx >= songs.Count) return; track = idx; paused = false; loading = true; music.Stop(); StartCoroutine(LoadSong(songs[idx], ++loadToken)); }
        IEnumerator LoadSong(string path, int token)
        {
            // The audio type follows the extension, and anything other than .ogg or .mp3 is read
            // as WAV.
            var type = Path.GetExtension(path).ToLowerInvariant() == ".ogg" ? AudioType.OGGVORBIS : Path.GetExtension(path).ToLowerInvariant() == ".mp3" ? AudioType.MPEG : AudioType.WAV;
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip("file://" + path, type))
            { yield return request.SendWebRequest(); if (token == loadToken && request.result == UnityWebRequest.Result.Success) { AudioClip loaded = DownloadHandlerAudioClip.GetContent(request); loaded.name = Path.GetFileNameWithoutExtension(path); AudioClip previous = music.clip; music.clip = loaded; if (previous != null && previous != loaded) Destroy(previous); music.volume = cfg.musicVolume; music.Play(); status = loaded.name; } }
            loading = false; if (menuOpen && panel == "Music") BuildMenu();
        }
        /// <summary>
        /// The token is taken before the Off check, so even a silenced call cancels any voice line
        /// still loading. The clip is read from Voices/Male or Voices/Female by key.
        /// </summary>
        void Say(string key) { int id = ++speechToken; if (cfg.voice == 2) { voice.Stop(); return; } StartCoroutine(PlayClip(Path.Combine(root, "Voices", cfg.voice == 0 ? "Male" : "Female", key + ".wav"), voice, id)); }
        /// <summary>
        /// A custom WAV in Sounds replaces the built-in click for that key.
        /// </summary>
        void Effect(string key) { string file = Path.Combine(root, "Sounds", key + ".wav"); if (File.Exists(file)) StartCoroutine(PlayClip(file, effects, 0)); else effects.PlayOneShot(click, .7f); }
        /// <summary>
        /// Missing files end quietly. Token 0 (effects) always plays, while voice clips play only
        /// if no newer Say has run. Both cached and freshly loaded clips pass this check.
        /// </summary>
        IEnumerator PlayClip(string path, AudioSource source, int token = 0)
        {
            if (!File.Exists(path)) yield break;
            string url = "file://" + path;
            string extension = Path.GetExtension(path).ToLowerInvariant();
            AudioType audioType = extension == ".ogg" ? AudioType.OGGVORBIS : extension == ".mp3" ? AudioType.MPEG : AudioType.WAV;
            if (clips.TryGetValue(path, out AudioClip cached) && cached != null)
            {
                if (token == 0 || token == speechToken) { source.clip = cached; source.Play(); }
                yield break;
            }
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(url, audioType))
            { yield return request.SendWebRequest(); if (request.result == UnityWebRequest.Result.Success && (token == 0 || token == speechToken)) { AudioClip loaded = DownloadHandlerAudioClip.GetContent(request); clips[path] = loaded; source.clip = loaded; source.Play(); } }
        }
        void RefreshPlayers()
        {
            // The list is cleared even when the rig type was not found, leaving no players.
            players.Clear(); if (rigType == null) return;
            foreach (UnityEngine.Object item in UnityEngine.Object.FindObjectsByType(rigType, FindObjectsSortMode.None))
            {
                var rig = item as Component; if (rig == null) continue;
                // The local player's own rig is skipped by reading its isOfflineVRRig flag; a
                // missing or non-bool value counts as another player.
                bool own = Member(rig, "isOfflineVRRig") is bool && (bool)Member(rig, "isOfflineVRRig");
                if (!own) players.Add(rig);
            }
        }
        /// <summary>
        /// Tries two owner members, then three name members, and falls back to "Player" when none
        /// yields a value.
        /// </summary>
        string PlayerName(Component rig) { object player = Member(rig, "OwningNetPlayer") ?? Member(rig, "creator"); return Convert.ToString(Member(player, "NickName") ?? Member(player, "Nickname") ?? Member(player, "DefaultName") ?? "Player"); }
        /// <summary>
        /// Lists four names per page, rounding the page count up with (Count + 3) / 4.
        /// </summary>
        void BuildPlayersPanel() { Button("Name tags: " + (cfg.tags ? "on" : "off"), new Vector3(0, .25f, 0), new Vector2(.55f, .075f), () => { cfg.tags = !cfg.tags; Changed(); Say(cfg.tags ? "tags-on" : "tags-off"); BuildMenu(); }); for (int row = 0; row < 4; row++) { int idx = playerPage * 4 + row; if (idx >= players.Count) break; Label(Short(PlayerName(players[idx]), 18) + "  /  Platform ?", new Vector3(0, .13f - row * .075f, 0), .025f); } if (players.Count == 0) Label("No other players in view", new Vector3(0, .08f, 0), .032f); Button("Next page", new Vector3(0, -.23f, 0), new Vector2(.30f, .065f), () => { playerPage = (playerPage + 1) % Math.Max(1, (players.Count + 3) / 4); BuildMenu(); }); }
        void UpdateTags()
        {
            // Runs at most every 0.1 s. All tags hide when tags are off or a photo is being taken.
            if (Time.unscaledTime < nextTagCheck) return; nextTagCheck = Time.unscaledTime + .1f;
            int needed = cfg.tags && !photoBusy ? players.Count : 0;
            while (tags.Count < needed) { var t = Text("", world.transform, Vector3.zero, .045f, Color.white); tags.Add(t.gameObject); }
            for (int i = 0; i < tags.Count; i++)
            {
                // needed equals players.Count or zero, so i < needed keeps players[i] in range.
                bool active = i < needed && players[i] != null; tags[i].SetActive(active); if (!active) continue;
                Vector3 pos = players[i].transform.position + Vector3.up * .65f;
                // A tag shows only with a clear line from the head, though a hit on the player's
                // own body does not count as blocking.
                bool blocked = Physics.Linecast(head.position, pos, out RaycastHit hit, ~(1 << 2), QueryTriggerInteraction.Ignore);
                if (blocked && hit.transform.IsChildOf(players[i].transform)) blocked = false;
                tags[i].SetActive(!blocked);
                // Turning the tag's forward axis away from the viewer makes the text read
                // correctly from the head's position.
                tags[i].transform.position = pos; tags[i].transform.rotation = Quaternion.LookRotation(pos - head.position);
                tags[i].GetComponent<TextMesh>().text = Short(PlayerName(players[i]), 24) + "  [?]";
            }
        }
        /// <summary>
        /// Draws a 0.5 m square outline 2.5 cm above the point with the title 0.35 m above it,
        /// turned to the head's yaw.
        /// </summary>
        GameObject Marker(string title, Vector3 pos, Material mat)
        {
            var o = Node(title, world.transform, pos);
            Line(o.transform, new[] { new Vector3(-.25f,.025f,-.25f), new Vector3(.25f,.025f,-.25f), new Vector3(.25f,.025f,.25f), new Vector3(-.25f,.025f,.25f) }, mat, .009f, true);
            Text(title, o.transform, new Vector3(0, .35f, 0), .055f, Color.white); o.transform.rotation = Quaternion.Euler(0, head.eulerAngles.y, 0); return o;
        }
        /// <summary>
        /// Drops a point onto ground up to 4 m below it. If nothing is hit, it assumes the ground
        /// is 1.4 m lower.
        /// </summary>
        Vector3 Ground(Vector3 pos) { return Physics.Raycast(pos, Vector3.down, out RaycastHit hit, 4, ~(1 << 2), QueryTriggerInteraction.Ignore) ? hit.point : pos - Vector3.up * 1.4f; }
        void PlaceWaypoint()
        {
            // The waypoint goes on the first surface within 25 m along the gaze, or 5 m ahead in
            // open air.
            if (waypoint != null) Destroy(waypoint); Vector3 target = Physics.Raycast(head.position, head.forward, out RaycastHit hit, 25, ~(1 << 2), QueryTriggerInteraction.Ignore) ? hit.point : head.position + head.forward * 5;
            waypoint = Marker("WAYPOINT", target, accent); waypointText = Text("", waypoint.transform, new Vector3(0,.48f,0), .04f, colours[cfg.theme]); status = "Waypoint placed"; Say("waypoint");
        }
        /// <summary>
        /// The text shows the distance in metres to one decimal, for example "12.3 m".
        /// </summary>
        void UpdateWaypoint() { if (waypoint == null) return; waypoint.transform.rotation = Quaternion.LookRotation(waypoint.transform.position - head.position); if (waypointText != null) waypointText.text = Vector3.Distance(head.position, waypoint.transform.position).ToString("0.0") + " m"; }
        /// <summary>
        /// Moving either marker disarms and stops the timer, since the route has changed.
        /// </summary>
        void SetMarker(bool start) { timerRunning = false; armed = false; GameObject old = start ? startMarker : finishMarker; if (old != null) Destroy(old); GameObject marker = Marker(start ? "START" : "FINISH", Ground(head.position), start ? accent : purple); if (start) startMarker = marker; else finishMarker = marker; status = (start ? "Start" : "Finish") + " marker placed"; }
        /// <summary>
        /// Each coordinate is rounded to the nearest half metre and scaled by 2, so x = 3.26
        /// becomes 7. Moving a marker by a few centimetres usually keeps the same key and its
        /// stored best time.
        /// </summary>
        string Route() { Vector3 a = startMarker.transform.position, b = finishMarker.transform.position; return string.Join("_", new[] { Mathf.RoundToInt(a.x * 2), Mathf.RoundToInt(a.y * 2), Mathf.RoundToInt(a.z * 2), Mathf.RoundToInt(b.x * 2), Mathf.RoundToInt(b.y * 2), Mathf.RoundToInt(b.z * 2) }); }
        /// <summary>
        /// Arming needs both markers at least 1 m apart, and it fixes the route key used for
        /// records.
        /// </summary>
        void ArmTimer() { if (startMarker == null || finishMarker == null) status = "Place both markers first"; else if (Vector3.Distance(startMarker.transform.position, finishMarker.transform.position) < 1) status = "Move finish at least 1 metre from start"; else { armed = true; timerRunning = false; routeKey = Route(); status = "Armed: enter the start marker"; } }
        /// <summary>
        /// The head must be within 0.4 m of the marker horizontally and between 0.3 m below and 2.5
        /// m above it.
        /// </summary>
        bool Within(GameObject m) { Vector3 d = head.position - m.transform.position; return new Vector2(d.x, d.z).magnitude < .4f && d.y > -.3f && d.y < 2.5f; }
        void UpdateTimer()
        {
            // Entering the start marker while armed starts the clock once; it then disarms so
            // standing there does not restart it.
            if (armed && startMarker != null && Within(startMarker)) { armed = false; timerRunning = true; timerAt = Time.unscaledTime; status = "Timer running"; Say("timer-start"); }
            // The finish counts only after 0.3 s. The first time on a route is stored, and later
            // times replace it only when lower.
            if (timerRunning && finishMarker != null && Time.unscaledTime - timerAt > .3f && Within(finishMarker))
            { float seconds = Time.unscaledTime - timerAt; timerRunning = false; Record previous = cfg.records.Find(r => r.route == routeKey); bool best = previous == null || seconds < previous.seconds; if (previous == null) cfg.records.Add(new Record { route = routeKey, seconds = seconds }); else if (best) previous.seconds = seconds; Changed(); status = (best ? "New best: " : "Finished: ") + seconds.ToString("0.00") + " s"; Say(best ? "personal-best" : "timer-finish"); }
            if (timerText != null) timerText.text = TimerStatus();
        }
        /// <summary>
        /// A running timer shows elapsed time. Otherwise the ready state comes first, then the best
        /// time for the current route, then setup guidance.
        /// </summary>
        string TimerStatus() { if (timerRunning) return (Time.unscaledTime - timerAt).ToString("0.00") + " s"; Record r = cfg.records.Find(x => x.route == routeKey); return armed ? "Ready at start" : r == null ? "Place markers to begin" : "Best: " + r.seconds.ToString("0.00") + " s"; }
        IEnumerator Photo()
        {
            // The busy flag prevents overlapping captures and also stops touches and tags while
            // hidden.
            if (photoBusy) yield break; photoBusy = true;
            bool wasMenu = menuOpen; bool wasSettings = settingsOpen;
            menu.SetActive(false); settingsOpen = false; foreach (GameObject t in tags) t.SetActive(false); if (waypoint != null) waypoint.SetActive(false); if (startMarker != null) startMarker.SetActive(false); if (finishMarker != null) finishMarker.SetActive(false);
            // Waiting until the frame has rendered means the capture shows the scene without the
            // objects hidden above.
            yield return new WaitForEndOfFrame();
            // The timestamp goes down to milliseconds, so quick repeat photos get distinct names.
            string path = Path.Combine(root, "Photos", "Tormero-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".png");
            Texture2D texture = null;
            try { texture = ScreenCapture.CaptureScreenshotAsTexture(); File.WriteAllBytes(path, texture.EncodeToPNG()); status = "Photo saved"; }
            catch (Exception e) { status = "Photo failed: " + e.Message; }
            finally
            {
                if (texture != null) Destroy(texture);
                // Tags are not turned back on here; UpdateTags does that once photoBusy is
                // cleared.
                photoBusy = false; menu.SetActive(wasMenu); settingsOpen = wasSettings; if (waypoint != null) waypoint.SetActive(true); if (startMarker != null) startMarker.SetActive(true); if (finishMarker != null) finishMarker.SetActive(true);
            }
            if (status == "Photo saved") Say("photo");
        }
        void OnGUI()
        {
            // The window is drawn only while settings are open; V toggles them in Update.
            if (cfg == null || !settingsOpen) return;
            UnityEngine.GUI.color = Color.white;
            // The window keeps a 20-pixel margin on screens smaller than its default size.
            window.width = Mathf.Min(540, Screen.width - 20); window.height = Mathf.Min(740, Screen.height - 20);
            window = GUILayout.Window(194621, window, DrawSettings, "TORMERO 1.0.2  |  V to close");
        }
        /// <summary>
        /// This is Unity's immediate-mode GUI, redrawn on every GUI event. Each control's returned
        /// value is compared with cfg to detect a change.
        /// </summary>
        void DrawSettings(int id)
        {
            scroll = GUILayout.BeginScrollView(scroll);
            GUILayout.Label(status);
            GUILayout.Space(8);
            if (world == null) GUILayout.Label("Waiting for the player camera...");
            else
            {
                GUILayout.Label("DESK PLACEMENT — stand on the ledge, face into the room");
                if (GUILayout.Button("Place desk in front of me")) PlaceDesk();
                if (cfg.deskPlaced)
                {
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("Left")) MoveDesk(-desk.transform.right * .05f);
                    if (GUILayout.Button("Right")) MoveDesk(desk.transform.right * .05f);
                    if (GUILayout.Button("Forward")) MoveDesk(desk.transform.forward * .05f);
                    if (GUILayout.Button("Back")) MoveDesk(-desk.transform.forward * .05f);
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button("Up 5cm")) MoveDesk(Vector3.up * .05f);
                    if (GUILayout.Button("Down 5cm")) MoveDesk(Vector3.down * .05f);
                    // Turns 15° about the desk's own vertical axis, then re-seats the disk on the
                    // rotated dock.
                    if (GUILayout.Button("Rotate 15")) { desk.transform.Rotate(0, 15, 0); StoreDesk(); Dock(false); }
                    GUILayout.EndHorizontal();
                    if (GUILayout.Button("Reset disk to dock")) Dock();
                    // Lifts the disk above the desk and opens the menu without needing a throw.
                    if (GUILayout.Button("Open hologram (desktop test)")) { disk.transform.position = desk.transform.TransformPoint(new Vector3(0, 1.35f, -.1f)); OpenMenu(); }
                }
            }
            GUILayout.Space(8);
            GUILayout.Label("APPEARANCE");
            int theme = GUILayout.SelectionGrid(cfg.theme, new[] { "Cyan", "Purple", "Red" }, 3);
            // Before the world exists there is no accent material to update, so the change is only
            // saved.
            if (theme != cfg.theme) { cfg.theme = theme; if (world != null) ApplyAppearance(); else Changed(); }
            int skin = GUILayout.SelectionGrid(cfg.skin, new[] { "Classic disk", "Silver disk", "Violet disk" }, 3);
            if (skin != cfg.skin) { cfg.skin = skin; if (disk != null) BuildDisk(); Changed(); }
            float brightness = Slider("Brightness", cfg.brightness, .15f, 1), size = Slider("Hologram size", cfg.size, .65f, 1.4f);
            if (brightness != cfg.brightness || size != cfg.size) { cfg.brightness = brightness; cfg.size = size; if (world != null) ApplyAppearance(); else Changed(); }
            GUILayout.Label("VOICE"); int voice = GUILayout.SelectionGrid(cfg.voice, new[] { "Male", "Female", "Off" }, 3);
            // Raising speechToken cancels any voice clip still loading for the old voice.
            if (voice != cfg.voice) { cfg.voice = voice; speechToken++; this.voice.Stop(); Changed(); }
            float level = Slider("Voice volume", cfg.voiceVolume, 0, 1); if (level != cfg.voiceVolume) { cfg.voiceVolume = level; Changed(); }
            if (GUILayout.Button("Preview voice")) Say("online");
            GUILayout.Label("MUSIC"); float musicVolume = Slider("Music volume", cfg.musicVolume, 0, 1); if (musicVolume != cfg.musicVolume) { cfg.musicVolume = musicVolume; Changed(); }
            bool stop = GUILayout.Toggle(cfg.stopOnDock, "Stop music when disk docks"); if (stop != cfg.stopOnDock) { cfg.stopOnDock = stop; Changed(); }
            GUILayout.BeginHorizontal(); if (GUILayout.Button("Refresh songs")) RefreshMusic(); if (GUILayout.Button(paused ? "Play" : "Pause")) ToggleMusic(); if (GUILayout.Button("Next")) NextTrack(1); GUILayout.EndHorizontal();
            // IndexOf returns each entry's position; GetFiles does not list the same path twice.
            foreach (string path in songs){ int index = songs.IndexOf(path); if (GUILayout.Button(Short(Path.GetFileNameWithoutExtension(path), 45))) PlayTrack(index);}            
            bool tagsOn = GUILayout.Toggle(cfg.tags, "Overhead player names (platform unknown)"); if (tagsOn != cfg.tags) { cfg.tags = tagsOn; Changed(); }
            if (world != null && GUILayout.Button("Take clean photo")) StartCoroutine(Photo()); if (GUILayout.Button("Save settings")) { Save(); status = "Settings saved"; }
            GUILayout.Label("Grip disk to grab. Throw to open. Touch a panel.\nReturn disk to its dock to close. V opens desktop settings.");
            GUILayout.EndScrollView(); GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }
        /// <summary>
        /// Shows the value to two decimals above the slider and returns the slider's new value.
        /// </summary>
        float Slider(string label, float value, float min, float max) { GUILayout.Label(label + ": " + value.ToString("0.00")); return GUILayout.HorizontalSlider(value, min, max); }
        /// <summary>
        /// Moves the desk 5 cm per press along its own axes, then saves and re-seats the disk.
        /// </summary>
        void MoveDesk(Vector3 delta) { desk.transform.position += delta; StoreDesk(); Dock(false); }
        void OnDestroy()
        {
            // Coroutines stop first, then settings are saved, then every object, material, clip,
            // mesh and source this class created is destroyed.
            alive = false; StopAllCoroutines(); if (cfg != null) Save();
            if (world != null) Destroy(world);
            foreach (Material m in materials) if (m != null) Destroy(m);
            foreach (AudioClip c in clips.Values) if (c != null) Destroy(c);
            if (boxMesh != null) Destroy(boxMesh);
            if (click != null) Destroy(click);
            if (music != null) { if (music.clip != null) Destroy(music.clip); Destroy(music); }
            if (voice != null) Destroy(voice);
            if (effects != null) Destroy(effects);
        }
    }
}
