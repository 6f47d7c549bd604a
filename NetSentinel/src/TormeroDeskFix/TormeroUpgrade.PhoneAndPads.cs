/*
 * Runs a grabbable phone panel with touch and ray-pointed pads, plus a wrist widget, theme
 * colours, a music visualiser, an orb and a menu-opening burst, all on top of a host core object
 * whose members are reached by name through Read, Call and Set. ReservePhoneInput works on the
 * host's grip flags. It can attach the phone to the nearest gripping hand and then clears that
 * hand's flag so the host never sees it; when the grip is released it starts the return to the
 * dock. UpdatePhone follows the holding hand, animates the return, refreshes the info text and
 * then hands off to UpdatePhoneInput, which picks at most one pad per frame and runs its action.
 * React extends a timer that UpdateVisuals reads to enlarge the orb. The static methods near the
 * end read the singleton Current, and the ones returning bool give false to skip the host's own
 * method.
 */
using BepInEx;

using HarmonyLib;

using System;


using System.Collections.Generic;

using System.IO;


using UnityEngine;

using UnityEngine.XR;

using Tormero;

namespace TormeroDeskFix;

public sealed partial class TormeroUpgrade : MonoBehaviour

{
    /// <summary>
    /// Rebuilds the whole phone UI for phonePage (0 shows now-playing, any other value shows
    /// settings). Pad list and label references are cleared first so nothing keeps pointing at the
    /// old screen. The old screen is deactivated before Destroy because Unity only destroys it at
    /// the end of the frame.
    /// </summary>
    private void BuildPhonePage()
    {
        phoneTrack = phonePlayback = null;
        phoneProgress = null;
        phonePads.Clear();
        if (phoneScreen != null) { phoneScreen.SetActive(false); Destroy(phoneScreen); }
        // The new screen sits slightly offset along the phone's local z, and every pad position
        // below is relative to it.
        phoneScreen = Node("Phone UI", phone.transform, new Vector3(0f, 0f, -0.017f));
        Text(phonePage == 0 ? "TORMERO / LINK" : "SETTINGS", phoneScreen.transform, new Vector3(0f, 0.156f, 0f), 0.024f);
        phoneInfo = Text("TAP OR POINT + TRIGGER", phoneScreen.transform, new Vector3(0f, -0.165f, 0f), 0.009f);
        themeLabel = voiceLabel = null;
        if (phonePage == 0) BuildPhoneNowPlaying();
        else
        {
            // These two labels are kept so UpdatePhone can refresh their text. On page 0 they stay
            // null, and the refresh skips them.
            themeLabel = AddPhone("Theme: " + (useCustom ? "Custom" : ThemeNames[prefs.theme]), 0.099f, CycleTheme).text;
            voiceLabel = AddPhone("Voice: " + VoiceName(), 0.030f, CycleVoice).text;
            // Volume moves in steps of 0.1 clamped to [0, 1], so 0.95 + 0.1 gives 1. Changed then
            // tells the host that prefs were edited.
            phonePads.Add(MakePad(phoneScreen.transform, "VOL -", new Vector3(-0.055f, -0.039f, 0f), new Vector2(0.097f, 0.055f), () => { prefs.voiceVolume = Mathf.Max(0f, prefs.voiceVolume - .1f); Changed(); }, 0.016f));
            phonePads.Add(MakePad(phoneScreen.transform, "VOL +", new Vector3(0.055f, -0.039f, 0f), new Vector2(0.097f, 0.055f), () => { prefs.voiceVolume = Mathf.Min(1f, prefs.voiceVolume + .1f); Changed(); }, 0.016f));
            // This action runs at the very end of UpdatePhoneInput, after every pad loop has
            // finished, so swapping phonePads here does not disturb the iteration.
            AddPhone("Back", -0.108f, () => { phonePage = 0; BuildPhonePage(); });
        }
        // Latch, a 0.25 s tap lockout and cleared prior touches stop the finger that pressed a pad
        // on the old page from pressing whatever now sits in the same spot.
        phoneLatch.Reset();
        phoneTapAt = Time.unscaledTime + .25f;
        Array.Clear(havePriorTouch, 0, havePriorTouch.Length);
    }

    /// <summary>
    /// Adds a full-width pad centred horizontally at height y and registers it for input. The pad
    /// is returned so callers can keep its text component.
    /// </summary>
    private Pad AddPhone(string s, float y, Action action)
    {
        Pad p = MakePad(phoneScreen.transform, s, new Vector3(0f, y, 0f), new Vector2(.208f, .055f), action, 0.018f);
        phonePads.Add(p);
        return p;
    }

    /// <summary>
    /// The dock is a fixed point in the desk's local space, so the docked phone moves with the
    /// desk. Only x comes from PhoneDockX.
    /// </summary>
    private Vector3 PhoneDockPosition() =>
        desk.transform.TransformPoint(new Vector3(PhoneDockX(), 1.040f, -0.035f));

    /// <summary>
    /// The docked phone takes the desk's rotation tilted 12 degrees about its local X axis.
    /// </summary>
    private Quaternion PhoneDockRotation() =>
        desk.transform.rotation * Quaternion.Euler(12f, 0f, 0f);

    /// <summary>
    /// Clears all hold and return state and snaps the phone onto the dock. UpdatePhone calls it
    /// every idle frame, so it also keeps the phone on a moving desk.
    /// </summary>
    private void DockPhoneImmediate()
    {
        phoneHolder = null;
        phoneHand = -1;
        returning = false;
        if (phone != null)
            phone.transform.SetPositionAndRotation(PhoneDockPosition(), PhoneDockRotation());
    }

    // A free-space grip picks up the phone before Tormero can treat those same
    // buttons as menu commands. Docked space or another held object leaves all
    // core behaviour undisturbed.
    internal static void ReservePhoneInput(object instance, ref bool leftGrip, ref bool rightGrip)
    {
        // Leaves the host's grip flags untouched when the upgrade is absent or failed, the phone
        // is hidden, or the host reports photoBusy.
        TormeroUpgrade s = Current;
        if (s == null || s.failed || s.phone == null || !s.phoneOn.Value ||
            Read<bool>(instance, "photoBusy")) return;

        Transform left = Read<Transform>(instance, "left"), right = Read<Transform>(instance, "right");
        // A pickup is tried only while nothing holds the phone, it is not flying home, the host
        // holds nothing, and the post-release cooldown has passed.
        if (s.phoneHolder == null && !s.returning && !Read<bool>(instance, "held") &&
            Time.unscaledTime >= s.phoneCooldown)
        {
            // A hand the host does not report gets a distance of 99, far beyond the 0.16 reach
            // passed to SelectHand.
            float dl = left == null ? 99f : Vector3.Distance(left.position, s.phone.transform.position);
            float dr = right == null ? 99f : Vector3.Distance(right.position, s.phone.transform.position);
            int closest = InteractionRules.SelectHand(leftGrip, rightGrip, dl, dr, 0.16f);
            if (closest >= 0)
            {
                // SelectHand yields 0 for left and 1 for right, matching the holder chosen on the
                // next line; a negative result means no pickup.
                s.phoneHand = closest;
                s.phoneHolder = closest == 0 ? left : right;
                Transform head = Read<Transform>(instance, "head");
                Vector3 outward = head == null ? s.phone.transform.forward : s.phone.transform.position - head.position;
                // Stores the phone's orientation relative to the hand, with the phone facing away
                // from the head. UpdatePhone multiplies it back by the hand rotation so the phone
                // turns with the hand. If the phone is within about 3 cm of the head (sqrMagnitude
                // 0.001), it keeps its current rotation instead.
                s.phoneGripRotation = Quaternion.Inverse(s.phoneHolder.rotation) *
                    (outward.sqrMagnitude > .001f ? Quaternion.LookRotation(outward, Vector3.up) : s.phone.transform.rotation);
                s.phoneLatch.Reset();
                // No stale gesture from old pre-grab positions may fire.
                s.phoneTapAt = Time.unscaledTime + .3f;
                Array.Clear(s.havePriorTouch, 0, s.havePriorTouch.Length);
            }
            // The holder can only be non-null here when it was set on this very frame, so this
            // feedback runs once, at the moment of pickup.
            if (s.phoneHolder != null)
            {
                s.Pulse(s.phoneHand);
                s.React();
                foreach (var p in s.phonePads) p.latch.Reset();
            }
        }

        // Each frame the phone is held, the holding hand's grip decides between keeping it and
        // releasing it.
        if (s.phoneHolder != null)
        {
            bool held = s.phoneHand == 0 ? leftGrip : rightGrip;
            if (!held)
            {
                // Return deliberately to its fixed dock instead of being left
                // floating in the room.
                s.returning = true;
                s.returnAt = Time.unscaledTime;
                s.returnFrom = s.phone.transform.position;
                s.returnRotation = s.phone.transform.rotation;
                s.phoneHolder = null;
                s.phoneHand = -1;
                // The 0.65 s cooldown outlasts the 0.45 s return flight, leaving about 0.2 s after
                // arrival before the phone can be grabbed again.
                s.phoneCooldown = Time.unscaledTime + .65f;
                return;
            }
            // Consumes the holding hand's grip so the host does not also act on it as a menu
            // command.
            if (s.phoneHand == 0) leftGrip = false; else rightGrip = false;
        }
    }

    private void UpdatePhone()
    {
        // Ray and cursor are hidden each frame and shown again only when UpdatePhoneInput finds a
        // pointed pad.
        phoneDock.SetActive(phoneOn.Value);
        if (phoneRay != null) phoneRay.enabled = false;
        if (phoneCursor != null) phoneCursor.SetActive(false);
        if (!phoneOn.Value) { DockPhoneImmediate(); return; }

        if (phoneHolder != null)
        {
            // Exponential smoothing that does not depend on frame rate. At 60 fps (dt ≈ 0.0167)
            // about 33% of the remaining angle is closed each frame.
            phone.transform.rotation = Quaternion.Slerp(phone.transform.rotation,
                phoneHolder.rotation * phoneGripRotation,
                1f - Mathf.Exp(-Time.unscaledDeltaTime * 24f));
            // Position follows the hand exactly, 0.11 along the phone's smoothed up axis, so only
            // the rotation lags.
            phone.transform.position = phoneHolder.position + phone.transform.up * .11f;
        }
        else if (returning)
        {
            // The return lasts 0.45 s and uses smoothstep easing: t = 0.25 gives p = 0.15625, and
            // t = 0.5 gives p = 0.5.
            float t = Mathf.Clamp01((Time.unscaledTime - returnAt) / .45f);
            float p = t * t * (3f - 2f * t);
            phone.transform.SetPositionAndRotation(
                Vector3.Lerp(returnFrom, PhoneDockPosition(), p),
                Quaternion.Slerp(returnRotation, PhoneDockRotation(), p));
            // On arrival the final snap also clears returning.
            if (t >= 1f) DockPhoneImmediate();
        }
        else DockPhoneImmediate();

        // Text is refreshed at most every 0.15 s instead of every frame.
        if (Time.unscaledTime > nextPhoneInfo)
        {
            nextPhoneInfo = Time.unscaledTime + .15f;
            var src = Read<AudioSource>(core, "music");
            // The settings page shows volume, so 0.7 gives "VOICE 70%". The main page shows the
            // playing clip name cut to 16 characters.
            phoneInfo.text = phonePage == 1 ? "VOICE " + Mathf.RoundToInt(prefs.voiceVolume * 100f) + "%" :
                (src != null && src.isPlaying ? "PLAYING / " + Short(src.clip == null ? "MUSIC" : src.clip.name, 16) : "TAP OR POINT + TRIGGER");
            if (themeLabel != null) themeLabel.text = "Theme: " + (useCustom ? "Custom" : ThemeNames[prefs.theme]);
            if (voiceLabel != null) voiceLabel.text = "Voice: " + VoiceName();
        }
        // Pads cannot be pressed while the phone is flying back to the dock.
        if (!returning) UpdatePhoneInput();
    }

    /// <summary>
    /// Collects, for each free hand, a finger-press candidate with the best score and a ray
    /// candidate with the nearest hit. It then drops both if the world blocks the screen, animates
    /// the pads, and fires at most one action, subject to the tap lockout.
    /// </summary>
    private void UpdatePhoneInput()
    {
        Pad hit = null, ray = null;
        int hitHand = -1, rayHand = -1;
        float best = float.MaxValue, rayBest = float.MaxValue;
        bool sensed = false;
        Vector3 rayStart = Vector3.zero, rayEnd = Vector3.zero;

        // Each trigger is an edge, not a level: holding a trigger down must not
        // repeat presses.
        bool leftTrigger = GrabFix.Trigger(0), rightTrigger = GrabFix.Trigger(1);
        // Rising edges are worked out before the hand loop, and the stored states are updated even
        // for hands the loop later skips.
        bool[] rising = { leftTrigger && !triggerWasDown[0], rightTrigger && !triggerWasDown[1] };
        triggerWasDown[0] = leftTrigger; triggerWasDown[1] = rightTrigger;

        // Point and click: a ray follows each free hand, and a trigger press
        // activates the pad the ray hits.
        var head = Read<Transform>(core, "head");
        for (int hand = 0; hand < 2; hand++)
        {
            // The holding hand cannot press its own phone, and its old sample is dropped so no
            // crossing is detected when it lets go.
            if (hand == phoneHand) { havePriorTouch[hand] = false; continue; }
            var wrist = Read<Transform>(core, hand == 0 ? "left" : "right");
            if (wrist == null) { havePriorTouch[hand] = false; continue; }
            // Finger position in screen-local space, compared below with each pad root's local
            // position.
            Vector3 finger = phoneScreen.transform.InverseTransformPoint(wrist.position);
            foreach (var p in phonePads)
            {
                // A wider zone senses an approaching finger; a shallower zone
                // counts as a press.
                Vector3 r = finger - p.root.localPosition;
                // The wider zone only feeds the sensed flag that phoneLatch.Step receives; it
                // never selects a pad.
                if (InteractionRules.InPad(r.x, r.y, r.z, p.size.x, p.size.y, 0.024f, -0.125f, 0.080f)) sensed = true;
                bool press = InteractionRules.InPad(r.x, r.y, r.z, p.size.x, p.size.y, 0.012f, -0.080f, 0.050f);
                // A sufficiently rapid movement can step through the shallow
                // boundary without producing a rendered sample inside it. If the
                // previous sample was above the plane and the current one is below
                // it, the crossing point is used as the fingertip position.
                if (!press && havePriorTouch[hand] &&
                    Vector3.Distance(finger, priorTouch[hand]) < 0.35f &&
                    InteractionRules.FrontCrossing(
                        priorTouch[hand].x, priorTouch[hand].y, priorTouch[hand].z,
                        finger.x, finger.y, finger.z, -0.025f, out float fx, out float fy))
                {
                    // The crossing point lies in the screen plane (z = 0) and is tested against
                    // the same press zone.
                    Vector3 sr = new Vector3(fx, fy, 0f) - p.root.localPosition;
                    press = InteractionRules.InPad(sr.x, sr.y, 0f, p.size.x, p.size.y,
                        0.012f, -0.080f, 0.050f);
                }
                if (press)
                {
                    // Lower score means closer to the pad centre, normalised by pad size. For r =
                    // (0.01, 0.005, 0.02) on a 0.208 × 0.055 pad: 0.091 + 0.048 + 0.006 = 0.145.
                    // The lowest score across both hands wins.
                    float score = Mathf.Abs(r.y) / p.size.y + Mathf.Abs(r.x) / p.size.x + Mathf.Abs(r.z) * .3f;
                    if (score < best) { best = score; hit = p; hitHand = hand; }
                }
            }
            // Kept for next frame's crossing test, which ignores jumps of 0.35 or more.
            priorTouch[hand] = finger; havePriorTouch[hand] = true;

            // The wrist's forward axis is the fallback. When both controller and headset rotations
            // are available, the device grip rotation is mapped into the scene by the offset
            // between the scene head and the tracked head.
            Vector3 direction = wrist.forward;
            var device = InputDevices.GetDeviceAtXRNode(hand == 0 ? XRNode.LeftHand : XRNode.RightHand);
            if (head != null && device.TryGetFeatureValue(CommonUsages.deviceRotation, out Quaternion grip))
                if (InputDevices.GetDeviceAtXRNode(XRNode.Head).TryGetFeatureValue(CommonUsages.deviceRotation, out Quaternion headRotation))
                    direction = head.rotation * Quaternion.Inverse(headRotation) * grip * Vector3.forward;
            Vector3 localDirection = phoneScreen.transform.InverseTransformDirection(direction);
            // The ray must point into the screen (local z above 0.05), and the hand must be on the
            // negative-z side (finger.z below 0.04).
            if (localDirection.z <= .05f || finger.z >= .04f) continue;
            // Distance along the ray to the plane z = 0. For example, finger.z = -0.3 with
            // direction z = 0.6 gives 0.5.
            float distance = -finger.z / localDirection.z;
            if (distance < 0f || distance > 1.2f) continue;
            Vector3 point = finger + localDirection * distance;
            foreach (var p in phonePads)
            {
                Vector3 r = point - p.root.localPosition;
                // Among pads under the ray point, the one reached at the shortest ray distance
                // wins.
                if (InteractionRules.InPad(r.x, r.y, 0f, p.size.x, p.size.y, .004f, -1f, 1f) && distance < rayBest)
                {
                    ray = p; rayHand = hand; rayBest = distance; rayStart = wrist.position;
                    // Stop just short of the glass; do not draw the cursor behind it.
                    rayEnd = phoneScreen.transform.TransformPoint(point - Vector3.forward * 0.01f);
                }
            }
        }

        // One host check for the screen position cancels both finger and ray candidates.
        if ((hit != null || ray != null) && (bool)Call(core, "BlockedByWorld", phoneScreen.transform.position))
        { hit = ray = null; }

        if (ray != null)
        {
            phoneRay.enabled = true;
            phoneRay.SetPosition(0, rayStart);
            phoneRay.SetPosition(1, rayEnd);
            phoneCursor.SetActive(true);
            phoneCursor.transform.SetPositionAndRotation(rayEnd, phone.transform.rotation);
        }

        foreach (var p in phonePads)
        {
            // A touched pad sinks fully, a pointed pad sinks to 0.55, and the rest rise. At 16 per
            // second a full travel takes about 0.06 s.
            float target = p == hit ? 1f : p == ray ? .55f : 0f;
            p.press = Mathf.MoveTowards(p.press, target, Time.unscaledDeltaTime * 16f);
            StylePad(p, p.press);
        }

        // The latch decides a finger press. A rising trigger then overrides it, pointing first and
        // touch second, so a trigger press works on the pointed pad even while another is touched.
        Pad pressed = phoneLatch.Step(hit != null, sensed) ? hit : null;
        int pressedHand = hitHand;
        if (ray != null && rising[rayHand]) { pressed = ray; pressedHand = rayHand; }
        else if (hit != null && rising[hitHand]) { pressed = hit; pressedHand = hitHand; }
        // phoneTapAt blocks presses after a page rebuild or grab, and for 0.23 s after each fired
        // press.
        if (pressed == null || Time.unscaledTime < phoneTapAt) return;
        phoneTapAt = Time.unscaledTime + .23f;
        phoneLatch.Reset();
        Pulse(pressedHand);
        Call(core, "Effect", "click");
        React();
        // The action runs last because it may rebuild the page and replace phonePads.
        pressed.action();
    }

    /// <summary>
    /// Strings longer than max keep max − 1 characters plus an ellipsis, so the result is exactly
    /// max long. A 20-character name with max 16 becomes 15 characters plus "…".
    /// </summary>
    private static string Short(string s, int max)
    {
        if (s.Length > max) return s.Substring(0, max - 1) + "…";
        return s;
    }

    private void UpdateWrist()
    {
        var left = Read<Transform>(core, "left");
        var right = Read<Transform>(core, "right");
        var head = Read<Transform>(core, "head");
        // Shown when enabled or in focus mode, but only while both hands and the head are
        // reported.
        wrist.SetActive((wristOn.Value || focusMode) && left != null && right != null && head != null);
        if (!wrist.activeSelf) return;
        // Sits 0.12 above the left hand and 0.07 behind its forward axis, then turns to face away
        // from the head.
        wrist.transform.position = left.position + Vector3.up * .12f - left.forward * 0.07f;
        Vector3 away = wrist.transform.position - head.position;
        if (away.sqrMagnitude > .001f) wrist.transform.rotation = Quaternion.LookRotation(away, Vector3.up);
        UpdateQuickWrist();
    }
    /// <summary>
    /// Drives a standalone pad from hand positions, ignoring the hand numbered excluded. Returns
    /// true only on the frame its action fires.
    /// </summary>
    private bool TickPad(Pad p, int excluded)
    {
        int hand = -1;
        bool sensed = false;
        for (int i = 0; i < 2; i++) if (i != excluded)
        {
            var wrist = Read<Transform>(core, i == 0 ? "left" : "right");
            if (wrist == null) continue;
            Vector3 q = p.root.InverseTransformPoint(wrist.position);
            // Sensing extends 0.02 beyond the pad edges and ±0.07 in depth. Pressing needs the pad
            // area and depth between −0.042 and 0.020. If both hands press, the right hand wins
            // because it is checked last.
            if (Mathf.Abs(q.x) < p.size.x * 0.5f + 0.02f && Mathf.Abs(q.y) < p.size.y * 0.5f + 0.02f && Mathf.Abs(q.z) < 0.07f) sensed = true;
            if (Mathf.Abs(q.x) < p.size.x * .5f && Mathf.Abs(q.y) < p.size.y * .5f && q.z > -0.042f && q.z < 0.020f) hand = i;
        }
        p.press = Mathf.MoveTowards(p.press, hand >= 0 ? 1f : 0f, Time.unscaledDeltaTime * 12f);
        StylePad(p, p.press);
        if (!p.latch.Step(hand >= 0, sensed)) return false;
        Pulse(hand);
        Call(core, "Effect", "click");
        React();
        p.action();
        return true;
    }
    /// <summary>
    /// Pushes the face up to 0.004 and the text up to 0.002 along local z, and blends from a dark
    /// base towards 65% of the accent colour. With feedback off, pads stay flat and dark.
    /// </summary>
    private void StylePad(Pad p, float press)
    {
        if (p.face == null) return;
        float amount = feedbackOn.Value ? press : 0f;
        p.face.localPosition = p.origin + Vector3.forward * (amount * .004f);
        if (p.text != null) p.text.transform.localPosition = p.textOrigin + Vector3.forward * (amount * .002f);
        if (p.renderer != null)
        {
            block.Clear();
            Color color = Color.Lerp(new Color(.09f, .12f, .19f), AccentColour() * 0.65f, amount);
            // Glass pads also fade from 16% to 48% opacity as they are pressed.
            if (p.glass) color.a = Mathf.Lerp(0.16f, 0.48f, amount);
            // All three common colour property names are set so that whichever one the pad's
            // shader uses takes the colour. The shared block is cleared first so no earlier pad's
            // values carry over.
            foreach (string name in new[] { "_Color", "_BaseColor", "_TintColor" }) block.SetColor(name, color);
            p.renderer.SetPropertyBlock(block);
        }
    }
    /// <summary>
    /// A short impulse (amplitude 0.22, 0.045 s) on channel 0, only if the controller supports
    /// impulses. Any hand value other than 0 selects the right controller.
    /// </summary>
    private void Pulse(int hand)
    {
        if (!feedbackOn.Value) return;
        var device = InputDevices.GetDeviceAtXRNode(hand == 0 ? XRNode.LeftHand : XRNode.RightHand);
        if (device.TryGetHapticCapabilities(out var cap) && cap.supportsImpulse) device.SendHapticImpulse(0, .22f, .045f);
    }
    // Briefly livens up the orb after presses and host state changes.
    private void React() => reactUntil = Time.unscaledTime + .45f;

    /// <summary>
    /// Asks the host to dock the disk and posts a status line. It does nothing unless both disk and
    /// menu exist.
    /// </summary>
    private void Recall()
    {
        if (disk == null || menu == null) return;
        Call(core, "Dock", true);
        Set(core, "status", "Disk recalled to desk");
        React();
    }
    private void Changed() => Call(core, "Changed");
    /// <summary>
    /// Out-of-range prefs are clamped, so 5 reads "Off" and −1 reads "Male".
    /// </summary>
    private string VoiceName()
    {
        string[] names = { "Male", "Female", "Off" };
        return names[Mathf.Clamp(prefs.voice, 0, 2)];
    }
    private void CycleVoice()
    {
        // Cycles 0 → 1 → 2 → 0. Any line playing in the old voice is stopped before "online" is
        // spoken as a sample.
        prefs.voice = (prefs.voice + 1) % 3;
        Read<AudioSource>(core, "voice")?.Stop();
        Changed(); Call(core, "Say", "online"); React();
    }
    /// <summary>
    /// Picking a preset drops the custom colour. An open host menu is rebuilt so its buttons take
    /// the new colours.
    /// </summary>
    private void CycleTheme()
    {
        useCustom = false;
        SaveColourSoon();
        prefs.theme = (prefs.theme + 1) % 3;
        Call(core, "ApplyAppearance"); UpdateTheme(); React();
        if (Read<bool>(core, "menuOpen")) Call(core, "BuildMenu");
    }
    private void SetColor(Material m, Color c)
    {
        // Only properties the material actually has are set; a null material is ignored.
        if (m == null) return;
        foreach (string name in new[] { "_Color", "_BaseColor", "_TintColor" })
            if (m.HasProperty(name)) m.SetColor(name, c);
    }
    private void UpdateTheme()
    {
        // uiColours is reset to the palette, and then only the active theme's slot is replaced by
        // the accent colour.
        for (int i = 0; i < 3; i++) uiColours[i] = Palette[i];
        if (prefs != null) uiColours[Mathf.Clamp(prefs.theme, 0, 2)] = AccentColour();
        prefs.theme = Mathf.Clamp(prefs.theme, 0, 2);
        // Brightness maps linearly to a multiplier from 0.30 to 1.0; brightness 0.5 gives 0.65.
        float bright = .30f + prefs.brightness * .70f;
        Color final = AccentColour() * bright;
        // Theme changes often happen on the desk, not while the palm menu is open.
        // The core never recolours its desk labels after building them, so they are repainted here.
        if (labelTheme != prefs.theme || lastLabelColour != AccentColour())
        {
            labelTheme = prefs.theme; lastLabelColour = AccentColour();
            if (deskLabels != null) foreach (var l in deskLabels) if (l != null) l.color = AccentColour();
        }
        SetColor(Read<Material>(core, "accent"), final);
        SetColor(Read<Material>(core, "purple"), final);
        SetColor(neon, final);
    }
    private void UpdateVisuals()
    {
        float t = Time.unscaledTime;
        var music = Read<AudioSource>(core, "music");
        var voice = Read<AudioSource>(core, "voice");
        // Sampling is throttled, so the visualiser and orb read values held for up to 1/30 s.
        if (t >= sampleAt)
        {
            sampleAt = t + (1f / 30f); // spectrum analysis is cosmetic at ~30 FPS
            if (music != null && music.isPlaying) music.GetSpectrumData(spectrum, 0, FFTWindow.BlackmanHarris);
            else Array.Clear(spectrum, 0, spectrum.Length);
            voiceLevel = 0f;
            if (voice != null && voice.isPlaying)
            {
                voice.GetOutputData(voiceSamples, 0);
                // Level is the RMS of the output samples times 5, clamped to 1: RMS 0.1 gives 0.5,
                // and RMS 0.2 or more saturates.
                for (int i = 0; i < voiceSamples.Length; i++) voiceLevel += voiceSamples[i] * voiceSamples[i];
                voiceLevel = Mathf.Clamp01(Mathf.Sqrt(voiceLevel / voiceSamples.Length) * 5f);
            }
        }
        visualiser.SetActive(visualiserOn.Value);
        if (visualiserOn.Value) for (int i = 0; i < bars.Length; i++)
        {
            // Bars cover log-spaced bins from 0 to 256, so spectrum needs at least 256 entries.
            // With 8 bars, bar 0 reads bins [0, 2) and bar 7 reads [127, 256). The clamps keep
            // every bar at least one bin wide.
            int start = Mathf.Clamp((int)Mathf.Pow(256f, (float)i / bars.Length) - 1, 0, 255);
            int end = Mathf.Clamp((int)Mathf.Pow(256f, (i + 1f) / bars.Length), start + 1, 256);
            float amp = 0; for (int j = start; j < end; j++) amp += spectrum[j];
            // Heights range from a 0.009 floor up to 0.179, using the square root of the mean bin
            // energy scaled by 9.
            float target = .009f + Mathf.Clamp01(Mathf.Sqrt(amp / (end - start)) * 9f) * .17f;
            Vector3 s = bars[i].localScale;
            s.y = Mathf.Lerp(s.y, target, Time.unscaledDeltaTime * 18f);
            bars[i].localScale = s;
            // Shifting by half the height keeps the base of a centre-pivoted bar fixed while it
            // grows.
            Vector3 p = bars[i].localPosition; p.y = s.y * .5f; bars[i].localPosition = p;
        }

        orb.SetActive(orbOn.Value);
        if (orbOn.Value)
        {
            // Voice level plus 0.3 during React time enlarges the orb by up to 35% per unit of
            // activity.
            float active = voiceLevel + (t < reactUntil ? .30f : 0f);
            orb.transform.localPosition = new Vector3(0.015f, 1.16f + Mathf.Sin(t * 1.5f) * .012f, .10f);
            orb.transform.localScale = Vector3.one * (1f + active * .35f);
            orb.transform.localRotation = Quaternion.Euler(t * 15f, t * 34f, Mathf.Sin(t * .5f) * 12f);
        }

        float near = 0f;
        foreach (var h in new[] { "left", "right" })
        {
            var wrist = Read<Transform>(core, h);
            // Nearness rises as a hand approaches the disk: 0 at 0.6 or beyond, 0.5 at 0.3.
            if (wrist != null && disk != null) near = Mathf.Max(near, 1f - Mathf.Clamp01(Vector3.Distance(wrist.position, disk.transform.position) / 0.6f));
        }
        // With lights on, the neon pulses between 0.58 and 0.78 and brightens by up to 0.35 near
        // the disk; with lights off it stays at factor 1.
        float medium = lightsOn.Value ? .68f + .10f * Mathf.Sin(t * 1.8f) + near * .35f : 1f;
        SetColor(neon, AccentColour() * (0.3f + prefs.brightness * 0.7f) * medium);
    }
    /// <summary>
    /// Starts the opening effect at the menu, shrinking the menu to 6% of its size so UpdateBurst
    /// can grow it back.
    /// </summary>
    private void StartBurst()
    {
        if (burst == null || !animationOn.Value) return;
        animAt = Time.unscaledTime; burst.SetActive(true);
        burst.transform.SetPositionAndRotation(menu.transform.position, menu.transform.rotation);
        menu.transform.localScale = Vector3.one * (prefs.size * .06f);
        startupSound.PlayOneShot(startupClip, .55f); React();
    }
    private void UpdateBurst()
    {
        if (burst == null) return;
        // Age runs from 0 to 1 over 0.70 s. Cubic ease-out makes age 0.5 give 0.875.
        float age = (Time.unscaledTime - animAt) / .70f;
        if (!Read<bool>(core, "menuOpen") || !animationOn.Value || age >= 1f)
        {
            burst.SetActive(false);
            // When the burst ends early or finishes, an open menu is restored to its full size.
            if (menu != null && Read<bool>(core, "menuOpen")) menu.transform.localScale = Vector3.one * prefs.size;
            return;
        }
        float eased = 1f - Mathf.Pow(1f - Mathf.Clamp01(age), 3f);
        menu.transform.localScale = Vector3.one * (prefs.size * Mathf.Lerp(.06f, 1f, eased));
        for (int i = 0; i < shards.Length; i++)
        {
            // Shards are spread evenly around a slowly turning ring whose radius grows from 0.05
            // to 0.46 times the menu size, while they shrink to nothing.
            float angle = (float)i / shards.Length * Mathf.PI * 2f + age * .5f;
            float radius = Mathf.Lerp(.05f, .46f, eased) * prefs.size;
            shards[i].localPosition = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, -.025f);
            shards[i].localRotation = Quaternion.Euler(0f, 0f, angle * Mathf.Rad2Deg + 90f);
            shards[i].localScale = new Vector3(.025f, .012f, .006f) * (1f - age);
        }
    }

    // ---- host-state hooks ----------------
    private static void MenuOpened() { if (Current != null && !Current.failed) Current.StartBurst(); }
    /// <summary>
    /// On host docking, trick state is reset and any running burst is hidden.
    /// </summary>
    private static void Docked()
    {
        if (Current == null) return;
        Current.ResetTrickState();
        if (Current.burst != null) Current.burst.SetActive(false);
    }
    /// <summary>
    /// Every host speech call livens the orb; returning true lets the host speak.
    /// </summary>
    private static bool SayPrefix(string __0)
    {
        if (Current == null) return true;
        Current.React();
        // `online` otherwise immediately follows a greeting and interrupts the
        // first phrase. Only that first status line is handled here; every
        // later one is left to the original host.
        if (__0 == "online" && !Current.greeted)
        {
            Current.greeted = true;
            if (!Current.greetingOn.Value) return false;
            // Preserve Tormero's original greeting unless a real custom
            // startup clip can take its place during this first status.
            return !Current.customStartup.Value ||
                !File.Exists(Current.TormeroPath("Sounds", "Startup", Path.GetFileName(Current.startupFile.Value)));
        }
        return true;
    }
    /// <summary>
    /// Host haptics run only when feedback is enabled, or when no upgrade instance exists.
    /// </summary>
    private static bool HapticPrefix() => Current == null || Current.feedbackOn.Value;
    // Replaces Tormero's touch controller once the upgrade is set up; hologram
    // input is handled here unless focus mode or a clean capture is active.
    private static bool TouchesPrefix(ref int __state)
    {
        // −1 tells the postfix there is no hand index to mark as valid.
        __state = -1;
        var s = Current;
        if (s == null || s.failed || s.menu == null) return true;
        // The host's touch handling is skipped whenever the menu exists. Hologram input itself
        // still pauses during focus mode and clean capture.
        if (!s.focusMode && !s.cleanCapture) s.UpdateHologramInput();
        return false;
    }
    private static void TouchesPostfix(int __state)
    {
        var s = Current;
        if (s != null && __state >= 0)
        {
            // A non-negative state marks that hand valid again in the host's handValid array.
            var valid = Read<bool[]>(s.core, "handValid");
            if (valid != null) valid[__state] = true;
        }
        // React while the host's touch cooldown is still running.
        if (s != null && s.core != null && Read<float>(s.core, "nextTouch") > Time.unscaledTime) s.React();
    }

    /// <summary>
    /// A host menu rebuild makes new touch transforms, so cached pads are dropped unless the
    /// rebuild was started with suppressMenuRebuild set.
    /// </summary>
    private static void MenuBuilt()
    {
        var s = Current;
        if (s != null && !s.suppressMenuRebuild)
        {
            s.menuPads.Clear();
            s.RebuildTargets();
        }
    }
    /// <summary>
    /// Pads are created lazily for each host touch and cached by transform. A pad is pressed while
    /// either wrist is inside its box area within ±0.08 depth, easing at 14 per second.
    /// </summary>
    private void AnimateMenuPads()
    {
        // Animate Core's live touch targets.
        var all = Read<List<TouchControl>>(core, "touches");
        if (all == null) return;
        foreach (var c in all)
        {
            if (c.transform == null) continue;
            if (!menuPads.TryGetValue(c.transform, out Pad p))
            {
                var box = c.transform.GetComponent<BoxCollider>();
                var face = c.transform.Find("Panel");
                // Only targets with a panel face and a box collider get a pressed shadow.
                if (face == null || box == null) continue;
                p = new Pad { root = c.transform, face = face, renderer = face.GetComponent<MeshRenderer>(),
                    origin = face.localPosition, size = new Vector2(box.size.x, box.size.y) };
                menuPads[c.transform] = p;
            }
            bool hit = false;
            foreach (var name in new[] { "left", "right" })
            {
                var wrist = Read<Transform>(core, name);
                if (wrist == null) continue;
                Vector3 q = c.transform.InverseTransformPoint(wrist.position);
                if (Mathf.Abs(q.x) < p.size.x * .5f && Mathf.Abs(q.y) < p.size.y * .5f && Mathf.Abs(q.z) < .08f) hit = true;
            }
            p.press = Mathf.MoveTowards(p.press, hit ? 1f : 0f, Time.unscaledDeltaTime * 14f);
            StylePad(p, p.press);
        }
    }
    /// <summary>
    /// Replaces the host's settings page with the tabbed one once prefs are loaded.
    /// </summary>
    private static bool SettingsPrefix(object __instance)
    {
        if (Current == null || Current.failed || Current.prefs == null) return true;
        Current.BuildSettings(); return false;
    }
    /// <summary>
    /// Adds a 0.36 × 0.08 host button at (x, y) through the host's own Button method.
    /// </summary>
    private void CoreButton(string s, float x, float y, Action a)
    { Call(core, "Button", s, new Vector3(x, y, 0f), new Vector2(.36f, .08f), a); }
    private void BuildSettings() => BuildSettingsTabbed();
}
