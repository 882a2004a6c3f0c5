/*
 * Runs a multi-stage expedition in which one fog sphere moves from goal to goal. Ensure creates
 * one instance per session from the active map's stage specs. Init finds each stage's campfire and
 * respawn statue near the stage's end point, builds one FogSphereOrigin per stage and applies the
 * starting stage. Lighting the current stage's fire starts the Advance coroutine: it waits for the
 * fog to catch up, then switches native segments, streaming, day profile and fog to the next
 * stage, and the master client publishes the new stage as a room property. Update polls once a
 * second, reinstalls the fog origins and follows the room when it reports a later stage, while
 * _busy keeps transitions from overlapping.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using LorviNex.Bridge;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Net;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace LorviNex.Expedition
{
    /// Die Etappenreise: die Nebelkugel springt von Ziel zu Ziel, das Feuer am Ziel schaltet zur
    /// nächsten Etappe. Der Meister veröffentlicht den Stand im Raum, alle gehen mit.
    internal sealed class ExpeditionRun : MonoBehaviour
    {
        /// <summary>
        /// The single live instance. The static accessors below read through it and return defaults
        /// (0, false, an empty list, int.MinValue) while it is null.
        /// </summary>
        private static ExpeditionRun _i;
        /// <summary>
        /// Running also needs at least one stage and editor mode switched off, so it is false while
        /// the map is being edited.
        /// </summary>
        internal static bool Running => _i != null && _i._stages.Count > 0 && !EditorMode.Active;
        internal static int Current => _i != null ? _i._current : 0;
        internal static int Count => _i != null ? _i._stages.Count : 0;
        internal static bool Busy => _i != null && _i._busy;
        internal static bool FogOff => _i != null && _i._fogOff;
        /// <summary>
        /// Works without an instance. It reads the map's first stage directly, adds that stage's
        /// offset to its end point and takes the nearest statue within 40 m under the map root. It
        /// returns null outside an expedition forge session, in editor mode or when there is no
        /// root.
        /// </summary>
        internal static RespawnChest EarlyStatue()
        {
            var map = RuntimeGenerator.ActiveMap;
            if (!IsExpedition(map) || !ForgeSession.Active || EditorMode.Active) return null;
            var mh = Singleton<MapHandler>.Instance;
            var root = mh != null ? MapBuilder.FindRoot(mh) : null;
            if (root == null) return null;
            var first = V(map.Expedition.Stages[0].End) + StageOffsets.Of(0);
            return Nearest(root.GetComponentsInChildren<RespawnChest>(true).ToList(), first, 40f);
        }

        /// <summary>
        /// int.MinValue means no statue revive has happened yet. The ReviveUsed handlers attached
        /// to statues overwrite it with their stage index.
        /// </summary>
        private int _revivedStage = int.MinValue;
        internal static int RevivedStage => _i != null ? _i._revivedStage : int.MinValue;
        /// <summary>
        /// One bit for the current stage. The clamp to 0..30 keeps the shift inside a positive int,
        /// so current stage 2 gives 4.
        /// </summary>
        internal static int StageMask => 1 << Mathf.Clamp(Current, 0, 30);
        internal static IReadOnlyList<Stage> Stages => _i != null ? _i._stages : new List<Stage>();
        /// <summary>
        /// The highest y over every start and end point. MinZ below takes the lowest z in the same
        /// way, and both are 0 when there are no stages.
        /// </summary>
        internal static float SummitY => _i != null && _i._stages.Count > 0 ? _i._stages.Max(s => Mathf.Max(s.Start.y, s.End.y)) : 0f;
        internal static float MinZ => _i != null && _i._stages.Count > 0 ? _i._stages.Min(s => Mathf.Min(s.Start.z, s.End.z)) : 0f;
        internal const float FogTimeFactor = 2.5f;
        /// <summary>
        /// A positive explicit FogSpeed wins. Otherwise, with positive Minutes, the speed is set so
        /// the fog covers size minus 30 over FogTimeFactor times that time, clamped to 0.12..2.
        /// Example: size 650 and 4 minutes give 620 / (2.5 × 240) ≈ 1.03. With no Minutes the speed
        /// is 0.3.
        /// </summary>
        internal static float FogSpeedOf(ExpeditionStageSpec spec, float size)
        {
            if (spec.FogSpeed.HasValue && spec.FogSpeed.Value > 0f) return spec.FogSpeed.Value;
            return spec.Minutes.HasValue && spec.Minutes.Value > 0f
                ? Mathf.Clamp((size - 30f) / (FogTimeFactor * spec.Minutes.Value * 60f), 0.12f, 2f)
                : 0.3f;
        }
        /// <summary>
        /// The midpoint between the stage's start and end points. It is Vector3.zero for an index
        /// out of range or when there is no instance.
        /// </summary>
        internal static Vector3 CenterOf(int stage) =>
            _i != null && stage >= 0 && stage < _i._stages.Count ? (_i._stages[stage].Start + _i._stages[stage].End) * 0.5f : Vector3.zero;

        /// Der Titel der Etappe — ihr Name oder "Etappe n".
        internal static string TitleOf(int stage)
        {
            // Returns null for an index out of range; a named stage is localized through
            // VanillaCatalog.
            if (_i == null || stage < 0 || stage >= _i._stages.Count) return null;
            var name = _i._stages[stage].Spec.Name;
            return !string.IsNullOrWhiteSpace(name)
                ? VanillaCatalog.Localize(name)
                : Loc.Tr($"Etappe {stage + 1}", $"Stage {stage + 1}");
        }
        /// Die Statue einer Etappe.
        internal static RespawnChest StatueOf(int stage) => _i != null && stage >= 0 && stage < _i._stages.Count ? _i._stages[stage].Statue : null;
        /// Das Lagerfeuer einer Etappe.
        internal static Campfire FireOf(int stage) => _i != null && stage >= 0 && stage < _i._stages.Count ? _i._stages[stage].Fire : null;

        /// <summary>
        /// A map counts as an expedition only with a non-null, non-empty stage list; Ensure and
        /// EarlyStatue both depend on this.
        /// </summary>
        internal static bool IsExpedition(PeakMap map) => map?.Expedition?.Stages != null && map.Expedition.Stages.Count > 0;

        /// <summary>
        /// Run-time data for one stage. Native is the game's island segment index, or -1 for a
        /// stage built from the map. NativeFilled records that the native segment's spawners have
        /// already been filled once.
        /// </summary>
        internal sealed class Stage
        {
            internal int Index;
            internal ExpeditionStageSpec Spec;
            internal int Native = -1;
            internal Vector3 Start, End;
            internal Campfire Fire;
            internal RespawnChest Statue;
            internal FogSphereOrigin Fog;
            internal bool NativeFilled;
        }

        private readonly List<Stage> _stages = new List<Stage>();
        /// <summary>
        /// The array handed to OrbFogHandler. Update and State compare it by reference to tell
        /// whether the game has replaced it.
        /// </summary>
        private FogSphereOrigin[] _origins;
        private int _current;
        private bool _busy;
        /// <summary>
        /// Holds the stage as "run:stage", written by Publish and parsed by RoomStage.
        /// </summary>
        internal const string RoomKey = "pmf.xst";
        private bool _fogOff;
        /// <summary>
        /// The unscaled time of the next once-a-second poll in Update.
        /// </summary>
        private float _nextPoll;
        /// <summary>
        /// Passed to ExpeditionComposer.WriteProgress when a stage change completes.
        /// </summary>
        private string _planId;

        /// Die Etappen als Segment-Bits (0-basiert, bis 30).
        internal static int Bits(int segment, List<int> also)
        {
            // A segment outside 0..30 returns 0 even when also holds valid entries. Extra entries
            // outside the range are skipped. Example: segment 1 with also {3, 40} gives 2 | 8 =
            // 10.
            if (segment < 0 || segment > 30) return 0;
            int b = 1 << segment;
            if (also != null) foreach (var i in also) if (i >= 0 && i <= 30) b |= 1 << i;
            return b;
        }

        /// Startet, wenn diese Sitzung eine Expedition ist; sonst räumt sie auf.
        internal static void Ensure()
        {
            // Always destroys the previous instance first, so each call rebuilds from the current
            // map. A session that is not an expedition is left with no instance.
            if (_i != null) { UnityEngine.Object.Destroy(_i.gameObject); _i = null; }
            var map = RuntimeGenerator.ActiveMap;
            if (!IsExpedition(map) || !ForgeSession.Active) return;
            _i = new GameObject("LorviNex_Expedition").AddComponent<ExpeditionRun>();
            _i.Init(map);
        }

        /// <summary>
        /// Clears the static only if it still points here, so a replacement created by Ensure is
        /// not wiped.
        /// </summary>
        private void OnDestroy() { if (_i == this) _i = null; }

        private void Init(PeakMap map)
        {
            var mh = Singleton<MapHandler>.Instance;
            var root = mh != null ? MapBuilder.FindRoot(mh) : null;
            // Passing true includes inactive objects, so fires and statues in disabled parts of
            // the map are found as well.
            var fires = root != null ? root.GetComponentsInChildren<Campfire>(true).ToList() : new List<Campfire>();
            var statues = root != null ? root.GetComponentsInChildren<RespawnChest>(true).ToList() : new List<RespawnChest>();
            _fogOff = !map.Expedition.Fog;
            int walls = 0;
            // Hides every game fog wall that MarkerOverrides reports and counts them for the log,
            // since the expedition fog replaces them.
            foreach (var t in MarkerOverrides.FogWalls()) { MarkerOverrides.SetHidden(t, true); walls++; }
            if (walls > 0) Plugin.Log.LogInfo($"[Forge/Expedition] {walls} Nebelwände des Spiels ausgeschaltet.");
            // The fog origins live under this object, so destroying the run also removes them.
            var holder = new GameObject("LorviNex_ExpeditionFog").transform;
            holder.SetParent(transform, false);
            for (int i = 0; i < map.Expedition.Stages.Count; i++)
            {
                var spec = map.Expedition.Stages[i];
                var off = StageOffsets.Of(i);
                // StageOffsets moves both end points of a stage by the same amount.
                var stage = new Stage { Index = i, Spec = spec, Start = V(spec.Start) + off, End = V(spec.End) + off };
                bool last = i == map.Expedition.Stages.Count - 1;
                stage.Native = spec.Native ?? -1;
                // Native stages take their fire and statue from the game segment. A map-built
                // stage that is not the last searches for a campfire within 20 m of its end. The
                // last stage gets no fire here, so nothing advances past it.
                if (stage.Native >= 0) InitNative(stage, mh, last);
                else if (!last)
                {
                    stage.Fire = Nearest(fires, stage.End, 20f);
                    // The missing-fire warning is skipped when the next stage has SameAs equal to
                    // this index, or when StageStreamer has not built this stage yet; Refresh can
                    // find the fire later.
                    bool later = i + 1 < map.Expedition.Stages.Count && map.Expedition.Stages[i + 1].SameAs == i;
                    if (stage.Fire == null && !later && StageStreamer.IsBuilt(i))
                        Plugin.Log.LogWarning($"[Forge/Expedition] Etappe {i + 1}: kein Lagerfeuer (Campfire) im Umkreis von 20 m um das Ziel {TerrainBuilder.Fmt(stage.End)}.");
                }
                // The 40 m statue search runs only for map-built stages, because InitNative has
                // already handled native ones.
                if (stage.Native < 0) stage.Statue = Nearest(statues, stage.End, 40f);
                if (stage.Statue != null)
                {
                    // idx is a per-iteration copy, so each statue's handler records its own stage.
                    int idx = i;
                    // The slot is clamped to 0..4 before the byte cast to Segment.
                    stage.Statue.SegmentNumber = (Segment)(byte)Mathf.Clamp(spec.Slot, 0, 4);
                    stage.Statue.ReviveUsed += _ => _revivedStage = idx;
                }

                var go = new GameObject($"Etappe {i + 1} Nebel");
                go.transform.SetParent(holder, false);
                go.transform.position = stage.End;
                var fog = go.AddComponent<FogSphereOrigin>();
                float dist = Vector3.Distance(stage.Start, stage.End);
                // FogSize overrides the default. Otherwise the size is the larger of 650 and 1.2 ×
                // distance + 80, so a 600 m stage gets 800.
                fog.size = spec.FogSize ?? Mathf.Max(650f, 1.2f * dist + 80f);
                // Der Nebel zieht erst los, wenn der Spieler ein Stück auf dem Berg ist (0,18 des Weges).
                fog.moveOnHeight = stage.Start.y + 0.18f * (stage.End.y - stage.Start.y);
                // Uses the same 0.18 fraction along z, measured from the start.
                fog.moveOnForward = stage.Start.z + 0.18f * (stage.End.z - stage.Start.z);
                // With fog disabled for the expedition, each origin is created already switched
                // off.
                fog.disableFog = _fogOff;
                stage.Fog = fog;
                _stages.Add(stage);
            }

            // Fixes the order of the origins to the stage order, so a stage index doubles as the
            // fog origin index.
            _origins = _stages.Select(s => s.Fog).ToArray();
            int saved = RoomStage();
            // Takes the larger of the room's saved stage (-1 if none) and StartStage, then clamps
            // it to a valid index. Example: saved -1, StartStage 2 and 5 stages give 2.
            _current = Mathf.Clamp(Mathf.Max(saved, map.Expedition.StartStage), 0, _stages.Count - 1);
            _planId = map.Expedition.PlanId;
            // Natives come first, then the slot without a blend, then VanillaStages is bound
            // before its OnStage is called, and the fog is set up last.
            ApplyNatives(_current);
            ApplySlot(_current, blend: false);
            VanillaStages.Bind(map);
            StageStreamer.OnStage(_current);
            VanillaStages.OnStage(_current);
            ApplyFog(_current);
            Plugin.Log.LogInfo($"[Forge/Expedition] {_stages.Count} Etappen bereit, Start in Etappe {_current + 1}" + (saved >= 0 ? " (aus dem Raum)" : "") + ". Feuer: " + string.Join(", ", _stages.Select(s => s.Fire != null ? "ja" : "–")) + ", Statuen: " + string.Join(", ", _stages.Select(s => s.Statue != null ? "ja" : "–")) + ".");
        }

        /// <summary>
        /// A null array or one with fewer than three values gives Vector3.zero.
        /// </summary>
        private static Vector3 V(float[] a) => a != null && a.Length >= 3 ? new Vector3(a[0], a[1], a[2]) : Vector3.zero;

        /// <summary>
        /// Compares squared distances and starts from radius squared, so only components inside the
        /// radius can win. Because the test is &lt;=, a later component at an equal distance
        /// replaces an earlier one. Null or destroyed entries are skipped.
        /// </summary>
        private static T Nearest<T>(List<T> list, Vector3 at, float radius) where T : Component
        {
            T best = null;
            float bestD = radius * radius;
            foreach (var c in list)
            {
                if (c == null) continue;
                float d = (c.transform.position - at).sqrMagnitude;
                if (d <= bestD) { bestD = d; best = c; }
            }
            return best;
        }

        /// Vanilla-Stück: Feuer und Statue kommen aus dem Insel-Segment des Spiels.
        private static void InitNative(Stage st, MapHandler h, bool last)
        {
            // When segments are missing or the index is too high, it logs and leaves Fire and
            // Statue null.
            if (h?.segments == null || st.Native >= h.segments.Length) { Plugin.Log.LogWarning($"[Forge/Expedition] Etappe {st.Index + 1}: Insel-Segment {st.Native} fehlt."); return; }
            var camp = h.segments[st.Native].segmentCampfire;
            if (camp != null)
            {
                // The last stage gets no fire here either. The statue is searched within 60 m,
                // first among the campfire's children and then among every RespawnChest in the
                // scene, inactive ones included.
                if (!last) st.Fire = camp.GetComponentInChildren<Campfire>(true);
                st.Statue = Nearest(camp.GetComponentsInChildren<RespawnChest>(true).ToList(), st.End, 60f)
                    ?? Nearest(UnityEngine.Object.FindObjectsByType<RespawnChest>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID).ToList(), st.End, 60f);
            }
            // Only warns when the game's fire stands more than 6 m from the expected end point;
            // the fire is still used.
            if (st.Fire != null && Vector3.Distance(st.Fire.transform.position, st.End) > 6f)
                Plugin.Log.LogWarning($"[Forge/Expedition] Etappe {st.Index + 1}: Lagerfeuer des Spiels steht bei {TerrainBuilder.Fmt(st.Fire.transform.position)}, erwartet {TerrainBuilder.Fmt(st.End)} – Plattform und Feuer passen nicht genau.");
            Plugin.Log.LogInfo($"[Forge/Expedition] Etappe {st.Index + 1}: Vanilla-Stück aus Insel-Segment {st.Native} – Feuer {(st.Fire != null ? TerrainBuilder.Fmt(st.Fire.transform.position) : "–")}, Statue {(st.Statue != null ? TerrainBuilder.Fmt(st.Statue.transform.position) : "–")}.");
        }

        /// Das Vanilla-Stück ist nur an, wenn seine Etappe dran ist; sein Feuer bleibt auch
        /// während der folgenden Etappe an.
        private void ApplyNatives(int current)
        {
            var h = Singleton<MapHandler>.Instance;
            if (h?.segments == null) return;
            foreach (var st in _stages)
            {
                if (st.Native < 0 || st.Native >= h.segments.Length) continue;
                var seg = h.segments[st.Native];
                // Only the current stage's segment parent stays active. Its campfire stays active
                // for the current stage and for the one before it, so the fire players arrived at
                // stays lit after the switch.
                bool keep = st.Index == current;
                // An exception is logged per segment and the loop moves on to the next stage.
                try
                {
                    // SetActive is called only when the state actually differs.
                    if (seg.segmentParent != null && seg.segmentParent.activeSelf != keep) seg.segmentParent.SetActive(keep);
                    bool fire = st.Index == current || st.Index == current - 1;
                    if (seg.segmentCampfire != null && seg.segmentCampfire.activeSelf != fire) seg.segmentCampfire.SetActive(fire);

                    // The fill runs once per stage, only on the master client and only after
                    // ForgeSpawnerFill's initial fill. The flag is set before filling, so a fill
                    // that throws is not tried again.
                    if (keep && !st.NativeFilled && seg.segmentParent != null && PhotonNetwork.IsMasterClient && ForgeSpawnerFill.InitialDone(h))
                    {
                        st.NativeFilled = true;
                        ForgeSpawnerFill.FillNew(seg.segmentParent.transform);
                        if (seg.segmentCampfire != null) SpawnCampfireItems(seg.segmentCampfire);
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Expedition] Insel-Segment {st.Native} schalten: {e.Message}"); }
            }
        }
        /// Lässt das Spiel die Gegenstände am Lagerfeuer legen.
        private static void SpawnCampfireItems(GameObject camp)
        {
            // Calls MapHandler's SpawnCampfireItems through reflection with arguments (camp,
            // false). If the method is not found, the null-conditional skips the call; exceptions
            // are logged.
            try { AccessTools.Method(typeof(MapHandler), "SpawnCampfireItems")?.Invoke(null, new object[] { camp, false }); }
            catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Expedition] Lagerfeuer-Gegenstände: {e.Message}"); }
        }

        private void ApplySlot(int stage, bool blend)
        {
            var h = Singleton<MapHandler>.Instance;
            if (h == null || stage < 0 || stage >= _stages.Count) return;
            // Clamps the stage's slot to 0..min(4, segment count − 1). Example: with 3 segments,
            // slot 7 becomes 2.
            int slot = Mathf.Clamp(_stages[stage].Spec.Slot, 0, Mathf.Min(4, (h.segments?.Length ?? 1) - 1));
            h.currentSegment = slot;
            // Without a blend only currentSegment is set; with a blend the day profile is also
            // faded.
            if (!blend) return;
            try
            {
                // Das Tagesprofil aus VanillaStages geht vor, sonst das des Segments.
                var profile = VanillaStages.ProfileOf(stage) ?? h.segments[slot].dayNightProfile;
                if (profile != null && DayNightManager.instance != null)
                    DayNightManager.instance.BlendProfiles(profile);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Expedition] Tagesprofil: {e.Message}"); }
        }

        /// Richtet den Nebel auf die Etappe ein und setzt sein Tempo.
        private bool ApplyFog(int stage)
        {
            // Returns false when there is no fog handler, sphere or origin array; the callers
            // ignore the result.
            var fog = Singleton<OrbFogHandler>.Instance;
            if (fog == null || fog.sphere == null || _origins == null) return false;
            // Installs our array every time before selecting the stage's origin, because the game
            // may have put its own array in place.
            fog.origins = _origins;
            fog.SetFogOrigin(stage);
            if (stage >= 0 && stage < _stages.Count)
                fog.speed = FogSpeedOf(_stages[stage].Spec, _stages[stage].Fog != null ? _stages[stage].Fog.size : 650f);
            // With fog off, the handler is marked as arrived and not moving, so it stays still.
            if (_fogOff) { fog.hasArrived = true; fog.isMoving = false; }
            return true;
        }

        // ───────────────────────────── Wachen ─────────────────────────────

        private void Update()
        {
            // Does nothing without stages or while the editor is open.
            if (_stages.Count == 0 || EditorMode.Active) return;
            var fog = Singleton<OrbFogHandler>.Instance;
            if (fog != null && fog.origins != _origins && !_busy) ApplyFog(_current); // das Spiel legt seine Nebel ab, wir bauen den unsrigen wieder auf
            // Uses unscaled time, so the one-second poll keeps its pace regardless of the time
            // scale.
            if (Time.unscaledTime < _nextPoll) return;
            _nextPoll = Time.unscaledTime + 1f;
            if (!_busy) ApplyNatives(_current);    // das Vanilla-Stück mitnehmen
            int rs = RoomStage();
            // Only moves forward: a room stage above the current one triggers Jump, while a lower
            // value is ignored.
            if (!_busy && rs > _current) Jump(rs, "Raum ist weiter");
        }

        // ───────────────────────────── Wechsel ─────────────────────────────

        /// Lagerfeuer gezündet: am Ziel der aktuellen Etappe beginnt der Wechsel.
        internal static void OnFireLit(Campfire fire)
        {
            if (_i == null || fire == null) return;
            // The fire is matched by reference against each stage's Fire.
            int stage = _i._stages.FindIndex(s => s.Fire == fire);
            if (stage < 0) { Plugin.Log.LogInfo($"[Forge/Expedition] Lagerfeuer {fire.name} gehört zu keiner Etappe – kein Wechsel."); return; }
            // Fires of other stages, and any fire lit during a running transition, are ignored.
            if (_i._busy || stage != _i._current) { Plugin.Log.LogInfo($"[Forge/Expedition] Feuer von Etappe {stage + 1} – schon weiter (Etappe {_i._current + 1}{(_i._busy ? ", Wechsel läuft" : "")}), nichts zu tun."); return; }
            // No advance from the last stage, even if AdoptVanilla has given it a fire.
            if (stage >= _i._stages.Count - 1) return;
            _i.StartCoroutine(_i.Advance(stage));
        }

        /// Der Wechsel: der Nebel holt auf, erst dann baut sich die nächste Etappe auf;
        /// danach zieht der Nebel weiter.
        private IEnumerator Advance(int from)
        {
            // _busy stays set for the whole coroutine. Meanwhile Update skips fog reinstalls,
            // native switching and room jumps, and OnFireLit ignores fires.
            _busy = true;
            int to = from + 1;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            Plugin.Log.LogInfo($"[Forge/Expedition] Etappe {from + 1} → {to + 1}: Nebel holt auf.");
            // When VanillaStages reports that stage to needs cover, its loading cover is shown
            // first.
            if (VanillaStages.NeedsCover(to)) yield return VanillaStages.CoverLoad(to);
            // Clears the local character's checkpoint flags; an error is logged instead of
            // stopping the coroutine.
            try { Character.localCharacter?.data.DestroyCheckpointFlags(); } catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Expedition] {e.Message}"); }
            var fog = Singleton<OrbFogHandler>.Instance;
            // Waits until the fog has caught up before the next stage is built.
            if (fog != null) yield return fog.WaitForFogCatchUp();
            VanillaStages.Prepare(to);
            yield return new WaitForSecondsRealtime(1f);
            // _current changes before the steps below, so anything reading Current during the
            // switch already sees the new stage.
            _current = to;
            DebugFrames.Tag("xp.wechsel"); long frames = DebugFrames.Begin();   // der Bildzähler zählt den Wechsel nach
            ApplyNatives(to);
            StageStreamer.OnStage(to);
            VanillaStages.OnStage(to);
            ApplySlot(to, blend: true);
            // Only the master writes the room property; other clients pick up the change through
            // Update's polling.
            if (PhotonNetwork.IsMasterClient) Publish(to);
            ExpeditionComposer.WriteProgress(_planId, to, _stages.Count);
            DebugFrames.End("xp.wechsel", frames);
            Plugin.Log.LogInfo($"[Forge/Expedition] Etappe {to + 1} an, Spiel-Segment {_stages[to].Spec.Slot} geliehen ({watch.ElapsedMilliseconds} ms).");
            // Waits half a second of scaled time before showing the title.
            yield return new WaitForSeconds(0.5f);
            ShowTitle(to);
            // Waits for the reveal, then ApplyFog moves the fog to the new stage's origin and
            // speed before _busy is cleared.
            if (fog != null) yield return fog.WaitForReveal();
            ApplyFog(to);
            _busy = false;
            Plugin.Log.LogInfo($"[Forge/Expedition] Wechsel fertig nach {watch.ElapsedMilliseconds} ms.");
        }

        /// Markiert die 5 s, in denen der Titel zu sehen ist, in der Bildmessung.
        private static IEnumerator TitleWindow()
        {
            // Brackets the 5 s of realtime during which the title is shown with Enter/Exit marks
            // in DebugFrames.
            DebugFrames.Enter("xp.titel");
            yield return new WaitForSecondsRealtime(5f);
            DebugFrames.Exit("xp.titel");
        }

        /// Springt unmittelbar auf eine Etappe (etwa wenn der Raum weiter ist).
        internal static void Jump(int stage, string why, bool back = false)
        {
            if (_i == null) return;
            // Clamps to a valid stage and applies the same steps as Advance at once, without fog
            // waits and without checking _busy. The back flag lets the master publish a lower
            // stage.
            stage = Mathf.Clamp(stage, 0, _i._stages.Count - 1);
            _i._current = stage;
            _i.ApplyNatives(stage);
            StageStreamer.OnStage(stage);
            VanillaStages.OnStage(stage);
            _i.ApplySlot(stage, blend: true);
            _i.ApplyFog(stage);
            if (PhotonNetwork.IsMasterClient) _i.Publish(stage, back);
            _i.ShowTitle(stage);
            Plugin.Log.LogInfo($"[Forge/Expedition] Sprung auf Etappe {stage + 1} ({why}).");
        }

        private void ShowTitle(int stage)
        {
            // Starts the timing window first, then sets the hero title; a UI error is only logged.
            StartCoroutine(TitleWindow());
            var title = TitleOf(stage);
            try { GUIManager.instance?.SetHeroTitle(title, null, false); }
            catch (Exception e) { Plugin.Log.LogWarning($"[Forge/Expedition] Titel: {e.Message}"); }
        }

        // ───────────────────────────── Raum-Stand ─────────────────────────────

        private static int CurrentRun()
        {
            // The run counter is accepted as int or long; any other value, or none, counts as run
            // 0.
            var v = SessionState.RoomValue("pmf.run");
            return v is int r ? r : v is long l ? (int)l : 0;
        }

        /// <summary>
        /// Turns RoomStage's -1 ("no stand") into 0.
        /// </summary>
        internal static int RoomStageNow() => Mathf.Max(0, RoomStage());   // für die Brücke (0, wenn kein Stand)

        /// Übernimmt Feuer und Statue der Tageskarte für eine Etappe.
        internal static void AdoptVanilla(int stage, Campfire fire, RespawnChest statue)
        {
            // Fills only empty slots, so a fire or statue found earlier is kept; the log line is
            // written every time.
            if (_i == null || stage < 0 || stage >= _i._stages.Count) return;
            var st = _i._stages[stage];
            if (fire != null && st.Fire == null) st.Fire = fire;
            if (statue != null && st.Statue == null)
            {
                st.Statue = statue;
                st.Statue.SegmentNumber = (Segment)(byte)Mathf.Clamp(st.Spec.Slot, 0, 4);
                int idx = stage;
                // Like Init, it attaches a revive handler that records this stage through the
                // captured copy.
                st.Statue.ReviveUsed += _ => _i._revivedStage = idx;
            }
            Plugin.Log.LogInfo($"[Forge/Expedition] Etappe {stage + 1}: Feuer {(fire != null ? TerrainBuilder.Fmt(fire.transform.position) : "–")} und Statue {(statue != null ? TerrainBuilder.Fmt(statue.transform.position) : "–")} der Tageskarte übernommen (Zwischenstufe wie in Vanilla).");
        }

        /// Sucht Feuer und Statue einer bereits stehenden Etappe nach; vorhandene bleiben unberührt.
        internal static void Refresh(int stage)
        {
            if (_i == null || stage < 0 || stage >= _i._stages.Count) return;
            var st = _i._stages[stage];
            // Native stages are skipped, because their fire and statue come from the game segment.
            if (st.Native >= 0) return;
            var mh = Singleton<MapHandler>.Instance;
            var root = mh != null ? MapBuilder.FindRoot(mh) : null;
            if (root == null) return;
            // Uses the same radii as Init (20 m for fires, 40 m for statues), and the last stage
            // again gets no fire.
            if (stage != _i._stages.Count - 1 && st.Fire == null) st.Fire = Nearest(root.GetComponentsInChildren<Campfire>(true).ToList(), st.End, 20f);
            if (st.Statue == null)
            {
                st.Statue = Nearest(root.GetComponentsInChildren<RespawnChest>(true).ToList(), st.End, 40f);
                if (st.Statue != null)
                {
                    st.Statue.SegmentNumber = (Segment)(byte)Mathf.Clamp(st.Spec.Slot, 0, 4);
                    // The lambda captures the stage parameter, so the revive is recorded for this
                    // stage.
                    st.Statue.ReviveUsed += _ => _i._revivedStage = stage;
                }
            }
        }

        private static int RoomStage()
        {
            // Returns -1 when not in a room and, below, when the value is missing or malformed or
            // comes from another run.
            if (!PhotonNetwork.InRoom) return -1;
            string val = SessionState.RoomValue(RoomKey) as string;
            if (val == null) return -1;
            int colon = val.IndexOf(':');
            // Example: "3:2" gives 2 while the current run is 3, and -1 once the run is 4.
            if (colon <= 0 || !int.TryParse(val.Substring(0, colon), out int run) || run != CurrentRun()) return -1;   // der Stand der letzten Forge-Karte gilt hier nicht
            return int.TryParse(val.Substring(colon + 1), out int st) ? st : -1;
        }
        private void Publish(int stage, bool back = false)
        {
            // Publishes only to raise the stored stage unless back is set. Example: with 3 stored,
            // publishing 2 is skipped; with back set, it is written.
            if (RoomStage() >= stage && !back) return;
            SessionState.SetRoom(new ExitGames.Client.Photon.Hashtable { [RoomKey] = $"{CurrentRun()}:{stage}" }, null, "Expedition-Etappe");
        }

        /// Die Lese-Funktionen des Spiels, jede einzeln gefangen.
        private static JObject GameGetters()
        {
            // Safe turns each exception into "Fehler: " plus the type name, so one failing game
            // getter cannot break the whole object.
            string Safe(Func<string> f) { try { return f(); } catch (Exception e) { return "Fehler: " + e.GetType().Name; } }
            return new JObject
            {
                ["currentCampfire"] = Safe(() => PositionOf(MapHandler.CurrentCampfire)),
                ["previousCampfire"] = Safe(() => PositionOf(MapHandler.PreviousCampfire)),
                ["currentStatue"] = Safe(() => PositionOf(MapHandler.CurrentScoutStatue)),
                ["previousStatue"] = Safe(() => PositionOf(MapHandler.PreviousScoutStatue)),
                ["baseCampSpawn"] = Safe(() => PositionOf(MapHandler.CurrentBaseCampSpawnPoint)),
                ["baseCampHasRevived"] = Safe(() => MapHandler.BaseCampHasRevived.ToString()),
            };
        }

        /// <summary>
        /// A diagnostic snapshot that also works without an instance. It combines instance data,
        /// room data and game data with per-stage details.
        /// </summary>
        internal static JObject State()
        {
            var h = Singleton<MapHandler>.Instance; var fog = Singleton<OrbFogHandler>.Instance;
            return new JObject
            {
                ["running"] = Running, ["current"] = Current, ["count"] = Count, ["busy"] = Busy,
                ["roomStage"] = RoomStage(), ["revivedStage"] = RevivedStage,
                ["gameSegment"] = h != null ? h.currentSegment : -1, ["fogId"] = fog != null ? fog.currentID : -1,
                ["fogSize"] = fog != null ? fog.currentSize : -1f, ["fogSpeed"] = fog != null ? fog.speed : -1f,
                ["summitY"] = SummitY, ["lazy"] = StageStreamer.State(), ["vanilla"] = VanillaStages.State(), ["fogOurs"] = fog != null && _i != null && fog.origins == _i._origins,
                ["game"] = GameGetters(),
                ["stages"] = new JArray(Stages.Select(s => new JObject
                {
                    ["n"] = s.Index + 1, ["name"] = s.Spec.Name, ["slot"] = s.Spec.Slot,
                    ["fire"] = s.Fire != null ? TerrainBuilder.Fmt(s.Fire.transform.position) : null,
                    ["fireActive"] = s.Fire != null && s.Fire.gameObject.activeInHierarchy, ["lit"] = s.Fire != null && s.Fire.Lit,
                    ["statue"] = s.Statue != null ? TerrainBuilder.Fmt(s.Statue.transform.position) : null,
                    ["fogSize"] = s.Fog != null ? s.Fog.size : 0f,
                    ["fogSpeed"] = Math.Round(FogSpeedOf(s.Spec, s.Fog != null ? s.Fog.size : 650f), 3),
                    ["native"] = s.Native, ["minutes"] = s.Spec.Minutes,
                })),
            };
        }
        /// <summary>
        /// Returns null for a null or destroyed component, otherwise its formatted position.
        /// </summary>
        internal static string PositionOf(Component c) => c != null ? TerrainBuilder.Fmt(c.transform.position) : null;
    }
}
