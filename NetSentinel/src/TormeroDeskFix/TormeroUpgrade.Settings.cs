/*
 * Binds the upgrade's settings and accent colour, draws the desktop settings window and replaces
 * the core's menu build through Harmony prefixes. It also aims the hand pointer at hologram
 * targets, plays a custom startup sound, builds and tears down the desk extras, and keeps the
 * trophy display current. The core is read, written and called by member name through Read, Set
 * and Call. Colour edits go through PickColour or a theme change into SaveColourSoon. TickSettings
 * then runs PersistColour once the half-second delay is over, and colourSaveAt is negative
 * whenever no save is pending. Meshes built here go into ownedMeshes, which CleanupWorld destroys
 * and clears along with every other built object and reference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Tormero;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.XR;

namespace TormeroDeskFix
{
    /// <summary>Settings, colour, pointer, world lifetime and extras: the members the other parts
    /// call.</summary>
    public sealed partial class TormeroUpgrade : MonoBehaviour
    {
        /// <summary>
        /// Indices match the cases in DrawDesktop: 0 Look through 4 World, while Extras at 5 falls
        /// into the default branch.
        /// </summary>
        private static readonly string[] DesktopTabs = { "Look", "Input", "Audio", "Tags", "World", "Extras" };

        private void InitSettings(ConfigFile cfg)
        {
            // The stored colour has no '#', since ToHtmlStringRGB writes RRGGBB; the '#' is added
            // back when it is parsed below.
            savedColour = cfg.Bind("Colour", "Custom colour", ColorUtility.ToHtmlStringRGB(Palette[0]), "Custom accent colour as RRGGBB.");
            savedCustom = cfg.Bind("Colour", "Use custom colour", false, "Use the custom colour instead of the theme preset.");
            rayInput = cfg.Bind("Input", "Pointer", true, "Point at the hologram and press the trigger.");
            touchInput = cfg.Bind("Input", "Touch", true, "Touch the hologram with a hand.");
            // Pointer and touch can never both be off, as in the menu.
            if (!rayInput.Value && !touchInput.Value) touchInput.Value = true;
            // An unreadable stored colour keeps the first palette colour.
            if (ColorUtility.TryParseHtmlString("#" + savedColour.Value, out Color colour)) pickedColour = colour;
            // The wheel's hue, saturation and value start from the loaded colour so its markers
            // match it.
            Color.RGBToHSV(pickedColour, out hue, out saturation, out value);
            useCustom = savedCustom.Value;
        }

        /// <summary>A pending colour change is stored once its debounce has passed.</summary>
        private void TickSettings()
        {
            // Unscaled time keeps the delay running while game time is paused or slowed.
            if (colourSaveAt >= 0f && Time.unscaledTime >= colourSaveAt) PersistColour();
        }

        /// <summary>The custom colour when it is chosen, otherwise the theme's palette colour.</summary>
        private Color AccentColour() => useCustom ? pickedColour : Palette[prefs == null ? 0 : Mathf.Clamp(prefs.theme, 0, 2)];

        /// <summary>
        /// Hue wraps, so 1.25 becomes 0.25, while saturation and value are clamped to 0..1. Any
        /// pick also switches to the custom colour.
        /// </summary>
        private void PickColour(float h, float s, float v)
        {
            hue = Mathf.Repeat(h, 1f); saturation = Mathf.Clamp01(s); value = Mathf.Clamp01(v);
            pickedColour = Color.HSVToRGB(hue, saturation, value);
            useCustom = true;
            RefreshWheelMarkers(); UpdateTheme(); SaveColourSoon();
        }

        /// <summary>Dragging changes the colour every frame, so it is written half a second after the last change.</summary>
        private void SaveColourSoon() => colourSaveAt = Time.unscaledTime + .5f;

        private void PersistColour()
        {
            // The pending mark is cleared first, so TickSettings does not save again on the next
            // frame.
            colourSaveAt = -1f;
            savedColour.Value = ColorUtility.ToHtmlStringRGB(pickedColour);
            savedCustom.Value = useCustom;
        }

        /// <summary>A point on a picker, in its local space, as 0..1 across and up.</summary>
        private Vector2 PickerUV(UiTarget target, Vector3 local) =>
            new Vector2(InteractionRules.NormalizedAxis(local.x, target.size.x), InteractionRules.NormalizedAxis(local.y, target.size.y));

        /// <summary>A flat picker face of the given size, textured 0..1, whose root is unscaled so
        /// hand points map to metres.</summary>
        private Transform PickerQuad(string name, Transform parent, Vector3 position, Vector2 size, Material material)
        {
            // The quad is centred on its root. A size of (0.2, 0.1) gives corners at x = ±0.1 and
            // y = ±0.05, and two triangles cover it. The mesh goes into ownedMeshes so that
            // CleanupWorld destroys it.
            GameObject root = Node(name, parent, position);
            float x = size.x * .5f, y = size.y * .5f;
            var mesh = new Mesh { name = name, vertices = new[] { new Vector3(-x, -y, 0), new Vector3(x, -y, 0), new Vector3(x, y, 0), new Vector3(-x, y, 0) },
                uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) }, triangles = new[] { 0, 2, 1, 0, 3, 2 } };
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); ownedMeshes.Add(mesh);
            root.AddComponent<MeshFilter>().sharedMesh = mesh; root.AddComponent<MeshRenderer>().sharedMaterial = material;
            return root.transform;
        }

        /// <summary>The hand's pointing ray against a target's surface (its z = 0 plane): the point
        /// in target space, the world point and the distance, within 1.5 m.</summary>
        private bool Project(UiTarget target, Transform tip, int hand, out Vector3 plane, out Vector3 hit, out float distance)
        {
            // On a false return, both points stay zero.
            plane = hit = Vector3.zero;
            Vector3 direction = tip.forward;
            // The controller's own rotation, carried into the head's frame, gives the pointing
            // direction when the headset reports it, as on the phone.
            var head = Read<Transform>(core, "head");
            // Both rotations must be reported. The grip rotation is taken relative to the
            // headset's own rotation and then turned by the head transform's world rotation. If
            // either rotation is missing, the tip's forward axis is used.
            if (head != null && InputDevices.GetDeviceAtXRNode(hand == 0 ? XRNode.LeftHand : XRNode.RightHand).TryGetFeatureValue(CommonUsages.deviceRotation, out Quaternion grip)
                && InputDevices.GetDeviceAtXRNode(XRNode.Head).TryGetFeatureValue(CommonUsages.deviceRotation, out Quaternion headRotation))
                direction = head.rotation * Quaternion.Inverse(headRotation) * grip * Vector3.forward;
            // In the target's local space its surface is the z = 0 plane, so only the z parts of
            // the start and direction matter for the intersection.
            Vector3 origin = target.root.InverseTransformPoint(tip.position);
            Vector3 along = target.root.InverseTransformPoint(tip.position + direction) - origin;
            // The 1.5 passed here is the reach limit; without a hit within it there is no
            // projected point.
            if (!InteractionRules.TryPlaneDistance(origin.z, along.z, 1.5f, out distance)) return false;
            // z is set to exactly 0 so rounding cannot leave the point slightly off the surface.
            plane = origin + along * distance; plane.z = 0f;
            hit = target.root.TransformPoint(plane);
            return true;
        }

        private void EnsureHologramPointer()
        {
            // The pointer is built once. It returns early only when both the ray and the cursor
            // exist.
            if (hologramRay != null && hologramCursor != null) return;
            Transform world = Read<GameObject>(core, "world").transform;
            var rayObject = Node("Hologram pointer", world, Vector3.zero);
            hologramRay = rayObject.AddComponent<LineRenderer>(); hologramRay.useWorldSpace = true; hologramRay.positionCount = 2;
            // The ray tapers from 1.5 mm to 0.8 mm and starts hidden until a hit shows it.
            hologramRay.startWidth = .0015f; hologramRay.endWidth = .0008f; hologramRay.sharedMaterial = neon; hologramRay.enabled = false;
            hologramCursor = Rounded("Hologram cursor", world, Vector3.zero, .008f, .008f, .002f, .004f, neon); hologramCursor.SetActive(false);
        }

        private void HideHologramPointer()
        {
            if (hologramRay != null) hologramRay.enabled = false;
            if (hologramCursor != null) hologramCursor.SetActive(false);
        }

        /// <summary>The hologram's targets after a rebuild: every touch control the core holds,
        /// with its panel face for the press visual, then the colour pickers.</summary>
        private void RebuildTargets()
        {
            // The capture and latch are cleared because they may refer to targets from the
            // previous build.
            targets.Clear(); capture = null; hologramLatch.Reset();
            var all = Read<List<TouchControl>>(core, "touches");
            if (all != null)
                foreach (var c in all)
                {
                    // Controls without a transform or a BoxCollider are skipped; the collider's x
                    // and y give the target size.
                    if (c.transform == null) continue;
                    var box = c.transform.GetComponent<BoxCollider>();
                    if (box == null) continue;
                    var size = new Vector2(box.size.x, box.size.y);
                    var face = c.transform.Find("Panel");
                    // A press visual exists only when the control has a child named "Panel";
                    // otherwise pad stays null.
                    Pad pad = face == null ? null : new Pad { root = c.transform, face = face, renderer = face.GetComponent<MeshRenderer>(), origin = face.localPosition, size = size, glass = true };
                    targets.Add(new UiTarget { root = c.transform, size = size, click = c.action, pad = pad });
                }
            // The colour pickers come after every touch control in the list.
            targets.AddRange(colourTargets);
        }

        /// <summary>
        /// Rebuilding through the core's BuildMenu goes through MenuBuilding, which draws the new
        /// tab.
        /// </summary>
        private void SetSettingsTab(int tab) { settingsTab = Mathf.Clamp(tab, 0, 3); Call(core, "BuildMenu"); }

        private void BuildSettingsTabbed() => BuildReferenceSettings();

        private void Toggle(ConfigEntry<bool> option, string label)
        {
            bool on = GUILayout.Toggle(option.Value, label);
            // The entry is assigned only when the user flips the toggle, not on every GUI pass.
            if (on != option.Value) option.Value = on;
        }

        private float Slider(string label, float v, float min, float max)
        {
            // Returns the slider's new value; callers compare it with the old one to detect a
            // change.
            GUILayout.Label(label + ": " + v.ToString("0.00"));
            return GUILayout.HorizontalSlider(v, min, max);
        }

        /// <summary>Harmony prefix on the core's settings window: the tabbed desktop settings
        /// replace its content.</summary>
        private static bool DesktopPrefix()
        {
            TormeroUpgrade s = Current;
            // Returning true lets the core's own window run until the upgrade is fully set up;
            // returning false skips it.
            if (s == null || s.failed || s.core == null || s.prefs == null) return true;
            s.DrawDesktop();
            return false;
        }

        private void DrawDesktop()
        {
            GUILayout.Label(Read<string>(core, "status") ?? "");
            // While the search returns true, it replaces the tabs for this frame.
            if (DrawSettingsSearch()) return;
            // Clamping keeps an out-of-range stored tab from selecting nothing.
            desktopTab = GUILayout.SelectionGrid(Mathf.Clamp(desktopTab, 0, DesktopTabs.Length - 1), DesktopTabs, DesktopTabs.Length);
            scroll = GUILayout.BeginScrollView(scroll);
            switch (desktopTab)
            {
                case 0:
                    int theme = GUILayout.SelectionGrid(prefs.theme, ThemeNames, 3);
                    // Choosing a theme turns the custom colour off, and SaveColourSoon later
                    // stores useCustom as false.
                    if (theme != prefs.theme) { prefs.theme = theme; useCustom = false; SaveColourSoon(); Call(core, "ApplyAppearance"); UpdateTheme(); }
                    int skin = GUILayout.SelectionGrid(prefs.skin, new[] { "Classic disk", "Silver disk", "Violet disk" }, 3);
                    if (skin != prefs.skin) { prefs.skin = skin; Call(core, "BuildDisk"); Changed(); }
                    float brightness = Slider("Brightness", prefs.brightness, .15f, 1), size = Slider("Hologram size", prefs.size, .65f, 1.4f);
                    if (brightness != prefs.brightness || size != prefs.size) { prefs.brightness = brightness; prefs.size = size; Call(core, "ApplyAppearance"); }
                    DrawWheelDesktop(); DrawPolishDesktop();
                    Toggle(animationOn, "Disk animation"); Toggle(lightsOn, "Reactive desk lights"); Toggle(orbOn, "Assistant orb"); Toggle(visualiserOn, "Music visualiser");
                    // Opacity is written back on every pass, with no change check.
                    menuOpacity.Value = Slider("Glass opacity", menuOpacity.Value, .04f, .35f);
                    break;
                case 1:
                    Toggle(rayInput, "Pointer (point and press the trigger)"); Toggle(touchInput, "Touch");
                    // The same rule as at load: turning off both input modes turns touch back on.
                    if (!rayInput.Value && !touchInput.Value) touchInput.Value = true;
                    inputHand.Value = GUILayout.SelectionGrid(inputHand.Value, new[] { "Both hands", "Left", "Right" }, 3);
                    Toggle(phoneOn, "Desk phone"); Toggle(wristOn, "Wrist recall"); Toggle(feedbackOn, "Haptic feedback");
                    break;
                case 2:
                    int voice = GUILayout.SelectionGrid(prefs.voice, new[] { "Male", "Female", "Off" }, 3);
                    if (voice != prefs.voice) { prefs.voice = voice; Read<AudioSource>(core, "voice")?.Stop(); Changed(); }
                    float voiceVolume = Slider("Voice volume", prefs.voiceVolume, 0, 1), musicVolume = Slider("Music volume", prefs.musicVolume, 0, 1);
                    if (voiceVolume != prefs.voiceVolume || musicVolume != prefs.musicVolume) { prefs.voiceVolume = voiceVolume; prefs.musicVolume = musicVolume; Changed(); }
                    bool stop = GUILayout.Toggle(prefs.stopOnDock, "Pause music when the disk docks"); if (stop != prefs.stopOnDock) { prefs.stopOnDock = stop; Changed(); }
                    if (GUILayout.Button("Refresh music")) RefreshMusicLibrary();
                    Toggle(greetingOn, "Startup greeting");
                    DrawPlaylistEditor();
                    break;
                case 3:
                    bool tags = GUILayout.Toggle(prefs.tags, "Name tags"); if (tags != prefs.tags) { prefs.tags = tags; Changed(); }
                    DrawTagOptions();
                    break;
                case 4:
                    DrawWindOptions();
                    if (GUILayout.Button("Place desk in front of me")) Call(core, "PlaceDesk");
                    if (GUILayout.Button("Take clean photo")) ((MonoBehaviour)core).StartCoroutine((IEnumerator)Call(core, "Photo"));
                    if (GUILayout.Button("Recall disk")) Recall();
                    break;
                // Tab 5 and any larger index draw the extras settings.
                default: DrawExtrasSettings(); break;
            }
            // The top 25 pixels across the window act as its drag handle.
            GUILayout.EndScrollView(); GUI.DragWindow(new Rect(0, 0, 10000, 25));
        }

        /// <summary>Harmony prefix on the core's BuildMenu: once the upgrade is built, the angular
        /// interface replaces the core's menu, and a switch row's rebuild (suppressMenuRebuild)
        /// keeps the current view. MenuBuilt still runs after it.</summary>
        private static bool MenuBuilding()
        {
            TormeroUpgrade s = Current;
            if (s == null || s.failed || s.core == null || s.menu == null || s.extras == null) return true;
            // A rebuild asked for by a switch row changes nothing, so the current view stays.
            if (s.suppressMenuRebuild) return false;
            // Polish view, colour targets and capture are reset before the rebuild, because the
            // build makes them anew.
            s.ResetPolishView(); s.colourTargets.Clear(); s.capture = null;
            s.BuildCircularMenu();
            return false;
        }

        private void RefreshMusicLibrary()
        {
            Call(core, "RefreshMusic");
            musicLibraryPage = 0;
            // The core menu is rebuilt only when it is open, so it shows page 0 of the refreshed
            // library.
            if (Read<bool>(core, "menuOpen")) Call(core, "BuildMenu");
        }

        /// <summary>Plays the chosen file from Tormero/Sounds/Startup at the voice volume.</summary>
        private IEnumerator PlayCustomStartup()
        {
            // GetFileName keeps only the file name from the setting, so the path stays inside
            // Sounds/Startup.
            string path = TormeroPath("Sounds", "Startup", Path.GetFileName(startupFile.Value));
            if (!File.Exists(path)) { Set(core, "status", "Startup sound not found: " + Path.GetFileName(path)); yield break; }
            string extension = Path.GetExtension(path).ToLowerInvariant();
            // Any extension other than .ogg or .mp3 is loaded as WAV.
            AudioType type = extension == ".ogg" ? AudioType.OGGVORBIS : extension == ".mp3" ? AudioType.MPEG : AudioType.WAV;
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip("file://" + path, type))
            {
                yield return request.SendWebRequest();
                // On failure startupPlayed stays false, so a later BuildExtras tries the sound
                // again.
                if (request.result != UnityWebRequest.Result.Success) { Set(core, "status", "Startup sound failed: " + request.error); yield break; }
                // The previous clip is destroyed before being replaced, so reloading does not keep
                // old clips.
                if (welcomeClip != null) Destroy(welcomeClip);
                welcomeClip = DownloadHandlerAudioClip.GetContent(request);
                // The source is added once and is fully 2D (spatialBlend 0).
                if (welcomeSource == null) { welcomeSource = gameObject.AddComponent<AudioSource>(); welcomeSource.playOnAwake = false; welcomeSource.spatialBlend = 0; }
                welcomeSource.clip = welcomeClip; welcomeSource.volume = prefs.voiceVolume; welcomeSource.Play();
                startupPlayed = true;
            }
        }

        private void NextTrack() => Call(core, "NextTrack", 1);

        private void TogglePause() => Call(core, "ToggleMusic");

        /// <summary>Removes everything the upgrade built into the world, so a new desk starts clean.</summary>
        private void CleanupWorld()
        {
            // The part-specific cleanups run first, then the objects held here are destroyed and
            // their references are cleared.
            CleanupHologram(); CleanupPolish(); CleanupExtras(); CleanupReferenceWorld(); DestroyPickerTextures(); DestroyReferenceAssets();
            foreach (GameObject o in new[] { extras, phone, wrist, burst, phoneCursor }) if (o != null) Destroy(o);
            if (phoneRay != null) Destroy(phoneRay.gameObject);
            if (startupSound != null) Destroy(startupSound);
            if (startupClip != null) Destroy(startupClip);
            foreach (Mesh m in ownedMeshes) if (m != null) Destroy(m);
            ownedMeshes.Clear(); roundedMeshes.Clear(); phonePads.Clear(); menuPads.Clear();
            extras = phone = phoneScreen = phoneDock = wrist = burst = orb = visualiser = phoneCursor = null; phoneRay = null;
            // phoneHand -1 means no hand holds the phone, and labelTheme -1 forces the labels to
            // be recoloured next time.
            phoneHolder = null; phoneHand = -1; returning = false; menuGlass = null; labelTheme = -1;
        }

        /// <summary>The desk extras: note, trophies, welcome message, orb face, quick wrist menu,
        /// the ghost, the desk games and the companions.</summary>
        private void BuildExtras()
        {
            // The time of this build is recorded in adventureBootAt.
            adventureBootAt = Time.unscaledTime;
            adventureRoot = Node("TORMERO extras", desk.transform, Vector3.zero);
            deskSurface = Mat(new Color(.055f, .065f, .09f)); previousDeskFinish = -1;
            Transform top = desk.transform.Find("Desktop graphite surface");
            // The desk keeps its own top material when it has no child with that name.
            if (top != null) top.GetComponent<MeshRenderer>().sharedMaterial = deskSurface;
            noteRoot = Node("Holographic note", adventureRoot.transform, new Vector3(-.32f, 1.3f, .2f));
            noteLabel = Text(WrapNote(noteText.Value), noteRoot.transform, Vector3.zero, .018f);
            trophyRoot = Node("Desk trophies", adventureRoot.transform, new Vector3(.3f, .84f, .19f));
            welcomeLabel = Text(welcomeMessage.Value, adventureRoot.transform, new Vector3(0, 1.42f, 0), .03f);
            orbFace = Node("Assistant face", adventureRoot.transform, Vector3.zero);
            moodText = Text("•  •\n  -  ", orbFace.transform, Vector3.zero, .012f);
            quickWristRoot = Node("Quick wrist menu", wrist.transform, new Vector3(0, .055f, 0));
            string[] labels = { "MUSIC", "PHOTO", "RECALL", "MENU", "FOCUS" };
            // Actions pair with labels by index: MUSIC toggles pause, PHOTO runs the core's Photo
            // coroutine, and so on down to FOCUS.
            Action[] actions = { TogglePause, () => ((MonoBehaviour)core).StartCoroutine((IEnumerator)Call(core, "Photo")), Recall, OpenFromWrist, () => SetFocus(true) };
            // Pads are stacked 0.034 m apart, each 0.092 by 0.029 m.
            for (int i = 0; i < labels.Length; i++) quickPads.Add(MakePad(quickWristRoot.transform, labels[i], new Vector3(0, i * .034f, 0), new Vector2(.092f, .029f), actions[i], .009f));
            quickWristRoot.SetActive(false);
            BuildGhostObjects(); BuildDeskGames(); BuildCompanions();
            lastTrophyKey = null; RefreshTrophies();
            // The custom startup sound plays at most once per session, and only when both options
            // are on.
            if (customStartup.Value && greetingOn.Value && !startupPlayed) StartCoroutine(PlayCustomStartup());
        }

        /// <summary>Up to three of the fastest timer records stand on the desk, rebuilt only when they change.</summary>
        private void RefreshTrophies()
        {
            if (trophyRoot == null || prefs == null || prefs.records == null) return;
            // Null records are ignored; the three lowest times are kept in ascending order.
            var best = prefs.records.Where(r => r != null).OrderBy(r => r.seconds).Take(3).ToList();
            // The key looks like "A:12.30|B:15.00". Equal keys mean nothing to rebuild.
            string key = string.Join("|", best.Select(r => r.route + ":" + r.seconds.ToString("0.00")));
            if (key == lastTrophyKey) return;
            lastTrophyKey = key;
            for (int i = 0; i < trophyObjects.Length; i++)
            {
                if (trophyObjects[i] != null) Destroy(trophyObjects[i]);
                trophyObjects[i] = null;
                // Slots past the number of records are only cleared, so two records leave the
                // third slot empty.
                if (i >= best.Count) continue;
                // Trophies sit at x = -0.09, 0 and 0.09, with the fastest on the left.
                GameObject trophy = Node("Trophy " + (i + 1), trophyRoot.transform, new Vector3((i - 1) * .09f, 0, 0));
                Box("Trophy base", trophy.transform, new Vector3(0, .006f, 0), new Vector3(.06f, .012f, .04f), dim);
                // Cup height falls with rank: 0.055, 0.043 and 0.031 m.
                Box("Trophy cup", trophy.transform, new Vector3(0, .04f, 0), new Vector3(.03f, .055f - i * .012f, .03f), neon);
                Text((i + 1) + "\n" + best[i].seconds.ToString("0.00") + " s", trophy.transform, new Vector3(0, .1f, 0), .012f);
                trophyObjects[i] = trophy;
            }
        }
    }
}
