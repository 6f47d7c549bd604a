/*
 * Runs a hand-held hologram menu. Each frame it works out which on-panel target a hand is touching
 * or pointing a ray at, eases pad highlights, and either fires a click or streams colour-picker
 * positions while a picker is held. It also binds and clamps the config entries the interface
 * reads, builds transparent glass materials and a shared disk mesh, and lays out the circular
 * menu's pages, cards and navigation tabs. Most game-side state is reached by reflection through
 * Read, Set and Call on core, so strings such as "content", "panel", "touches" and "materials"
 * must match members there. Navigate writes the panel name and asks core to rebuild the menu, and
 * BuildCircularMenu picks its page from that same panel value.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Tormero;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace TormeroDeskFix;

public sealed partial class TormeroUpgrade : MonoBehaviour
{
    /// <summary>
    /// Per-frame input step. It first continues any active colour drag; otherwise it ranks touch
    /// and ray candidates over all targets and hands, then commits at most one click or capture.
    /// </summary>
    void UpdateHologramInput()
    {
        EnsureHologramPointer();
        HideHologramPointer();
        // A press is a rising edge: it is true only on the frame a trigger goes from up to down. A
        // trigger held over three frames yields a press on the first frame only.
        bool[] triggers = [GrabFix.Trigger(0), GrabFix.Trigger(1)];
        bool[] presses =
        [
            triggers[0] && !holoTriggerWasDown[0], triggers[1] && !holoTriggerWasDown[1]
        ];
        // Edge history is stored before the early return below, so releasing the block while a
        // trigger is held does not later report a fresh press.
        holoTriggerWasDown[0] = triggers[0];
        holoTriggerWasDown[1] = triggers[1];
        // A valid grip owns the menu; keep it clear of hand/ray controls until it ends.
        if (menuGrip != null || (unfoldOn.Value
            && panelMotions.Count > 0 && Time.unscaledTime - unfoldAt < 0.7f)
            || phoneHolder != null || Time.unscaledTime < holoReadyAt
            || (animationOn.Value && Time.unscaledTime - animAt < 0.55f))
        {
            // Dropping the capture while blocked keeps a colour drag from silently resuming once
            // the grip, animation or cooldown ends.
            capture = null;
            return;
        }
        // A capture is an ongoing colour-picker drag that bypasses target ranking. In touch mode
        // it lasts while the hand stays in the pad; in ray mode it lasts while that hand's trigger
        // is held.
        if (capture != null)
        {
            Transform captureHandTransform = Read<Transform>(
                core, captureHand == 0 ? "left" : "right");
            // The capture ends if the hand transform is gone, the target was destroyed, or, in ray
            // mode, the trigger was released.
            if (captureHandTransform == null || capture.root == null
                || (!captureTouch && !triggers[captureHand])) capture = null;
            else
            {
                Vector3 local = capture.root.InverseTransformPoint(
                    captureHandTransform.position);
                // Touch drags test the pad with the bounds 0.03, -0.14 and 0.08, not the 0.01,
                // -0.075 and 0.045 used to start a touch below. Ray drags re-project the ray so
                // the local point follows the pointer.
                if ((captureTouch ? InteractionRules.InPad(
                        local.x, local.y, local.z, capture.size.x, capture.size.y,
                        0.03f, -0.14f, 0.08f)
                        : Project(capture, captureHandTransform, captureHand, out local, out _, out _))
                    && !(bool)Call(core, "BlockedByWorld", capture.root.position))
                {
                    if (!captureTouch)
                    {
                        // The cursor sits 0.018 along the panel's local -z from the projected
                        // point, using the panel's rotation so it lies flat on it.
                        Vector3 contact = capture.root.TransformPoint(
                            local - Vector3.forward * 0.018f);
                        hologramRay.enabled = true;
                        hologramRay.SetPosition(0, captureHandTransform.position);
                        hologramRay.SetPosition(1, contact);
                        hologramCursor.SetActive(true);
                        hologramCursor.transform.SetPositionAndRotation(
                            contact, capture.root.rotation);
                    }
                    // The colour callback gets fresh picker coordinates every frame of the drag,
                    // and returning here skips the normal target search.
                    capture.colour(PickerUV(capture, local));
                    return;
                }
                capture = null;
            }
        }

        // Touch and ray candidates are tracked separately, each with its own hand, local point and
        // score, and are reconciled after the loop.
        UiTarget best = null, rayBest = null;
        int bestHand = -1, rayHand = -1;
        float nearest = float.MaxValue, rayNearest = float.MaxValue;
        Vector3 bestLocal = default, rayLocal = default, rayHit = default, rayStart = default;
        bool anyTouchSurface = false;
        foreach (UiTarget target in targets)
        {
            if (target.root == null || !target.root.gameObject.activeInHierarchy) continue;
            for (int hand = 0; hand < 2; hand++)
            {
                // The setting is 0 for both hands, 1 for left and 2 for right. Hand index 0 is
                // left and 1 is right, so hand + 1 matches the setting.
                if (inputHand.Value != 0 && inputHand.Value != hand + 1) continue;
                Transform tip = Read<Transform>(core, hand == 0 ? "left" : "right");
                if (tip == null) continue;
                Vector3 local = target.root.InverseTransformPoint(tip.position);
                if (touchInput.Value)
                {
                    // This is a separate, broader proximity test that only records that some hand
                    // is near any touch surface; it is fed to the latch below.
                    if (InteractionRules.InPad(local.x, local.y, local.z,
                        target.size.x, target.size.y, 0.025f, -0.13f, 0.09f)) anyTouchSurface = true;
                    // Circular targets also need the size-normalised point inside radius 0.5
                    // (squared 0.25). With size 0.2 and local (0.08, 0.06), the point becomes
                    // (0.4, 0.3), whose squared length is exactly 0.25, so it is accepted.
                    if (InteractionRules.InPad(
                        local.x, local.y, local.z, target.size.x, target.size.y,
                        0.01f, -0.075f, 0.045f) && (!target.circular || new Vector2(
                        local.x / target.size.x, local.y / target.size.y).sqrMagnitude <= 0.25f))
                    {
                        // The touch score adds normalised x and y offsets to raw z, and the lowest
                        // score wins. For size 0.2 by 0.1 and local (0.02, 0.01, 0.005), the score
                        // is 0.1 + 0.1 + 0.005 = 0.205.
                        float depth = Mathf.Abs(local.x) / target.size.x +
                            Mathf.Abs(local.y) / target.size.y + Mathf.Abs(local.z);
                        if (depth < nearest) { nearest = depth; best = target; bestHand = hand; bestLocal = local; };
                    }
                }
                if (rayInput.Value && Project(target, tip, hand, out Vector3 plane,
                        out Vector3 hit, out float distance)
                    && InteractionRules.InPad(
                        plane.x, plane.y, 0, target.size.x, target.size.y, 0.004f, -1, 1))
                {
                    if (target.circular && new Vector2(plane.x / target.size.x, plane.y / target.size.y).sqrMagnitude > 0.25f) continue;
                    // Ray ties are broken in order: a hand pressing this frame wins, then a hand
                    // holding its trigger, then the shorter hit distance. A right hand pressing at
                    // 0.5 beats a left hand merely hovering at 0.3.
                    if (rayHand < 0 || (presses[hand] && !presses[rayHand])
                        || (presses[hand] == presses[rayHand] && triggers[hand] && !triggers[rayHand])
                        || (presses[hand] == presses[rayHand]
                            && triggers[hand] == triggers[rayHand] && distance < rayNearest))
                    {
                        rayNearest = distance; rayBest = target; rayHand = hand;
                        rayLocal = plane; rayHit = hit; rayStart = tip.position;
                    }
                }
            }
        }
        // World occlusion is tested at the panel root for touch and at the exact hit point for the
        // ray.
        if (best != null && (bool)Call(core, "BlockedByWorld", best.root.position)) best = null;
        if (rayBest != null && (bool)Call(core, "BlockedByWorld", rayHit)) rayBest = null;
        foreach (UiTarget pad in targets) if (pad.pad != null)
        {
            // Each pad's press value eases toward 1 when touched, 0.55 when ray-hovered and 0
            // otherwise, at 16 units per second. At 60 fps that is about 0.27 per frame, so a
            // touch reaches full press in four frames.
            pad.pad.press = Mathf.MoveTowards(pad.pad.press, pad == best ? 1
                : pad == rayBest ? 0.55f : 0, Time.unscaledDeltaTime * 16);
            StylePad(pad.pad, pad.pad.press);
        }
        if (rayBest != null)
        {
            hologramRay.enabled = true;
            hologramRay.SetPosition(0, rayStart);
            hologramRay.SetPosition(1, rayHit);
            hologramCursor.SetActive(true);
            hologramCursor.transform.SetPositionAndRotation(
                rayHit, rayBest.root.rotation);
        }
        // The latch turns continuous touch contact into a single touch decision. Because
        // anyTouchSurface is passed too, the broader proximity test can influence it.
        bool touched = hologramLatch.Step(best != null, anyTouchSurface);
        UiTarget chosen = touched ? best : null;
        int chosenHand = bestHand; Vector3 chosenPlane = bestLocal;
        // A ray press overrides any touch. Setting touched to false makes a resulting colour
        // capture run in ray mode, held by the trigger.
        if (rayBest != null && presses[rayHand]) { chosen = rayBest; chosenHand = rayHand; chosenPlane = rayLocal; touched = false; }
        if (chosen == null) return;
        Pulse(chosenHand); Call(core, "Effect", "click"); React();
        // The latch is reset after every accepted interaction, whether it was a touch or a ray
        // press.
        hologramLatch.Reset();
        if (chosen.colour != null)
        {
            // Colour targets start a capture and take their first sample at once. Other targets
            // click and set a 0.24 s cooldown, which the early-return check above enforces.
            capture = chosen; captureHand = chosenHand; captureTouch = touched;
            chosen.colour(PickerUV(chosen, chosenPlane));
        }
        else { holoReadyAt = Time.unscaledTime + 0.24f; chosen.click?.Invoke(); }
    }

    /// <summary>
    /// Drops pointer visuals and clears every target list and the capture, so no stale references
    /// survive a menu teardown.
    /// </summary>
    void CleanupHologram()
    {
        HideHologramPointer();
        if (hologramRay != null) Destroy(hologramRay.gameObject);
        if (hologramCursor != null) Destroy(hologramCursor);
        targets.Clear(); colourTargets.Clear(); capture = null;
    }

    void DestroyPickerTextures() { if (svTexture != null) Destroy(svTexture); if (hueTexture != null) Destroy(hueTexture); }

    /// <summary>
    /// Each entry is clamped and written back after binding, so every reader sees an in-range
    /// value. An opacity of 0.5 becomes 0.35, and a pointer hand of 5 becomes 2.
    /// </summary>
    void InitReferenceFeatures(ConfigFile config)
    {
        menuOpacity = config.Bind("Menu", "Glass opacity", .14f, "Tint opacity of the angular glass hologram.");
        tagScale = config.Bind("Tags", "Size", 1f, "Name-label size multiplier.");
        tagBold = config.Bind("Tags", "Bold names", false, "Bold player labels.");
        tagPlatform = config.Bind("Tags", "Show platform", true, "Show game-reported platform and a platform icon. Missing data displays unavailable.");
        tagPlayerColour = config.Bind("Tags", "Player colours", true, "Match name labels to available player colours.");
        tagFont = config.Bind("Tags", "Font", 0, "0 default; 1 monospace when available.");
        localFps = config.Bind("Display", "Local FPS", false, "Your own measured frame rate, shown on the hologram.");
        clientBadge = config.Bind("Display", "Client badge", true, "Show your TORMERO badge on your local interface.");
        inputHand = config.Bind("Input", "Pointer hand", 0, "0 both; 1 left; 2 right.");
        windEnabled = config.Bind("Local atmosphere", "Wind", false, "Cosmetic particles around you; no gameplay force.");
        windStrength = config.Bind("Local atmosphere", "Strength", .5f, "Particle drift speed.");
        windVolume = config.Bind("Local atmosphere", "Volume", .35f, "Volume of generated wind ambience.");
        windHeading = config.Bind("Local atmosphere", "Direction", 0f, "World-space heading in degrees.");
        windAudio = config.Bind("Local atmosphere", "Audio", true, "Generated ambient wind sound.");
        windFog = config.Bind("Local atmosphere", "Wisps", true, "Faint drifting wisps.");
        windLeaves = config.Bind("Local atmosphere", "Foliage", true, "Small drifting flecks.");
        windDensity = config.Bind("Local atmosphere", "Density", 1, "0 low, 1 medium, 2 high.");
        menuOpacity.Value = Mathf.Clamp(menuOpacity.Value, .04f, .35f);
        tagScale.Value = Mathf.Clamp(tagScale.Value, .6f, 1.6f);
        tagFont.Value = Mathf.Clamp(tagFont.Value, 0, 1);
        inputHand.Value = Mathf.Clamp(inputHand.Value, 0, 2);
        windStrength.Value = Mathf.Clamp01(windStrength.Value); windVolume.Value = Mathf.Clamp01(windVolume.Value);
        windDensity.Value = Mathf.Clamp(windDensity.Value, 0, 2);
    }

    /// <summary>
    /// Builds a transparent material from the first supported shader in a fixed fallback order, and
    /// throws if none exists. Each material is added to core's "materials" list.
    /// </summary>
    Material Glass(Color colour)
    {
        Shader shader = null;
        foreach (string candidate in new[] { "Sprites/Default", "UI/Default", "Unlit/Transparent" })
        {
            Shader found = Shader.Find(candidate);
            if (found != null && found.isSupported) { shader = found; break; }
        }
        if (shader == null) throw new InvalidOperationException("No supported transparent shader for the hologram.");
        Material material = new(shader);
        // Both texture slot names are tried because different shaders name their main texture
        // differently; each is set to plain white so the colour alone tints.
        foreach (string slot in new[] { "_MainTex", "_BaseMap" })
            if (material.HasProperty(slot)) material.SetTexture(slot, Texture2D.whiteTexture);
        SetColor(material, colour);
        // A value of 4 is LessEqual in Unity's CompareFunction. Depth writes and culling are off,
        // so both faces draw and the glass does not hide what lies behind it. Queue 2950 sits just
        // before the standard transparent queue of 3000.
        material.SetInt("unity_GUIZTestMode", 4);
        if (material.HasProperty("_ZTest")) material.SetInt("_ZTest", 4);
        if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
        if (material.HasProperty("_Cull")) material.SetInt("_Cull", 0);
        material.renderQueue = 2950;
        Read<List<Material>>(core, "materials").Add(material); return material;
    }
    /// <summary>
    /// The three materials are created once. The opacity setting is read only here, so a later
    /// opacity change has no effect until menuGlass is null again.
    /// </summary>
    void EnsureMenuGlass()
    {
        if (menuGlass != null) return;
        Color a = AccentColour();
        menuGlass = Glass(new Color(a.r, a.g, a.b, menuOpacity.Value));
        buttonGlass = Glass(new Color(.08f, .1f, .17f, .16f));
        ringGlass = Glass(new Color(a.r, a.g, a.b, .8f));
    }

    /// <summary>
    /// All disks share one lazily built unit-radius mesh, and the size comes from the node's local
    /// scale.
    /// </summary>
    void DiskSurface(Transform parent, float radius, Material material)
    {
        if (circleMesh == null)
        {
            circleMesh = new Mesh { name = "Circular glass" };
            const int segments = 96;
            // There are 98 vertices: a centre plus 97 rim points, the last repeating the first at
            // angle 2π so the 96 fan triangles close. Each triangle is wound centre, next,
            // current.
            Vector3[] vertices = new Vector3[segments + 2];
            Vector2[] uv = new Vector2[segments + 2];
            int[] triangles = new int[segments * 3];
            vertices[0] = Vector3.zero; uv[0] = new(.5f, .5f);
            for (int point = 0; point <= segments; point++)
            {
                float angle = point * Mathf.PI * 2 / segments;
                vertices[point + 1] = new(Mathf.Cos(angle), Mathf.Sin(angle), 0);
                uv[point + 1] = new(vertices[point + 1].x * .5f + .5f, vertices[point + 1].y * .5f + .5f);
                if (point < segments) { triangles[point*3]=0; triangles[point*3+1]=point+2; triangles[point*3+2]=point+1; }
            }
            circleMesh.vertices = vertices; circleMesh.uv = uv; circleMesh.triangles = triangles;
            circleMesh.RecalculateNormals(); circleMesh.RecalculateBounds();
        }
        // The tinted surface is placed at z 0.027, behind the ring stroke at 0.018.
        GameObject surface = Node("Tinted glass", parent, new(0, 0, .027f));
        surface.transform.localScale = Vector3.one * radius;
        surface.AddComponent<MeshFilter>().sharedMesh = circleMesh;
        surface.AddComponent<MeshRenderer>().sharedMaterial = material;
    }
    void Stroke(Transform parent, Vector3[] points, float width = .002f)
        => Call(core, "Line", parent, points, ringGlass, width, false);
    /// <summary>
    /// The 97 points cover 0 to 2π inclusive, so the stroke ends where it began and closes the
    /// ring.
    /// </summary>
    void CircleStroke(Transform parent, float radius)
    {
        Vector3[] points = new Vector3[97];
        for (int point = 0; point < 97; point++)
        {
            float angle = point / 96f * Mathf.PI * 2;
            points[point] = new(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, .018f);
        }
        Stroke(parent, points, .0018f);
    }

    /// <summary>
    /// Harmony prefix using positional argument names. Returning false skips the game's own button
    /// builder; returning true falls back to it when no instance exists, it has failed, or no menu
    /// is built.
    /// </summary>
    static bool MenuButtonPrefix(string __0, Vector3 __1, Vector2 __2, Action __3)
    {
        TormeroUpgrade self = Current;
        if (self == null || self.failed || self.menu == null) return true;
        self.MakeMenuButton(__0, __1, __2, __3);
        return false;
    }

    /// <summary>
    /// Builds a rounded glass panel with a label and a collider, then registers the button in
    /// core's "touches" list. Labels containing a newline get larger text (0.034 instead of 0.024).
    /// </summary>
    GameObject MakeMenuButton(string label, Vector3 pos, Vector2 size, Action action)
    {
        EnsureMenuGlass();
        Transform parent = Read<GameObject>(core, "content").transform; GameObject obj = Node("Control " + label, parent, pos);
        Rounded("Panel", obj.transform, Vector3.zero, size.x, size.y, .004f,
            Mathf.Min(.012f, size.y * .2f), buttonGlass);
        TextMesh text = Text(label, obj.transform, new(0, 0, -.007f),
            label.Contains("\n") ? .034f : .024f);
        Bounds bounds = text.GetComponent<MeshRenderer>().localBounds;
        float width = bounds.size.x * text.transform.localScale.x;
        // Labels wider than 90% of the button shrink uniformly. A 0.3-wide label on a 0.2 button
        // is limited to 0.18, so it is scaled by 0.6.
        if (width > size.x * .9f) text.transform.localScale *= size.x * .9f / width;
        obj.AddComponent<BoxCollider>().size = new(size.x, size.y, .08f);
        Read<List<TouchControl>>(core, "touches").Add(new() { transform = obj.transform, action = action }); return obj;
    }
    void Navigate(string panel)
    {
        Set(core, "panel", panel); Call(core, "BuildMenu");
    }

    /// <summary>
    /// Rebuilds the whole menu. It clears the old one, creates a new content root, and publishes
    /// that root to core before any builder runs, because MakeMenuButton parents buttons to it.
    /// </summary>
    void BuildCircularMenu()
    {
        EnsureMenuGlass(); Call(core, "ClearMenu"); GameObject content = Node("TORMERO angular interface", menu.transform, Vector3.zero);
        Set(core, "content", content);
        // Home gets its own layout and returns early, skipping the section plate, title, back
        // button and tab bar.
        if (Read<string>(core, "panel") == "Home")
        {
            Set(core,"statusText",null);
            BuildAngularHome(content.transform); AddPolishChrome(true); return;
        }
        AngularPlate("Section glass", content.transform, new(0, .075f, .01f), .81f, .89f, .1f);
        string page = Read<string>(core, "panel");
        Text(page=="Home"?"TORMERO":page=="Wind"?"WIND / LOCAL COSMETIC":page=="Colour"?"CUSTOM COLOUR":page.ToUpperInvariant(), content.transform, new(0,.503f,0),.025f);
        liveReadout = Text("", content.transform, new(0,-.530f,0),.015f);
        Set(core,"statusText",null);
        switch(page)
        {
        case "Home":
            Text("TORMERO", content.transform, new(0,.12f,0),.06f);
            Text("YOUR LOCAL CONTROL INTERFACE", content.transform, new(0,.048f,0),.017f);
            var localPlayers=Read<List<Component>>(core,"players"); int count=localPlayers==null?0:localPlayers.Count;
            Text(count+" OTHER PLAYERS", content.transform, new(0,-.04f,0),.023f);
            MakeMenuButton("OPEN SETTINGS",new(0,-.150f,0),new(.28f,.07f),()=>Navigate("Settings"));
            break;
        case "Wind": BuildWindPanel(); break;
        case "Settings":
            BuildReferenceSettings();
            break;
        case "Waypoint": Call(core, "PlaceWaypoint"); Text("WAYPOINT PLACED", content.transform, Vector3.zero,.03f); break;
        case "Colour": BuildWheelMenu(); break;
        case "Extras": BuildExtrasMenu(); break;
        case "Tricks": BuildTricksMenu(); break;
        case "Music": BuildPlaylistMenu(); break;
        case "Stats": BuildStatsMenu(); break;
        case "Games": BuildGamesMenu(); break;
        case "Phone":
            Text("DESK PHONE", content.transform, new(0,.225f,0),.031f);
            MenuCard("PHONE", phoneOn.Value ? "ON" : "OFF", -.17f, .10f, ()=>Flip(phoneOn));
            MenuCard("RETURN PHONE", "TO DOCK", .17f, .10f, DockPhoneImmediate);
            MenuCard("DISK", "RECALL", -.17f, -.04f, Recall);
            MenuCard("WRIST RECALL", wristOn.Value ? "ON" : "OFF", .17f, -.04f, ()=>Flip(wristOn));
            Text("Grip to hold. Release to dock.", content.transform, new(0,-.19f,0),.021f);
            break;
        case "Photo":
            MakeMenuButton("TAKE PHOTO",Vector3.zero,new(.30f,.090f),()=>((MonoBehaviour)core).StartCoroutine((System.Collections.IEnumerator)Call(core,"Photo")));
            break;
        case "Tools":
            MenuCard("PHOTO", "CAPTURE", -.17f, .130f, ()=>((MonoBehaviour)core).StartCoroutine((System.Collections.IEnumerator)Call(core,"Photo")));
            MenuCard("WAYPOINT", "PLACE", .17f, .130f, ()=>Call(core,"PlaceWaypoint"));
            MenuCard("PARKOUR", "TIMER", -.17f, -.030f, ()=>Navigate("Timer"));
            MenuCard("ATMOSPHERE", "WIND", .17f, -.030f, ()=>Navigate("Wind"));
            break;
        case "Timer":
            MenuCard("START", "SET HERE", -.17f, .180f, ()=>Call(core,"SetMarker",true));
            MenuCard("FINISH", "SET HERE", .17f, .180f, ()=>Call(core,"SetMarker",false));
            MenuCard("RUN", "ARM / RETRY", -.17f, .030f, ()=>Call(core,"ArmTimer"));
            MenuCard("TIMER", "RESET", .17f, .030f, ()=>{Set(core,"timerRunning",false);Set(core,"armed",false);Set(core,"status","Timer reset");});
            // The timer's TextMesh is handed to core as "timerText" for later updates.
            Set(core, "timerText", Text((string)Call(core, "TimerStatus"), content.transform, new(0,-.130f,0),.029f));
            break;
        case "Companions": BuildCompanionsMenu(); break;
        case "ExtrasInfo": BuildExtrasInfo(); break;
        case "Personalise": BuildPersonalise(); break;
        case "DeskStyle": BuildDeskStyleMenu(); break;
        case "Players": Call(core,"BuildPlayersPanel"); break;
        default:
            Text("Choose a section below", content.transform, Vector3.zero, .026f); break;
        }
        // Every non-home page gets a back button that returns to Home.
        MakeMenuButton(page=="Home"?"DOCK DISK":"BACK",new(0,-.307f,0),new(.18f,.050f),page=="Home"?Recall:()=>Navigate("Home"));
        string[] destinations={"Players","Tools","Phone","Music","Settings"};
        for(int i=0;i<5;i++)
        {
            // Tabs are spaced 0.146 apart around index 2 and rise 0.019 per step away from the
            // centre, forming a shallow arc. Index 0 sits at (-0.292, -0.397) and index 2 at (0,
            // -0.435).
            string dest=destinations[i]; float x=(i-2)*.146f;float y=-.435f+Mathf.Abs(i-2)*.019f;
            GameObject tab=MakeMenuButton("",new(x,y,0),new(.095f,.068f),()=>Navigate(dest));
            DrawNavIcon(tab.transform,i);
            Text(dest.ToUpperInvariant(), tab.transform,new(0,-.048f,-.008f),.011f);
        }
        AddPolishChrome(false);
    }

	    /// <summary>
	    /// The icon index follows the destinations order. 0 draws two figure outlines, 1 draws a
	    /// grid of four squares, 2 draws a tall rectangle with a bar, 3 draws a note stem with two
	    /// heads, and anything else draws a gear.
	    /// </summary>
	    void DrawNavIcon(Transform parent, int icon)
    {
        GameObject art=Node("Navigation icon",parent,new(0,0,-.009f));
        if(icon==0)foreach(float x in new[]{-.012f,.012f}){
            Stroke(art.transform,new[]{new Vector3(x-.006f,.002f,0),new(x-.006f,.014f,0),new(x+.006f,.014f,0),new(x+.006f,.002f,0),new(x-.006f,.002f,0)});Stroke(art.transform,new[]{new Vector3(x-.009f,-.017f,0),new(x-.009f,-.005f,0),new(x+.009f,-.005f,0),new(x+.009f,-.017f,0)});}
        else if(icon==1)foreach(float y in new[]{-.012f,.012f})foreach(float x in new[]{-.012f,.012f})Stroke(art.transform,new[]{new Vector3(x-.006f,y-.006f,0),new(x+.006f,y-.006f,0),new(x+.006f,y+.006f,0),new(x-.006f,y+.006f,0),new(x-.006f,y-.006f,0)});
        else if(icon==2){Stroke(art.transform,new[]{new Vector3(-.012f,-.020f,0),new(.012f,-.020f,0),new(.012f,.020f,0),new(-.012f,.020f,0),new(-.012f,-.020f,0)});Stroke(art.transform,new[]{new Vector3(-.004f,-.014f,0),new(.004f,-.014f,0)});}
	        else if(icon==3){Stroke(art.transform,new[]{new Vector3(-.009f,-.013f,0),new(-.009f,.016f,0),new(.015f,.021f,0),new(.015f,-.008f,0)});foreach(Vector3 at in new[]{new Vector3(-.014f,-.015f,0),new Vector3(.010f,-.010f,0)})Rounded("Note",art.transform,at,.009f,.006f,.002f,.003f,ringGlass);}
	        else
        {
            Vector3[] gear=new Vector3[25];
            // The gear uses 25 points every 15 degrees, alternating between radius 0.020 and 0.014
            // to form teeth. The 25th point repeats the first, closing the outline.
            for(int i=0;i<25;i++){float a=i*Mathf.PI/12,r=i%2==0?.020f:.014f;gear[i]=new(Mathf.Cos(a)*r,Mathf.Sin(a)*r,0);}
            Stroke(art.transform,gear);
            Vector3[] hole=new Vector3[17];for(int i=0;i<17;i++)hole[i]=new(Mathf.Cos(i*Mathf.PI/8)*.006f,Mathf.Sin(i*Mathf.PI/8)*.006f,0);Stroke(art.transform,hole);
        }
    }

    /// <summary>
    /// The title and value are joined by a newline, which makes MakeMenuButton use the larger
    /// two-line text size.
    /// </summary>
    void MenuCard(string title, string value, float x, float y, Action action, float height=.078f) => MakeMenuButton(title + "\n" + value, new(x, y, 0), new(.29f, height), action);
    /// <summary>
    /// The menu is rebuilt after toggling so the card labels show the new ON or OFF state.
    /// </summary>
    void Flip(ConfigEntry<bool> option) { option.Value = !option.Value; Call(core, "BuildMenu"); }
}
