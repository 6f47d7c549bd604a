/*
 * A BepInEx plugin that depends on com.tormero.mod. It adds a TormeroUpgrade component and, every
 * half second, finds a desk through the dependency plugin's "desk" field and stretches the desk's
 * leg meshes down to the floor found by raycasts. Each leg's local pose is stored once, restored
 * before every fit and restored again when the plugin is destroyed. TormeroUpgrade runs a photo
 * countdown coroutine and rewrites a window title string in patched instructions. InteractionRules
 * holds pure geometry and mapping helpers, and TouchLatch gates entry so that it fires once per
 * approach.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Tormero;

namespace TormeroDeskFix
{
    [BepInPlugin("com.tormero.deskfix", "TORMERO Experience & Ground Support", "1.7.0")]
    [BepInDependency("com.tormero.mod", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class DeskFix : BaseUnityPlugin
    {
        /// <summary>
        /// A Leg holds the leg's transform and the local position and scale it had when found, the
        /// base that every Fit restores before measuring.
        /// </summary>
        private sealed class Leg { public Transform t; public Vector3 position, scale; }
        private readonly List<Leg> legs = new List<Leg>();
        private Transform desk;
        /// <summary>
        /// Unscaled time before which Update does nothing, so the search and fitting run at most
        /// every 0.5 s.
        /// </summary>
        private float refresh;
        private Type tormero;
        /// <summary>
        /// Makes the no-legs warning appear once, although FindLegs runs again on every throttled
        /// tick while no legs are found.
        /// </summary>
        private bool warned;

        internal void UpgradeError(string message) { Logger.LogError(message); }

        private void Awake()
        {
            // A failure is caught and logged so that the upgrade component and desk fitting still
            // start.
            try { GrabFix.Install(); } catch(Exception x) { Logger.LogError("Grip patch failed: " + x); }
            gameObject.AddComponent<TormeroUpgrade>();
            tormero = typeof(Tormero.TormeroPlugin);
            Logger.LogInfo("TORMERO integrated upgrade 1.1.0 loaded; existing desk position preserved.");
        }

        private void Update()
        {
            if(Time.unscaledTime < refresh) return;
            refresh = Time.unscaledTime + .5f;
            if(desk == null)
            {
                // The field is read by reflection, including non-public fields; if it is absent,
                // this tick ends and the lookup is retried 0.5 s later.
                var field = tormero.GetField("desk", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if(field == null) return;
                // FindObjectsOfTypeAll also returns inactive objects; the first instance whose
                // field resolves to a transform is used.
                foreach(var o in Resources.FindObjectsOfTypeAll(tormero))
                {
                    var value = field.GetValue(o);
                    // The field may hold a GameObject, a Component or a Transform; each is reduced
                    // to a Transform, and any other value gives null.
                    GameObject go = value as GameObject; Component c = value as Component; Transform t = go != null ? go.transform : c != null ? c.transform : value as Transform;
                    if(t != null) { desk = t; FindLegs(); break; }
                }
            }
            // While the desk is inactive the legs keep their last fitted pose.
            if(desk == null || !desk.gameObject.activeInHierarchy) return;
            if(legs.Count == 0)
            {
                // Desk can be prefab-instantiated after plugin lookup.
                FindLegs();
                return;
            }
            // Every leg is refitted on each tick, so changes to the floor under the desk are
            // picked up.
            foreach(Leg leg in legs) Fit(leg);
        }

        private void FindLegs()
        {
            // Cleared first so that repeated searches don't add the same leg twice.
            legs.Clear();
            // Inactive children are included; for example, a local scale of (0.1, 0.5, 0.1) passes
            // the test below, while (0.3, 0.5, 0.1) fails because 0.5 is not above 0.6.
            foreach(MeshRenderer mr in desk.GetComponentsInChildren<MeshRenderer>(true))
            {
                string name = mr.gameObject.name.ToLowerInvariant();
                var t = mr.transform;
                // A leg must be more than twice as tall as it is wide on both x and z, by local
                // scale. Names starting with tormerogroundleg are left out.
                if(name.Contains("leg") && !name.StartsWith("tormerogroundleg") && t.localScale.y > t.localScale.x * 2f && t.localScale.y > t.localScale.z * 2f)
                    legs.Add(new Leg { t = t, position = t.localPosition, scale = t.localScale });
            }
            if(legs.Count == 0 && !warned) { warned = true; Logger.LogWarning("No vertical desk leg meshes found; leaving desk unchanged rather than guessing corners."); }
        }

        /// <summary>
        /// Walks from t up through its parents and returns true if any of them, t included, has a
        /// component with one of three type names; Fit uses it to ignore hits on player rigs.
        /// </summary>
        private static bool Player(Transform t)
        {
            while(t != null)
            {
                foreach(var c in t.GetComponents<Component>()) if(c != null) { string type = c.GetType().Name; if(type == "GTPlayer" || type == "GorillaTagger" || type == "VRRig") return true; }
                t = t.parent;
            }
            return false;
        }

        private void Fit(Leg leg)
        {
            if(leg.t == null) return;
            var parent = leg.t.parent;
            // Restore source scale temporarily, then ratio-scale by measured floor contact.
            // Restoring first avoids accumulating contractions.
            leg.t.localPosition = leg.position; leg.t.localScale = leg.scale;
            var filter = leg.t.GetComponent<MeshFilter>();
            if(filter == null || filter.sharedMesh == null) return;
            var b = filter.sharedMesh.bounds;
            // The top of the mesh bounds in the leg's local space: centred on x and z, at the
            // maximum y.
            Vector3 topLocal = new Vector3(b.center.x, b.max.y, b.center.z);
            Vector3 top = leg.t.TransformPoint(topLocal);
            // The ray starts 2 cm above the top and reaches 4 m down; the mask ~4 drops layer 2,
            // Unity's Ignore Raycast layer, and trigger colliders are skipped.
            var hits = Physics.RaycastAll(top + Vector3.up * .02f, Vector3.down, 4f, ~4, QueryTriggerInteraction.Ignore);
            // RaycastAll gives no order, so sorting by distance makes the first accepted hit the
            // nearest one.
            Array.Sort(hits, (a,c) => a.distance.CompareTo(c.distance));
            foreach(var hit in hits)
            {
                // Skips the desk and its children, players, surfaces steeper than about 60 degrees
                // (normal y below 0.5) and hits less than 2.5 cm below the top.
                if(hit.transform == desk || hit.transform.IsChildOf(desk) || Player(hit.transform) || hit.normal.y < .5f || hit.point.y >= top.y - .025f) continue;
                float current = top.y - hit.point.y;
                // A floor more than 2.5 m below leaves the leg at its restored pose.
                if(current > 2.5f) return;
                // The unscaled world height, for example a mesh 1 tall under a parent with lossy y
                // 0.8 gives 0.8; a floor 1.2 below the top then gives scale y 1.5, and 1 × 1.5 ×
                // 0.8 = 1.2.
                float source = b.size.y * Mathf.Abs(parent.lossyScale.y);
                if(source < .0001f) return;
                var nextScale = leg.scale; nextScale.y = current / source; leg.t.localScale = nextScale;
                // Keep the top where it was after scaling.
                leg.t.position += top - leg.t.TransformPoint(topLocal);
                return;
            }
        }

        private void OnDestroy()
        {
            GrabFix.Uninstall();
            // Puts every surviving leg back to its stored pose when the plugin unloads.
            foreach(var leg in legs) if(leg.t != null) { leg.t.localPosition = leg.position; leg.t.localScale = leg.scale; }
        }
    }

    public sealed partial class TormeroUpgrade : MonoBehaviour
    {
        [Serializable] public struct GhostFrame { public float time; public Vector3 head, left, right; public Quaternion rotation; }
        /// <summary>
        /// None is another name for Docked and shares its value.
        /// </summary>
        private enum TrickState { Docked, None = Docked, Held, Flying, Returning, Summoning }

        private UnityEngine.Coroutine PhotoCountdown()
        {
            return StartCoroutine(CountdownPhoto());
        }

        private System.Collections.IEnumerator CountdownPhoto()
        {
                // Returns at once if a countdown is already running or the core reports a photo in
                // progress, so captures don't overlap.
                if(photoCountdown || Read<bool>(core,"photoBusy")) yield break;
                photoCountdown=true; try
                {
                    if(countdownOn.Value)
                    {
                        var world=Read<GameObject>(core,"world").transform;
                        // The label shows the ceiling of the seconds left, so 2.4 s left shows 3,
                        // and it is moved 0.8 m in front of the head each frame.
                        countdownLabel=Text("3",world,Vector3.zero,.14f); float done=Time.unscaledTime+3;
                        while(Time.unscaledTime<done)
                        {
                            var head=Read<Transform>(core,"head");
                            if(head!=null){countdownLabel.transform.position=head.position+head.forward*.8f;countdownLabel.transform.rotation=head.rotation;}
                            countdownLabel.text=Mathf.CeilToInt(done-Time.unscaledTime).ToString(); yield return null;
                        }
                        Destroy(countdownLabel.gameObject); countdownLabel=null;
                    }
                    // The capture mode is applied, and one frame passes before the photo pass
                    // starts.
                    cleanCapture=true; ApplyExtrasVisibility(); yield return null;
                    System.Collections.IEnumerator pass;
                    // photoPass is true only while Call returns the enumerator, not while that
                    // enumerator runs; the result is cast to IEnumerator.
                    photoPass=true; try{pass=(System.Collections.IEnumerator)Call(core,"Photo");}finally{photoPass=false;}
                    yield return StartCoroutine(pass);
                }
                finally
                {
                    // The flags, the label and the menu state are reset here even if the countdown
                    // or the pass throws.
                    cleanCapture=false;photoCountdown=false;
                    if(countdownLabel!=null)Destroy(countdownLabel.gameObject);countdownLabel=null;
                    if(menu!=null)menu.SetActive(!focusMode&&Read<bool>(core,"menuOpen"));
                }
        }

        /// <summary>
        /// A Harmony transpiler that replaces any string operand containing "|  V to close" with a
        /// fixed title and passes all other instructions through unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> WindowTitle(IEnumerable<CodeInstruction> instructions)
        {
            foreach(var i in instructions)
            {
                if(i.operand is string text && text.Contains("|  V to close")) i.operand = "TORMERO 1.7  |  V to close";
                yield return i;
            }
        }
    }
}

namespace TormeroDeskFix
{
    internal static class InteractionRules
    {
        internal static bool CrossedHoop(float ax, float ay, float az, float bx, float by, float bz, float radius)
        {
            // Requires a downward crossing of y = 0, with a above and b at or below it; a=(0,1,0),
            // b=(2,-1,0) gives amount 0.5, x 1, and a hit only if radius exceeds 1.
            if(ay <= 0f || by > 0f || by >= ay) return false;
            float amount = ay / (ay - by);
            float x = ax + (bx - ax) * amount, z = az + (bz - az) * amount;
            return x*x + z*z < radius*radius;
        }

        internal static float ReadableChannel(float channel)
        {
            if(float.IsNaN(channel) || float.IsInfinity(channel)) return 1f;
            // Maps 0..1 onto 0.72..1, so 0.5 gives 0.86; values outside 0..1 are clamped, and NaN
            // or infinity give 1.
            return 0.72f + 0.28f * Math.Max(0f, Math.Min(1f, channel));
        }

        internal static string PlatformLabel(string raw)
        {
            if(string.IsNullOrWhiteSpace(raw)) return "UNAVAILABLE";
            // Input is trimmed and lower-cased before matching, and unknown values give OTHER.
            string v = raw.Trim().ToLowerInvariant();
            if(v == "steam" || v == "steamvr") return "STEAM";
            if(v == "quest" || v == "quest1" || v == "quest2" || v == "quest3" || v == "quest3s" || v == "android" || v == "meta quest" || v == "oculus quest") return "QUEST";
            if(v == "oculus" || v == "meta") return "META";
            if(v == "rift" || v == "oculuspc") return "META PC";
            return "OTHER";
        }

        internal static void WheelColour(float u, float v, out float hue, out float saturation)
        {
            // Centres u and v on -1..1; the hue is the angle as a fraction of a turn and the
            // saturation is the clamped radius, so u 0.5, v 1 gives hue 0.25 and saturation 1.
            float x=u*2f-1f, y=v*2f-1f;
            hue=(float)(Math.Atan2(y,x)/(Math.PI*2.0)); if(hue<0f)hue+=1f;
            saturation=Math.Min(1f,(float)Math.Sqrt(x*x+y*y));
        }

        internal static float NormalizedAxis(float coordinate, float size)
        {
            if(size<=0f)return .5f;
            // A coordinate centred on 0 is mapped to 0..1, so 0.25 in size 1 gives 0.75.
            return Math.Max(0f,Math.Min(1f,coordinate/size+.5f));
        }
        internal static bool TryPlaneDistance(float originZ, float directionZ, float maxDistance, out float distance)
        {
            distance=0f;
            // The origin must be no more than 0.04 past the plane and moving forward at over 0.03;
            // origin -0.2 with direction 0.5 gives distance 0.4.
            if(originZ>.04f||directionZ<=.03f)return false;
            distance=-originZ/directionZ;
            return distance>=0f&&distance<=maxDistance;
        }
        internal static bool InPad(float x,float y,float z,float width,float height,float padding,float front,float back)
        {
            // True inside the padded half-extents on x and y and between the front and back values
            // on z.
            return Math.Abs(x)<=width*.5f+padding&&Math.Abs(y)<=height*.5f+padding&&z>=front&&z<=back;
        }
        internal static bool FrontCrossing(float ax,float ay,float az,float bx,float by,float bz,float plane,out float x,out float y)
        {
            x=y=0f;
            // Only a forward crossing counts, with a before the plane and b on or past it; t is
            // the fraction of the segment at the plane.
            if(az>=plane||bz<plane||bz<=az)return false;
            float t=(plane-az)/(bz-az);x=ax+(bx-ax)*t;y=ay+(by-ay)*t;return true;
        }

        // Nearest pressed hand wins when both are within the radius.
        internal static int SelectHand(bool leftGrip,bool rightGrip,float leftDistance,float rightDistance,float radius)
        {
            // Returns 0 for left, 1 for right and -1 for neither; the left hand wins a tie in
            // distance.
            bool left=leftGrip&&leftDistance<radius;
            bool right=rightGrip&&rightDistance<radius;
            if(!left&&!right)return -1;
            return left&&(!right||leftDistance<=rightDistance)?0:1;
        }
    }

    internal sealed class TouchLatch
    {
        // A board launched beneath a pointer must not read as entry. The pointer
        // is eligible for control again only after it leaves the wider release zone.
        private bool blocked = true;
        internal void Reset() { blocked = true; }
        /// <summary>
        /// Returns true only on the first inside step after the pointer has left the release zone:
        /// leaving clears the block, entering fires once and sets it again, and staying inside
        /// returns false.
        /// </summary>
        internal bool Step(bool inside, bool withinReleaseZone)
        {
            if(!withinReleaseZone) blocked = false;
            if(!inside || blocked) return false;
            blocked = true;
            return true;
        }
    }
}
