/*
 * Tracks the local player's oxygen and shows it as a HUD bar, with air pockets that refill it
 * faster. ForgeAirPocket adds itself to a static list while enabled and spawns its own bubble
 * particles; Oxygen is created once by InWater and, every frame, tests the camera position against
 * ForgeLiquid.All and ForgeAirPocket.All. Underwater it drains the shared static Value and applies
 * Injury once it reaches zero; elsewhere it refills Value. The bar is built on first need, either
 * as a copy of the game's extra stamina bar or, if that fails, as a plain overlay canvas, and
 * Refresh then animates whichever one exists.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;
using Unity.Profiling;
using Newtonsoft.Json;
using Photon.Pun;
using ExitGames.Client.Photon;
using LorviNex.Bridge;

namespace LorviNex.Build
{
    /// <summary>
    /// Luftblase im Wasser: steckt ein Spieler den Kopf in diesen Bereich, füllt sich sein
    /// Sauerstoff wieder auf.
    /// </summary>
    internal sealed class ForgeAirPocket : MonoBehaviour
    {
        /// <summary>
        /// Kept current by OnEnable and OnDisable, so Oxygen.UpdateInner only scans pockets that
        /// are enabled.
        /// </summary>
        internal static readonly List<ForgeAirPocket> All = new List<ForgeAirPocket>();
        internal float Radius = 2f;

        void OnEnable() => All.Add(this);
        void OnDisable() => All.Remove(this);

        /// <summary>
        /// Compares squared distances to skip a square root, and the edge counts as inside: with
        /// Radius 2, a point exactly 2 units away is contained.
        /// </summary>
        internal bool Contains(Vector3 p) => (p - transform.position).sqrMagnitude <= Radius * Radius;

        // Ein Material und eine Luftblasen-Textur für ALLE Luftblasen – pro Blase neu gebaut
        // wären das viele Materialien.
        static Material _bubbleMat;

        /// <summary>
        /// Weicher Kreis mit hellem Rand, leicht gefüllter Mitte und Glanzpunkt, zur Laufzeit erzeugt.
        /// </summary>
        static Texture2D _bubble;
        /// <summary>
        /// Built on the first call and returned from the cache afterwards, so every pocket's
        /// material shares one texture.
        /// </summary>
        internal static Texture2D BubbleTexture()
        {
            if (_bubble != null) return _bubble;
            const int n = 32;
            _bubble = new Texture2D(n, n, TextureFormat.RGBA32, false);
            _bubble.wrapMode = TextureWrapMode.Clamp;
            _bubble.name = "LorviNex_Bubble";
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Maps pixel centres into -1..1. For x = 0 that gives (0.5/32)*2-1 = -0.96875.
                float u = ((x + 0.5f) / n) * 2f - 1f, v = ((y + 0.5f) / n) * 2f - 1f;
                float r = Mathf.Sqrt(u * u + v * v);
                // Ring an der Kante (weiß) + hell gebündelte Mitte + Glanzpunkt oben links.
                float rim = Mathf.Clamp01(1f - Mathf.Abs(r - 0.8f) / 0.18f);
                float core = r < 0.8f ? 0.18f : 0f;
                float sheen = Mathf.Clamp01(1f - Vector2.Distance(new Vector2(u, v), new Vector2(-0.35f, 0.35f)) / 0.2f);
                // Pixels past the unit circle, such as the corners, are fully transparent. Inside
                // it, the strongest of rim, core and sheen sets the alpha.
                float a = r > 1f ? 0f : Mathf.Max(rim, Mathf.Max(core, sheen));
                _bubble.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
            // Without Apply, the SetPixel changes stay on the CPU copy and never reach the GPU.
            _bubble.Apply();
            return _bubble;
        }

        /// <summary>
        /// Each call adds another particle child. The radius is raised to at least 0.5.
        /// </summary>
        internal void Configure(float radius)
        {
            Radius = Mathf.Max(0.5f, radius);

            // Eigenes Kindobjekt für die Partikel.
            var go = new GameObject("Blasen");
            go.transform.SetParent(transform, false);
            // Rotating -90 degrees about x turns the child's forward axis to point upward.
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            var ps = go.AddComponent<ParticleSystem>();
            // A freshly added system may already be playing, so it is stopped and cleared before
            // its modules are set up; Play at the end restarts it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var m = ps.main;
            m.loop = true;
            m.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.6f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.3f);
            m.startColor = new Color(0.85f, 0.95f, 1f, 0.75f);
            // In world space, bubbles already emitted stay where they are if the pocket moves.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.maxParticles = 200;

            var em = ps.emission;
            // Emission scales with size: Radius 2 gives 36 particles per second, still under the
            // 200 cap.
            em.rateOverTime = 18f * Radius;

            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            // Spawns inside 80% of the pocket radius.
            sh.radius = Radius * 0.8f;

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.3f;
            noise.frequency = 0.8f;

            // Material einmal bauen und für alle Blasen teilen.
            var r = go.GetComponent<ParticleSystemRenderer>();
            // The shader is looked up only while no shared material exists. If the shader is not
            // found, the renderer keeps its default material and the next Configure tries again.
            var sh2 = _bubbleMat == null ? Shader.Find("Universal Render Pipeline/Particles/Unlit") : null;
            if (sh2 != null)
            {
                var mat = new Material(sh2);
                // Sets up the material for URP transparency: _Surface 1 means transparent and
                // _Blend 0 means alpha blending. The keyword and the 3000 render queue are set
                // too, because the float properties alone do not switch the shader variant.
                mat.SetFloat("_Surface", 1f);
                mat.SetFloat("_Blend", 0f);
                mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                mat.SetInt("_ZWrite", 0);
                mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                mat.renderQueue = 3000;
                var tex = BubbleTexture();
                mat.mainTexture = tex;
                if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
                mat.color = new Color(0.9f, 0.97f, 1f, 0.8f);
                _bubbleMat = mat;
            }
            if (_bubbleMat != null) r.sharedMaterial = _bubbleMat;

            ps.Play();
        }
    }

    /// <summary>
    /// Sauerstoff-Anzeige als zweite Peak-Statusleiste: unter Wasser leert sie sich, ist sie
    /// leer, nimmt der Spieler Schaden; außerhalb des Wassers oder in einer Luftblase füllt
    /// sie sich wieder.
    ///
    /// Gebaut wird sie als Klon der Extra-Ausdauerleiste des Spiels, sonst als eigene
    /// schlichte Leiste im Sauerstoff-Ton.
    /// </summary>
    internal sealed class Oxygen : MonoBehaviour
    {
        /// <summary>
        /// Single instance created by InWater.
        /// </summary>
        static Oxygen _instance;
        static Sprite _bubbleIcon;
        /// <summary>
        /// Oxygen fraction, where 1 is full and 0 is empty. It is static, so it survives the
        /// component and is shared across code.
        /// </summary>
        internal static float Value = 1f;

        /// <summary>
        /// Creates the Oxygen object on the first call; later calls do nothing while it exists.
        /// </summary>
        internal static void InWater()
        {
            if (_instance == null) _instance = new GameObject("LorviNex_Oxygen").AddComponent<Oxygen>();
        }

        RectTransform _root, _outline, _back;
        Image _fillImg;
        Image _icon;
        Graphic _glow;
        /// <summary>
        /// _shown is the 0..1 unfold progress of the copied bar, and _cached is its smoothed fill
        /// width in UI units.
        /// </summary>
        float _shown, _cached;
        /// <summary>
        /// _want is the requested visibility. _vanilla is true once the copied stamina bar has been
        /// built.
        /// </summary>
        bool _want, _vanilla;
        StaminaBar _bar;

        // Notbau, falls die Peak-Leiste fehlt: ein eigener Balken im Sauerstoff-Ton.
        Canvas _canvas;
        Image _bg, _fill;

        void Update()
        {
            // Timing and memory measurement wrap the real update, and finally makes sure End runs
            // even if UpdateInner throws.
            var __dbgT0 = DebugFrames.Begin(); var __dbgM0 = DebugFrames.BeginMem();
            try { UpdateInner(); }
            finally { DebugFrames.End("Oxygen.Update", __dbgT0); DebugFrames.EndMem("Oxygen.Update", __dbgM0); }
        }

        void UpdateInner()
        {
            var ch = Character.localCharacter;
            var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;

            // With no living local character, no camera, or editor mode active, oxygen resets to
            // full and the bar is hidden.
            if (ch == null || ch.data == null || ch.data.dead || cam == null || Editor.EditorMode.Active)
            {
                Value = 1f;
                Show(false);
                return;
            }

            var eye = cam.transform.position;
            ForgeLiquid water = null;
            // The first liquid whose HeadUnder test accepts the eye position wins. Null entries
            // are skipped.
            foreach (var x in ForgeLiquid.All) if (x != null && x.HeadUnder(eye)) { water = x; break; }
            bool bubble = false;
            foreach (var b in ForgeAirPocket.All) if (b != null && b.Contains(eye)) { bubble = true; break; }

            // Im Wasser leert sie sich über OxygenSeconds; außerhalb füllt sie sich, in einer
            // Luftblase schneller.
            const float fillSeconds = 1.5f;
            float dt = Time.deltaTime;
            // Draining needs water and no pocket. With OxygenSeconds 10 and dt 0.02, Value drops
            // by 0.002 per frame and empties after 10 s. Refilling takes 1.5 s from empty, or 0.8
            // s inside a pocket.
            if (water != null && !bubble)
            {
                float drain = water.OxygenSeconds;
                if (drain > 0f) Value = Mathf.Max(0f, Value - dt / drain);
                // Injury is added at DrownRate per second for as long as Value stays at zero, even
                // when drain is not positive.
                if (Value <= 0f) ch.refs.afflictions.AdjustStatus(CharacterAfflictions.STATUSTYPE.Injury, water.DrownRate * dt, false);
            }
            else Value = Mathf.Min(1f, Value + dt / (bubble ? 0.8f : fillSeconds));

            // The 0.999 threshold hides the bar once it is essentially refilled.
            Show(Value < 0.999f);
            Refresh();
        }

        /// <summary>
        /// Build runs only when showing is first requested and neither bar variant exists yet.
        /// </summary>
        void Show(bool on)
        {
            _want = on;
            if (on && _root == null && _canvas == null) Build();
        }

        // Klont die Extra-Ausdauerleiste des Spiels; geht das nicht, gibt es einen eigenen
        // schlichten Balken.
        void Build()
        {
            // Uses the first StaminaBar found in the loaded scenes.
            _bar = Object.FindAnyObjectByType<StaminaBar>();
            var extra = _bar != null ? _bar.extraBar : null;
            if (extra != null && extra.parent != null)
            {
                try
                {
                    // The copy goes under the same parent and stays inactive until Refresh unfolds
                    // it.
                    var go = Object.Instantiate(extra.gameObject, extra.parent, false);
                    go.name = "LorviNex_OxygenBar";
                    go.SetActive(false);
                    _root = (RectTransform)go.transform;
                    // Places the copy directly after the extra bar in its parent's child order.
                    _root.SetSiblingIndex(extra.GetSiblingIndex() + 1);

                    // The Petrify child is removed from the copy.
                    var pet = _root.Find("Petrify");
                    if (pet != null) Destroy(pet.gameObject);
                    _outline = _root.Find("Outline") as RectTransform;
                    _back = _root.Find("Back") as RectTransform;
                    var fill = _back != null ? _back.Find("Stamina/Fill") : null;
                    _fillImg = fill != null ? fill.GetComponent<Image>() : null;
                    var glow = _back != null ? _back.Find("Stamina/Glow") : null;
                    _glow = glow != null ? glow.GetComponent<Graphic>() : null;

                    // Das Icon der geklonten Leiste wird zur Luftblase; als Kind der Wurzel folgt
                    // es dem Aufklappen der Leiste von selbst.
                    var iconSrc = _root.Find("Icon");
                    _icon = iconSrc != null ? iconSrc.GetComponent<Image>() : null;

                    // Without these three parts Refresh cannot work. The throw lands in the catch
                    // below, which removes the copy and falls back to the plain bar.
                    if (_outline == null || _back == null || _fillImg == null)
                        throw new System.Exception("Aufbau der Extra-Leiste unbekannt");

                    if (_icon != null)
                    {
                        _icon.sprite = BubbleIcon();
                        _icon.color = Color.white;
                        _icon.preserveAspect = true;
                    }

                    // Das Glühen der Ausdauerleiste wird stumm geschaltet.
                    if (_glow != null)
                    {
                        var gc = _glow.color; gc.a = 0f; _glow.color = gc;
                    }

                    // Vorab eingefahren: Höhe 0, Refresh klappt die Leiste auf.
                    _root.sizeDelta = new Vector2(_root.sizeDelta.x, 0f);
                    _vanilla = true;
                    Plugin.Trace("[Forge] Sauerstoff: Leiste als Klon der Extra-Ausdauerleiste angelegt.");
                    return;
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning($"[Forge] Sauerstoff: Klon der Extra-Leiste ging nicht ({e.Message}) – Ersatzbalken.");
                    // Removes a half-built copy so no stray bar remains.
                    if (_root != null) Object.Destroy(_root.gameObject);
                    _root = null;
                }
            }
            BuildFallback();
        }

        // Klappt die Leiste ein und aus und zeigt den Vorrat; im Notbau nur den Balken.
        void Refresh()
        {
            if (_vanilla)
            {
                // If the copy has been destroyed, vanilla mode is turned off. With no canvas
                // either, the next Show(true) builds the bar again.
                if (_root == null) { _vanilla = false; return; }

                // Unscaled: das Aufklappen läuft auch bei Time.timeScale 0.
                float udt = Time.unscaledDeltaTime;
                // Unfolding takes 0.25 s and folding takes 0.2 s.
                _shown = Mathf.MoveTowards(_shown, _want ? 1f : 0f, udt / (_want ? 0.25f : 0.2f));
                bool on = _shown > 0.001f;
                if (_root.gameObject.activeSelf != on) _root.gameObject.SetActive(on);
                if (!on) return;

                // Cubic ease-out: _shown 0.5 gives 0.875, so the height is about 39.4 of 45.
                float ease = 1f - Mathf.Pow(1f - _shown, 3f);
                _root.sizeDelta = new Vector2(45f, 45f * ease);

                // Die Zielbreite folgt der vollen Ausdauerbahn des Spiels.
                float fullW = _bar != null && _bar.fullBar != null ? _bar.fullBar.sizeDelta.x : 600f;
                // Exponential smoothing on scaled time, so the width freezes at timeScale 0.
                // Example: Value 0.5 and fullW 600 give a target of 300; with dt 0.016 each frame
                // closes 16% of the gap.
                _cached = Mathf.Lerp(_cached, Value * fullW, Time.deltaTime * 10f);
                // The outline is 12 units wider than the lane, and at least 20.
                _outline.sizeDelta = new Vector2(Mathf.Max(20f, fullW + 12f), _outline.sizeDelta.y);
                _back.sizeDelta = new Vector2(Mathf.Max(6f, _cached), _back.sizeDelta.y);
                // The back is hidden once the width has shrunk to about its 6-unit minimum.
                _back.gameObject.SetActive(_cached > 6.1f);

                if (_icon != null && !_icon.gameObject.activeSelf) _icon.gameObject.SetActive(true);

                // Unter 25 % pulsiert die Füllung rot.
                bool low = Value < 0.25f;
                // Alpha swings between 0.55 and 1. Since |sin(6t)| repeats every π/6 s, it pulses
                // about twice a second.
                float pulse = low ? 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 6f)) : 1f;
                _fillImg.color = low ? new Color(1f, 0.38f, 0.32f, pulse) : new Color(0.42f, 0.8f, 1f, 1f);

                // Das Icon pulsiert bei wenig Luft mit.
                if (_icon != null) _icon.color = low ? new Color(1f, 0.6f + 0.4f * pulse, 0.6f + 0.4f * pulse, 1f) : Color.white;
                return;
            }

            // Notbau: ein Balken am Bildschirmrand.
            if (_canvas == null) return;
            // The fallback bar appears and disappears at once, with no fold animation.
            if (_canvas.enabled != _want) _canvas.enabled = _want;
            if (_fill != null)
            {
                // Width is set through the x of anchorMax. The 0.001 floor keeps the rect from
                // collapsing to zero.
                _fill.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, Value), 1f);
                bool low = Value < 0.25f;
                float pulse = low ? 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 6f)) : 1f;
                _fill.color = low ? new Color(1f, 0.35f, 0.3f, pulse) : new Color(0.45f, 0.82f, 1f, 1f);
            }
        }

        void BuildFallback()
        {
            var go = new GameObject("LorviNex_OxygenBar");
            // The canvas survives scene loads; the Oxygen object itself is not marked this way.
            Object.DontDestroyOnLoad(go);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 80;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            var bgGo = new GameObject("Bar", typeof(RectTransform));
            bgGo.transform.SetParent(go.transform, false);
            _bg = bgGo.AddComponent<Image>();
            var bgRt = _bg.rectTransform;
            // Anchored at the bottom left, 68 by 22 reference units in, and 604 by 12 in size at
            // the 1920x1080 reference resolution.
            bgRt.anchorMin = bgRt.anchorMax = bgRt.pivot = Vector2.zero;
            bgRt.anchoredPosition = new Vector2(68f, 22f);
            bgRt.sizeDelta = new Vector2(604f, 12f);
            _bg.color = new Color(0.05f, 0.08f, 0.14f, 0.7f);

            var fgGo = new GameObject("Fill", typeof(RectTransform));
            fgGo.transform.SetParent(bgGo.transform, false);
            _fill = fgGo.AddComponent<Image>();
            var fRt = _fill.rectTransform;
            fRt.anchorMin = Vector2.zero;
            fRt.anchorMax = Vector2.one;
            // A 2-unit inset leaves a dark border around the fill.
            fRt.offsetMin = new Vector2(2, 2);
            fRt.offsetMax = new Vector2(-2, -2);
            fRt.pivot = new Vector2(0f, 0.5f);
            _fill.color = new Color(0.45f, 0.82f, 1f, 1f);

            // Stays hidden until Refresh enables it.
            _canvas.enabled = false;
        }

        /// <summary>
        /// Icon für die Leiste: drei überlappende Blasen mit dunklem Rand, Farbverlauf und
        /// Glanzfleck.
        /// </summary>
        static Sprite BubbleIcon()
        {
            // Built once and reused.
            if (_bubbleIcon != null) return _bubbleIcon;
            const int n = 96;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = "LorviNex_IC_Oxygen";

            var px = new Color[n * n];
            // Drei überlappende Kreise: groß links, mittel rechts, einer oben-mittig.
            var circles = new[]
            {
                new Vector3(0.40f, 0.36f, 0.27f), // x, y, r
                new Vector3(0.73f, 0.66f, 0.17f),
                new Vector3(0.40f, 0.82f, 0.11f),
            };
            var outline = new Color(0.08f, 0.16f, 0.3f, 1f);
            var body = new Color(0.50f, 0.84f, 1f, 1f);           // hellblau
            var bodyDark = new Color(0.27f, 0.62f, 0.92f, 1f);    // unten dunkler

            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                var u = new Vector2((x + 0.5f) / n, (y + 0.5f) / n);
                Color c = new Color(0f, 0f, 0f, 0f);
                foreach (var circ in circles)
                {
                    var center = new Vector2(circ.x, circ.y);
                    // Normalised distance, where 1 is the circle's edge.
                    float dist = Vector2.Distance(u, center) / circ.z;      // 0=center, 1=edge
                    if (dist > 1f) continue;                                  // außerhalb
                    // (1-dist)*r*n is the distance from the edge in pixels, so the halving makes a
                    // pixel fully opaque 2 px inside the edge. The big circle is 0.27*96 ≈ 26 px
                    // in radius.
                    var aa = Mathf.Clamp01((1f - dist) * circ.z * n * 0.5f);  // 1px Anti-Alias an der Kante
                    Color pc;
                    // The outer 20% of each radius is drawn in the outline colour.
                    if (dist > 0.8f)
                    {
                        pc = outline;
                    }
                    else
                    {
                        var r = (u - center) / circ.z;                       // -1..1
                        // At the top (r.y = 1) the blend factor clamps to 0, giving pure body. At
                        // the bottom (r.y = -1) it clamps to 1, giving bodyDark.
                        var fill = Color.Lerp(body, bodyDark, Mathf.Clamp01(-r.y * 0.8f + 0.2f));
                        // Glanzfleck oben links
                        float g = Vector2.Distance(r, new Vector2(-0.32f, 0.34f));
                        // Pure white at the spot's centre, easing to a 60/40 white-to-fill mix at
                        // its edge.
                        if (g < 0.2f) fill = Color.Lerp(Color.white, fill, g / 0.2f * 0.4f);
                        pc = fill;
                    }
                    pc.a = aa;
                    c = pc.a >= c.a ? pc : c; // höhere Deckkraft gewinnt, bei Gleichstand der spätere Kreis
                }
                // Row-major order starting from the bottom row, which matches what SetPixels
                // expects.
                px[y * n + x] = c;
            }

            t.SetPixels(px);
            t.Apply();
            // pivot=0.5 – Zentrum ist in der Mitte des Quadrats.
            _bubbleIcon = Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            _bubbleIcon.name = "LorviNex_IC_Oxygen";
            return _bubbleIcon;
        }
    }
}
