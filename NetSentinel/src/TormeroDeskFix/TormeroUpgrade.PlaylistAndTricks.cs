/*
 * Builds the extras, stats, playlist and trick-disk screens of the desk menu and the matching
 * desktop settings panels, and runs the per-frame trick disk and its trail. Playlists are stored
 * as '|'-joined file names in config entries. PlaylistIndices turns the active list into indices
 * into the core's song list, and the playlist menu, the next-track handler and the editor all read
 * that result. UpdateTrickDisk is a state machine over trickState (Docked, Held, Flying,
 * Returning, Summoning) that is fed the frame's grip flags by reference. ResetTrickState is the
 * shared way back to Docked, used by the toggle, the cleanup and every failure path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Networking;

namespace TormeroDeskFix
{
    public sealed partial class TormeroUpgrade : MonoBehaviour
    {
        /// <summary>
        /// Fills the Extras hologram page with instructions and two cards, one for focus mode and
        /// one for the quick wrist toggle. The quick wrist label is read when the page is built, so
        /// it only changes after the page is built again.
        /// </summary>
        private void BuildExtrasInfo()
        {
            Transform content = Read<GameObject>(core, "content").transform;
            Text("NOTE & CUSTOM STARTUP", content, new Vector3(0, 0.25f, 0), 0.025f);
            Text("Press V > Extras to edit your message,\nnote and startup sound filename.\n\nPut WAV / OGG / MP3 files in\nTormero/Sounds/Startup", content, new Vector3(0, 0.06f, 0), 0.023f);
            MenuCard("FOCUS MODE", "ENABLE", -0.17f, -0.15f, () => SetFocus(true), 0.078f);
            MenuCard("QUICK WRIST", quickWristOn.Value ? "ON" : "OFF", 0.17f, -0.15f, () => Flip(quickWristOn), 0.078f);
        }

        private void BuildStatsMenu()
        {
            var content = Read<GameObject>(core, "content").transform;
            // The summary text is captured once here and kept in sessionLabel, so any live refresh
            // has to go through that field.
            sessionLabel = Text(SessionSummary(), content, new Vector3(0, 0.07f, 0), 0.035f);
            Text("Distance is your tracked headset path.", content, new Vector3(0, -0.14f, 0), 0.018f);
            // The chained assignments zero time and distance, then runs and catches, and the reset
            // is saved at once so it outlives the session.
            MakeMenuButton("RESET SESSION", new Vector3(0, -0.22f, 0), new Vector2(0.28f, 0.052f), () => { sessionSeconds = sessionDistance = 0; sessionRuns = sessionCatches = 0; SaveSession(); });
        }

        // List 1 is Favourites; lists 2-4 are the editable custom playlists.
        private ConfigEntry<string> PlaylistEntry(int list) => list == 1 ? favouriteSongs : playlistSongs[Mathf.Clamp(list - 2, 0, 2)];
        /// <summary>
        /// The lists are numbered 0 for all songs, 1 for Favourites and 2 to 4 for the named custom
        /// lists. The clamp keeps any out-of-range number on a valid custom slot.
        /// </summary>
        private string PlaylistName(int list) => list == 1 ? "Favourites" : list == 0 ? "All songs" : playlistNames[Mathf.Clamp(list - 2, 0, 2)].Value;
        /// <summary>
        /// Returns positions in the core's song list, not file names, so callers can hand them
        /// straight to PlayTrack. Matching is on file name only and ignores case, so a song stays
        /// in a list even if its folder changes.
        /// </summary>
        private List<int> PlaylistIndices()
        {
            var songs = Read<List<string>>(core, "songs") ?? new List<string>();
            // With list 0 every song is included, in library order.
            if (activePlaylist.Value == 0) return Enumerable.Range(0, songs.Count).ToList();
            var wanted = new HashSet<string>(PlaylistEntry(activePlaylist.Value).Value.Split('|'), StringComparer.OrdinalIgnoreCase);
            // Example: if the songs are a/x.mp3, b/y.ogg and c/z.wav and the list holds
            // "Y.OGG|z.wav", the result is [1, 2]. Empty segments from a blank entry match
            // nothing, so an empty list yields no indices.
            return Enumerable.Range(0, songs.Count).Where(index => wanted.Contains(Path.GetFileName(songs[index]))).ToList();
        }
        /// <summary>
        /// Adds the file name to the list if it is missing, or removes it if it is present. List 0
        /// is raised to 1, so toggling while viewing all songs edits Favourites.
        /// </summary>
        private void TogglePlaylistSong(string path, int list)
        {
            var entry = PlaylistEntry(Mathf.Max(1, list));
            // Blank segments are dropped before the list is rebuilt, so a leading or doubled '|'
            // does not survive the next save.
            var items = entry.Value.Split('|').Where(item => !string.IsNullOrWhiteSpace(item)).ToList();
            string name = Path.GetFileName(path);
            // The lookup ignores case like PlaylistIndices does, so "Song.MP3" removes an entry
            // stored as "song.mp3" instead of adding a second copy.
            int existing = items.FindIndex(item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase));
            if (existing >= 0) items.RemoveAt(existing); else items.Add(name);
            entry.Value = string.Join("|", items);
        }
        /// <summary>
        /// Handles next and previous track while a playlist is active. It returns true to leave the
        /// default behaviour alone when there is no Current instance, it has failed, or all songs
        /// is selected. It returns false once it has started a track itself or reported an empty
        /// list. __0 gives the direction: a negative value means previous.
        /// </summary>
        private static bool PlaylistNextPrefix(int __0)
        {
            var brain = Current;
            if (brain == null || brain.failed || brain.activePlaylist.Value == 0) return true;
            var indices = brain.PlaylistIndices();
            if (indices.Count == 0) { brain.SetMusicStatus("Selected playlist is empty"); return false; }
            // If the current track is not in the list, position is -1. Going forward then lands on
            // index 0, and going back lands on index Count-2 (with Count 1, both give 0).
            int position = indices.IndexOf(Read<int>(brain.core, "track"));
            // The double modulo keeps a negative step in range. Example with 4 entries at position
            // 0 going back: ((0-1)%4+4)%4 = 3, which wraps to the last entry. Shuffle ignores
            // direction and may pick the same track again.
            int next = brain.prefs.shuffle ? UnityEngine.Random.Range(0, indices.Count) :
                ((position + (__0 < 0 ? -1 : 1)) % indices.Count + indices.Count) % indices.Count;
            Call(brain.core, "PlayTrack", indices[next]);
            return false;
        }
        private void SetMusicStatus(string s) => Set(core, "status", s);

        /// <summary>
        /// Draws one page of three songs from the active list. Each row has a play button that also
        /// clears the core's queue flag, and a FAV or REMOVE toggle. Below them sit paging,
        /// transport and refresh buttons. The button lambdas capture filtered and song from this
        /// build, so they act on the list as it was when the page was drawn.
        /// </summary>
        private void BuildPlaylistMenu()
        {
            var songs = Read<List<string>>(core, "songs") ?? new List<string>();
            var filtered = PlaylistIndices();
            // The last page is (Count-1)/3. Example: 7 songs give pages 0 to 2, and 0 songs give
            // (−1)/3 = 0, so the clamp never goes below page 0 even for an empty list.
            musicLibraryPage = Mathf.Clamp(musicLibraryPage, 0, Mathf.Max(0, (filtered.Count - 1) / 3));
            // Cycles 0 to 4 through All, Favourites and the three custom lists, and goes back to
            // page 0 so the new list never opens on a page it does not have.
            MakeMenuButton(Short(PlaylistName(activePlaylist.Value), 23) + " >", new Vector3(0, 0.30f, 0), new Vector2(0.58f, 0.051f), () => { activePlaylist.Value = (activePlaylist.Value + 1) % 5; musicLibraryPage = 0; });
            const int rows = 3;
            for (int row = 0; row < rows; row++)
            {
                int songIndex = musicLibraryPage * rows + row;
                if (songIndex >= filtered.Count) break;
                int song = filtered[songIndex];
                // The song is copied into a per-row local so each button plays its own track and
                // not the last one the loop reached.
                MakeMenuButton(Short(Path.GetFileNameWithoutExtension(songs[song]), 24), new Vector3(-0.065f, 0.20f - row * 0.082f, 0), new Vector2(0.47f, 0.065f), () => { Call(core, "PlayTrack", song); Set(core, "queue", false); });
                MakeMenuButton(activePlaylist.Value == 0 ? "FAV" : "REMOVE", new Vector3(0.255f, 0.20f - row * 0.082f, 0), new Vector2(0.12f, 0.065f), () => TogglePlaylistSong(songs[song], activePlaylist.Value));
            }
            if (filtered.Count == 0) Text("Empty list — add songs in V > Audio", Read<GameObject>(core, "content").transform, new Vector3(0, 0.10f, 0), 0.02f);
            MakeMenuButton("<", new Vector3(-0.28f, -0.08f, 0), new Vector2(0.06f, 0.05f), () => { if (musicLibraryPage > 0) musicLibraryPage--; });
            MakeMenuButton("PLAY / PAUSE", new Vector3(-0.08f, -0.08f, 0), new Vector2(0.26f, 0.05f), () => Call(core, "ToggleMusic"));
            MakeMenuButton("NEXT", new Vector3(0.16f, -0.08f, 0), new Vector2(0.16f, 0.05f), () => Call(core, "NextTrack", 1));
            // Page count is computed again with the same formula as the clamp above, so ">" stops
            // on the last page that still has songs.
            MakeMenuButton(">", new Vector3(0.29f, -0.08f, 0), new Vector2(0.06f, 0.05f), () => { int pages = Mathf.Max(0, (filtered.Count - 1) / 3); if (musicLibraryPage < pages) musicLibraryPage++; });
            MakeMenuButton("REFRESH MUSIC", new Vector3(0, -0.18f, 0), new Vector2(0.29f, 0.052f), () => RefreshMusicLibrary());
        }

        /// <summary>
        /// Lets the user pick the active list, rename custom lists 2 to 4 (names are capped at 30
        /// characters) and toggle any library song in or out of the selected list, which is
        /// Favourites when All is selected.
        /// </summary>
        private void DrawPlaylistEditor()
        {
            GUILayout.Label("PLAYLISTS");
            activePlaylist.Value = GUILayout.SelectionGrid(activePlaylist.Value, new[] { "All", "Favourites", playlistNames[0].Value, playlistNames[1].Value, playlistNames[2].Value }, 2);
            // The name is written back only when it changed, so the config entry is not written on
            // every GUI pass.
            if (activePlaylist.Value >= 2) { string editedName = GUILayout.TextField(playlistNames[activePlaylist.Value - 2].Value, 30); if (editedName != playlistNames[activePlaylist.Value - 2].Value) playlistNames[activePlaylist.Value - 2].Value = editedName; }
            GUILayout.Label("Add/remove tracks from the selected list; All edits favourites.");
            var songs = Read<List<string>>(core, "songs") ?? new List<string>();
            // The Add/Remove label uses a case-sensitive Contains, while the toggle itself ignores
            // case when it matches.
            foreach (string path in songs)
                if (GUILayout.Button((PlaylistEntry(Mathf.Max(1, activePlaylist.Value)).Value.Split('|').Contains(Path.GetFileName(path)) ? "Remove: " : "Add: ") + Path.GetFileNameWithoutExtension(path)))
                    TogglePlaylistSong(path, activePlaylist.Value);
        }

        /// <summary>
        /// Draws the desktop Extras panel. Toggles and selection grids write straight to their
        /// config entries. The note and the startup text are edited in draft fields and only reach
        /// their config entries when a save button is pressed.
        /// </summary>
        private void DrawExtrasSettings()
        {
            DrawCompanionSettings();
            Toggle(ghostOn, "Parkour ghost");
            Toggle(countdownOn, "Photo countdown");
            Toggle(moodsOn, "Assistant moods");
            Toggle(trophiesOn, "Desk trophies");
            Toggle(beatLightsOn, "Music reactive lights");
            Toggle(quickWristOn, "Quick wrist menu");
            if (GUILayout.Button(focusMode ? "Exit focus mode" : "Enter focus mode")) SetFocus(!focusMode);
            GUILayout.Label("Desk surface"); deskFinish.Value = GUILayout.SelectionGrid(deskFinish.Value, new[] { "Graphite", "Walnut", "Ivory" }, 3);
            GUILayout.Label("Phone dock position"); dockPosition.Value = GUILayout.SelectionGrid(dockPosition.Value, new[] { "Left", "Centre", "Right" }, 3);
            GUILayout.Label("HOLOGRAPHIC NOTE"); Toggle(notesOn, "Show desk note");
            noteDraft = GUILayout.TextArea(noteDraft, 240); if (GUILayout.Button("Save note")) noteText.Value = noteDraft;
            GUILayout.Label("CUSTOM STARTUP"); welcomeDraft = GUILayout.TextField(welcomeDraft, 80);
            startupDraft = GUILayout.TextField(startupDraft, 80); Toggle(customStartup, "Use custom startup sound");
            GUILayout.Label("File goes in Tormero/Sounds/Startup (WAV, OGG or MP3)");
            // Only the file name is kept, so a typed folder path cannot point the startup sound
            // outside Tormero/Sounds/Startup.
            if (GUILayout.Button("Save startup settings")) { welcomeMessage.Value = welcomeDraft; startupFile.Value = Path.GetFileName(startupDraft); if (welcomeLabel != null) welcomeLabel.text = welcomeDraft; }
            if (GUILayout.Button("Preview startup sound")) StartCoroutine(PlayCustomStartup());
            // Trick mode goes through SetTrickMode instead of Toggle so that the trick state is
            // reset and the disk is docked whenever the mode changes.
            bool newTricks = GUILayout.Toggle(tricksOn.Value, "Disk Trick Mode"); if (newTricks != tricksOn.Value) SetTrickMode(newTricks);
            Toggle(boomerangOn, "Boomerang throws"); Toggle(trailsOn, "Disk trails"); Toggle(summonOn, "Hand summon");
            GUILayout.Label("In Trick Mode: grip to hold; trigger to finger-spin; flick and release to flip.\nHold grip + trigger with an outstretched free hand to summon.");
            // Opens the wrist hologram first and then moves it to its Extras page.
            if (GUILayout.Button("Open Extras hologram")) { OpenFromWrist(); Navigate("Extras"); }
            GUILayout.Label(SessionSummary());
        }
        /// <summary>
        /// Draws the search row and, while the query is not blank, a scrollable list of matching
        /// setting titles in place of the normal panel. It returns true in that case, and false
        /// after drawing only the search row when the query is blank.
        /// </summary>
        private bool DrawSettingsSearch()
        {
            GUILayout.BeginHorizontal(); GUILayout.Label("Find setting", GUILayout.Width(95)); settingsSearch = GUILayout.TextField(settingsSearch, 80); if (GUILayout.Button("Clear", GUILayout.Width(55))) settingsSearch = ""; GUILayout.EndHorizontal();
            if (string.IsNullOrWhiteSpace(settingsSearch)) return false;
            // Each inner array lists the titles for one desktop tab, and the array's position is
            // the tab number that a chosen result opens.
            string[][] matches = {
                new[]{"Theme","Disk skin","Brightness","Hologram size","Custom colour","Favourite pins","Theme profiles","Panel unfolding","Menu lock","Disk animation","Desk lights","Assistant orb","Visualiser"},
                new[]{"Pointer","Touch","Phone","Wrist recall","Haptic feedback"},
                new[]{"Voice","Voice volume","Music volume","Pause on docking","Music refresh","Playlists","Startup greeting"},
                new[]{"Name tags","Platform labels","Bold names","Tag font","Tag size","Player colours","Local FPS","Client badge"},
                new[]{"Wind","Wind audio","Wisps","Foliage","Wind strength","Wind volume","Wind direction","Desk position","Photo","Recall disk"},
                new[]{"Parkour ghost","Photo countdown","Assistant moods","Desk trophies","Music reactive lights","Quick wrist menu","Focus mode","Desk surface","Phone dock","Holographic note","Custom startup sound","Welcome message","Trick Mode","Boomerang","Disk trails","Hand summon","Session stats","Disk collection rack","Desktop monitor","Hologram pet","Pet follows you","Pet colour","Pet name","Random disk skin"}};
            GUILayout.Label("Select a result to open its settings section.");
            scroll = GUILayout.BeginScrollView(scroll); int found = 0;
            // Every space-separated word must appear somewhere in the title, ignoring case.
            // Example: "wind vol" matches "Wind volume" but not "Wind audio". Choosing a result
            // switches tabs, clears the query and scrolls back to the top.
            for (int tab = 0; tab < matches.Length; tab++) foreach (string title in matches[tab])
                if (settingsSearch.Split(' ').Where(word => word.Length > 0).All(word => title.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)) { found++; if (GUILayout.Button(title)) { desktopTab = tab; settingsSearch = ""; scroll = Vector2.zero; } }
            // Only the top 25-pixel strip of the window can be used to drag it.
            if (found == 0) GUILayout.Label("No matching settings"); GUILayout.EndScrollView(); GUI.DragWindow(new Rect(0,0,10000,25)); return true;
        }

        /// <summary>
        /// Tears down everything the extras own. The session is saved before anything is destroyed,
        /// the created objects are destroyed and their references cleared, and the ghost, trick
        /// disk and desk game cleanups are then run as well.
        /// </summary>
        private void CleanupExtras()
        {
            CleanupCompanions();
            SaveSession(); if (adventureRoot != null) Destroy(adventureRoot); if (quickWristRoot != null) Destroy(quickWristRoot);
            if (welcomeSource != null) Destroy(welcomeSource); if (welcomeClip != null) Destroy(welcomeClip);
            if (countdownLabel != null) Destroy(countdownLabel.gameObject);
            // -1 is not an index the desk surface grid can return.
            quickPads.Clear(); adventureRoot = null; previousDeskFinish = -1; CleanupGhost(); CleanupDiskTricks(); CleanupDeskGames();
        }

        /// <summary>
        /// Switching mode in either direction drops any held or flying trick disk and calls the
        /// core's Dock with false before the status line is set.
        /// </summary>
        private void SetTrickMode(bool enabled)
        {
            tricksOn.Value = enabled; ResetTrickState(); Call(core, "Dock", false);
            Set(core, "status", enabled ? "Trick Mode on — use wrist MENU or V to open settings" : "Normal disk mode");
        }
        /// <summary>
        /// summonReadyAt is set one second ahead, so a summon cannot start within a second of any
        /// reset. Both hands' summon charge go back to zero.
        /// </summary>
        private void ResetTrickState() { trickState = TrickState.Docked; trickHolder = null; trickVelocity = Vector3.zero; trickSpin = 0; summonCharge[0] = summonCharge[1] = 0; summonReadyAt = Time.unscaledTime + 1; }
        /// <summary>
        /// Starts pulling the disk toward a hand. It does nothing if there is no disk, a photo is
        /// being taken, clean capture is on, or that hand holds the phone or the menu grip. It also
        /// clears the core's held, flight and menuOpen flags, so the summon takes the disk from any
        /// other mode.
        /// </summary>
        private void BeginSummon(int hand)
        {
            if (disk == null || Read<bool>(core, "photoBusy") || cleanCapture || phoneHand == hand || (menuGripHand == hand && menuGrip != null)) return;
            var handPoint = Read<Transform>(core, hand == 0 ? "left" : "right"); if (handPoint == null) return;
            trickHand = hand; trickHolder = null; trickAt = Time.unscaledTime; trickState = TrickState.Summoning;
            Set(core, "held", false); Set(core, "flight", false); Set(core, "menuOpen", false); menu.SetActive(false);
            Set(core, "status", "Disk summoned — grip to catch");
        }
        /// <summary>
        /// Returns false without touching the grip flags when the extras are inactive or have no
        /// disk or adventure root. Otherwise it runs the ball grip and then the trick disk, and
        /// returns the trick disk's result.
        /// </summary>
        internal static bool AdventureDiskInput(ref bool leftGrip, ref bool rightGrip)
        {
            var brain = Current; if (brain == null || brain.failed || brain.disk == null || brain.adventureRoot == null) return false;
            brain.UpdateBallGrip(ref leftGrip, ref rightGrip);
            return brain.UpdateTrickDisk(ref leftGrip, ref rightGrip);
        }
        /// <summary>
        /// Steps the trick disk one frame. It returns false only when trick mode is off and the
        /// disk is docked, or right after handing a release back as a classic throw. A hand whose
        /// grip this code takes over has its flag cleared through the ref parameter.
        /// </summary>
        private bool UpdateTrickDisk(ref bool leftGrip, ref bool rightGrip)
        {
            // Clamping dt between 1 ms and 50 ms stops a stalled frame from throwing the disk
            // across the room or wiping out the velocity estimate.
            bool[] grips = { leftGrip, rightGrip }; float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.05f);
            // During a photo, clean capture or focus mode the disk is frozen in place. The return
            // value still reports whether this code owns the disk: when tricks are off it owns it
            // only while Held.
            if (Read<bool>(core, "photoBusy") || cleanCapture || focusMode) return tricksOn.Value || trickState == TrickState.Summoning ? true : trickState == TrickState.Held;
            var head = Read<Transform>(core, "head");
            // Summon charges only while the disk is docked and not held by the core, after the
            // post-reset delay, and while no phone or menu grip is active.
            if (summonOn.Value && trickState == TrickState.Docked && !Read<bool>(core, "held") && Time.unscaledTime > summonReadyAt && phoneHolder == null && menuGrip == null)
                for (int i = 0; i < 2; i++)
                {
                    var hand = Read<Transform>(core, i == 0 ? "left" : "right");
                    // Both grip and trigger must be held, with the hand more than 0.42 m from the
                    // head (arm outstretched) and more than 0.35 m from the disk.
                    bool valid = hand != null && head != null && grips[i] && GrabFix.Trigger(i) && Vector3.Distance(hand.position, head.position) > 0.42f && Vector3.Distance(hand.position, disk.transform.position) > 0.35f;
                    // Charge counts up in seconds and drops to zero on any invalid frame. It must
                    // pass 0.8 s, which is at least 17 frames even with dt clamped at 0.05. Only
                    // the first hand to reach it summons, and the loop stops there.
                    summonCharge[i] = valid ? summonCharge[i] + dt : 0;
                    if (summonCharge[i] > 0.8f) { BeginSummon(i); break; }
                }
            if (!tricksOn.Value && trickState == TrickState.Docked) return false;
            // While trick code owns the disk, the core's held and flight flags are cleared every
            // frame so its own handling stays out.
            Set(core, "held", false); Set(core, "flight", false);
            if (trickState == TrickState.Held)
            {
                if (trickHolder == null) { ResetTrickState(); return true; }
                // Velocity is a smoothed estimate: each frame moves 40% toward the newest hand
                // speed, which is capped at 8 m/s.
                Vector3 target = trickHolder.position; Vector3 movement = target - trickPrevious; trickVelocity = Vector3.Lerp(trickVelocity, Vector3.ClampMagnitude(movement / dt, 8), 0.4f);
                // Spin is the hand's rotation in degrees per second, capped at 1000 and smoothed
                // the same way. It later sets the tumble rate of a flying disk.
                float rawSpin = Quaternion.Angle(trickHolder.rotation, trickPreviousRotation) / dt;
                trickSpin = Mathf.Lerp(trickSpin, Mathf.Clamp(rawSpin, 0, 1000), 0.4f);
                trickPrevious = target; trickPreviousRotation = trickHolder.rotation;
                if (grips[trickHand])
                {
                    bool fingerSpin = GrabFix.Trigger(trickHand);
                    // Finger spin raises the disk 8.5 cm above the hand instead of 3.5 cm and
                    // turns it upright, spinning it 720 degrees per second about its own axis.
                    disk.transform.position = target + trickHolder.up * (fingerSpin ? 0.085f : 0.035f);
                    disk.transform.rotation = trickHolder.rotation * (fingerSpin ? Quaternion.Euler(90, Time.unscaledTime * 720f, 0) : Quaternion.identity);
                    if (trickHand == 0) leftGrip = false; else rightGrip = false; return true;
                }
                if (!tricksOn.Value) // classic throw on release when tricks are disabled
                {
                    // Hands the disk to the core as held by this hand with the measured velocity,
                    // so the core's own release logic can throw it.
                    Set(core, "held", true); Set(core, "holder", trickHolder); Set(core, "previousHand", trickHolder.position);
                    Set(core, "throwVelocity", trickVelocity); trickState = TrickState.Docked; trickHolder = null; return false;
                }
                // A small upward boost is added on release. A release slower than 0.3 m/s becomes
                // a default toss of 0.8 m/s forward and 0.4 m/s up, so letting go gently still
                // throws the disk.
                trickState = TrickState.Flying; trickAt = Time.unscaledTime; trickVelocity += Vector3.up * 0.30f;
                if (trickVelocity.magnitude < 0.3f) trickVelocity = trickHolder.forward * 0.8f + Vector3.up * 0.4f; trickHolder = null;
            }
            // Catch check: the first gripping hand within 20 cm of the disk takes it, unless that
            // hand holds the phone or the menu. This also picks up a docked disk.
            for (int i = 0; i < 2; i++)
            {
                var hand = Read<Transform>(core, i == 0 ? "left" : "right");
                if (hand != null && grips[i] && phoneHand != i && !(menuGrip != null && menuGripHand == i) && Vector3.Distance(hand.position, disk.transform.position) < 0.20f)
                {
                    // Only a pickup from flight, return or summon counts as a catch, adding to
                    // sessionCatches and giving that hand a haptic pulse. Lifting the disk off the
                    // dock does not count.
                    bool caught = trickState != TrickState.Docked;
                    trickState = TrickState.Held; trickHand = i; trickHolder = hand; trickPrevious = hand.position; trickPreviousRotation = hand.rotation; trickVelocity = Vector3.zero;
                    Set(core, "menuOpen", false); menu.SetActive(false); if (caught) { sessionCatches++; Pulse(i); }
                    if (i == 0) leftGrip = false; else rightGrip = false; return true;
                }
            }
            if (trickState == TrickState.Docked)
            {
                // The docked disk hovers at a fixed point relative to the desk and bobs ±1.4 cm
                // about once every 4.2 seconds (1.5 rad/s).
                disk.transform.position = desk.transform.TransformPoint(new Vector3(-0.24f, 1.07f + Mathf.Sin(Time.unscaledTime * 1.5f) * 0.014f, 0));
                disk.transform.rotation = desk.transform.rotation; return true;
            }
            if (trickState == TrickState.Flying)
            {
                // Gravity is 2.4 m/s² here, so throws float.
                Vector3 from = disk.transform.position; trickVelocity += Vector3.down * 2.4f * dt; Vector3 to = from + trickVelocity * dt;
                RaycastHit hit;
                // The ~4 mask skips only layer 2, which is the layer LocalSphere puts its visuals
                // on. On a hit the disk is set 2.5 cm off the surface and bounces back with 35% of
                // its speed.
                if (Physics.Linecast(from, to, out hit, ~4, QueryTriggerInteraction.Ignore)) { to = hit.point + hit.normal * 0.025f; trickVelocity = Vector3.Reflect(trickVelocity, hit.normal) * 0.35f; }
                disk.transform.position = to; disk.transform.Rotate(trickSpin * dt, 300f * dt, 0, Space.Self);
                // With boomerang on, the disk turns back after 0.65 s of flight. Otherwise it
                // docks itself after 5 s if no one has caught it.
                if (boomerangOn.Value && Time.unscaledTime - trickAt > 0.65f) { trickState = TrickState.Returning; trickAt = Time.unscaledTime; }
                else if (Time.unscaledTime - trickAt > 5) { Call(core, "Dock", false); ResetTrickState(); }
            }
            else if (trickState == TrickState.Returning || trickState == TrickState.Summoning)
            {
                // Returning and summoning both fly straight to 6 cm above the target hand,
                // summoning being the faster of the two. Reaching the hand does not end the
                // flight; it ends only when the catch check above sees a grip.
                var hand = Read<Transform>(core, trickHand == 0 ? "left" : "right"); if (hand == null) { Call(core, "Dock", false); ResetTrickState(); return true; }
                Vector3 target = hand.position + hand.up * 0.06f; Vector3 from = disk.transform.position; float speed = trickState == TrickState.Summoning ? 2.8f : 2.2f;
                Vector3 to = Vector3.MoveTowards(from, target, speed * dt);
                RaycastHit hit;
                // Any obstacle in the way, or more than 4 seconds in flight, sends the disk back
                // to the dock instead of letting it pass through geometry or circle the hand.
                if (Physics.Linecast(from, to, out hit, ~4, QueryTriggerInteraction.Ignore)) { Call(core, "Dock", false); ResetTrickState(); return true; }
                disk.transform.position = to; disk.transform.Rotate(0, 540f * dt, 0, Space.Self);
                if (Time.unscaledTime - trickAt > 4) { Call(core, "Dock", false); ResetTrickState(); }
            }
            return true;
        }
        /// <summary>
        /// Keeps a short glowing line behind the disk. The LineRenderer is created the first time
        /// this runs, and points are kept in two queues that match one to one: positions and the
        /// times they were added.
        /// </summary>
        private void TickDiskTrail()
        {
            if (diskTrail == null)
            {
                var node = Node("Disk trick trail", Read<GameObject>(core, "world").transform, Vector3.zero);
                diskTrail = node.AddComponent<LineRenderer>(); diskTrail.useWorldSpace = true; diskTrail.sharedMaterial = neon;
                diskTrail.startWidth = 0.009f; diskTrail.endWidth = 0.0005f;
            }
            // The trail shows while this code moves the disk, and also while the core holds the
            // disk or has it in flight.
            bool active = trickState != TrickState.Docked || Read<bool>(core, "held") || Read<bool>(core, "flight");
            if (!trailsOn.Value || !active || focusMode || cleanCapture) { trailPoints.Clear(); trailTimes.Clear(); diskTrail.enabled = false; return; }
            Vector3 position = disk.transform.position;
            // A point is added only after the disk has moved more than 1.2 cm, so a hovering disk
            // does not fill the queue.
            if (Vector3.Distance(position, lastTrailPoint) > 0.012f) { lastTrailPoint = position; trailPoints.Enqueue(position); trailTimes.Enqueue(Time.unscaledTime); }
            // Oldest points are dropped once there are more than 20 or they are older than 0.35 s,
            // so the trail is short and fades behind the disk.
            while (trailPoints.Count > 0 && (trailPoints.Count > 20 || Time.unscaledTime - trailTimes.Peek() > 0.35f)) { trailPoints.Dequeue(); trailTimes.Dequeue(); }
            diskTrail.enabled = trailPoints.Count > 1; diskTrail.positionCount = trailPoints.Count; if (trailPoints.Count > 0) diskTrail.SetPositions(trailPoints.ToArray());
        }
        /// <summary>
        /// Builds the Tricks hologram page. The trick-mode card reopens and goes back to this page
        /// after switching, so its ON/OFF label is drawn again. The summon card always uses the
        /// right hand (1).
        /// </summary>
        private void BuildTricksMenu()
        {
            MenuCard("TRICK MODE", tricksOn.Value ? "ON" : "OFF", -0.17f, 0.23f, () => { SetTrickMode(!tricksOn.Value); OpenFromWrist(); Navigate("Tricks"); }, 0.078f);
            MenuCard("BOOMERANG", boomerangOn.Value ? "ON" : "OFF", 0.17f, 0.23f, () => Flip(boomerangOn), 0.078f);
            MenuCard("GLOW TRAIL", trailsOn.Value ? "ON" : "OFF", -0.17f, 0.10f, () => Flip(trailsOn), 0.078f);
            MenuCard("HAND SUMMON", summonOn.Value ? "ON" : "OFF", 0.17f, 0.10f, () => Flip(summonOn), 0.078f);
            MenuCard("SUMMON", "RIGHT HAND", -0.17f, -0.03f, () => BeginSummon(1), 0.078f);
            MenuCard("DISK", "RECALL", 0.17f, -0.03f, Recall, 0.078f);
            Text("Grip + trigger: finger spin\nFlick and release: flip / throw\nCatch with either gripping hand", Read<GameObject>(core, "content").transform, new Vector3(0, -0.18f, 0), 0.020f);
        }
        /// <summary>
        /// Resets the trick state as well, so after a cleanup the disk is docked.
        /// </summary>
        private void CleanupDiskTricks() { if (diskTrail != null) Destroy(diskTrail.gameObject); diskTrail = null; trailPoints.Clear(); trailTimes.Clear(); ResetTrickState(); }
        /// <summary>
        /// Makes a sphere used only for looks, placed in the parent's local space with a uniform
        /// scale equal to the diameter.
        /// </summary>
        private GameObject LocalSphere(string name, Transform parent, Vector3 position, float diameter, Material material)
        {
            var visual = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            visual.name = name; visual.layer = 2; visual.transform.SetParent(parent, false); visual.transform.localPosition = position;
            visual.transform.localScale = Vector3.one * diameter;
            var collider = visual.GetComponent<Collider>();
            // The collider is disabled before it is destroyed because Unity's Destroy only takes
            // effect at the end of the frame. Layer 2 also keeps the sphere out of the trick
            // disk's linecasts.
            if (collider != null) { collider.enabled = false; Destroy(collider); } // purely visual: cannot disturb the disk/hand code
            visual.GetComponent<MeshRenderer>().sharedMaterial = material;
            return visual;
        }
    }
}
