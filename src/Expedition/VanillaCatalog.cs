using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Expedition
{
    /// <summary>Der Bauplan der vanilla Tageskarte: ihre Orte, Lager und Gipfelaufstiege,
    /// dazu die Tageskarten aus dem MapBaker.</summary>
    internal static class VanillaCatalog
    {
        /// <summary>Ein Ort der vanilla Tageskarte.</summary>
        internal sealed class Piece
        {
            internal string Key, De, En, Character;
            /// <summary>Die vanilla Karte: Biome_1..4.</summary>
            internal int Slot;
            /// <summary>Das Spielsegment. Ohne eigenen Eintrag gilt der Slot; Kiln und Citadel SIND das Segment 4.</summary>
            internal int Segment = -1;
            /// <summary>Die vanilla <c>Biome.BiomeType</c> an diesem Slot.</summary>
            internal int Type;
            /// <summary>
            /// Slot is zero-based while the scene objects are numbered from one, so Slot 0 maps to
            /// "Map/Biome_1" and Slot 3 to "Map/Biome_4".
            /// </summary>
            internal string Path => "Map/Biome_" + (Slot + 1);
            /// <summary>
            /// A negative Segment means none was set, so the slot stands in; Kiln and Citadel set 4
            /// and so report segment 4 while sitting in slot 3.
            /// </summary>
            internal int GameSegment => Segment < 0 ? Slot : Segment;
            internal Vector3 Start, End;
            /// <summary>Laufzeit in Minuten des Ortes.</summary>
            internal float Minutes;
            /// <summary>Der Gipfelaufstieg, der auf diesen Ort folgt.</summary>
            internal string Then;
            /// <summary>Der Gipfelaufstieg – ein anderer Ort als der Höhenzug.</summary>
            internal bool Ascent;
        }

        /// <summary>
        /// Camp positions are shared by the area ending there and the ascent starting there, so
        /// Caldera's End is Kiln's Start and Gloom's End is Citadel's Start; change both together.
        /// </summary>
        private static readonly Vector3 CampShore = new Vector3(-12.57f, 285.3f, 100.53f);      // StartCamp
        private static readonly Vector3 CampJungle = new Vector3(-13.34f, 564.97f, 523.48f);    // St_Biome2
        private static readonly Vector3 CampAlpine = new Vector3(-2.82f, 864.76f, 1210.73f);    // St_Biome3
        private static readonly Vector3 CampMesa = new Vector3(-3f, 867f, 1217f);               // St_Biome3_Mesa
        private static readonly Vector3 CampKiln = new Vector3(-1.46f, 860.84f, 1959.32f);      // St_Biome4 = EndCamp
        private static readonly Vector3 CampTemple = new Vector3(7f, 806f, 1979f);             // St_Biome4_Temple = EndCamp_Temple
        private static readonly Vector3 PeakKiln = new Vector3(10f, 1228.6f, 2240f);           // Segment4
        private static readonly Vector3 PeakCitadel = new Vector3(-3f, 1228.6f, 2240f);         // Segment4_Temple

        /// <summary>
        /// Type must equal the biome type the MapBaker lists at this Slot, or Levels never finds a
        /// day for the piece and Pick returns -1.
        /// </summary>
        internal static readonly Piece[] Pieces =
        {
            new Piece { Key = "Shore",   De = "Strand",    En = "Shore",   Character = "Shore",   Slot = 0, Type = 0,
                        Start = new Vector3(2f, 4.6f, -364f),  End = CampShore,  Minutes = 12 },
            new Piece { Key = "Tropics", De = "Tropen",    En = "Tropics", Character = "Tropics", Slot = 1, Type = 1,
                        Start = new Vector3(-12.57f, 216f, 112.5f), End = CampJungle, Minutes = 15 },
            new Piece { Key = "Roots",   De = "Wurzeln",   En = "Roots",   Character = "Roots",   Slot = 1, Type = 7,
                        Start = new Vector3(-12.57f, 221f, 116.5f), End = CampJungle, Minutes = 15 },
            new Piece { Key = "Alpine",  De = "Alpen",     En = "Alpine",  Character = "Alpine",  Slot = 2, Type = 2,
                        Start = new Vector3(-13.34f, 541.5f, 571.5f), End = CampAlpine, Minutes = 18 },
            new Piece { Key = "Mesa",    De = "Mesa",      En = "Mesa",    Character = "Mesa",    Slot = 2, Type = 6,
                        Start = new Vector3(-13.34f, 484f, 539.5f), End = CampMesa, Minutes = 18 },
            new Piece { Key = "Caldera", De = "Caldera",   En = "Caldera", Character = "Volcano", Slot = 3, Type = 3,
                        Start = new Vector3(-2.82f, 826f, 1262.7f), End = CampKiln,   Minutes = 15, Then = "Kiln" },
            new Piece { Key = "Gloom",   De = "Gloom",     En = "Gloom",   Character = "Swamp",   Slot = 3, Type = 8,
                        Start = new Vector3(-3f, 828.5f, 1233f), End = CampTemple, Minutes = 15, Then = "Citadel" },

            new Piece { Key = "Kiln",    De = "Kiln",      En = "Kiln",    Character = "Volcano", Slot = 3, Segment = 4, Type = 3,
                        Start = CampKiln,   End = PeakKiln,    Minutes = 12, Ascent = true },
            new Piece { Key = "Citadel", De = "Zitadelle", En = "Citadel", Character = "Swamp",   Slot = 3, Segment = 4, Type = 8,
                        Start = CampTemple, End = PeakCitadel, Minutes = 15, Ascent = true },
        };

        /// <summary>Was ein Zug wählen darf. Der Ascent-Zweig ist keine eigene Wahl.</summary>
        internal static IEnumerable<Piece> Selectable => Pieces.Where(p => !p.Ascent);

        /// <summary>
        /// Case is ignored, so "kiln" and "KILN" both find Kiln; an unknown key returns null.
        /// </summary>
        internal static Piece Find(string key) =>
            Pieces.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The level is not used; every day starts the piece at the same fixed position.
        /// </summary>
        internal static Vector3 StartOf(Piece p, int level) => p.Start;

        /// <summary>Der Kasten zwischen Anfang und Ende eines Ortes, in X in voller Breite.</summary>
        internal static (Vector3 center, Vector3 size) BoxOf(Vector3 start, Vector3 end)
        {
            // X is fixed at 0 because the box always spans the full map width; only Y and Z follow
            // the piece.
            var center = new Vector3(0, (start.y + end.y) * 0.5f, (start.z + end.z) * 0.5f);
            // Example: Shore, from y 4.6 to 285.3 and z -364 to 100.53, gives a size of 330 ×
            // 680.7 × 544.53.
            var size = new Vector3(330, Mathf.Abs(end.y - start.y) + 400, Mathf.Abs(end.z - start.z) + 80);
            return (center, size);
        }

        /// <summary>Kasten für den Lichtausschnitt – ein anderer Kasten als die Feldgrenzen.</summary>
        internal static Bounds LightBox(Vector3 start, Vector3 end)
        {
            // The light box is asymmetric: 300 below and 250 above the lower and upper height, 5
            // before the start and 10 past the end in Z, over a fixed 500 in X.
            var min = new Vector3(-250, Mathf.Min(start.y, end.y) - 300, Mathf.Min(start.z, end.z) - 5);
            var max = new Vector3(250, Mathf.Max(start.y, end.y) + 250, Mathf.Max(start.z, end.z) + 10);
            var b = default(Bounds);
            b.SetMinMax(min, max);
            return b;
        }

        // ------- die Ziehung aus den vanilla Datenmarkern --------------------------------------------

        /// <summary>Je Tag die Typen und Varianten in seiner Reihenfolge.
        /// Nur Lesezugriff auf den MapBaker.</summary>
        private sealed class Day { internal int[] Types; internal string[] Variants; }

        private static List<Day> _days;

        private static List<Day> Days()
        {
            // An empty list is not cached, so a failed or early read is tried again on the next
            // call instead of sticking.
            if (_days != null && _days.Count > 0) return _days;
            var days = new List<Day>();
            try
            {
                var baker = SingletonAsset<MapBaker>.Instance;
                // Only days present in both ScenePaths and selectedBiomes are read, so the two
                // lists stay aligned by index even when their lengths differ.
                var n = Mathf.Min(baker?.ScenePaths?.Length ?? 0, baker?.selectedBiomes?.Count ?? 0);
                for (int i = 0; i < n; i++)
                {
                    var res = baker.selectedBiomes[i];
                    days.Add(new Day
                    {
                        Types = res?.biomeTypes?.Select(t => (int)t).ToArray() ?? new int[0],
                        Variants = res?.variantNames?.ToArray() ?? new string[0],
                    });
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[Forge/Expedition] Tageskarten aus dem MapBaker: " + e.Message); }
            if (days.Count > 0)
                Plugin.Log.LogInfo($"[Forge/Expedition] Tageskarten: {days.Count} aus dem MapBaker gelesen.");
            // Assignment and return in one step; this also caches a list that may be empty, which
            // the guard above then retries.
            return _days = days;
        }

        internal static int LevelCount => Days().Count;

        private static int TypeAt(int level, int slot)
        {
            var days = Days();
            // A day with fewer types than the slot, or a level out of range, yields -1, which
            // never matches a real Type.
            return level >= 0 && level < days.Count && slot < days[level].Types.Length
                ? days[level].Types[slot] : -1;
        }

        internal static string VariantAt(int level, int slot)
        {
            var days = Days();
            return level >= 0 && level < days.Count && slot < days[level].Variants.Length
                ? days[level].Variants[slot] : null;
        }

        /// <summary>Die Karten, auf denen am Slot der passende Typ steht, auf Wunsch nur mit der
        /// angegebenen Variante.</summary>
        internal static List<int> Levels(Piece p, string variant)
        {
            var days = Days();
            var ok = new List<int>();
            for (int i = 0; i < days.Count; i++)
            {
                if (TypeAt(i, p.Slot) != p.Type) continue;
                // Variant names compare case-sensitively; a null variant means any variant of the
                // matching type.
                if (variant != null && !string.Equals(VariantAt(i, p.Slot), variant, StringComparison.Ordinal)) continue;
                ok.Add(i);
            }
            return ok;
        }

        /// <summary>Was dort vorkommt, gemeinste zuerst. «None» wird als Wahl nicht angeboten.</summary>
        internal static List<string> Variants(Piece p) =>
            Levels(p, null).Select(i => VariantAt(i, p.Slot))
                .Where(v => !string.IsNullOrEmpty(v) && v != "None")
                .GroupBy(v => v).OrderByDescending(g => g.Count()).Select(g => g.Key).ToList();

        /// <summary>Eine Karte ziehen. Passt die Wunschvariante an keiner Karte, der Typ allein.</summary>
        internal static int Pick(Piece p, string variant, System.Random rng)
        {
            var ok = Levels(p, variant);
            // A wished variant found on no day falls back to type alone, so a stale variant name
            // still yields a map if the type exists.
            if (ok.Count == 0 && variant != null) ok = Levels(p, null);
            // -1 means no day has this type at this slot; callers must check for it before using
            // the level.
            return ok.Count > 0 ? ok[rng.Next(ok.Count)] : -1;
        }

        /// <summary>Der lokalisierte Anzeigename eines Ortes für die Protokollmeldungen: jeder
        /// Bestandteil mit deutschem Namen wird übersetzt.</summary>
        internal static string Localize(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            // Names are built from parts joined by " · "; only parts equal to a German piece name
            // are translated, the rest stay as they are.
            var parts = name.Split(new[] { " · " }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++)
            {
                var p = Pieces.FirstOrDefault(x => string.Equals(x.De, parts[i], StringComparison.Ordinal));
                if (p != null) parts[i] = Loc.Tr(p.De, p.En);
            }
            return string.Join(" · ", parts);
        }

        /// <summary>Der Anzeigename einer täglichen Variante.</summary>
        internal static string Pretty(string variant)
        {
            if (string.IsNullOrWhiteSpace(variant)) return Loc.Tr("zufällig", "random");
            // Vanilla speichert «NoVariant»/«Redwoods Default» für die Grundform.
            var t0 = variant.Trim().TrimStart('-', ' ');
            // Both stored spellings of the base form map to one label, "Default".
            if (t0 == "NoVariant" || t0 == "Redwoods Default") return "Default";
            var t = t0.Replace(" variant", "").Replace("redwoods ", "").Replace("Cacus", "Cactus");
            // «DesertFast» → «Desert Fast», «OmahaCactusStrong» → «Omaha Cactus Strong».
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < t.Length; i++)
            {
                // A space goes only between a lowercase letter and a following uppercase one, so
                // runs of capitals such as "ABC" stay joined.
                if (i > 0 && char.IsUpper(t[i]) && char.IsLower(t[i - 1])) sb.Append(' ');
                sb.Append(i == 0 ? char.ToUpperInvariant(t[i]) : t[i]);
            }
            return sb.ToString();
        }
    }
}
