/*
 * Builds the in-world settings pages, a hue and saturation wheel colour picker, name-tag and wind
 * options, and a local cosmetic wind effect for this component. Menu cards and buttons get
 * callbacks that change prefs or setting values and then usually ask core, through the reflective
 * Call helper, to rebuild its menu, so each click redraws the page with fresh labels. Desktop GUI
 * methods edit the same values each GUI event. A per-frame tick averages frame rate, updates the
 * readout and glass tint, creates the wind objects when first needed and moves them around the
 * head. Cleanup clears world objects and caches apart from the shared texture, mesh and font
 * assets.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace TormeroDeskFix
{
    public sealed partial class TormeroUpgrade : MonoBehaviour
    {
        /// <summary>
        /// Draws four tab buttons and then eight cards in a two-column, four-row grid for the
        /// chosen tab; any settingsTab other than 0, 1 or 2 falls through to the GAME page.
        /// </summary>
        private void BuildReferenceSettings()
        {
            string[] names = {"GENERAL", "TAGS", "INPUT", "GAME"};
            for (int tab = 0; tab < 4; tab++)
            {
                // The loop variable is copied so each lambda captures its own value; capturing tab
                // directly would make every button call SetSettingsTab(4) once the loop ends.
                int index = tab;
                // (index - 1.5) * .164 gives x values of -.246, -.082, .082 and .246, centring the
                // four buttons; the bullet marks the active tab.
                MakeMenuButton((settingsTab == index ? "• " : "") + names[index], new Vector3((index - 1.5f) * .164f, .30f, 0), new Vector2(.155f, .055f), () => SetSettingsTab(index));
            }

            // Row y positions are .119 apart, and each card pair sits at x -.17 (left) and .17
            // (right).
            float rowA = .185f, rowB = .066f, rowC = -.053f, rowD = -.172f, rowHeight = .078f;
            if (settingsTab == 0)
            {
                MenuCard("PRESET", useCustom ? "CUSTOM" : ThemeNames[prefs.theme].ToUpperInvariant(), -.17f, rowA, CycleTheme, rowHeight);
                MenuCard("CUSTOM COLOUR", "OPEN WHEEL", .17f, rowA, () => Navigate("Colour"), rowHeight);
                // Size steps by .15 from .65 through .80, .95, 1.10 and 1.25 to 1.40, and then
                // wraps to .65; the 1.39 threshold lets a float sum that lands a little under 1.40
                // still wrap.
                MenuCard("MENU SIZE", prefs.size.ToString("0.00"), -.17f, rowB, () => { prefs.size = prefs.size >= 1.39f ? .65f : prefs.size + .15f; Changed(); Call(core, "BuildMenu"); }, rowHeight);
                // Opacity steps up by .04 from .06 and wraps back to .06 once it reaches about
                // .34.
                MenuCard("GLASS", Mathf.RoundToInt(menuOpacity.Value * 100) + "%", .17f, rowB, () => { menuOpacity.Value = menuOpacity.Value >= .34f ? .06f : menuOpacity.Value + .04f; Call(core, "BuildMenu"); }, rowHeight);
                MenuCard("VOICE", VoiceName().ToUpperInvariant(), -.17f, rowC, () => { CycleVoice(); Call(core, "BuildMenu"); }, rowHeight);
                MenuCard("GREETING", greetingOn.Value ? "ON" : "OFF", .17f, rowC, () => Flip(greetingOn), rowHeight);
                // Volume steps by .1 from 0 up to about 1.0, then wraps to 0; the .99 threshold
                // catches a float sum that ends just under 1.
                MenuCard("VOICE VOLUME", Mathf.RoundToInt(prefs.voiceVolume * 100) + "%", -.17f, rowD, () => { prefs.voiceVolume = prefs.voiceVolume >= .99f ? 0 : prefs.voiceVolume + .1f; Changed(); Call(core, "BuildMenu"); }, rowHeight);
                // Skin cycles 0, 1, 2 and is shown as 1 to 3; the disk is rebuilt before the menu
                // so the new skin shows when the page redraws.
                MenuCard("DISK SKIN", (prefs.skin + 1).ToString(), .17f, rowD, () => { prefs.skin = (prefs.skin + 1) % 3; Call(core, "BuildDisk"); Changed(); Call(core, "BuildMenu"); }, rowHeight);
            }
            else if (settingsTab == 1)
            {
                MenuCard("NAME TAGS", prefs.tags ? "ON" : "OFF", -.17f, rowA, () => { prefs.tags = !prefs.tags; Changed(); Call(core, "BuildMenu"); }, rowHeight);
                MenuCard("PLATFORM LABEL", tagPlatform.Value ? "ON" : "OFF", .17f, rowA, () => Flip(tagPlatform), rowHeight);
                // 1 - value flips the font index between 0 (DEFAULT) and 1 (MONO).
                MenuCard("FONT", tagFont.Value == 0 ? "DEFAULT" : "MONO", -.17f, rowB, () => { tagFont.Value = 1 - tagFont.Value; Call(core, "BuildMenu"); }, rowHeight);
                // Scale goes .6, .8, 1.0, 1.2, 1.4, 1.6 and then wraps to .6, matching the .6 to
                // 1.6 range of the desktop slider.
                MenuCard("SIZE", tagScale.Value.ToString("0.0") + "x", .17f, rowB, () => { tagScale.Value = tagScale.Value >= 1.59f ? .6f : tagScale.Value + .2f; Call(core, "BuildMenu"); }, rowHeight);
                MenuCard("COLOUR", tagPlayerColour.Value ? "PLAYER" : "THEME", -.17f, rowC, () => Flip(tagPlayerColour), rowHeight);
                MenuCard("BOLD NAMES", tagBold.Value ? "ON" : "OFF", .17f, rowC, () => Flip(tagBold), rowHeight);
                MenuCard("YOUR FPS", localFps.Value ? "ON" : "OFF", -.17f, rowD, () => Flip(localFps), rowHeight);
                MenuCard("LOCAL BADGE", clientBadge.Value ? "ON" : "OFF", .17f, rowD, () => Flip(clientBadge), rowHeight);
            }
            else if (settingsTab == 2)
            {
                // Switching pointer off forces touch on, and the TOUCH card does the reverse, so
                // these two cards never leave both methods off.
                MenuCard("POINTER", rayInput.Value ? "ON" : "OFF", -.17f, rowA, () => { rayInput.Value = !rayInput.Value; if (!rayInput.Value) touchInput.Value = true; Call(core, "BuildMenu"); }, rowHeight);
                MenuCard("TOUCH", touchInput.Value ? "ON" : "OFF", .17f, rowA, () => { touchInput.Value = !touchInput.Value; if (!touchInput.Value) rayInput.Value = true; Call(core, "BuildMenu"); }, rowHeight);
                // inputHand.Value indexes a three-item array, so it must stay between 0 and 2; the
                // callback keeps it there with % 3.
                MenuCard("INPUT HAND", new[] {"BOTH", "LEFT", "RIGHT"}[inputHand.Value], -.17f, rowB, () => { inputHand.Value = (inputHand.Value + 1) % 3; Call(core, "BuildMenu"); }, rowHeight);
                MenuCard("FEEDBACK", feedbackOn.Value ? "ON" : "OFF", .17f, rowB, () => Flip(feedbackOn), rowHeight);
                MenuCard("PHONE", phoneOn.Value ? "ON" : "OFF", -.17f, rowC, () => Flip(phoneOn), rowHeight);
                MenuCard("WRIST RECALL", wristOn.Value ? "ON" : "OFF", .17f, rowC, () => Flip(wristOn), rowHeight);
                MenuCard("DISK", "RECALL", -.17f, rowD, Recall, rowHeight);
                MenuCard("PHONE", "DOCK", .17f, rowD, DockPhoneImmediate, rowHeight);
            }
            else
            {
                MenuCard("WIND", "LOCAL EFFECTS", -.17f, rowA, () => Navigate("Wind"), rowHeight);
                MenuCard("YOUR FPS", localFps.Value ? "ON" : "OFF", .17f, rowA, () => Flip(localFps), rowHeight);
                MenuCard("VISUALISER", visualiserOn.Value ? "ON" : "OFF", -.17f, rowB, () => Flip(visualiserOn), rowHeight);
                MenuCard("ASSISTANT ORB", orbOn.Value ? "ON" : "OFF", .17f, rowB, () => Flip(orbOn), rowHeight);
                MenuCard("DESK LIGHTS", lightsOn.Value ? "REACTIVE" : "STEADY", -.17f, rowC, () => Flip(lightsOn), rowHeight);
                MenuCard("DISK ANIMATION", animationOn.Value ? "ON" : "OFF", .17f, rowC, () => Flip(animationOn), rowHeight);
                // core must be a MonoBehaviour and its Photo call must return an IEnumerator, or
                // the casts throw InvalidCastException when the card is pressed.
                MenuCard("PHOTO", "CAPTURE", -.17f, rowD, () => ((MonoBehaviour)core).StartCoroutine((IEnumerator)Call(core, "Photo")), rowHeight);
                MenuCard("PARKOUR", "TIMER", .17f, rowD, () => Navigate("Timer"), rowHeight);
            }
        }

        /// <summary>
        /// Builds the 192x192 wheel texture once, then returns early; the in-world menu and the
        /// desktop GUI share it.
        /// </summary>
        private void EnsureWheel()
        {
            if (wheelTexture != null) return;
            wheelTexture = new Texture2D(192, 192, TextureFormat.RGBA32, false);
            wheelTexture.wrapMode = TextureWrapMode.Clamp;
            wheelTexture.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 192; y++) for (int x = 0; x < 192; x++)
            {
                // Maps pixel coordinates to the range -1 to 1; dividing by 191 makes the first and
                // last pixels land exactly on -1 and 1.
                float u = x / 191f * 2 - 1, v = y / 191f * 2 - 1;
                float radius = Mathf.Sqrt(u * u + v * v);
                // Atan2 returns -π to π, so dividing by 2π gives -.5 to .5, and Repeat wraps that
                // into 0 to 1; a pixel straight below the centre (u 0, v -1) gets hue .75.
                // Saturation is the distance from the centre, clamped to 1.
                Color colour = Color.HSVToRGB(Mathf.Repeat(Mathf.Atan2(v, u) / (Mathf.PI * 2), 1), Mathf.Clamp01(radius), 1);
                // Alpha is (1 - radius) * 96: fully opaque until about 1/96 from the rim, then
                // fading to 0 at the rim, so radius .995 gives .48; corners outside the circle
                // clamp to 0.
                colour.a = Mathf.Clamp01((1 - radius) * 192 * .5f);
                wheelTexture.SetPixel(x, y, colour);
            }
            wheelTexture.Apply();
        }

        /// <summary>
        /// Builds the colour page inside core's content and adds two hit targets to colourTargets:
        /// the circular wheel passes its hit point to WheelPick, and the rail passes its x to
        /// PickColour as brightness.
        /// </summary>
        private void BuildWheelMenu()
        {
            EnsureWheel();
            // The material is created once and reused on each rebuild; the wheel texture is bound
            // only if the shader has a _MainTex property.
            if (wheelMaterial == null)
            {
                wheelMaterial = Glass(Color.white);
                if (wheelMaterial.HasProperty("_MainTex")) wheelMaterial.SetTexture("_MainTex", wheelTexture);
            }
            Transform c = Read<GameObject>(core, "content").transform;
            Transform wheel = PickerQuad("Colour wheel", c, new Vector3(-.06f, .015f, -.015f), new Vector2(.34f,.34f), wheelMaterial);
            colourTargets.Add(new UiTarget { root = wheel, size = new Vector2(.34f,.34f), circular = true, colour = p => WheelPick(p) });
            // The cursor is parented to the wheel quad, so RefreshWheelMarkers positions it
            // relative to the wheel centre.
            wheelMarker = Rounded("Wheel cursor", wheel, Vector3.zero, .010f, .010f, .002f, .005f, Read<Material>(core, "metal")).transform;
            GameObject rail = Rounded("Brightness control", c, new Vector3(-.06f,-.217f,-.015f), .34f, .026f, .003f, .006f, buttonGlass);
            colourTargets.Add(new UiTarget { root = rail.transform, size = new Vector2(.34f,.026f), colour = p => PickColour(hue, saturation, p.x) });
            valueMarker = Rounded("Brightness cursor", rail.transform, Vector3.zero, .007f, .034f,.002f,.003f, ringGlass).transform;
            Text("BRIGHTNESS", c, new Vector3(-.06f,-.180f,0), .016f);
            Rounded("Current colour", c, new Vector3(.26f,.07f,-.013f), .100f,.100f,.004f,.010f,neon);
            colourLabel = Text("", c, new Vector3(.25f,-.017f,0), .017f);
            MakeMenuButton("PRESET", new Vector3(.25f,-.100f,0), new Vector2(.14f,.052f), CycleTheme);
            RefreshWheelMarkers();
        }

        /// <summary>
        /// Converts the wheel hit point into hue and saturation through
        /// InteractionRules.WheelColour and keeps the current brightness.
        /// </summary>
        private void WheelPick(Vector2 uv)
        {
            float wheelHue, wheelSaturation;
            InteractionRules.WheelColour(uv.x, uv.y, out wheelHue, out wheelSaturation);
            PickColour(wheelHue, wheelSaturation, value);
        }

        private void RefreshWheelMarkers()
        {
            // Places the cursor in polar form, with the hue as the angle and saturation * .17 as
            // the radius; .17 is half the .34 quad, so hue .25 at saturation 1 lands at (0, .17)
            // on the rim.
            if (wheelMarker != null) wheelMarker.localPosition = new Vector3(Mathf.Cos(hue * Mathf.PI * 2) * saturation * .17f, Mathf.Sin(hue * Mathf.PI * 2) * saturation * .17f, -.003f);
            // Brightness 0 maps to x -.17 and 1 maps to .17, spanning the .34-wide rail.
            if (valueMarker != null) valueMarker.localPosition = new Vector3((value - .5f) * .34f, 0, -.003f);
            if (colourLabel != null) colourLabel.text = "#" + ColorUtility.ToHtmlStringRGB(pickedColour);
        }

        /// <summary>
        /// Runs on every GUI event, so the drag flags must persist between calls to carry a press
        /// through later drag events until release.
        /// </summary>
        private void DrawWheelDesktop()
        {
            EnsureWheel();
            bool custom = GUILayout.Toggle(useCustom, "Use custom accent colour");
            if (custom != useCustom) { useCustom = custom; SaveColourSoon(); }
            GUILayout.Label("Custom colour  #" + ColorUtility.ToHtmlStringRGB(pickedColour));
            // The wheel side is capped at 165 pixels and at the rect width; the brightness rail
            // sits 12 pixels below the wheel.
            Rect r = GUILayoutUtility.GetRect(220, 200); float s = Mathf.Min(165, r.width);
            Rect wheel = new Rect(r.x, r.y, s, s), rail = new Rect(r.x, r.y + s + 12, s, 16);
            GUI.DrawTexture(wheel, wheelTexture);
            Color old = GUI.color; GUI.color = AccentColour(); GUI.DrawTexture(rail, Texture2D.whiteTexture); GUI.color = old;
            // GUI y grows downward, so the sine term is subtracted to match the in-world marker;
            // subtracting 3 centres the 6-pixel dot.
            GUI.DrawTexture(new Rect(wheel.x + s *.5f + Mathf.Cos(hue*Mathf.PI*2)*saturation*s*.5f - 3, wheel.y + s*.5f - Mathf.Sin(hue*Mathf.PI*2)*saturation*s*.5f - 3, 6, 6), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rail.x + value * s - 2, rail.y - 2, 4, 20), Texture2D.whiteTexture);
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0)
            {
                // The press offset is divided by the wheel radius, so it lies inside the circle
                // when its squared length is 1 or less; with s 165, a click 40 pixels right of
                // centre gives .485 and starts a wheel drag.
                Vector2 v = ((Vector2)e.mousePosition - new Vector2(wheel.center.x, wheel.center.y)) / (s*.5f); guiWheelDrag = v.sqrMagnitude <= 1; guiValueDrag = rail.Contains(e.mousePosition);
            }
            if ((e.type == EventType.MouseDown || e.type == EventType.MouseDrag) && (guiWheelDrag || guiValueDrag))
            {
                // The y term is flipped (1 - ...) to turn top-down GUI coordinates into the
                // texture's bottom-up v; the event is then consumed so other controls ignore it.
                if (guiWheelDrag) WheelPick(new Vector2((e.mousePosition.x - wheel.x)/s, 1 - (e.mousePosition.y - wheel.y)/s));
                else PickColour(hue, saturation, (e.mousePosition.x - rail.x)/s);
                e.Use();
            }
            if (e.type == EventType.MouseUp) guiWheelDrag = guiValueDrag = false;
        }

        /// <summary>
        /// Static hook that restyles tags only when a current instance exists, has not failed and
        /// has a core.
        /// </summary>
        static void TagsStyled() { TormeroUpgrade s = Current; if (s != null && !s.failed && s.core != null) s.StyleTags(); }

        /// <summary>
        /// Looks up an instance field first and then a property on the object's runtime type,
        /// public or not; it returns null for a null object or when neither member is found.
        /// </summary>
        object MemberValue(object obj, string name)
        {
            if (obj == null) return null;
            Type t = obj.GetType();
            FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) return f.GetValue(obj);
            PropertyInfo p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return p == null ? null : p.GetValue(obj, null);
        }

        /// <summary>
        /// monoAttempted is set before the search, so the OS font list is scanned only once; if
        /// neither font is installed, monoFont stays null and no retry happens.
        /// </summary>
        void EnsureMonoFont()
        {
            if (monoAttempted) return; monoAttempted = true;
            foreach (string fontName in Font.GetOSInstalledFontNames())
                if (fontName == "Consolas" || fontName == "Courier New") { monoFont = Font.CreateDynamicFontFromOSFont(fontName, 64); return; }
        }

        void StyleTags() => StyleReadableTags();

        /// <summary>
        /// Desktop versions of the tag cards; the font and scale are written back only when the
        /// control's value actually changes.
        /// </summary>
        void DrawTagOptions()
        {
            Toggle(tagBold, "Bold names");
            Toggle(tagPlatform, "Game-reported platform labels and icons");
            Toggle(tagPlayerColour, "Use each player's colour");
            Toggle(localFps, "Show your own FPS on the hologram");
            Toggle(clientBadge, "Show your TORMERO badge");
            int font = GUILayout.SelectionGrid(tagFont.Value, new[] { "Default font", "Monospace" }, 2);
            if (font != tagFont.Value) tagFont.Value = font;
            float newScale = Slider("Name-tag size", tagScale.Value, .6f, 1.6f); if (newScale != tagScale.Value) tagScale.Value = newScale;
        }

        /// <summary>
        /// Five card rows step down by .087 from .24, landing at .24, .153, .066, -.021 and -.108.
        /// </summary>
        void BuildWindPanel()
        {
            float y = .24f, step = .087f;
            MenuCard("WIND", windEnabled.Value ? "ON" : "OFF", -.17f, y, () => Flip(windEnabled), .062f);
            // The preset cycles 0 to 2 and overwrites strength with .20, .50 or .85 and density
            // with the preset index, so picking a preset resets both.
            MenuCard("PRESET", "BREEZE,FOREST,GUSTS".Split(',')[windPreset], .17f, y, () => { windPreset = (windPreset + 1) % 3; windStrength.Value = new[]{.20f,.50f,.85f}[windPreset]; windDensity.Value = windPreset; Call(core, "BuildMenu"); }, .062f);
            y -= step;
            // Strength steps by .1 and wraps to .1, not 0, after about 1.0.
            MenuCard("STRENGTH", Mathf.RoundToInt(windStrength.Value * 100) + "%", -.17f, y, () => { windStrength.Value = windStrength.Value >= .99f ? .1f : windStrength.Value + .1f; Call(core, "BuildMenu"); }, .062f);
            // Heading steps by 45 degrees, and % 360 keeps it between 0 and 315.
            MenuCard("DIRECTION", windHeading.Value.ToString("0") + "°", .17f, y, () => { windHeading.Value = (windHeading.Value + 45) % 360; Call(core, "BuildMenu"); }, .062f);
            y -= step;
            MenuCard("PARTICLES", "LOW,MEDIUM,HIGH".Split(',')[windDensity.Value], -.17f, y, () => { windDensity.Value = (windDensity.Value + 1) % 3; Call(core, "BuildMenu"); }, .062f);
            MenuCard("WIND AUDIO", windAudio.Value ? "ON" : "OFF", .17f, y, () => Flip(windAudio), .062f);
            y -= step;
            MenuCard("WIND VOLUME", Mathf.RoundToInt(windVolume.Value * 100) + "%", -.17f, y, () => { windVolume.Value = windVolume.Value >= .99f ? 0 : windVolume.Value + .1f; Call(core, "BuildMenu"); }, .062f);
            MenuCard("FOG WISPS", windFog.Value ? "ON" : "OFF", .17f, y, () => Flip(windFog), .062f);
            y -= step;
            MenuCard("FOLIAGE DRIFT", windLeaves.Value ? "ON" : "OFF", -.17f, y, () => Flip(windLeaves), .062f);
            MenuCard("YOUR FPS", localFps.Value ? "ON" : "OFF", .17f, y, () => Flip(localFps), .062f);
            Text("COSMETIC ONLY / VISIBLE TO YOU", Read<GameObject>(core, "content").transform, new Vector3(0,-.23f,0), .015f);
        }

        /// <summary>
        /// Slider and grid results are assigned on every GUI call, even when unchanged.
        /// </summary>
        void DrawWindOptions()
        {
            GUILayout.Label("LOCAL ATMOSPHERE");
            Toggle(windEnabled, "Cosmetic wind"); Toggle(windAudio, "Wind ambience"); Toggle(windFog, "Fog wisps"); Toggle(windLeaves, "Foliage flecks");
            windStrength.Value = Slider("Wind strength", windStrength.Value, 0, 1); windVolume.Value = Slider("Wind volume", windVolume.Value, 0, 1);
            windDensity.Value = GUILayout.SelectionGrid(windDensity.Value, new[] { "Low particles", "Medium", "High" }, 3);
            GUILayout.Label("Wind direction: " + windHeading.Value.ToString("0") + "°"); windHeading.Value = GUILayout.HorizontalSlider(windHeading.Value, 0, 360); GUILayout.Space(8);
        }

        /// <summary>
        /// Creates 48 pieces under a root in core's world, alternating wisps (even indices) and
        /// leaf flecks (odd indices). Each gets a random offset in a box of -4 to 4 on x and z and
        /// -1 to 2.5 on y, and a looping non-spatial audio source starts silent with a generated
        /// noise clip.
        /// </summary>
        void CreateWind()
        {
            windRoot = Node("TORMERO local atmosphere", Read<GameObject>(core, "world").transform, Vector3.zero);
            windMaterial = Glass(new Color(.75f,.83f,.90f,.10f));
            windBits = new Transform[48]; windOffsets = new Vector3[48];
            for (int i = 0; i < 48; i++)
            {
                Vector3 size = i % 2 == 0 ? new Vector3(.28f,.012f,.002f) : new Vector3(.025f,.012f,.003f);
                windBits[i] = Box(i % 2 == 0 ? "Wisp" : "Leaf fleck", windRoot.transform, Vector3.zero, size, windMaterial).transform;
                windOffsets[i] = new Vector3(RandomWind(-4,4), RandomWind(-1,2.5f), RandomWind(-4,4));
            }
            windSource = gameObject.AddComponent<AudioSource>(); windSource.playOnAwake = false; windSource.loop = true; windSource.spatialBlend = 0; windSource.volume = 0;
            // 44100 * 3 samples played at the 22050 Hz clip rate give a six-second loop.
            float[] data = new float[44100 * 3]; float previous = 0;
            for (int i = 0; i < data.Length; i++)
            {
                // A one-pole low-pass that keeps 97% of the previous sample and adds 3% fresh
                // noise, turning white noise into a softer rumble.
                previous = previous * .97f + ((float)windRandom.NextDouble() * 2 - 1) * .03f;
                // The envelope runs one sine period over the clip, between .3 and 1.0, and is .65
                // at both ends.
                float wave = .65f + .35f * Mathf.Sin(i / (float)data.Length * Mathf.PI * 2);
                data[i] = previous * wave;
            }
            // Crossfades the last 512 samples toward the first 512, with the weight rising from 0
            // to 1, to soften the jump when the loop restarts.
            for (int i = 0; i < 512; i++) { float a = i / 511f; data[data.Length - 512 + i] = Mathf.Lerp(data[data.Length - 512 + i], data[i], a); }
            windClip = AudioClip.Create("TORMERO wind", data.Length, 1, 22050, false); windClip.SetData(data, 0); windSource.clip = windClip;
        }

        /// <summary>
        /// Returns a uniform value from min up to, but not including, max.
        /// </summary>
        float RandomWind(float min, float max) { return min + (max - min) * (float)windRandom.NextDouble(); }

        void TickReferenceFeatures()
        {
            // Counts frames over windows of at least .5 seconds of unscaled time; 36 frames in .5
            // seconds gives 72 FPS.
            fpsFrames++; fpsElapsed += Time.unscaledDeltaTime;
            if (fpsElapsed >= .5f) { localFrameRate = fpsFrames / fpsElapsed; fpsElapsed = 0; fpsFrames = 0; }
            if (liveReadout != null)
            {
                string status = Read<string>(core, "status") ?? "";
                liveReadout.text = (clientBadge.Value ? "TORMERO  /  " : "") + (localFps.Value ? localFrameRate.ToString("0") + " FPS  /  " : "") + Short(status, 38);
            }
            // Live accent refresh for the existing glass materials
            if (menuGlass != null) { Color c = AccentColour(); SetColor(menuGlass, new Color(c.r,c.g,c.b,menuOpacity.Value)); SetColor(ringGlass, new Color(c.r,c.g,c.b,.75f)); }
            // The wind objects are created the first frame wind is on; turning it off later only
            // deactivates them.
            if (windEnabled.Value && windRoot == null) CreateWind();
            if (windRoot == null) return;
            // Wind hides while core reports photoBusy, or while focusMode or cleanCapture is set.
            bool active = windEnabled.Value && !Read<bool>(core, "photoBusy") && !focusMode && !cleanCapture;
            windRoot.SetActive(active);
            // Target volume is windVolume * .40, and the level moves by .5 per second, so rising
            // from 0 to .40 takes .8 seconds.
            float targetAudio = active && windAudio.Value ? windVolume.Value * .40f : 0;
            windSource.volume = Mathf.MoveTowards(windSource.volume, targetAudio, Time.unscaledDeltaTime * .5f);
            if (targetAudio > 0 && !windSource.isPlaying) windSource.Play();
            // Pauses only once the fade has dropped below .001, so the fade-out can be heard
            // before playback stops.
            if (targetAudio <= 0 && windSource.volume < .001f && windSource.isPlaying) windSource.Pause();
            Transform head = Read<Transform>(core, "head");
            // The root follows the head's position, so the offsets are relative to the head.
            if (!active || head == null) return;
            windRoot.transform.position = head.position;
            float r = windHeading.Value * Mathf.Deg2Rad;
            // Speed runs from .12 to 1.92 units per second as strength goes from 0 to 1, with a
            // slight upward drift; heading 0 blows toward +z and 90 toward +x.
            Vector3 wind = new Vector3(Mathf.Sin(r), .02f, Mathf.Cos(r)) * (.12f + windStrength.Value * 1.8f);
            // Density 0, 1 and 2 shows 16, 32 and 48 pieces.
            int visible = (windDensity.Value + 1) * 16;
            for (int i = 0; i < windBits.Length; i++)
            {
                // Even indices (wisps) follow the fog toggle, and odd indices (flecks) follow the
                // foliage toggle.
                bool use = i < visible && (i % 2 == 0 ? windFog.Value : windLeaves.Value);
                windBits[i].gameObject.SetActive(use);
                if (!use) continue;
                windOffsets[i] += wind * Time.unscaledDeltaTime;
                Vector3 o = windOffsets[i];
                // Wraps x and z within -4 to 4 and resets y to -1 once it passes 2.5; x 4.1
                // becomes -3.9.
                o.x = Mathf.Repeat(o.x + 4, 8) - 4; o.z = Mathf.Repeat(o.z + 4, 8) - 4; if (o.y > 2.5f) o.y = -1;
                windOffsets[i] = o; windBits[i].localPosition = o;
                windBits[i].localRotation = Quaternion.Euler(0, windHeading.Value, Mathf.Sin(Time.unscaledTime + i) * 18);
                // Hides any piece within 1.8 units (1.8 squared is 3.24) of the head, overriding
                // the activation set above.
                windBits[i].gameObject.SetActive(o.sqrMagnitude > 3.24f);
            }
        }

        /// <summary>
        /// Destroys the wind objects and clears the mesh and tag caches; Unity treats destroyed
        /// objects as null, so the next tick can rebuild the wind if it is still enabled.
        /// </summary>
        void CleanupReferenceWorld()
        {
            angularMeshes.Clear();
            if (windRoot != null) UnityEngine.Object.Destroy(windRoot);
            if (windSource != null) UnityEngine.Object.Destroy(windSource);
            if (windClip != null) UnityEngine.Object.Destroy(windClip);
            wheelMarker = valueMarker = null;
            tagBaseScales.Clear(); tagBaseFonts.Clear();
        }

        /// <summary>
        /// Destroys the shared assets that CleanupReferenceWorld leaves alive.
        /// </summary>
        void DestroyReferenceAssets()
        {
            if (wheelTexture != null) UnityEngine.Object.Destroy(wheelTexture);
            if (circleMesh != null) UnityEngine.Object.Destroy(circleMesh);
            if (monoFont != null) UnityEngine.Object.Destroy(monoFont);
        }

        /// <summary>
        /// Returns the eight corners of a chamfered rectangle, counter-clockwise from the bottom
        /// edge; each corner cut is cut * width across and cut * height up, so width 1 with cut .1
        /// gives a bottom edge from -.4 to .4.
        /// </summary>
        Vector3[] AngularPoints(float width, float height, float cut, float z)
        {
            float x = width*.5f, y = height*.5f, chamfer = width*cut, drop = height*cut;
            return new[] { new Vector3(-x+chamfer,-y,z), new Vector3(x-chamfer,-y,z), new Vector3(x,-y+drop,z), new Vector3(x,y-drop,z), new Vector3(x-chamfer,y,z), new Vector3(-x+chamfer,y,z), new Vector3(-x,y-drop,z), new Vector3(-x,-y+drop,z) };
        }

        /// <summary>
        /// Builds one unit mesh per cut value and caches it; each plate scales its face to the
        /// requested size and draws its own rim strokes.
        /// </summary>
        GameObject AngularPlate(string name, Transform parent, Vector3 position, float width, float height, float cut = .1f)
        {
            GameObject g = Node(name, parent, position);
            Mesh mesh;
            if (!angularMeshes.TryGetValue(cut, out mesh) || mesh == null)
            {
                // Vertex 0 is the centre and vertices 1 to 8 form the outline; the uv adds .5 to
                // shift -.5..5 into 0..1.
                Vector3[] outer = AngularPoints(1,1,cut,0); Vector3[] vertices = new Vector3[9]; Vector2[] uv = new Vector2[9]; uv[0]=new Vector2(.5f,.5f);
                for(int i=0;i<8;i++){vertices[i+1]=outer[i];uv[i+1]=new Vector2(outer[i].x+.5f,outer[i].y+.5f);}
                // Eight fan triangles each join the centre with two neighbouring outline vertices;
                // (i + 1) % 8 + 1 makes the last triangle wrap back to vertex 1.
                int[] tri=new int[24]; for(int i=0;i<8;i++){tri[i*3]=0;tri[i*3+1]=(i+1)%8+1;tri[i*3+2]=i+1;}
                // The mesh is stored both in the cut cache and in ownedMeshes.
                mesh=new Mesh(){name="TORMERO chamfered glass",vertices=vertices,uv=uv,triangles=tri}; mesh.RecalculateNormals(); mesh.RecalculateBounds(); angularMeshes[cut]=mesh; ownedMeshes.Add(mesh);
            }
            // The glass face sits at z .025, behind the rim strokes at .018.
            GameObject face=Node("Glass",g.transform,new Vector3(0,0,.025f)); face.transform.localScale=new Vector3(width,height,1); face.AddComponent<MeshFilter>().sharedMesh=mesh; face.AddComponent<MeshRenderer>().sharedMaterial=menuGlass;
            // Draws two outlines: the outer one at full size with width .0021, and an inner one
            // inset by .009 with width .0008; copying the first point to the end closes each loop.
            foreach (float inset in new[] { 0f, .009f }) { Vector3[] rim=AngularPoints(width-inset*2,height-inset*2,cut,.018f),closed=new Vector3[9]; System.Array.Copy(rim,closed,8); closed[8]=rim[0]; Stroke(g.transform,closed,inset==0?.0021f:.0008f); }
            return g;
        }

        void FitAngularLabel(TextMesh label, float maximum)
        {
            // Scales the label down uniformly when its rendered width, the local bounds times the
            // x scale, exceeds the maximum, and never enlarges it; width .3 against a maximum of
            // .2 scales it by two thirds.
            Bounds b = label.GetComponent<MeshRenderer>().localBounds; float width=b.size.x * label.transform.localScale.x; if(width>maximum)label.transform.localScale*=maximum/width;
        }
    }
}
