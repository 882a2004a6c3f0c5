/*
 * Moves a camera along either a keyed spline path or a circular orbit, with eased timing, a hidden
 * HUD and frame-time statistics. Ensure creates the single persistent instance and hooks the
 * render callback, and StartPath or StartOrbit then go through Begin. Begin uses the editor camera
 * rig when one exists and the game camera otherwise, and it saves what it changes. Each
 * LateUpdate, Evaluate turns elapsed time into _pose, _rot and _fov, Apply writes them to the
 * camera, and BeforeRender writes them again just before that camera renders. Finish restores the
 * saved state and logs statistics, and a separate look animation moves the local character's look
 * values in Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Editor;
using UnityEngine;
using UnityEngine.Rendering;

namespace LorviNex.Bridge;

/// <summary>Spielt einen Pfad entweder in der Karte (über den EditorCamera-Rig)
/// oder im echten Spiel (über den lokalen Charakter) ab, mit ausgeblendeter
/// Oberfläche und gemessenen Bildraten. Läuft, solange Unity läuft.</summary>
[DefaultExecutionOrder(32000)]
internal sealed class CineDirector : MonoBehaviour
{
    /// <summary>
    /// Set by Ensure and cleared in OnDestroy only while it still points to this object.
    /// </summary>
    internal static CineDirector Instance { get; private set; }

    /// <summary>
    /// Null while an orbit plays; Evaluate reads _keys[seg + 1], so a path needs at least two keys.
    /// </summary>
    private List<Key> _keys;
    private OrbitSpec _orbit;
    private EaseMode _ease;
    /// <summary>
    /// _start is the unscaled time at which motion begins, already including _delay; _ramp is held
    /// to 0..0.5.
    /// </summary>
    private float _ramp, _duration, _start, _delay;
    /// <summary>
    /// _hid is true only when this run hid the HUD itself, so Finish shows the HUD again only if it
    /// was this run that hid it.
    /// </summary>
    private bool _playing, _hid;
    private bool _editor;
    private Camera _cam;
    private EditorCamera _rig;
    private bool _rigWasEnabled;
    /// <summary>
    /// Editor selection and field of view saved by Begin and put back by Finish.
    /// </summary>
    private List<Sel> _selBefore;
    private float _fovBefore;
    /// <summary>
    /// Current camera state written by Evaluate and pushed to the camera by Apply; Finish and
    /// StateJson read it too.
    /// </summary>
    private Vector3 _pose;
    private Quaternion _rot;
    private float _fov;
    /// <summary>
    /// Unscaled frame deltas recorded after _start, which Measure turns into statistics.
    /// </summary>
    private readonly List<float> _dts = new();
    private string _lastEnd;
    /// <summary>
    /// -1 means no frame has been seen since start, so the first frame adds no delta.
    /// </summary>
    private float _lastFrameTime;

    /// <summary>Die Spielerin schaut auf einen Punkt des Geländes — maus­betrieben,
    /// also muss das Skript es für sie tun.</summary>
    private bool _looking;
    private Vector2 _lookFrom, _lookTo;
    private float _lookStart, _lookDur;

    /// <summary>
    /// Update advances the look over unscaled time; a zero or negative duration jumps straight to
    /// the target.
    /// </summary>
    internal void StartLook(Vector2 from, Vector2 to, float duration)
    {
        _lookFrom = from; _lookTo = to;
        _lookStart = Time.unscaledTime; _lookDur = duration;
        _looking = true;
        if (duration <= 0f) { ApplyLook(1f); _looking = false; }
    }

    private void ApplyLook(float u)
    {
        // Without a local character the look is dropped rather than retried.
        var c = Character.localCharacter;
        if (c == null) { _looking = false; return; }
        // Smoothstep: u = 0.25 gives k = 0.0625 × 2.5 = 0.15625, and u = 0.5 gives 0.5, so the
        // look starts and stops gently.
        float k = u * u * (3f - 2f * u);
        c.data.lookValues = Vector2.Lerp(_lookFrom, _lookTo, k);
    }

    private void Update()
    {
        if (!_looking) return;
        // The floor on the divisor avoids a division by zero when the duration is tiny.
        float u = Mathf.Clamp01((Time.unscaledTime - _lookStart) / Mathf.Max(0.0001f, _lookDur));
        ApplyLook(u);
        if (u >= 1f) _looking = false;
    }

    internal static CineDirector Ensure()
    {
        if (Instance != null) return Instance;
        var go = new GameObject("LorviNex_Cine");
        // Keeps the director alive across scene loads, so the render hook stays valid.
        DontDestroyOnLoad(go);
        Instance = go.AddComponent<CineDirector>();
        // Subscribed once here and removed in OnDestroy, so a destroyed instance is never called
        // back.
        RenderPipelineManager.beginCameraRendering += Instance.BeforeRender;
        return Instance;
    }

    private void OnDestroy()
    {
        RenderPipelineManager.beginCameraRendering -= BeforeRender;
        if (Instance == this) Instance = null;
    }

    // ---- Wiedergabe --------------------------------------------------------

    internal void StartPath(List<Key> keys, EaseMode ease, float ramp, bool hideUi, float delay)
    {
        // The running shot is ended first so its camera, input and HUD are restored before Begin
        // takes a new snapshot; otherwise _fovBefore would capture the shot's own field of view.
        if (_playing) Finish("ersetzt");
        _keys = keys; _orbit = null;
        // The path lasts until the last key's time; an empty list throws here.
        Begin(keys[^1].T, ease, ramp, hideUi, delay);
        Plugin.Log.LogInfo($"[Forge/Kino] Fahrt: {keys.Count} Stützpunkte, {_duration:0.0} s, {(_editor ? "Editor" : "Spiel")}.");
    }

    internal void StartOrbit(OrbitSpec o, float duration, EaseMode ease, float ramp, bool hideUi, float delay)
    {
        if (_playing) Finish("ersetzt");
        _orbit = o; _keys = null;
        Begin(duration, ease, ramp, hideUi, delay);
        Plugin.Log.LogInfo($"[Forge/Kino] Kreisfahrt um {o.Center}: r {o.Radius}, " +
                           $"{o.Degrees}° in {_duration:0.0} s, {(_editor ? "Editor" : "Spiel")}.");
    }

    /// <summary>
    /// Angles are in degrees; Height lifts the camera above Center, LookHeight lifts the aim point,
    /// and a null Fov keeps the field of view from before playback.
    /// </summary>
    internal sealed class OrbitSpec
    {
        internal Vector3 Center; internal float Radius, Height, StartDeg, Degrees, LookHeight;
        internal float? Fov;
    }

    internal enum EaseMode
    {
        Smooth = 0,
        Linear = 1,
    }

    /// <summary>
    /// T is seconds from the start of the path; a null Fov carries forward the last key that set
    /// one.
    /// </summary>
    internal struct Key
    {
        internal Vector3 Pos;
        internal Vector3 Look;
        internal float? Fov;
        internal float T;
    }

    private void Begin(float duration, EaseMode ease, float ramp, bool hideUi, float delay)
    {
        // The 0.1 s floor keeps EaseTime from dividing by zero.
        _duration = Mathf.Max(0.1f, duration);
        _ease = ease; _ramp = Mathf.Clamp(ramp, 0f, 0.5f); _delay = Mathf.Max(0f, delay);

        // Any camera rig means editor mode; the rig is disabled so it stops moving the camera, and
        // the selection is saved and cleared.
        _rig = EditorMode.Instance?.CameraRig;
        _editor = _rig != null;
        if (_editor)
        {
            _cam = _rig.Cam;
            _rigWasEnabled = _rig.enabled;
            _rig.enabled = false;
            _selBefore = new(EditorSession.Selection);
            EditorSession.ClearSelection();
        }
        else
        {
            _cam = MainCamera.instance != null ? MainCamera.instance.cam : Camera.main;
            if (_cam == null) throw new InvalidOperationException("Keine Kamera gefunden.");
            // Die Spielerin sieht, was geschieht, steuert aber nicht — sonst dreht der
            // Charakter sich unter der künstlichen Kamera hinweg.
            CineBridge.InputFrozen = true;
        }

        _fovBefore = _cam.fieldOfView;
        // If the HUD was already hidden, _hid stays false and Finish leaves it hidden.
        _hid = hideUi && !CineBridge.HudHidden;
        if (hideUi) CineBridge.SetHud(true);
        CineBridge.InputFrozen = CineBridge.InputFrozen || !_editor;
        // Until _start is reached, LateUpdate clamps elapsed time to 0, which holds the first
        // pose.
        _start = Time.unscaledTime + _delay;
        _dts.Clear(); _lastFrameTime = -1f;
        _playing = true;
        // Places the camera on the first pose at once instead of waiting for the next LateUpdate.
        Evaluate(0f);
        Apply();
    }

    internal void Finish(string why)
    {
        // Calling Finish again while idle does nothing.
        if (!_playing) return;
        _playing = false;
        _lastEnd = why;

        if (_editor && _rig != null)
        {
            // Der Editor übernimmt die Kamera dort, wo die Fahrt endete.
            var fwd = _rot * Vector3.forward;
            // The rig takes over at the final position, aimed at a point 30 units along the shot's
            // last forward direction.
            _rig.SetPose(_pose, _pose + fwd * 30f);
            _rig.enabled = _rigWasEnabled;
            if (_selBefore != null) { EditorSession.Selection.Clear(); EditorSession.Selection.AddRange(_selBefore); }
        }
        if (_cam != null) _cam.fieldOfView = _fovBefore;
        CineBridge.InputFrozen = false;
        // The HUD returns only if this run hid it and CineBridge.HudExplicit is not set.
        if (_hid && !CineBridge.HudExplicit) CineBridge.SetHud(false);
        _hid = false;

        var stats = Measure();
        Plugin.Log.LogInfo($"[Forge/Kino] Fahrt beendet ({why}): {stats["frames"]} Bilder, " +
                           $"Ø {stats["avgFps"]} fps, längstes Bild {stats["maxMs"]} ms, " +
                           $"Ruckler {stats["hitches"]}.");
    }

    // ---- Die eigentliche Arbeit fürs Auge ----------------------------------

    private void LateUpdate()
    {
        if (!_playing) return;
        float now = Time.unscaledTime;
        if (now >= _start)
        {
            // Deltas are gathered only after the delay, so waiting frames do not skew the
            // statistics.
            if (_lastFrameTime >= 0f) _dts.Add(now - _lastFrameTime);
            _lastFrameTime = now;
        }

        // Ends the shot if the camera is gone, or if editor mode was left while it drove the
        // editor rig.
        if (_cam == null || (_editor && (_rig == null || !EditorMode.Active)))
        {
            Finish("Kamera weg"); return;
        }

        float elapsed = now - _start;
        // The last frame is evaluated at exactly the duration, so the camera lands precisely on
        // the end pose.
        if (elapsed >= _duration) { Evaluate(_duration); Apply(); Finish("fertig"); return; }
        Evaluate(Mathf.Max(0f, elapsed));
        Apply();
    }

    // Der Editor schreibt seine Kamera nach LateUpdate still neu — unsere
    // Anfrage gilt deshalb, was immer vorher geschah.
    private void BeforeRender(ScriptableRenderContext ctx, Camera cam)
    {
        // Only the driven camera is touched; other cameras render unchanged.
        if (_playing && cam == _cam) Apply();
    }

    private void Apply()
    {
        _cam.transform.SetPositionAndRotation(_pose, _rot);
        _cam.fieldOfView = _fov;
    }

    /// <summary>Zeitraffung: An den Rändern unmerkliches Anfahren, in der Mitte
    /// konstante Fahrt — damit nichts ruckt und die Kamera sanft kommt und geht.</summary>
    private float EaseTime(float el)
    {
        // Example with ramp 0.2: v = 1.25; u = 0.1 gives 0.03125; at u = 0.2 both the ramp and
        // middle formulas give 0.125, so the curve is continuous; u = 0.5 gives 0.5 and u = 1
        // gives 1.
        float u = Mathf.Clamp01(el / _duration);
        // Smooth mode with an almost zero ramp falls back to linear time.
        if (_ease == EaseMode.Linear || _ramp <= 0.001f) return u;
        float a = _ramp;                     // Anteil Anfahren
        float v = 1f / (1f - a);             // Spitzengeschwindigkeit
        if (u < a) return 0.5f * v * u * u / a;
        if (u > 1f - a) { float w = 1f - u; return 1f - 0.5f * v * w * w / a; }
        return 0.5f * v * a + v * (u - a);
    }

    private void Evaluate(float el)
    {
        float s = EaseTime(el);
        if (_orbit != null)
        {
            var o = _orbit;   // Kreisfahrt: immer um den Mittelpunkt, mit Blick darauf
            float deg = o.StartDeg + o.Degrees * s;
            float rad = deg * Mathf.Deg2Rad;
            _pose = o.Center + new Vector3(Mathf.Cos(rad) * o.Radius, o.Height, Mathf.Sin(rad) * o.Radius);
            var target = o.Center + Vector3.up * o.LookHeight;
            _rot = Look(target - _pose);
            _fov = o.Fov ?? _fovBefore;
            return;
        }

        // Maps the eased fraction back onto the keys' time axis in seconds.
        float tSec = s * _duration;
        int n = _keys.Count;
        int seg = 0;
        while (seg < n - 2 && tSec > _keys[seg + 1].T) seg++;
        // The floor guards against keys that share a time.
        float span = Mathf.Max(0.0001f, _keys[seg + 1].T - _keys[seg].T);
        float u = Mathf.Clamp01((tSec - _keys[seg].T) / span);

        Vector3 Pt(int k) => _keys[Mathf.Clamp(k, 0, n - 1)].Pos;
        Vector3 Lk(int k) => _keys[Mathf.Clamp(k, 0, n - 1)].Look;
        // Fehlt an einem Ende der Nachbar, wird der nächste Stützpunkt gespiegelt.
        Vector3 P(Func<int, Vector3> get, int want, int a, int b, bool before)
        {
            // A missing end neighbour is mirrored, for example points (0,0,0) and (10,0,0) give a
            // phantom (−10,0,0) before the first one.
            if (want >= 0 && want < n) return get(want);
            return get(a) + (get(a) - get(b));
        }

        // Position and look target use the same spline and u, and the rotation points from the
        // position toward the look target.
        _pose = CatmullRom(P(Pt, seg - 1, seg, seg + 1, true), Pt(seg), Pt(seg + 1),
                           P(Pt, seg + 2, seg + 1, seg, false), u);
        var lkSeg = CatmullRom(P(Lk, seg - 1, seg, seg + 1, true), Lk(seg), Lk(seg + 1),
                               P(Lk, seg + 2, seg + 1, seg, false), u);
        _rot = Look(lkSeg - _pose);
        // f0 is the last field of view set at or before this segment, or the value from before
        // playback; f1 falls back to f0 when the next key sets none.
        float f0 = _keys.Take(seg + 1).LastOrDefault(k => k.Fov.HasValue).Fov ?? _fovBefore, f1 = _keys[seg + 1].Fov ?? f0;
        float fe = u * u * (3f - 2f * u);   // das Sichtfeld hinkt nicht hinterher
        _fov = Mathf.Lerp(f0, f1, fe);
    }

    private static Quaternion Look(Vector3 dir)
    {
        // A zero direction falls back to forward, and a near-vertical one uses forward as its up
        // vector, so LookRotation never gets parallel vectors.
        if (dir.sqrMagnitude < 1e-6f) dir = Vector3.forward;
        return Quaternion.LookRotation(dir,
            Mathf.Abs(dir.normalized.y) > 0.999f ? Vector3.forward : Vector3.up);
    }

    /// <summary>Zentripetale Catmull-Rom-Kurve: spitze Winkel der Kamerahand
    /// werden sauber gerundet statt überzuschwingen.</summary>
    private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        // Knot spacing is the square root of distance (squared length to the power 0.25), the
        // centripetal form; the floor keeps coincident points from dividing by zero.
        float K(Vector3 a, Vector3 b) => Mathf.Max(0.0001f, Mathf.Pow((b - a).sqrMagnitude, 0.25f));
        float t0 = 0f, t1 = t0 + K(p0, p1), t2 = t1 + K(p1, p2), t3 = t2 + K(p2, p3);
        // t = 0 gives p1 and t = 1 gives p2, so the curve is drawn between the two inner points
        // only.
        float u = Mathf.Lerp(t1, t2, t);
        Vector3 A1 = (t1 - u) / (t1 - t0) * p0 + (u - t0) / (t1 - t0) * p1;
        Vector3 A2 = (t2 - u) / (t2 - t1) * p1 + (u - t1) / (t2 - t1) * p2;
        Vector3 A3 = (t3 - u) / (t3 - t2) * p2 + (u - t2) / (t3 - t2) * p3;
        Vector3 B1 = (t2 - u) / (t2 - t0) * A1 + (u - t0) / (t2 - t0) * A2;
        Vector3 B2 = (t3 - u) / (t3 - t1) * A2 + (u - t1) / (t3 - t1) * A3;
        return (t2 - u) / (t2 - t1) * B1 + (u - t1) / (t2 - t1) * B2;
    }

    private JObject Measure()
    {
        // Without deltas, all counts are 0 and medianMs is left out.
        if (_dts.Count == 0)
            return new JObject { ["frames"] = 0, ["avgFps"] = 0, ["maxMs"] = 0, ["hitches"] = 0 };
        var sorted = _dts.OrderBy(x => x).ToList();
        // For an even count this takes the upper of the two middle values.
        float median = sorted[sorted.Count / 2];
        float avg = _dts.Average();
        return new JObject
        {
            ["frames"] = _dts.Count + 1,
            ["avgFps"] = Math.Round(1f / avg, 1),
            ["medianMs"] = Math.Round(median * 1000f, 2),
            ["maxMs"] = Math.Round(sorted[^1] * 1000f, 2),
            ["hitches"] = _dts.Count(x => x > median * 1.5f),   // Bilder, die spürbar aus dem Takt fielen
        };
    }

    internal JObject StateJson()
    {
        // Elapsed time is clamped to 0..duration, and it is 0 when idle; mode reports "path"
        // whenever no orbit is set, including when idle.
        float el = _playing ? Mathf.Clamp(Time.unscaledTime - _start, 0f, _duration) : 0f;
        return new JObject
        {
            ["playing"] = _playing,
            ["t"] = Math.Round(el, 2),
            ["duration"] = Math.Round(_duration, 2),
            ["mode"] = _orbit != null ? "orbit" : "path",
            ["target"] = _editor ? "editor" : "game",
            ["hudHidden"] = CineBridge.HudHidden,
            ["hudClean"] = CineBridge.HudClean,
            ["inputFrozen"] = CineBridge.InputFrozen,
            ["pos"] = CineBridge.J(_pose),
            ["forward"] = CineBridge.J((_rot * Vector3.forward)),
            ["fov"] = Math.Round(_fov, 1),
            ["lastEnd"] = _lastEnd,
            ["frames"] = Measure(),
        };
    }
}
