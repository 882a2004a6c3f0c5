using System.Collections.Generic;
using Newtonsoft.Json;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Build;

/// <summary>Drives the map's sky on top of the game's day-and-night cycle. It can pin the time of day,
/// set the day-sky tint, the sun's colour and intensity, the haze (<c>EXTRAFOG</c>), the space look
/// (<c>InSpace</c>) and the forge's own stars. The level in effect is chosen in this order: the
/// entered sky zone that wins, then the sky of the current stage, then <c>map.Sky</c>. A change of
/// level fades from what is on screen.</summary>
internal sealed class ForgeSky : MonoBehaviour
{
    private static ForgeSky _instance;

    /// <summary>The sky level in effect this frame. Null while the game's own sky shows.</summary>
    internal static SkySpec Effective { get; private set; }

    /// <summary>Which level is in effect. The possible values are <c>game</c>, <c>map</c>,
    /// <c>stage:&lt;name&gt;</c>, <c>zone:#&lt;hazard&gt;</c>, or <c>zone:&lt;label&gt;@&lt;id&gt;</c> for a
    /// zone that is not a hazard.</summary>
    internal static string Source { get; private set; } = "game";

    /// <summary>A readable label for the level in effect.</summary>
    internal static string SourceLabel { get; private set; } = "";

    /// <summary>The hazard index of the winning sky zone, or <c>-1</c> if there is none.</summary>
    internal static int SourceHazard { get; private set; } = -1;

    /// <summary>The progress of the fade. It is <c>1</c> once the fade is done.</summary>
    internal static float Progress { get; private set; } = 1f;

    /// <summary>The game's extra-fog shader global. It is only set while a level wants it.</summary>
    private static readonly int ExtraFog = Shader.PropertyToID("EXTRAFOG");

    /// <summary>The game's space-look shader global. It is driven from the level's <c>Space</c> value.</summary>
    private static readonly int InSpace = Shader.PropertyToID("InSpace");

    /// <summary>The sky presets the editor's sky panel offers, with labels in the current language.</summary>
    internal static (string Name, string Label, SkySpec Sky)[] Presets
    {
        get
        {
            var list = new (string Name, string Label, SkySpec Sky)[CtPresets.Length];
            for (var i = 0; i < CtPresets.Length; i++)
            {
                list[i] = (CtPresets[i].Name, Loc.Tr(CtPresets[i].De, CtPresets[i].En), CtPresets[i].Sky);
            }

            return list;
        }
    }

    /// <summary>The built-in sky presets. Each entry has a name, a German label, an English label and a
    /// sky. A null sky means the game's own.</summary>
    private static readonly (string Name, string De, string En, SkySpec Sky)[] CtPresets =
    [
        ("spiel", "Wie im Spiel", "Game default", null),
        ("fallguys", "Fall Guys", "Fall Guys", new SkySpec
        {
            Time = 12f, TimeSpeed = 0f, Top = "#3E9BFF", Mid = "#8FD3FF", Bottom = "#E4F6FF",
            SunColor = "#FFF3D9", SunIntensity = 1.25f, Haze = 0f
        }),
        ("mittag", "Klarer Mittag", "Clear midday", new SkySpec
        {
            Time = 12f, TimeSpeed = 0f, Top = "#2F6FD6", Mid = "#6FA8E8", Bottom = "#CFE3F5",
            SunColor = "#FFFFFF", SunIntensity = 1.1f, Haze = 0.1f
        }),
        ("abend", "Sonnenuntergang", "Sunset", new SkySpec
        {
            Time = 18.2f, TimeSpeed = 0f, Top = "#3B2A6B", Mid = "#FF7A59", Bottom = "#FFD08A",
            SunColor = "#FF9A5A", SunIntensity = 1f, Haze = 0.25f
        }),
        ("pastell", "Pastell", "Pastel", new SkySpec
        {
            Time = 11f, TimeSpeed = 0f, Top = "#FFB3E6", Mid = "#C9B8FF", Bottom = "#B8F0FF",
            SunColor = "#FFF0FA", SunIntensity = 1.1f, Haze = 0.05f
        }),
        ("sturm", "Sturm", "Storm", new SkySpec
        {
            Time = 14f, TimeSpeed = 0f, Top = "#2E343C", Mid = "#56606B", Bottom = "#8F99A4",
            SunColor = "#BFC7D0", SunIntensity = 0.45f, Haze = 0.7f
        }),
        ("nadir", "Nadir (Sterne & Polarlicht)", "Nadir (stars & aurora)", new SkySpec
        {
            Time = 23.5f, TimeSpeed = 0f,
            Top = "#00000000", Mid = "#00000000", Bottom = "#00000000",
            SunColor = "#FFFFFF", SunIntensity = 1f, Haze = 0f, Space = 1f
        }),
        ("weltall", "Weltall (Sterne)", "Space (stars)", new SkySpec
        {
            Time = 23.5f, TimeSpeed = 0f,
            Top = "#00000000", Mid = "#00000000", Bottom = "#00000000",
            SunColor = "#FFFFFF", SunIntensity = 1f, Haze = 0f, Space = 1f,
            Stars = 0.85f, Aurora = 0f, MilkyWay = 0.6f, Nebula = 0.25f, Meteors = 0.3f
        }),
        ("nacht", "Nacht", "Night", new SkySpec
        {
            Time = 23.5f, TimeSpeed = 0f, Top = "#03050F", Mid = "#0E1735", Bottom = "#243259",
            SunColor = "#9FB4FF", SunIntensity = 1f, Haze = 0.1f
        })
    ];

    /// <summary>Returns a copy of the named preset's sky for the editor to edit freely. The copy is tagged
    /// with that name. Returns null for "spiel" and for a name that no preset has.</summary>
    internal static SkySpec PresetCopy(string name)
    {
        foreach (var p in CtPresets)
        {
            if (!string.Equals(p.Name, name, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The sky is copied by a JSON round trip so edits never reach the shared preset
            // instance.
            return p.Sky == null ? null : SkySpecExtensions.WithPreset(JsonConvert.DeserializeObject<SkySpec>(JsonConvert.SerializeObject(p.Sky)), p.Name);
        }

        return null;
    }

    /// <summary>A deep copy of a sky (JSON round trip), so a stage's own sky never shares fields with the map's.</summary>
    internal static SkySpec Clone(SkySpec sky) =>
        sky == null ? null : JsonConvert.DeserializeObject<SkySpec>(JsonConvert.SerializeObject(sky));

    /// <summary>Creates the persistent driver the first time it is called. Later calls do nothing.</summary>
    internal static void Ensure()
    {
        if (_instance != null)
        {
            return;
        }

        var go = new GameObject("LorviNex_Sky");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<ForgeSky>();
    }

    /// <summary>Returns the zone's sky effect, or null when the zone has none.</summary>
    internal static EffectSpec SkyEffectOf(ForgeEffectZone z)
    {
        if (z == null || z.Effects == null)
        {
            return null;
        }

        foreach (var fx in z.Effects)
        {
            if (fx != null && fx.Kind == "sky" && fx.Sky != null)
            {
                return fx;
            }
        }

        return null;
    }

    private struct Applied
    {
        internal float Blend, Hour, SunMul, Haze, Space;
        internal Color Top, Mid, Bottom, Sun;
        internal ForgeStarSky.Values Night;
    }

    private Applied _last;

    /// <summary>The applied values that the running fade starts from.</summary>
    private Applied _from;

    private bool _hasLast;

    private float _fadeStart, _fadeLen, _dayLength0 = -1f;

    /// <summary>Whether the forge set <c>InSpace</c> last frame. If so, a cleared level sets it back to
    /// zero instead of leaving the space look up.</summary>
    private bool _spaceSet;

    /// <summary>The sky zones that the camera or player is inside, each with the time it was entered. The
    /// highest <c>Priority</c> wins, and the zone entered last breaks a tie. A zone is dropped as soon as
    /// the point leaves it.</summary>
    private readonly Dictionary<ForgeEffectZone, float> _entered = new();

    private readonly List<ForgeEffectZone> _enteredKeys = [];

    private string _source = "";

    private bool _applied;

    private float _skyBlend0;

    private Color _top0, _mid0, _bottom0;

    /// <summary>True on frames where the forge writes <c>EXTRAFOG</c>.</summary>
    internal static bool SetsHaze;

    private SkySpec Resolve(PeakMap map, out string source, out string label, out int hazard, out float fade)
    {
        source = "game";
        label = "";
        hazard = -1;
        fade = 0f;
        if (map?.Base == null)
        {
            return null;
        }

        // In the editor, the point is the editor camera. In play, it is the observed or local character.
        Vector3? probe = null;
        if (EditorMode.Active)
        {
            var rig = EditorMode.Instance?.CameraRig;
            var cam = rig != null && rig.Cam != null ? rig.Cam : Camera.main;
            if (cam != null)
            {
                probe = cam.transform.position;
            }
        }
        else
        {
            // A character in the airport gives no point, which clears every entered zone.
            var ch = Character.observedCharacter != null ? Character.observedCharacter : Character.localCharacter;
            if (ch != null && !ch.inAirport)
            {
                probe = ch.Center;
            }
        }

        _enteredKeys.Clear();
        _enteredKeys.AddRange(_entered.Keys);
        foreach (var zone in _enteredKeys)
        {
            // Zones are dropped when they are destroyed, disabled, lose their sky effect, or the
            // point leaves them or is unknown. The keys are copied first because the dictionary
            // cannot be changed while it is being walked.
            if (zone == null || !zone.isActiveAndEnabled || SkyEffectOf(zone) == null || !probe.HasValue || !zone.Inside(probe.Value))
            {
                _entered.Remove(zone);
            }
        }

        _enteredKeys.Clear();
        if (probe.HasValue)
        {
            foreach (var zone in ForgeEffectZone.Active)
            {
                if (zone != null && zone.isActiveAndEnabled && !_entered.ContainsKey(zone) && SkyEffectOf(zone) != null && zone.Inside(probe.Value))
                {
                    // A zone keeps its first entry time while the point stays inside, so the
                    // last-entered tie-break refers to the moment of entering, not to the current
                    // frame.
                    _entered[zone] = Time.unscaledTime;
                }
            }
        }

        ForgeEffectZone best = null;
        EffectSpec bestFx = null;
        var bestPriority = int.MinValue;
        var bestTime = float.MinValue;
        foreach (var kv in _entered)
        {
            var fx = SkyEffectOf(kv.Key);
            var priority = fx.Priority ?? 0;
            if (priority > bestPriority || (priority == bestPriority && kv.Value > bestTime))
            {
                best = kv.Key;
                bestFx = fx;
                bestPriority = priority;
                bestTime = kv.Value;
            }
        }

        if (best != null)
        {
            var tag = best.GetComponentInParent<ForgeTag>();
            hazard = tag != null && tag.kind == ForgeTag.Kind.Hazard ? tag.index : -1;
            // The default label "Effektzone" is swapped for a numbered sky-zone label. For a zone
            // that is not a hazard, hazard is -1, so the number shown is 0.
            label = best.Label == "Effektzone" || string.IsNullOrEmpty(best.Label)
                ? Loc.Tr($"Himmelszone {hazard + 1}", $"Sky zone {hazard + 1}")
                : best.Label;
            // A hazard zone is keyed by its index. Any other zone is keyed by its label and
            // instance id, so two zones with the same label still count as different sources and
            // fade between each other.
            source = "zone:" + (hazard < 0 ? best.Label + "@" + best.GetInstanceID() : "#" + hazard);
            // A fade set on the sky wins over one set on the effect. Zones default to 3 s, while
            // stages and the map default to 8 s.
            fade = bestFx.Sky.Fade ?? bestFx.Fade ?? 3f;
            return bestFx.Sky;
        }

        if (map.Base.Skies != null && map.Base.Skies.Count > 0)
        {
            var slot = -1;
            if (EditorMode.Active && SegmentFocus.Focus >= 0)
            {
                slot = SegmentPlacer.BaseSlotOf(SegmentFocus.Focus);
            }
            else
            {
                // The highest visible stage wins. If no stage is visible, the game's current segment is used.
                var mask = ForgeStageVisibility.ActiveMask;
                if (mask > 0)
                {
                    // Only stage slots 0 to 4 are checked. The highest set bit wins, so a mask of
                    // 0b00110 picks slot 2.
                    for (var i = 4; i >= 0; i--)
                    {
                        if ((mask & (1 << i)) != 0)
                        {
                            slot = i;
                            break;
                        }
                    }
                }

                if (slot < 0)
                {
                    var handler = Singleton<MapHandler>.Instance;
                    if (handler != null)
                    {
                        slot = handler.currentSegment;
                    }
                }
            }

            if (slot >= 0 && slot < 5 && map.Base.Skies.TryGetValue(SegmentPlacer.Name(slot), out var stageSky) && stageSky != null)
            {
                source = "stage:" + SegmentPlacer.Name(slot);
                label = SegmentFocus.Label(slot);
                fade = stageSky.Fade ?? 8f;
                return stageSky;
            }
        }

        // The fade is taken from the map sky even when that sky is null, so the fade back to the
        // game's own sky lasts 8 s.
        fade = map.Base.Sky?.Fade ?? 8f;
        if (map.Base.Sky != null)
        {
            source = "map";
            return map.Base.Sky;
        }

        return null;
    }

    private void LateUpdate()
    {
        var dnm = DayNightManager.instance;
        var map = EditorSession.HasMap ? EditorSession.Map : RuntimeGenerator.ActiveMap;
        if (dnm == null || dnm.sun == null)
        {
            _applied = false;
            _hasLast = false;
            _dayLength0 = -1f;
            _source = "";
            ForgeStarSky.Off();
            return;
        }

        var level = Resolve(map, out var src, out var why, out var hazard, out var fade);
        Source = src;
        SourceLabel = why;
        SourceHazard = hazard;
        Effective = level;
        // The game's sky is only handed back once a fade into "no level" has finished. While that
        // fade runs, src differs or Progress is below 1, so the code falls through and keeps
        // blending toward the saved values.
        if (level == null && (!_applied || Progress >= 1f) && src == _source)
        {
            if (_applied)
            {
                Restore(dnm);
            }

            ForgeStarSky.Off();
            Progress = 1f;
            _hasLast = false;
            return;
        }

        // The game's own values are captured only on the first applied frame. They are what
        // Restore writes back and what a level falls back to for any field it leaves unset.
        if (!_applied)
        {
            _dayLength0 = dnm.dayLengthInMinutes;
            _skyBlend0 = dnm.specialDaySkyBlend;
            _top0 = dnm.specialTopColor;
            _mid0 = dnm.specialMidColor;
            _bottom0 = dnm.specialBottomColor;
            _applied = true;
        }

        // A change of level starts a fade from what is already on screen.
        // The first entry is a cut, because there is nothing to fade from. A fade of 0 is also a cut.
        if (src != _source)
        {
            // A fade needs a frame that has already been applied. The first level after the game's
            // own sky, or after a reset, cuts straight to the target.
            if (_hasLast && _source.Length > 0)
            {
                _from = _last;
                _fadeStart = Time.unscaledTime;
                _fadeLen = Mathf.Max(0f, fade);
            }
            else
            {
                _fadeLen = 0f;
            }

            _source = src;
        }

        // The fade runs on unscaled time, so a paused or slowed game still finishes it. With a
        // fade length of 4 s, 1 s after the change gives 0.25, and SmoothStep eases that to about
        // 0.16.
        var goal = _fadeLen > 0.01f ? Mathf.Clamp01((Time.unscaledTime - _fadeStart) / _fadeLen) : 1f;
        Progress = goal;
        var k = Mathf.SmoothStep(0f, 1f, goal);
        // Blending only happens during a fade that has a recorded start. Otherwise every value
        // goes straight to its target.
        var blend = goal < 1f && _hasLast;
        // With no TimeSpeed, a pinned Time freezes the clock and an unpinned level keeps the
        // game's normal speed of 1.
        var speed = level != null ? level.TimeSpeed ?? (level.Time.HasValue ? 0f : 1f) : 1f;
        if (level != null && level.Time.HasValue && speed <= 0f)
        {
            var target = Mathf.Repeat(level.Time.Value, 24f);
            // The hour fades the short way round the clock. DeltaAngle works in degrees, so hours
            // are scaled by 15 (360 / 24). From 23 to 1 the step is +2 hours through midnight, not
            // -22.
            dnm.timeOfDay = blend ? Mathf.Repeat(_from.Hour + (Mathf.DeltaAngle(_from.Hour * 15f, target * 15f) / 15f) * k, 24f) : target;
        }

        // A speed of 0 or less stands the cycle still with a very long day. Otherwise the saved
        // day length is divided by the speed, so a speed of 2 makes days half as long.
        dnm.dayLengthInMinutes = speed <= 0f ? 1000000f : _dayLength0 / speed;
        var dayOn = level != null && (level.Top != null || level.Mid != null || level.Bottom != null);
        var blend0 = dayOn ? Mathf.Clamp01(level.Blend ?? 1f) : _skyBlend0;
        var top = dayOn && LookApplier.TryParse(level.Top, out var c) ? c : _top0;
        var mid = dayOn && LookApplier.TryParse(level.Mid, out c) ? c : _mid0;
        var bottom = dayOn && LookApplier.TryParse(level.Bottom, out c) ? c : _bottom0;
        dnm.specialDaySkyBlend = blend ? Mathf.Lerp(_from.Blend, blend0, k) : blend0;
        dnm.specialTopColor = blend ? Color.Lerp(_from.Top, top, k) : top;
        dnm.specialMidColor = blend ? Color.Lerp(_from.Mid, mid, k) : mid;
        dnm.specialBottomColor = blend ? Color.Lerp(_from.Bottom, bottom, k) : bottom;
        // UpdateCycle must run after the sky fields are written and before the light is touched,
        // because the light code reads the values that the cycle has just set.
        dnm.UpdateCycle();

        // The light is the sun or the moon, whichever of the two is enabled.
        var lightObj = dnm.sun.enabled ? dnm.sun : dnm.moon;
        var sunCol = Color.white;
        var sunMul = 1f;
        if (lightObj != null)
        {
            // If the level sets no colour, the game's own light colour stays.
            var col = level != null && LookApplier.TryParse(level.SunColor, out var cc) ? cc : lightObj.color;
            // The level's multiplier on the light's intensity. The default is 1.
            var mul = level != null && level.SunIntensity.HasValue ? Mathf.Max(0f, level.SunIntensity.Value) : 1f;
            sunCol = blend ? Color.Lerp(_from.Sun, col, k) : col;
            sunMul = blend ? Mathf.Lerp(_from.SunMul, mul, k) : mul;
            lightObj.color = sunCol;
            // The intensity is multiplied rather than set, so this relies on UpdateCycle having
            // just rewritten the light's intensity this frame. Without that, the multiplier would
            // build up from frame to frame.
            lightObj.intensity *= sunMul;
        }

        // The haze uses the game's own EXTRAFOG, and is only set while a level wants it.
        // With "no haze at all", it is driven to 0.
        var gate = Shader.GetGlobalFloat(ExtraFog);
        SetsHaze = level?.Haze != null || SegmentPlacer.NoFogAtAll || blend;
        // Without a level haze, the value read back from the global is used, so a fade out of a
        // haze level ends on whatever the game has set.
        var haze0 = level?.Haze ?? (SegmentPlacer.NoFogAtAll ? 0f : gate);
        var haze = blend ? Mathf.Lerp(_from.Haze, haze0, k) : haze0;
        if (SetsHaze)
        {
            Shader.SetGlobalFloat(ExtraFog, Mathf.Clamp01(haze));
        }

        // The game's space look (InSpace). It is only driven while a level asks for it, or to clear it afterwards.
        var space = Mathf.Clamp01(level?.Space ?? 0f);
        var space0 = blend ? Mathf.Lerp(_from.Space, space, k) : space;
        // The void biome drives the same global. While the biome is active, it wins.
        var biome = false;
        // Reading the biome flag can throw, and any failure is treated as no biome.
        try
        {
            biome = Peak.VoidBiome.VoidBiomeActive;
        }
        catch
        {
        }

        // InSpace is written only while this frame wants some space look, or once more to clear it
        // after a level that set it. The void biome keeps control of the global while it is
        // active.
        if (!biome && (space0 > 0.001f || _spaceSet))
        {
            Shader.SetGlobalFloat(InSpace, space0);
            _spaceSet = space0 > 0.001f;
        }

        var night = NightOf(level, map);
        var nt = blend ? ForgeStarSky.Values.Lerp(_from.Night, night, k) : night;
        // The hide flags come from the target and are not blended, so they switch at the start of
        // a fade.
        nt.HideGameStars = night.HideGameStars;
        // The game's aurora is only hidden while the space look is actually showing and the void
        // biome is not.
        nt.HideGameAurora = night.HideGameAurora && !biome && space0 > 0.001f;
        ForgeStarSky.Apply(nt);
        _last = new Applied
        {
            Space = space0,
            Night = nt,
            Blend = dnm.specialDaySkyBlend,
            Hour = dnm.timeOfDay,
            SunMul = sunMul,
            Haze = haze,
            Top = dnm.specialTopColor,
            Mid = dnm.specialMidColor,
            Bottom = dnm.specialBottomColor,
            Sun = sunCol
        };
        _hasLast = true;
    }

    /// <summary>Builds the forge's star values for a level. The map's seed keeps the stars the same each
    /// time a given map is loaded.</summary>
    private static ForgeStarSky.Values NightOf(SkySpec sky, PeakMap map)
    {
        // The seed is reduced modulo 997 and made non-negative, so any map seed maps to a value
        // from 0 to 996. For example, a seed of -1000 gives 3.
        var seed = map?.Base != null ? Mathf.Abs(map.Base.Seed % 997) : 0f;
        var v = new ForgeStarSky.Values
        {
            StarColor = ForgeStarSky.DefStar,
            AuroraLow = ForgeStarSky.DefAuroraLow,
            AuroraHigh = ForgeStarSky.DefAuroraHigh,
            MeteorColor = ForgeStarSky.DefMeteor,
            MilkyWayColor = ForgeStarSky.DefMilky,
            NebulaColor = ForgeStarSky.DefNebula,
            NebulaColor2 = ForgeStarSky.DefNebula2,
            Seed = seed,
            Drift = 0.5f
        };
        if (sky == null)
        {
            return v;
        }

        var replStars = sky.Stars.HasValue || sky.StarColor != null;
        var replAurora = sky.Aurora.HasValue || sky.AuroraColor != null || sky.AuroraColor2 != null;
        var s0 = Mathf.Clamp01(sky.Space ?? 0f);
        v.HideGameStars = replStars;
        v.HideGameAurora = replAurora;
        // A level that names star or aurora settings but no strength falls back to its Space
        // value. Without any of those settings, these layers stay at 0 and the game's own stay
        // visible.
        v.Stars = replStars ? Mathf.Clamp01(sky.Stars ?? s0) : 0f;
        v.Aurora = replAurora ? Mathf.Clamp01(sky.Aurora ?? s0) : 0f;
        v.Meteors = Mathf.Clamp01(sky.Meteors ?? 0f);
        v.MilkyWay = Mathf.Clamp01(sky.MilkyWay ?? 0f);
        v.Nebula = Mathf.Clamp01(sky.Nebula ?? 0f);
        v.Drift = Mathf.Clamp01(sky.Drift ?? 0.5f);
        if (LookApplier.TryParse(sky.StarColor, out var c))
        {
            v.StarColor = c;
        }

        if (LookApplier.TryParse(sky.AuroraColor, out c))
        {
            v.AuroraLow = c;
        }

        if (LookApplier.TryParse(sky.AuroraColor2, out c))
        {
            v.AuroraHigh = c;
        }

        if (LookApplier.TryParse(sky.MeteorColor, out c))
        {
            v.MeteorColor = c;
        }

        if (LookApplier.TryParse(sky.MilkyWayColor, out c))
        {
            v.MilkyWayColor = c;
        }

        if (LookApplier.TryParse(sky.NebulaColor, out c))
        {
            v.NebulaColor = c;
        }

        if (LookApplier.TryParse(sky.NebulaColor2, out c))
        {
            v.NebulaColor2 = c;
        }

        return v;
    }

    // Hands the sky back to the game.
    private void Restore(DayNightManager dnm)
    {
        if (_spaceSet)
        {
            try
            {
                if (!Peak.VoidBiome.VoidBiomeActive)
                {
                    Shader.SetGlobalFloat(InSpace, 0f);
                }
            }
            catch
            {
            }

            _spaceSet = false;
        }

        // The day length is restored only if one was captured; -1 marks "never captured".
        if (_dayLength0 > 0f)
        {
            dnm.dayLengthInMinutes = _dayLength0;
        }

        dnm.specialDaySkyBlend = _skyBlend0;
        dnm.specialTopColor = _top0;
        dnm.specialMidColor = _mid0;
        dnm.specialBottomColor = _bottom0;
        dnm.UpdateCycle();
        _applied = false;
    }
}

/// <summary>Helper methods for <see cref="SkySpec"/>.</summary>
internal static class SkySpecExtensions
{
    internal static SkySpec WithPreset(this SkySpec s, string name)
    {
        s.Preset = name;
        return s;
    }
}
