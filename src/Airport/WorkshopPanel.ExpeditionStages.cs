using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using LorviNex.Build;
using LorviNex.Expedition;
using LorviNex.Format;
using LorviNex.Online;
using LorviNex.Net;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        // ------------------------------------------------------------- expedition helpers

        /// <summary>The planner as the panel sees it right now – the same JSON the tool fetches.</summary>
        JObject ExpeditionState()
        {
            var playable = BiomePool();                       // everything that can go into a run…
            var shown = FilterPool(playable);                 // …and what the page filter currently offers
            return new JObject
            {
                ["title"] = _xp?.Title, ["fog"] = _xp?.Fog, ["hidden"] = _xp?.HideStages,
                ["code"] = _xpCode, ["busy"] = _xpOnlineBusy, ["status"] = _xpStatus, ["rollCount"] = _xpRollCount, ["dragging"] = _xpDragging,
                ["stages"] = new JArray((_xp?.Stages ?? new List<ExpeditionPlanStage>()).Select(s => _xp.HideStages
                    ? new JObject { ["kind"] = s.Kind }                               // a surprise: the planner shows slots, not pieces
                    : new JObject { ["kind"] = s.Kind, ["id"] = s.Id, ["piece"] = s.Piece, ["variant"] = s.Variant, ["title"] = s.Title, ["size"] = s.Size })),
                ["pool"] = new JObject { ["total"] = playable.Count, ["shown"] = shown.Count, ["page"] = _xpPoolPage + 1,
                    ["first"] = new JArray(shown.Take(5).Select(e => e.Title)) },
                ["saved"] = new JArray(ExpeditionComposer.Plans().Select(p => p.Id))
            };
        }

        /// <summary>Everything that could still play a biome: downloaded, built by you (even
        /// unpublished), self-made on this computer – or freshly rolled from the shared catalog
        /// straight into the plan.</summary>
        List<WorkshopLibrary.Entry> BiomePool() => MapsAll.Where(e => e.IsBiome && !e.Superseded && e.LoadError == null)
            .OrderBy(e => e.Title, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>Appends one biome to the plan – at most the flight's 32 stages.</summary>
        void AddStage(WorkshopLibrary.Entry e)
        {
            // The stage limit is checked before adding, so a full plan is left unchanged and the
            // status turns red.
            if (_xp.Stages.Count >= 32) { _xpStatus = Loc.Tr("Höchstens 32 Biome.", "At most 32 biomes."); _xpStatusBad = true; return; }
            _xp.Stages.Add(StageOf(e));
            _xpStatus = Loc.Tr("„" + e.Title + "“ angehängt.", "Added “" + e.Title + "”.");
            _xpStatusBad = false;
        }

        /// <summary>Appends a (sub)section of the vanilla island as a stage.</summary>
        void AddVanilla(VanillaCatalog.Piece vp, string variant)
        {
            if (_xp.Stages.Count >= 32) { _xpStatus = Loc.Tr("Höchstens 32 Biome.", "At most 32 biomes."); _xpStatusBad = true; return; }
            var title = Loc.Tr(vp.De, vp.En) + " · " + VanillaCatalog.Pretty(variant);
            _xp.Stages.Add(new ExpeditionPlanStage { Kind = "vanilla", Piece = vp.Key, Variant = variant, Title = title, Size = "L" });
            _xpStatus = Loc.Tr("Vanilla-Biom „" + title + "“ angehängt.", "Added vanilla biome “" + title + "”.");
            _xpStatusBad = false;
        }

        /// <summary>How one catalog entry joins an expedition: downloaded ones travel with their
        /// content hash – a re-upload elsewhere under the same title is then *not* confused with
        /// this one – everything else by its stable key.</summary>
        static ExpeditionPlanStage StageOf(WorkshopLibrary.Entry e)
        {
            // A downloaded entry prefers its online id and falls back to its local net id when
            // that is empty.
            if (e.Downloaded)
                return new ExpeditionPlanStage { Kind = "workshop", Id = e.NetOnlineId.Length > 0 ? e.NetOnlineId : e.NetId, Pkg = e.NetPkg, Title = e.Title, Size = e.BiomeSize };
            if (e.Id.StartsWith("online:", StringComparison.Ordinal) && e.Remote != null) // a remote-only biome (downloads lazily at flight time)
                return new ExpeditionPlanStage { Kind = "workshop", Id = e.Remote.Id, Pkg = e.Remote.Sha256, Title = e.Title, Size = e.Remote.BiomeSize };
            // Online and nobody has changed it since → travel by the pinned id + version under which it is
            // published: a re-upload elsewhere under the same title gets a new id and is not taken in by accident.
            // Changed (or not yet published) → its own map, replayed from its recipe: you get to play your edit.
            if (e.Online is { } rec && !e.OnlineChanged && !string.IsNullOrEmpty(rec.Pkg))
                return new ExpeditionPlanStage { Kind = "workshop", Id = !string.IsNullOrWhiteSpace(rec.OnlineId) ? rec.OnlineId.Trim() : rec.Id, Pkg = MapStore.NormPkg(rec.Pkg), Title = e.Title, Size = e.BiomeSize };
            // Everything else is referenced by its local key; such stages block lobby use because
            // other players can't fetch them.
            return new ExpeditionPlanStage { Kind = MapLocal, Id = e.Id, Title = e.Title, Size = e.BiomeSize };
        }

        /// <summary>Moves a stage one position up (d = -1) or down (d = 1).</summary>
        void MoveStage(int i, int d)
        {
            int j = i + d;
            // A move past either end is ignored, so the first stage can't go up and the last can't
            // go down.
            if (j < 0 || j >= _xp.Stages.Count) return;
            (_xp.Stages[i], _xp.Stages[j]) = (_xp.Stages[j], _xp.Stages[i]);
        }

        /// <summary>Manifest of a biome as the expedition will see it – folder or online catalog
        /// entry; null when it can't be found.</summary>
        XpInfo StageInfo(ExpeditionPlanStage st)
        {
            if (st.Kind == "vanilla")                    // a piece (or a fixed range) of the island
            {
                var seg = VanillaCatalog.Find(st.Piece ?? st.Id);
                if (seg != null)
                {
                    // A piece with a follow-up is shown as one unit spanning from the first part's
                    // start to the second part's end, with both parts' minutes added.
                    var second = seg.Then != null ? VanillaCatalog.Find(seg.Then) : null;   // Endgame: the two island parts, one unit
                    var end = second != null ? second.End : seg.End;
                    return new XpInfo
                    {
                        Title = Loc.Tr(seg.De, seg.En) + (second != null ? " + " + Loc.Tr(second.De, second.En) : "") + " · " + VanillaCatalog.Pretty(st.Variant),
                        Size = "L", Character = seg.Character, Length = end.z - seg.Start.z, Gain = end.y - seg.Start.y, Minutes = seg.Minutes + (second?.Minutes ?? 0), Local = true
                    };
                }
                // Fallback when the key is not a catalog segment: the composer's own vanilla
                // entry, or null when that is unknown too.
                var vi = ExpeditionComposer.Vanilla(st.Piece ?? st.Id);
                return vi == null ? null : new XpInfo
                {
                    Title = Loc.Tr(vi.De, vi.En) + " · Vanilla", Size = "L", Character = vi.Character,
                    Length = vi.End.z - vi.Start.z, Gain = vi.End.y - vi.Start.y, Minutes = vi.Minutes, Local = true
                };
            }
            var dir = ExpeditionComposer.ResolveDir(st, out var _);
            if (dir != null)
            {
                var mapPath = Path.Combine(dir, "map.json");
                var stamp = File.GetLastWriteTimeUtc(mapPath);
                // Manifests are cached per folder and reused only while map.json keeps the same
                // write time, so an edit made in the editor is picked up on the next draw.
                if (_xpInfos.TryGetValue(dir, out var cached) && cached.Item1 == stamp) return cached.Item2;
                XpInfo info = null;
                try
                {
                    var map = JsonConvert.DeserializeObject<PeakMap>(File.ReadAllText(mapPath));
                    if (map?.Biome != null)
                    {
                        // A size the rules don't know still gets a fallback box, so start and end
                        // defaults can always be derived.
                        var box = BiomeRules.Box(map.Biome.Size) ?? new Vector3(350f, 450f, 600f);
                        var s = BiomeRules.Vec(map.Biome.Start?.Pos, BiomeRules.DefaultStart(box));
                        var e = BiomeRules.Vec(map.Biome.End?.Pos, BiomeRules.DefaultEnd(box));
                        info = new XpInfo { Title = map.Title, Size = map.Biome.Size, Character = map.Biome.Character ?? "", Start = s, End = e, Geometry = true, Length = e.z - s.z, Gain = e.y - s.y, Profile = LocalBiomeProfile(dir), Local = true, Minutes = MinutesOf(map.Biome.Size, map.Biome.EstMinutes, dir) };
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("[Forge/Expedition] Planer: " + dir + ": " + ex.Message); }
                // Failures are cached as null too, so a broken map.json is not re-read and logged
                // every frame until the file changes.
                _xpInfos[dir] = (stamp, info);
                return info;
            }
            // Not on disk: fall back to the online catalog's published numbers, which carry no
            // geometry, so the chain profile uses the straight-line estimate for this stage.
            if (st.Kind == "workshop")
            {
                var r = OnlineCatalog.Find("biome", st.Id);
                if (r != null) return new XpInfo { Title = r.Title, Size = r.BiomeSize, Character = r.BiomeCharacter, Length = r.BiomeLength, Gain = r.BiomeGain, Profile = r.BiomeProfile, Minutes = MinutesOf(r.BiomeSize, null, null) };
            }
            return null;
        }

        /// <summary>Estimated round length of one biome (author's own estimate, ticked in the editor; wins) or overall travel time of the
        /// chosen size at run speed – never 0, because the caller divides by the total per second.</summary>
        static float MinutesOf(string size, int? est, string dir) => ExpeditionComposer.EstimateMinutes(size, est, dir);
        /// <summary>
        /// At 60 minutes or more the output is whole hours plus zero-padded minutes (e.g. 135.4 →
        /// "2 h 15"); below that it is rounded minutes (e.g. 42.6 → "43 min").
        /// </summary>
        static string FormatMinutes(float min) => min >= 60f ? $"{(int)(min / 60f)} h {(int)(min % 60f):00}" : $"{min:0} min";

        /// <summary>The height profile of the whole chain over its actual length, every 5 m – sampled
        /// profiles where available, the straight Start→End line otherwise.</summary>
        static List<float?> ChainProfile(List<XpInfo> infos)
        {
            var prof = new List<float?>();
            float dy = 0f;
            foreach (var i in infos)
            {
                // A stage that can't be resolved adds nothing to the profile and does not shift
                // the height of the following stages.
                if (i == null) continue;
                if (i.Geometry && i.Profile != null && i.Profile.Count > 1)
                {
                    // The sampled profile is stored every 5 m from z = 0, so the biome's own
                    // Start..End span is cut out of it; e.g. Start.z 12, End.z 598 gives samples
                    // 2..120, clamped to the profile's bounds and never running backwards.
                    int i0 = Mathf.Clamp(Mathf.FloorToInt(i.Start.z / 5f), 0, i.Profile.Count - 1), i1 = Mathf.Clamp(Mathf.CeilToInt(i.End.z / 5f), i0, i.Profile.Count - 1);
                    // Each sample is shifted so the biome starts at the height the chain has
                    // reached so far; missing samples stay null rather than being invented.
                    for (int t = i0; t <= i1; t++) prof.Add(i.Profile[t].HasValue ? i.Profile[t] - i.Start.y + dy : (float?)null);
                }
                else
                {
                    // At least two steps, so even a very short biome yields a line of three
                    // points; e.g. a length of 600 m gives 120 steps and 121 points.
                    var n = Mathf.Max(2, Mathf.RoundToInt(i.Length / 5f));
                    for (int t = 0; t <= n; t++) prof.Add(dy + i.Gain * t / n);  // travel-time fallback: straight line
                }
                // The next biome starts where this one ended, so the accumulated gain carries the
                // chain's height forward even for fallback stages.
                dy += i.Gain;
            }
            return prof;
        }
        /// <summary>Warnings for the summary box of the planner – the rules the generator enforces on
        /// the final geometry, mirrored here so the author sees them while planning. Each entry:
        /// text + whether it blocks starting.</summary>
        IEnumerable<(string text, bool blocking)> ExpeditionRules(List<XpInfo> infos, float len, float gain, float min)
        {
            // A missing stage blocks starting, since the flight could not be composed from it.
            if (infos.Any(i => i == null))
                yield return (Loc.Tr("Ein Platz ist nicht auffindbar (gelöscht oder noch nicht heruntergeladen).", "A place can't be found (deleted or not downloaded yet)."), true);
            if (len > 30000f) yield return (Loc.Tr($"Zu lang: {len:0} m (höchstens 30000 m).", $"Too long: {len:0} m (at most 30000 m)."), true);
            if (gain > 15000f) yield return (Loc.Tr($"Zu hoch: {gain:0} m (höchstens 15000 m).", $"Too high: {gain:0} m (at most 15000 m)."), true);
            if (min > 180f) yield return (Loc.Tr("Länger als 3 Stunden – plant Pausen ein.", "Longer than 3 hours – plan breaks."), false);
            // Duplicates are keyed by piece and variant for vanilla stages and by kind and id
            // otherwise, so the same vanilla piece in two variants is not a duplicate.
            if (_xp.Stages.GroupBy(s => s.Kind == "vanilla" ? "vanilla:" + s.Piece + "/" + s.Variant : s.Kind + ":" + s.Id).Any(g => g.Count() > 1))
                yield return (Loc.Tr("Ein Biom kommt mehrfach vor.", "A biome appears more than once."), false);
            // Cost heads-up – many large biomes make the first loading screen long, so say so while
            // the plan is still being drawn, not only when you hit PLAY.
            var big = infos.Where(i => i != null).Sum(i => BiomeBudget.LimitsFor(i.Size)?.GameObjects ?? 45_000);
            if (big > 300_000) yield return (Loc.Tr("Viele große Biome – der erste Ladebildschirm dauert länger.", "Many large biomes – the first loading screen takes longer."), false);
        }
        void SaveExpedition()
        {
            _xp.Author = WorkshopLibrary.Name;
            if (string.IsNullOrWhiteSpace(_xp.Id)) _xp.Id = ExpeditionComposer.SafeId(_xp.Title) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            ExpeditionComposer.SavePlan(_xp);
            _xpStatus = Loc.Tr("Gespeichert: maps/_expeditions/" + _xp.Id + ".json", "Saved: maps/_expeditions/" + _xp.Id + ".json"); _xpStatusBad = false;
        }
        /// <summary>Composes the expedition (all locally available) and starts a round at the bottom.</summary>
        void FlyExpedition(int resume)
        {
            // Anything the plan needs but only the workshop has → fetch first, then continue.
            var missing = new List<OnlineCatalog.Remote>();
            foreach (var st in _xp.Stages)
            {
                if (st.Kind == "vanilla") continue;
                if (ExpeditionComposer.ResolveDir(st, out _) != null) continue;
                var rem = st.Kind == "workshop" ? OnlineCatalog.Find("biome", st.Id) : null;
                // One stage that is neither local nor in the catalog aborts the whole start before
                // any download begins.
                if (rem == null)
                    { _xpStatus = Loc.Tr("„" + (st.Title ?? st.Id) + "“ ist nicht verfügbar.", "“" + (st.Title ?? st.Id) + "” isn't available."); _xpStatusBad = true; return; }
                missing.Add(rem);
            }
            if (missing.Count > 0)
            {
                _xpFlying = true;
                // The counter is shared by all download callbacks; only the last one to finish
                // resumes the flight, which then re-checks every stage from the top.
                int left = missing.Count;
                _xpStatus = Loc.Tr($"Lade {left} Biom(e) aus dem Workshop …", $"Downloading {left} biome(s) from the workshop …");
                _xpStatusBad = false;
                foreach (var rem in missing)
                    MapDownloader.Ensure(rem.ToRef(), j => { if (--left > 0) return; _xpFlying = false; FlyExpedition(resume); });
                return;
            }
            // An unsaved plan gets its id from the title plus a local timestamp, so repeated saves
            // of the same title don't overwrite each other.
            if (string.IsNullOrWhiteSpace(_xp.Id)) _xp.Id = ExpeditionComposer.SafeId(_xp.Title) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            _xp.Author = WorkshopLibrary.Name;
            var tip = new List<string>();
            ExpeditionComposer.Result res;
            try { res = ExpeditionComposer.Compose(_xp, tip, resume, true); }
            catch (Exception ex) { tip.Add(ex.Message); Plugin.Log.LogError("[Forge/Expedition] Zusammensetzen: " + ex); res = null; }
            // Composer failures are collected in the tip list and shown joined, whether it
            // returned null or threw.
            if (res == null) { _xpStatus = string.Join(" · ", tip); _xpStatusBad = true; return; }
            // The plan is saved only after a successful compose, so a failing plan leaves the
            // stored copy as it was.
            ExpeditionComposer.SavePlan(_xp);
            // Multiplayer → make it the chosen lobby map instead of playing alone.
            if (LobbyStart.Multiplayer || _xpForLobby) // multiplayer, or a playlist waiting for its next map
            {
                // Checked before choosing the lobby map, so the lobby is never switched to a plan
                // other players can't load.
                if (_xp.Stages.Any(s => s.Kind == MapLocal)) { _xpStatus = Loc.Tr("Mitspieler können nur veröffentlichte Biome laden – eigene Biome erst veröffentlichen.", "Other players can only load published biomes – publish your own biomes first."); _xpStatusBad = true; return; }
                if (!LobbyHost.ChooseMap(res.Dir, out var lobbyMsg, out var lobbyEn)) { _xpStatus = Loc.Tr(lobbyMsg, lobbyEn); _xpStatusBad = true; return; }
                Plugin.Log.LogInfo("[Forge/Lobby] Planer: Expedition „" + _xp.Title + "“ für die Lobby gewählt.");
                if (LobbyPlaylist.Running) { LobbyPlaylist.Stop(); Plugin.Log.LogInfo("[Forge/Lobby] Show beendet – die Lobby spielt jetzt eine Expedition."); }
                if (_xpForLobby)
                {
                    // the lobby panel takes over and refreshes its tabs right away
                    _xpForLobby = false;
                    // Zeroing these timers makes the lobby panel refresh on its next frame instead
                    // of waiting for its usual interval.
                    _lbKindXp = true; _lbMapNext = 0f; _lobbyActiveNext = 0f; _lobbyNext = 0f;
                    Say(Loc.Tr("Expedition „" + _xp.Title + "“ für die Lobby gewählt.", "Expedition “" + _xp.Title + "” chosen for the lobby."), false);
                    Back();                    // straight back to the lobby
                    return;
                }
                Say(Loc.Tr("Lobbykarte: Expedition „" + _xp.Title + "“ – Mitspieler setzen sie selbst zusammen. Starten unter Meine Lobby › RUNDE STARTEN.", "Lobby map: expedition “" + _xp.Title + "” – other players assemble it themselves. Start under My lobby › START ROUND."), false);
                GoLobbyMine();
                return;
            }
            if (StartFlight(res.MapId, "play", out var err)) return;
            _xpStatus = err; _xpStatusBad = true;
        }

        /// <summary>The featured list of one kind: the catalog's own picks where it names any (alone, or
        /// topped up with the automatic choice), otherwise the automatic choice.</summary>
        static List<T> Featured<T>(string kind, IEnumerable<T> all, List<T> auto, Func<T, OnlineCatalog.Remote> remoteOf, int take) where T : class
        {
            var set = OnlineCatalog.FeaturedOf(kind);
            // Catalog picks are used only when the catalog is known, not in auto mode and actually
            // names ids.
            if (!set.Known || set.Mode == "auto" || set.Ids.Count == 0) return auto;
            var byId = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in all)
            {
                var r = remoteOf(item);
                // The first item per id wins and ids compare case-insensitively, so duplicates in
                // the input don't produce doubled picks.
                if (r != null && !string.IsNullOrEmpty(r.Id) && !byId.ContainsKey(r.Id)) byId[r.Id] = item;
            }
            var picked = new List<T>();
            foreach (var id in set.Ids)
                if (byId.TryGetValue(id, out var hit)) picked.Add(hit);
            // If none of the named picks exists locally, the automatic list is used after all.
            if (picked.Count == 0) return auto;
            if (set.Mode == "manual") return picked;
            var mixed = new List<T>(picked);
            foreach (var item in auto)
                if (!mixed.Contains(item)) mixed.Add(item);
            // In mixed mode the picks come first, then automatic items not yet present; the list
            // is cut at the larger of take and the number of picks, so picks are never trimmed
            // away.
            return mixed.Take(Math.Max(take, picked.Count)).ToList();
        }
    }
}
