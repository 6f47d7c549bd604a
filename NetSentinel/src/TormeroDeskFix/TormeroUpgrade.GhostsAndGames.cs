/*
 * Records the player's head and hand positions during a timed route run, saves the fastest run per
 * route to disk, and replays it as a translucent ghost. It also builds and runs the desk
 * mini-games (reaction, rhythm, basketball) and the desk companions (disk rack, monitor and
 * hologram pet). TimerBefore and TimerAfter compare timerRunning before and after a call to start
 * or finish recording; TickGhost samples while recording and moves the ghost from the loaded best
 * run. The menu cards set deskGame, which TickDeskGames, HitGamePad and UpdateBallGrip all branch
 * on. Each Build method creates objects that its Tick and Cleanup methods later use or destroy.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Tormero;
using UnityEngine;

namespace TormeroDeskFix
{
    public sealed partial class TormeroUpgrade : MonoBehaviour
    {
        void BuildGhostObjects()
        {
            // The head, both hands and body share one translucent material, and the root starts
            // hidden so TickGhost decides when it shows.
            ghostMaterial=Glass(new Color(.58f,.32f,1,.3f));
            ghostRoot=Node("Best run ghost",Read<GameObject>(core,"world").transform,Vector3.zero);
            ghostHead=LocalSphere("Recorded head",ghostRoot.transform,Vector3.zero,.18f,ghostMaterial).transform;
            ghostLeft=LocalSphere("Recorded left hand",ghostRoot.transform,Vector3.zero,.09f,ghostMaterial).transform;
            ghostRight=LocalSphere("Recorded right hand",ghostRoot.transform,Vector3.zero,.09f,ghostMaterial).transform;
            ghostBody=Box("Ghost body",ghostRoot.transform,Vector3.zero,new Vector3(.22f,.29f,.15f),ghostMaterial).transform;
            ghostRoot.SetActive(false);
        }

        string GhostFile(string route)
        {
            using(var h=System.Security.Cryptography.SHA256.Create())
            {
                // The route key is hashed with SHA-256 and the first 24 hex characters (96 bits)
                // become the file name, so any route text gives a fixed-length, path-safe name; a
                // null route hashes like an empty one.
                string name=BitConverter.ToString(h.ComputeHash(System.Text.Encoding.UTF8.GetBytes(route??""))).Replace("-","").Substring(0,24);
                return TormeroPath("Ghosts",name+".json");
            }
        }

        /// <summary>
        /// Follows Harmony's prefix convention: __state carries the timerRunning value from before
        /// the patched call to the matching postfix.
        /// </summary>
        static void TimerBefore(ref bool __state)
        {
            var upgrade=Current;
            __state=upgrade!=null && Read<bool>(upgrade.core,"timerRunning");
        }

        static void TimerAfter(bool __state)
        {
            var upgrade=Current;
            if(upgrade==null || upgrade.failed || upgrade.adventureRoot==null) return;
            bool running=Read<bool>(upgrade.core,"timerRunning");
            // Only a transition counts: false to true starts a recording and true to false
            // finishes it, so repeated calls while the timer stays in one state do nothing.
            if(!__state && running) upgrade.StartGhostRun();
            else if(__state && !running) upgrade.FinishGhostRun();
        }

        void StartGhostRun()
        {
            recordingRoute=Read<string>(core,"routeKey")??"";
            // The cursor and best ghost are reset before loading, so a rejected or missing file
            // leaves no ghost from a previous route.
            recordedFrames.Clear(); recordingGhost=true; ghostOverflow=false; nextGhostSample=0; ghostCursor=0; bestGhost=null;
            try
            {
                string file=GhostFile(recordingRoute);
                // Files of 5 MiB (5 × 1024 × 1024 bytes) or more are ignored without being read.
                if(System.IO.File.Exists(file)&&new System.IO.FileInfo(file).Length<5242880)
                {
                    var loaded=JsonUtility.FromJson<GhostRun>(System.IO.File.ReadAllText(file));
                    // The frame count must be 2 or more because playback always reads a frame and
                    // the one after it.
                    if(loaded!=null&&loaded.version==1&&loaded.route==recordingRoute&&loaded.frames!=null&&loaded.frames.Length>=2&&loaded.frames.Length<=9001)
                    {
                        bool valid=System.Linq.Enumerable.All(loaded.frames,f=>ValidPoint(f.head)&&ValidPoint(f.left)&&ValidPoint(f.right));
                        // Zip pairs each frame with its successor; any pair whose time does not
                        // strictly increase marks the whole file invalid, which keeps playback
                        // interpolation well defined.
                        foreach(var pair in System.Linq.Enumerable.Zip(loaded.frames,System.Linq.Enumerable.Skip(loaded.frames,1),(a,b)=>b.time>a.time))valid&=pair;
                        if(valid)bestGhost=loaded;
                    }
                }
            }
            catch(Exception e){GetComponent<DeskFix>().UpgradeError("Ghost load: "+e.Message);}
            // Stores the pose at time zero so the recording begins at the timer's start.
            SampleGhost(0);
        }

        static bool ValidPoint(Vector3 p)
        {
            // Rejects NaN and infinite coordinates and anything 100000 units or more from the
            // origin, since sqrMagnitude below 1e10 means magnitude below 1e5.
            return !float.IsNaN(p.x)&&!float.IsNaN(p.y)&&!float.IsNaN(p.z)&&!float.IsInfinity(p.x)&&!float.IsInfinity(p.y)&&!float.IsInfinity(p.z)&&p.sqrMagnitude<1e10f;
        }

        void SampleGhost(float time)
        {
            Transform head=Read<Transform>(core,"head"), left=Read<Transform>(core,"left"), right=Read<Transform>(core,"right");
            if(head==null||left==null||right==null) return;
            // Recording stops at 9000 frames and flags overflow; at one sample per 0.05 s that is
            // about 450 seconds of run, and an overflowed run is never saved.
            if(recordedFrames.Count>=9000){ghostOverflow=true;return;}
            // Samples at or before the last stored time are dropped, so saved frames keep the
            // strictly increasing times the loader demands.
            if(recordedFrames.Count>0&&time<=recordedFrames[recordedFrames.Count-1].time)return;
            recordedFrames.Add(new GhostFrame{time=time,head=head.position,left=left.position,right=right.position,rotation=head.rotation});
        }

        void TickGhost()
        {
            bool running=Read<bool>(core,"timerRunning");
            if(recordingGhost&&!running)recordingGhost=false;
            if(recordingGhost&&running)
            {
                // Times are measured in unscaled seconds since timerAt, so time-scale changes do
                // not stretch the recording.
                float t=Time.unscaledTime-Read<float>(core,"timerAt");
                // The next sample is scheduled from the actual sample time, e.g. a tick at t =
                // 0.07 sets the next sample at 0.12, so intervals are at least 0.05 s rather than
                // on a fixed grid.
                if(t>=nextGhostSample){nextGhostSample=t+.05f;SampleGhost(t);}
            }
            // The ghost shows only while a timer runs, a best run exists and no focus,
            // clean-capture or photo mode is active.
            bool show=ghostOn.Value&&running&&bestGhost!=null&&!focusMode&&!cleanCapture&&!Read<bool>(core,"photoBusy");
            ghostRoot.SetActive(show);
            if(!show)return;
            float now=Time.unscaledTime-Read<float>(core,"timerAt");
            var f=bestGhost.frames;
            while(ghostCursor<f.Length-2&&f[ghostCursor+1].time<now)ghostCursor++;
            // InverseLerp clamps to 0..1, so before the first or after the last frame the ghost
            // holds the end pose; e.g. a.time 1.00, b.time 1.05 and now 1.02 give n = 0.4.
            var a=f[ghostCursor];var b=f[ghostCursor+1];float n=Mathf.InverseLerp(a.time,b.time,now);
            ghostHead.position=Vector3.Lerp(a.head,b.head,n);ghostHead.rotation=Quaternion.Slerp(a.rotation,b.rotation,n);
            ghostLeft.position=Vector3.Lerp(a.left,b.left,n);ghostRight.position=Vector3.Lerp(a.right,b.right,n);
            // The body hangs 0.24 below the head and takes only the head's yaw, so it stays
            // upright when the head tilts.
            ghostBody.position=ghostHead.position-Vector3.up*.24f;ghostBody.rotation=Quaternion.Euler(0,ghostHead.eulerAngles.y,0);
        }

        void FinishGhostRun()
        {
            // Without an active recording there is nothing to finish, which also stops a second
            // stop transition from counting twice.
            if(!recordingGhost)return;
            recordingGhost=false;
            string status=Read<string>(core,"status")??"";
            // Only these two status prefixes count as a completed personal run; any other stop
            // discards the recording.
            bool personalResult=status.StartsWith("Finished:")||status.StartsWith("New best:");
            if(!personalResult)return;

            sessionRuns++;
            float seconds=Time.unscaledTime-Read<float>(core,"timerAt");
            // Adds a final frame at the finish time so the ghost reaches the end of the route.
            SampleGhost(seconds);
            if(status.StartsWith("New best:")){recordMoodUntil=Time.unscaledTime+5;RefreshTrophies();}
            if(ghostOverflow||recordedFrames.Count<2)return;
            // A run is saved only if no valid best exists or it is strictly faster than the loaded
            // best.
            if(bestGhost!=null&&seconds>=bestGhost.seconds)return;
            try
            {
                var saved=new GhostRun{route=recordingRoute,seconds=seconds,frames=recordedFrames.ToArray()};
                string file=GhostFile(recordingRoute);
                // Writes to a .tmp file first so a failed write leaves the old best intact; the
                // old file is deleted before the move because File.Move throws when the
                // destination exists.
                System.IO.File.WriteAllText(file+".tmp",JsonUtility.ToJson(saved));
                if(System.IO.File.Exists(file))System.IO.File.Delete(file);
                System.IO.File.Move(file+".tmp",file);
            }
            catch(Exception e){GetComponent<DeskFix>().UpgradeError("Ghost save: "+e.Message);}
        }

        void CleanupGhost()
        {
            recordingGhost=false;bestGhost=null;recordedFrames.Clear();
            // Destroying the root also removes the head, hands and body parented under it.
            if(ghostRoot!=null)Destroy(ghostRoot);ghostRoot=null;
        }
        void BuildDeskGames()
        {
            gameRoot=Node("TORMERO desk games",Read<GameObject>(core,"world").transform,Vector3.zero);
            gameRoot.transform.SetPositionAndRotation(
                desk.transform.TransformPoint(new Vector3(0,.84f,-.15f)),desk.transform.rotation);
            gameScore=Text("SELECT A GAME",gameRoot.transform,new Vector3(0,.34f,0),.031f);
            // pad copies i so each lambda captures its own index; the four pads sit at x = -0.195,
            // -0.065, 0.065 and 0.195.
            for(int i=0;i<4;i++){int pad=i;
                gamePads.Add(MakePad(gameRoot.transform,(i+1).ToString(),new Vector3((i-1.5f)*.13f,.13f,0),
                    new Vector2(.115f,.09f),()=>HitGamePad(pad),.028f));
            }
            // The start pad becomes index 4 in gamePads, which TickDeskGames relies on to keep it
            // visible during basketball.
            gamePads.Add(MakePad(gameRoot.transform,"START / RETRY",new Vector3(0,-.005f,0),new Vector2(.27f,.055f),StartDeskGame,.019f));
            ball=LocalSphere("Local basketball",gameRoot.transform,new Vector3(0,.12f,-.12f),.08f,Mat(new Color(1,.35f,.05f)));
            hoop=Node("Basketball hoop",gameRoot.transform,new Vector3(0,.62f,.52f));
            Box("Backboard",hoop.transform,new Vector3(0,.075f,.13f),new Vector3(.36f,.25f,.01f),dim);
            var ring=new Vector3[49];
            // 49 points over 48 steps put the last point back on the first (angle 2π), closing the
            // 0.14-radius ring.
            for(int i=0;i<49;i++){float a=i*Mathf.PI*2/48;ring[i]=new Vector3(Mathf.Cos(a)*.14f,0,Mathf.Sin(a)*.14f);}
            Call(core,"Line",hoop.transform,ring,neon,.012f,false);
            gameRoot.SetActive(false);
        }
        void ChooseDeskGame(int which)
        {
            // Game numbers are 1 reaction, 2 rhythm and 3 basketball; 0 hides the panel.
            deskGame=which;gameRunning=false;gamePoints=0;ballHolder=null;ballFlying=false;
            if(which==3)ResetBall();
            gameScore.text=which==2?"RHYTHM PADS — PRESS START":(which==1?"REACTION TEST — PRESS START":"BASKETBALL");
            Call(core,"Dock",false);Set(core,"status",which==2?"Rhythm game ready on desk":(which==1?"Reaction game ready on desk":"Basketball ready on desk"));
        }
        void StartDeskGame()
        {
            gamePoints=0;gameRunning=true;rhythmBeat=0;rhythmHit=false;
            // Reaction waits a random 1.5 to 3.5 s before going live; the other games put their
            // first beat or event 1 s ahead.
            gameNext=Time.unscaledTime+(deskGame==1?UnityEngine.Random.Range(1.5f,3.5f):1);
            // The integer overload of Random.Range excludes the upper bound, so the target is a
            // pad index 0 to 3.
            rhythmTarget=UnityEngine.Random.Range(0,4);if(deskGame==3)ResetBall();
        }
        void HitGamePad(int pad)
        {
            if(!gameRunning)return;
            float now=Time.unscaledTime;
            if(deskGame==1)
            {
                // Any tap ends a reaction round: before gameNext it is too early, otherwise the
                // delay is shown, e.g. gameNext 10.000 and now 10.245 give "245 ms".
                gameScore.text=now<gameNext?"TOO EARLY — RETRY":((now-gameNext)*1000).ToString("0")+" ms";
                gameRunning=false;return;
            }
            // A rhythm hit needs the lit pad, a tap within 0.23 s either side of the beat and no
            // earlier hit on that beat, so each beat scores at most once.
            if(deskGame==2&&!rhythmHit&&Mathf.Abs(now-gameNext)<=.23f&&pad==rhythmTarget)
            {rhythmHit=true;gamePoints++;React();}
        }
        void TickDeskGames()
        {
            bool show=deskGame!=0&&!focusMode&&!cleanCapture&&!Read<bool>(core,"photoBusy");
            gameRoot.SetActive(show);if(!show)return;
            gameRoot.transform.SetPositionAndRotation(
                desk.transform.TransformPoint(new Vector3(0,.84f,-.15f)),desk.transform.rotation);
            bool basketball=deskGame==3;
            ball.SetActive(basketball);hoop.SetActive(basketball);
            // During basketball only index 4, the start/retry pad, stays visible.
            for(int i=0;i<gamePads.Count;i++)gamePads[i].root.gameObject.SetActive(!basketball||i==4);
            // Pads take no input while a hand holds the phone or menu, or within the gate time
            // after a press.
            if(phoneHolder==null&&menuGrip==null&&Time.unscaledTime>=gameGate)
            foreach(var p in gamePads)
                if(p.root.gameObject.activeSelf&&TickPad(p,-1))
                {
                    gameGate=Time.unscaledTime+.16f;
                    // After one press, all latches are cleared and a 0.16 s gate starts, and the
                    // loop breaks so only one pad triggers per frame.
                    foreach(var q in gamePads)q.latch.Reset();
                    break;
                }
            if(deskGame==1&&gameRunning)
            {
                bool live=Time.unscaledTime>=gameNext;gameScore.text=live?"TAP NOW!":"WAIT...";
                gameScore.color=live?Color.green:Color.white;
            }
            if(deskGame==2&&gameRunning)
            {
                // A beat advances only once its hit window (gameNext + 0.23 s) has closed; beats
                // are 0.7 s apart, so 16 beats end about 1 + 15 × 0.7 = 11.5 s after start.
                if(Time.unscaledTime>gameNext+.23f)
                {
                    rhythmBeat++;
                    if(rhythmBeat>=16){gameRunning=false;gameScore.text="FINISHED: "+gamePoints+" / 16";}
                    else{rhythmTarget=UnityEngine.Random.Range(0,4);rhythmHit=false;gameNext+=.7f;}
                }
                if(gameRunning)
                {
                    gameScore.text="BEAT "+(rhythmBeat+1)+" / 16    SCORE "+gamePoints;
                    // The lit pad turns green only inside the current beat's hit window.
                    for(int i=0;i<4;i++)
                        gamePads[i].text.color=i==rhythmTarget&&Mathf.Abs(Time.unscaledTime-gameNext)<.23f?
                            Color.green:Color.white;
                }
            }
            if(basketball)
            {
                gameScore.text="BASKETS  "+gamePoints+"\nGrip ball, throw through hoop";
                if(ballHolder!=null)
                {
                    // dt is clamped to 0.001..0.05 so a tiny or long frame cannot produce a huge
                    // or near-zero velocity estimate.
                    float dt=Mathf.Clamp(Time.unscaledDeltaTime,.001f,.05f);
                    var current=ballHolder.position;
                    // Hand velocity is capped at 7 units per second and smoothed, moving 40%
                    // toward the new estimate each frame, so the throw speed reflects the last few
                    // frames rather than one jittery frame.
                    ballVelocity=Vector3.Lerp(ballVelocity,
                        Vector3.ClampMagnitude((current-ballPrevious)/dt,7),.4f);
                    ballPrevious=current;
                    ball.transform.position=current;
                    // While held, the ball follows the hand and skips the flight physics below.
                    return;
                }
                if(ballFlying)
                {
                    // A 0.04 s step cap keeps one long frame from moving the ball through the hoop
                    // or floor in a single jump.
                    float dt=Mathf.Min(Time.unscaledDeltaTime,.04f);
                    // Positions before and after the step are taken in hoop space so the crossing
                    // test works whatever the desk's orientation.
                    Vector3 before=hoop.transform.InverseTransformPoint(ball.transform.position);
                    ballVelocity+=Vector3.down*3.2f*dt;
                    ball.transform.position+=ballVelocity*dt;
                    Vector3 after=hoop.transform.InverseTransformPoint(ball.transform.position);
                    // ballScored limits each throw to one point even if the ball passes the ring
                    // again.
                    if(!ballScored&&InteractionRules.CrossedHoop(
                        before.x,before.y,before.z,after.x,after.y,after.z,.105f))
                    {
                        gamePoints++;ballScored=true;React();
                    }
                    Vector3 local=ball.transform.localPosition;
                    // The floor is local height 0.04 under gameRoot; a bounce halves horizontal
                    // speed and keeps 35% of the vertical speed, pointing upward.
                    if(local.y<.04f)
                    {
                        local.y=.04f;ball.transform.localPosition=local;
                        ballVelocity=new Vector3(ballVelocity.x*.5f,Mathf.Abs(ballVelocity.y)*.35f,ballVelocity.z*.5f);
                    }
                    // The ball resets 5 s after release or once it is more than 5 units from the
                    // panel origin (squared distance 25).
                    if(Time.unscaledTime-ballReleased>5||local.sqrMagnitude>25)ResetBall();
                }
            }
        }
        void ResetBall()
        {
            if(ball==null)return;
            ballHolder=null;ballFlying=false;ballScored=false;
            // Back to the start position set in BuildDeskGames, at rest and not held.
            ballVelocity=Vector3.zero;ball.transform.localPosition=new Vector3(0,.12f,-.12f);
        }
        void UpdateBallGrip(ref bool leftGrip,ref bool rightGrip)
        {
            // The grip flags are ref parameters: a grip used by the ball is cleared here so later
            // code does not also act on it.
            if(deskGame!=3||gameRoot==null||!gameRoot.activeInHierarchy||focusMode||cleanCapture)return;
            bool[] grips={leftGrip,rightGrip};
            if(ballHolder!=null)
            {
                // Letting go of the gripping hand starts flight with the velocity smoothed while
                // holding, and re-enables scoring for the new throw.
                if(!grips[ballHand])
                {
                    ballHolder=null;ballFlying=true;ballReleased=Time.unscaledTime;ballScored=false;
                }
                else if(ballHand==0)leftGrip=false;else rightGrip=false;
                return;
            }
            for(int hand=0;hand<2;hand++)
            {
                var target=Read<Transform>(core,hand==0?"left":"right");
                // A hand grabs the ball only if it grips within 0.13 of the ball and is not the
                // hand holding the phone; the left hand is checked first and wins ties.
                if(target!=null&&grips[hand]&&phoneHand!=hand&&
                    Vector3.Distance(target.position,ball.transform.position)<.13f)
                {
                    ballHand=hand;ballHolder=target;ballPrevious=target.position;
                    ballVelocity=Vector3.zero;ballFlying=false;
                    if(hand==0)leftGrip=false;else rightGrip=false;
                    break;
                }
            }
        }
        void BuildGamesMenu()
        {
            MenuCard("REACTION TEST","START AT DESK",-.17f,.20f,()=>ChooseDeskGame(1),.078f);
            MenuCard("RHYTHM PADS","16 BEATS",.17f,.20f,()=>ChooseDeskGame(2),.078f);
            MenuCard("BASKETBALL","GRIP & THROW",-.17f,.05f,()=>ChooseDeskGame(3),.078f);
            // Hiding sets deskGame to 0, which TickDeskGames and UpdateBallGrip both treat as no
            // game, and drops any held ball.
            MenuCard("DESK GAMES","HIDE",.17f,.05f,()=>{deskGame=0;ballHolder=null;},.078f);
            Text("Reaction: wait for green, then tap.\nRhythm: tap the green numbered pad."+
                "\nBasketball: grip, throw, score.",
                Read<GameObject>(core,"content").transform,new Vector3(0,-.14f,0),.022f);
        }
        void CleanupDeskGames()
        {
            // Destroying gameRoot removes the pads, ball and hoop under it, so the pad list is
            // cleared to drop the references.
            if(gameRoot!=null)Destroy(gameRoot);gameRoot=null;gamePads.Clear();
            ballHolder=null;deskGame=0;gameRunning=false;
        }
        void InitCompanions(ConfigFile cfg)
        {
            collectionOn=cfg.Bind("Desk companions","Disk collection",true,"Show three disk skins on the desk's side rack.");
            monitorOn=cfg.Bind("Desk companions","Monitor",true,"Desktop monitor with session, music and timer pages.");
            petOn=cfg.Bind("Desk companions","Hologram pet",true,"Local cosmetic holographic cat companion.");
            petFollow=cfg.Bind("Desk companions","Pet follows",false,"Follow nearby in view; solid walls block movement.");
            petColour=cfg.Bind("Desk companions","Pet colour",0,"0 theme, 1 cyan, 2 pink, 3 gold.");
            monitorPage=cfg.Bind("Desk companions","Monitor page",0,"0 session, 1 music, 2 timer.");
            petName=cfg.Bind("Desk companions","Pet name","PIXEL","Local pet name, up to 16 characters.");
            // Out-of-range config values are clamped and written back, e.g. a stored colour of 7
            // becomes 3 and a page of -1 becomes 0.
            petColour.Value=Mathf.Clamp(petColour.Value,0,3);monitorPage.Value=Mathf.Clamp(monitorPage.Value,0,2);
            // The editable name draft is limited to 16 characters, matching the config
            // description.
            petDraft=Short(petName.Value,16);
        }
        void BuildCompanions()
        {
            collectionRoot=Node("Disk collection rack",adventureRoot.transform,new Vector3(-.78f,.82f,.04f));
            Box("Rack shelf",collectionRoot.transform,Vector3.zero,new Vector3(.40f,.025f,.23f),dim);
            Box("Rack support",collectionRoot.transform,new Vector3(.21f,-.045f,0),new Vector3(.08f,.11f,.13f),dim);
            Box("Rack back",collectionRoot.transform,new Vector3(0,.10f,.08f),new Vector3(.40f,.20f,.014f),dim);
            Text("DISK COLLECTION",collectionRoot.transform,new Vector3(0,.23f,.06f),.020f);
            for(int i=0;i<3;i++)
            {
                // skin copies i for the pad lambda; the three previews sit at x = -0.127, 0 and
                // 0.127, and each pad sits below its preview.
                int skin=i;float x=(i-1)*.127f;
                var item=Node(CollectionNames[i]+" preview",collectionRoot.transform,new Vector3(x,.125f,0));
                collectionDisks.Add(item);
                // Preview shells use the dark, metal and purple materials for skins 0, 1 and 2.
                Material primary=i==0?Read<Material>(core,"dark"):(i==1?Read<Material>(core,"metal"):Read<Material>(core,"purple"));
                Box("Shell",item.transform,Vector3.zero,new Vector3(.096f,.102f,.011f),primary);
                Box("Shutter",item.transform,new Vector3(.0084f,.0294f,-.0066f),new Vector3(.0492f,.036f,.003f),Read<Material>(core,"metal"));
                Box("Slot",item.transform,new Vector3(.021f,.0306f,-.009f),new Vector3(.0102f,.0258f,.0024f),Read<Material>(core,"dark"));
                Box("Label",item.transform,new Vector3(0,-.0258f,-.0066f),new Vector3(.072f,.0252f,.0024f),Read<Material>(core,"accent"));
                var pad=MakePad(collectionRoot.transform,CollectionNames[i],new Vector3(x,.027f,-.075f),new Vector2(.12f,.041f),()=>EquipCollectionSkin(skin),.011f);
                companionPads.Add(pad);collectionLabels.Add(pad.text);
            }
            companionPads.Add(MakePad(collectionRoot.transform,"RANDOM SKIN",new Vector3(0,-.031f,-.09f),new Vector2(.23f,.043f),RandomCollectionSkin,.014f));

            monitorRoot=Node("Desktop monitor",adventureRoot.transform,new Vector3(-.04f,1.235f,.205f));
            Box("Monitor foot",monitorRoot.transform,new Vector3(0,-.42f,0),new Vector3(.24f,.018f,.13f),dim);
            Box("Monitor stand",monitorRoot.transform,new Vector3(0,-.27f,.035f),new Vector3(.04f,.29f,.04f),dim);
            Rounded("Monitor bezel",monitorRoot.transform,Vector3.zero,.43f,.32f,.024f,.019f,dim);
            Box("Monitor screen",monitorRoot.transform,new Vector3(0,.009f,-.016f),new Vector3(.398f,.255f,.004f),Read<Material>(core,"dark"));
            monitorText=Text("",monitorRoot.transform,new Vector3(0,.026f,-.021f),.021f);
            string[] buttons={"PAGE","PLAY / PAUSE","NEXT"};
            // Buttons and actions pair by index: PAGE cycles the monitor page, the other two drive
            // the music calls on core.
            Action[] actions={CycleMonitor,()=>Call(core,"ToggleMusic"),()=>Call(core,"NextTrack",1)};
            for(int i=0;i<3;i++)companionPads.Add(MakePad(monitorRoot.transform,buttons[i],new Vector3((i-1)*.137f,-.133f,-.02f),new Vector2(.13f,.037f),actions[i],.010f));

            Box("Pet dock shelf",adventureRoot.transform,new Vector3(.68f,.815f,.03f),new Vector3(.26f,.024f,.24f),dim);
            Box("Pet dock bridge",adventureRoot.transform,new Vector3(.56f,.79f,.03f),new Vector3(.10f,.07f,.12f),dim);
            petRoot=Node("Hologram pet",adventureRoot.transform,new Vector3(.68f,1.02f,.03f));
            petMaterial=Glass(new Color(.60f,.35f,1,.72f));
            petBody=Node("Cat",petRoot.transform,Vector3.zero);
            LocalSphere("Body",petBody.transform,new Vector3(0,.025f,0),.11f,petMaterial);
            LocalSphere("Head",petBody.transform,new Vector3(0,.110f,-.016f),.13f,petMaterial);
            // side takes -1 then 1, mirroring ears and paws across the cat, with ears tilted ±25
            // degrees.
            for(int side=-1;side<=1;side+=2)
            {
                var ear=Box("Ear",petBody.transform,new Vector3(side*.044f,.168f,-.005f),new Vector3(.043f,.053f,.025f),petMaterial);
                ear.transform.localRotation=Quaternion.Euler(0,0,side*25);
                LocalSphere("Paw",petBody.transform,new Vector3(side*.034f,-.018f,-.024f),.041f,petMaterial);
            }
            petTail=Box("Tail",petBody.transform,new Vector3(.061f,.022f,.040f),new Vector3(.095f,.025f,.025f),petMaterial);
            petFace=Text("•  •\n  w",petBody.transform,new Vector3(0,.109f,-.084f),.023f);
            petNameLabel=Text("",petRoot.transform,new Vector3(0,.228f,0),.018f);
            companionPads.Add(MakePad(adventureRoot.transform,"PET: HOME / FOLLOW",new Vector3(.68f,.85f,-.06f),new Vector2(.235f,.047f),()=>petFollow.Value=!petFollow.Value,.012f));
            companionPads.Add(MakePad(adventureRoot.transform,"DANCE",new Vector3(.68f,.79f,-.065f),new Vector2(.17f,.041f),()=>petDanceUntil=Time.unscaledTime+6,.013f));
            // Pad input is ignored for half a second after building, and a refresh time of 0 is
            // already past, so the monitor updates on its next check.
            companionGate=Time.unscaledTime+.5f;nextMonitorRefresh=0;
        }
        void EquipCollectionSkin(int skin)
        {
            // Refuses while the disk is held, flying or mid-trick, because BuildDisk rebuilds the
            // disk.
            if(Read<bool>(core,"held")||Read<bool>(core,"flight")||trickState!=TrickState.None)
            {Set(core,"status","Dock the disk before changing its skin");return;}
            // The skin is clamped to 0..2, the disk is rebuilt with it and Changed is called.
            prefs.skin=Mathf.Clamp(skin,0,2);Call(core,"BuildDisk");Changed();
            Set(core,"status",CollectionNames[prefs.skin]+" disk equipped");
        }
        /// <summary>
        /// Adds 1 or 2 (the integer Range excludes 3) modulo 3, so the result always differs from
        /// the current skin; e.g. from 2 it gives 0 or 1.
        /// </summary>
        void RandomCollectionSkin()=>EquipCollectionSkin((Mathf.Clamp(prefs.skin,0,2)+UnityEngine.Random.Range(1,3))%3);
        /// <summary>
        /// Pages cycle 0, 1, 2, 0, and zeroing the refresh time redraws the new page at once.
        /// </summary>
        void CycleMonitor(){monitorPage.Value=(monitorPage.Value+1)%3;nextMonitorRefresh=0;}
    }
}
