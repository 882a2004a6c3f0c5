/*
 * Handles bridge requests that drive a recording camera and control what is drawn on screen and
 * what input is read around it. cine.play and cine.orbit check their JSON parameters, turn them
 * into path keys or an orbit spec, and pass them to the CineDirector obtained through Ensure; then
 * they reply with its state. cine.stop and cine.state only end or read a director that already
 * exists. cine.hud switches between hiding all root canvases plus OnGUI and a lighter recording
 * mode, recording every change so the reverse call restores exactly those objects. Both modes
 * depend on EnsurePatches, whose Harmony prefixes read HudHidden, HudClean and InputFrozen on
 * every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using LorviNex.Airport;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorviNex.Bridge;

/// <summary>
/// Kameraführung für Aufnahmen: ein Vorgang fährt einen Kamerapfad ab oder
/// kreist um einen Punkt, dazu der Blick der Spielfigur aus Zahlen, die
/// Oberfläche aus (Leinwände, OnGUI), ein Aufnahme-Modus, die Eingabesperre
/// und die Bildrate.
/// </summary>
internal static class CineBridge
{
    /// <summary>
    /// Created lazily by EnsurePatches; once it is set, the input prefix is not patched again.
    /// </summary>
    private static Harmony _harmony;
    /// <summary>
    /// Set before the assembly scan starts, so the OnGUI scan runs at most once even if individual
    /// patches fail.
    /// </summary>
    private static bool _guiPatched;

    /// <summary>Von cine.hud gesetzt: Leinwände und OnGUI sind aus.</summary>
    internal static bool HudHidden;
    /// <summary>Solange gesetzt, wird die Eingabe der Spielfigur in jedem Frame zurückgesetzt.</summary>
    internal static bool InputFrozen;

    /// <summary>
    /// Ein Pfad, ein Vorgang. keys: [{pos, lookAt|forward, fov?, t?}];
    /// ease: "smooth" (ruhige Fahrt) oder "linear"; hideUi (Standard an) schaltet
    /// die Oberfläche für den Flug ab; ramp, delay und duration (ohne t) steuern
    /// den Ablauf.
    /// </summary>
    [BridgeMethod("cine.play")]
    private static void Play(JObject p, EditorBridge.Job job)
    {
        // keys is required, and any other token type also lands in this exception because the cast
        // yields null.
        var keys = p["keys"] as JArray ?? throw new ArgumentException(
            "keys fehlt (Liste aus {pos, lookAt, fov?, t}).");
        if (keys.Count < 2) throw new ArgumentException("Mindestens zwei Stützpunkte.");
        var parsed = new List<CineDirector.Key>();
        float? duration = p.Value<float?>("duration");
        // Zeiten nur als Ganzes: mit t an jedem Stützpunkt gilt die Uhr, ohne t
        // wird gleichmäßig über die Dauer verteilt
        bool timed = keys.Any(k => k["t"] != null);
        // Carries the last resolved look target, so a key with neither lookAt nor forward reuses
        // it; only the first key must supply one.
        Vector3? prevLook = null;
        for (int i = 0; i < keys.Count; i++)
        {
            var k = (JObject)keys[i];
            var pos = V(k["pos"] ?? throw new ArgumentException($"keys[{i}].pos fehlt."));
            Vector3 look;
            // forward becomes a point 50 units ahead of pos: pos (0,0,0) with forward (0,0,2)
            // looks at (0,0,50).
            if (k["lookAt"] != null) look = V(k["lookAt"]);
            else if (k["forward"] != null) look = pos + V(k["forward"]).normalized * 50f;
            else if (prevLook.HasValue) look = prevLook.Value;
            else throw new ArgumentException($"keys[{i}]: lookAt oder forward nötig.");
            prevLook = look;
            // Without t, times are spread evenly from 0 to duration, which defaults to 8: four
            // keys with duration 6 get t = 0, 2, 4, 6. In timed mode a key lacking t raises.
            float t = timed
                ? (k.Value<float?>("t") ?? throw new ArgumentException(
                    $"keys[{i}].t fehlt (entweder alle oder keiner)."))
                : (duration ?? 8f) * i / (keys.Count - 1);
            parsed.Add(new CineDirector.Key
            {
                Pos = pos, Look = look,
                Fov = k.Value<float?>("fov"), T = t,
            });
        }
        // Times must rise strictly, so given t values 0, 2, 2 are rejected at index 2; evenly
        // spread times always pass.
        for (int i = 1; i < parsed.Count; i++)
            if (parsed[i].T <= parsed[i - 1].T)
                throw new ArgumentException($"keys[{i}].t muss größer sein als keys[{i - 1}].t.");
        // Ensure returns the existing director or creates one; ramp defaults to 0.2, hideUi to
        // true and delay to 0.
        var d = CineDirector.Ensure();
        d.StartPath(parsed, Ease(p), p.Value<float?>("ramp") ?? 0.2f,
            p.Value<bool?>("hideUi") ?? true, p.Value<float?>("delay") ?? 0f);
        // The job completes right after the start, so the reply describes the flight as it begins,
        // not its end.
        job.Complete(d.StateJson());
    }

    /// <summary>Standkamera auf einer Kreisbahn um einen Punkt.</summary>
    [BridgeMethod("cine.orbit")]
    private static void Orbit(JObject p, EditorBridge.Job job)
    {
        // center is the only required value; the rest default to radius 40, height 15 and a
        // 90-degree sweep starting at 0 degrees.
        var center = V(p["center"] ?? throw new ArgumentException("center fehlt."));
        var d = CineDirector.Ensure();
        // The duration is clamped to at least 0.5 seconds, so 0 or a negative value gives 0.5.
        d.StartOrbit(new CineDirector.OrbitSpec
        {
            Center = center,
            Radius = p.Value<float?>("radius") ?? 40f,
            Height = p.Value<float?>("height") ?? 15f,
            StartDeg = p.Value<float?>("startDeg") ?? 0f,
            Degrees = p.Value<float?>("degrees") ?? 90f,
            Fov = p.Value<float?>("fov"),
            LookHeight = p.Value<float?>("lookHeight") ?? 0f,
        }, Mathf.Max(0.5f, p.Value<float?>("duration") ?? 8f),
            Ease(p), p.Value<float?>("ramp") ?? 0.2f,
            p.Value<bool?>("hideUi") ?? true, p.Value<float?>("delay") ?? 0f);
        job.Complete(d.StateJson());
    }

    /// <summary>Beendet einen Vorgang sofort (die Kamera bleibt, wo sie ist).</summary>
    [BridgeMethod("cine.stop")]
    private static void Stop(JObject p, EditorBridge.Job job)
    {
        // Instance is not created here; without a director the reply is just playing false and
        // nothing changes.
        var d = CineDirector.Instance;
        if (d != null) d.Finish("gestoppt");
        job.Complete(d != null ? d.StateJson() : new JObject { ["playing"] = false });
    }

    /// <summary>
    /// Unlike stop, the fallback reply also carries HudHidden, because the hidden state is kept
    /// here and exists without any director.
    /// </summary>
    [BridgeMethod("cine.state")]
    private static void State(JObject p, EditorBridge.Job job)
    {
        var d = CineDirector.Instance;
        job.Complete(d != null ? d.StateJson() : new JObject
        {
            ["playing"] = false,
            ["hudHidden"] = HudHidden,
        });
    }

    /// <summary>
    /// hidden (Standard an) mit mode "all": alle Leinwände und OnGUI aus;
    /// mode "clean": nur der Aufnahme-Modus (Versionstext, Hinweise,
    /// Namensschilder aus). hidden aus: alles wieder an.
    /// </summary>
    [BridgeMethod("cine.hud")]
    private static void Hud(JObject p, EditorBridge.Job job)
    {
        // Both values are optional, so an empty request hides everything in mode all.
        bool hidden = p.Value<bool?>("hidden") ?? true;
        string mode = (p.Value<string>("mode") ?? "all").Trim().ToLowerInvariant();
        if (mode != "all" && mode != "clean")
            throw new ArgumentException("mode: \"all\" (alles aus) oder \"clean\" (nur Versionstext, Hinweise, Namensschilder aus).");
        List<string> changed;
        // Clean mode and full hiding exclude each other. Entering clean mode first restores the
        // canvases and clears _hudExplicit. Every other combination leaves clean mode first and
        // then hides or restores, so hidden false with mode clean turns everything back on.
        if (hidden && mode == "clean")
        {
            _hudExplicit = false;
            SetHud(false);
            changed = SetClean(true);
        }
        else
        {
            SetClean(false);
            _hudExplicit = hidden;
            changed = SetHud(hidden);
        }
        // canvases lists only the names touched by this call's SetHud or SetClean, not everything
        // hidden now.
        job.Complete(new JObject
        {
            ["hidden"] = HudHidden,
            ["clean"] = HudClean,
            ["canvases"] = new JArray(changed),
        });
    }

    /// <summary>
    /// on: Aufnahme-Modus an — der Versionstext aus, die Namensschilder
    /// ausgeblendet, die Hinweise dieser Werkstatt und fremde OnGUI-Overlays aus;
    /// nach jedem Szenenwechsel wird erneut aufgeräumt.
    /// off: alles, was der Modus geändert hat, zurück.
    /// </summary>
    internal static List<string> SetClean(bool on)
    {
        var changed = new List<string>();
        if (on)
        {
            // The clean behaviour for OnGUI lives in GuiPrefix, so the patches must exist before
            // HudClean has any effect.
            EnsurePatches();
            HudClean = true;
            // gilt über Szenenwechsel hinweg: nach dem Laden wird neu aufgeräumt
            if (!_cleanSceneHook)
            {
                // The flag keeps the sceneLoaded handler from being added twice; it stays
                // subscribed and simply returns while HudClean is false.
                _cleanSceneHook = true;
                SceneManager.sceneLoaded += (_, _) =>
                {
                    if (!HudClean) return;
                    // Destroyed objects from the old scene compare equal to null and are dropped,
                    // so their entries do not linger and the new scene's objects are handled by
                    // the SetClean call below.
                    CleanHiddenObjects.RemoveAll(g => g == null);
                    CleanGroups.RemoveAll(g => g.go == null);
                    try { SetClean(true); }
                    catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Kino] Aufnahme-Modus nach Szenenwechsel: {e.Message}"); }
                };
            }
            // der Versionstext
            foreach (var vs in UnityEngine.Object.FindObjectsByType<VersionString>(
                         FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // Only objects active in themselves are switched off and recorded, so restoring
                // reactivates just what this mode disabled.
                if (vs == null || !vs.gameObject.activeSelf) continue;
                if (CleanHiddenObjects.Contains(vs.gameObject)) continue;
                vs.gameObject.SetActive(false);
                CleanHiddenObjects.Add(vs.gameObject);
                changed.Add("version:" + vs.gameObject.name);
            }
            // die Namensschilder über eine CanvasGroup ausblenden
            var tags = GUIManager.instance != null ? GUIManager.instance.playerNames : null;
            // The name tags are faded only once; a CanvasGroup already recorded for the same
            // GameObject is not stacked again.
            if (tags != null && !CleanGroups.Any(g => g.go != null
                    && g.go.gameObject == tags.gameObject))
            {
                var cg = tags.GetComponent<CanvasGroup>();
                // A missing CanvasGroup is added and marked as added, so restoring destroys it; an
                // existing one keeps its old alpha for restoring.
                bool added = cg == null;
                if (added) cg = tags.gameObject.AddComponent<CanvasGroup>();
                CleanGroups.Add((cg, cg.alpha, added));
                cg.alpha = 0f;
                changed.Add("names:" + tags.gameObject.name);
            }
            Plugin.Log.LogInfo($"[Forge/Kino] Aufnahme-Modus an: {string.Join(", ", changed)}; Hinweise und fremde OnGUI-Overlays aus.");
            return changed;
        }
        // Restoring runs only when something is on record, so calling it repeatedly with nothing
        // to restore just returns an empty list.
        if (HudClean || CleanHiddenObjects.Count > 0 || CleanGroups.Count > 0)
        {
            HudClean = false;
            foreach (var go in CleanHiddenObjects)
                if (go != null) { go.SetActive(true); changed.Add(go.name); }
            CleanHiddenObjects.Clear();
            foreach (var (cg, a, added) in CleanGroups)
            {
                if (cg == null) continue;
                if (added) UnityEngine.Object.Destroy(cg);
                else cg.alpha = a;
                changed.Add(cg.gameObject.name);
            }
            CleanGroups.Clear();
            Plugin.Log.LogInfo("[Forge/Kino] Aufnahme-Modus aus.");
        }
        return changed;
    }

    /// <summary>
    /// Records whether a full hide was asked for through cine.hud, as opposed to one triggered
    /// elsewhere; read through HudExplicit.
    /// </summary>
    private static bool _hudExplicit;

    [BridgeMethod("cine.timing")]
    private static void Timing(JObject p, EditorBridge.Job job)
    {
        // restore: die gemerkten Werte zurück; sonst beim ersten Mal merken, dann setzen
        if (p.Value<bool?>("restore") == true)
        {
            // Each value is restored only if it was saved, and both are then forgotten so the next
            // setting call saves afresh.
            if (_vsyncBefore.HasValue) QualitySettings.vSyncCount = _vsyncBefore.Value;
            if (_fpsBefore.HasValue) Application.targetFrameRate = _fpsBefore.Value;
            _vsyncBefore = _fpsBefore = null;
        }
        else
        {
            // Originals are saved only when nothing is saved yet, so after several calls restore
            // still returns to the state before the first one.
            if (!_vsyncBefore.HasValue)
            {
                _vsyncBefore = QualitySettings.vSyncCount;
                _fpsBefore = Application.targetFrameRate;
            }
            if (p["vSyncCount"] != null)
                QualitySettings.vSyncCount = Mathf.Clamp(p.Value<int>("vSyncCount"), 0, 4);
            if (p["targetFrameRate"] != null)
                Application.targetFrameRate = p.Value<int>("targetFrameRate");
        }
        var rate = Screen.currentResolution.refreshRateRatio;
        // fps uses smoothDeltaTime with a floor of 0.0001 to avoid dividing by zero; saved is null
        // after a restore.
        job.Complete(new JObject
        {
            ["vSyncCount"] = QualitySettings.vSyncCount,
            ["targetFrameRate"] = Application.targetFrameRate,
            ["refreshRate"] = Math.Round(rate.value, 3),
            ["screen"] = $"{Screen.width}x{Screen.height}",
            ["fullScreenMode"] = Screen.fullScreenMode.ToString(),
            ["fps"] = Math.Round(1f / Mathf.Max(0.0001f, Time.smoothDeltaTime), 1),
            ["saved"] = _vsyncBefore.HasValue
                ? new JObject { ["vSyncCount"] = _vsyncBefore, ["targetFrameRate"] = _fpsBefore }
                : null,
        });
    }

    /// <summary>
    /// Den Blick der Spielfigur aus Zahlen: auf einen Punkt (lookAt) oder auf
    /// Yaw/Pitch des Spiels. Mit duration gleitet der Blick dorthin.
    /// </summary>
    [BridgeMethod("cine.look")]
    private static void LookCmd(JObject p, EditorBridge.Job job)
    {
        var c = Character.localCharacter ?? throw new InvalidOperationException("Keine Spielfigur.");
        // cur is read before any change and is what the reply reports as the current look.
        var cur = c.data.lookValues;
        Vector2? target = null;
        if (p["lookAt"] != null)
        {
            // The direction runs from the character's head to the point and is converted to the
            // game's yaw and pitch.
            var to = V(p["lookAt"]) - c.Head;
            var lv = HelperFunctions.DirectionToLook(to.normalized);
            target = new Vector2(lv.x, lv.y);
        }
        else if (p["yaw"] != null || p["pitch"] != null)
        {
            // A missing yaw or pitch keeps the current value for that axis.
            target = new Vector2(
                p.Value<float?>("yaw") ?? cur.x,
                p.Value<float?>("pitch") ?? cur.y);
        }
        if (target.HasValue)
        {
            var t = target.Value;
            // Pitch is clamped to plus or minus 85. Yaw is unwrapped to the nearest equivalent:
            // cur 350 with target 10 gives DeltaAngle 20, so t.x becomes 370 and the glide turns
            // 20 degrees, not 340.
            t.y = Mathf.Clamp(t.y, -85f, 85f);
            t.x = cur.x + Mathf.DeltaAngle(cur.x, t.x);
            // Duration defaults to 0 and cannot go negative.
            CineDirector.Ensure().StartLook(cur, t, Mathf.Max(0f, p.Value<float?>("duration") ?? 0f));
        }
        // With neither lookAt nor yaw or pitch nothing starts and target is null, so the call
        // works as a query.
        job.Complete(new JObject
        {
            ["yaw"] = Math.Round(cur.x, 2),
            ["pitch"] = Math.Round(cur.y, 2),
            ["target"] = target.HasValue
                ? new JArray(Math.Round(target.Value.x, 2), Math.Round(target.Value.y, 2))
                : null,
        });
    }

    /// <summary>
    /// Pairs each canvas disabled here with the enabled value to restore; entries are only added
    /// for canvases that were enabled.
    /// </summary>
    private static readonly List<(Canvas, bool)> HiddenCanvases = new();
    private static readonly List<GameObject> CleanHiddenObjects = new();
    /// <summary>
    /// Holds the alpha a CanvasGroup had before fading and whether it was created here.
    /// </summary>
    private static readonly List<(CanvasGroup go, float alpha, bool added)> CleanGroups = new();
    internal static bool HudClean;
    private static bool _cleanSceneHook;
    /// <summary>
    /// Null means no frame-rate settings are saved.
    /// </summary>
    private static int? _vsyncBefore, _fpsBefore;
    internal static bool HudExplicit => _hudExplicit;

    internal static List<string> SetHud(bool hide)
    {
        EnsurePatches();
        var changed = new List<string>();
        if (hide)
        {
            HudHidden = true;
            // 1) alle Wurzel-Leinwände außer denen im Weltraum
            foreach (var cnv in UnityEngine.Object.FindObjectsByType<Canvas>(
                         FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                // World-space canvases are skipped so UI placed in the scene stays visible; nested
                // canvases disappear with their root.
                if (cnv == null || !cnv.isRootCanvas || cnv.renderMode == RenderMode.WorldSpace) continue;
                if (!cnv.enabled) continue;                      // schon aus
                // Repeated hide calls add no duplicates, so a restore never enables a canvas twice
                // or with a stale value.
                if (HiddenCanvases.Any(h => h.Item1 == cnv)) continue;
                HiddenCanvases.Add((cnv, true));
                cnv.enabled = false;
            }
            // 2) die HUD-Leinwand des Spiels, falls sie oben nicht dabei war
            if (GUIManager.instance != null && GUIManager.instance.hudCanvas != null
                && GUIManager.instance.hudCanvas.enabled
                && !HiddenCanvases.Any(h => h.Item1 == GUIManager.instance.hudCanvas))
            {
                HiddenCanvases.Add((GUIManager.instance.hudCanvas, true));
                GUIManager.instance.hudCanvas.enabled = false;
            }
            // changed lists every recorded canvas still alive, including those hidden by earlier
            // calls.
            changed.AddRange(HiddenCanvases.Where(h => h.Item1 != null).Select(h => h.Item1.name));
            Plugin.Log.LogInfo($"[Forge/Kino] Oberfläche aus: IMGUI gesperrt, {HiddenCanvases.Count} Leinwand/Leinwände aus ({string.Join(", ", changed)}).");
        }
        else
        {
            HudHidden = false;
            foreach (var (cnv, was) in HiddenCanvases)
            {
                // Destroyed canvases are skipped; the list is cleared afterwards either way.
                if (cnv == null) continue;
                cnv.enabled = was;
                changed.Add(cnv.name);
            }
            HiddenCanvases.Clear();
            Plugin.Log.LogInfo($"[Forge/Kino] Oberfläche wieder an ({changed.Count} Leinwand/Leinwände).");
        }
        return changed;
    }

    private static void EnsurePatches()
    {
        if (_harmony == null)
        {
            // The same instance also carries the OnGUI prefixes added further down.
            _harmony = new Harmony("com.dormelor.peakworkshop.cine");
            try
            {
                // Eingabesperre: Prefix vor CharacterInput.Sample
                var m = AccessTools.Method(typeof(CharacterInput), "Sample");
                // If this patch fails, only the input freeze is lost; the OnGUI scan still runs.
                _harmony.Patch(m, prefix: new HarmonyMethod(typeof(CineBridge), nameof(InputPrefix)));
            }
            catch (Exception e) { Plugin.Log.LogError($"[Forge/Kino] Eingabesperre nicht möglich: {e.Message}"); }
        }
        // OnGUI-Sperre: an allen MonoBehaviours dieses Plugins und der übrigen
        // BepInEx-Plugins, einmalig
        if (_guiPatched) return;
        _guiPatched = true;
        int count = 0, skipped = 0;
        var guiPrefix = new HarmonyMethod(typeof(CineBridge), nameof(GuiPrefix));
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            string loc;
            // Dynamic assemblies have no location and reading it can throw; an empty string leaves
            // only this assembly eligible.
            try { loc = asm.IsDynamic ? "" : (asm.Location ?? ""); } catch { loc = ""; }
            bool ours = asm == typeof(CineBridge).Assembly;
            // Both separators are checked so the path test works with either form of plugin path.
            bool game = loc.IndexOf(@"BepInEx\plugins", StringComparison.OrdinalIgnoreCase) >= 0
                     || loc.IndexOf(@"BepInEx/plugins", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!ours && !game) continue;
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            catch { continue; }
            foreach (var t in types)
            {
                if (t == null || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                MethodInfo on;
                try
                {
                    // DeclaredOnly with no parameters patches each OnGUI only on the type that
                    // declares it, so inherited ones are not patched a second time.
                    on = t.GetMethod("OnGUI",
                        BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.Instance | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                catch { continue; }
                // Abstract and open generic methods have no body that Harmony can patch.
                if (on == null || on.IsAbstract || on.ContainsGenericParameters) continue;
                try
                {
                    _harmony.Patch(on, prefix: guiPrefix);
                    count++;
                }
                catch (Exception e) { skipped++; Plugin.Log.LogWarning($"[Forge/Kino] OnGUI von {t.FullName} nicht sperrbar: {e.Message}"); }
            }
        }
        Plugin.Log.LogInfo($"[Forge/Kino] OnGUI-Sperre an {count} Klasse(n) angebracht" + (skipped > 0 ? $", {skipped} fehlgeschlagen." : "."));
    }

    /// <summary>Vor jedem OnGUI: bei ausgeblendeter Oberfläche alles aus; im
    /// Aufnahme-Modus die Hinweise dieser Werkstatt und fremde Overlays aus,
    /// die übrigen eigenen bleiben.</summary>
    private static bool GuiPrefix(MonoBehaviour __instance)
    {
        // Returning false from a Harmony prefix skips the original OnGUI for this frame.
        if (HudHidden) return false;          // OnGUI AUS

        if (!HudClean || __instance == null) return true;
        // HotkeyHint is in this assembly, so it must be excluded before the assembly check below
        // would keep it.
        if (__instance is HotkeyHint) return false;   // die Hinweise dieser Werkstatt aus
        // eigene Overlays bleiben, alles andere OnGUI aus
        return __instance.GetType().Assembly == typeof(CineBridge).Assembly;
    }

    /// <summary>Bei gesperrter Eingabe: die Eingabe zurücksetzen und das
    /// Einlesen überspringen.</summary>
    private static bool InputPrefix(CharacterInput __instance)
    {
        if (!InputFrozen) return true;
        // The input is reset before Sample is skipped, so input held from the last frame does not
        // keep moving the character.
        __instance.ResetInput();
        return false;
    }

    /// <summary>
    /// Anything except "linear", including unknown words, selects smooth easing.
    /// </summary>
    private static CineDirector.EaseMode Ease(JObject p) =>
        (p.Value<string>("ease") ?? "smooth").Trim().ToLowerInvariant() == "linear"
            ? CineDirector.EaseMode.Linear
            : CineDirector.EaseMode.Smooth;

    /// <summary>Punkt aus [x, y, z] oder {x, y, z}.</summary>
    internal static Vector3 V(JToken t)
    {
        // Arrays longer than three use only the first three entries.
        if (t is JArray a && a.Count >= 3)
            return new Vector3(a[0].Value<float>(), a[1].Value<float>(), a[2].Value<float>());
        if (t is JObject o)
            return new Vector3(o.Value<float>("x"), o.Value<float>("y"), o.Value<float>("z"));
        throw new ArgumentException("Punkt als [x, y, z] erwartet.");
    }

    /// <summary>
    /// Coordinates are rounded to two decimals for JSON replies.
    /// </summary>
    internal static JArray J(Vector3 v) =>
        new JArray(Math.Round(v.x, 2), Math.Round(v.y, 2), Math.Round(v.z, 2));
}
