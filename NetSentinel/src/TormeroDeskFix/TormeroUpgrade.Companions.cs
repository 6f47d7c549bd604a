/*
 * Runs three desk companions each frame while the desk is shown: a rack of collection disks, a
 * text monitor and a hologram pet. It also declares much of the class's shared state and some
 * small data holders. TickCompanions sets each companion root active from its config toggle and
 * clears pad latches while the desk is hidden. It then animates the disks, lets at most one
 * companion pad fire, refreshes the monitor on a quarter-second throttle and steps the pet. Game
 * state such as the head, hands, music source and track list is read by name from the core plugin
 * through Read and Call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using BepInEx; using BepInEx.Configuration; using HarmonyLib;
using UnityEngine; using UnityEngine.InputSystem;
namespace TormeroDeskFix
{
    public sealed partial class TormeroUpgrade : MonoBehaviour
    {
        private static readonly Type Core = typeof(Tormero.TormeroPlugin);
        private static readonly Dictionary<string, FieldInfo> Fields = new Dictionary<string, FieldInfo>();
        private static readonly Dictionary<string, MethodInfo> Methods = new Dictionary<string, MethodInfo>();
        /// <summary>
        /// Paired by index with ThemeNames; uiColours below starts as a copy of these three
        /// colours, and because Color is a struct, edits to that copy leave Palette unchanged.
        /// </summary>
        internal static readonly Color[] Palette = { new Color(.65f,.25f,1,1), new Color(.05f,.85f,1,1), new Color(1,.34f,.065f,1) };
        internal static readonly string[] ThemeNames = { "Phantom", "Arctic", "Reactor" };
        private static readonly string[] FavouriteNames = { "Photo", "Waypoints", "Timer", "Music", "Name tags", "Wind", "Colour", "Phone", "Settings" };
        /// <summary>
        /// Indexed by disk position in TickCompanions, so collectionDisks and collectionLabels must
        /// stay in step and hold no more than three entries.
        /// </summary>
        private static readonly string[] CollectionNames = { "CLASSIC", "SILVER", "THEME" };
        /// <summary>
        /// Two-slot per-hand arrays here and below use index 0 for the left hand and 1 for the
        /// right, matching the "left"/"right" reads in TickPet.
        /// </summary>
        private bool[] triggerWasDown = new bool[2];
        private Vector3[] priorTouch = new Vector3[2];
        private bool[] havePriorTouch = new bool[2];
        private TouchLatch phoneLatch = new TouchLatch();
        private int phoneHand = -1;
        private int labelTheme = -1;
        private Dictionary<Vector4,Mesh> roundedMeshes = new Dictionary<Vector4,Mesh>();
        private List<Mesh> ownedMeshes = new List<Mesh>();
        private Transform[] shards = new Transform[28];
        private Transform[] bars = new Transform[20];
        private float[] spectrum = new float[256], voiceSamples = new float[64];
        private float animAt = -10;
        private List<Pad> phonePads = new List<Pad>();
        private Dictionary<Transform,Pad> menuPads = new Dictionary<Transform,Pad>();
        private List<PanelMotion> panelMotions = new List<PanelMotion>();
        private List<SlidingToggle> slidingToggles = new List<SlidingToggle>();
        private Dictionary<TextMesh,Transform> tagBackings = new Dictionary<TextMesh,Transform>();
        private Dictionary<TextMesh,GameObject[]> tagIcons = new Dictionary<TextMesh,GameObject[]>();
        private MaterialPropertyBlock block = new MaterialPropertyBlock();
        private Color[] uiColours = (Color[])Palette.Clone();
        private float colourSaveAt = -1f, textureHue = -1f;
        private List<UiTarget> targets = new List<UiTarget>();
        private List<UiTarget> colourTargets = new List<UiTarget>();
        private bool[] holoTriggerWasDown = new bool[2];
        private TouchLatch hologramLatch = new TouchLatch();
        private Dictionary<TextMesh,Vector3> tagBaseScales = new Dictionary<TextMesh,Vector3>();
        private Dictionary<TextMesh,Font> tagBaseFonts = new Dictionary<TextMesh,Font>();
        /// <summary>
        /// Fixed seed, so the sequence of values is the same on every run.
        /// </summary>
        private System.Random windRandom = new System.Random(2468);
        private Dictionary<float,Mesh> angularMeshes = new Dictionary<float,Mesh>();
        private ConfigEntry<int>[] favouriteSlots = new ConfigEntry<int>[3];
        private ConfigEntry<string>[] profileSlots = new ConfigEntry<string>[3];
        private int menuGripHand = -1;
        private bool[] menuGripWasDown = new bool[2];
        private string noteDraft = "", startupDraft = "", welcomeDraft = "", settingsSearch = "";
        private ConfigEntry<string>[] playlistNames = new ConfigEntry<string>[3];
        private ConfigEntry<string>[] playlistSongs = new ConfigEntry<string>[3];
        private string lastTrophyKey = "";
        private int previousDeskFinish = -1;
        private GameObject[] trophyObjects = new GameObject[3];
        private int trickHand = 1;
        private float[] summonCharge = new float[2];
        private Queue<Vector3> trailPoints = new Queue<Vector3>();
        private Queue<float> trailTimes = new Queue<float>();
        private List<GhostFrame> recordedFrames = new List<GhostFrame>();
        private List<Pad> gamePads = new List<Pad>(), companionPads = new List<Pad>(), quickPads = new List<Pad>();
        private List<TextMesh> collectionLabels = new List<TextMesh>();
        private List<GameObject> collectionDisks = new List<GameObject>();
        private string petDraft = "";
        void TickCompanions()
        {
            if (collectionRoot == null) return;
            collectionRoot.SetActive(collectionOn.Value); monitorRoot.SetActive(monitorOn.Value); petRoot.SetActive(petOn.Value);
            // Treats the last two companion pads as pet controls, so companionPads must hold at
            // least two entries, with those last, once collectionRoot is set.
            for (int x = companionPads.Count-2; x < companionPads.Count; x++) companionPads[x].root.gameObject.SetActive(petOn.Value);
            // Companions count as visible only outside focus mode and clean capture, while no
            // photo is in progress and the desk object is active in the hierarchy.
            bool visible = !focusMode && !cleanCapture && !Read<bool>(core,"photoBusy") && desk != null && desk.activeInHierarchy;
            if (!visible)
            {
                // Pad latches and petContact are cleared so contact state from before the hide
                // does not carry over when the desk reappears.
                foreach (Pad p in companionPads) p.latch.Reset();
                petContact = false; return;
            }
            for (int i = 0; i < collectionDisks.Count; i++)
            {
                // Each disk sways up to ±7° about its vertical axis; adding i to the phase offsets
                // neighbouring disks, and 0.9 rad/s gives a period of about 7 seconds.
                collectionDisks[i].transform.localRotation = Quaternion.Euler(0, Mathf.Sin(Time.unscaledTime * .9f + i) * 7f, 0);
                // A bullet marks the disk whose index equals prefs.skin, e.g. skin 1 shows "•
                // SILVER".
                collectionLabels[i].text = (prefs.skin == i ? "• " : "") + CollectionNames[i];
            }
            // Pads are polled only when no phone or menu is gripped, nothing is held, no trick is
            // running and the cooldown gate has passed.
            if (phoneHolder == null && menuGrip == null && !Read<bool>(core,"held") && trickState == TrickState.None && Time.unscaledTime >= companionGate)
                foreach (Pad p in companionPads)
                    if (p.root.gameObject.activeInHierarchy && TickPad(p,-1))
                    {
                        // The first pad that reports a press opens a 0.25 s gate and resets every
                        // latch; the break stops a second pad from firing in the same frame.
                        companionGate = Time.unscaledTime + .25f; foreach (Pad q in companionPads) q.latch.Reset(); break;
                    }
            if (monitorOn.Value && Time.unscaledTime >= nextMonitorRefresh)
            {
                // Throttles the text rebuild to four times a second of unscaled time, so pausing
                // game time does not stop it.
                nextMonitorRefresh = Time.unscaledTime + .25f;
                UpdateDeskMonitor();
            }
            if (petOn.Value) TickPet();
        }
        void UpdateDeskMonitor()
        {
            // Page 0, and any value other than 1 or 2, shows the session summary.
            string title = "SESSION", body = SessionSummary();
            if (monitorPage.Value == 1)
            {
                title = "MUSIC";
                AudioSource music = Read<AudioSource>(core,"music"); var songs = Read<List<string>>(core,"songs"); int index = Read<int>(core,"track");
                // The track index is bounds-checked; with three songs and index 3, or with no
                // list, the name falls back to "No track selected".
                string name = songs != null && index >= 0 && index < songs.Count ? Path.GetFileNameWithoutExtension(songs[index]) : "No track selected";
                // Four lines follow: track name, play state, elapsed and total time (or a prompt
                // when no clip is loaded) and the active playlist name.
                body = Short(name,25) + "\n" + ((music != null && music.isPlaying) ? "PLAYING" : "PAUSED") + "\n" +
                       ((music != null && music.clip != null) ? Clock(music.time) + " / " + Clock(music.clip.length) : "Add music in Tormero") + "\n" + Short(PlaylistName(activePlaylist.Value),24);
            }
            else if (monitorPage.Value == 2)
            {
                // TimerStatus is invoked by name and turned into text; Convert.ToString yields an
                // empty string if it returns null.
                title = "PARKOUR"; body = Short(Convert.ToString(Call(core,"TimerStatus")),55) + "\nCompleted runs: " + sessionRuns + "\nGhost: " + (ghostOn.Value ? "ON" : "OFF");
            }
            monitorText.text = title+"\n\n"+body;
        }
        void TickPet()
        {
            float now=Time.unscaledTime; Transform head=Read<Transform>(core,"head");
            // Default resting spot on the desk, given in adventureRoot's local space so it moves
            // with that root.
            Vector3 desired=adventureRoot.transform.TransformPoint(new Vector3(.68f,1.02f,.03f));
            if(petFollow.Value&&head!=null)
            {
                // Follow target sits 0.38 m to the head's right, 0.55 m ahead and 0.32 m below it.
                desired=head.position+head.right*.38f+head.forward*.55f-Vector3.up*.32f;
                // Mask -5 covers every layer except layer 2 (Unity's Ignore Raycast); if a wall
                // lies between head and target, the target is pulled 0.14 m back toward the head
                // from the hit point.
                if(Physics.Linecast(head.position,desired,out RaycastHit wall,-5,QueryTriggerInteraction.Ignore))desired=wall.point+(head.position-wall.point).normalized*.14f;
            }
            // Movement is capped at 1.8 m per second, e.g. 0.03 m in a 60 fps frame.
            Vector3 next=Vector3.MoveTowards(petRoot.transform.position,desired,Time.unscaledDeltaTime*1.8f);
            // In follow mode a step that would pass through geometry is dropped, so the pet waits;
            // in desk mode it always moves.
            if(!petFollow.Value||!Physics.Linecast(petRoot.transform.position,next,-5,QueryTriggerInteraction.Ignore))petRoot.transform.position=next;
            if(head!=null)
            {
                // Height is removed so the pet only yaws; its forward axis points along the
                // horizontal line from head to pet.
                Vector3 toward=petRoot.transform.position-head.position;toward.y=0;
                // Skips the turn when the pet is within about 3 cm horizontally of the head, where
                // LookRotation would get a near-zero vector.
                if(toward.sqrMagnitude>.001f)petRoot.transform.rotation=Quaternion.LookRotation(toward);
            }
            bool touching=false;
            for(int i=0;i<2;i++)
            {
                Transform t=Read<Transform>(core,i==0?"left":"right");
                // A hand counts as touching within 0.12 m of a point 0.13 m above the pet body's
                // origin.
                if(t!=null&&Vector3.Distance(t.position,petBody.transform.TransformPoint(new Vector3(0,.13f,0)))<.12f)
                {
                    touching=true;
                    // Reacts only on a new contact (petContact was false last frame) and after a
                    // 0.4 s cooldown; then the pet is happy for 3 s and that hand gets a Pulse.
                    if(!petContact&&now>petTouchAt)
                    {
                        petHappyUntil=now+3f;petTouchAt=now+.4f;Pulse(i);
                    }
                }
            }
            petContact=touching;
            bool happy=now<petHappyUntil;
            AudioSource music=Read<AudioSource>(core,"music");
            // Dancing comes either from the six-second dance timer or from playing music whose
            // beatEnvelope exceeds 0.15.
            bool dance=now<petDanceUntil||(music!=null&&music.isPlaying&&beatEnvelope>.15f);
            // Bobbing uses 7 rad/s and 0.022 m while dancing, otherwise 2 rad/s and 0.006 m.
            petBody.transform.localPosition=new Vector3(0,Mathf.Sin(now*(dance?7:2))*(dance?.022f:.006f),0);
            petBody.transform.localRotation=Quaternion.Euler(0,0,dance?Mathf.Sin(now*7)*12:0);
            petTail.transform.localRotation=Quaternion.Euler(0,Mathf.Sin(now*(happy?13:4))*35,25);
            petFace.text=happy?"^  ^\n  w":(dance?"^  ^\n  o":"•  •\n  w");
            petNameLabel.text=Short(petName.Value,16)+(happy?"\nHAPPY":"");
            // petColour 0 follows the theme accent, 1 is cyan, 2 pink and any other value gold;
            // alpha 0.72 keeps the hologram translucent.
            Color colour=petColour.Value==0?AccentColour():petColour.Value==1?new Color(.2f,.9f,1):petColour.Value==2?new Color(1,.35f,.72f):new Color(1,.76f,.25f);
            colour.a=.72f;SetColor(petMaterial,colour);
        }
        void BuildCompanionsMenu()
        {
            // Cards sit in two columns at x = ±0.17 and rows at y = 0.24, 0.10, -0.04 and -0.18.
            MenuCard("DISK COLLECTION",collectionOn.Value?"ON":"OFF",-.17f,.24f,()=>Flip(collectionOn),.078f);
            MenuCard("DESKTOP MONITOR",monitorOn.Value?"ON":"OFF",.17f,.24f,()=>Flip(monitorOn),.078f);MenuCard("HOLOGRAM PET",petOn.Value?"ON":"OFF",-.17f,.10f,()=>Flip(petOn),.078f);
            MenuCard("PET MOVEMENT",petFollow.Value?"FOLLOW":"DESK",.17f,.10f,()=>Flip(petFollow),.078f);
            // Cycles 0→1→2→3→0 and reopens the Companions page so the card shows the new label;
            // the array index here requires petColour to stay within 0–3.
            MenuCard("PET COLOUR",new[]{"THEME","CYAN","PINK","GOLD"}[petColour.Value],-.17f,-.04f,()=>{petColour.Value=(petColour.Value+1)%4;Navigate("Companions");},.078f);
            MenuCard("PET DANCE","6 SECONDS",.17f,-.04f,()=>petDanceUntil=Time.unscaledTime+6f,.078f);
            MenuCard("RANDOM SKIN","EQUIP",-.17f,-.18f,RandomCollectionSkin,.078f);
            MenuCard("MONITOR PAGE","NEXT",.17f,-.18f,CycleMonitor,.078f);
        }
        void DrawCompanionSettings()
        {
            GUILayout.Label("DESK COMPANIONS");
            Toggle(collectionOn,"Disk collection rack");
            Toggle(monitorOn,"Desktop monitor");
            monitorPage.Value=GUILayout.SelectionGrid(monitorPage.Value,new[]{"Session","Music","Timer"},3);
            Toggle(petOn,"Hologram pet");
            Toggle(petFollow,"Pet follows you");
            petColour.Value=GUILayout.SelectionGrid(petColour.Value,new[]{"Theme","Cyan","Pink","Gold"},4);
            // The 16-character limit matches the length passed to Short for the pet's label.
            GUILayout.Label("Pet name");petDraft=GUILayout.TextField(petDraft,16);
            // Line breaks become spaces because the label already uses "\n" to add the HAPPY line.
            if(GUILayout.Button("Save pet name"))petName.Value=petDraft.Replace("\n"," ").Replace("\r"," ");
            if(GUILayout.Button("Pet dance"))petDanceUntil=Time.unscaledTime+6f;
            if(GUILayout.Button("Random disk skin"))RandomCollectionSkin();
            if(GUILayout.Button("Open companion controls")){OpenFromWrist();Navigate("Companions");}
        }
        /// <summary>
        /// With collectionRoot null, TickCompanions returns at once until the companions are
        /// rebuilt.
        /// </summary>
        void CleanupCompanions(){companionPads.Clear();collectionLabels.Clear();collectionDisks.Clear();collectionRoot=monitorRoot=petRoot=null;petContact=false;}

        private sealed class Pad
        {
            public Transform root, face;
            public MeshRenderer renderer;
            public Vector3 origin;
            public Vector2 size;
            public Action action;
            public float press;
            public TextMesh text;
            public Vector3 textOrigin;
            public bool glass;
            /// <summary>
            /// Each pad owns its own latch, which TickCompanions resets on hide and after any
            /// press.
            /// </summary>
            public readonly TouchLatch latch = new TouchLatch();
        }

        private sealed class UiTarget
        {
            public Transform root;
            public Vector2 size;
            public Action click;
            public Action<Vector2> colour;
            public Pad pad;
            public bool circular;
        }

        private sealed class PanelMotion
        {
            public Transform root;
            public Vector3 destination;
            public float delay;
        }

        private sealed class SlidingToggle
        {
            public Transform thumb;
            public MeshRenderer track;
            public Func<bool> read;
            public float amount;
        }

        /// <summary>
        /// Serializable so profile values can be saved and restored as one object.
        /// </summary>
        [System.Serializable] public sealed class ThemeProfile
        {
            public bool saved, custom, greeting, windSound;
            public string colour;
            public int theme, skin, voice;
            public float brightness, voiceVolume, musicVolume, windVolume;
        }

        [System.Serializable] public sealed class SessionStats
        {
            public float seconds;
            public float distanceMetres;
            public int completedRuns;
            public int diskCatches;
        }

        [System.Serializable] public sealed class GhostRun
        {
            /// <summary>
            /// New runs start at format version 1.
            /// </summary>
            public int version = 1;
            public string route;
            public float seconds;
            public GhostFrame[] frames;
        }
    }
}
