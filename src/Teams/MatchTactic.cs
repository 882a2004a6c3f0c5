using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExitGames.Client.Photon;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Net;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LorviNex.Teams
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Die Taktik-Pakete der Runden-Engine: Sprengsatz (eine Bombe, die ein Angreifer trägt, in einer
    /// Bombenzone legt und die Verteidiger entschärfen) und Bergungsmission (Geiseln, die Angreifer in
    /// die Rettungszone tragen). Der Master führt den Stand und veröffentlicht ihn unter pmf.tac;
    /// MatchRounds liest daraus die Sondersiege. Legen und Entschärfen hält der Spieler selbst (E
    /// halten, stillstehen) und meldet das Ende dem Master; die Explosion geht an alle.
    /// </summary>
    internal static class MatchTactic
    {
        /// <summary>
        /// These numbers travel as ints and floats in pmf.tac, so every client must read them the
        /// same way.
        /// </summary>
        internal const int BNone = 0, BCarried = 1, BLoose = 2, BPlanted = 3, BDefused = 4, BExploded = 5;
        internal const int HostageIdle = 0, HostageCarried = 1, HostageLoose = 2, HostageSaved = 3;

        /// <summary>
        /// All three share MatchCombat.EventCode and are told apart only by the first element of
        /// the payload.
        /// </summary>
        private const byte EvPlant = 10, EvDefuse = 11, EvBlast = 12;
        /// <summary>
        /// Compared squared against sqrMagnitude, so pick-up works within 1.6 m.
        /// </summary>
        private const float PickDistance = 1.6f;
        /// <summary>How close a defender has to be to the planted bomb.</summary>
        private const float DefuseReach = 2f;
        /// <summary>How far the player may drift while holding before the hold breaks.</summary>
        private const float HoldSlack = 0.6f;

        internal sealed class Bomb
        {
            /// <summary>
            /// Carrier is a Photon actor number, with -1 meaning nobody. Site is 0 until planted,
            /// then 1 to 26.
            /// </summary>
            internal int State, Carrier = -1, Site;
            internal Vector3 Pos;
            /// <summary>
            /// FuseEnd is in the time base of Now, so every client compares it against the same
            /// clock.
            /// </summary>
            internal double FuseEnd;
        }

        internal sealed class Hostage
        {
            internal int State, Carrier = -1;
            internal Vector3 Pos;
        }

        private sealed class Snapshot
        {
            /// <summary>
            /// int.MinValue never equals a room run, so an empty snapshot makes Current false.
            /// </summary>
            internal int Run = int.MinValue, Round;
            internal Bomb Bomb = new Bomb();
            internal List<Hostage> Hostages = new List<Hostage>();
            internal int Rescued, Total;
        }

        private static Snapshot _m = new Snapshot();   // Master
        private static Snapshot _r = new Snapshot();   // gelesene Raumdaten
        /// <summary>
        /// This is the room value parsed last; ReadRoom parses again only when the reference
        /// changes.
        /// </summary>
        private static object _readRef;
        private static bool _master, _dirty;
        private static float _nextTick, _nextPublish;

        // Lokales Halten (Legen/Entschärfen)
        private static int _holdKind;
        private static float _holdSince;
        private static Vector3 _holdAt;
        private static float _holdInjury;
        private static float _holdNeed = 1f;
        private static bool _holdSent;

        /// <summary>Bridge round.hold: the hold counts as pressed until this time.</summary>
        internal static float TestHoldUntil = -1f;

        /// <summary>
        /// After becoming master, this client keeps reading _r until Runner has set _master and
        /// taken over the published state.
        /// </summary>
        private static Snapshot S => PhotonNetwork.IsMasterClient && _master ? _m : _r;

        /// <summary>A bomb or hostage round is being played.</summary>
        internal static bool Active => MatchRounds.Active && MatchRounds.HasSides;

        private static GameSpec Game => TeamState.Config.Game;
        private static BombRules Rules => Game?.BombR ?? new BombRules();
        private static bool Current => S.Run == SessionState.Room.Run;

        /// <summary>
        /// When inactive, each call returns a new Bomb in state BNone; writes to it are lost.
        /// </summary>
        internal static Bomb TheBomb => Active && Current ? S.Bomb : new Bomb();
        internal static IReadOnlyList<Hostage> Hostages => Active && Current ? S.Hostages : (IReadOnlyList<Hostage>)Array.Empty<Hostage>();
        internal static int Rescued => Active && Current ? S.Rescued : 0;
        internal static int Total => Active && Current ? S.Total : 0;

        internal static bool BombPlanted => TheBomb.State == BPlanted;
        internal static bool BombDefused => TheBomb.State == BDefused;
        internal static bool BombExploded => TheBomb.State == BExploded;

        /// <summary>All hostages needed are in the rescue zone: ObjectRules.Rescue of them, 0 = all.</summary>
        internal static bool HostagesDone
        {
            get
            {
                int total = Total;
                // No hostages means never done, so a round without victim zones cannot be won this
                // way.
                if (total <= 0) return false;
                int rescue = Game?.ObjectR.Rescue ?? 0;
                // With Rescue 3 and 5 hostages, 3 are needed. With Rescue 8 and 5 hostages, all 5
                // are needed.
                int need = rescue > 0 ? Math.Min(rescue, total) : total;
                return Rescued >= need;
            }
        }

        /// <summary>Seconds until the planted bomb goes off; 0 when none is planted.</summary>
        internal static float FuseLeft
        {
            get
            {
                var b = TheBomb;
                if (b.State != BPlanted) return 0f;
                // Clamped so a fuse that is past due before the master's tick reads 0, not a
                // negative time.
                return (float)Math.Max(0d, b.FuseEnd - Now);
            }
        }

        /// <summary>0 = nothing; 1 = HoldKind planting; 2 = defusing.</summary>
        internal static int HoldKind => _holdKind;

        /// <summary>
        /// With _holdNeed 5 and 2.5 s held, this is 0.5. The 0.1 floor keeps a zero or negative
        /// hold time from dividing by zero.
        /// </summary>
        internal static float HoldProgress => _holdKind == 0 ? 0f : Mathf.Clamp01((Time.time - _holdSince) / Mathf.Max(0.1f, _holdNeed));

        /// <summary>What the local player could start here: 1 = plant (carrier inside a bomb site), 2 = defuse (defender at the planted bomb), 0 = nothing.</summary>
        internal static int CanDo
        {
            get
            {
                // Any failure, for instance before a local player exists, means nothing can be
                // started.
                try
                {
                    if (!Active || MatchRounds.Mode != "bomb" || !MatchRounds.Live) return 0;
                    var me = Character.localCharacter;
                    if (me == null || me.data == null || me.data.dead) return 0;
                    int actor = PhotonNetwork.LocalPlayer.ActorNumber;
                    int team = TeamRules.TeamOf(PhotonNetwork.LocalPlayer);
                    var b = TheBomb;
                    if (b.State == BCarried && b.Carrier == actor && team == MatchRounds.AttackTeam && SiteAt(me.Center) > 0) return 1;
                    // Defuse range is a plain distance to the bomb. Planting instead needs the
                    // player inside a bomb-site zone.
                    if (b.State == BPlanted && team == MatchRounds.DefenseTeam && (me.Center - b.Pos).magnitude <= DefuseReach) return 2;
                    return 0;
                }
                catch { return 0; }
            }
        }

        /// <summary>
        /// Photon's shared clock gives FuseEnd the same meaning on every client. If reading it
        /// throws, local time is used instead.
        /// </summary>
        private static double Now { get { try { return PhotonNetwork.Time; } catch { return Time.realtimeSinceStartup; } } }

        // ---- Zonen ----

        private static IEnumerable<(ForgeEffectZone zone, EffectSpec spec)> ZonesOf(string kind)
        {
            foreach (var z in ForgeEffectZone.Active)
                if (z?.Effects != null)
                    foreach (var c in z.Effects)
                        if (c != null && string.Equals(c.Kind, kind, StringComparison.OrdinalIgnoreCase))
                            yield return (z, c);
        }

        /// <summary>
        /// Amount is rounded and clamped to 1..26: 2.4 gives 2, while 0 or below gives 1.
        /// </summary>
        private static int SiteNumber(EffectSpec spec) => Mathf.Clamp(Mathf.RoundToInt(spec.Amount), 1, 26);

        /// <summary>The bomb sites by number (1 = A), each at the middle of its boxes.</summary>
        internal static IEnumerable<(int i, Vector3 pos)> Sites()
        {
            // Zones with the same number merge into one box whose centre is reported. The sorted
            // keys yield the sites in number order.
            var byNumber = new SortedDictionary<int, Bounds>();
            foreach (var (z, c) in ZonesOf("bombsite"))
            {
                int n = SiteNumber(c);
                // Bounds is a struct: TryGetValue hands out a copy, so the grown box must be
                // written back.
                if (byNumber.TryGetValue(n, out var b)) { b.Encapsulate(z.Bounds); byNumber[n] = b; }
                else byNumber[n] = z.Bounds;
            }
            foreach (var kv in byNumber) yield return (kv.Key, kv.Value.center);
        }

        /// <summary>Number of the bomb site at this point; 0 = none.</summary>
        private static int SiteAt(Vector3 p)
        {
            // Where zones overlap, the first one listed wins.
            foreach (var (z, c) in ZonesOf("bombsite"))
                if (z.Inside(p)) return SiteNumber(c);
            return 0;
        }

        private static bool InExtract(Vector3 p)
        {
            foreach (var (z, _) in ZonesOf("extract"))
                if (z.Inside(p)) return true;
            return false;
        }

        // ---- Master: Rundenbeginn ----

        /// <summary>Sets up the bomb or the hostages for a new round (master, from MatchRounds).</summary>
        internal static void MasterInitRound(int run, int round)
        {
            // A new snapshot drops the whole previous round, including bomb, hostages and rescue
            // count.
            _m = new Snapshot { Run = run, Round = round };
            string mode = MatchRounds.Mode;
            if (mode == "bomb") GiveBomb();
            else if (mode == "hostage")
            {
                // Each victim effect yields one hostage, placed 0.6 m above the floor of its zone
                // box and centred on it. Two victim effects in one zone put two hostages on the
                // same spot.
                foreach (var (z, _) in ZonesOf("victim").Take(30))
                {
                    var p = new Vector3(z.Bounds.center.x, z.Bounds.min.y + 0.6f, z.Bounds.center.z);
                    _m.Hostages.Add(new Hostage { State = HostageIdle, Pos = p });
                }
                _m.Total = _m.Hostages.Count;
                TeamLog.Info($"Taktik: Runde {round} – {_m.Total} Geisel(n).");
            }
            // Forced, so the new round goes out regardless of the publish throttle.
            Publish(true);
        }

        /// <summary>A random attacker gets the bomb; without one it stays unassigned until one is there.</summary>
        private static void GiveBomb()
        {
            var attackers = AlivePlayers().Where(c => TeamRules.TeamOf(c) == MatchRounds.AttackTeam).ToList();
            // With no living attacker the bomb stays BNone, and BombTick retries on every tick.
            if (attackers.Count == 0) return;
            var pick = attackers[UnityEngine.Random.Range(0, attackers.Count)];
            var b = _m.Bomb;
            b.State = BCarried;
            // The owner's actor number is the same number CanDo compares with
            // LocalPlayer.ActorNumber.
            b.Carrier = pick.photonView.OwnerActorNr;
            b.Pos = pick.Center;
            b.Site = 0;
            TeamLog.Info($"Taktik: Runde {_m.Round} – Bombe trägt {Nick(pick)}.");
            Dirty();
        }

        // ---- Master: Takt ----

        private static void MasterTick()
        {
            var room = SessionState.Room;
            // A snapshot from another run, or a match already won, is left unchanged.
            if (_m.Run != room.Run || TeamState.Winner >= 0) return;
            string mode = MatchRounds.Mode;
            var alive = AlivePlayers();
            if (mode == "bomb") BombTick(alive);
            else if (mode == "hostage") HostageTick(alive);
            Publish(false);
        }

        private static void BombTick(List<Character> alive)
        {
            var b = _m.Bomb;
            switch (b.State)
            {
                case BNone:
                    GiveBomb();
                    return;
                case BCarried:
                {
                    var car = MatchObjects.CharOfActor(b.Carrier);
                    // A carrier who is fully passed out counts as out, the same as a dead one.
                    if (car == null || !TeamMatch.IsAlive(car) || car.data.fullyPassedOut)
                    {
                        // The carrier is out: the bomb lies where it was last carried.
                        b.State = BLoose; b.Carrier = -1; Dirty();
                        TeamLog.Info("Taktik: Bombe fallen gelassen.");
                    }
                    else b.Pos = car.Center;
                    return;
                }
                case BLoose:
                    // Outside the live phase a loose bomb cannot be picked up.
                    if (!MatchRounds.Live) return;
                    foreach (var c in alive)
                    {
                        if (TeamRules.TeamOf(c) != MatchRounds.AttackTeam) continue;
                        // The first attacker in list order within reach takes the bomb.
                        if ((c.Center - b.Pos).sqrMagnitude > PickDistance * PickDistance) continue;
                        b.State = BCarried; b.Carrier = c.photonView.OwnerActorNr; Dirty();
                        TeamLog.Info($"Taktik: Bombe aufgehoben von {Nick(c)}.");
                        return;
                    }
                    return;
                case BPlanted:
                    if (Now < b.FuseEnd) return;
                    b.State = BExploded; Dirty();
                    TeamLog.Info($"Taktik: Bombe an {MatchHud.Letter(b.Site)} explodiert.");
                    // The payload is kind, run, position, radius, matching the indices OnEvent
                    // reads. ReceiverGroup.All includes the master itself, so its own OnBlast also
                    // runs through OnEvent.
                    PhotonNetwork.RaiseEvent(MatchCombat.EventCode,
                        new object[] { EvBlast, _m.Run, new[] { b.Pos.x, b.Pos.y, b.Pos.z }, Rules.Radius },
                        new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
                    Publish(true);
                    return;
            }
        }

        private static void HostageTick(List<Character> alive)
        {
            // Null when the game has no money, so rescues then pay nothing.
            var money = Game?.HasMoney == true ? Game.MoneyRules : null;
            foreach (var h in _m.Hostages)
            {
                // Idle and loose hostages are picked up by the same rule.
                if (h.State == HostageIdle || h.State == HostageLoose)
                {
                    if (!MatchRounds.Live) continue;
                    foreach (var c in alive)
                    {
                        if (TeamRules.TeamOf(c) != MatchRounds.AttackTeam) continue;
                        int actor = c.photonView.OwnerActorNr;
                        // One hostage per carrier.
                        if (_m.Hostages.Any(x => x.State == HostageCarried && x.Carrier == actor)) continue;
                        if ((c.Center - h.Pos).sqrMagnitude > PickDistance * PickDistance) continue;
                        h.State = HostageCarried; h.Carrier = actor; Dirty();
                        TeamLog.Info($"Taktik: Geisel folgt {Nick(c)}.");
                        // At most one attacker takes a given hostage per tick.
                        break;
                    }
                }
                else if (h.State == HostageCarried)
                {
                    var car = MatchObjects.CharOfActor(h.Carrier);
                    if (car == null || !TeamMatch.IsAlive(car) || car.data.fullyPassedOut)
                    {
                        h.State = HostageLoose; h.Carrier = -1; Dirty();
                        continue;
                    }
                    h.Pos = car.Center;
                    // A hostage counts as rescued once its carrier stands inside an extract zone.
                    if (!InExtract(car.Center)) continue;
                    h.State = HostageSaved;
                    if (money != null) MatchMoney.Award(h.Carrier, money.Objective, "Geisel gerettet");
                    // Cleared only after Award has used the carrier.
                    h.Carrier = -1;
                    _m.Rescued++;
                    Dirty();
                    TeamLog.Info($"Taktik: Geisel gerettet von {Nick(car)} ({_m.Rescued}/{_m.Total}).");
                }
            }
        }

        // ---- Ereignisse ----

        internal static bool Handles(byte kind) => kind == EvPlant || kind == EvDefuse || kind == EvBlast;

        internal static void OnEvent(byte kind, object[] d, int sender)
        {
            // d[1] is the run for all three kinds, so events from an earlier run are dropped.
            // Convert accepts whatever boxed integer type arrives.
            int run = Convert.ToInt32(d[1], CultureInfo.InvariantCulture);
            if (run != SessionState.Room.Run) return;
            if (kind == EvBlast)
            {
                var master = PhotonNetwork.MasterClient;
                // Only the current master sets the bomb off.
                if (master != null && sender != master.ActorNumber) return;
                if (d.Length < 4 || !(d[2] is float[] f) || f.Length < 3) return;
                OnBlast(new Vector3(f[0], f[1], f[2]), Convert.ToSingle(d[3], CultureInfo.InvariantCulture));
                return;
            }
            // Only the master acts on plant and defuse requests.
            if (!PhotonNetwork.IsMasterClient) return;
            // The plant payload is kind, run, site, position.
            if (kind == EvPlant && d.Length >= 4 && d[3] is float[] p && p.Length >= 3)
                MasterPlant(sender, Convert.ToInt32(d[2], CultureInfo.InvariantCulture), new Vector3(p[0], p[1], p[2]));
            else if (kind == EvDefuse) MasterDefuse(sender);
        }

        private static void MasterPlant(int actor, int site, Vector3 at)
        {
            var b = _m.Bomb;
            // Only the carrier plants, only while the round is live and only inside a bomb site.
            if (!Active || !MatchRounds.Live || b.State != BCarried || b.Carrier != actor || site <= 0) return;
            b.State = BPlanted;
            b.Site = site;
            b.Pos = at;
            b.Carrier = -1;
            // The fuse lasts at least 1 s: a Fuse of 40 gives Now + 40, and 0 gives Now + 1.
            b.FuseEnd = Now + Mathf.Max(1f, Rules.Fuse);
            if (Game?.HasMoney == true) MatchMoney.Award(actor, Game.MoneyRules.Objective, "Bombe gelegt");
            TeamLog.Info($"Taktik: Bombe an {MatchHud.Letter(site)} gelegt von #{actor} – {Rules.Fuse:0} s.");
            Publish(true);
        }

        private static void MasterDefuse(int actor)
        {
            var b = _m.Bomb;
            var who = PhotonNetwork.CurrentRoom?.GetPlayer(actor);
            if (!Active || !MatchRounds.Live || b.State != BPlanted || who == null || TeamRules.TeamOf(who) != MatchRounds.DefenseTeam) return;
            b.State = BDefused;
            if (Game?.HasMoney == true) MatchMoney.Award(actor, Game.MoneyRules.Objective, "Bombe entschärft");
            TeamLog.Info($"Taktik: Bombe entschärft von {who.NickName} ({FuseLeft:0.0} s vor der Zündung).");
            Publish(true);
        }

        private static void OnBlast(Vector3 at, float radius)
        {
            DynamiteFx(at);
            ForgeHud.Show("BUMM!", "BOOM!", new Color(1f, 0.45f, 0.2f), 2.0f);
            var me = Character.localCharacter;
            // Each client judges only its own player, by its own distance. A radius of 0 harms
            // nobody.
            if (radius > 0f && me != null && me.data != null && !me.data.dead && (me.Center - at).magnitude <= radius)
                MatchCombat.Eliminate("Bombe");
        }

        /// <summary>The explosion of the game's dynamite at this point (only the look).</summary>
        internal static void DynamiteFx(Vector3 at)
        {
            try
            {
                // Only the dynamite's explosion prefab is spawned; any failure is logged and
                // nothing is shown.
                if (!ItemCatalog.TryGet("Dynamite", out var prefab) || prefab == null) return;
                var dyn = prefab.GetComponent<Dynamite>();
                if (dyn != null && dyn.explosionPrefab != null) UnityEngine.Object.Instantiate(dyn.explosionPrefab, at, Quaternion.identity);
            }
            catch (Exception e) { TeamLog.Warn("Explosion zeigen: " + e.Message); }
        }

        // ---- Lokal: Halten ----

        private static void LocalTick()
        {
            int can = CanDo;
            var me = Character.localCharacter;
            // The bridge's TestHoldUntil counts as a press without any input.
            bool pressed = Time.time < TestHoldUntil || (me != null && me.input != null && me.input.interactIsPressed);
            // Letting go, or losing the chance to act, resets the hold, so progress starts from
            // zero on the next press.
            if (can == 0 || !pressed) { StopHold(); return; }
            float injury = me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Injury);
            // The first frame of a hold, or a switch of kind, only records the starting point, the
            // injury level and the hold time.
            if (_holdKind != can)
            {
                _holdKind = can;
                _holdSince = Time.time;
                _holdAt = me.Center;
                _holdInjury = injury;
                _holdSent = false;
                // Planting uses Plant. Defusing uses KitDefuse when the player carries the kit,
                // otherwise Defuse.
                _holdNeed = can == 1 ? Rules.Plant : HasKit() ? Rules.KitDefuse : Rules.Defuse;
                return;
            }
            // Getting hit or moving interrupts.
            if (injury > _holdInjury + 0.001f || (me.Center - _holdAt).magnitude > HoldSlack)
            {
                TeamLog.Info(_holdKind == 1 ? "Taktik: Legen unterbrochen." : "Taktik: Entschärfen unterbrochen.");
                StopHold();
                // Clearing the bridge hold stops it from restarting right after the interruption.
                TestHoldUntil = -1f;
                return;
            }
            // A hold sends once; holding on past 100 % sends nothing more until StopHold.
            if (_holdSent || HoldProgress < 1f) return;
            _holdSent = true;
            int run = SessionState.Room.Run;
            int actor = PhotonNetwork.LocalPlayer.ActorNumber;
            if (_holdKind == 1)
            {
                // The site is taken where the player stands at the moment of sending.
                int site = SiteAt(me.Center);
                var at = me.Center;
                // The master applies its own action directly instead of sending an event.
                if (PhotonNetwork.IsMasterClient) MasterPlant(actor, site, at);
                else Send(new object[] { EvPlant, run, site, new[] { at.x, at.y, at.z } });
            }
            else if (PhotonNetwork.IsMasterClient) MasterDefuse(actor);
            else Send(new object[] { EvDefuse, run });
        }

        private static void StopHold() { _holdKind = 0; _holdSent = false; }

        /// <summary>The local player carries the defuse kit of the rules (name or item:&lt;id&gt;).</summary>
        private static bool HasKit()
        {
            string kit = Rules.Kit;
            if (string.IsNullOrWhiteSpace(kit)) return false;
            // Resolve turns item:<id> into a name; otherwise the text is used as it stands.
            string name = ItemCatalog.Resolve(kit) ?? kit;
            var p = global::Player.localPlayer;
            if (p?.itemSlots == null) return false;
            foreach (var slot in p.itemSlots)
                if (slot != null && !slot.IsEmpty() && string.Equals(slot.prefab.name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static void Send(object[] data)
        {
            PhotonNetwork.RaiseEvent(MatchCombat.EventCode, data,
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        // ---- Raumdaten ----

        private static void Dirty() { _dirty = true; _nextPublish = 0f; }

        /// <summary>[run, round, bomb state, carrier, site, bomb x y z, fuse end, rescued, total, per hostage: state, carrier, x, y, z].</summary>
        private static void Publish(bool force)
        {
            // Unscaled time keeps the publish rate independent of the time scale.
            float now = Time.unscaledTime;
            if (!force && now < _nextPublish) return;
            // Carried things move without a change of state, so a carried bomb or hostage is
            // refreshed twice a second; changes go out at most five times a second.
            bool moving = _m.Bomb.State == BCarried || _m.Hostages.Any(h => h.State == HostageCarried);
            if (!force && !_dirty && !moving) return;
            // A change at t = 3.0 allows the next send at 3.2; movement alone allows it at 3.5.
            _nextPublish = now + (_dirty || force ? 0.2f : 0.5f);
            _dirty = false;
            var b = _m.Bomb;
            // Five floats per hostage. The actor number is stored as a float, which is exact for
            // whole numbers up to 2^24.
            var hs = new float[_m.Hostages.Count * 5];
            for (int i = 0; i < _m.Hostages.Count; i++)
            {
                var h = _m.Hostages[i];
                hs[i * 5] = h.State; hs[i * 5 + 1] = h.Carrier;
                hs[i * 5 + 2] = h.Pos.x; hs[i * 5 + 3] = h.Pos.y; hs[i * 5 + 4] = h.Pos.z;
            }
            // ReadRoom reads this layout by index, so both must change together.
            object[] arr = { _m.Run, _m.Round, b.State, b.Carrier, b.Site, new[] { b.Pos.x, b.Pos.y, b.Pos.z }, b.FuseEnd, _m.Rescued, _m.Total, hs };
            SessionState.SetRoom(new Hashtable { { PmfKeys.Tactic, arr } });
        }

        private static void ReadRoom()
        {
            object o = SessionState.RoomValue(PmfKeys.Tactic);
            if (ReferenceEquals(o, _readRef)) return;
            _readRef = o;
            // Missing or short data leaves an empty snapshot that is never Current. A parse error
            // keeps only the fields read before it.
            var s = new Snapshot();
            if (o is object[] arr && arr.Length >= 10)
                try
                {
                    s.Run = Convert.ToInt32(arr[0], CultureInfo.InvariantCulture);
                    s.Round = Convert.ToInt32(arr[1], CultureInfo.InvariantCulture);
                    s.Bomb.State = Convert.ToInt32(arr[2], CultureInfo.InvariantCulture);
                    s.Bomb.Carrier = Convert.ToInt32(arr[3], CultureInfo.InvariantCulture);
                    s.Bomb.Site = Convert.ToInt32(arr[4], CultureInfo.InvariantCulture);
                    if (arr[5] is float[] p && p.Length >= 3) s.Bomb.Pos = new Vector3(p[0], p[1], p[2]);
                    s.Bomb.FuseEnd = Convert.ToDouble(arr[6], CultureInfo.InvariantCulture);
                    s.Rescued = Convert.ToInt32(arr[7], CultureInfo.InvariantCulture);
                    s.Total = Convert.ToInt32(arr[8], CultureInfo.InvariantCulture);
                    if (arr[9] is float[] hs)
                        for (int i = 0; i + 4 < hs.Length; i += 5)
                            s.Hostages.Add(new Hostage { State = (int)hs[i], Carrier = (int)hs[i + 1], Pos = new Vector3(hs[i + 2], hs[i + 3], hs[i + 4]) });
                }
                catch (Exception e) { TeamLog.Warn("Taktik lesen: " + e.Message); }
            _r = s;
        }

        // ---- Helfer ----

        private static List<Character> AlivePlayers()
        {
            var res = new List<Character>();
            var all = Character.AllCharacters;
            if (all == null) return res;
            foreach (var c in all)
                if (c != null && c.IsPlayerControlled && c.photonView != null && TeamMatch.IsAlive(c) && !c.data.fullyPassedOut
                    && !LateJoin.IsSpectator(c))
                    res.Add(c);
            return res;
        }

        private static string Nick(Character c) => c?.photonView?.Owner?.NickName ?? "?";

        internal static void Reset()
        {
            _m = new Snapshot();
            _r = new Snapshot();
            _readRef = null;
            _master = false;
            _dirty = false;
            StopHold();
            TestHoldUntil = -1f;
            ClearVisuals();
        }

        // ---- Darstellung: Bombe und Geiseln ----

        private static readonly List<GameObject> Visuals = new List<GameObject>();
        private static string _hostageModel;

        private static void DrawWorld()
        {
            // The order of this list fixes the slots in Visuals: the bomb first, then the
            // hostages.
            var want = new List<(Vector3 pos, bool bomb)>();
            if (Active && Current)
            {
                var b = S.Bomb;
                // A carried bomb shows only on the carrier's back through the HUD, not as an object.
                if (b.State == BLoose || b.State == BPlanted || b.State == BDefused) want.Add((b.Pos, true));
                foreach (var h in S.Hostages)
                    if (h.State != HostageSaved) want.Add((h.State == HostageCarried ? FollowPos(h) : h.Pos, false));
            }
            string model = Game?.ObjectR.HostageModel;
            // A new hostage model rebuilds every object.
            if (model != _hostageModel) { _hostageModel = model; ClearVisuals(); }
            // Surplus objects are removed from the end.
            while (Visuals.Count > want.Count) { MatchObjects.DestroyVisual(Visuals[Visuals.Count - 1]); Visuals.RemoveAt(Visuals.Count - 1); }
            for (int i = 0; i < want.Count; i++)
            {
                var (pos, bomb) = want[i];
                // A slot is rebuilt when its kind changes, for instance when a hostage moves into
                // the slot the bomb had.
                if (i >= Visuals.Count || Visuals[i] == null || Visuals[i].name != (bomb ? "LorviNex_Bomb" : "LorviNex_Hostage"))
                {
                    if (i < Visuals.Count && Visuals[i] != null) MatchObjects.DestroyVisual(Visuals[i]);
                    var go = bomb ? BuildBomb() : BuildHostage(model);
                    // A new object starts at its target so it does not slide in from the origin.
                    go.transform.position = pos;
                    if (i < Visuals.Count) Visuals[i] = go; else Visuals.Add(go);
                }
                // Moving halfway per frame smooths the 0.2 to 0.5 s steps between room updates.
                Visuals[i].transform.position = Vector3.Lerp(Visuals[i].transform.position, pos, 0.5f);
            }
        }

        /// <summary>A following hostage walks a little behind its carrier.</summary>
        private static Vector3 FollowPos(Hostage h)
        {
            var car = MatchObjects.CharOfActor(h.Carrier);
            if (car == null || car.data == null) return h.Pos;
            var back = -car.data.lookDirection_Flat;
            // The hostage stands 1.2 m behind the carrier along the flat look direction and 0.6 m
            // below the carrier's Center.
            return car.Center + back * 1.2f - Vector3.up * 0.6f;
        }

        private static GameObject BuildBomb()
        {
            var root = new GameObject("LorviNex_Bomb");
            // Kept across scene loads; only DestroyVisual removes it.
            UnityEngine.Object.DontDestroyOnLoad(root);
            MatchObjects.Part(root, PrimitiveType.Cube, new Vector3(0, 0.15f, 0), new Vector3(0.5f, 0.3f, 0.35f), new Color(0.25f, 0.25f, 0.2f));
            MatchObjects.Part(root, PrimitiveType.Cube, new Vector3(0, 0.32f, 0), new Vector3(0.2f, 0.05f, 0.12f), new Color(0.9f, 0.15f, 0.1f));
            return root;
        }

        private static GameObject BuildHostage(string model)
        {
            // The clone gets the same name the DrawWorld check looks for.
            GameObject go = !string.IsNullOrWhiteSpace(model) ? VisualClone.FromPrefabName(model, "LorviNex_Hostage") : null;
            if (go != null) return go;
            // Die einfache Figur: Körper und Kopf.
            var root = new GameObject("LorviNex_Hostage");
            UnityEngine.Object.DontDestroyOnLoad(root);
            MatchObjects.Part(root, PrimitiveType.Capsule, new Vector3(0, 0.9f, 0), new Vector3(0.5f, 0.6f, 0.5f), new Color(0.95f, 0.8f, 0.3f));
            MatchObjects.Part(root, PrimitiveType.Sphere, new Vector3(0, 1.75f, 0), new Vector3(0.35f, 0.35f, 0.35f), new Color(0.95f, 0.85f, 0.7f));
            return root;
        }

        private static void ClearVisuals()
        {
            foreach (var v in Visuals) if (v != null) MatchObjects.DestroyVisual(v);
            Visuals.Clear();
        }

        // ---- Boot ----

        [PmfBoot(118)]
        internal static void Boot(BootContext ctx)
        {
            var host = ctx?.Host;
            // Without a host, the runner gets its own object that survives scene loads.
            if (host == null) { host = new GameObject("LorviNex_Tactic"); UnityEngine.Object.DontDestroyOnLoad(host); }
            host.AddComponent<Runner>();
        }

        private sealed class Runner : MonoBehaviour
        {
            private float _warnAt;

            private void Update()
            {
                try
                {
                    if (Active)
                    {
                        if (PhotonNetwork.IsMasterClient)
                        {
                            if (!_master)
                            {
                                _master = true;
                                // Ein neuer Master übernimmt den zuletzt veröffentlichten Stand.
                                ReadRoom();
                                // Otherwise _m stays as it was, and MasterTick ignores it until
                                // MasterInitRound starts a round of this run.
                                if (_r.Run == SessionState.Room.Run) _m = _r;
                            }
                            // The master ticks at most ten times a second.
                            if (Time.unscaledTime >= _nextTick) { _nextTick = Time.unscaledTime + 0.1f; MasterTick(); }
                        }
                        else { _master = false; ReadRoom(); }
                        LocalTick();
                    }
                    else StopHold();
                    // Also runs while inactive, so the empty wish list removes the leftover
                    // objects.
                    DrawWorld();
                }
                catch (Exception e)
                {
                    // Errors are logged at most once every 10 s.
                    if (Time.unscaledTime < _warnAt) return;
                    _warnAt = Time.unscaledTime + 10f;
                    TeamLog.Warn("Taktik: " + e.Message);
                }
            }
        }
    }
}
