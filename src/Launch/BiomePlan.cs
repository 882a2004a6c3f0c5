using System;
using LorviNex.Build;
using LorviNex.Format;

namespace LorviNex.Launch
{
    /// <summary>The five map rows. Rows 1-3 are beach/tropics/alpine, row 4 is
    /// caldera (volcano) or swamp, and row 5 is Kiln or Citadel depending on
    /// whether row 4 is the swamp.</summary>
    internal static class BiomePlan
    {
        internal const int Rows = 5;
        internal const string Kiln = "Kiln";
        internal const string Citadel = "Citadel";

        /// <summary>Whether the map's fourth biome slot is the swamp.</summary>
        internal static bool IsSwamp(BaseSpec b)
        {
            // A null spec, null array or fewer than four slots all count as not swamp, so row 5
            // reads as Kiln.
            return b?.Biomes != null && b.Biomes.Length > 3
                   && string.Equals(b.Biomes[3], "Swamp", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The row-5 slot: Citadel after the swamp, Kiln otherwise.</summary>
        internal static string FinalBiome(BaseSpec b)
        {
            return IsSwamp(b) ? Citadel : Kiln;
        }

        /// <summary>The other end of a row-4/row-5 pair, or null for any other
        /// biome.</summary>
        internal static string PartnerOf(string biome)
        {
            if (string.Equals(biome, "Volcano", StringComparison.OrdinalIgnoreCase)) return Kiln;
            if (string.Equals(biome, "Swamp", StringComparison.OrdinalIgnoreCase)) return Citadel;
            if (string.Equals(biome, Kiln, StringComparison.OrdinalIgnoreCase)) return "Volcano";
            if (string.Equals(biome, Citadel, StringComparison.OrdinalIgnoreCase)) return "Swamp";
            return null;
        }

        /// <summary>The biome a row has now: row 5 and beyond give the final
        /// biome, the other rows their slot in Biomes, or the fallback.</summary>
        internal static string BiomeOfRow(BaseSpec b, int row, string fallback = null)
        {
            // Row 5 is never read from Biomes, since it follows from slot 4 through FinalBiome.
            if (row >= 4) return FinalBiome(b);
            if (b?.Biomes != null && row >= 0 && row < b.Biomes.Length
                                  && !string.IsNullOrEmpty(b.Biomes[row]))
                return b.Biomes[row];
            return fallback;
        }

        internal static void SetBiome(BaseSpec b, int row, string biome)
        {
            if (b == null || string.IsNullOrEmpty(biome)) return;
            // A missing or short array is replaced with the four default slots so that index 3 and
            // rows 0-3 can always be written; any existing entries are discarded.
            if (b.Biomes == null || b.Biomes.Length < 4)
                b.Biomes = new[] { "Shore", "Tropics", "Alpine", "Volcano" };
            // Row 5 has no slot of its own: choosing Citadel turns slot 4 into Swamp, anything
            // else into Volcano, so rows 4 and 5 always change together.
            if (row >= 4)
            {
                b.Biomes[3] = string.Equals(biome, Citadel, StringComparison.OrdinalIgnoreCase)
                              ? "Swamp" : "Volcano";
                return;
            }
            // Negative rows are ignored; a row index past the array length still throws.
            if (row >= 0) b.Biomes[row] = biome;
        }

        internal static string RowLabel(int segment, BaseSpec b = null)
        {
            switch (segment)
            {
                case 0: return "1 Beach";
                case 1: return "2 Tropics";
                case 2: return "3 Alpine";
                // With no spec given, IsSwamp is false and the label reads Caldera.
                case 3: return "4 " + (IsSwamp(b) ? "Swamp" : "Caldera");
                case 4: return "5 " + FinalBiome(b);
                // Unknown segments show only their 1-based number, so segment 6 reads "7".
                default: return (segment + 1).ToString();
            }
        }

        /// <summary>The current island mode. An empty mode reads as "none".</summary>
        internal static string ModeOf(BaseSpec b, int segment)
        {
            string mode = SegmentChain.ModeOf(b, NativeStripper.SegmentName(segment));
            // Null and empty both map to "none", the first entry of IslandModes.
            return string.IsNullOrEmpty(mode) ? "none" : mode;
        }

        internal static string ModeOf(PeakMap map, int segment) => ModeOf(map?.Base, segment);

        internal static string ModeLabel(string mode)
        {
            switch (mode)
            {
                case "props": return Loc.Tr("ohne Streu", "No scatter");
                case "all": return Loc.Tr("leer", "Empty");
                case "naked": return Loc.Tr("nackt", "Bare");
                case "off": return Loc.Tr("aus", "Off");
                // Both "none" and any unlisted mode show as Original.
                default: return "Original";
            }
        }

        /// <summary>The island modes a row can take.</summary>
        internal static readonly string[] IslandModes = { "none", "props", "all", "naked" };
    }
}
