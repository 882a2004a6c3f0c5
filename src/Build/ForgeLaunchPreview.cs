/*
 * Draws the predicted flight arcs of launch pads, scout cannons and launch effect zones with
 * LineRenderers, and only while editor mode is active. Ensure creates one hidden, persistent
 * instance on demand, which refreshes five times a second by unscaled time. Each refresh first
 * rebuilds abilities from their specs so edits show at once. It then draws one arc per source at a
 * running index, growing a pool of arc and landing-mark pairs as needed, and finally hides every
 * pooled entry above the last index used. The points of each arc come from ForgeFlight.Predict,
 * written into one shared 400-point buffer.
 */
namespace LorviNex.Build
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using LorviNex.Build.Items;
    using LorviNex.Editor;
    using LorviNex.Format;

    /// <summary>
    /// Die Flugkurve vor dem Schuss: Bodenplatten, Scout-Kanonen und Wirkzonen.
    /// IMGUI kann keine Linien, das hier ist LineRenderer in der Spielszene.
    /// </summary>
    internal sealed class ForgeLaunchPreview : MonoBehaviour
    {
        /// <summary>
        /// Single preview instance; Ensure creates another only when this is null or destroyed.
        /// </summary>
        private static ForgeLaunchPreview _inst;
        private readonly List<LineRenderer> _lines = new List<LineRenderer>();
        private readonly List<GameObject> _marks = new List<GameObject>();
        /// <summary>
        /// Shared by every Draw call; Predict writes into it and returns how many points it used.
        /// </summary>
        private readonly Vector3[] _pts = new Vector3[400];
        private float _next;
        /// <summary>
        /// Created once and shared by every pooled line and mark.
        /// </summary>
        private static Material _arcMat, _markMat;

        internal static void Ensure()
        {
            if (_inst) return;
            // HideAndDontSave keeps the object out of the hierarchy and out of saves, and
            // DontDestroyOnLoad keeps it across scene loads.
            GameObject go = new GameObject("LorviNex_LaunchPreview") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            _inst = go.AddComponent<ForgeLaunchPreview>();
        }

        private void Update()
        {
            // Nur im Editor: die Kurve ist ein Planungshilfsmittel.
            if (!EditorMode.Active) { Hide(0); return; }
            // Throttle: a refresh at 3.0 s sets the next one to 3.2 s, and pausing time-scale does
            // not stop it.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.2f;
            // Counts the arcs drawn; its final value is the first pool index to hide.
            int n = 0;
            try
            {
                // Werte aus der Spezifikation neu ziehen, damit Änderungen sofort sichtbar sind.
                foreach (ForgeLaunchPad p in ForgeLaunchPad.All)
                    if (p && p.Spec != null) p.Def = ForgeLaunch.ToAbility(p.Spec, false);
                // Iterates over a copy because the loop removes destroyed cannons and
                // ConfigureCannon writes back into the same dictionary.
                foreach (KeyValuePair<ScoutCannon, LaunchSpec> cp in new List<KeyValuePair<ScoutCannon, LaunchSpec>>(ForgeLaunchPad.MapCannons))
                {
                    if (!cp.Key) { ForgeLaunchPad.MapCannons.Remove(cp.Key); continue; }
                    ForgeLaunchPad.ConfigureCannon(cp.Key, cp.Value);
                }

                // 1) Bodenplatten
                foreach (ForgeLaunchPad p in ForgeLaunchPad.All)
                {
                    if (!p || !p.isActiveAndEnabled || p.Def == null) continue;
                    // Pad arcs start 1 m above the centre of the top face.
                    Draw(n++, p.Top, p.Dir * p.Def.Force, p.Def);
                }

                // 2) Kanonen
                foreach (KeyValuePair<ScoutCannon, AbilityDef> kv in ForgeItemNet.Cannons)
                {
                    ScoutCannon c = kv.Key;
                    if (!c || !c.isActiveAndEnabled) continue;
                    Transform mdl = c.transform.Find("Cannon");
                    if (!mdl) continue;
                    // Cannon arcs start 0.8 m along the barrel, with the velocity along the
                    // barrel's forward axis.
                    Draw(n++, mdl.position + mdl.forward * 0.8f, mdl.forward * kv.Value.Force, kv.Value);
                }

                // 3) Wirkzonen mit Abschuss
                foreach (ForgeEffectZone z in ForgeEffectZone.Active)
                {
                    if (!z || z.Effects == null) continue;
                    foreach (EffectSpec fx in z.Effects)
                    {
                        if (fx == null || fx.Kind != "launch") continue;
                        AbilityDef ad = ForgeLaunch.ToAbility(fx.Launch, false);
                        Bounds b = z.Bounds;
                        // Zone arcs start 1 m above the centre of the bottom of the zone bounds.
                        Draw(n++, new Vector3(b.center.x, b.min.y + 1f, b.center.z), ForgeLaunch.ZoneDirection(fx) * ad.Force, ad);
                    }
                }
            }
            catch (Exception e) { Plugin.Trace("[Forge] Abschuss-Vorschau: " + e.Message); }
            // Runs after the try, so after an exception the arcs drawn so far stay visible and the
            // rest are hidden.
            Hide(n);
        }

        // ---- Rendering --------------------------------------------------------------

        private void Draw(int i, Vector3 start, Vector3 velocity, AbilityDef d)
        {
            while (_lines.Count <= i) Make();
            // Make always adds a line and a mark together, so _marks[i] exists whenever _lines[i]
            // does.
            LineRenderer lr = _lines[i];

            bool hit;
            Vector3 landing;
            // Returns the number of points used; hit and landing report whether and where a
            // surface was struck.
            int act = ForgeFlight.Predict(start, velocity, d.FlightGravity, _pts, out landing, out hit,
                ForgeLaunch.DragAfter(d, velocity.magnitude));
            lr.positionCount = act;
            lr.SetPositions(_pts);
            if (!lr.gameObject.activeSelf) lr.gameObject.SetActive(true);
            // The landing mark is shown only when the arc hits something.
            _marks[i].SetActive(hit);
            if (hit) _marks[i].transform.position = landing;
        }

        private void Make()
        {
            GameObject go = new GameObject("ForgeLaunchArc");
            DontDestroyOnLoad(go);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.widthMultiplier = 0.15f;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            if (!_arcMat) _arcMat = ForgeVfx.Solid(new Color(1f, 0.85f, 0.3f)); // deutlich, aber nicht vordergründig
            if (!_markMat) _markMat = ForgeVfx.Solid(new Color(1f, 0.5f, 0.2f));
            lr.sharedMaterial = _arcMat;

            GameObject mark = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            mark.name = "ForgeLaunchLanding";
            // The collider is removed so the marker takes no part in physics or raycasts.
            Destroy(mark.GetComponent<Collider>());
            // A flat disc 1.6 m across.
            mark.transform.localScale = new Vector3(1.6f, 0.03f, 1.6f);
            mark.GetComponent<Renderer>().sharedMaterial = _markMat;
            DontDestroyOnLoad(mark);
            // Stays hidden until a Draw call with a hit shows it.
            mark.SetActive(false);

            _lines.Add(lr);
            _marks.Add(mark);
        }

        private void Hide(int from)
        {
            // Hide(0) hides the whole pool, as Update does outside editor mode.
            for (int j = from; j < _lines.Count; j++)
            {
                // Skips entries that were destroyed and leaves already hidden ones alone.
                if (_lines[j] && _lines[j].gameObject.activeSelf) _lines[j].gameObject.SetActive(false);
                if (_marks[j] && _marks[j].activeSelf) _marks[j].SetActive(false);
            }
        }
    }
}
