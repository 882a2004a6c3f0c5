using System.Collections.Generic;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Build
{
    /// <summary>
    /// Die Regeln einer Biom-Karte: bekannte Kastengröße, aller Inhalt im Kasten, die Übergänge
    /// hinter der Start- und vor der Zielplattform frei (dort schließt die Expedition die
    /// Nachbar-Etappen an), Start und Ziel in Laufrichtung. Dazu die Wegprüfung vom Start zum
    /// Lagerfeuer der Zielplattform.
    /// </summary>
    internal static class BiomeCheck
    {
        /// <summary>Info: a note; Warn: a problem that stops publishing; Error: the biome cannot be built like this.</summary>
        internal enum Level { Info, Warn, Error }

        internal sealed class Finding
        {
            internal Level Level;
            internal string De, En;
            /// <summary>What the finding is about; -1 when it names no single piece.</summary>
            internal ForgeTag.Kind Kind;
            internal int Index = -1;
            internal string Text => Loc.En ? En : De;
        }

        /// <summary>A piece of the map outside a box.</summary>
        internal sealed class Piece
        {
            internal ForgeTag.Kind Kind;
            internal int Index;
            internal string Name;
            internal Bounds Box;
        }

        /// <summary>Position of a size in S…XXL; -1 for an unknown one.</summary>
        internal static int Rank(string size)
        {
            string s = (size ?? "").Trim().ToUpperInvariant();
            for (int i = 0; i < BiomeRules.Sizes.Length; i++)
                if (BiomeRules.Sizes[i] == s) return i;
            return -1;
        }

        /// <summary>The smallest size whose box holds a platform at <paramref name="top"/>; null when none does.</summary>
        internal static string SmallestSizeFor(Vector3 top)
        {
            foreach (string size in BiomeRules.Sizes)
            {
                Vector3 box = BiomeRules.Box(size).Value;
                if ((BiomeRules.ClampTop(top, box) - top).sqrMagnitude < 0.0001f) return size;
            }
            return null;
        }

        /// <summary>The pieces of the edited map that reach out of a box of this size.</summary>
        internal static IEnumerable<Piece> OutsideBox(Vector3 box) => OutsideBox(EditorSession.Map, box);

        private static IEnumerable<Piece> OutsideBox(PeakMap map, Vector3 box)
        {
            if (map == null) yield break;
            Bounds inside = BiomeRules.BoxBounds(box);
            foreach (Piece p in Pieces(map))
            {
                Bounds b = p.Box;
                if (!inside.Contains(b.min) || !inside.Contains(b.max)) yield return p;
            }
        }

        /// <summary>Every placed piece of the map with its box in the biome's frame.</summary>
        private static IEnumerable<Piece> Pieces(PeakMap map)
        {
            for (int i = 0; i < (map.Terrain?.Count ?? 0); i++)
            {
                TerrainSpec t = map.Terrain[i];
                if (t?.Size == null || t.Size.Length < 2) continue;
                var size = new Vector3((t.Size[0] - 1) * t.CellSize, Mathf.Max(0.1f, t.Thickness), (t.Size[1] - 1) * t.CellSize);
                yield return new Piece { Kind = ForgeTag.Kind.Terrain, Index = i, Name = t.Id, Box = new Bounds(TerrainBuilder.Vec(t.Origin), size) };
            }
            for (int i = 0; i < (map.Rocks?.Count ?? 0); i++)
            {
                RockSpec r = map.Rocks[i];
                if (r == null) continue;
                yield return new Piece { Kind = ForgeTag.Kind.Rock, Index = i, Name = r.Id, Box = new Bounds(TerrainBuilder.Vec(r.Pos), TerrainBuilder.Vec(r.Size)) };
            }
            for (int i = 0; i < (map.Props?.Count ?? 0); i++)
            {
                PropSpec p = map.Props[i];
                if (p == null) continue;
                yield return new Piece { Kind = ForgeTag.Kind.Prop, Index = i, Name = p.Prefab, Box = new Bounds(TerrainBuilder.Vec(p.Pos), Vector3.zero) };
            }
            for (int i = 0; i < (map.Scatters?.Count ?? 0); i++)
            {
                ScatterSpec s = map.Scatters[i];
                if (s?.Center == null || s.Planet != null) continue;
                var size = s.Size != null && s.Size.Length >= 2 ? new Vector3(s.Size[0], 0f, s.Size[1]) : Vector3.zero;
                // A top-down area spans its size on the ground; other modes count by their centre.
                if (!string.Equals(s.Mode ?? "top-down", "top-down", System.StringComparison.OrdinalIgnoreCase)) size = Vector3.zero;
                yield return new Piece { Kind = ForgeTag.Kind.Scatter, Index = i, Name = s.Name, Box = new Bounds(TerrainBuilder.Vec(s.Center), size) };
            }
            for (int i = 0; i < (map.Hazards?.Count ?? 0); i++)
            {
                HazardSpec h = map.Hazards[i];
                if (h == null) continue;
                yield return new Piece { Kind = ForgeTag.Kind.Hazard, Index = i, Name = h.Type, Box = new Bounds(TerrainBuilder.Vec(h.Pos), Vector3.zero) };
            }
        }

        /// <summary>The findings of a biome map; empty for any other map.</summary>
        internal static List<Finding> Findings(PeakMap map)
        {
            var list = new List<Finding>();
            if (map == null || !map.IsBiome || map.Biome == null) return list;
            void Add(Level level, string de, string en, ForgeTag.Kind kind = ForgeTag.Kind.Prop, int index = -1) =>
                list.Add(new Finding { Level = level, De = de, En = en, Kind = kind, Index = index });

            Vector3? boxOf = BiomeRules.Box(map.Biome.Size);
            if (boxOf == null)
            {
                Add(Level.Error, $"Kastengröße '{map.Biome.Size}' unbekannt (S, M, L, XL, XXL).",
                    $"Box size '{map.Biome.Size}' unknown (S, M, L, XL, XXL).");
                return list;
            }
            Vector3 box = boxOf.Value;
            Vector3 start = BiomeRules.Vec(map.Biome.Start?.Pos, BiomeRules.DefaultStart(box));
            Vector3 end = BiomeRules.Vec(map.Biome.End?.Pos, BiomeRules.DefaultEnd(box));
            if ((BiomeRules.ClampTop(start, box) - start).sqrMagnitude > 0.0001f)
                Add(Level.Warn, "Startplattform liegt außerhalb des Kastens.", "The start platform lies outside the box.");
            if ((BiomeRules.ClampTop(end, box) - end).sqrMagnitude > 0.0001f)
                Add(Level.Warn, "Zielplattform liegt außerhalb des Kastens.", "The goal platform lies outside the box.");
            if (end.z < start.z + BiomeRules.PlatformDepth)
                Add(Level.Warn, "Ziel liegt nicht vor dem Start (in +z, mindestens eine Plattformtiefe).",
                    "The goal does not lie ahead of the start (+z, at least one platform depth).");

            Bounds startRoom = BiomeRules.StartRoom(start), endRoom = BiomeRules.EndRoom(end);
            int outside = 0;
            foreach (Piece p in Pieces(map))
            {
                if (!BiomeRules.BoxBounds(box).Contains(p.Box.min) || !BiomeRules.BoxBounds(box).Contains(p.Box.max))
                {
                    outside++;
                    Add(Level.Warn, $"{p.Kind} #{p.Index} „{p.Name}“ ragt aus dem Kasten {map.Biome.Size}.",
                        $"{p.Kind} #{p.Index} “{p.Name}” reaches out of the {map.Biome.Size} box.", p.Kind, p.Index);
                    continue;
                }
                // The transitions must stay free: the neighbouring stages are joined there.
                if (Overlaps(p.Box, startRoom, start) || Overlaps(p.Box, endRoom, end))
                    Add(Level.Warn, $"{p.Kind} #{p.Index} „{p.Name}“ steht im Übergang hinter Start oder vor dem Ziel – dort muss frei bleiben.",
                        $"{p.Kind} #{p.Index} “{p.Name}” stands in the transition behind the start or ahead of the goal – it must stay free.",
                        p.Kind, p.Index);
            }
            if ((map.Terrain?.Count ?? 0) == 0 && (map.Rocks?.Count ?? 0) == 0)
                Add(Level.Info, "Noch kein Gelände und keine Felsmasse – zwischen Start und Ziel fehlt der Boden.",
                    "No terrain and no rock mass yet – there is no ground between start and goal.");
            if (outside == 0)
                Add(Level.Info, $"Aller Inhalt liegt im Kasten {map.Biome.Size} ({box.x:0} × {box.y:0} × {box.z:0} m).",
                    $"All content lies inside the {map.Biome.Size} box ({box.x:0} × {box.y:0} × {box.z:0} m).");
            return list;
        }

        /// <summary>A transition room is hit when the piece reaches into it beyond the platform itself.</summary>
        private static bool Overlaps(Bounds piece, Bounds room, Vector3 platform)
        {
            if (!piece.Intersects(room)) return false;
            var plate = new Bounds(platform, new Vector3(BiomeRules.PlatformWidth, BiomeRules.PlatformThickness * 2f + 8f, BiomeRules.PlatformDepth));
            // Pieces standing on the platform belong to it.
            return !plate.Contains(piece.center);
        }

        /// <summary>Can you get from the start platform to the goal platform's campfire?</summary>
        internal static ReachValidator.Result Reach(PeakMap map)
        {
            Vector3 box = BiomeRules.Box(map?.Biome?.Size) ?? new Vector3(350f, 450f, 600f);
            Vector3 offset = map != null ? LorviNex.Expedition.StageOffsets.BiomeOffset(map) : Vector3.zero;
            Vector3 start = BiomeRules.Vec(map?.Biome?.Start?.Pos, BiomeRules.DefaultStart(box)) + offset + Vector3.up;
            Vector3 goal = BiomeRules.Vec(map?.Biome?.End?.Pos, BiomeRules.DefaultEnd(box)) + offset + Vector3.up;
            return ReachValidator.Run(map ?? new PeakMap(), start, goal);
        }
    }
}
