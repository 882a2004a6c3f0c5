/*
 * Turns a few simple placement choices for scattered pieces into the game's modifier and
 * constraint entries. These entries are JObjects stored in a ScatterSpec's Modifiers and
 * Constraints lists and identified by a case-insensitive "type" field. Find, Drop and Upsert are
 * the shared list helpers. SetTilt, SetSlope, ApplyProfile and FitDefaults write entries, while
 * TiltOf and SlopeOf read them back so a slider can show the current state. Entries of types not
 * handled here stay in the lists, and CheckIn compares the result with the catalogue profile of
 * the chosen prefabs and returns at most one localized hint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Format;
using LorviNex.Editor;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Einfache Stellung verstreuter Stücke.
    /// Die Felder leiten daraus die eingebauten Spielbausteine ab:
    ///   Aufrichten = RotationToNormal (je höher Min/Max, desto mehr auf den
    ///     Hang gelegt; 0/0 = senkrecht wie ein Baum),
    ///   Drehung = RandomRotation, Grösse = RandomScale (gewürfelte Grösse) /
    ///     ForgeFit (Grösse richtet sich nach dem Platz), Senken = NormalOffset,
    ///   Steigung = Normal, Abstand = SameTypeDistance.
    /// </summary>
    internal static class PlacementSetup
    {
        /// <summary>
        /// These values are compared case-insensitively with each entry's "type" field. The PSM_
        /// types and FitType are written to Modifiers, and the PSC_ types to Constraints.
        /// </summary>
        internal const string UpType = "PSM_SetUpRotationToNormal";
        internal const string SpinType = "PSM_RandomRotation";
        internal const string ScaleType = "PSM_RandomScale";
        internal const string OffsetType = "PSM_NormalOffset";
        internal const string SlopeType = "PSC_Normal";
        internal const string DistanceType = "PSC_SameTypeDistance";
        /// <summary>Workshop-Modifier „Forge Fit Size“.</summary>
        internal const string FitType = "ForgeFitSize";
        /// <summary>Grösse, auf die Felsen eingepasst werden.</summary>
        internal const float RockSize = 5f;

        /// <summary>Ausrichten am Hang: wie stark fällt der Stein zum Hang um?</summary>
        internal enum Tilt { Aufrecht, Leicht, Halb, Hang, Zufaellig }

        // ---------- Modifier-Listen ----------
        internal static JObject Find(List<JObject> list, string type)
        {
            // Returns the first entry whose type matches ignoring case, or null for a null list or
            // no match. If there are duplicates, only the first one is found and edited.
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(list[i].Value<string>("type"), type, StringComparison.OrdinalIgnoreCase))
                    return list[i];
            return null;
        }

        /// <summary>
        /// Removes every matching entry, not just the first, and does nothing on a null list.
        /// </summary>
        private static void Drop(List<JObject> list, string type)
            => list?.RemoveAll(o => string.Equals(o.Value<string>("type"), type, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Reuses the first matching entry, so it adds a new entry only when none of that type
        /// exists. The list must not be null because a new entry is appended, which is why the
        /// callers create missing lists first.
        /// </summary>
        private static JObject Upsert(List<JObject> list, string type)
        {
            var o = Find(list, type);
            if (o != null) return o;
            o = new JObject { ["type"] = type };
            list.Add(o);
            return o;
        }

        // ---------- Aufrichten am Hang ----------
        /// <summary>Aus dem Zustand der Liste den Schieberegler zurückrechnen.</summary>
        internal static Tilt TiltOf(ScatterSpec s)
        {
            // A spin entry with maxRotation of at least 0.4 counts as random tilt even when an up
            // entry exists, and a missing maxRotation is read as 0.5 and so also counts. A profile
            // Tumble below 0.4, for example 0.2, falls through to the up entry.
            var spin = Find(s.Modifiers, SpinType);
            if (spin != null && (spin.Value<float?>("maxRotation") ?? 0.5f) >= 0.4f) return Tilt.Zufaellig;
            var up = Find(s.Modifiers, UpType);
            if (up == null) return Tilt.Aufrecht;
            // These thresholds match what SetTilt writes: 0.3 gives Leicht, 0.6 gives Halb and 1
            // gives Hang, so TiltOf after SetTilt returns the same choice. A missing maxEffect
            // counts as 1, which is Hang.
            float max = up.Value<float?>("maxEffect") ?? 1f;
            if (max <= 0.35f) return Tilt.Leicht;
            if (max <= 0.7f) return Tilt.Halb;
            return Tilt.Hang;
        }

        /// <summary>Die gewählte Stellung mit dem Zustand deckungsgleich machen – alles Fremde bleibt.</summary>
        internal static void SetTilt(ScatterSpec s, Tilt tilt)
        {
            // The list is created here so that Upsert can append to it.
            s.Modifiers = s.Modifiers ?? new List<JObject>();
            if (tilt == Tilt.Aufrecht)
            {
                // Upright removes both the up and spin entries and keeps every other modifier.
                Drop(s.Modifiers, UpType);
                Drop(s.Modifiers, SpinType);
                return;
            }
            if (tilt == Tilt.Zufaellig)
            {
                // Beliebige Drehung im Raum.
                SetUp(s, 0f, 1f);
                // A full up effect of 0..1 plus a spin of 0..1. The maxRotation of 1 is what makes
                // TiltOf report Zufaellig again.
                var spin = Upsert(s.Modifiers, SpinType);
                spin["minRotation"] = 0f;
                spin["maxRotation"] = 1f;
                return;
            }
            // Each remaining choice removes the spin entry first, so a former random setting
            // cannot take precedence over the up entry in TiltOf.
            Drop(s.Modifiers, SpinType);
            if (tilt == Tilt.Leicht) SetUp(s, 0.2f, 0.3f);      // wie die Bäume im Spiel
            else if (tilt == Tilt.Halb) SetUp(s, 0.5f, 0.6f);
            else SetUp(s, 1f, 1f);                                // komplett auf den Hang
        }

        /// <summary>
        /// Overwrites both bounds on the single up entry.
        /// </summary>
        private static void SetUp(ScatterSpec s, float min, float max)
        {
            var up = Upsert(s.Modifiers, UpType);
            up["minEffect"] = min;
            up["maxEffect"] = max;
        }

        /// <summary>
        /// Uses the current UI language from Loc.En. CheckIn instead calls CtLabel with the
        /// language passed to it.
        /// </summary>
        internal static string Label(Tilt tilt) => CtLabel(tilt, Loc.En);

        private static string CtLabel(Tilt tilt, bool english)
        {
            switch (tilt)
            {
                case Tilt.Aufrecht: return english ? "upright" : "aufrecht";
                case Tilt.Leicht: return english ? "nearly upright" : "fast aufrecht";
                case Tilt.Halb: return english ? "half on slope" : "halb auf Hang";
                case Tilt.Hang: return english ? "flat on slope" : "ganz auf Hang";
                default: return english ? "randomly tilted" : "zufällig gekippt";
            }
        }

        /// <summary>Ein Satz unter dem Schieberegler, in Sprache des Benutzers.</summary>
        internal static string Explain(Tilt tilt)
        {
            switch (tilt)
            {
                case Tilt.Aufrecht: return Loc.Tr(
                    "Senkrecht wie ein Baum, nur die Drehung ist zufällig.",
                    "Stands straight up like a tree – only the rotation is random.");
                case Tilt.Leicht: return Loc.Tr(
                    "Folgt dem Hang zu 20–30 % – so setzt das Spiel seine Bäume.",
                    "Leans 20–30 % with the slope – how the game places its trees.");
                case Tilt.Halb: return Loc.Tr(
                    "Halb auf den Hang gelegt – für Büsche und Blattwerk.",
                    "Leans halfway onto the slope – for bushes and foliage.");
                case Tilt.Hang: return Loc.Tr(
                    "Liegt ganz auf dem Hang – Platten, Treibholz, Koffer.",
                    "Lies flat on the slope – slabs, driftwood, luggage.");
                default: return Loc.Tr(
                    "Beliebig gedreht, auch über Kopf – nur für Felsbrocken.",
                    "Any rotation, even upside down – boulders only.");
            }
        }

        /// <summary>(min, max) des Hang-Filters; NaN wenn keiner gesetzt ist.</summary>
        internal static (float Min, float Max) SlopeOf(ScatterSpec s)
        {
            var c = Find(s.Constraints, SlopeType);
            // Both bounds are NaN when there is no slope constraint, and CheckIn treats that as no
            // limit. If an entry exists but its fields are missing, they default to 0 and 50.
            if (c == null) return (float.NaN, float.NaN);
            return (c.Value<float?>("minAngle") ?? 0f, c.Value<float?>("maxAngle") ?? 50f);
        }

        internal static void SetSlope(ScatterSpec s, float min, float max)
        {
            s.Constraints = s.Constraints ?? new List<JObject>();
            var c = Upsert(s.Constraints, SlopeType);
            // Min is clamped to -1..179 and max to 0..180, but min is not forced below max.
            c["minAngle"] = Mathf.Clamp(min, -1f, 179f);
            c["maxAngle"] = Mathf.Clamp(max, 0f, 180f);
        }

        /// <summary>
        /// Die Stellung eines Katalog-Eintrags für die gewählten Stücke
        /// (einmalig beim Einsetzen aus dem Katalog).
        /// </summary>
        internal static void ApplyProfile(ScatterSpec s, PlacementProfiles.Profile p)
        {
            // A null spec or null profile is ignored. Any fit-size entry is dropped before the
            // profile is applied.
            if (s == null || p == null) return;
            s.Modifiers = s.Modifiers ?? new List<JObject>();
            s.Constraints = s.Constraints ?? new List<JObject>();
            Drop(s.Modifiers, FitType);
            // A spanning profile removes the up, spin and offset entries, allows slopes of 55–130°
            // and returns early, so none of the tumble, scale or offset settings below apply.
            if (p.Spans)
            {
                // Spannt sich zur nächsten Wand.
                Drop(s.Modifiers, UpType);
                Drop(s.Modifiers, SpinType);
                Drop(s.Modifiers, OffsetType);
                // The minimum spacing is 60 % of SpanMin but at least 10: SpanMin 30 gives 18 and
                // SpanMin 10 gives 10. A SpanMin of 0 leaves any distance entry untouched.
                SetSlope(s, 55f, 130f);
                if (p.SpanMin > 0f)
                    Upsert(s.Constraints, DistanceType)["minDistance"] = Mathf.Max(10f, p.SpanMin * 0.6f);
                // Der Strahl muss auch Objekte treffen.
                s.LayerType = "AllPhysical";
                s.OpenSky = true;
                // A custom mode is kept, and every other mode becomes surface.
                if (!string.Equals(s.Mode, "custom", StringComparison.OrdinalIgnoreCase))
                    s.Mode = "surface";
                return;
            }
            // A negative Tumble removes the spin entry; otherwise rotation runs from 0 to Tumble.
            if (p.Tumble >= 0f)
            {
                var spin = Upsert(s.Modifiers, SpinType);
                spin["minRotation"] = 0f;
                spin["maxRotation"] = p.Tumble;
            }
            else Drop(s.Modifiers, SpinType);
            // Bäume, Pflanzen und Pilze bleiben senkrecht.
            if (p.UpMax >= 0f && !PlacementSetup.Vegetation(s.Prefabs))
                SetUp(s, Mathf.Max(0f, p.UpMin), p.UpMax);
            else Drop(s.Modifiers, UpType);
            // The slope filter is changed only outside surface mode, and a NaN AngleMax removes
            // it.
            if (!string.Equals(s.Mode, "surface", StringComparison.OrdinalIgnoreCase))
            {
                if (float.IsNaN(p.AngleMax)) Drop(s.Constraints, SlopeType);
                else SetSlope(s, p.AngleMin, p.AngleMax);
            }
            // A Distance of zero or less leaves any existing distance entry as it is.
            if (p.Distance > 0f)
                Upsert(s.Constraints, DistanceType)["minDistance"] = p.Distance;
            // Skipped when ScaleMin is not positive or the range is exactly 1..1. An existing
            // randomPow is kept, and only a missing one becomes 1.
            if (p.ScaleMin > 0f && (p.ScaleMin != 1f || p.ScaleMax != 1f))
            {
                var sc = Upsert(s.Modifiers, ScaleType);
                sc["minScaleMult"] = p.ScaleMin;
                sc["maxScaleMult"] = p.ScaleMax;
                if (sc["randomPow"] == null) sc["randomPow"] = 1f;
            }
            // Versatz entlang der Normalen nur, wenn er spürbar ist.
            if (Mathf.Abs(p.OffsetMin) > 0.01f || Mathf.Abs(p.OffsetMax) > 0.01f)
            {
                // For example, offsets of 0 and 0.005 both stay within 0.01 and write nothing,
                // while 0 and -0.2 write the entry.
                var o = Upsert(s.Modifiers, OffsetType);
                o["minOffset"] = p.OffsetMin;
                o["maxOffset"] = p.OffsetMax;
            }
        }

        /// <summary>
        /// Grössen-Vorgaben nach Kategorie: reine Felsen werden auf eine feste Grösse
        /// eingepasst und gewürfelt skaliert, sonst gilt die grösste Obergrenze der
        /// Kategorien (nur wenn jede Kategorie eine hat).
        /// </summary>
        internal static void FitDefaults(ScatterSpec s)
        {
            // Skipped when there are no prefabs or the profile spans to a wall.
            if (s?.Prefabs == null || s.Prefabs.Length == 0) return;
            if (PlacementProfiles.ForAll(s.Prefabs).Spans) return;
            s.Modifiers = s.Modifiers ?? new List<JObject>();
            // Collects the distinct categories of the chosen prefabs.
            var categories = s.Prefabs.Select((Func<string, string>)PrefabCategories.Of).Distinct().ToList();
            if (categories.All(c => c == "Felsen"))
            {
                // When only rocks are chosen, they are fitted to RockSize with a wider random
                // scale of 0.4–1.6 and randomPow 1.6. maxSize is removed so only size applies, and
                // an offset entry is overwritten only if one already exists.
                var fit = Upsert(s.Modifiers, FitType);
                fit["size"] = RockSize;
                fit.Remove("maxSize");
                var sc = Upsert(s.Modifiers, ScaleType);
                sc["minScaleMult"] = 0.4f;
                sc["maxScaleMult"] = 1.6f;
                sc["randomPow"] = 1.6f;
                var off = Find(s.Modifiers, OffsetType);
                if (off != null)
                {
                    off["minOffset"] = -0.3f;
                    off["maxOffset"] = -1f;
                }
                return;
            }
            // Otherwise the largest category cap wins: Felsen (8) together with Bäume & Stämme
            // (30) gives a maxSize of 30.
            float cap = 0f;
            foreach (var category in categories)
            {
                float c = CapOf(category);
                // A single category without a cap (0) ends the method without writing a fit entry.
                if (c <= 0f) return;
                cap = Mathf.Max(cap, c);
            }
            var o = Upsert(s.Modifiers, FitType);
            o["maxSize"] = cap;
            // size is removed so that only maxSize applies.
            o.Remove("size");
        }

        /// <summary>Nur Bäume, Pflanzen, Pilze oder Giftpflanzen gewählt?</summary>
        internal static bool Vegetation(string[] prefabs)
        {
            // Returns false for null or empty input, and true only when each prefab is in one of
            // the four categories, so one rock among trees gives false.
            if (prefabs == null || prefabs.Length == 0) return false;
            foreach (var prefab in prefabs)
            {
                var c = PrefabCategories.Of(prefab);
                if (c != "Bäume & Stämme" && c != "Pflanzen & Büsche" && c != "Pilze" && c != "Giftpflanzen & Dornen")
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Any category not listed here, including Giftpflanzen &amp; Dornen, returns 0, which
        /// FitDefaults reads as no cap.
        /// </summary>
        private static float CapOf(string category)
        {
            if (category == "Felsen") return 8f;
            if (category == "Felsformationen") return 40f;
            if (category == "Bäume & Stämme") return 30f;
            if (category == "Pflanzen & Büsche" || category == "Pilze") return 15f;
            return 0f;
        }

        // ---------- Prüfung ----------
        internal static string Check(ScatterSpec s) => CheckIn(s, Loc.En);

        /// <summary>Ein Hinweis, wenn die Stellung nicht zu den gewählten Stücken passt; sonst null.</summary>
        internal static string CheckIn(ScatterSpec s, bool english)
        {
            // No prefabs means no hint. Otherwise the first matching hint is returned, checked in
            // this order: the spanning checks, then, for Steher shapes only, random tilt, flat
            // tilt and slope range.
            if (s?.Prefabs == null || s.Prefabs.Length == 0) return null;
            var profile = PlacementProfiles.ForAll(s.Prefabs);
            string name = profile.Name;
            if (profile.Spans)
            {
                float wallMax = SlopeOf(s).Max;
                if (!string.Equals(s.LayerType, "AllPhysical", StringComparison.OrdinalIgnoreCase))
                    return english
                        ? "“" + name + "” spans to the nearest wall – so the ray must hit objects too (layers “AllPhysical”)."
                        : "„" + name + "“ spannt sich zur nächsten Wand – dafür muss der Strahl auch Objekte sehen (Schichten „AllPhysical“).";
                // The wall check passes once the slope maximum reaches 45°. ApplyProfile writes
                // 130°, so a spec set up from a spanning profile passes it.
                if (float.IsNaN(wallMax) || wallMax < 45f)
                    return english
                        ? "“" + name + "” belongs on a wall, not on the ground – allow slopes up to at least 55°."
                        : "„" + name + "“ gehört an eine Wand, nicht auf den Boden – Neigung bis mindestens 55° zulassen.";
                return null;
            }
            // Shapes other than Steher get no hint beyond this point.
            if (profile.Shape != PlacementProfiles.Form.Steher) return null;
            var tilt = TiltOf(s);
            if (tilt == Tilt.Zufaellig)
                return english
                    ? string.Format("“{0}” is a tall piece ({1:0.#} m) – “{2}” lays it on its side.", name, profile.Height, CtLabel(Tilt.Zufaellig, true))
                    : string.Format("„{0}“ ist ein Steher ({1:0.#} m hoch) – „{2}“ legt ihn auf die Seite.", name, profile.Height, CtLabel(Tilt.Zufaellig, false));
            if (tilt == Tilt.Hang)
                return english
                    ? "“" + name + "” is a tall piece – “" + CtLabel(Tilt.Hang, true) + "” tilts it along with the slope."
                    : "„" + name + "“ ist ein Steher – „" + CtLabel(Tilt.Hang, false) + "“ kippt ihn mit der Neigung mit.";
            float max = SlopeOf(s).Max;
            // Outside surface mode, a missing slope filter or a maximum above 45° triggers the
            // hint; for example, a max of 60 is shown as "slopes up to 60°". Surface mode skips
            // this check.
            if (!string.Equals(s.Mode, "surface", StringComparison.OrdinalIgnoreCase) && (float.IsNaN(max) || max > 45f))
                return english
                    ? "“" + name + "” is a tall piece, but the area allows " + (float.IsNaN(max) ? "slopes of any steepness" : string.Format("slopes up to {0:0}°", max)) + " – in the game, such blocks only stand on slopes up to 25°."
                    : "„" + name + "“ ist ein Steher, die Fläche lässt aber Hänge bis " + (float.IsNaN(max) ? "beliebig steil" : string.Format("{0:0}°", max)) + " zu – im Spiel stehen solche Bausteine bis 25°.";
            return null;
        }
    }
}
