/*
 * Turns an ordered expedition plan into one merged map folder, and manages plan files with their
 * progress and online companion files. Compose resolves each plan entry to a stage (a catalog
 * vanilla piece, a fixed built-in segment or a loaded biome) and chains the stages by offsets so
 * each end meets the next start. It then checks the size limits and builds the map: base settings,
 * prefixed content copies, camps, walls, crash site and spawns. The stage list from the first pass
 * drives every later step, and each stage's list index is the segment number all helpers use.
 * Failures go into the caller's problem list and make Compose return null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Expedition
{
    /// <summary>
    /// Setzt einen ExpeditionPlan (Biome in Reihenfolge) zu <b>einer</b> Welt der Art
    /// <c>expedition</c> zusammen. Jede Etappe bekommt einen Versatz, so dass Ende und Start
    /// der Nachbarn aufeinander liegen; eingebaute Segmente werden über <c>SegmentMoves</c>
    /// verschoben, so dass die Biom-Karten unberührt bleiben.
    /// Ausgabe: "./_expeditions/{id}.json" (Quelle) und die verschmolzene
    /// Welt "./_exp/{id}/" (wegwerfbar).
    /// </summary>
    internal static class ExpeditionComposer
    {
        /// <summary>
        /// Folder under the maps root that receives each merged expedition, with one subfolder per
        /// sanitized plan id. Compose deletes and recreates that subfolder, so nothing placed there
        /// by hand survives a rebuild.
        /// </summary>
        internal const string ComposedRoot = "_exp";
        /// <summary>
        /// Folder under the maps root holding the plan files together with their .progress.json and
        /// .online.json companions, all named by SafeId of the plan id.
        /// </summary>
        internal const string PlanRoot = "_expeditions";
        /// <summary>
        /// Length is the summed z span of all stages and height the absolute start-to-end
        /// difference in metres; exceeding either becomes a problem that makes Compose fail. The
        /// stage count limit is also a problem, but the stage loop still runs, so all other
        /// problems are collected too.
        /// </summary>
        internal const float MaxLength = 30000f;
        internal const float MaxHeight = 15000f;
        internal const int MaxStages = 32;
        /// <summary>
        /// Summed GameObject budget above which Compose only adds a warning. Vanilla stages count
        /// 60000 each; biome stages count their size limit, or 45000 when none is known.
        /// </summary>
        internal const int MaxObjectsAtOnce = 300000;
        /// <summary>
        /// Mutable switch read by Compose. When a local platform is used, fog is forced on unless
        /// this is true; plan.Fog still turns fog on regardless.
        /// </summary>
        internal static bool AllowFogOff;
        /// <summary>
        /// Fallback material for the built-in camp platform when RockLook has no default rock for
        /// the stage character.
        /// </summary>
        private const string PlatformMaterial = "M_Rock";
        /// <summary>
        /// Yaw in degrees of the whole wreck, and the scene path under which AddWreck looks up its
        /// parts via 'find:' scene templates.
        /// </summary>
        private const float WreckYaw = 20f;
        private const string WreckPath = "Biome_1/Beach/Beach_Segment/crashed plane";

        /// <summary>
        /// Estimates the play time of one stage, trying three sources in order: an explicit
        /// positive estimate, then the median of recorded 'play' runs read from dir, then a fixed
        /// value per size code. The median picks index Count/2 of the sorted minutes, so for 4 runs
        /// of 3, 5, 7 and 9 minutes it returns 7, the upper middle. The result is rounded to one
        /// decimal. Unknown or null sizes fall back to 11, the same as M.
        /// </summary>
        internal static float EstimateMinutes(string size, int? est, string dir)
        {
            // A null estimate compares as false here, so null, zero and negative estimates all
            // fall through to the next source.
            if (est > 0) return est.Value;
            if (dir != null)
            {
                var mins = BiomeRunClock.Read(dir).Where(r => r.Flight == "play")
                           .Select(r => r.Seconds / 60f).OrderBy(v => v).ToList();
                if (mins.Count > 0) return (float)Math.Round(mins[mins.Count / 2], 1);
            }
            switch (size)
            {
                case "S": return 5;
                case "M": return 11;
                case "L": return 18;
                case "XL": return 32;
                case "XXL": return 65;
                default: return 11;
            }
        }

        // ------------------------------------------------------------------
        internal sealed class StageInfo
        {
            /// <summary>
            /// Per-stage working record built by Compose's first pass and reused by every later
            /// step. Start and End are in the stage's own coordinates; Offset, computed afterwards,
            /// shifts them into the merged world. BoxCenter is only filled for vanilla stages.
            /// Biome stages instead treat their box as centred on x = 0 with its floor at y = 0.
            /// Index is the plan position, so two records share it when a catalog piece brings a
            /// follow-up piece.
            /// </summary>
            internal int Index;
            internal string Dir;               // null bei vanilla
            internal string Title;
            internal string Size;
            internal PeakMap Map;  // null bei vanilla
            internal Vector3 Start, End, Offset, Box, BoxCenter;
            internal int Native = -1;          // >=0: eingebautes Segment
            internal int Level = -1;           // >=0: Vanilla-Stück aus einer Tageskarte
            internal string LevelPath, Piece, Variant;
            internal string Character;
            internal int SameAs = -1;          // teilt den Raum einer früheren Etappe
            /// <summary>
            /// A stage is vanilla when it is either a fixed built-in segment or a catalog piece.
            /// Biome stages carry Dir and Map instead, and they are the only stages whose content
            /// is copied.
            /// </summary>
            internal bool Vanilla => Native >= 0 || Level >= 0;
        }

        /// <summary>Eingebautes Vanilla-Segment: Start und Ende des Wegs, Bereich und Spielzeit.</summary>
        internal sealed class VanillaPiece
        {
            internal string Key, De, En, Character;
            internal int Segment;
            internal Vector3 Start, End;
            internal Vector3 BoxCenter, Box;
            internal float Minutes;
        }

        /// <summary>
        /// Fixed fallback pieces, used when the level catalog cannot serve a 'vanilla' plan entry.
        /// Each piece's Start equals the previous piece's End, so chaining them in table order
        /// gives zero relative move between them. Segment also serves as the key that keeps the
        /// same piece from appearing twice in one expedition.
        /// </summary>
        internal static readonly VanillaPiece[] VanillaPieces = new[]
        {
            new VanillaPiece { Key="Tropics", De="Tropen", En="Tropics", Character="Tropics",
                Segment=1, Minutes=15,
                Start=new Vector3(-12.57f, 285.30f, 100.53f),
                End  =new Vector3(-13.34f, 564.97f, 523.48f),
                BoxCenter=new Vector3(-1.7f, 401f, 358.5f), Box=new Vector3(317f, 386f, 498f) },
            new VanillaPiece { Key="Alpine", De="Alpen / Mesa", En="Alpine / Mesa", Character="Alpine",
                Segment=2, Minutes=18,
                Start=new Vector3(-13.34f, 564.97f, 523.48f),
                End  =new Vector3(-2.82f, 864.76f, 1210.73f),
                BoxCenter=new Vector3(0f, 647f, 935f), Box=new Vector3(392f, 466f, 697f) },
            new VanillaPiece { Key="Caldera", De="Caldera", En="Caldera", Character="Volcano",
                Segment=3, Minutes=15,
                Start=new Vector3(-2.82f, 864.76f, 1210.73f),
                End  =new Vector3(-1.46f, 860.84f, 1959.32f),
                BoxCenter=new Vector3(-1.5f, 898f, 1818.5f), Box=new Vector3(649f, 676f, 1109f) },
        };

        /// <summary>
        /// Wreck placement relative to the crash-site point. WreckPos is the wreck origin,
        /// WreckTilt supplies pitch and roll and WreckYaw supplies the yaw. AddWreck turns each
        /// part's local position and rotation in WreckParts by that combined tilt.
        /// </summary>
        private static readonly Vector3 WreckPos = new Vector3(4f, 0.4f, -24f);
        private static readonly Vector3 WreckTilt = new Vector3(349.23f, 0f, 8.42f);
        private static readonly (string Part, Vector3 Pos, Vector3 Rot)[] WreckParts = new[]
        {
            ("Back Half", new Vector3(-11.89f, 1.44f, -4.49f), new Vector3(277.8f, 338.82f, 11.69f)),
            ("front half", new Vector3(5.76f, 0.08f, -7.71f), new Vector3(281.29f, 129.99f, 267.59f)),
            ("Wings.003", new Vector3(-3.12f, -1.42f, 11.26f), new Vector3(273.16f, 42.74f, 354.14f)),
        };

        /// <summary>Sucht ein Vanilla-Stück nach seinem Schlüssel (Groß-/Kleinschreibung egal).</summary>
        internal static VanillaPiece Vanilla(string key)
        {
            // Linear search over the three fixed pieces. It returns null for an unknown or null
            // key, which Compose reports as a problem.
            return VanillaPieces.FirstOrDefault(v => string.Equals(v.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Ordner einer Etappe: lokales Biom unter maps/, sonst heruntergeladenes Online-Biom
        /// (gewünschte Fassung, sonst Entwicklungsordner mit genau dieser Fassung, sonst neueste Rev).
        /// </summary>
        internal static string ResolveDir(ExpeditionPlanStage st, out string problem)
        {
            // problem is cleared first, so it is set only on the paths that return null.
            problem = null;
            string root = EditorSession.MapsRoot();
            // A missing Kind means a local biome. Any kind other than local or workshop is
            // rejected, so vanilla entries must be handled before this is called, as Compose does.
            string want = (st.Kind ?? "local").ToLowerInvariant();
            switch (want)
            {
                case "local":
                    string dir = Path.Combine(root, st.Id ?? "");
                    // A local biome counts as present only if its folder holds a map.json. A blank
                    // Id fails here instead of resolving to the maps root itself.
                    if (string.IsNullOrWhiteSpace(st.Id) || !File.Exists(Path.Combine(dir, "map.json")))
                    { problem = "Biom '" + st.Id + "' nicht gefunden (maps/" + st.Id + ")."; return null; }
                    return dir;
                case "workshop":
                {
                    // Downloaded online biomes live in subfolders of _net, and each one is matched
                    // to the requested id through its link file.
                    string work = Path.Combine(root, "_net");
                    if (!Directory.Exists(work))
                    { problem = "Online-Biom '" + st.Id + "' ist nicht heruntergeladen."; return null; }
                    string best = null;
                    int bestRev = -1;
                    foreach (var d in Directory.GetDirectories(work))
                    {
                        var l = Online.MapPublisher.ReadLink(d);
                        if (l == null) continue;
                        // The online id wins over the link's local id when set, so a download is
                        // found under the id it was published with.
                        string linkId = !string.IsNullOrWhiteSpace(l.OnlineId) ? l.OnlineId : l.Id;
                        if (!string.Equals(linkId, st.Id, StringComparison.OrdinalIgnoreCase)) continue;
                        string lp = Online.MapStore.NormPkg(l.Installed) ?? Online.MapStore.NormPkg(l.Pkg);
                        // An exact package match returns at once. Otherwise the folder with the
                        // highest revision is remembered, preferring OnlineRev over Rev. For
                        // example, of two matching links at Rev 3 and at OnlineRev 5, the second
                        // folder is kept when no package was asked for.
                        if (!string.IsNullOrEmpty(st.Pkg)
                            && string.Equals(lp, st.Pkg, StringComparison.OrdinalIgnoreCase))
                            return d;
                        int rev = l.OnlineRev > 0 ? l.OnlineRev : l.Rev;
                        if (rev > bestRev) { bestRev = rev; best = d; }
                    }

                    if (!string.IsNullOrEmpty(st.Pkg))
                    {
                        // gewünschte Fassung nicht heruntergeladen: Entwicklungsordner suchen,
                        // dessen Inhalt genau dieser Fassung entspricht (cid)
                        foreach (var d in Directory.GetDirectories(root))
                        {
                            string nm = Path.GetFileName(d);
                            // Folders whose names start with an underscore or dot, such as _net
                            // and the composed _exp root, are skipped, as are folders without
                            // map.json.
                            if (nm.StartsWith("_", StringComparison.Ordinal)
                                || nm.StartsWith(".", StringComparison.Ordinal)
                                || !File.Exists(Path.Combine(d, "map.json"))) continue;
                            var l = Online.MapPublisher.ReadLink(d);
                            if (l == null) continue;
                            string linkId = !string.IsNullOrWhiteSpace(l.OnlineId)
                                ? l.OnlineId.Trim() : l.Id;
                            if (!string.Equals(linkId, st.Id, StringComparison.OrdinalIgnoreCase)) continue;
                            if (!string.Equals(
                                    Online.MapStore.NormPkg(l.Pkg), st.Pkg,
                                    StringComparison.OrdinalIgnoreCase)) continue;
                            // The recorded content id prefers the upload cid over the local one.
                            // The folder is accepted only when the cid computed from its current
                            // contents equals that recorded id, so an edited working copy is not
                            // taken as the requested version.
                            string cid = !string.IsNullOrEmpty(l.UploadCid) ? l.UploadCid : l.LocalCid;
                            if (string.IsNullOrEmpty(cid)) continue;
                            bool current;
                            string actual = LorviNex.Net.MapIdentity.CidOf(d, out current);
                            if (string.Equals(cid, actual, StringComparison.OrdinalIgnoreCase))
                                return d;
                        }
                    }

                    // Reached when no exact package was found anywhere. With nothing downloaded
                    // this is a problem. Otherwise the highest revision is used, and a warning is
                    // logged if a specific package had been requested.
                    if (best == null)
                    { problem = "Online-Biom '" + st.Id + "' ist nicht heruntergeladen."; return null; }
                    if (!string.IsNullOrEmpty(st.Pkg))
                        Plugin.Log.LogWarning(
                            "[Forge/Expedition] Biom '" + st.Id + "': gewünschte Fassung fehlt, "
                            + "nehme Rev " + bestRev + ".");
                    return best;
                }
                default:
                    problem = "Platz-Art '" + st.Kind + "' wird hier nicht unterstützt (vorher auflösen).";
                    return null;
            }
        }

        /// <summary>
        /// Builds and writes the merged expedition. It returns null whenever problems holds any
        /// entry after the stage pass or after the size checks, including entries the caller added
        /// before the call. resume selects the stage players start at. localPlatform allows loading
        /// the saved camp platform when the plan carries none, and it also forces fog on unless
        /// AllowFogOff is set.
        /// </summary>
        internal static Result Compose(ExpeditionPlan plan, List<string> problems, int resume = 0, bool localPlatform = true)
        {
            var res = new Result();
            // An empty or missing plan is the only case that returns before anything else is
            // checked.
            if (plan?.Stages == null || plan.Stages.Count == 0)
            {
                problems.Add("Die Expedition hat keine Biome.");
                return null;
            }
            if (plan.Stages.Count > MaxStages)
                problems.Add(string.Format("Höchstens {0} Biome (sind {1}).", MaxStages, plan.Stages.Count));

            // The plan is deep-copied through a JSON round trip. Levels picked below are therefore
            // written only into the copy, which is later saved as expedition.json, and never into
            // the caller's object.
            plan = JsonConvert.DeserializeObject<ExpeditionPlan>(JsonConvert.SerializeObject(plan));
            // The seed mixes the tick count with plan.Seed, so catalog levels picked without a
            // stored level can differ between runs of the same plan.
            var rng = new System.Random(Environment.TickCount * 31 + plan.Seed);
            if (plan.Platform == null && localPlatform)
                plan.Platform = CampPlatform.Load();
            res.Platform = plan.Platform;
            // Built-in segment numbers already used in this expedition, so each fixed piece
            // appears at most once.
            var usedNative = new HashSet<int>();

            // First pass: each plan entry becomes one or two StageInfo records. Problems are
            // collected and the loop continues, so all failing entries are reported at once.
            for (int i = 0; i < plan.Stages.Count; i++)
            {
                var st = plan.Stages[i];
                if (string.Equals(st.Kind, "vanilla", StringComparison.OrdinalIgnoreCase))
                {
                    var piece = VanillaCatalog.Find(st.Piece ?? st.Id);
                    // The level catalog is preferred. The fixed VanillaPieces table is used only
                    // when the catalog does not know the piece or has no levels loaded.
                    if (piece != null && VanillaCatalog.LevelCount > 0)
                    {
                        // A stored level inside the catalog range is reused. A missing or
                        // out-of-range level is picked with the seeded random, then written back
                        // into the plan copy so the saved expedition.json keeps the choice.
                        int level = st.Level.GetValueOrDefault(-1);
                        if (level < 0 || level >= VanillaCatalog.LevelCount)
                            level = VanillaCatalog.Pick(piece, st.Variant, rng);
                        if (level < 0)
                        {
                            problems.Add(string.Format("Platz {0}: Keine Tageskarte mit {1}{2}.",
                                i + 1, piece.De, st.Variant != null ? " · " + st.Variant : ""));
                            continue;
                        }
                        st.Level = level;
                        string variant = VanillaCatalog.VariantAt(level, piece.Slot);
                        var then = piece.Then != null ? VanillaCatalog.Find(piece.Then) : null;
                        // A camp platform anchor overrides the catalog start or end when present.
                        // A piece with a follow-up keeps its fixed End because that point is where
                        // the follow-up starts; only the second piece of the pair takes an
                        // anchored end.
                        Vector3 start = CampPlatform.Anchor(res.Platform, piece.Key, false)
                                        ?? VanillaCatalog.StartOf(piece, level);
                        Vector3 end = then == null
                            ? CampPlatform.Anchor(res.Platform, piece.Key, true) ?? piece.End
                            : piece.End;
                        var (center, box) = VanillaCatalog.BoxOf(start, end);
                        // An empty variant or 'None' counts as no variant and is left out of the
                        // title.
                        bool hasVariant = !string.IsNullOrEmpty(variant) && variant != "None";
                        res.Stages.Add(new StageInfo
                        {
                            Index = i, Title = piece.De + (hasVariant ? " · " + VanillaCatalog.Pretty(variant) : ""),
                            Size = "L", Character = piece.Character, Level = level, LevelPath = piece.Path,
                            Piece = piece.Key, Variant = variant, Start = start, End = end, Box = box, BoxCenter = center,
                        });
                        if (then != null)
                        {
                            // The follow-up ends at its fixed End when it is the final stage, and
                            // otherwise at an anchor if one exists. It shares the plan index and
                            // level with its partner and stores the partner's list position in
                            // SameAs. AddTransition uses SameAs to leave out the camp between the
                            // two pieces.
                            Vector3 thenEnd = i == plan.Stages.Count - 1
                                ? then.End
                                : CampPlatform.Anchor(res.Platform, then.Key, true) ?? then.End;
                            var (thenCenter, thenBox) = VanillaCatalog.BoxOf(end, thenEnd);
                            res.Stages.Add(new StageInfo
                            {
                                Index = i, Title = then.De, Size = "L", Character = then.Character, Level = level,
                                LevelPath = then.Path, Piece = then.Key, Variant = variant, Start = end, End = thenEnd,
                                Box = thenBox, BoxCenter = thenCenter, SameAs = res.Stages.Count - 1,
                            });
                        }
                    }
                    else
                    {
                        // Fallback path using the fixed table. An unknown name or a second use of
                        // the same segment becomes a problem, and no stage is added.
                        var nativePiece = Vanilla(st.Piece ?? st.Id);
                        if (nativePiece == null)
                            problems.Add(string.Format("Platz {0}: Vanilla-Stück '{1}' gibt es nicht (Tropics, Alpine, Caldera).",
                                i + 1, st.Piece ?? st.Id));
                        else if (!usedNative.Add(nativePiece.Segment))
                            problems.Add(string.Format("Platz {0}: Vanilla-Stück {1} kommt schon vor – jedes nur einmal je Expedition.",
                                i + 1, nativePiece.De));
                        else
                            res.Stages.Add(new StageInfo
                            {
                                Index = i, Title = nativePiece.De, Size = "L", Character = nativePiece.Character,
                                Native = nativePiece.Segment, Start = nativePiece.Start, End = nativePiece.End,
                                Box = nativePiece.Box, BoxCenter = nativePiece.BoxCenter,
                            });
                    }
                }
                else
                {
                    // A biome entry must resolve to a folder, load as a map and be marked as a
                    // biome. Any failure skips the entry with a numbered problem.
                    string dir = ResolveDir(st, out string problem);
                    if (dir == null)
                    {
                        problems.Add(string.Format("Platz {0}: {1}", i + 1, problem));
                        continue;
                    }
                    if (!MapLoader.TryLoad(dir, out var biome, out var errors))
                    {
                        problems.Add(string.Format("Platz {0}: Biom unlesbar – {1}",
                            i + 1, string.Join("; ", errors ?? new List<string>())));
                        continue;
                    }
                    if (!biome.IsBiome)
                    {
                        problems.Add(string.Format("Platz {0}: '{1}' ist kein Biom.", i + 1, biome.Title));
                        continue;
                    }
                    // Unknown sizes fall back to a 350 × 450 × 600 box. Missing start or end
                    // positions fall back to defaults derived from that box.
                    Vector3 box = BiomeRules.Box(biome.Biome.Size) ?? new Vector3(350f, 450f, 600f);
                    res.Stages.Add(new StageInfo
                    {
                        Index = i, Dir = dir, Map = biome,
                        Title = string.IsNullOrWhiteSpace(biome.Title) ? string.Format("Biom {0}", i + 1) : biome.Title,
                        Size = biome.Biome.Size, Character = biome.Biome.Character ?? "Tropics", Box = box,
                        Start = BiomeRules.Vec(biome.Biome.Start?.Pos, BiomeRules.DefaultStart(box)),
                        End = BiomeRules.Vec(biome.Biome.End?.Pos, BiomeRules.DefaultEnd(box)),
                    });
                }
            }
            // Every branch above adds either a stage or a problem, so passing this check also
            // guarantees that res.Stages is non-empty for the indexing below.
            if (problems.Count > 0) return null;

            // Chains the stages: moves[j] shifts stage j so that its start lands on the previous
            // stage's end. Example: stage 0 runs from (0,0,0) to (0,100,500) and gets moves[0] =
            // 0. Stage 1 starts at (0,10,20) and gets (0,100,500) − (0,10,20) = (0,90,480), which
            // places its start at (0,100,500).
            var moves = new Vector3[res.Stages.Count];
            moves[0] = -res.Stages[0].Start;
            for (int j = 1; j < res.Stages.Count; j++)
                moves[j] = moves[j - 1] + res.Stages[j - 1].End - res.Stages[j].Start;
            // Recentring: z is centred between the first start and the last end, x between the
            // outer edges of all stage boxes, and y is left unchanged. The same shift is added to
            // every move, so the chaining holds apart from rounding to three decimals.
            float zFirst = res.Stages[0].Start.z + moves[0].z;
            float zLast = res.Stages[res.Stages.Count - 1].End.z + moves[moves.Length - 1].z;
            float xMin = float.MaxValue, xMax = float.MinValue;
            for (int j = 0; j < res.Stages.Count; j++)
            {
                float cx = res.Stages[j].Vanilla ? res.Stages[j].BoxCenter.x : 0f;
                xMin = Mathf.Min(xMin, cx - res.Stages[j].Box.x * 0.5f + moves[j].x);
                xMax = Mathf.Max(xMax, cx + res.Stages[j].Box.x * 0.5f + moves[j].x);
            }
            var recenter = new Vector3(-(xMin + xMax) * 0.5f, 0f, -(zFirst + zLast) * 0.5f);
            for (int j = 0; j < res.Stages.Count; j++)
                res.Stages[j].Offset = Round(moves[j] + recenter);

            var lastStage = res.Stages[res.Stages.Count - 1];
            // Length sums each stage's own z span, and Height is the world y difference from the
            // first start to the last end; after chaining, both describe the whole route. Either
            // one over its limit is a problem, while the object budget below only warns.
            res.Length = res.Stages.Sum(s => s.End.z - s.Start.z);
            res.Height = lastStage.End.y + lastStage.Offset.y - (res.Stages[0].Start.y + res.Stages[0].Offset.y);
            if (res.Length > MaxLength)
                problems.Add(string.Format("Zu lang: {0:0} m (Weltbudget {1:0} m).", res.Length, MaxLength));
            if (Mathf.Abs(res.Height) > MaxHeight)
                problems.Add(string.Format("Zu hoch: {0:0} m (Weltbudget {1:0} m).", res.Height, MaxHeight));
            long budget = res.Stages.Sum(s => s.Vanilla ? 60000 : (BiomeBudget.LimitsFor(s.Size)?.GameObjects ?? 45000));
            if (budget > MaxObjectsAtOnce)
                res.Warnings.Add(string.Format("Viele große Biome (Budget zusammen {0:N0} GameObjects, Ziel ≤ {1:N0}) – Laden dauert länger.",
                    budget, MaxObjectsAtOnce));
            if (problems.Count > 0) return null;

            // The map id, plan id and output folder all come from SafeId(plan.Id). The description
            // joins the stage titles with arrows.
            var map = new PeakMap
            {
                Id = "exp_" + SafeId(plan.Id),
                Title = string.IsNullOrWhiteSpace(plan.Title) ? "Expedition" : plan.Title,
                Author = plan.Author ?? "",
                Description = string.Join(" → ", res.Stages.Select(s => s.Title)),
                Category = "Expedition",
            };
            // Base setup: segment 0 is set to 'naked' and segments 1 to 4 to 'off'. Each fixed
            // built-in stage then switches its own segment to 'none' and moves it by the stage
            // offset through SegmentMoves.
            var bs = map.Base;
            bs.StripNative = "naked";
            bs.StartSegment = 0;
            bs.EndSegment = -1;
            bs.Segments.Clear();
            for (int seg = 0; seg < 5; seg++)
                bs.Segments[NativeStripper.SegmentName(seg)] = seg == 0 ? "naked" : "off";
            bs.Ocean = false;
            // The void height lies 50 m below the lowest stage floor, rounded down. Vanilla stages
            // use the bottom of their box and biome stages their local y = 0. Example: a lowest
            // floor at world y −12.3 gives Floor(−62.3) = −63.
            bs.VoidY = Mathf.Floor(res.Stages.Min(s => s.Vanilla ? s.BoxCenter.y - s.Box.y * 0.5f + s.Offset.y : s.Offset.y) - 50f);
            foreach (var stage in res.Stages.Where(s => s.Native >= 0))
            {
                string name = NativeStripper.SegmentName(stage.Native);
                bs.Segments[name] = "none";
                bs.SegmentMoves[name] = new SegmentMove { Offset = Arr(stage.Offset) };
            }
            bs.EdgeWalls = false;

            // The platform's summit offset is added to the end point only when three conditions
            // hold: the platform has a summit with at least three values, it has any props, and
            // the last stage is not a catalog piece marked as an ascent. Otherwise the end point
            // is the plain world end of the last stage.
            Vector3 summit = res.Platform?.Summit == null || res.Platform.Summit.Length < 3 || res.Platform.Props.Count <= 0
                             || (lastStage.Level >= 0 && (VanillaCatalog.Find(lastStage.Piece)?.Ascent ?? false))
                ? Vector3.zero
                : new Vector3(res.Platform.Summit[0], res.Platform.Summit[1], res.Platform.Summit[2]);
            bs.EndPoint = Arr(lastStage.End + lastStage.Offset + summit);

            // Clamped, so a resume index past the end starts at the last stage and a negative one
            // at the first.
            resume = Mathf.Clamp(resume, 0, res.Stages.Count - 1);
            map.Expedition = new ExpeditionSpec
            {
                Fog = plan.Fog || (localPlatform && !AllowFogOff),
                PlanId = SafeId(plan.Id),
                StartStage = resume,
            };
            map.Units = new Dictionary<string, UnitSpec>();
            // Second pass, in stage order: write the stage spec, copy biome content, then add the
            // camp and the walls. Stage n here is the segment number k used in every helper. The
            // last argument tells the helper that the next stage is the follow-up piece sharing
            // this stage's level.
            for (int n = 0; n < res.Stages.Count; n++)
            {
                var stage = res.Stages[n];
                var catalog = stage.Level >= 0 ? VanillaCatalog.Find(stage.Piece) : null;
                // Minutes come from the fixed table for built-in segments, from the catalog for
                // catalog pieces (15 if the piece is unknown), and from the biome's estimate or
                // size for biomes.
                float minutes;
                if (stage.Native >= 0)
                    minutes = VanillaPieces.First(v => v.Segment == stage.Native).Minutes;
                else if (stage.Level >= 0)
                    minutes = VanillaCatalog.Find(stage.Piece)?.Minutes ?? 15f;
                else
                    minutes = EstimateMinutes(stage.Size, stage.Map.Biome.EstMinutes, null);
                map.Expedition.Stages.Add(new ExpeditionStageSpec
                {
                    Name = string.Format("{0} / {1} · {2}", n + 1, res.Stages.Count, stage.Title),
                    Slot = catalog != null ? catalog.GameSegment : StageOffsets.SlotOfCharacter(stage.Character),
                    Character = stage.Character,
                    Start = Arr(stage.Start),
                    End = Arr(stage.End),
                    Offset = Arr(stage.Offset),
                    Minutes = minutes,
                    Native = stage.Native < 0 ? (int?)null : stage.Native,
                    Level = stage.Level < 0 ? (int?)null : stage.Level,
                    LevelPath = stage.LevelPath,
                    Piece = stage.Piece,
                    Variant = stage.Variant,
                    SameAs = stage.SameAs < 0 ? (int?)null : stage.SameAs,
                });
                // Only biome stages have content to copy; vanilla stages add just their spec and
                // their transition.
                if (!stage.Vanilla)
                    AddContent(map, stage, n, res.Warnings);
                AddTransition(map, stage, n, n == res.Stages.Count - 1, res.Platform,
                    n + 1 < res.Stages.Count && res.Stages[n + 1].SameAs == n);
            }
            // The crash site is built after all stages. ResumeSpawns runs after it because both
            // clear the spawn list, so with resume > 0 players start at the end of the stage
            // before resume instead of at the crash site.
            AddCrashSite(map, res.Stages[0], res.Platform);
            if (resume > 0)
                ResumeSpawns(map, res.Stages[resume - 1], res.Platform);

            // Everything up to here only built objects in memory. The output folder is wiped and
            // rebuilt only now, after all checks have passed. Resources are copied per biome in
            // stage order, so the first biome wins on conflicts.
            string outDir = Path.Combine(EditorSession.MapsRoot(), ComposedRoot, SafeId(plan.Id));
            if (Directory.Exists(outDir))
                Directory.Delete(outDir, true);
            Directory.CreateDirectory(outDir);
            foreach (var stage in res.Stages)
                if (stage.Dir != null)
                    CopyResources(stage.Dir, outDir, res.Warnings);

            // Each biome stage with a precomputed scatter file gets it copied under stage index n.
            // This matches the Source.Stage that AddContent writes into its scatter copies. Biomes
            // that have scatters but no such file only produce a warning.
            int shipped = 0;
            for (int n = 0; n < res.Stages.Count; n++)
            {
                if (res.Stages[n].Vanilla) continue;
                string cached = ScatterCache.ShippedPath(res.Stages[n].Dir);
                if (cached == null || !File.Exists(cached))
                {
                    if ((res.Stages[n].Map.Scatters?.Count ?? 0) > 0)
                        res.Warnings.Add(string.Format("Etappe {0}: Biom nicht fertig gerechnet – Flächen werden beim Laden gesucht.", n + 1));
                }
                else
                {
                    Directory.CreateDirectory(Path.Combine(outDir, "cache"));
                    File.Copy(cached, ScatterCache.StagePath(outDir, n), true);
                    shipped++;
                }
            }

            // Both files are written as UTF-8 without a byte order mark. expedition.json holds the
            // plan copy, including any levels picked above.
            File.WriteAllText(Path.Combine(outDir, "map.json"),
                JsonConvert.SerializeObject(map, Formatting.Indented), new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(outDir, "expedition.json"),
                JsonConvert.SerializeObject(plan, Formatting.Indented), new UTF8Encoding(false));
            res.Dir = outDir;
            // MapId is relative to the maps root and uses the same sanitized id as the folder
            // name.
            res.MapId = "_exp/" + SafeId(plan.Id);
            res.Map = map;
            Plugin.Log.LogInfo(
                string.Format("[Forge/Expedition] Zusammengesetzt: '{0}' – {1} Biome, Länge {2:0} m, Höhe {3:0} m, ",
                    map.Title, res.Stages.Count, res.Length, res.Height)
                + string.Format("{0} Gelände, {1} Felsmassen, {2} Objekte, {3} Flächen, {4} Biom-Aufzeichnungen → {5}",
                    map.Terrain.Count, map.Rocks?.Count ?? 0, map.Props.Count, map.Scatters.Count, shipped, res.MapId)
                + (res.Warnings.Count > 0
                    ? string.Format(" ({0} Hinweise: {1})", res.Warnings.Count, string.Join(" | ", res.Warnings.Take(4)))
                    : "."));
            return res;
        }

        /// <summary>
        /// Copies one biome's content into the merged map as segment k. Ids, units and groups get a
        /// stage prefix so that two biomes cannot collide: for k = 2 the prefix is 'e3_' for ids
        /// and units and 'E3 · ' for groups, so terrain 'ridge' becomes 'e3_ridge'. Every copy is a
        /// JSON clone, so the loaded biome stays unchanged. AlsoIn is cleared on each copy so
        /// nothing carries into other segments.
        /// </summary>
        private static void AddContent(PeakMap map, StageInfo s, int k, List<string> warnings)
        {
            var src = s.Map;
            string pid = "e" + (k + 1) + "_";
            string pname = "E" + (k + 1) + " · ";
            // Empty or null group and unit names stay as they are instead of becoming a bare
            // prefix.
            string G(string group) => string.IsNullOrEmpty(group) ? group : pname + group;
            string U(string unit) => string.IsNullOrEmpty(unit) ? unit : pid + unit;

            foreach (var t in src.Terrain ?? new List<TerrainSpec>())
            {
                var copy = Clone(t);
                copy.Id = pid + copy.Id;
                copy.Segment = k;
                copy.AlsoIn = null;
                copy.Group = G(copy.Group);
                copy.Unit = U(copy.Unit);
                map.Terrain.Add(copy);
            }
            if (src.Rocks != null && src.Rocks.Count > 0)
            {
                map.Rocks = map.Rocks ?? new List<RockSpec>();
                foreach (var r in src.Rocks)
                {
                    var copy = Clone(r);
                    copy.Id = pid + copy.Id;
                    copy.Segment = k;
                    copy.AlsoIn = null;
                    map.Rocks.Add(copy);
                }
            }
            // Props keep their own Id; only segment, AlsoIn, group and unit change.
            foreach (var p in src.Props ?? new List<PropSpec>())
            {
                var copy = Clone(p);
                copy.Segment = k;
                copy.AlsoIn = null;
                copy.Group = G(copy.Group);
                copy.Unit = U(copy.Unit);
                map.Props.Add(copy);
            }
            var scatters = src.Scatters ?? new List<ScatterSpec>();
            for (int n = 0; n < scatters.Count; n++)
            {
                var orig = scatters[n];
                var copy = Clone(orig);
                // Source records the stage, the index and a hash of the original spec, which ties
                // each copy to the stage-indexed cache file copied by Compose. The seed is fixed
                // from the original scatter.
                copy.Source = new ScatterSourceSpec { Stage = k, Index = n, Hash = ScatterCache.SpecHash(orig).ToString("x16") };
                copy.Seed = ScatterBuilder.FixedSeedOf(orig);
                copy.Name = pname + copy.Name;
                copy.Segment = k;
                copy.AlsoIn = null;
                copy.Group = G(copy.Group);
                // Rock references are rewritten to the prefixed ids. 'terrain:ridge' becomes
                // 'terrain:e3_ridge' and a bare 'ridge' becomes 'e3_ridge'; any other value
                // containing a colon is left alone.
                if (copy.Rock != null && !string.IsNullOrEmpty(copy.Rock.Of))
                {
                    copy.Rock.Of = copy.Rock.Of.StartsWith("terrain:", StringComparison.Ordinal)
                        ? "terrain:" + pid + copy.Rock.Of.Substring(8)
                        : copy.Rock.Of.Contains(":") ? copy.Rock.Of : pid + copy.Rock.Of;
                }
                // Reroll is cleared on every scatter, but only scatters that had it switched on
                // produce a warning.
                if (copy.Reroll.GetValueOrDefault())
                    warnings.Add(string.Format("Etappe {0}: Fläche '{1}' würfelt in Expeditionen nicht neu.", k + 1, orig.Name));
                copy.Reroll = null;
                map.Scatters.Add(copy);
            }
            foreach (var h in src.Hazards ?? new List<HazardSpec>())
            {
                var copy = Clone(h);
                copy.Segment = k;
                copy.AlsoIn = null;
                copy.Group = G(copy.Group);
                // Wall hazards are limited to this stage's segment.
                if (copy.Type == "wall")
                    copy.ActiveIn = k;
                if (copy.Type == "teleport")
                    warnings.Add(string.Format("Etappe {0}: Teleporter-Ziele wandern noch nicht mit der Etappe.", k + 1));
                map.Hazards.Add(copy);
            }
            if (src.Units != null)
                foreach (var kv in src.Units)
                    map.Units[pid + kv.Key] = Clone(kv.Value);
            // Loot pools, materials and custom rocks are shared by key across stages. The first
            // biome that defines a key keeps it, and later duplicates only warn. Assets are
            // deduplicated by Id the same way.
            Merge(ref map.LootPools, src.LootPools, "Beutepool", warnings);
            Merge(ref map.Materials, src.Materials, "Material", warnings);
            Merge(ref map.CustomRocks, src.CustomRocks, "eigener Fels", warnings);
            foreach (var asset in src.Assets ?? new List<AssetSpec>())
                if (!map.Assets.Any(x => x.Id == asset.Id))
                    map.Assets.Add(Clone(asset));
            if (src.Npcs != null && (src.Npcs.Spawns?.Count ?? 0) > 0)
                warnings.Add(string.Format("Etappe {0}: NPCs aus Biomen kommen noch nicht mit.", k + 1));

            // A biome's sky and music become a zone hazard spanning its box. The zone is centred
            // on x = 0 at half height and half depth, widened by 20 m, raised by 40 m and
            // lengthened by the transition depth, so it also covers the gap to the next stage.
            var sky = src.Base?.Sky;
            var track = src.Music?.Track;
            if (sky != null || track != null)
            {
                var zone = new HazardSpec
                {
                    Type = "zone",
                    Group = pname + "Himmel",
                    Segment = k,
                    Pos = Arr(new Vector3(0f, s.Box.y * 0.5f, s.Box.z * 0.5f)),
                    Rot = Arr(Vector3.zero),
                    Size = new[] { s.Box.x + 20f, s.Box.y + 40f, s.Box.z + BiomeRules.Transition.z },
                    Effects = new List<EffectSpec>(),
                    Music = track != null ? Clone(track) : null,
                };
                if (sky != null)
                    zone.Effects.Add(new EffectSpec { Kind = "sky", Sky = Clone(sky), Priority = 0 });
                map.Hazards.Add(zone);
            }
            if (src.Music != null && !src.Music.Game)
                warnings.Add(string.Format("Etappe {0}: „Musik des Spiels aus“ gilt nur im einzelnen Biom, nicht in der Expedition.", k + 1));
        }

        /// <summary>
        /// Adds what sits at the end of stage k: a camp for intermediate stages or a summit for the
        /// last one, plus the blocking walls. The camp group also appears in segment k + 1. Nothing
        /// is placed at the end when the next stage is the follow-up of the same catalog level, or
        /// when the last stage is an ascent piece. A camp platform with props is placed from the
        /// platform; otherwise a built-in rock platform is built.
        /// </summary>
        private static void AddTransition(PeakMap map, StageInfo s, int k, bool last,
                                          CampPlatformSpec plat, bool ascentNext)
        {
            string group = last ? "Gipfel" : string.Format("Lager {0}", k + 1);
            List<int> also = last ? null : new List<int> { k + 1 };
            bool native = s.Native >= 0;
            bool vanilla = s.Vanilla;
            bool level = s.Level >= 0;
            bool ascentEnd = last && level && (VanillaCatalog.Find(s.Piece)?.Ascent ?? false);

            if (!(ascentNext && level))
            {
                if (!ascentEnd && plat != null && plat.Props.Count > 0)
                {
                    // Place reports whether the platform already brings a campfire and a respawn
                    // chest. Missing ones are added at the stage end, except at the summit and on
                    // fixed built-in segments.
                    var (hasFire, hasChest) = CampPlatform.Place(map, plat, s.End, k, also, group, !last && !native,
                        last ? CampPlatform.Site.Summit : CampPlatform.Site.Camp);
                    if (!last && !native)
                    {
                        if (!hasFire)
                            map.Props.Add(new PropSpec
                            {
                                Prefab = "Campfire", Group = group, Segment = k, AlsoIn = also,
                                Pos = Arr(s.End), Rot = Arr(Vector3.zero), Scale = Arr(Vector3.one),
                            });
                        if (!hasChest)
                            map.Props.Add(new PropSpec
                            {
                                Prefab = "RespawnChest", Group = group, Segment = k, AlsoIn = also,
                                Pos = Arr(s.End + new Vector3(8f, 0f, 4f)), Rot = Arr(new Vector3(0f, 200f, 0f)),
                                Scale = Arr(Vector3.one),
                            });
                    }
                }
                else if (!ascentEnd)
                {
                    // Vanilla ends get the platform 0.35 m lower. Catalog pieces get neither a
                    // socket nor a rock skirt, and only biome stages get the generated hill ground
                    // and the camp decoration.
                    Vector3 top = vanilla ? s.End + new Vector3(0f, -0.35f, 0f) : s.End;
                    Platform(map, top, k, also, group, s.Character, !level);
                    if (!level)
                        PlatformSkirt(map, top, k, also, group, s.Character);
                    if (!vanilla)
                        CampGround(map, s.End, k, also, group, s.Box.x, s.Character, k * 7 + 3, -16f);
                    if (!last && !native)
                    {
                        map.Props.Add(new PropSpec
                        {
                            Prefab = "Campfire", Group = group, Segment = k, AlsoIn = also,
                            Pos = Arr(s.End), Rot = Arr(Vector3.zero), Scale = Arr(Vector3.one),
                        });
                        map.Props.Add(new PropSpec
                        {
                            Prefab = "RespawnChest", Group = group, Segment = k, AlsoIn = also,
                            Pos = Arr(s.End + new Vector3(8f, 0f, 4f)), Rot = Arr(new Vector3(0f, 200f, 0f)),
                            Scale = Arr(Vector3.one),
                        });
                        if (!vanilla)
                        {
                            CampDressing(map, s.End, k, also, group);
                            CampFrame(map, s.End, k, also, group, s.Character);
                        }
                    }
                }
            }
            // The summit cairn is built only when a biome is the last stage and the platform does
            // not bring its own summit site.
            if (last && !vanilla && !CampPlatform.HasOwn(plat, CampPlatform.Site.Summit))
                Summit(map, s.End, k, s.Character);

            // Two walls close stage k while it is active: one behind its start, turned around, and
            // one beyond its end halfway into the transition gap, which is left out after the last
            // stage. Vanilla walls are 200 m taller. The first biome stage keeps its back wall 50
            // m behind the start instead of half the transition depth.
            float[] wallSize = { s.Box.x, vanilla ? s.Box.y + 200f : s.Box.y, 2f };
            Vector3 center = vanilla ? s.BoxCenter : new Vector3(0f, s.Box.y * 0.5f, 0f);
            float back = k == 0 && !vanilla ? 50f : BiomeRules.Transition.z * 0.5f;
            map.Hazards.Add(new HazardSpec
            {
                Type = "wall", Template = "Sperrwand", Group = string.Format("Wände {0}", k + 1), ActiveIn = k,
                Pos = Arr(new Vector3(center.x, s.Start.y, s.Start.z - back)),
                Rot = Arr(new Vector3(0f, 180f, 0f)), Size = wallSize,
            });
            if (!last)
                map.Hazards.Add(new HazardSpec
                {
                    Type = "wall", Template = "Sperrwand", Group = string.Format("Wände {0}", k + 1), ActiveIn = k,
                    Pos = Arr(new Vector3(center.x, center.y, s.End.z + BiomeRules.Transition.z * 0.5f)),
                    Rot = Arr(Vector3.zero), Size = wallSize,
                });
        }

        /// <summary>
        /// Builds the start area on stage 0: the platform (own or built-in), spawn points, luggage
        /// and, for a biome start, the wreck and its debris trail. Spawns from the platform are
        /// raised by 1 m. Without them, a 4 × 4 grid of 16 points spaced 6 m in x and 5 m in z is
        /// used. Luggage and wreck are skipped when the platform defines its own start site.
        /// </summary>
        private static void AddCrashSite(PeakMap map, StageInfo first, CampPlatformSpec plat)
        {
            bool own = plat != null && plat.Props.Count > 0;
            bool ownStart = own && CampPlatform.HasOwn(plat, CampPlatform.Site.Start);
            if (own)
                CampPlatform.Place(map, plat, first.Start, 0, null, "Absturzstelle", false, CampPlatform.Site.Start);
            else
                Platform(map, first.Start, 0, null, "Absturzstelle", first.Character, true);
            if (!first.Vanilla && !own)
                CampGround(map, first.Start, 0, null, "Absturzstelle", first.Box.x, first.Character, 1, -44f);

            // Spawn points use world coordinates, so the stage offset is added here. The props in
            // this method use stage coordinates without the offset.
            Vector3 world = first.Start + first.Offset;
            // Clearing first replaces any spawns set by earlier steps.
            map.Spawns.Points.Clear();
            if (own && plat.Spawns != null && plat.Spawns.Count > 0)
            {
                foreach (var sp in plat.Spawns)
                    map.Spawns.Points.Add(new SpawnPointSpec
                    {
                        Pos = Arr(world + new Vector3(sp.Pos[0], sp.Pos[1] + 1f, sp.Pos[2])), Yaw = sp.Yaw,
                    });
            }
            else
            {
                foreach (float z in new[] { -7.5f, -2.5f, 2.5f, 7.5f })
                    foreach (float x in new[] { -9f, -3f, 3f, 9f })
                        map.Spawns.Points.Add(new SpawnPointSpec { Pos = Arr(world + new Vector3(x, 1f, z)), Yaw = 0f });
            }
            if (!ownStart)
            {
                var luggage = new[]
                {
                    ("LuggageBig", -12.5f, -9.5f), ("LuggageBig", 12.5f, -9.5f),
                    ("LuggageSmall", -12.5f, 9.5f), ("LuggageSmall", 12.5f, 9.5f),
                };
                foreach (var (prefab, x, z) in luggage)
                    map.Props.Add(new PropSpec
                    {
                        Prefab = prefab, Group = "Absturzstelle", Segment = 0,
                        Pos = Arr(first.Start + new Vector3(x, 0f, z)), Rot = Arr(Vector3.zero), Scale = Arr(Vector3.one),
                    });
            }
            if (!first.Vanilla && !ownStart)
            {
                AddWreck(map, first.Start);
                AddWreckTrail(map, first);
            }
        }

        /// <summary>
        /// Places the three wreck parts taken from the game scene through scene templates, plus
        /// three flat coloured cubes as debris. A template is added only once per part name, so
        /// repeated calls reuse it.
        /// </summary>
        private static void AddWreck(PeakMap map, Vector3 top)
        {
            void P(string prim, Vector3 pos, Vector3 rot, Vector3 scale, string color)
            {
                map.Props.Add(new PropSpec
                {
                    Prefab = prim, Group = "Absturzstelle · Wrack", Segment = 0,
                    Pos = Arr(top + pos), Rot = Arr(rot), Scale = Arr(scale), Look = new LookSpec { Color = color },
                });
            }

            // Both the part offset and the part's own rotation are turned by the same tilt. This
            // keeps the parts' relative layout while the whole wreck is yawed by 20° and tipped.
            var tilt = Quaternion.Euler(WreckTilt.x, WreckYaw, WreckTilt.z);
            foreach (var (part, pos, rot) in WreckParts)
            {
                string name = "crashed plane " + part;
                if (!map.SceneTemplates.Any(t => t.Name == name))
                    map.SceneTemplates.Add(new SceneTemplateSpec
                    {
                        Name = name, SourceName = part, Path = "find:" + WreckPath + "/" + part, Revive = true,
                    });
                map.Props.Add(new PropSpec
                {
                    Prefab = "scene:" + name, Group = "Absturzstelle · Wrack", Segment = 0,
                    Pos = Arr(top + WreckPos + tilt * pos),
                    Rot = Arr((tilt * Quaternion.Euler(rot)).eulerAngles),
                    Scale = Arr(Vector3.one),
                });
            }
            // Three flat coloured cubes next to the wreck act as loose debris.
            P("prim:cube", new Vector3(-14.6f, 0.25f, 3.5f), new Vector3(0f, -35f, 6f), new Vector3(2.2f, 0.12f, 1.4f), "#C9C2B2");
            P("prim:cube", new Vector3(-13.4f, 0.2f, -2.5f), new Vector3(12f, 20f, 0f), new Vector3(1.2f, 0.1f, 0.9f), "#D6D0C1");
            P("prim:cube", new Vector3(14.2f, 0.2f, -6.2f), new Vector3(0f, 50f, -8f), new Vector3(1.6f, 0.12f, 1f), "#38332E");
        }

        /// <summary>
        /// Dresses a biome camp around its fire with three logs on a 3.4 m circle, a flag, a tarp
        /// on two poles and a small suitcase. Every prop gets its own copy of the AlsoIn list, so
        /// the props never share one list instance.
        /// </summary>
        private static void CampDressing(PeakMap map, Vector3 top, int k, List<int> also, string group)
        {
            string g = group + " · Lager";

            void P(string prefab, Vector3 pos, Vector3 rot, Vector3 scale, string color = null)
            {
                map.Props.Add(new PropSpec
                {
                    Prefab = prefab, Group = g, Segment = k, AlsoIn = also == null ? null : new List<int>(also),
                    Pos = Arr(top + pos), Rot = Arr(rot), Scale = Arr(scale),
                    Look = color == null ? null : new LookSpec { Color = color },
                });
            }

            foreach (float yaw in new[] { 200f, 290f, 20f })
            {
                // Log position on the circle: for yaw 20° this gives x = sin 20° × 3.4 ≈ 1.16 and
                // z = cos 20° × 3.4 ≈ 3.19. The 90° roll lays the cylinder on its side.
                var at = new Vector3(Mathf.Sin(yaw * Mathf.Deg2Rad) * 3.4f, 0.24f, Mathf.Cos(yaw * Mathf.Deg2Rad) * 3.4f);
                map.Props.Add(new PropSpec
                {
                    Prefab = "prim:cylinder", Group = g, Segment = k, AlsoIn = also == null ? null : new List<int>(also),
                    Look = Bark, Pos = Arr(top + at), Rot = Arr(new Vector3(0f, yaw, 90f)),
                    Scale = Arr(new Vector3(0.48f, 1.1f, 0.48f)),
                });
            }
            Flag(map, top + new Vector3(9f, 0f, -10.5f), 10f, "#C8502A", k, also, g);
            P("prim:cylinder", new Vector3(-8.5f, 1.1f, -1.6f), Vector3.zero, new Vector3(0.12f, 2.2f, 0.12f), "#6B4A2B");
            P("prim:cylinder", new Vector3(-8.5f, 1.1f, 1.6f), Vector3.zero, new Vector3(0.12f, 2.2f, 0.12f), "#6B4A2B");
            P("prim:cube", new Vector3(-9.6f, 1.25f, 0f), new Vector3(0f, 0f, 38f), new Vector3(2.9f, 0.05f, 3.6f), "#B08A57");
            P("LuggageSmall", new Vector3(-10.2f, 0f, 2.6f), new Vector3(0f, 75f, 0f), Vector3.one);
        }

        /// <summary>
        /// Returns a new look on each access, so props never share one instance.
        /// </summary>
        private static LookSpec Bark => new LookSpec
        {
            Color = "#5A4330", Color2 = "#3B2B1E", Pattern = "stripes", PatternSize = 0.35f,
        };

        /// <summary>
        /// Builds a pole of the given height standing on foot, with a thin flag cube near its top.
        /// For height 10 the pole is centred at 5 with y-scale 5, and the flag sits at 9.25.
        /// </summary>
        private static void Flag(PeakMap map, Vector3 foot, float height, string color, int k,
                                 List<int> also, string group)
        {
            void P(string prefab, Vector3 pos, Vector3 rot, Vector3 scale, string c)
            {
                map.Props.Add(new PropSpec
                {
                    Prefab = prefab, Group = group, Segment = k, AlsoIn = also == null ? null : new List<int>(also),
                    Pos = Arr(foot + pos), Rot = Arr(rot), Scale = Arr(scale), Look = new LookSpec { Color = c },
                });
            }

            P("prim:cylinder", new Vector3(0f, height * 0.5f, 0f), Vector3.zero, new Vector3(0.11f, height * 0.5f, 0.11f), "#5C4630");
            P("prim:cube", new Vector3(0.95f, height - 0.75f, 0f), new Vector3(0f, 0f, -4f), new Vector3(1.8f, 1.1f, 0.05f), color);
        }

        /// <summary>
        /// Builds the summit marker at the end of the last biome stage: a flattened rock mound 7 m
        /// ahead, a cairn of four stones, a flag on top, rock scatters on both sides, a suitcase
        /// and a log. The rock material follows the stage character.
        /// </summary>
        private static void Summit(PeakMap map, Vector3 top, int k, string character)
        {
            const string group = "Gipfel · Steinmann";
            string rock = PlatformRock(character);
            map.Props.Add(new PropSpec
            {
                Prefab = "prim:sphere", Group = group, Segment = k, Material = rock,
                Pos = Arr(top + new Vector3(0f, 0f, 7f)), Rot = Arr(new Vector3(0f, 25f, 0f)),
                Scale = Arr(new Vector3(12f, 6f, 9f)),
            });
            // The cairn base sits 2.85 m above top, on the mound. Each stone is raised by its
            // lift, scaled smaller and given a different yaw.
            Vector3 cairn = top + new Vector3(0f, 2.85f, 7f);
            var stones = new[]
            {
                (0.45f, new Vector3(2.4f, 1.1f, 2.1f), 10f),
                (1.3f, new Vector3(1.8f, 0.9f, 1.6f), 55f),
                (2f, new Vector3(1.25f, 0.75f, 1.1f), 120f),
                (2.6f, new Vector3(0.8f, 0.6f, 0.75f), 200f),
            };
            foreach (var (lift, scale, yaw) in stones)
                map.Props.Add(new PropSpec
                {
                    Prefab = "prim:sphere", Group = group, Segment = k, Material = rock,
                    Pos = Arr(cairn + new Vector3(0f, lift, 0f)), Rot = Arr(new Vector3(4f, yaw, -3f)), Scale = Arr(scale),
                });
            Flag(map, cairn + new Vector3(0f, 2.75f, 0f), 6f, "#C8502A", k, null, group);

            var (rocks, material) = SkirtRocks(character);
            // On each side the rocks fill a rectangle 2.4 to 9 m off the end point in x and 2 to
            // 12 m ahead in z. Min and max are taken so the polygon mask corners come in the same
            // order on both sides; for side −1 the outer edge is the smaller x.
            foreach (int side in new[] { -1, 1 })
            {
                float inner = top.x + side * 2.4f;
                float outer = top.x + side * 9f;
                float zNear = top.z + 2f;
                float zFar = top.z + 12f;
                var mask = new JArray(Mathf.Min(inner, outer), zNear, Mathf.Max(inner, outer), zNear,
                                      Mathf.Max(inner, outer), zFar, Mathf.Min(inner, outer), zFar);
                map.Scatters.Add(new ScatterSpec
                {
                    Name = "Gipfel · Kuppenfels " + (side < 0 ? "links" : "rechts"),
                    Group = group,
                    Segment = k,
                    Prefabs = rocks,
                    Count = 6,
                    Material = material,
                    LayerType = "AllPhysical",
                    LayerOnly = false,
                    SelfCheck = true,
                    Center = Arr(new Vector3((inner + outer) * 0.5f, top.y - 2f, (zNear + zFar) * 0.5f)),
                    Size = new[] { Mathf.Abs(outer - inner) + 1f, zFar - zNear + 1f },
                    Mode = "top-down",
                    Rotation = new[] { 90f, 0f, 0f },
                    HeightAboveCenter = 25f,
                    RayLength = 40f,
                    Seed = 7500 + (side < 0 ? 1 : 2),
                    Modifiers = new List<JObject>
                    {
                        new JObject { ["type"] = "ForgeFitSize", ["size"] = 5f },
                        new JObject { ["type"] = "PSM_RandomScale", ["minScaleMult"] = 0.6f, ["maxScaleMult"] = 1.5f, ["randomPow"] = 1.4f },
                        new JObject { ["type"] = "PSM_RandomRotation", ["minRotation"] = 0f, ["maxRotation"] = 1f },
                        new JObject { ["type"] = "PSM_NormalOffset", ["minOffset"] = -0.6f, ["maxOffset"] = -1.4f, ["randomPow"] = 1f },
                    },
                    Constraints = new List<JObject>
                    {
                        new JObject { ["type"] = "PSC_SameTypeDistance", ["minDistance"] = 2.2f },
                        new JObject { ["type"] = "ForgePolygonMask", ["points"] = mask },
                    },
                });
            }
            map.Props.Add(new PropSpec
            {
                Prefab = "LuggageSmall", Group = group, Segment = k,
                Pos = Arr(top + new Vector3(2.5f, 0f, 1.2f)), Rot = Arr(new Vector3(0f, 120f, 0f)), Scale = Arr(Vector3.one),
            });
            map.Props.Add(new PropSpec
            {
                Prefab = "prim:cylinder", Group = group, Segment = k, Look = Bark,
                Pos = Arr(top + new Vector3(4.5f, 0.24f, 2.5f)), Rot = Arr(new Vector3(0f, 70f, 90f)),
                Scale = Arr(new Vector3(0.48f, 1.1f, 0.48f)),
            });
        }

        /// <summary>
        /// Lays four pieces of debris and luggage along the first stage ahead of the start,
        /// alternating sides. Each piece starts 6 m up and is snapped to the ground, and the yaw
        /// grows by 37° per placed piece.
        /// </summary>
        private static void AddWreckTrail(PeakMap map, StageInfo first)
        {
            var trail = new (float Along, float Side, string Prefab, Vector3 Scale, string Color)[]
            {
                (34f, 11f, "prim:cube", new Vector3(2.4f, 0.14f, 1.3f), "#D6D0C1"),
                (52f, -12f, "prim:cube", new Vector3(1.6f, 0.12f, 1f), "#38332E"),
                (78f, 12.5f, "LuggageSmall", Vector3.one, null),
                (110f, -11.5f, "prim:cube", new Vector3(1.9f, 0.12f, 0.9f), "#D6D0C1"),
            };
            int placed = 0;
            foreach (var t in trail)
            {
                Vector3 pos = first.Start + new Vector3(t.Side, 6f, 12f + t.Along);
                // A piece is dropped if it would lie within 30 m of the stage end. Example: the
                // third piece lies 12 + 78 = 90 m ahead of the start, so a stage whose end is less
                // than 120 m ahead of its start leaves it out.
                if (pos.z > first.End.z - 30f) continue;
                bool luggage = t.Prefab == "LuggageSmall";
                map.Props.Add(new PropSpec
                {
                    Prefab = t.Prefab, Group = "Absturzstelle · Wrackspur", Segment = 0, SnapToGround = true,
                    Pos = Arr(pos),
                    Rot = Arr(new Vector3(luggage ? 0f : 8f, 37f * ++placed, luggage ? 0f : 12f)),
                    Scale = Arr(t.Scale),
                    Look = t.Color == null ? null : new LookSpec { Color = t.Color },
                });
            }
        }

        /// <summary>
        /// Frames a biome camp with plants or rocks chosen by stage character. They are scattered
        /// top-down in two masked strips, 9.5 to 14.5 m to either side of the camp and 6 to 11.5 m
        /// ahead of it. Unknown or empty characters get the tropical set. The seed depends on stage
        /// and side, so each strip places differently.
        /// </summary>
        private static void CampFrame(PeakMap map, Vector3 top, int k, List<int> also, string group, string character)
        {
            string[] prefabs;
            int count;
            float spacing;
            string material = "";
            float? fit = null;
            switch ((character ?? "").Trim())
            {
                case "Alpine":
                    prefabs = new[] { "Ice_Pine 1", "Ice_Pine 2", "Ice_Pine 3" };
                    count = 3;
                    spacing = 3.5f;
                    break;
                case "Mesa":
                    prefabs = new[] { "Short Cactus", "Short Cactus Variant_Dry", "Cactus Ball Base" };
                    count = 4;
                    spacing = 2.5f;
                    break;
                case "Volcano":
                    prefabs = new[] { "Rock_MagmaRock" };
                    count = 6;
                    spacing = 1.8f;
                    material = "original";
                    fit = 2.6f;
                    break;
                default:
                    prefabs = new[] { "Fern", "Jungle_SharpPlant", "Jungle_Tiny" };
                    count = 16;
                    spacing = 1.1f;
                    break;
            }
            // These equal the 30 × 24 slab built in Platform, so the strips end just inside its
            // half-width.
            const float width = 30f;
            const float depth = 24f;
            foreach (int side in new[] { -1, 1 })
            {
                float inner = top.x + side * 9.5f;
                float outer = top.x + side * (width * 0.5f - 0.5f);
                float zNear = top.z + 6f;
                float zFar = top.z + depth * 0.5f - 0.5f;
                var mask = new JArray(Mathf.Min(inner, outer), zNear, Mathf.Max(inner, outer), zNear,
                                      Mathf.Max(inner, outer), zFar, Mathf.Min(inner, outer), zFar);
                var mods = new List<JObject>
                {
                    new JObject { ["type"] = "PSM_RandomScale", ["minScaleMult"] = 0.8f, ["maxScaleMult"] = 1.3f, ["randomPow"] = 1.4f },
                    new JObject { ["type"] = "PSM_RandomRotation", ["minRotation"] = 0f, ["maxRotation"] = 1f },
                };
                // Volcano rocks get a size fit placed at the front of the modifier list, plus a
                // normal offset of −0.3 to −0.7 at the end.
                if (fit.HasValue)
                {
                    mods.Insert(0, new JObject { ["type"] = "ForgeFitSize", ["size"] = fit.Value });
                    mods.Add(new JObject { ["type"] = "PSM_NormalOffset", ["minOffset"] = -0.3f, ["maxOffset"] = -0.7f, ["randomPow"] = 1f });
                }
                map.Scatters.Add(new ScatterSpec
                {
                    Name = group + " · Rahmen " + (side < 0 ? "links" : "rechts"),
                    Group = group,
                    Segment = k,
                    AlsoIn = also == null ? null : new List<int>(also),
                    Prefabs = prefabs,
                    Count = count,
                    Material = material,
                    LayerType = "AllPhysical",
                    LayerOnly = false,
                    SelfCheck = true,
                    Center = Arr(new Vector3((inner + outer) * 0.5f, top.y - 2f, (zNear + zFar) * 0.5f)),
                    Size = new[] { Mathf.Abs(outer - inner) + 1f, zFar - zNear + 1f },
                    Mode = "top-down",
                    Rotation = new[] { 90f, 0f, 0f },
                    HeightAboveCenter = 20f,
                    RayLength = 40f,
                    Seed = 7700 + k * 10 + (side < 0 ? 1 : 2),
                    Modifiers = mods,
                    Constraints = new List<JObject>
                    {
                        new JObject { ["type"] = "PSC_SameTypeDistance", ["minDistance"] = spacing },
                        new JObject { ["type"] = "ForgePolygonMask", ["points"] = mask },
                    },
                });
            }
        }

        /// <summary>
        /// Generates a heightfield around a biome camp or the crash site: flat within 17 m of the
        /// centre line, rising into noisy hills towards both sides. Trees and rocks are then
        /// scattered on those hills. The grid uses 2 m cells. Example for width 350 and zMin −16:
        /// half = 175, nx = 176, nz = 19, and the rows cover −16 to +20 m around top.
        /// </summary>
        private static void CampGround(PeakMap map, Vector3 top, int k, List<int> also, string group,
                                       float width, string character, int seed, float zMin = -16f)
        {
            const float cell = 2f;
            const float zMax = 20f;
            // The width is clamped to 120–420 m, so narrow biomes still get hills and wide ones
            // cap the grid size.
            float half = Mathf.Clamp(width, 120f, 420f) * 0.5f;
            int nx = Mathf.CeilToInt(half * 2f / cell) + 1;
            int nz = Mathf.CeilToInt((zMax - zMin) / cell) + 1;
            float halfX = (nx - 1) * cell * 0.5f;
            float halfZ = (nz - 1) * cell * 0.5f;
            float zMid = zMin + halfZ;
            var heights = new float[nx * nz];
            for (int z = 0; z < nz; z++)
            {
                for (int x = 0; x < nx; x++)
                {
                    float px = x * cell - halfX;
                    float pz = z * cell - halfZ + zMid;
                    // ramp is 0 within 17 m of the centre line and reaches 1 six metres before the
                    // edge. For half = 175 the divisor is 152, so x = 93 gives ramp 0.5. The noise
                    // stays between 0.1 and 1, so full hills reach 11.8 to 28 m. The −0.06 keeps
                    // the flat part just under the platform top.
                    float ramp = Mathf.Clamp01((Mathf.Abs(px) - 17f) / Mathf.Max(1f, half - 17f - 6f));
                    float noise = 0.55f + 0.25f * Mathf.Sin(px * 0.083f + seed) * Mathf.Cos(pz * 0.13f + seed * 0.7f)
                                  + 0.2f * Mathf.Sin(px * 0.031f + pz * 0.057f + seed * 1.9f);
                    float hill = Mathf.Pow(Mathf.SmoothStep(0f, 1f, ramp), 1.25f) * (10f + 18f * noise);
                    float bumps = Mathf.Abs(px) > 17f ? 0.6f * Mathf.Sin(px * 0.4f + seed) * Mathf.Sin(pz * 0.35f + seed) : 0f;
                    heights[z * nx + x] = hill + bumps - 0.06f;
                }
            }
            var terrain = new TerrainSpec
            {
                Id = string.Format("lagergelaende_{0}_{1}", k, seed),
                Group = group,
                Segment = k,
                AlsoIn = also == null ? null : new List<int>(also),
                Origin = Arr(new Vector3(top.x, top.y, top.z + zMid)),
                Rot = Arr(Vector3.zero),
                CellSize = cell,
                Size = new[] { nx, nz },
                ConformToGround = false,
                Material = "",
                Layer = "Terrain",
                Thickness = 8f,
            };
            // Heights are stored row by row at index z × nx + x, with Size given as nx, nz.
            TerrainRaster.Encode(terrain, heights);
            map.Terrain.Add(terrain);

            string[] trees;
            int treeCount;
            float treeSize;
            switch ((character ?? "").Trim())
            {
                case "Alpine":
                    trees = new[] { "Ice_Pine 1", "Ice_Pine 2", "Ice_Pine 3" };
                    treeCount = 14;
                    treeSize = 16f;
                    break;
                case "Mesa":
                    trees = new[] { "Tall Cactus", "Short Cactus", "Desert_Rock 1" };
                    treeCount = 10;
                    treeSize = 8f;
                    break;
                case "Volcano":
                    trees = new[] { "LavaPillar", "LavaPillar2", "Basalt Cluster" };
                    treeCount = 6;
                    treeSize = 8f;
                    break;
                default:
                    trees = new[] { "Jungle_Willow_Medium", "Jungle_PalmTree_Thin", "Jungle_PalmTree_Crook" };
                    treeCount = 12;
                    treeSize = 16f;
                    break;
            }
            var (rocks, rockMaterial) = SkirtRocks(character);
            // Trees and rocks share the same strips, from 23 m off the centre line to 4 m before
            // the edge. Trees are limited to slopes of up to 32°, and rocks are thinned by a
            // Perlin constraint. Seeds depend on the ground seed and the side.
            foreach (int side in new[] { -1, 1 })
            {
                float inner = top.x + side * 23f;
                float outer = top.x + side * (half - 4f);
                var mask = new JArray(Mathf.Min(inner, outer), top.z + zMin + 2f, Mathf.Max(inner, outer), top.z + zMin + 2f,
                                      Mathf.Max(inner, outer), top.z + zMax - 2f, Mathf.Min(inner, outer), top.z + zMax - 2f);
                float[] center = Arr(new Vector3((inner + outer) * 0.5f, top.y - 4f, top.z + (zMin + zMax) * 0.5f));
                float[] size = { Mathf.Abs(outer - inner) + 2f, zMax - zMin };
                string sideName = side < 0 ? "links" : "rechts";
                map.Scatters.Add(new ScatterSpec
                {
                    Name = group + " · Hügel Bäume " + sideName,
                    Group = group,
                    Segment = k,
                    AlsoIn = also == null ? null : new List<int>(also),
                    Prefabs = trees,
                    Count = treeCount,
                    Material = "",
                    LayerType = "TerrainMap",
                    LayerOnly = false,
                    SelfCheck = true,
                    Center = center,
                    Size = size,
                    Mode = "top-down",
                    Rotation = new[] { 90f, 0f, 0f },
                    HeightAboveCenter = 60f,
                    RayLength = 90f,
                    Seed = 7900 + seed * 10 + (side < 0 ? 1 : 2),
                    Modifiers = new List<JObject>
                    {
                        new JObject { ["type"] = "ForgeFitSize", ["maxSize"] = treeSize },
                        new JObject { ["type"] = "PSM_RandomScale", ["minScaleMult"] = 0.85f, ["maxScaleMult"] = 1.25f, ["randomPow"] = 2f },
                    },
                    Constraints = new List<JObject>
                    {
                        new JObject { ["type"] = "PSC_Normal", ["minAngle"] = 0f, ["maxAngle"] = 32f },
                        new JObject { ["type"] = "PSC_SameTypeDistance", ["minDistance"] = 7f },
                        new JObject { ["type"] = "ForgePolygonMask", ["points"] = mask },
                    },
                });
                map.Scatters.Add(new ScatterSpec
                {
                    Name = group + " · Hügel Felsen " + sideName,
                    Group = group,
                    Segment = k,
                    AlsoIn = also == null ? null : new List<int>(also),
                    Prefabs = rocks,
                    Count = 12,
                    Material = rockMaterial,
                    LayerType = "TerrainMap",
                    LayerOnly = false,
                    SelfCheck = true,
                    Center = center,
                    Size = size,
                    Mode = "top-down",
                    Rotation = new[] { 90f, 0f, 0f },
                    HeightAboveCenter = 60f,
                    RayLength = 90f,
                    Seed = 8100 + seed * 10 + (side < 0 ? 1 : 2),
                    Modifiers = new List<JObject>
                    {
                        new JObject { ["type"] = "ForgeFitSize", ["size"] = 4.5f },
                        new JObject { ["type"] = "PSM_RandomScale", ["minScaleMult"] = 0.5f, ["maxScaleMult"] = 1.8f, ["randomPow"] = 1.7f },
                        new JObject { ["type"] = "PSM_RandomRotation", ["minRotation"] = 0f, ["maxRotation"] = 1f },
                        new JObject { ["type"] = "PSM_NormalOffset", ["minOffset"] = -0.5f, ["maxOffset"] = -1.4f, ["randomPow"] = 1f },
                    },
                    Constraints = new List<JObject>
                    {
                        new JObject { ["type"] = "PSC_SameTypeDistance", ["minDistance"] = 3f },
                        new JObject
                        {
                            ["type"] = "PSC_Perlin", ["perlinSize"] = 0.25f, ["perlinOffset"] = 0f,
                            ["minMax"] = new JArray(0f, 0.55f),
                        },
                        new JObject { ["type"] = "ForgePolygonMask", ["points"] = mask },
                    },
                });
            }
        }

        /// <summary>
        /// Rock prefabs and material per stage character; the default set has an empty material.
        /// </summary>
        private static (string[] Prefabs, string Material) SkirtRocks(string character)
        {
            switch ((character ?? "").Trim())
            {
                case "Alpine": return (new[] { "Bl_Rock39", "Rock_Round12" }, "M_Rock_peak");
                case "Mesa": return (new[] { "Rock_Round.010", "Bl_Rock39" }, "M_RedRock");
                case "Volcano": return (new[] { "Rock_Round.010", "RockFinalSmall" }, "M_Rock_Volcano");
                default: return (new[] { "RockFinal" }, "");
            }
        }

        /// <summary>
        /// Surrounds a built-in platform with rock scatters. On each side a group sits in front of
        /// it, 18 to 27 m before its centre and 7.5 to 16 m off to the side. A rim runs along each
        /// long edge, 13.4 to 17.2 m off centre. The front groups stay in segment k only, while the
        /// rims also appear in the segments listed in also.
        /// </summary>
        private static void PlatformSkirt(PeakMap map, Vector3 top, int k, List<int> also, string group, string character)
        {
            var (rocks, material) = SkirtRocks(character);
            const float width = 30f;
            const float depth = 24f;
            foreach (int side in new[] { -1, 1 })
            {
                float inner = top.x + side * 7.5f;
                float outer = top.x + side * (width * 0.5f + 1f);
                float zNear = top.z - depth * 0.5f - 15f;
                float zFar = top.z - depth * 0.5f - 6f;
                var mask = new JArray(Mathf.Min(inner, outer), zNear, Mathf.Max(inner, outer), zNear,
                                      Mathf.Max(inner, outer), zFar, Mathf.Min(inner, outer), zFar);
                map.Scatters.Add(new ScatterSpec
                {
                    Name = group + " · Felsgruppe vorn " + (side < 0 ? "links" : "rechts"),
                    Group = group,
                    Segment = k,
                    Prefabs = rocks,
                    Count = 10,
                    Material = material,
                    LayerType = "AllPhysical",
                    LayerOnly = false,
                    SelfCheck = true,
                    Center = Arr(new Vector3((inner + outer) * 0.5f, top.y - 6f, (zNear + zFar) * 0.5f)),
                    Size = new[] { Mathf.Abs(outer - inner) + 1f, zFar - zNear + 1f },
                    Mode = "top-down",
                    Rotation = new[] { 90f, 0f, 0f },
                    HeightAboveCenter = 30f,
                    RayLength = 60f,
                    Seed = 7300 + k * 10 + (side < 0 ? 1 : 2),
                    Modifiers = new List<JObject>
                    {
                        new JObject { ["type"] = "ForgeFitSize", ["size"] = 3.8f },
                        new JObject { ["type"] = "PSM_RandomScale", ["minScaleMult"] = 0.45f, ["maxScaleMult"] = 1.7f, ["randomPow"] = 1.8f },
                        new JObject { ["type"] = "PSM_RandomRotation", ["minRotation"] = 0f, ["maxRotation"] = 1f },
                        new JObject { ["type"] = "PSM_NormalOffset", ["minOffset"] = -0.4f, ["maxOffset"] = -1.2f, ["randomPow"] = 1f },
                    },
                    Constraints = new List<JObject>
                    {
                        new JObject { ["type"] = "PSC_SameTypeDistance", ["minDistance"] = 1.8f },
                        new JObject { ["type"] = "ForgePolygonMask", ["points"] = mask },
                    },
                });
            }
            foreach (int side in new[] { -1, 1 })
            {
                float inner = top.x + side * (width * 0.5f - 1.6f);
                float outer = top.x + side * (width * 0.5f + 2.2f);
                float zNear = top.z - depth * 0.5f + 1.5f;
                float zFar = top.z + depth * 0.5f - 1.5f;
                var mask = new JArray(Mathf.Min(inner, outer), zNear, Mathf.Max(inner, outer), zNear,
                                      Mathf.Max(inner, outer), zFar, Mathf.Min(inner, outer), zFar);
                map.Scatters.Add(new ScatterSpec
                {
                    Name = group + " · Felsrand " + (side < 0 ? "links" : "rechts"),
                    Group = group,
                    Segment = k,
                    AlsoIn = also == null ? null : new List<int>(also),
                    Prefabs = rocks,
                    Count = 14,
                    Material = material,
                    LayerType = "AllPhysical",
                    LayerOnly = false,
                    SelfCheck = true,
                    Center = Arr(new Vector3((inner + outer) * 0.5f, top.y - 2f, top.z)),
                    Size = new[] { Mathf.Abs(outer - inner) + 1f, depth },
                    Mode = "top-down",
                    Rotation = new[] { 90f, 0f, 0f },
                    HeightAboveCenter = 20f,
                    RayLength = 40f,
                    Seed = 7100 + k * 10 + (side < 0 ? 1 : 2),
                    Modifiers = new List<JObject>
                    {
                        new JObject { ["type"] = "ForgeFitSize", ["size"] = 3.4f },
                        new JObject { ["type"] = "PSM_RandomScale", ["minScaleMult"] = 0.5f, ["maxScaleMult"] = 1.6f, ["randomPow"] = 1.6f },
                        new JObject { ["type"] = "PSM_RandomRotation", ["minRotation"] = 0f, ["maxRotation"] = 1f },
                        new JObject { ["type"] = "PSM_NormalOffset", ["minOffset"] = -0.5f, ["maxOffset"] = -1.1f, ["randomPow"] = 1f },
                    },
                    Constraints = new List<JObject>
                    {
                        new JObject { ["type"] = "PSC_SameTypeDistance", ["minDistance"] = 1.6f },
                        new JObject { ["type"] = "ForgePolygonMask", ["points"] = mask },
                    },
                });
            }
        }

        /// <summary>
        /// Replaces the spawns with points at the world end of the stage before the resume stage.
        /// Platform spawns are used when the platform has props and spawns. Otherwise two rows 9
        /// and 5 m behind the end, with six x positions each, give 12 points.
        /// </summary>
        private static void ResumeSpawns(PeakMap map, StageInfo before, CampPlatformSpec plat)
        {
            Vector3 world = before.End + before.Offset;
            map.Spawns.Points.Clear();
            if (plat != null && plat.Props.Count > 0 && plat.Spawns != null && plat.Spawns.Count > 0)
            {
                foreach (var sp in plat.Spawns)
                    map.Spawns.Points.Add(new SpawnPointSpec
                    {
                        Pos = Arr(world + new Vector3(sp.Pos[0], sp.Pos[1] + 1f, sp.Pos[2])), Yaw = sp.Yaw,
                    });
                return;
            }
            foreach (float z in new[] { -9f, -5f })
                foreach (float x in new[] { -10f, -5f, 5f, 10f, -1.5f, 1.5f })
                    map.Spawns.Points.Add(new SpawnPointSpec { Pos = Arr(world + new Vector3(x, 1f, z)), Yaw = 0f });
        }

        /// <summary>
        /// Companion file holding the published id and revision of a plan.
        /// </summary>
        private static string OnlinePath(string planId)
        {
            return Path.Combine(PlanDir, SafeId(planId) + ".online.json");
        }

        /// <summary>
        /// Returns null both when no link file was written and when the file cannot be read or
        /// parsed; only the second case is logged.
        /// </summary>
        internal static OnlineInfo ReadOnline(string planId)
        {
            try
            {
                string path = OnlinePath(planId);
                return File.Exists(path) ? JsonConvert.DeserializeObject<OnlineInfo>(File.ReadAllText(path)) : null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Forge/Expedition] Online-Verknüpfung unlesbar: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Creates the plan folder if needed and overwrites any earlier link with the id, the
        /// revision and a local timestamp.
        /// </summary>
        internal static void WriteOnline(string planId, string id, int rev)
        {
            Directory.CreateDirectory(PlanDir);
            File.WriteAllText(OnlinePath(planId), JsonConvert.SerializeObject(
                new OnlineInfo { Id = id, Rev = rev, At = DateTime.Now.ToString("yyyy-MM-dd HH:mm") }, Formatting.Indented));
        }

        private static string ProgressPath(string planId)
        {
            return Path.Combine(PlanDir, SafeId(planId) + ".progress.json");
        }

        /// <summary>
        /// Returns null on a missing or broken file, the same way ReadOnline does.
        /// </summary>
        internal static Progress ReadProgress(string planId)
        {
            try
            {
                string path = ProgressPath(planId);
                return File.Exists(path) ? JsonConvert.DeserializeObject<Progress>(File.ReadAllText(path)) : null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Forge/Expedition] Fortschritt unlesbar: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Stores the furthest stage reached. A positive stage not beyond the stored one is
        /// ignored, while stage 0 always overwrites. Example: with 3 stored, a new 2 or 3 is
        /// dropped, and a new 4 or 0 is written. A blank plan id writes nothing, and write errors
        /// are only logged.
        /// </summary>
        internal static void WriteProgress(string planId, int stage, int count)
        {
            if (string.IsNullOrWhiteSpace(planId)) return;
            try
            {
                var old = ReadProgress(planId);
                if (old != null && old.Stage >= stage && stage > 0) return;
                Directory.CreateDirectory(PlanDir);
                File.WriteAllText(ProgressPath(planId), JsonConvert.SerializeObject(
                    new Progress { Stage = stage, Count = count, At = DateTime.Now.ToString("yyyy-MM-dd HH:mm") }, Formatting.Indented));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Forge/Expedition] Fortschritt schreiben: " + e.Message);
            }
        }

        /// <summary>
        /// Alpine uses a snow rock material. Other characters use RockLook's default rock, or
        /// M_Rock when it has none.
        /// </summary>
        private static string PlatformRock(string character)
        {
            if (string.Equals((character ?? "").Trim(), "Alpine", StringComparison.OrdinalIgnoreCase))
                return "M_Rock_peak Snow";
            return RockLook.DefaultRockName(character) ?? PlatformMaterial;
        }

        /// <summary>
        /// Builds the built-in camp platform as a 30 × 24 slab, 2 m thick, whose top face lies at
        /// top. With socket it adds a 28 × 40 × 22 block below, reaching from 2 m to 42 m under the
        /// top.
        /// </summary>
        private static void Platform(PeakMap map, Vector3 top, int k, List<int> also, string group,
                                     string character = null, bool socket = true)
        {
            string rock = PlatformRock(character);
            const float thick = 2f;
            const float socketHeight = 40f;
            map.Props.Add(new PropSpec
            {
                Prefab = "prim:cube", Group = group, Segment = k, AlsoIn = also, Material = rock,
                Pos = Arr(top + new Vector3(0f, -thick * 0.5f, 0f)), Rot = Arr(Vector3.zero),
                Scale = new[] { 30f, thick, 24f },
            });
            if (socket)
                map.Props.Add(new PropSpec
                {
                    Prefab = "prim:cube", Group = group, Segment = k, AlsoIn = also, Material = rock,
                    Pos = Arr(top + new Vector3(0f, -thick - socketHeight * 0.5f, 0f)), Rot = Arr(Vector3.zero),
                    Scale = new[] { 28f, socketHeight, 22f },
                });
        }

        /// <summary>
        /// Copies every file from the biome's subfolders, keeping relative paths. Files directly in
        /// the biome folder, the cache folder and folders starting with a dot are not copied. An
        /// existing target is kept and only produces a warning when its size differs, so
        /// equal-sized differing files pass without notice.
        /// </summary>
        private static void CopyResources(string from, string to, List<string> warnings)
        {
            foreach (var sub in Directory.GetDirectories(from))
            {
                string name = Path.GetFileName(sub);
                if (name == "cache" || name.StartsWith(".", StringComparison.Ordinal)) continue;
                foreach (var file in Directory.GetFiles(sub, "*", SearchOption.AllDirectories))
                {
                    string rel = file.Substring(from.Length).TrimStart('\\', '/');
                    string target = Path.Combine(to, rel);
                    if (File.Exists(target))
                    {
                        if (new FileInfo(target).Length != new FileInfo(file).Length)
                            warnings.Add("Datei " + rel + " gibt es in zwei Biomen verschieden – die erste gilt.");
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(file, target);
                    }
                }
            }
        }

        /// <summary>
        /// into is passed by reference because it may be null; a new dictionary is created only
        /// when from has entries.
        /// </summary>
        private static void Merge<T>(ref Dictionary<string, T> into, Dictionary<string, T> from, string what, List<string> warnings)
        {
            if (from == null || from.Count == 0) return;
            into = into ?? new Dictionary<string, T>();
            foreach (var kv in from)
            {
                if (into.ContainsKey(kv.Key))
                    warnings.Add(what + " '" + kv.Key + "' gibt es in zwei Biomen – der erste gilt.");
                else
                    into[kv.Key] = Clone(kv.Value);
            }
        }

        /// <summary>
        /// Recomputed on each access from the current maps root.
        /// </summary>
        internal static string PlanDir => Path.Combine(EditorSession.MapsRoot(), PlanRoot);

        /// <summary>
        /// A plan without an id gets one from its sanitized title plus a local timestamp before
        /// saving, which changes the caller's plan object. The file name is the sanitized id.
        /// </summary>
        internal static void SavePlan(ExpeditionPlan plan)
        {
            if (string.IsNullOrWhiteSpace(plan.Id))
                plan.Id = SafeId(plan.Title) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            Directory.CreateDirectory(PlanDir);
            File.WriteAllText(Path.Combine(PlanDir, SafeId(plan.Id) + ".json"),
                JsonConvert.SerializeObject(plan, Formatting.Indented), new UTF8Encoding(false));
        }

        /// <summary>
        /// Moves a plan file and its progress and online companions into a timestamped trash
        /// folder, then records the move. When the expected file name is missing, the other plan
        /// files are searched for one whose stored id matches. Moving the plan itself must succeed;
        /// the companions are moved on a best-effort basis and failures there are only logged.
        /// </summary>
        internal static bool TrashPlan(ExpeditionPlan plan, out string error)
        {
            error = null;
            string id = SafeId(plan?.Id);
            string file = Path.Combine(PlanDir, id + ".json");
            if (plan != null && !File.Exists(file) && Directory.Exists(PlanDir))
            {
                file = Directory.GetFiles(PlanDir, "*.json").FirstOrDefault(f =>
                           !f.EndsWith(".progress.json", StringComparison.OrdinalIgnoreCase)
                           && !f.EndsWith(".online.json", StringComparison.OrdinalIgnoreCase)
                           && string.Equals(TryReadId(f), plan.Id, StringComparison.OrdinalIgnoreCase))
                       ?? file;
            }
            if (plan == null || !File.Exists(file))
            {
                error = "Plan-Datei fehlt";
                return false;
            }
            string trash = Path.Combine(LorviNex.Airport.WorkshopTrash.Root, "_expeditionen",
                id + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            try
            {
                Directory.CreateDirectory(trash);
                File.Move(file, Path.Combine(trash, Path.GetFileName(file)));
            }
            catch (Exception e)
            {
                error = e.Message;
                // On failure, a trash folder that was left empty is removed again, and errors from
                // that cleanup are ignored.
                try
                {
                    if (Directory.Exists(trash) && Directory.GetFileSystemEntries(trash).Length == 0)
                        Directory.Delete(trash);
                }
                catch
                {
                }
                Plugin.Log.LogWarning("[Forge/Expedition] Plan '" + id + "' in den Papierkorb: " + e.Message);
                return false;
            }
            foreach (var extra in new[] { ProgressPath(id), OnlinePath(id) })
            {
                try
                {
                    if (File.Exists(extra))
                        File.Move(extra, Path.Combine(trash, Path.GetFileName(extra)));
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Forge/Expedition] " + Path.GetFileName(extra) + " blieb liegen: " + e.Message);
                }
            }
            LorviNex.Airport.WorkshopTrash.Record("expedition", trash, PlanDir, id, plan.Title, null, true, false);
            Plugin.Log.LogInfo("[Forge/Expedition] Plan '" + id + "' („" + plan.Title + "“) in den Papierkorb verschoben (" + trash + ").");
            return true;
        }

        /// <summary>
        /// Returns null for unreadable files, so the search in TrashPlan skips them.
        /// </summary>
        private static string TryReadId(string file)
        {
            try
            {
                return JsonConvert.DeserializeObject<ExpeditionPlan>(File.ReadAllText(file))?.Id;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Loads all plan files, skipping the progress and online companions and logging files that
        /// cannot be parsed. The result is sorted by Id in descending order.
        /// </summary>
        internal static List<ExpeditionPlan> Plans()
        {
            var plans = new List<ExpeditionPlan>();
            if (!Directory.Exists(PlanDir)) return plans;
            foreach (var file in Directory.GetFiles(PlanDir, "*.json").Where(f =>
                         !f.EndsWith(".progress.json", StringComparison.OrdinalIgnoreCase)
                         && !f.EndsWith(".online.json", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    var plan = JsonConvert.DeserializeObject<ExpeditionPlan>(File.ReadAllText(file));
                    if (plan != null) plans.Add(plan);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("[Forge/Expedition] Plan " + Path.GetFileName(file) + " unlesbar: " + e.Message);
                }
            }
            return plans.OrderByDescending(p => p.Id).ToList();
        }

        /// <summary>
        /// Lowercases the input and replaces every character outside a–z and 0–9 with an
        /// underscore. It then trims and collapses underscores and cuts the result to 48
        /// characters; an empty result becomes 'expedition'. Example: 'Über Berge!' gives
        /// '_ber_berge_' and then 'ber_berge'.
        /// </summary>
        internal static string SafeId(string s)
        {
            string id = new string((s ?? "").ToLowerInvariant()
                .Select(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ? c : '_')
                .ToArray()).Trim('_');
            while (id.Contains("__"))
                id = id.Replace("__", "_");
            if (string.IsNullOrEmpty(id)) return "expedition";
            return id.Length <= 48 ? id : id.Substring(0, 48);
        }

        /// <summary>
        /// Deep copy through a JSON round trip. Only what the serializer writes is copied, and null
        /// stays null.
        /// </summary>
        private static T Clone<T>(T x)
        {
            if (x == null) return default(T);
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(x));
        }

        /// <summary>
        /// Rounds each axis to three decimals in the array form stored in the map JSON; Round below
        /// does the same while keeping a Vector3.
        /// </summary>
        private static float[] Arr(Vector3 v)
        {
            return new[] { (float)Math.Round(v.x, 3), (float)Math.Round(v.y, 3), (float)Math.Round(v.z, 3) };
        }

        private static Vector3 Round(Vector3 v)
        {
            return new Vector3((float)Math.Round(v.x, 3), (float)Math.Round(v.y, 3), (float)Math.Round(v.z, 3));
        }

        // ------------------------------------------------------------------
        internal sealed class Result
        {
            internal string Dir;                 // der verschmolzene Ordner unter maps/_exp/
            internal string MapId;               // "_exp/{plan}" – relativ unter maps/
            /// <summary>
            /// Map is the object written as map.json. Stages can hold more entries than the plan
            /// when catalog pieces bring a follow-up.
            /// </summary>
            internal PeakMap Map;
            internal List<StageInfo> Stages = new List<StageInfo>();
            internal List<string> Warnings = new List<string>();
            internal float Length, Height;        // gesamter Weg
            internal CampPlatformSpec Platform;   // eigene Geometrie (null = eingebaute Plattform)
        }

        internal sealed class OnlineInfo
        {
            /// <summary>
            /// Contents of the .online.json companion, written by WriteOnline.
            /// </summary>
            [JsonProperty("id")] public string Id = "";
            [JsonProperty("rev")] public int Rev;
            [JsonProperty("at")] public string At = "";
        }

        internal sealed class Progress
        {
            /// <summary>
            /// Contents of the .progress.json companion. Through WriteProgress, Stage only grows,
            /// except for resets to 0.
            /// </summary>
            [JsonProperty("stage")] public int Stage;
            [JsonProperty("count")] public int Count;
            [JsonProperty("at")] public string At = "";
        }
    }
}
