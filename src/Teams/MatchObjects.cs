/*
 * Runs the objective game modes (flags, treasures, kill markers, rescue crates and a hot potato)
 * with the master client as the only authority over the rules. On the master, the Runner component
 * calls MasterTick every 0.2 s; it moves, picks up, delivers and respawns objects in the Mine list
 * and then publishes them as a flat float array in one room property. Other clients parse that
 * array into _read in ReadRoom, and DrawWorld renders whichever list is current on every client. A
 * potato explosion is the only thing sent as a separate event, which every client handles in
 * OnEvent. When the master changes, the new master rebuilds Mine from the last published array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Net;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace LorviNex.Teams;

using Player = Photon.Realtime.Player;

/// <summary>
/// Spielobjekte für die Objekt-Modi: Flagge, Schatz, Abschuss-Marker, Bergungskiste und
/// heiße Kartoffel.
///
/// Der Wirt rechnet die Regeln und veröffentlicht den Stand über eine Raumeigenschaft;
/// Gäste lesen ihn und zeigen die Objekte an. Nur das Hochgehen der Kartoffel wird als
/// eigenes Ereignis an alle geschickt.
/// </summary>
internal static class MatchObjects
{
    /// <summary>
    /// Kind and state codes are published as floats and cast back to int on the receiving side, so
    /// they must stay small whole numbers.
    /// </summary>
    internal const int KindFlag = 1, KindTreasure = 2, KindToken = 3, KindPotato = 4, KindCargo = 5;
    internal const int StHome = 0, StCarried = 1, StDropped = 2, StGone = 3;

    /// <summary>
    /// Mine is the master's list and the only one the rules change; _read is the copy a guest
    /// parses from the room property.
    /// </summary>
    private static readonly List<Obj> Mine = new List<Obj>();
    private static List<Obj> _read = new List<Obj>();
    /// <summary>
    /// Holds the run number whose objects are currently set up; int.MinValue forces InitRun on the
    /// next started tick.
    /// </summary>
    private static int _initRun = int.MinValue;
    /// <summary>
    /// The last room-property object that was parsed; ReadRoom compares by reference to skip
    /// unchanged values.
    /// </summary>
    private static object _readRef;
    private static int _rescued, _rescueTotal, _readRescued, _readTotal;
    /// <summary>
    /// _potatoAt is the time the next potato spawns, or negative for none; _passAt starts at -100
    /// so the pass-back guard has no effect until the first pass.
    /// </summary>
    private static float _potatoAt = -1f, _passAt = -100f;
    private static int _lastPassFrom = -1;
    /// <summary>
    /// True once this client's Runner has taken over the master role; Objects, Rescued and
    /// RescueTotal read master data only when this and IsMasterClient are both true.
    /// </summary>
    private static bool _master;
    /// <summary>
    /// Run for which the rescue win has already been declared, so Evaluate declares it only once
    /// per run.
    /// </summary>
    private static int _declaredRun = int.MinValue;
    private static float _nextTick, _nextPublish, _readAt, _nextTickSound, _nextSpeed;
    private static bool _dirty;
    private const byte EvExplode = 7;
    /// <summary>
    /// Pickup and potato-pass range in metres; distances are compared squared, so the threshold is
    /// 1.6 * 1.6 = 2.56.
    /// </summary>
    private const float PickDistance = 1.6f;

    /// <summary>
    /// One game object. Team and Carrier use -1 for none. Extra holds the absolute fuse time of a
    /// potato on the master, the remaining fuse seconds in a guest's copy, and the victim's actor
    /// number for a kill marker.
    /// </summary>
    internal sealed class Obj
    {
        internal int Kind, Team = -1, State, Carrier = -1;
        internal Vector3 Pos, Home;
        internal float DropAt, RespawnAt = -1f, Extra;
    }

    /// <summary>
    /// The mode is live only when the engine is "objects", the session is running and the flight
    /// mode is not "edit"; any exception while reading these settings yields false.
    /// </summary>
    internal static bool Active
    {
        get
        {
            try
            {
                return TeamState.Config.Engine == "objects"
                    && SessionState.Room.Phase == SessionPhase.Running && Launch.LaunchPlan.FlightMode != "edit";
            }
            catch { return false; }
        }
    }

    static GameSpec Game => TeamState.Config.Game;
    internal static string Variant => Game?.Mode ?? "";

    /// <summary>
    /// Guests, and a master that has not yet taken over in Runner, see the published copy instead
    /// of Mine.
    /// </summary>
    internal static IReadOnlyList<Obj> Objects => PhotonNetwork.IsMasterClient && _master ? Mine : _read;
    internal static int Rescued => PhotonNetwork.IsMasterClient && _master ? _rescued : _readRescued;
    internal static int RescueTotal => PhotonNetwork.IsMasterClient && _master ? _rescueTotal : _readTotal;

    /// <summary>
    /// Yields every (zone, effect) pair whose effect kind matches case-insensitively, so a zone
    /// with two matching effects appears twice.
    /// </summary>
    static IEnumerable<(ForgeEffectZone zone, EffectSpec spec)> ZonesOf(string kind)
    {
        foreach (var z in ForgeEffectZone.Active)
            if (z?.Effects != null)
                foreach (var c in z.Effects)
                    if (c != null && string.Equals(c.Kind, kind, StringComparison.OrdinalIgnoreCase))
                        yield return (z, c);
    }

    /// <summary>
    /// Returns the first active zone with a "base" effect for that team, or null if the team has no
    /// base.
    /// </summary>
    static ForgeEffectZone BaseOf(int team)
    {
        foreach (var (z, c) in ZonesOf("base"))
            if (c.Team.HasValue && c.Team.Value == team) return z;
        return null;
    }

    /// <summary>
    /// With ffa set, any base counts; otherwise only bases tagged with the given team count.
    /// </summary>
    static bool InBase(Vector3 p, int team, bool ffa)
    {
        foreach (var (z, c) in ZonesOf("base"))
            if (ffa || (c.Team.HasValue && c.Team.Value == team))
                if (z.Inside(p)) return true;
        return false;
    }

    static bool InExtract(Vector3 p)
    {
        foreach (var (z, _) in ZonesOf("extract"))
            if (z.Inside(p)) return true;
        return false;
    }

    /// <summary>
    /// Places the object at the horizontal middle of the zone, 0.6 m above the bottom of its
    /// bounds.
    /// </summary>
    static Vector3 Center(ForgeEffectZone z) =>
        new Vector3(z.Bounds.center.x, z.Bounds.min.y + 0.6f, z.Bounds.center.z);

    // ---- Lauf vorbereiten: Objekte je Variante setzen ----

    static void InitRun(int run)
    {
        // Setting _initRun first makes MasterTick call this only once per run. Counters and Mine
        // are cleared, and the objects for the current variant are then placed from the zones.
        _initRun = run;
        Mine.Clear();
        _rescued = 0; _rescueTotal = 0; _potatoAt = -1f;
        string v = Variant;
        if (v == "ctf")
        {
            // Capture the flag uses at least two teams; a team without a base zone gets no flag.
            int teamsN = Math.Max(2, TeamState.Config.Count);
            for (int t = 0; t < teamsN; t++)
            {
                var b = BaseOf(t);
                if (b == null) continue;
                Vector3 p = Center(b);
                Mine.Add(new Obj { Kind = KindFlag, Team = t, State = StHome, Pos = p, Home = p });
            }
        }
        else if (v == "treasure")
        {
            // At most 16 treasure zones are used. Runner relies on this same zone order and limit
            // to restore treasure home positions after a host change.
            foreach (var (z, _) in ZonesOf("treasure").Take(16))
            {
                Vector3 p = Center(z);
                Mine.Add(new Obj { Kind = KindTreasure, State = StHome, Pos = p, Home = p });
            }
        }
        else if (v == "rescue")
        {
            foreach (var (z, _) in ZonesOf("victim").Take(30))
            {
                Vector3 p = Center(z);
                Mine.Add(new Obj { Kind = KindCargo, State = StHome, Pos = p, Home = p });
            }
            // The rescue target is the number of crates actually placed, at most 30.
            _rescueTotal = Mine.Count;
        }
        else if (v == "hotpotato")
        {
            // Kurze Vorbereitung, dann geht es los.
            _potatoAt = Time.time + 3f;
        }
        TeamLog.Info($"Objekte ({v}): {Mine.Count} gesetzt.");
        // A forced publish goes out at once, ignoring the throttle.
        Publish(true);
    }

    // ---- Wirt-Schritt ----

    static void MasterTick()
    {
        // No rules run before the countdown has finished; once a winner exists, objects stay
        // frozen, but the state is still published at the end.
        var room = SessionState.Room;
        if (!StartCountdown.MatchStarted(room, out _)) return;       // erst nach Ablauf des Countdowns
        if (_initRun != room.Run) InitRun(room.Run);
        if (TeamState.Winner >= 0) return;
        var g = Game; if (g == null) return;

        bool ffa = TeamState.Config.Mode == "ffa";
        var alive = AlivePlayers();
        float now = Time.time;

        // a) Träger folgen / fallen lassen
        foreach (var o in Mine)
        {
            if (o.State != StCarried) continue;
            var car = CharOfActor(o.Carrier);
            // A carrier counts as lost when the character is missing, no longer alive or fully
            // passed out.
            if (car == null || !TeamMatch.IsAlive(car) || car.data.fullyPassedOut)
            {
                if (o.Kind == KindPotato)
                {
                    // Fällt der Träger aus, verschwindet die Kartoffel; die nächste kommt nach kurzer Pause.
                    o.State = StGone; _potatoAt = now + 3f;
                    continue;
                }
                // DropAt starts the auto-return timer that is checked in the loop below.
                o.State = StDropped; o.DropAt = now; o.Carrier = -1; Dirty();
            }
            else o.Pos = car.Center;
        }

        // b) Aufheben, abgeben, Respawn, Auto-Rückkehr
        foreach (var o in Mine.ToList())
        {
            if (o.State == StHome || o.State == StDropped)
            {
                TryPickup(o, alive, ffa, g);
                // A dropped flag, treasure or crate goes back home once it has lain for longer
                // than ReturnTime; kill markers are excluded.
                if (o.State == StDropped && now - o.DropAt > g.ObjectR.ReturnTime)
                {
                    if (o.Kind == KindFlag || o.Kind == KindTreasure || o.Kind == KindCargo)
                    { o.State = StHome; o.Pos = o.Home; Dirty(); }
                }
            }
            else if (o.State == StCarried) { Deliver(o, ffa); }
            else if (o.State == StGone && o.Kind == KindTreasure && o.RespawnAt > 0f && now >= o.RespawnAt)
            {
                o.State = StHome; o.Pos = o.Home; o.RespawnAt = -1f; Dirty();
            }
        }
        // Gone markers, potatoes and crates are removed from the list; gone treasures stay in it
        // so the respawn step above can still find them.
        Mine.RemoveAll(o => o.State == StGone && (o.Kind == KindToken || o.Kind == KindPotato || o.Kind == KindCargo));

        // c) Heiße Kartoffel
        if (Variant == "hotpotato") PotatoTick(alive, g, now);

        Publish(false);
    }

    /// <summary>
    /// Checks living players in list order and stops at the first interaction that changes the
    /// object. The break cases skip a player who already carries something, and the loop moves on
    /// to the next player.
    /// </summary>
    static void TryPickup(Obj o, List<Character> alive, bool ffa, GameSpec g)
    {
        foreach (var c in alive)
        {
            if ((c.Center - o.Pos).sqrMagnitude > PickDistance * PickDistance) continue;
            int actor = c.photonView.OwnerActorNr;
            int side = TeamRules.TeamOf(c);
            // A player may carry only one object at a time, whatever its kind.
            bool carrying = Mine.Any(x => x.State == StCarried && x.Carrier == actor);
            switch (o.Kind)
            {
                case KindFlag:
                    // Eigene Flagge: eine fallengelassene wird zurückgestellt.
                    if (side == o.Team) { if (o.State == StDropped) { o.State = StHome; o.Pos = o.Home; Notice("flagReturn", o.Team, c); Dirty(); } return; }
                    if (!carrying) { o.State = StCarried; o.Carrier = actor; Notice("flagTaken", o.Team, c); Dirty(); return; }
                    break;
                case KindTreasure:
                case KindCargo:
                    if (!carrying) { o.State = StCarried; o.Carrier = actor; Dirty(); return; }
                    break;
                case KindToken:
                    // Fremder Marker bestätigt den Abschuss, eigener verweigert ihn.
                    string key = TeamRules.KeyOf(c.photonView.Owner);
                    // In free-for-all the owner is the victim himself (Extra holds his actor
                    // number); in team modes it is anyone on the victim's team. Example: a team-1
                    // marker touched by a team-0 player scores max(1, KillPoints) for that player.
                    bool owner = ffa ? actor == (int)o.Extra : side == o.Team;
                    if (!owner) { MatchScore.Add(key, Math.Max(1, g.Combat.KillPoints), 0, 0); Notice("confirm", side, c); }
                    else Notice("deny", side, c);
                    o.State = StGone; Dirty();
                    return;
            }
        }
    }

    /// <summary>
    /// Called each tick for every carried object; it returns early until the carrier stands in the
    /// right zone.
    /// </summary>
    static void Deliver(Obj o, bool ffa)
    {
        var car = CharOfActor(o.Carrier);
        if (car == null) return;
        int side = TeamRules.TeamOf(car);
        switch (o.Kind)
        {
            case KindFlag:
                if (!InBase(car.Center, side, false)) return;
                var own = Mine.FirstOrDefault(x => x.Kind == KindFlag && x.Team == side);
                // A capture counts only while the team's own flag is at home; a team with no flag
                // of its own can always capture.
                if (own != null && own.State != StHome) return;
                MatchScore.AddSide(side, 1);
                Notice("capture", side, car);
                o.State = StHome; o.Pos = o.Home; o.Carrier = -1; Dirty();
                break;
            case KindTreasure:
                if (!InBase(car.Center, side, ffa)) return;
                // In free-for-all, treasure scores for the player; otherwise it scores for the
                // team.
                if (ffa) MatchScore.Add(TeamRules.KeyOf(car.photonView.Owner), 1, 0, 0);
                else MatchScore.AddSide(side, 1);
                Notice("treasure", side, car);
                o.State = StGone; o.Carrier = -1;
                o.RespawnAt = Time.time + Mathf.Max(0f, Game.ObjectR.Respawn);
                Dirty();
                break;
            case KindCargo:
                if (!InExtract(car.Center)) return;
                _rescued++;
                Notice("rescued", side, car);
                o.State = StGone; o.Carrier = -1; Dirty();
                break;
            case KindPotato:
                break;
        }
    }

    /// <summary>
    /// Spawns a potato when none is carried, sets it off when the fuse ends, and otherwise passes
    /// it to the first eligible player within range.
    /// </summary>
    static void PotatoTick(List<Character> alive, GameSpec g, float now)
    {
        var potato = Mine.FirstOrDefault(o => o.Kind == KindPotato && o.State == StCarried);
        if (potato == null)
        {
            // Nothing spawns while no spawn time is pending, the spawn time has not come yet, or
            // nobody is alive.
            if (_potatoAt < 0f || now < _potatoAt || alive.Count == 0) return;
            var pick = alive[UnityEngine.Random.Range(0, alive.Count)];
            var rules = g.ObjectR;
            Mine.Add(new Obj
            {
                Kind = KindPotato, State = StCarried, Carrier = pick.photonView.OwnerActorNr,
                Pos = pick.Center, Extra = now + UnityEngine.Random.Range(rules.FuseMin, rules.FuseMax)
            });
            _potatoAt = -1f;
            Notice("potato", -1, pick);
            Dirty();
            return;
        }

        if (now >= potato.Extra)
        {
            // The payload is the kind byte, the run number and the carrier's actor number; OnEvent
            // reads them in that order and ignores events from another run.
            PhotonNetwork.RaiseEvent(176, new object[] { EvExplode, SessionState.Room.Run, potato.Carrier },
                new RaiseEventOptions { Receivers = ReceiverGroup.All }, ExitGames.Client.Photon.SendOptions.SendReliable);
            TeamLog.Info($"Heiße Kartoffel: hochgegangen bei #{potato.Carrier}.");
            potato.State = StGone;
            // Die nächste Kartoffel kommt nach kurzer Pause.
            _potatoAt = now + 3f;
            Dirty();
            return;
        }

        var car = CharOfActor(potato.Carrier);
        if (car == null) return;
        foreach (var c in alive)
        {
            int actor = c.photonView.OwnerActorNr;
            if (actor == potato.Carrier) continue;
            // The previous carrier cannot take the potato back until PassBack seconds after the
            // last pass.
            if (actor == _lastPassFrom && now - _passAt < g.ObjectR.PassBack) continue;
            if ((c.Center - car.Center).sqrMagnitude > PickDistance * PickDistance) continue;
            // At most one pass happens per tick: the old carrier becomes the blocked player and
            // the pass time restarts.
            _lastPassFrom = potato.Carrier; _passAt = now;
            potato.Carrier = actor;
            Notice("potato", -1, c);
            Dirty();
            break;
        }
    }

    // ---- Marker: Abschuss sichtbar machen ----

    /// <summary>Der Wirt legt beim Ausscheiden eines Spielers einen Marker in dessen Teamfarbe
    /// an dessen Position. Nur unter „Bestätigt“, wo der Marker die Aufgabe ist.</summary>
    internal static void OnMasterOut(Player victim, Vector3 pos)
    {
        // Only the master creates markers, and only in the "confirmed" variant; a zero position is
        // skipped.
        if (!PhotonNetwork.IsMasterClient || !Active || Variant != "confirmed" || victim == null) return;
        if (pos == Vector3.zero) return;
        Mine.Add(new Obj
        {
            Kind = KindToken, Team = TeamRules.TeamOf(victim), State = StDropped,
            Pos = pos, Home = pos, Extra = victim.ActorNumber, DropAt = Time.time + 9999f
        });
        Dirty();
    }

    // ---- Siegbedingung (Wirt) ----

    internal static void Evaluate(RoomSnapshot room, TeamConfig cfg)
    {
        // Only the rescue variant with at least one crate can end this way, and only once per run.
        if (!Active || TeamState.Winner >= 0 || _declaredRun == room.Run) return;
        if (Variant != "rescue" || _rescueTotal == 0) return;
        // Example: with Rescue set to 5 and only 3 crates placed, need is 3; with Rescue at 0,
        // every crate must be brought out.
        int need = cfg.Game.ObjectR.Rescue > 0 ? Math.Min(cfg.Game.ObjectR.Rescue, _rescueTotal) : _rescueTotal;
        if (_rescued < need) return;
        _declaredRun = room.Run;
        Publish(true);
        TeamLog.Info($"Bergung geschafft: {_rescued}/{_rescueTotal}.");
        // If the declaration fails, the run guard is cleared so a later Evaluate call tries again.
        if (!TeamMatch.DeclareWinner(0, "rescue")) _declaredRun = int.MinValue;
    }

    // ---- Helfer ----

    static List<Character> AlivePlayers()
    {
        // Collects player-controlled characters that are alive, not fully passed out and not
        // marked as spent by MatchCombat; these are the only ones that can pick up objects or
        // receive the potato.
        var res = new List<Character>();
        var all = Character.AllCharacters;
        if (all == null) return res;
        foreach (var c in all)
            if (c != null && c.IsPlayerControlled && c.photonView != null
                && TeamMatch.IsAlive(c) && !c.data.fullyPassedOut && !MatchCombat.Spent(c))
                res.Add(c);
        return res;
    }

    /// <summary>
    /// Negative actor numbers mean no carrier and return null. A character matches on its view's
    /// owner actor number or on its owner's ActorNumber.
    /// </summary>
    internal static Character CharOfActor(int actor)
    {
        if (actor < 0) return null;
        var all = Character.AllCharacters;
        if (all == null) return null;
        foreach (var c in all)
            if (c != null && c.IsPlayerControlled && c.photonView != null &&
                (c.photonView.OwnerActorNr == actor || (c.photonView.Owner != null && c.photonView.Owner.ActorNumber == actor)))
                return c;
        return null;
    }

    /// <summary>
    /// Zeroing _nextPublish lets the next Publish call send right away instead of waiting for the
    /// throttle.
    /// </summary>
    static void Dirty() { _dirty = true; _nextPublish = 0f; }

    /// <summary>
    /// Only logs the event; no score or state changes here.
    /// </summary>
    static void Notice(string what, int team, Character c)
    {
        string who = c?.photonView?.Owner?.NickName ?? "?";
        TeamLog.Info($"Objekt: {what} – {who} (Team {team}).");
    }

    /// <summary>Flache Zahlenliste: [geborgen, gesamt, je Objekt 8 Felder].
    /// Feld: Art, Team, Zustand, Träger, x, y, z, extra.</summary>
    static void Publish(bool force)
    {
        // Example: a change publishes and blocks the next send for 0.2 s; a carried potato with no
        // other change still republishes every 1.0 s so its remaining time stays current.
        float now = Time.unscaledTime;                                // Netz-Drosseln: Echtzeit
        if (!force && now < _nextPublish) return;
        // Eine laufende Kartoffel zieht den Takt auch OHNE geänderte Objekte nach —
        // sonst friert ihre Restzeit zwischen zwei Ereignissen ein.
        bool live = Mine.Any(o => o.Kind == KindPotato && o.State == StCarried);
        if (!force && !_dirty && !live) return;
        _nextPublish = now + (_dirty | force ? 0.2f : 1.0f);
        _dirty = false;

        // The layout must match ReadRoom: two header values, then exactly eight floats per object
        // in the order written below.
        float[] vals = new float[2 + Mine.Count * 8];
        vals[0] = _rescued; vals[1] = _rescueTotal;
        for (int i = 0; i < Mine.Count; i++)
        {
            var o = Mine[i];
            int k = 2 + i * 8;
            vals[k] = o.Kind; vals[k + 1] = o.Team; vals[k + 2] = o.State; vals[k + 3] = o.Carrier;
            vals[k + 4] = o.Pos.x; vals[k + 5] = o.Pos.y; vals[k + 6] = o.Pos.z;
            // Die Kartoffel meldet ihre Restzeit — sonst müssten Gäste raten.
            vals[k + 7] = o.Kind == KindPotato ? Mathf.Max(0f, o.Extra - Time.time) : o.Extra;
        }
        // The array is the only data that reaches other clients, so Home, DropAt and RespawnAt are
        // not shared.
        var upd = new Hashtable { { "pmf.objs", vals } };
        SessionState.SetRoom(upd);
    }

    static void ReadRoom()
    {
        var raw = SessionState.RoomValue("pmf.objs");
        // Unchanged values are skipped by reference, so _readAt is reset only when a new array
        // arrives.
        if (ReferenceEquals(raw, _readRef)) return;
        _readRef = raw;
        var list = new List<Obj>();
        if (raw is float[] vals && vals.Length >= 2)
        {
            _readRescued = (int)vals[0]; _readTotal = (int)vals[1];
            // The condition i + 7 < Length keeps only complete eight-value records; a trailing
            // partial record is ignored.
            for (int i = 2; i + 7 < vals.Length; i += 8)
                list.Add(new Obj
                {
                    Kind = (int)vals[i], Team = (int)vals[i + 1], State = (int)vals[i + 2], Carrier = (int)vals[i + 3],
                    Pos = new Vector3(vals[i + 4], vals[i + 5], vals[i + 6]), Extra = vals[i + 7]
                });
        }
        _read = list;
        // Ab hier zählt die gemeldete Restzeit der Kartoffel lokal herunter.
        _readAt = Time.time;
    }

    // ---- Ereignis: die Kartoffel hochgehen lassen (der Wirt schickt, alle reagieren) ----

    internal static bool Handles(byte kind) => kind == EvExplode;

    /// <summary>
    /// Accepts only events from the current master and the current run. Each client shows the
    /// blast, and the carrier and any player within PotatoRadius eliminate themselves locally.
    /// </summary>
    internal static void OnEvent(byte kind, object[] d, int sender)
    {
        var master = PhotonNetwork.MasterClient;
        if (master != null && sender != master.ActorNumber) return;
        // Events with fewer than three payload values are ignored; the run and carrier are then
        // converted from whatever numeric type arrived.
        if (d.Length < 3) return;
        int run = Convert.ToInt32(d[1], CultureInfo.InvariantCulture);
        int who = Convert.ToInt32(d[2], CultureInfo.InvariantCulture);
        if (run != SessionState.Room.Run) return;
        ForgeHud.Show("BUMM!", "BOOM!", new Color(1f, 0.45f, 0.2f), 2.0f);
        // Die Kartoffel muss bei ALLEN hochgehen — sonst sieht nur der Träger die Explosion.
        var carrier = CharOfActor(who);
        if (carrier != null) MatchTactic.DynamiteFx(carrier.Center);
        if (who == PhotonNetwork.LocalPlayer.ActorNumber) MatchCombat.Eliminate("Heiße Kartoffel");
        else
        {
            // Wer im Wirkradius daneben stand, scheidet ebenfalls aus.
            float rad = TeamState.Config.Game?.ObjectR.PotatoRadius ?? 0f;
            var me = Character.localCharacter;
            var src = carrier;
            // With a radius of 0 or less, only the carrier is eliminated.
            if (rad > 0 && src != null && me != null && me.data != null && !me.data.dead)
                if ((me.Center - src.Center).magnitude <= rad)
                    MatchCombat.Eliminate("Heiße Kartoffel (daneben gestanden)");
        }
    }

    /// <summary>Restzeit der Kartoffel in Sekunden.</summary>
    internal static float PotatoLeft(Obj o)
    {
        // Der Wirt rechnet mit seiner Zündzeit; Gäste zählen die gemeldete Restzeit
        // seit dem letzten Lesen selbst herunter.
        if (PhotonNetwork.IsMasterClient && _master)
            return o.Extra - Time.time;
        // Example: if 8 s were published and the array was read 2.5 s ago, 5.5 s remain.
        return o.Extra - (Time.time - _readAt);
    }

    /// <summary>Der Zünder blinkt und tickt umso schneller, je weniger Zeit bleibt;
    /// der Träger bekommt Tempo, damit er weiterläuft.</summary>
    static void PotatoFx(Obj o, GameObject go)
    {
        // Without a game config, the default ObjectRules values are used.
        var rules = TeamState.Config.Game?.ObjectR ?? new ObjectRules();
        // Lokal gerechnete Restzeit kann unter 0 fallen — für die Anzeige reicht 0.
        float left = Mathf.Max(0f, PotatoLeft(o));
        if (rules.PotatoTick)
        {
            // Example: 3 s left gives a 0.5 s period, with the light red for the first 0.225 s;
            // below 0.72 s left the period stays at the 0.12 s minimum.
            float period = Mathf.Clamp(left / 6f, 0.12f, 1.0f);  // 6 s Rest → 1 s Takt
            bool flash = (Time.time % period) < (period * 0.45f);
            var rnds = go.GetComponentInChildren<Renderer>();
            if (rnds != null && rnds.sharedMaterial != null)
            {
                Color c = flash ? new Color(1f, 0.15f, 0.05f)     // Blinken
                                : new Color(0.15f, 0.15f, 0.15f); // Ruhe
                // Both the pipeline's _BaseColor and the standard colour are set, so the blink
                // works with either unlit shader chosen in Part.
                if (rnds.sharedMaterial.HasProperty("_BaseColor")) rnds.sharedMaterial.SetColor("_BaseColor", c);
                rnds.sharedMaterial.color = c;
            }
            if (Time.time >= _nextTickSound)
            {
                _nextTickSound = Time.time + period;
                // Unter 3 s warnt ein anderer Ton.
                Build.Items.ItemSounds.Play(left < 3f ? "game:SFXI Ping" : "game:SFXI UI Button Click 1",
                    null, go.transform.position, left < 3f ? 0.5f : 0.8f);
            }
        }
        var me = Character.localCharacter;
        // Only the client whose character carries the potato adds the speed effect. It is renewed
        // for 2 s at most every 1.5 s, so the effects overlap and the speed does not lapse.
        if (rules.PotatoSpeed > 0 && me != null && me.photonView != null && me.data != null
            && o.Carrier == me.photonView.OwnerActorNr && Time.time >= _nextSpeed && !me.data.dead)
        {
            _nextSpeed = Time.time + 1.5f;
            try { me.refs.afflictions.AddAffliction(Build.Items.ForgeEffects.Create("speed", 2f, rules.PotatoSpeed), false); }
            catch (Exception e) { TeamLog.Warn("Heiße Kartoffel – Tempo: " + e.Message); }
        }
    }

    // ---- Darstellung: eigene Spielobjekte ----

    static readonly List<GameObject> Visuals = new List<GameObject>();
    /// <summary>
    /// VisualKinds runs parallel to Visuals and holds the key each visual was built for.
    /// </summary>
    static readonly List<int> VisualKinds = new List<int>();

    /// <summary>
    /// Visuals are indexed by the position of each object among the non-gone objects, so a slot is
    /// rebuilt only when the object at that slot changes kind or team. When inactive, an empty list
    /// removes every visual.
    /// </summary>
    static void DrawWorld()
    {
        var list = Active ? Objects : (IReadOnlyList<Obj>)Array.Empty<Obj>();
        int used = 0;
        for (int i = 0; i < list.Count; i++)
        {
            var o = list[i];
            if (o.State == StGone) continue;
            var go = VisualFor(used, o);
            used++;
            Vector3 target = o.Pos;
            if (o.State == StCarried)
            {
                var car = CharOfActor(o.Carrier);
                // Carried flags float 0.4 m above the head and other objects 0.7 m; if reading the
                // head position fails, the centre plus 1 m is used.
                if (car != null) { try { target = car.Head + Vector3.up * (o.Kind == KindFlag ? 0.4f : 0.7f); } catch { target = car.Center + Vector3.up; } }
            }
            // Getragenes folgt gleitend.
            go.transform.position = Vector3.Lerp(go.transform.position, target, o.State == StCarried ? 0.6f : 1f);
            // Die Kartoffel zeigt ihre Restzeit.
            if (o.Kind == KindPotato && o.State == StCarried && Active) PotatoFx(o, go);
            // Kill markers and treasures spin at 90 degrees per second.
            if (o.Kind == KindToken || o.Kind == KindTreasure) go.transform.Rotate(0, 90f * Time.deltaTime, 0, Space.World);
        }
        // Übrige Abbilder abbauen: nichts darf stehen bleiben.
        for (int i = Visuals.Count - 1; i >= used; i--)
        {
            if (Visuals[i] != null) DestroyVisual(Visuals[i]);
            Visuals.RemoveAt(i);
            VisualKinds.RemoveAt(i);
        }
    }

    static GameObject VisualFor(int index, Obj o)
    {
        // Example: a flag of team 0 gives key 101 and a teamless treasure gives 200, so a change
        // of kind or team forces a new visual.
        int key = o.Kind * 100 + o.Team + 1;
        if (index < Visuals.Count && Visuals[index] != null && VisualKinds[index] == key) return Visuals[index];
        if (index < Visuals.Count && Visuals[index] != null) DestroyVisual(Visuals[index]);
        var go = BuildVisual(o);
        // A new visual starts at the object's position, so the carried lerp does not sweep in from
        // the origin.
        go.transform.position = o.Pos;
        if (index < Visuals.Count) { Visuals[index] = go; VisualKinds[index] = key; }
        else { Visuals.Add(go); VisualKinds.Add(key); }
        return go;
    }

    /// <summary>
    /// Builds a visual from collider-free primitive parts; it survives scene loads and must be
    /// removed with DestroyVisual.
    /// </summary>
    static GameObject BuildVisual(Obj o)
    {
        var root = new GameObject("LorviNex_Obj" + o.Kind);
        UnityEngine.Object.DontDestroyOnLoad(root);
        // Objects without a team are drawn light grey.
        Color c = o.Team >= 0 ? TeamUi.TeamColor(o.Team) : new Color(0.9f, 0.9f, 0.9f);
        switch (o.Kind)
        {
            case KindFlag: // Stange + Banner in Teamfarbe
                Part(root, PrimitiveType.Cylinder, new Vector3(0, 1.2f, 0), new Vector3(0.08f, 1.2f, 0.08f), new Color(0.85f, 0.85f, 0.85f));
                Part(root, PrimitiveType.Cube, new Vector3(0.45f, 2.05f, 0), new Vector3(0.9f, 0.55f, 0.05f), c);
                break;
            case KindTreasure:
                Part(root, PrimitiveType.Cube, new Vector3(0, 0.3f, 0), new Vector3(0.6f, 0.45f, 0.45f), new Color(1f, 0.8f, 0.2f));
                break;
            case KindCargo: // Opfer: helle Kiste mit rotem Kreuz
                Part(root, PrimitiveType.Cube, new Vector3(0, 0.4f, 0), new Vector3(0.9f, 0.6f, 0.6f), new Color(0.95f, 0.95f, 0.95f));
                Part(root, PrimitiveType.Cube, new Vector3(0, 0.72f, 0), new Vector3(0.5f, 0.06f, 0.15f), new Color(0.9f, 0.15f, 0.15f));
                Part(root, PrimitiveType.Cube, new Vector3(0, 0.72f, 0), new Vector3(0.15f, 0.06f, 0.5f), new Color(0.9f, 0.15f, 0.15f));
                break;
            case KindToken:
                Part(root, PrimitiveType.Cube, new Vector3(0, 0.6f, 0), new Vector3(0.35f, 0.35f, 0.08f), c);
                break;
            case KindPotato: // dunkle Kugel mit Zünder obendrauf
                Part(root, PrimitiveType.Sphere, Vector3.zero, new Vector3(0.45f, 0.45f, 0.45f), new Color(0.15f, 0.15f, 0.15f));
                Part(root, PrimitiveType.Cylinder, new Vector3(0, 0.3f, 0), new Vector3(0.05f, 0.1f, 0.05f), new Color(1f, 0.55f, 0.1f));
                break;
        }
        return root;
    }

    /// <summary>
    /// A shared template material, created on first use in Part and never destroyed.
    /// </summary>
    static Material _matTemplate;

    /// <summary>
    /// Each part owns a material copy made in Part, so these copies must be destroyed along with
    /// the object.
    /// </summary>
    internal static void DestroyVisual(GameObject root)
    {
        // Die in Part kopierten Stoffe gehören nur uns und würden sonst verwaisen;
        // die Vorlage ist geteilt und bleibt.
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            var mtl = r.sharedMaterial;
            if (mtl != null && mtl != _matTemplate)
                UnityEngine.Object.Destroy(mtl);
        }
        UnityEngine.Object.Destroy(root);
    }

    /// <summary>
    /// Creates a primitive child with no collider, so players and physics do not touch the visual.
    /// </summary>
    internal static void Part(GameObject root, PrimitiveType type, Vector3 local, Vector3 scale, Color color)
    {
        var p = GameObject.CreatePrimitive(type);
        var col = p.GetComponent<Collider>(); if (col != null) UnityEngine.Object.Destroy(col);
        p.transform.SetParent(root.transform, false);
        p.transform.localPosition = local;
        p.transform.localScale = scale;
        var rend = p.GetComponent<Renderer>();
        if (rend == null) return;
        if (_matTemplate == null)
        {
            // Unbeleuchtet — damit die Farben immer gleich kräftig wirken, unabhängig vom Licht.
            var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color");
            // If neither unlit shader is found, the primitive's own material is used as the
            // template.
            _matTemplate = shader != null ? new Material(shader) : rend.sharedMaterial;
        }
        // Each part gets its own copy, so changing one colour, as the potato blink does, never
        // affects other parts.
        var mtl = new Material(_matTemplate);
        if (mtl.HasProperty("_BaseColor")) mtl.SetColor("_BaseColor", color);
        mtl.color = color;
        rend.sharedMaterial = mtl;
        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    /// <summary>Setzt den Spielstand der Objekte zurück.</summary>
    internal static void Reset()
    {
        // Clearing the run and master markers makes the next master tick set up the objects again.
        // The published and parsed counters are left as they are.
        Mine.Clear();
        _read = new List<Obj>();
        _readRef = null;
        _initRun = int.MinValue;
        _master = false;
        _declaredRun = int.MinValue;
    }

    [PmfBoot(115)]
    internal static void Boot(BootContext ctx)
    {
        // Attaches the runner to the host from the boot context, or to a new persistent object
        // when none is given.
        var host = ctx?.Host;
        if (host == null)
        {
            host = new GameObject("LorviNex_Objects");
            UnityEngine.Object.DontDestroyOnLoad(host);
        }
        host.AddComponent<Runner>();
    }

    /// <summary>
    /// Drives the whole module once per frame: it decides the master or guest role, ticks the rules
    /// and redraws.
    /// </summary>
    private sealed class Runner : MonoBehaviour
    {
        /// <summary>
        /// Exceptions are logged at most once every 10 s; a frame that throws skips the rest of its
        /// work.
        /// </summary>
        float _warnAt;
        void Update()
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
                            // Ein neuer Wirt übernimmt den zuletzt veröffentlichten Stand.
                            ReadRoom();
                            // A new host takes over the last published list so the match goes on.
                            // Fields that are not published restart locally: DropAt and RespawnAt
                            // from now, Home from the base, the treasure zone (treasures are
                            // published in zone order) or the current position.
                            if (_read.Count > 0 && Mine.Count == 0)
                            {
                                // Treasures keep their zone order in the list, so the n-th
                                // published treasure is matched to the n-th treasure zone.
                                var treasureHomes = ZonesOf("treasure").Take(16).Select(t => Center(t.zone)).ToList();
                                int ti = 0;
                                foreach (var o in _read)
                                {
                                    // Published potato time is a remainder; adding the read time
                                    // turns it back into an absolute fuse end on this clock.
                                    if (o.Kind == KindPotato) o.Extra = _readAt + o.Extra;
                                    var b = o.Kind == KindFlag ? BaseOf(o.Team) : null;
                                    o.Home = b != null ? Center(b) : o.Kind == KindTreasure && ti < treasureHomes.Count ? treasureHomes[ti++] : o.Pos;
                                    // Kill markers keep their DropAt; other dropped objects
                                    // restart their return timer from now.
                                    if (o.State == StDropped && o.Kind != KindToken) o.DropAt = Time.time;
                                    if (o.State == StGone && o.Kind == KindTreasure) o.RespawnAt = Time.time + Mathf.Max(0f, Game?.ObjectR.Respawn ?? 0f);
                                }
                                Mine.AddRange(_read);
                                _initRun = SessionState.Room.Run;
                                // Rebuilding only when Mine is empty keeps a list this client
                                // already owns.
                                _rescued = _readRescued; _rescueTotal = _readTotal;
                            }
                        }
                        // Rules are ticked on real time every 0.2 s, whatever the frame rate or
                        // time scale.
                        if (Time.unscaledTime >= _nextTick) { _nextTick = Time.unscaledTime + 0.2f; MasterTick(); }
                    }
                    else { _master = false; ReadRoom(); }
                }
                // Drawing runs even when the mode is inactive, so leftover visuals are removed.
                DrawWorld();
            }
            catch (Exception e)
            {
                if (Time.unscaledTime < _warnAt) return;
                _warnAt = Time.unscaledTime + 10f;
                TeamLog.Warn("Objekte: " + e.Message);
            }
        }
    }
}
