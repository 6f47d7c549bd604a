/*
 * Adds a layer of extra desk, phone, wrist and visual features on top of the Tormero core
 * component, which it reaches only through reflection and Harmony patches. Awake binds the config
 * entries and hooks core methods. LateUpdate waits until a core instance exists, builds the extra
 * objects under its desk, and then runs the settings, feature and visual updates each frame. It
 * hides everything while the desk is inactive or a photo is busy. Any exception disables the layer
 * for good and tears its objects down, while the core itself keeps running.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Tormero;
using UnityEngine;

namespace TormeroDeskFix
{
 public sealed partial class TormeroUpgrade : MonoBehaviour
 {
  /// <summary>
  /// Set in Awake to the most recently woken instance.
  /// </summary>
  internal static TormeroUpgrade Current;
  /// <summary>
  /// Core fields are read with these flags, so private instance fields are reachable but static
  /// ones are not.
  /// </summary>
  private const BindingFlags Flags = BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance;
  /// <summary>
  /// core is the first object of the Core type found in loaded resources; prefs is re-read from its
  /// "cfg" field every frame.
  /// </summary>
  Harmony harmony;object core;Tormero.Preferences prefs;
  ConfigEntry<bool> animationOn,lightsOn,orbOn,phoneOn,wristOn,visualiserOn,feedbackOn,greetingOn;
  ConfigEntry<float> menuOpacity,tagScale,windStrength,windVolume,windHeading;
  ConfigEntry<bool> unfoldOn,tagBold,tagPlatform,tagPlayerColour,localFps,clientBadge;
  ConfigEntry<string> savedColour;ConfigEntry<bool> savedCustom;
  ConfigEntry<bool> ghostOn,countdownOn,moodsOn,trophiesOn,beatLightsOn,rayInput,touchInput;
  ConfigEntry<bool> collectionOn,monitorOn,petOn,petFollow,windEnabled,windAudio,windFog,windLeaves;
  ConfigEntry<int> monitorPage,petColour,tagFont,inputHand,windDensity;
  ConfigEntry<bool> notesOn,customStartup,quickWristOn,tricksOn,boomerangOn,trailsOn,menuLocked,summonOn;
  ConfigEntry<int> deskFinish,dockPosition,activePlaylist;
  ConfigEntry<string> welcomeMessage,startupFile,noteText,petName,favouriteSongs;
  GameObject desk,disk,menu,extras,phone,phoneScreen,wrist,orb,burst,visualiser;
  GameObject adventureRoot,ghostRoot,orbFace,noteRoot,trophyRoot,quickWristRoot;
  GameObject phoneDock;Quaternion phoneGripRotation;LineRenderer phoneRay;GameObject phoneCursor;
  Material menuGlass,buttonGlass,ringGlass,deskSurface,ghostMaterial,wheelMaterial,windMaterial;
  Material tagBackdrop,tagIconInk;
  Texture2D wheelTexture;float phoneTapAt,sampleAt,voiceLevel,reactUntil,phoneCooldown,nextPhoneInfo;
  Transform phoneHolder,dragHandle,menuGrip,wheelMarker,valueMarker,phoneProgress;Vector3 menuGripOffset;Quaternion menuGripRotation;
  Mesh circleMesh;bool returning,guiWheelDrag,guiValueDrag,suppressMenuRebuild;float unfoldAt;
  TextMesh[] deskLabels;Material neon,dim,panelMat;int phonePage,selectedProfile;
  TextMesh phoneInfo,themeLabel,voiceLabel,moodText,noteLabel,welcomeLabel,sessionLabel,countdownLabel;
  TextMesh phoneTrack,phonePlayback,liveReadout;AudioSource startupSound,welcomeSource;AudioClip startupClip,welcomeClip;
  Pad wristPad;Vector2 scroll;bool greeted,failed,startupPlayed,quickExpanded,focusMode,photoCountdown,cleanCapture,photoPass;
  float retryAt,wristReadyAt,recordMoodUntil,returnAt,beatEnvelope,adventureBootAt,nextGhostSample,nextSessionSave,fpsElapsed,localFrameRate;
  bool monoAttempted;int fpsFrames,musicLibraryPage;
  GameObject windRoot;Transform[] windBits;Vector3[] windOffsets;AudioSource windSource;AudioClip windClip;Font monoFont;int windPreset;
  Vector3 returnFrom;Quaternion returnRotation;Color pickedColour=Palette[0];Color lastLabelColour=new Color(-1,-1,-1,-1);
  float hue,saturation=1,value=1;bool useCustom;int settingsTab,desktopTab,captureHand;bool captureTouch;
  Vector3 lastHead;bool haveSessionHead;float sessionSeconds,sessionDistance;int sessionRuns,sessionCatches;bool ghostOverflow,wasFocus;
  UiTarget capture;Texture2D svTexture,hueTexture;
  TextMesh colourLabel;LineRenderer hologramRay;GameObject hologramCursor;float holoReadyAt;
  TrickState trickState;Transform trickHolder;Vector3 trickVelocity,trickPrevious;Quaternion trickPreviousRotation;float trickAt,trickSpin,summonReadyAt;
  LineRenderer diskTrail;Vector3 lastTrailPoint;
  GhostRun bestGhost;bool recordingGhost;int ghostCursor;string recordingRoute;
  Transform ghostHead,ghostLeft,ghostRight,ghostBody;
  GameObject gameRoot,ball,hoop;TextMesh gameScore;int deskGame;int gamePoints,rhythmBeat,rhythmTarget;
  float gameNext,gameGate,ballReleased;bool gameRunning,rhythmHit,ballFlying,ballScored;
  Transform ballHolder;int ballHand;Vector3 ballPrevious,ballVelocity;
  GameObject collectionRoot,monitorRoot,petRoot,petBody,petTail;
  Material petMaterial;
  TextMesh monitorText,petFace,petNameLabel;float companionGate,nextMonitorRefresh;
  float petHappyUntil,petDanceUntil;
  float petTouchAt;bool petContact;
  /// <summary>
  /// Caches each FieldInfo by name alone, including a null result for a missing field, so each name
  /// is looked up on Core only once. A missing field or a null object gives null.
  /// </summary>
  static object Get(object o,string name){ if(o==null)return null;FieldInfo f;if(!Fields.TryGetValue(name,out f)){f=Core.GetField(name,Flags);Fields[name]=f;}return f==null?null:f.GetValue(o); }
  /// <summary>
  /// Returns default(T) when the field is missing, null or of another type, so a missing reference
  /// reads as null and a missing flag reads as false.
  /// </summary>
  static T Read<T>(object o,string name){object x=Get(o,name);return x is T?(T)x:default(T);}
  /// <summary>
  /// Calls Get first only to fill the cache entry for this name. If the field does not exist, the
  /// null-conditional call skips the write.
  /// </summary>
  static void Set(object o,string name,object value){Get(o,name);Fields[name]?.SetValue(o,value);}
  /// <summary>
  /// A null lookup is cached as well, so a missing method throws MissingMethodException on every
  /// call, not only the first.
  /// </summary>
  static object Call(object o,string name,params object[] args){MethodInfo m;if(!Methods.TryGetValue(name,out m)){m=AccessTools.Method(Core,name);Methods[name]=m;}if(m==null)throw new MissingMethodException(Core.Name,name);return m.Invoke(o,args);}
  /// <summary>
  /// Binds all settings before patching, so the patch methods find their config entries already
  /// set. Patch throws when a core method is missing, which ends Awake before the later patches are
  /// applied.
  /// </summary>
  void Awake(){Current=this;
   var c=GetComponent<DeskFix>().Config;
   animationOn=c.Bind("Experience","Disk animation",true,"Fragments and hologram opening animation.");
   lightsOn=c.Bind("Experience","Reactive desk",true,"Pulse desk lighting and react to nearby hands.");
   orbOn=c.Bind("Experience","Assistant orb",true,"Local decorative orb responds to audio and controls.");
   phoneOn=c.Bind("Experience","Phone",true,"Grip the desk phone. Release to return it.");
   wristOn=c.Bind("Experience","Wrist recall",true,"Tap the left-wrist button with the right hand.");
   visualiserOn=c.Bind("Experience","Music visualiser",true,"Show the current music spectrum.");
   feedbackOn=c.Bind("Experience","Touch feedback",true,"Button press animation and controller vibration.");
   greetingOn=c.Bind("Experience","Startup greeting",true,"Play the selected voice at startup.");
   // The remaining settings are bound in the other parts of this partial class.
   InitSettings(c);InitReferenceFeatures(c);InitPolish(c);InitExtras(c);
   harmony=new Harmony("com.tormero.experience.1.1");
   Patch("Button","MenuButtonPrefix",null);
   Patch("UpdateTags",null,"TagsStyled");
   Patch("OpenMenu",null,"MenuOpened");
   Patch("BuildSettingsPanel","SettingsPrefix",null);
   Patch("DrawSettings","DesktopPrefix",null);
   Patch("UpdateTouches","TouchesPrefix","TouchesPostfix");
   Patch("Say","SayPrefix",null);
   Patch("Haptic","HapticPrefix",null);
   // OnGUI gets a transpiler, which the Patch helper cannot add, so it is patched directly.
   harmony.Patch(AccessTools.Method(Core,"OnGUI"),transpiler:new HarmonyMethod(typeof(TormeroUpgrade),"WindowTitle"));
   Patch("Photo","PhotoCountdownPrefix",null);
   Patch("NextTrack","PlaylistNextPrefix",null);
   Patch("UpdateTimer","TimerBefore","TimerAfter");
   Patch("BuildMenu","MenuBuilding","MenuBuilt");
   Patch("Dock",null,"Docked");
  }
  /// <summary>
  /// Fails loudly on a missing target so a core mismatch shows up at startup rather than as silent
  /// no-op hooks.
  /// </summary>
  void Patch(string name,string pre,string post){var m=AccessTools.Method(Core,name);if(m==null)throw new MissingMethodException(Core.Name,name);harmony.Patch(m,pre==null?null:new HarmonyMethod(typeof(TormeroUpgrade),pre),post==null?null:new HarmonyMethod(typeof(TormeroUpgrade),post));}
  /// <summary>
  /// After a failure the layer never runs again. While no core is found, the search repeats at most
  /// every half second.
  /// </summary>
  void LateUpdate(){if(failed||Time.unscaledTime<retryAt)return;try{
   if(core==null){foreach(var obj in Resources.FindObjectsOfTypeAll(Core)){core=obj;break;}if(core==null){retryAt=Time.unscaledTime+.5f;return;}}
   // Waits quietly until the core has both its preferences and a desk.
   prefs=Read<Tormero.Preferences>(core,"cfg");var d=Read<GameObject>(core,"desk");if(d==null||prefs==null)return;
   // A new desk object, or extras not yet built, triggers a full teardown and rebuild. This keeps
   // the extra objects parented to the current desk.
   if(desk!=d||extras==null){CleanupWorld();desk=d;disk=Read<GameObject>(core,"disk");menu=Read<GameObject>(core,"menu");Build();}
   // Disk and menu are read again every frame because the core may replace them between rebuilds.
   disk=Read<GameObject>(core,"disk");menu=Read<GameObject>(core,"menu");TickSettings();TickReferenceFeatures();TickPolish();TickExtras();
   // The phone, wrist, fragments and pointer live under the core's world object, not under extras.
   // Each has to be hidden separately when the desk goes inactive.
   if(!desk.activeInHierarchy){ApplyExtrasVisibility();extras.SetActive(false);if(phone!=null)phone.SetActive(false);if(wrist!=null)wrist.SetActive(false);if(burst!=null)burst.SetActive(false);if(phoneRay!=null)phoneRay.enabled=false;if(phoneCursor!=null)phoneCursor.SetActive(false);return;}
   // While the core's photoBusy flag is set, extras, phone and wrist are hidden so they stay out
   // of the capture.
   var hidden=Read<bool>(core,"photoBusy");extras.SetActive(!hidden);phone.SetActive(phoneOn.Value&&!hidden);wrist.SetActive(wristOn.Value&&!hidden);
   if(hidden){ApplyExtrasVisibility();if(burst!=null)burst.SetActive(false);if(phoneRay!=null)phoneRay.enabled=false;if(phoneCursor!=null)phoneCursor.SetActive(false);return;}
   UpdateTheme();UpdatePhone();UpdateWrist();UpdateVisuals();UpdateBurst();FinishExtrasFrame();
  }catch(Exception e){failed=true;GetComponent<DeskFix>().UpgradeError("TORMERO experience disabled after error; core remains active: "+e);CleanupWorld();}}
  /// <summary>
  /// These wrappers forward to the core's own builders, so the extras use the same node, material
  /// and text construction as the desk. Text always passes white.
  /// </summary>
  Material Mat(Color color)=>(Material)Call(core,"Mat",color,true);
  GameObject Node(string name,Transform parent,Vector3 position)=>(GameObject)Call(core,"Node",name,parent,position);
  GameObject Box(string name,Transform parent,Vector3 position,Vector3 size,Material mat)=>(GameObject)Call(core,"Box",name,parent,position,size,mat);
  TextMesh Text(string text,Transform parent,Vector3 pos,float size)=>(TextMesh)Call(core,"Text",text,parent,pos,size,Color.white);
  /// <summary>
  /// 49 points for 48 segments: the last point, at 2π, lands on the first and closes the loop.
  /// </summary>
  void Ring(Transform parent,float radius,Quaternion rotation,float width){Vector3[] p=new Vector3[49];for(int n=0;n<p.Length;n++){float a=n/48f*Mathf.PI*2;p[n]=rotation*new Vector3(Mathf.Cos(a)*radius,Mathf.Sin(a)*radius,0);}Call(core,"Line",parent,p,neon,width,true);}
  /// <summary>
  /// labelTheme of -1 matches no theme, which forces the label colours to be refreshed. The theme
  /// index is clamped into 0..2 before indexing Palette.
  /// </summary>
  void Build(){deskLabels=desk.GetComponentsInChildren<TextMesh>(true);labelTheme=-1;Set(core,"colours",uiColours);neon=Mat(Palette[Mathf.Clamp(prefs.theme,0,2)]);dim=Mat(new Color(.09f,.12f,.19f));panelMat=Read<Material>(core,"dark");extras=Node("TORMERO experience",desk.transform,Vector3.zero);
   Box("Underlight front",extras.transform,new Vector3(0,.729f,-.256f),new Vector3(.91f,.005f,.006f),neon);
   foreach(float side in new float[]{-.54f,.54f})Box("Edge strip",extras.transform,new Vector3(side,.792f,0),new Vector3(.004f,.005f,.45f),neon);
   // Bar i sits at (i-9.5)*0.033, so with twenty bands the row is centred on the node: band 0 at
   // -0.3135 and band 19 at +0.3135.
   visualiser=Node("Music spectrum",extras.transform,new Vector3(0,.825f,.22f));for(int i=0;i<bars.Length;i++)bars[i]=Box("Band "+i,visualiser.transform,new Vector3((i-9.5f)*.033f,.0075f,0),new Vector3(.019f,.015f,.008f),neon).transform;
   orb=Node("Assistant",extras.transform,new Vector3(.02f,1.15f,.075f));var orbCore=Node("Orb core",orb.transform,Vector3.zero);var mesh=new Mesh();mesh.name="TORMERO octahedron";
   // Octahedron with apexes 0.05 up and down and a 0.04 waist. Vertex 0 is the top and vertex 1
   // the bottom.
   mesh.vertices=new[]{Vector3.up*.05f,Vector3.down*.05f,Vector3.left*.04f,Vector3.right*.04f,Vector3.forward*.04f,Vector3.back*.04f};
   // Eight triangles, four fanning from each apex around the waist vertices. The mesh is added to
   // ownedMeshes, and the two rings are tilted differently so they cross.
   mesh.triangles=new[]{0,4,3,0,3,5,0,5,2,0,2,4,1,3,4,1,5,3,1,2,5,1,4,2};mesh.RecalculateNormals();mesh.RecalculateBounds();ownedMeshes.Add(mesh);orbCore.AddComponent<MeshFilter>().sharedMesh=mesh;orbCore.AddComponent<MeshRenderer>().sharedMaterial=neon;Ring(orb.transform,.075f,Quaternion.Euler(65,0,0),.0025f);Ring(orb.transform,.09f,Quaternion.Euler(0,65,20),.002f);
   phoneDock=Node("Phone charging dock",extras.transform,new Vector3(.30f,.84f,-.02f));Box("Dock foot",phoneDock.transform,Vector3.zero,new Vector3(.22f,.034f,.16f),Read<Material>(core,"metal"));Box("Dock charge strip",phoneDock.transform,new Vector3(0,.02f,-.07f),new Vector3(.16f,.005f,.005f),neon);Box("Dock backrest",phoneDock.transform,new Vector3(0,.065f,.035f),new Vector3(.16f,.13f,.015f),panelMat);
   // The phone is parented to the world and not to the desk, so it can be carried.
   // DockPhoneImmediate then places it on the dock.
   phone=Node("TORMERO phone",Read<GameObject>(core,"world").transform,Vector3.zero);
   Rounded("Titanium phone frame",phone.transform,Vector3.zero,.250f,.426f,.019f,.028f,Read<Material>(core,"metal"));
   Rounded("Graphite back",phone.transform,new Vector3(0,0,.010f),.242f,.418f,.004f,.026f,panelMat);
   Rounded("Inset glass",phone.transform,new Vector3(0,0,-.011f),.236f,.410f,.005f,.024f,panelMat);
   Rounded("Camera pill",phone.transform,new Vector3(0,.19f,-.015f),.050f,.009f,.002f,.004f,dim);
   Box("Power key",phone.transform,new Vector3(.126f,.06f,0),new Vector3(.003f,.045f,.007f),neon);
   EnsureMenuGlass();AngularPlate("Angular phone rim",phone.transform,new Vector3(0,0,-.037f),.251f,.427f,.055f);Rounded("Home indicator",phone.transform,new Vector3(0,-.191f,-.016f),.055f,.003f,.001f,.001f,neon);
   // Two-point world-space line for the phone pointer, hidden until used, with a small rounded
   // cursor that is also hidden.
   var rayObject=Node("Phone pointer",Read<GameObject>(core,"world").transform,Vector3.zero);phoneRay=rayObject.AddComponent<LineRenderer>();phoneRay.useWorldSpace=true;phoneRay.positionCount=2;phoneRay.startWidth=.0015f;phoneRay.endWidth=.0008f;phoneRay.sharedMaterial=neon;phoneRay.enabled=false;phoneCursor=Rounded("Phone cursor",Read<GameObject>(core,"world").transform,Vector3.zero,.007f,.007f,.002f,.0035f,neon);phoneCursor.SetActive(false);
   BuildPhonePage();DockPhoneImmediate();
   wrist=Node("Wrist recall",Read<GameObject>(core,"world").transform,Vector3.zero);
   // The wrist pad's action toggles the quick wrist panel.
   wristPad=MakePad(wrist.transform,"QUICK",Vector3.zero,new Vector2(.092f,.039f),ToggleQuickWrist,.010f);
   burst=Node("Disk launch fragments",Read<GameObject>(core,"world").transform,Vector3.zero);for(int i=0;i<shards.Length;i++)shards[i]=Box("Fragment "+i,burst.transform,Vector3.zero,new Vector3(.026f,.009f,.006f),neon).transform;burst.SetActive(false);
   // spatialBlend 0 plays the startup tone as 2D audio, independent of head position.
   startupSound=base.gameObject.AddComponent<AudioSource>();startupSound.playOnAwake=false;startupSound.spatialBlend=0;
   // One second of mono audio at 22050 Hz. The main partial has phase 2π(80t-18t²), a glide from
   // 80 Hz down to 44 Hz, plus a quiet 240 Hz tone. A sine-shaped rise over the first 25 ms is
   // multiplied by exp(-5t). For example, at t=0.0125 the rise is 1, and at t=0.5 the level is
   // about 0.082.
   float[] samples=new float[22050];for(int n=0;n<samples.Length;n++){double t=n/22050.0;double attack=Math.Sin(Math.PI*Math.Min(1,t/.025));double decay=Math.Exp(-t*5);double envelope=t<.025?attack*decay:decay;samples[n]=(float)((Math.Sin(Math.PI*2*(80*t-18*t*t))*.32+Math.Sin(Math.PI*2*240*t)*.08)*envelope);}startupClip=AudioClip.Create("TORMERO launch tone",samples.Length,1,22050,false);startupClip.SetData(samples,0);UpdateTheme();}
  /// <summary>
  /// Meshes are cached by width, height, depth and radius and shared between objects, so only the
  /// material differs per object. Index 0 is the front centre and index 1 the back centre. Then 4
  /// corners × 9 steps add a front and back vertex each, 74 vertices in all. Corners run +x+y,
  /// -x+y, -x-y, +x-y through angles 0–360°. The straight edges come from joining each corner's
  /// last point to the next corner's first.
  /// </summary>
  GameObject Rounded(string name,Transform parent,Vector3 position,float width,float height,float depth,float radius,Material material){var go=Node(name,parent,position);var key=new Vector4(width,height,depth,radius);Mesh mesh;if(roundedMeshes.TryGetValue(key,out mesh)){go.AddComponent<MeshFilter>().sharedMesh=mesh;go.AddComponent<MeshRenderer>().sharedMaterial=material;return go;}var top=new List<Vector3>();var tris=new List<int>();top.Add(new Vector3(0,0,-depth*.5f));top.Add(new Vector3(0,0,depth*.5f));for(int corner=0;corner<4;corner++)for(int step=0;step<=8;step++){float a=(corner*90+step*90f/8f)*Mathf.Deg2Rad;float xSign=corner==0||corner==3?1:-1;float ySign=corner<2?1:-1;float rx=xSign*(width*.5f-radius);float ry=ySign*(height*.5f-radius);float x=rx+Mathf.Cos(a)*radius,y=ry+Mathf.Sin(a)*radius;top.Add(new Vector3(x,y,-depth*.5f));top.Add(new Vector3(x,y,depth*.5f));}
   // The 36 outline points wrap with %36. Each one adds a front cap triangle, a back cap triangle
   // and two side triangles.
   for(int i=0;i<36;i++){int a=2+i*2,b=a+1,c=2+(i+1)%36*2,d=c+1;tris.AddRange(new[]{0,c,a,1,b,d,a,c,d,a,d,b});}
   mesh=new Mesh();mesh.name=name;mesh.SetVertices(top);mesh.SetTriangles(tris,0);mesh.RecalculateNormals();mesh.RecalculateBounds();ownedMeshes.Add(mesh);roundedMeshes[key]=mesh;go.AddComponent<MeshFilter>().sharedMesh=mesh;go.AddComponent<MeshRenderer>().sharedMaterial=material;return go;}
  Pad MakePad(Transform parent,string label,Vector3 pos,Vector2 size,Action action,float font=.018f){
   // The corner radius is capped at 0.012 and at 22% of the height. The 0.039-high wrist pad gets
   // about 0.0086. The label sits 0.004 in front of the surface.
   var root=Node("Touch "+label,parent,pos);var face=Rounded("Button surface",root.transform,Vector3.zero,size.x,size.y,.004f,Mathf.Min(.012f,size.y*.22f),dim);var text=Text(label,root.transform,new Vector3(0,0,-.004f),font);
   // The resting local positions of the face and the text are stored alongside the action.
   return new Pad{root=root.transform,face=face.transform,renderer=face.GetComponent<MeshRenderer>(),origin=face.transform.localPosition,size=size,action=action,text=text,textOrigin=text.transform.localPosition};}
 }
}
