/*
 * Builds the home hub of the floating menu and the controls around it, then animates them each
 * frame. BuildAngularHome lays out six panels through HubPanel, and each is registered so
 * TickPolish can unfold them one after another, timed from the clock that ResetPolishView resets.
 * HubRow adds rows whose switch thumbs TickPolish slides toward the value their read delegate
 * returns. InitPolish must run before any builder, because the pins, profile slots and the unfold
 * and lock settings are config entries bound there. ReserveMenuInput lets a hand grab the bar from
 * AddPolishChrome and carry the menu, and theme profiles are kept as JSON strings in config and
 * clamped when read back.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace TormeroDeskFix
{
    /// <summary>Menu polish: panel unfolding, holo grip, player platform
    /// labels, saved pin/profile controls.</summary>
    public sealed partial class TormeroUpgrade
    {
        /// <summary>
        /// Adds one row to a hub panel at a fixed vertical step of 0.055, so row 0 sits at y 0.029
        /// and row 2 at 0.029 - 0.110 = -0.081. When state is given, the row shows a sliding switch
        /// and its action runs through AnimateToggle. Otherwise the row shows a chevron and runs
        /// the action directly.
        /// </summary>
        void HubRow(Transform panel, string label, int row, Action action, bool? state = null, Func<bool> readState = null)
        {
            // The cast to Action is needed because both branches of the conditional operator must
            // share one type, and a lambda on its own has none.
            GameObject rowPad = MakeMenuButton("", Vector3.zero, new Vector2(0.365f, 0.045f),
                state.HasValue ? (Action)(() => AnimateToggle(action)) : action);
            rowPad.transform.SetParent(panel, false);
            rowPad.transform.localPosition = new Vector3(0f, 0.029f - row * 0.055f, -0.006f);
            TextMesh rowText = Text(label, rowPad.transform, new Vector3(-0.029f, 0f, -0.008f), 0.020f);
            FitAngularLabel(rowText, 0.275f);
            if (state.HasValue)
            {
                GameObject track = Rounded("Toggle track", rowPad.transform, new Vector3(0.145f, 0f, -0.008f),
                    0.043f, 0.022f, 0.003f, 0.011f, state.Value ? ringGlass : buttonGlass);
                GameObject thumb = Rounded("Toggle thumb", rowPad.transform,
                    new Vector3(0.145f + (state.Value ? 0.009f : -0.009f), 0f, -0.012f),
                    0.015f, 0.015f, 0.002f, 0.007f, Read<Material>(core, "metal"));
                // Without readState, the reader returns the captured build-time value, so such a
                // switch never moves after the row is built.
                slidingToggles.Add(new SlidingToggle
                {
                    thumb = thumb.transform,
                    track = track.GetComponent<MeshRenderer>(),
                    read = readState ?? (() => state.Value),
                    amount = state.Value ? 1f : 0f
                });
            }
            else Text(">", rowPad.transform, new Vector3(0.145f, 0f, -0.009f), 0.024f);
        }

        /// <summary>
        /// Builds a plate and a header button that navigates to destination, drawing the given icon
        /// index at 0.72 scale. The plate is returned so HubRow can parent rows in its local space.
        /// The plate is registered only after all its children exist, so the unfold moves the whole
        /// panel as one.
        /// </summary>
        Transform HubPanel(Transform parent, string title, string subtitle, Vector3 position,
                           string destination, int icon)
        {
            Transform root = AngularPlate(title, parent, position, 0.43f, 0.275f, 0.100f).transform;
            GameObject open = MakeMenuButton("", Vector3.zero, new Vector2(0.350f, 0.052f),
                () => Navigate(destination));
            open.transform.SetParent(root, false);
            open.transform.localPosition = new Vector3(0f, 0.091f, -0.005f);
            GameObject iconRoot = Node("Section icon", open.transform, new Vector3(-0.142f, 0f, -0.002f));
            iconRoot.transform.localScale = Vector3.one * 0.72f;
            DrawNavIcon(iconRoot.transform, icon);
            Text(title, open.transform, new Vector3(0.015f, 0.007f, -0.008f), 0.026f);
            Text(subtitle, open.transform, new Vector3(0.015f, -0.017f, -0.008f), 0.012f);
            Text(">", open.transform, new Vector3(0.155f, 0f, -0.009f), 0.023f);
            RegisterPanel(root);
            return root;
        }

        /// <summary>
        /// Places four panels at x ±0.300 and y ±0.345, and two side panels at x ±0.49 and y 0.
        /// Registration order sets the unfold stagger: Tools starts at delay 0, Visuals at 0.045,
        /// Desk at 0.09, Players at 0.135, Music at 0.18 and Settings at 0.225.
        /// </summary>
        void BuildAngularHome(Transform parent)
        {
            AngularPlate("Brand header", parent, new Vector3(0f, .568f, .015f), .68f, .125f, .16f);
            Text("S P E C T R A", parent, new Vector3(0f, .589f, 0f), .049f);
            Text("YOUR WORLD. YOUR SETTINGS.", parent, new Vector3(0f, .548f, 0f), .013f);

            Transform tools = HubPanel(parent, "Tools", "CAPTURE / EXPLORE / TRAIN",
                new Vector3(-.300f, .345f, 0f), "Tools", 1);
            // Photo is called through core, and its return value is cast to IEnumerator so it can
            // run as a coroutine on core's MonoBehaviour.
            HubRow(tools, "Photo mode", 0, () => ((MonoBehaviour)core).StartCoroutine((System.Collections.IEnumerator)Call(core, "Photo")));
            HubRow(tools, "Place waypoint", 1, () => Call(core, "PlaceWaypoint"));
            HubRow(tools, "Parkour timer", 2, () => Navigate("Timer"));

            Transform visuals = HubPanel(parent, "Visuals", "LOCAL ATMOSPHERE",
                new Vector3(.300f, .345f, 0f), "Wind", 4);
            // Each switch row passes both the current value and a live reader of the config entry,
            // so the thumb follows changes made elsewhere, such as in the desktop GUI.
            HubRow(visuals, "Wind effects", 0, () => Flip(windEnabled), windEnabled.Value, () => windEnabled.Value);
            HubRow(visuals, "Assistant orb", 1, () => Flip(orbOn), orbOn.Value, () => orbOn.Value);
            HubRow(visuals, "Music visualiser", 2, () => Flip(visualiserOn), visualiserOn.Value, () => visualiserOn.Value);

            Transform desk = HubPanel(parent, "Desk", "YOUR TORMERO DOCK",
                new Vector3(-.49f, 0f, 0f), "Phone", 2);
            HubRow(desk, "Desk lights", 0, () => Flip(lightsOn), lightsOn.Value, () => lightsOn.Value);
            HubRow(desk, "Phone", 1, () => Flip(phoneOn), phoneOn.Value, () => phoneOn.Value);
            HubRow(desk, "Wrist recall", 2, () => Flip(wristOn), wristOn.Value, () => wristOn.Value);

            Transform players = HubPanel(parent, "Players", "LABELS / APPEARANCE",
                new Vector3(.49f, 0f, 0f), "Players", 0);
            // Name tags are stored in prefs rather than in a config entry, so this row flips the
            // field itself, calls Changed and asks core to rebuild the menu.
            HubRow(players, "Name tags", 0, () => { prefs.tags = !prefs.tags; Changed();
                Call(core, "BuildMenu"); }, prefs.tags, () => prefs.tags);
            HubRow(players, "Bold names", 1, () => Flip(tagBold), tagBold.Value, () => tagBold.Value);
            // settingsTab is set before Navigate so the settings page opens on that tab.
            HubRow(players, "Tag settings", 2, () => { settingsTab = 1; Navigate("Settings"); });

            Transform music = HubPanel(parent, "Music", "YOUR LOCAL TRACKS",
                new Vector3(-.300f, -.345f, 0f), "Music", 3);
            HubRow(music, "Open music player", 0, () => Navigate("Music"));
            // This row has no switch, so the menu is rebuilt after CycleVoice to refresh what it
            // shows.
            HubRow(music, "Voice responses", 1, () => { CycleVoice(); Call(core, "BuildMenu"); });
            HubRow(music, "Startup greeting", 2, () => Flip(greetingOn), greetingOn.Value, () => greetingOn.Value);

            Transform options = HubPanel(parent, "Settings", "MAKE IT YOURS",
                new Vector3(.300f, -.345f, 0f), "Settings", 4);
            HubRow(options, "Theme colour", 0, () => Navigate("Colour"));
            HubRow(options, "Input and controls", 1, () => { settingsTab = 2; Navigate("Settings"); });
            HubRow(options, "Extras & tricks", 2, () => Navigate("Extras"));

            // The core plate sits at the origin. Its emblem is three polylines scaled to 0.32: a
            // closed triangle and two nested chevrons.
            GameObject corePlate = AngularPlate("TORMERO core", parent, Vector3.zero, .335f, .335f, .29f);
            GameObject emblem = Node("Layered triangle emblem", corePlate.transform, new Vector3(0f, .115f, -.012f));
            emblem.transform.localScale = Vector3.one * .32f;
            Stroke(emblem.transform, new[] { new Vector3(-.100f, .064f, 0f), new Vector3(.100f, .064f, 0f), new Vector3(0f, -.095f, 0f), new Vector3(-.100f, .064f, 0f) }, .004f);
            Stroke(emblem.transform, new[] { new Vector3(-.065f, .039f, 0f), new Vector3(0f, -.005f, 0f), new Vector3(.065f, .039f, 0f) }, .005f);
            Stroke(emblem.transform, new[] { new Vector3(-.045f, .001f, 0f), new Vector3(0f, -.046f, 0f), new Vector3(.045f, .001f, 0f) }, .004f);

            // The favourite buttons are placed at z -0.024, in front of the core plate they
            // overlap.
            AddFavourites(parent);
            // Draws one small chevron on each side of the core plate, mirrored by the sign of
            // side.
            foreach (float side in new[] { -1f, 1f })
                Stroke(parent, new[] { new Vector3(side * .205f, -.012f, 0f), new Vector3(side * .190f, 0f, 0f), new Vector3(side * .205f, .012f, 0f) }, .0025f);

            AngularPlate("Status bar", parent, new Vector3(0f, -.558f, .012f), .740f, .089f, .17f);
            // The readout starts empty; liveReadout keeps the reference to it.
            liveReadout = Text("", parent, new Vector3(-.105f, -.558f, 0f), .012f);
            MakeMenuButton("DOCK DISK", new Vector3(.255f, -.558f, -.004f),
                new Vector2(.180f, .049f), Recall);
        }

        /// <summary>
        /// Binds the unfold and lock switches, three favourite pins and three theme profile slots.
        /// Every pin and profile is indexed 0 to 2 from here on.
        /// </summary>
        void InitPolish(ConfigFile cfg)
        {
            unfoldOn = cfg.Bind("Polish", "Panel unfolding", true, "Unfold home panels from the centre.");
            menuLocked = cfg.Bind("Polish", "Menu locked", true, "Unlock then grip the MOVE MENU bar to reposition.");
            for (int i = 0; i < 3; i++)
            {
                // The defaults 0, 3 and 8 are, by the description text and by RunFavourite, Photo,
                // Music and Settings.
                int[] defaults = { 0, 3, 8 };
                favouriteSlots[i] = cfg.Bind("Favourites", "Slot " + (i + 1), defaults[i],
                    "0 Photo, 1 Waypoints, 2 Timer, 3 Music, 4 Names, 5 Wind, 6 Colour, 7 Phone, 8 Settings.");
                // Clamping protects AddFavourites and BuildPersonalise, which index FavouriteNames
                // with this value. An out-of-range stored number becomes the last valid index
                // instead of throwing.
                favouriteSlots[i].Value = Mathf.Clamp(favouriteSlots[i].Value, 0, FavouriteNames.Length - 1);
                // An empty string marks an unused slot. ReadProfile reports any value without a
                // saved profile as null.
                profileSlots[i] = cfg.Bind("Theme profiles", "Profile " + (i + 1), "", "Saved appearance and sound settings.");
            }
        }

        /// <summary>
        /// Drops references to the previous view's panels, switches and drag bar, and restarts the
        /// unfold clock so the next build animates from the start.
        /// </summary>
        void ResetPolishView()
        {
            panelMotions.Clear(); slidingToggles.Clear();
            dragHandle = null; unfoldAt = Time.unscaledTime;
        }

        void RegisterPanel(Transform panel)
        {
            // Each panel waits 0.045 s longer than the one registered before it. destination
            // stores the pose the builder chose, so TickPolish can scale toward it.
            panelMotions.Add(new PanelMotion
            {
                root = panel, destination = panel.localPosition, delay = panelMotions.Count * .045f
            });
        }

        /// <summary>
        /// suppressMenuRebuild is true only while the toggle action runs. The finally block clears
        /// it even if the action throws, so it cannot stay set.
        /// </summary>
        void AnimateToggle(Action action)
        {
            suppressMenuRebuild = true;
            try { action(); }
            finally { suppressMenuRebuild = false; }
        }

        /// <summary>
        /// Stacks three pin buttons 0.056 apart, at y 0.028, -0.028 and -0.084. Each label is fixed
        /// when it is built, but the click reads the slot's current value.
        /// </summary>
        void AddFavourites(Transform parent)
        {
            for (int i = 0; i < 3; i++)
            {
                // C# shares one for-loop variable across iterations. Without this copy, every
                // lambda would see i as 3 after the loop and index past the slot array.
                int slot = i;
                MakeMenuButton(FavouriteNames[favouriteSlots[i].Value].ToUpperInvariant(), new Vector3(0f, .028f - i * .056f, -.024f),
                    new Vector2(.205f, .043f), () => RunFavourite(favouriteSlots[slot].Value));
            }
        }

        /// <summary>
        /// Maps a pin index to its action. Any value outside 0 to 7, including 8, opens Settings.
        /// Unlike the hub rows, cases 4 and 5 change the value without rebuilding the menu.
        /// </summary>
        void RunFavourite(int item)
        {
            switch (item)
            {
                case 0: ((MonoBehaviour)core).StartCoroutine((System.Collections.IEnumerator)Call(core, "Photo")); break;
                case 1: Call(core, "PlaceWaypoint"); break;
                case 2: Navigate("Timer"); break;
                case 3: Navigate("Music"); break;
                case 4: prefs.tags = !prefs.tags; Changed(); break;
                case 5: windEnabled.Value = !windEnabled.Value; break;
                case 6: Navigate("Colour"); break;
                case 7: Navigate("Phone"); break;
                default: Navigate("Settings"); break;
            }
        }

        /// <summary>
        /// The bar row sits at -0.653 on home, below the status bar at -0.558, and at -0.565 on
        /// other pages. The grip button's click does nothing; it is kept as dragHandle only for the
        /// hit test in UpdateMenuGrip.
        /// </summary>
        void AddPolishChrome(bool home)
        {
            float rowY = home ? -.653f : -.565f;
            GameObject handle = MakeMenuButton(
                menuLocked.Value ? "MENU LOCKED" : "GRIP TO MOVE", new Vector3(0f, rowY, 0f),
                new Vector2(.300f, .047f), () => { });
            dragHandle = handle.transform;
            // Toggling the lock also drops any active grip and rebuilds the menu so the bar labels
            // show the new state.
            MakeMenuButton(menuLocked.Value ? "UNLOCK" : "LOCK", new Vector3(.265f, rowY, 0f),
                new Vector2(.160f, .047f), () => { menuLocked.Value = !menuLocked.Value;
                    menuGrip = null; Call(core, "BuildMenu"); });
            MakeMenuButton("PINS / PROFILES", new Vector3(-.265f, rowY, 0f),
                new Vector2(.180f, .047f), () => Navigate("Personalise"));
        }

        /// <summary>
        /// Each pin card steps its slot by one, modulo the number of names, so the last index wraps
        /// to 0. Every card re-enters Personalise afterwards to redraw its labels.
        /// </summary>
        void BuildPersonalise()
        {
            for (int i = 0; i < 3; i++)
            {
                int slot = i;
                MenuCard("PIN " + (i + 1), FavouriteNames[favouriteSlots[i].Value].ToUpperInvariant(), -.17f,
                    .24f - i * .105f, () => { favouriteSlots[slot].Value =
                        (favouriteSlots[slot].Value + 1) % FavouriteNames.Length;
                        Navigate("Personalise"); }, .079f);
            }
            // The profile card cycles through 0, 1 and 2, shows the number counted from 1, and
            // shows EMPTY or SAVED according to ReadProfile.
            MenuCard("THEME PROFILE", (selectedProfile + 1) + " / " +
                (ReadProfile(selectedProfile) == null ? "EMPTY" : "SAVED"), .17f, .24f,
                () => { selectedProfile = (selectedProfile + 1) % 3; Navigate("Personalise"); }, .078f);
            MenuCard("PROFILE", "SAVE CURRENT", .17f, .135f, () => { SaveProfile(selectedProfile);
                Navigate("Personalise"); }, .078f);
            MenuCard("PROFILE", "LOAD", .17f, .030f, () => { LoadProfile(selectedProfile);
                Navigate("Personalise"); }, .078f);
            MenuCard("PANEL ANIMATION", unfoldOn.Value ? "ON" : "OFF", -.17f, -.095f,
                () => Flip(unfoldOn), .078f);
            MenuCard("MENU POSITION", menuLocked.Value ? "LOCKED" : "MOVABLE", .17f, -.095f,
                () => Flip(menuLocked), .078f);
            Text("Pins cycle on tap. Save replaces the selected slot.", Read<GameObject>(core, "content").transform,
                new Vector3(0f, -.21f, 0f), .016f);
        }

        /// <summary>
        /// Returns null for anything that is not a stored, saved profile. A parse exception is
        /// swallowed and reads as empty, as does a profile whose saved flag is false.
        /// </summary>
        ThemeProfile ReadProfile(int slot)
        {
            try
            {
                ThemeProfile profile = JsonUtility.FromJson<ThemeProfile>(profileSlots[slot].Value);
                return profile != null && profile.saved ? profile : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Overwrites the slot with a snapshot of appearance and sound settings. The colour is
        /// stored as RRGGBB without a leading # or alpha, which is why LoadProfile adds "#" before
        /// parsing.
        /// </summary>
        void SaveProfile(int slot)
        {
            profileSlots[slot].Value = JsonUtility.ToJson(new ThemeProfile
            {
                saved = true, custom = useCustom, colour = ColorUtility.ToHtmlStringRGB(pickedColour),
                theme = prefs.theme, skin = prefs.skin, voice = prefs.voice,
                brightness = prefs.brightness, voiceVolume = prefs.voiceVolume,
                musicVolume = prefs.musicVolume, greeting = greetingOn.Value,
                windSound = windAudio.Value, windVolume = windVolume.Value
            });
            Set(core, "status", "Profile " + (slot + 1) + " saved");
        }

        /// <summary>
        /// Leaves settings untouched when the slot is empty. Otherwise every number is clamped
        /// before use, since the JSON in config may have been edited: theme, skin and voice to 0–2,
        /// brightness to 0.1–2, and volumes to 0–1.
        /// </summary>
        void LoadProfile(int slot)
        {
            ThemeProfile p = ReadProfile(slot);
            if (p == null) { Set(core, "status", "Profile slot is empty"); return; }
            // The colour is applied only if it parses. Hue, saturation and value are recomputed
            // from it so the colour picker matches the loaded colour.
            if (ColorUtility.TryParseHtmlString("#" + p.colour, out Color colour))
            {
                pickedColour = colour; Color.RGBToHSV(colour, out hue, out saturation, out value);
            }
            useCustom = p.custom; prefs.theme = Mathf.Clamp(p.theme, 0, 2);
            prefs.skin = Mathf.Clamp(p.skin, 0, 2); prefs.voice = Mathf.Clamp(p.voice, 0, 2);
            prefs.brightness = Mathf.Clamp(p.brightness, .10f, 2f);
            prefs.voiceVolume = Mathf.Clamp01(p.voiceVolume);
            prefs.musicVolume = Mathf.Clamp01(p.musicVolume);
            greetingOn.Value = p.greeting; windAudio.Value = p.windSound;
            windVolume.Value = Mathf.Clamp01(p.windVolume);
            // Values are persisted first, then the disk and theme are rebuilt from them. The phone
            // page is rebuilt only when a phone exists.
            PersistColour(); Changed();
            Call(core, "BuildDisk"); UpdateTheme();
            if (phone != null) BuildPhonePage();
            Set(core, "status", "Profile " + (slot + 1) + " loaded");
        }

        /// <summary>
        /// Draws an IMGUI section, so it must be called from an OnGUI pass. Pins are picked from a
        /// grid three names wide.
        /// </summary>
        void DrawPolishDesktop()
        {
            GUILayout.Space(8f); GUILayout.Label("PINS AND THEME PROFILES");
            for (int i = 0; i < 3; i++)
            {
                GUILayout.Label("Favourite " + (i + 1));
                favouriteSlots[i].Value = GUILayout.SelectionGrid(
                    favouriteSlots[i].Value, FavouriteNames, 3);
            }
            unfoldOn.Value = GUILayout.Toggle(unfoldOn.Value, "Unfold menu panels");
            menuLocked.Value = GUILayout.Toggle(menuLocked.Value, "Lock menu position");
            selectedProfile = GUILayout.SelectionGrid(selectedProfile, new[] { "Profile 1", "Profile 2", "Profile 3" }, 3);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Save current to slot")) SaveProfile(selectedProfile);
            if (GUILayout.Button("Load slot")) { LoadProfile(selectedProfile);
                // After loading, the menu is rebuilt only if it is open, so the VR menu shows the
                // loaded values.
                if (Read<bool>(core, "menuOpen")) Call(core, "BuildMenu"); }
            GUILayout.EndHorizontal();
        }

        /// <summary>Lets the movement bar claim a grip first, so holding it
        /// clears that hand's grip input for the same frame.</summary>
        internal static void ReserveMenuInput(ref bool leftGrip, ref bool rightGrip)
        {
            // A static entry point that does nothing when no instance exists or the instance has
            // failed.
            TormeroUpgrade upgrade = Current;
            if (upgrade == null || upgrade.failed) return;
            upgrade.UpdateMenuGrip(ref leftGrip, ref rightGrip);
        }

        /// <summary>
        /// Tracks the grip edge for each hand. A grip counts as pressed only on the frame it goes
        /// from up to down. The stored previous state is updated before any early return, so edges
        /// stay correct while the menu is closed.
        /// </summary>
        void UpdateMenuGrip(ref bool leftGrip, ref bool rightGrip)
        {
            bool[] down = { leftGrip, rightGrip };
            bool[] pressed = { down[0] && !menuGripWasDown[0], down[1] && !menuGripWasDown[1] };
            menuGripWasDown[0] = down[0];
            menuGripWasDown[1] = down[1];

            // Any of these conditions cancels an active grip: no menu, menu closed, a photo in
            // progress, menu locked, or the phone held.
            if (menu == null || !Read<bool>(core, "menuOpen") || Read<bool>(core, "photoBusy") ||
                menuLocked.Value || phoneHolder != null)
            {
                menuGrip = null;
                return;
            }
            // Releasing the holding hand ends the grip and blocks a new grab for 0.25 s.
            if (menuGrip != null && !down[menuGripHand])
            {
                menuGrip = null;
                holoReadyAt = Time.unscaledTime + .25f;
            }
            if (menuGrip == null && dragHandle != null && Time.unscaledTime >= holoReadyAt)
            {
                for (int h = 0; h < 2; h++)
                {
                    Transform hand = Read<Transform>(core, h == 0 ? "left" : "right");
                    if (hand == null || !pressed[h]) continue;
                    // The hand position is converted into the bar's local space, so the pad test
                    // works for any menu pose. A hit also requires that core's BlockedByWorld
                    // check returns false.
                    Vector3 local = dragHandle.InverseTransformPoint(hand.position);
                    if (InteractionRules.InPad(local.x, local.y, local.z, .300f, .047f, .025f, -.10f, .07f) &&
                        !(bool)Call(core, "BlockedByWorld", dragHandle.position))
                    {
                        menuGrip = hand;
                        menuGripHand = h;
                        // The menu's pose is stored relative to the hand, so it keeps its offset
                        // while carried instead of snapping to the hand.
                        menuGripOffset = hand.InverseTransformPoint(menu.transform.position);
                        menuGripRotation = Quaternion.Inverse(hand.rotation) * menu.transform.rotation;
                        Pulse(h);
                        break;
                    }
                }
            }
            if (menuGrip != null)
            {
                menu.transform.SetPositionAndRotation(menuGrip.TransformPoint(menuGripOffset),
                    menuGrip.rotation * menuGripRotation);
                // Clears the holding hand's grip through the ref parameter, so later grip handling
                // in the same frame does not see it.
                if (menuGripHand == 0) leftGrip = false; else rightGrip = false;
                HideHologramPointer(); // no pointer while holding and moving
            }
        }

        /// <summary>
        /// Advances the unfold animation and the switch thumbs each frame, and refreshes the
        /// phone's now-playing card.
        /// </summary>
        void TickPolish()
        {
            float t = Time.unscaledTime - unfoldAt;
            foreach (PanelMotion motion in panelMotions)
            {
                if (motion.root == null) continue;
                // Each panel takes 0.42 s after its delay, then the step is eased with smoothstep.
                // For delay 0.045 at t = 0.255, amount is 0.5 and eased is 0.5. The panel then
                // sits at 0.565 of its destination with scale 0.55 and a 7° tilt whose sign
                // follows its x side. With unfolding off, amount is 1 and panels appear in their
                // final pose.
                float amount = unfoldOn.Value ? Mathf.Clamp01((t - motion.delay) / .42f) : 1f;
                float eased = amount * amount * (3f - 2f * amount);
                motion.root.localPosition = motion.destination * Mathf.Lerp(.13f, 1f, eased);
                motion.root.localScale = Vector3.one * Mathf.Lerp(.1f, 1f, eased);
                motion.root.localRotation = Quaternion.Euler(0f, 0f,
                    (1f - eased) * Mathf.Sign(motion.destination.x) * -14f);
            }
            foreach (SlidingToggle toggle in slidingToggles)
            {
                if (toggle.thumb == null) continue;
                bool target = toggle.read();
                // At 7 units per second, a full swing of the thumb takes about 0.14 s.
                toggle.amount = Mathf.MoveTowards(toggle.amount, target ? 1f : 0f, Time.unscaledDeltaTime * 7f);
                toggle.thumb.localPosition = new Vector3(.145f + Mathf.Lerp(-.009f, .009f, toggle.amount), 0f, -.012f);
                if (toggle.track != null) toggle.track.sharedMaterial = target ? ringGlass : buttonGlass;
            }
            if (phoneTrack != null)
            {
                AudioSource src = Read<AudioSource>(core, "music");
                AudioClip clip = src == null ? null : src.clip;
                phoneTrack.text = clip == null ? "NO TRACK SELECTED" : Short(clip.name, 23);
                phonePlayback.text = clip == null ? "ADD MUSIC TO TORMERO / MUSIC" :
                    (src.isPlaying ? "PLAYING" : "PAUSED") + "  " + Clock(src.time) + " / " + Clock(clip.length);
                // With no clip or a zero length, progress is 0, which avoids dividing by zero.
                float amount = clip == null || clip.length <= 0f ? 0f : Mathf.Clamp01(src.time / clip.length);
                phoneProgress.localScale = new Vector3(Mathf.Max(.002f, amount), 1f, 1f);
                // Scaling from the centre would grow the bar both ways. Moving its centre to
                // -0.088 + 0.088 × amount keeps the left edge fixed at -0.088; at amount 0.5 the
                // centre is -0.044 and the width is 0.088.
                phoneProgress.localPosition = new Vector3(-.088f + .088f * amount, .075f, -.006f);
            }
        }

        /// <summary>
        /// Formats whole seconds as m:ss, so 125.7 becomes 2:05. Negative input shows 0:00.
        /// </summary>
        static string Clock(float seconds)
        {
            int total = Mathf.Max(0, (int)seconds);
            return (total / 60) + ":" + (total % 60).ToString("00");
        }

        /// <summary>
        /// Builds the phone's now-playing card with a progress rail under a bar that TickPolish
        /// drives. Two pads follow, where the one with positive x is NEXT, then the recall and
        /// settings entries.
        /// </summary>
        void BuildPhoneNowPlaying()
        {
            EnsureMenuGlass();
            Transform root = phoneScreen.transform;
            AngularPlate("Now playing card", root, new Vector3(0f, .107f, .012f), .208f, .089f, .13f);
            phoneTrack = Text("NO TRACK SELECTED", root, new Vector3(0f, .125f, -.009f), .012f);
            phonePlayback = Text("", root, new Vector3(0f, .101f, -.009f), .008f);
            Rounded("Track progress rail", root, new Vector3(0f, .075f, 0f),
                .176f, .003f, .002f, .001f, dim);
            phoneProgress = Rounded("Track progress", root, new Vector3(0f, .075f, -.006f),
                .176f, .003f, .002f, .001f, neon).transform;
            foreach (Vector2 position in new[] { new Vector2(-.055f, .028f), new Vector2(.055f, .028f) })
            {
                bool next = position.x > 0f;
                phonePads.Add(MakePad(root, next ? "NEXT" : "PLAY / PAUSE", new Vector3(position.x, position.y, 0f),
                    new Vector2(.098f, .044f), next ? (Action)NextTrack : TogglePause, .012f));
            }
            AddPhone("Recall disk", -.034f, Recall);
            AddPhone("Settings", -.103f, () => { phonePage = 1; BuildPhonePage(); });
        }

        /// <summary>
        /// Releases every reference this view keeps, so nothing points at destroyed objects after
        /// the menu is torn down.
        /// </summary>
        void CleanupPolish()
        {
            panelMotions.Clear(); slidingToggles.Clear(); menuGrip = null; dragHandle = null;
            phoneTrack = phonePlayback = null; phoneProgress = null;
            tagBackings.Clear(); tagIcons.Clear();
        }

        /// <summary>
        /// Turns any exception from MemberValue into null, which lets PlatformOf chain lookups with
        /// the ?? operator.
        /// </summary>
        object SafeMember(object obj, string name)
        {
            try { return MemberValue(obj, name); }
            catch { return null; }
        }

        /// <summary>
        /// Finds the rig's owner by trying three member names in turn, then reads its Platform
        /// member. If that is blank, it falls back to the "platform" entry in the player's custom
        /// properties before building the label.
        /// </summary>
        string PlatformOf(Component rig)
        {
            object owner = SafeMember(rig, "OwningNetPlayer") ?? SafeMember(rig, "Creator") ?? SafeMember(rig, "creator");
            string platform = SafeMember(owner, "Platform") as string;
            if (string.IsNullOrWhiteSpace(platform))
            {
                object player = SafeMember(owner, "PlayerRef");
                System.Collections.IDictionary props = SafeMember(player, "CustomProperties") as System.Collections.IDictionary;
                if (props != null && props.Contains("platform")) platform = props["platform"] as string;
            }
            return InteractionRules.PlatformLabel(platform);
        }
    }
}
