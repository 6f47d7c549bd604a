/*
 * Optional desk extras: restyled player name tags with platform marks, config entries and data
 * folders for the extras, the wrist quick menu and focus mode, per-frame session stats and desk
 * styling, and the menu pages for these options. Shared state such as the head, tags, players and
 * menu-open flag is fetched from `core` by name through Read, Call and Set. InitExtras has to run
 * before any tick or menu builder, because those dereference the config entries it binds.
 * TickExtras builds the extras lazily on first use. FinishExtrasFrame ends each frame by applying
 * the hiding rules in ApplyExtrasVisibility.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
namespace TormeroDeskFix
{
public sealed partial class TormeroUpgrade : MonoBehaviour
{
 private void StyleReadableTags()
 {
  // Tags and players are paired by index, so both lists must be present; the loop below stops at
  // the shorter one.
  List<GameObject> tags = Read<List<GameObject>>(core, "tags");
  List<Component> players = Read<List<Component>>(core, "players");
  if (tags == null || players == null) return;
  if (tagFont.Value == 1) EnsureMonoFont();
  // The shared materials are created once. The backdrop queue 2995 sits below the 3001 used by
  // text and icons, so the backing draws behind them.
  if (tagBackdrop == null)
  {
   tagBackdrop = Glass(new Color(0.012f, 0.012f, 0.025f, 0.83f));
   tagBackdrop.renderQueue = 2995;
   tagIconInk = Glass(Color.white);
   tagIconInk.renderQueue = 3001;
  }
  for (int i = 0; i < tags.Count && i < players.Count; i++)
  {
   if (tags[i] == null || players[i] == null) continue;
   TextMesh label = tags[i].GetComponent<TextMesh>();
   if (label == null) continue;
   // The first-seen scale and font are kept so later calls scale from the base value instead of
   // compounding. With base 1 and tagScale 1.5, every call gives 1.5, not 2.25 and then 3.375.
   if (!tagBaseScales.ContainsKey(label))
   {
    tagBaseScales[label] = label.transform.localScale;
    tagBaseFonts[label] = label.font;
   }
   label.transform.localScale = tagBaseScales[label] * tagScale.Value;
   label.fontStyle = tagBold.Value ? FontStyle.Bold : FontStyle.Normal;
   label.richText = false;
   // The mono font is used only when option 1 is chosen and EnsureMonoFont produced one; otherwise
   // the label gets back the font it first had.
   Font font = tagFont.Value == 1 && monoFont != null ? monoFont : tagBaseFonts[label];
   label.font = font;
   MeshRenderer renderer = label.GetComponent<MeshRenderer>();
   Material material = renderer.sharedMaterial;
   // The material name marks a label as already converted, so a new material is made only once per
   // label. If the UI/Default shader is unavailable, a copy of the font's own material is used
   // instead.
   if (material == null || material.name != "TORMERO readable font")
   {
    Shader shader = Shader.Find("UI/Default");
    material = shader != null && shader.isSupported ? new Material(shader) : new Material(font.material);
    material.name = "TORMERO readable font";
    Read<List<Material>>(core, "materials").Add(material);
    renderer.sharedMaterial = material;
   }
   SetColor(material, Color.white);
   // The z-test value goes both to the GUI property and to _ZTest when present. Depth writes are
   // switched off so the tag never hides geometry behind it.
   material.SetInt("unity_GUIZTestMode", 4);
   if (material.HasProperty("_ZTest")) material.SetInt("_ZTest", 4);
   if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
   material.renderQueue = 3001;
   // The material must sample the current font's atlas, or the glyphs render from the wrong
   // texture after a font change.
   if (font != null) material.mainTexture = font.material.mainTexture;
   object playerColour = SafeMember(players[i], "playerColor");
   // The player's colour is used only when the option is on and the member really returns a Color.
   // Each channel then passes through ReadableChannel, and alpha is forced to 1.
   Color colour = tagPlayerColour.Value && playerColour is Color ? (Color)playerColour : AccentColour();
   label.color = new Color(InteractionRules.ReadableChannel(colour.r), InteractionRules.ReadableChannel(colour.g), InteractionRules.ReadableChannel(colour.b), 1f);
   string platform = tagPlatform.Value ? PlatformOf(players[i]) : "";
   // The name is shortened to 24 characters by Short; the platform string, when enabled, goes on a
   // second line.
   label.text = Short((string)Call(core, "PlayerName", new object[] { players[i] }), 24) + (tagPlatform.Value ? "\n" + platform : "");
   Transform backing;
   // A backing is made once per label and made again if Unity has destroyed it, which the null
   // check detects.
   if (!tagBackings.TryGetValue(label, out backing) || backing == null)
   {
    backing = Rounded("Name tag backing", label.transform, Vector3.zero, 1f, 1f, 0.001f, 0.06f, tagBackdrop).transform;
    tagBackings[label] = backing;
   }
   Bounds bounds = renderer.localBounds;
   // The scale is clamped to avoid dividing by zero. Offsets are divided by the label scale so
   // padding stays constant in the label's parent space: at scale 0.5, 0.035/0.5 = 0.07 local
   // units, which is 0.035 after the label's scale is applied.
   float scaleX = Mathf.Max(0.0001f, label.transform.localScale.x);
   float scaleY = Mathf.Max(0.0001f, label.transform.localScale.y);
   backing.localPosition = new Vector3(bounds.center.x, bounds.center.y, 0.007f / scaleX);
   // The width is the text width plus padding, but never under 0.22 units in parent space, so
   // short names still get a usable plate.
   backing.localScale = new Vector3(Mathf.Max(bounds.size.x + 0.035f / scaleX, 0.22f / scaleX), bounds.size.y + 0.021f / scaleY, 1f);
   GameObject[] icons;
   // Index 0 holds the Steam mark and index 1 the Quest mark, both built once per label.
   if (!tagIcons.TryGetValue(label, out icons))
   {
    icons = new GameObject[] { MakePlatformIcon(label.transform, false), MakePlatformIcon(label.transform, true) };
    tagIcons[label] = icons;
   }
   for (int j = 0; j < icons.Length; j++)
   {
    // "STEAM" shows mark 0, and "QUEST" or "META" shows mark 1; any other platform string shows
    // neither. Both marks share one position because at most one is active.
    bool shown = tagPlatform.Value && (j == 0 ? platform == "STEAM" : platform == "QUEST" || platform == "META");
    icons[j].SetActive(shown);
    icons[j].transform.localScale = Vector3.one * (0.028f / scaleX);
    icons[j].transform.localPosition = new Vector3(-0.072f / scaleX, -0.022f / scaleY, -0.003f / scaleX);
   }
  }
 }
 private GameObject MakePlatformIcon(Transform parent, bool quest)
 {
  // Icons are polylines drawn through core's Line with the shared ink material, in a unit-sized
  // local space that the caller scales.
  GameObject mark = Node(quest ? "Quest platform mark" : "Steam platform mark", parent, Vector3.zero);
  if (quest)
  {
   // There are 49 points over 48 steps, so the last point (angle 2π) equals the first and closes
   // the curve. x = cos θ with y = sin 2θ traces a figure eight.
   Vector3[] points = new Vector3[49];
   for (int i = 0; i < 49; i++)
   {
    float angle = i * Mathf.PI * 2f / 48f;
    points[i] = new Vector3(Mathf.Cos(angle) * 0.65f, Mathf.Sin(angle * 2f) * 0.33f, 0f);
   }
   Call(core, "Line", new object[] { mark.transform, points, tagIconInk, 0.075f, false });
  }
  else
  {
   // Each vector packs a circle as centre x, centre y and radius z; 25 points over 24 steps close
   // each ring.
   foreach (Vector3 circle in new Vector3[] { new Vector3(-0.37f, -0.21f, 0.15f), new Vector3(0.29f, 0.26f, 0.31f) })
   {
    Vector3[] points = new Vector3[25];
    for (int i = 0; i < 25; i++)
    {
     float angle = i * Mathf.PI * 2f / 24f;
     points[i] = new Vector3(circle.x + Mathf.Cos(angle) * circle.z, circle.y + Mathf.Sin(angle) * circle.z, 0f);
    }
    Call(core, "Line", new object[] { mark.transform, points, tagIconInk, 0.07f, false });
   }
   // A three-point stroke joins the small circle's area to the large circle's centre.
   Call(core, "Line", new object[] { mark.transform, new Vector3[] { new Vector3(-0.4f, -0.2f, 0f), new Vector3(-0.05f, -0.2f, 0f), new Vector3(0.29f, 0.26f, 0f) }, tagIconInk, 0.11f, false });
  }
  return mark;
 }
 /// <summary>
 /// Joins the game root, "Tormero" and each part in turn; TormeroPath("Sounds", "Startup") yields
 /// &lt;game root&gt;/Tormero/Sounds/Startup.
 /// </summary>
 private string TormeroPath(params string[] parts)
 {
  string path = Path.Combine(Paths.GameRootPath, "Tormero");
  foreach (string part in parts) path = Path.Combine(path, part);
  return path;
 }
 private void InitExtras(ConfigFile cfg)
 {
  InitCompanions(cfg);
  ghostOn = cfg.Bind("Extras", "Parkour ghost", true, "Replay your best recorded head/hand path on a matching timer route.");
  countdownOn = cfg.Bind("Extras", "Photo countdown", true, "Three-second countdown before clean captures.");
  moodsOn = cfg.Bind("Extras", "Assistant moods", true, "Orb face responds to music, voice and personal bests.");
  trophiesOn = cfg.Bind("Extras", "Desk trophies", true, "Show up to three best timer records.");
  beatLightsOn = cfg.Bind("Extras", "Music reactive lights", true, "Pulse local desk lights with your music.");
  notesOn = cfg.Bind("Extras", "Holographic note", false, "Display the saved local note above the desk.");
  quickWristOn = cfg.Bind("Extras", "Quick wrist menu", true, "Wrist shortcuts for music, photo, recall, menu and focus.");
  customStartup = cfg.Bind("Extras", "Custom startup sound", false, "Play the selected file from Tormero/Sounds/Startup.");
  welcomeMessage = cfg.Bind("Extras", "Welcome message", "TORMERO ready", "Local startup message, up to 80 characters.");
  startupFile = cfg.Bind("Extras", "Startup filename", "startup.wav", "WAV, OGG or MP3 file inside Tormero/Sounds/Startup.");
  noteText = cfg.Bind("Extras", "Desk note", "", "Local note, up to 240 characters.");
  deskFinish = cfg.Bind("Desk styling", "Surface", 0, "0 graphite, 1 walnut colour, 2 ivory.");
  dockPosition = cfg.Bind("Desk styling", "Phone dock", 2, "0 left, 1 centre, 2 right.");
  tricksOn = cfg.Bind("Disk tricks", "Trick mode", false, "Owns disk movement; throws do not open the menu. Use wrist Menu or V.");
  boomerangOn = cfg.Bind("Disk tricks", "Boomerang", true, "Return a thrown disk towards the throwing hand.");
  trailsOn = cfg.Bind("Disk tricks", "Trails", true, "Short local trail behind a moving disk.");
  summonOn = cfg.Bind("Disk tricks", "Hand summon", true, "Hold a free hand out with grip and trigger for 0.8 seconds.");
  activePlaylist = cfg.Bind("Playlists", "Active list", 0, "0 all, 1 favourites, 2-4 saved lists.");
  favouriteSongs = cfg.Bind("Playlists", "Favourites", "", "Music basenames separated by |.");
  for (int i = 0; i < 3; i++)
  {
   playlistNames[i] = cfg.Bind("Playlists", "List " + (i + 1).ToString() + " name", "Playlist " + (i + 1).ToString(), "Saved local playlist name.");
   playlistSongs[i] = cfg.Bind("Playlists", "List " + (i + 1).ToString() + " tracks", "", "Music basenames separated by |.");
  }
  // These integers index fixed three- and five-way choices (desk colours, dock positions, labels),
  // so out-of-range values from a hand-edited config are clamped here.
  deskFinish.Value = Mathf.Clamp(deskFinish.Value, 0, 2);
  dockPosition.Value = Mathf.Clamp(dockPosition.Value, 0, 2);
  activePlaylist.Value = Mathf.Clamp(activePlaylist.Value, 0, 4);
  // The drafts start from the saved values so the editors work on copies.
  noteDraft = noteText.Value;
  startupDraft = startupFile.Value;
  welcomeDraft = welcomeMessage.Value;
  foreach (string folder in new string[] { TormeroPath("Ghosts"), TormeroPath("Sounds", "Startup"), TormeroPath("Stats") })
  {
   // Each folder is tried separately; a failure is reported and the remaining folders are still
   // attempted.
   try
   {
    Directory.CreateDirectory(folder);
   }
   catch (Exception e)
   {
    GetComponent<DeskFix>().UpgradeError("Optional data folder: " + e.Message);
   }
  }
 }
 private void OpenFromWrist()
 {
  // Leaving focus first lets the menu become visible again. The menu opens only if core reports it
  // closed; it is then placed 0.85 m ahead of the head, facing away from it.
  SetFocus(false);
  if (menu != null && !Read<bool>(core, "menuOpen"))
  {
   Call(core, "OpenMenu", Array.Empty<object>());
   Transform head = Read<Transform>(core, "head");
   if (head != null)
   {
    menu.transform.position = head.position + head.forward * 0.85f;
    menu.transform.rotation = Quaternion.LookRotation(menu.transform.position - head.position, Vector3.up);
   }
  }
  // Navigation to Home happens even when the menu was already open.
  Navigate("Home");
 }
 private void ToggleQuickWrist()
 {
  // While in focus, the wrist button only resumes. With the quick menu disabled it falls back to
  // Recall.
  if (focusMode)
  {
   SetFocus(false);
   return;
  }
  if (!quickWristOn.Value)
  {
   Recall();
   return;
  }
  quickExpanded = !quickExpanded;
  // A 0.3 s cooldown plus latch resets keeps the same press from firing a quick pad as it appears.
  wristReadyAt = Time.unscaledTime + 0.3f;
  foreach (Pad pad in quickPads) pad.latch.Reset();
 }
 private void UpdateQuickWrist()
 {
  if (wristPad.text != null) wristPad.text.text = focusMode ? "RESUME" : quickWristOn.Value ? "QUICK" : "RECALL";
  // The wrist pad is polled only after the cooldown ends, and a press restarts the cooldown.
  if (Time.unscaledTime >= wristReadyAt && TickPad(wristPad, 0)) wristReadyAt = Time.unscaledTime + 0.3f;
  if (quickWristRoot == null) return;
  // The quick panel is visible only when expanded, enabled and not in focus.
  quickWristRoot.SetActive(quickExpanded && quickWristOn.Value && !focusMode);
  if (!quickWristRoot.activeSelf || Time.unscaledTime < wristReadyAt) return;
  // At most one quick pad fires per frame. After one fires, every latch is reset and the cooldown
  // restarts.
  foreach (Pad pad in quickPads)
  {
   if (!TickPad(pad, 0)) continue;
   wristReadyAt = Time.unscaledTime + 0.3f;
   foreach (Pad other in quickPads) other.latch.Reset();
   return;
  }
 }
 private void SetFocus(bool enabled)
 {
  focusMode = enabled;
  quickExpanded = false;
  // Dropping the menu grip and capture stops an in-progress drag or capture from continuing into
  // or out of focus.
  menuGrip = null;
  capture = null;
  HideHologramPointer();
  // On leaving focus the menu is shown again only if core still considers it open.
  if (!enabled && menu != null) menu.SetActive(Read<bool>(core, "menuOpen"));
  Set(core, "status", enabled ? "Focus mode — wrist RESUME or V to exit" : "Focus mode off");
 }
 private static bool PhotoCountdownPrefix(ref IEnumerator __result)
 {
  TormeroUpgrade upgrade = Current;
  // Returning true lets the wrapped call proceed unchanged. It does so when no instance exists,
  // the upgrade failed, or a photo pass is running, which keeps the countdown's own capture from
  // recursing. Otherwise CountdownPhoto is handed back as __result.
  if (upgrade == null || upgrade.failed || upgrade.photoPass) return true;
  __result = upgrade.CountdownPhoto();
  return false;
 }
 private void TickExtras()
 {
  if (adventureRoot == null) BuildExtras();
  // Frame time is capped at 0.2 s so a stall or pause adds at most 0.2 s to the session clock.
  float delta = Mathf.Min(Time.unscaledDeltaTime, 0.2f);
  sessionSeconds += delta;
  Transform head = Read<Transform>(core, "head");
  if (head != null)
  {
   if (haveSessionHead)
   {
    float moved = Vector3.Distance(head.position, lastHead);
    // Head jumps of 2 m or more in one frame are treated as teleports or recentering and are not
    // counted as travel.
    if (moved < 2f) sessionDistance += moved;
   }
   lastHead = head.position;
   haveSessionHead = true;
  }
  if (Time.unscaledTime > nextSessionSave)
  {
   // Stats are written and trophies refreshed at most once every 60 s.
   nextSessionSave = Time.unscaledTime + 60f;
   SaveSession();
   RefreshTrophies();
  }
  if (sessionLabel != null) sessionLabel.text = SessionSummary();
  if (noteLabel != null) noteLabel.text = WrapNote(noteText.Value);
  noteRoot.SetActive(notesOn.Value);
  trophyRoot.SetActive(trophiesOn.Value);
  // The welcome text shows for 6 s after adventureBootAt, and only if the message is not blank.
  welcomeLabel.gameObject.SetActive(Time.unscaledTime - adventureBootAt < 6f && !string.IsNullOrWhiteSpace(welcomeMessage.Value));
  // The surface colour is reapplied only when the setting changes; deskFinish indexes graphite,
  // walnut and ivory.
  if (previousDeskFinish != deskFinish.Value)
  {
   previousDeskFinish = deskFinish.Value;
   SetColor(deskSurface, new Color[] { new Color(0.055f, 0.065f, 0.09f), new Color(0.24f, 0.105f, 0.045f), new Color(0.7f, 0.7f, 0.67f) }[deskFinish.Value]);
  }
  // The dock is moved only while no phone is held and none is returning.
  if (phoneHolder == null && !returning) phoneDock.transform.localPosition = new Vector3(PhoneDockX(), 0.84f, -0.02f);
  TickGhost();
  TickDeskGames();
  TickDiskTrail();
  TickCompanions();
 }
 /// <summary>
 /// Relies on dockPosition being clamped to 0–2 in InitExtras and cycled modulo 3 in the menu.
 /// </summary>
 private float PhoneDockX() => new float[] { -0.44f, 0.1f, 0.3f }[dockPosition.Value];
 private void FinishExtrasFrame()
 {
  AudioSource music = Read<AudioSource>(core, "music");
  float energy = 0f;
  // Sums up to the first 32 spectrum bins. For a total of 0.01, sqrt gives 0.1, times 4 gives a
  // target of 0.4; silence or stopped music gives 0.
  for (int i = 0; i < Mathf.Min(32, spectrum.Length); i++) energy += spectrum[i];
  float target = music != null && music.isPlaying ? Mathf.Clamp01(Mathf.Sqrt(energy) * 4f) : 0f;
  // The lerp factor dt × 12 smooths the envelope: at about 90 fps each frame moves roughly 13%
  // toward the target.
  beatEnvelope = Mathf.Lerp(beatEnvelope, target, Time.unscaledDeltaTime * 12f);
  // Brightness scales the light from 0.3 to 1.0, and the envelope multiplies it from 0.75 at
  // silence to 1.4 at full energy.
  if (beatLightsOn.Value) SetColor(neon, AccentColour() * (0.3f + prefs.brightness * 0.7f) * (0.75f + beatEnvelope * 0.65f));
  if (orbFace != null)
  {
   Transform head = Read<Transform>(core, "head");
   orbFace.SetActive(moodsOn.Value && orbOn.Value);
   if (head != null)
   {
    // The face floats 0.065 m from the orb toward the head, with its forward axis pointing away
    // from the head.
    orbFace.transform.position = orb.transform.position + (head.position - orb.transform.position).normalized * 0.065f;
    orbFace.transform.rotation = Quaternion.LookRotation(orbFace.transform.position - head.position);
   }
   bool newBest = Time.unscaledTime < recordMoodUntil;
   AudioSource voice = Read<AudioSource>(core, "voice");
   // Mood priority: a new record first, then voice playback, then music, then the idle face.
   moodText.text = newBest ? "^  ^\nNEW BEST" : voice != null && voice.isPlaying ? "•  •\n  o  " : music != null && music.isPlaying ? "^  ^\n  ~  " : "•  •\n  -  ";
   moodText.color = newBest ? new Color(1f, 0.83f, 0.3f) : Color.white;
  }
  ApplyExtrasVisibility();
 }
 private void ApplyExtrasVisibility()
 {
  // Extras are hidden during focus, clean captures, photo work, or when the desk is missing or
  // inactive.
  bool hidden = focusMode || cleanCapture || Read<bool>(core, "photoBusy") || desk == null || !desk.activeInHierarchy;
  if (hidden)
  {
   if (extras != null) extras.SetActive(false);
   if (phone != null) phone.SetActive(false);
   if (menu != null) menu.SetActive(false);
   if (ghostRoot != null) ghostRoot.SetActive(false);
   if (gameRoot != null) gameRoot.SetActive(false);
   if (windRoot != null) windRoot.SetActive(false);
   if (burst != null) burst.SetActive(false);
   if (diskTrail != null) diskTrail.enabled = false;
   HideHologramPointer();
   if (phoneRay != null) phoneRay.enabled = false;
   if (phoneCursor != null) phoneCursor.SetActive(false);
   List<GameObject> tags = Read<List<GameObject>>(core, "tags");
   if (tags != null)
   {
    foreach (GameObject tag in tags) if (tag != null) tag.SetActive(false);
   }
  }
  // The wrist and disk hide only for captures and photos. The disk is turned back on otherwise,
  // but the wrist is not re-enabled here.
  if (cleanCapture || Read<bool>(core, "photoBusy"))
  {
   if (wrist != null) wrist.SetActive(false);
   if (disk != null) disk.SetActive(false);
  }
  else if (disk != null) disk.SetActive(true);
  // wasFocus holds the previous hidden state, so the menu is restored from core's open flag only
  // on the frame hiding ends.
  if (!hidden && wasFocus && menu != null) menu.SetActive(Read<bool>(core, "menuOpen"));
  wasFocus = hidden;
 }
 private void SaveSession()
 {
  try
  {
   // Overwrites last-session.json with pretty-printed JSON each time; write errors are reported,
   // not thrown.
   File.WriteAllText(TormeroPath("Stats", "last-session.json"), JsonUtility.ToJson(new SessionStats { seconds = sessionSeconds, distanceMetres = sessionDistance, completedRuns = sessionRuns, diskCatches = sessionCatches }, true));
  }
  catch (Exception e)
  {
   GetComponent<DeskFix>().UpgradeError("Session save: " + e.Message);
  }
 }
 private string SessionSummary() => "TIME  " + Clock(sessionSeconds) + "\nTRAVEL  " + sessionDistance.ToString("0") + " m\nRUNS  " + sessionRuns.ToString() + "    CATCHES  " + sessionCatches.ToString();
 private static string WrapNote(string text)
 {
  // Carriage returns are dropped and the note is capped at 240 characters before wrapping.
  text = (text ?? "").Replace("\r", "");
  if (text.Length > 240) text = text.Substring(0, 240);
  List<string> lines = new List<string>();
  foreach (string paragraph in text.Split('\n'))
  {
   string rest = paragraph;
   while (rest.Length > 28)
   {
    // Searches backward from index 28 over indices 28 to 1 for a space. Without one, cut becomes
    // 28, so a 30-letter word splits into 28 and 2 characters.
    int cut = rest.LastIndexOf(' ', 28, 28);
    if (cut < 1) cut = 28;
    lines.Add(rest.Substring(0, cut));
    rest = rest.Substring(cut).TrimStart();
   }
   lines.Add(rest);
  }
  // Only the first 10 wrapped lines are shown.
  return string.Join("\n", lines.Take(10));
 }
 private void BuildExtrasMenu()
 {
  string[] titles = new string[] { "Parkour ghosts", "Photo countdown", "Desk style", "Playlists", "Disk tricks", "Session stats", "Desk games", "Note / startup", "Desk companions" };
  // The first two entries flip a setting in place; the rest open subpages. The arrays must stay
  // aligned with titles and the count of 9.
  Action[] actions = new Action[] { () => Flip(ghostOn), () => Flip(countdownOn), () => Navigate("DeskStyle"), () => Navigate("Music"), () => Navigate("Tricks"), () => Navigate("Stats"), () => Navigate("Games"), () => Navigate("ExtrasInfo"), () => Navigate("Companions") };
  for (int i = 0; i < 9; i++)
  {
   string state = i == 0 ? (ghostOn.Value ? "ON" : "OFF") : i == 1 ? (countdownOn.Value ? "ON" : "OFF") : "OPEN";
   // Even indices go in the left column and odd in the right. The row is i / 2 in integer
   // division, so card 8 sits at 0.28 − 4 × 0.106 = −0.144.
   MenuCard(titles[i].ToUpperInvariant(), state, i % 2 == 0 ? -0.17f : 0.17f, 0.28f - i / 2 * 0.106f, actions[i], 0.075f);
  }
 }
 private void BuildDeskStyleMenu()
 {
  MenuCard("SURFACE", new string[] { "GRAPHITE", "WALNUT", "IVORY" }[deskFinish.Value], -0.17f, 0.22f, () =>
  {
   // Cycles 0→1→2→0, then re-navigates so the card shows the new label.
   deskFinish.Value = (deskFinish.Value + 1) % 3;
   Navigate("DeskStyle");
  }, 0.078f);
  MenuCard("PHONE DOCK", new string[] { "LEFT", "CENTRE", "RIGHT" }[dockPosition.Value], 0.17f, 0.22f, () =>
  {
   dockPosition.Value = (dockPosition.Value + 1) % 3;
   Navigate("DeskStyle");
  }, 0.078f);
  MenuCard("MUSIC LIGHTS", beatLightsOn.Value ? "ON" : "OFF", -0.17f, 0.08f, () => Flip(beatLightsOn), 0.078f);
  MenuCard("TROPHIES", trophiesOn.Value ? "ON" : "OFF", 0.17f, 0.08f, () => Flip(trophiesOn), 0.078f);
  MenuCard("ASSISTANT MOODS", moodsOn.Value ? "ON" : "OFF", -0.17f, -0.06f, () => Flip(moodsOn), 0.078f);
  MenuCard("HOLOGRAPHIC NOTE", notesOn.Value ? "ON" : "OFF", 0.17f, -0.06f, () => Flip(notesOn), 0.078f);
  Text("Edit note text in V > Extras", Read<GameObject>(core, "content").transform, new Vector3(0f, -0.21f, 0f), 0.018f);
 }
}}
