/*
 * Runs a co-op objective match, either an escort or a defence. A per-frame runner advances the
 * state only on the master client, at most every 0.1 s. The master writes that state as a float
 * array into a room property, and every other client decodes it into its own snapshot. S chooses
 * between the computed snapshot and the read one, and every client draws the cart from S each
 * frame. A win or loss is declared at most once per run, tracked by _declaredRun, and is retried
 * on a later tick if the declaration is refused.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Launch;
using LorviNex.Net;
using LorviNex.Npc;
using UnityEngine;

namespace LorviNex.Teams {
// Koop-Ziel für die Engine „objective“: Eskorte oder Verteidigung.
//
// ESKORTE: der Host bewegt einen Wagen entlang der Route, die die Karte als Effekt-
// zonen setzt (kind "escort": Mittelpunkt = Wegpunkt, amount = Reihenfolge).
// Der Wagen läuft NUR, wenn ein Nicht-Gegner im Radius ist; ein Monster innerhalb des
// Radius hält ihn an. Erreicht er das Ziel, gewinnt die Mannschaft; läuft die Zeit vorher
// ab, verliert sie.
//
// VERTEIDIGUNG: ein Objekt steht in der Zone kind "defend". Monster in der Zone schlagen
// ihm Lebenspunkte ab; fällt es auf null, verliert die Mannschaft, steht es bei Zeitende
// noch, gewinnt sie.
//
// Der Zustand liegt in einer Raum-Eigenschaft und trägt die Laufnummer: ein neuer Lauf
// beginnt mit frischem Stand.
internal static class MatchObjective {
    internal sealed class State {
        /// <summary>
        /// Starts at int.MinValue so that no real room run matches it. This forces MasterTick to
        /// initialise fresh state and keeps Draw hiding the cart until a snapshot for the current
        /// run exists.
        /// </summary>
        internal int Run = int.MinValue;
        internal int Status;              // 0 ruht, 1 rollt, 2 blockiert, 3 Ziel erreicht
        /// <summary>
        /// Defaults of 1 make an unpopulated snapshot count as a standing object in TimeOutWinner,
        /// which only checks Hp &gt; 0.
        /// </summary>
        internal float Hp = 1f;
        internal float MaxHp = 1f;
        internal float Progress;
        internal Vector3 Pos;
        /// <summary>
        /// Index of the last waypoint passed, so the cart lies between Path[Segment] and
        /// Path[Segment + 1].
        /// </summary>
        internal int Segment;
        internal float T;                 // Anteil im aktuellen Segment
    }

    internal const int StIdle = 0, StMoving = 1, StBlocked = 2, StDone = 3;

    /// <summary>
    /// _m is computed by the master; _r is the last snapshot decoded from the room property.
    /// </summary>
    private static State _m = new State();
    private static State _r = new State();
    /// <summary>
    /// Reference of the room value decoded last, so ReadRoom rebuilds _r only when the property
    /// object itself changes.
    /// </summary>
    private static object _readRef;
    /// <summary>
    /// Set once this client has taken over as master. It lets the runner adopt the published state
    /// exactly once, and until then S keeps returning _r.
    /// </summary>
    private static bool _master;
    private static bool _dirty;
    private static float _nextTick, _nextPublish, _nextHome;
    private static GameObject _cart;
    private static string _cartKey;
    /// <summary>
    /// Run for which a winner was declared. It is set back to int.MinValue when DeclareWinner
    /// returns false, so the next tick tries again.
    /// </summary>
    private static int _declaredRun = int.MinValue;
    /// <summary>
    /// Escort waypoints in route order. They are never published, so a new master must rebuild
    /// them.
    /// </summary>
    private static readonly List<Vector3> Path = new List<Vector3>();

    internal static bool Active {
        get {
            // Any exception while reading config, room or phase counts as inactive.
            try { return TeamState.Config.Engine == "objective" && PhotonNetwork.InRoom && SessionState.Room.Phase == SessionPhase.Running && LaunchPlan.FlightMode != "edit"; } catch { return false; }
        }
    }

    private static GameSpec Game => TeamState.Config.Game;
    internal static string Mode => Game?.Mode ?? "";

    // Der Stand, den alle lesen: auf dem Gastgeber der, den er selbst rechnet.
    internal static State S => PhotonNetwork.IsMasterClient && _master ? _m : _r;

    /// <summary>
    /// Matching on kind ignores case. A zone carrying two effects of the same kind is yielded
    /// twice.
    /// </summary>
    private static IEnumerable<(ForgeEffectZone zone, EffectSpec fx)> ZonesOf(string kind) {
        foreach (var z in ForgeEffectZone.Active) {
            if (z?.Effects == null) continue;
            foreach (var c in z.Effects)
                if (c != null && string.Equals(c.Kind, kind, System.StringComparison.OrdinalIgnoreCase)) yield return (z, c);
        }
    }

    internal static ForgeEffectZone DefendZone =>
        ZonesOf("defend").Select(x => x.zone).FirstOrDefault();

    /// <summary>
    /// The order key is Amount rounded and raised to at least 1. For example, amounts 0.4, 1, 2 and
    /// 3.6 give orders 1, 1, 2 and 4. Only the first zone per order, in enumeration order, is kept.
    /// Gaps in the numbering are simply skipped.
    /// </summary>
    private static void BuildPath() {
        Path.Clear();
        var pts = ZonesOf("escort")
            .Select(x => (order: Mathf.Max(1, Mathf.RoundToInt(x.fx.Amount)), p: Floor(x.zone)))
            .GroupBy(x => x.order).OrderBy(g => g.Key).Select(g => g.First().p);
        Path.AddRange(pts);
    }

    private static Vector3 Floor(ForgeEffectZone z)
        => new Vector3(z.Bounds.center.x, z.Bounds.min.y + 0.5f, z.Bounds.center.z);

    private static void MasterTick(float dt) {
        var room = SessionState.Room;
        // No objective logic runs until the countdown reports the match as started.
        if (!StartCountdown.MatchStarted(room, out _)) return;
        var game = Game;
        if (game == null) return;
        var o = game.ObjectiveR;

        // A new run discards the previous state. Defend HP is the rules' Hp if positive, else the
        // first defend effect's Amount if positive, else 100. For example, a rules Hp of 0 and an
        // Amount of 250 give 250.
        if (_m.Run != room.Run) {
            _m = new State { Run = room.Run };
            if (Mode == "defend") {
                var zone = DefendZone;
                float hp = o.Hp > 0 ? o.Hp : (zone != null && ZonesOf("defend").First().fx.Amount > 0 ? ZonesOf("defend").First().fx.Amount : 100f);
                _m.Hp = _m.MaxHp = hp;
                if (zone != null) _m.Pos = Floor(zone);
                TeamLog.Info($"Verteidigung: Objekt mit {hp:0} Lebenspunkten{(zone == null ? " – KEINE Zone „defend“ auf der Karte" : "")}.");
            } else {
                BuildPath();
                if (Path.Count > 0) _m.Pos = Ground(Path[0]);
                TeamLog.Info($"Eskorte: {Path.Count} Wegpunkte.");
            }
            _dirty = true;
        }

        // Once a winner exists the state stops changing, but pending changes are still published.
        if (TeamState.Winner >= 0) { Publish(false); return; }

        var enemies = HostileNpcs();

        if (Mode == "defend") DefendTick(o, enemies, dt);
        else                  EscortTick(o, enemies, dt);

        // About once a second every hostile NPC is given the objective's current position as its
        // home.
        if (Time.time >= _nextHome) {
            _nextHome = Time.time + 1f;
            foreach (var n in enemies) n.Home = _m.Pos;
        }
        Publish(false);
    }

    private static List<ForgeNpc> HostileNpcs() {
        var list = new List<ForgeNpc>();
        var mgr = NpcManager.Instance;
        if (mgr == null) return list;
        foreach (var n in mgr.All) if (n != null && n.Hostile && n.St != ForgeNpc.State.Dead) list.Add(n);
        return list;
    }

    private static void DefendTick(ObjectiveRules r, List<ForgeNpc> enemies, float dt) {
        var zone = DefendZone;
        if (zone == null) return;
        // An enemy counts if either its centre or its transform position is inside the zone.
        int here = enemies.Count(n => zone.Inside(n.Center) || zone.Inside(n.transform.position));
        if (here == 0) { if (_m.Status != StIdle) { _m.Status = StIdle; _dirty = true; } return; }
        _m.Status = StBlocked;
        // Damage scales with enemy count and elapsed time. With 3 enemies, Damage 2 and dt 0.1,
        // each tick removes 0.6 HP. HP is clamped at 0.
        _m.Hp = Mathf.Max(0, _m.Hp - here * r.Damage * dt);
        _dirty = true;
        if (_m.Hp <= 0 && _declaredRun != _m.Run) {
            _declaredRun = _m.Run;
            // Forced publish ignores the 0.2 s throttle, so clients receive the 0 HP state before
            // the defeat is declared.
            Publish(true);        // sofort veröffentlichen
            TeamLog.Info("Verteidigung gescheitert: Objekt zerstört.");
            if (!TeamMatch.DeclareWinner(TeamConfig.NoWinner, "objective")) _declaredRun = int.MinValue;
        }
    }

    private static void EscortTick(ObjectiveRules r, List<ForgeNpc> enemies, float dt) {
        // A route needs at least two waypoints to have a segment.
        if (Path.Count < 2 || _m.Status == StDone) return;

        // Ein Nicht-Gegner im Radius rollt ihn; ein Monster darin hält ihn an.
        bool roller = false;
        var chars = Character.AllCharacters;
        if (chars != null)
            foreach (var c in chars)
                if (c != null && c.IsPlayerControlled && TeamMatch.IsAlive(c) && !c.data.fullyPassedOut
                    && ((c.Center - _m.Pos).magnitude <= r.Radius)) { roller = true; break; }
        bool hostile = enemies.Any(n => (n.Center - _m.Pos).magnitude <= r.Radius);
        // A hostile in range outranks any player in range.
        int st = hostile ? StBlocked : (roller ? StMoving : StIdle);
        if (st != _m.Status) { _m.Status = st; _dirty = true; }
        if (st != StMoving) return;

        // The travel distance for this tick is spent across segments, so one tick can pass several
        // waypoints. For example, Speed 3 and dt 0.1 give 0.3. On a segment of length 10 at T 0.5,
        // 5 units are left, so T becomes 0.53.
        float budget = r.Speed * dt;
        while (budget > 0 && _m.Segment < Path.Count - 1) {
            var a = Path[_m.Segment]; var b = Path[_m.Segment + 1];
            // Lengths are horizontal. The 0.01 floor avoids dividing by zero when two waypoints
            // share x and z.
            float len = Mathf.Max(0.01f, Vector3.Distance(Flat(a), Flat(b)));
            float left = (1f - _m.T) * len;
            if (budget < left) { _m.T += budget / len; budget = 0; }
            else { budget -= left; _m.Segment++; _m.T = 0; TeamLog.Info($"Eskorte: Wegpunkt {_m.Segment + 1}/{Path.Count} erreicht."); }
        }

        if (_m.Segment >= Path.Count - 1) {
            _m.Segment = Path.Count - 1; _m.T = 0; _m.Pos = Ground(Path[Path.Count - 1]);
            _m.Status = StDone; _m.Progress = 1f; _dirty = true;
            if (_declaredRun != _m.Run) {
                _declaredRun = _m.Run;
                Publish(true);
                TeamLog.Info("Eskorte geschafft: Wagen am Ziel.");
                // On arrival, team 0 is declared the winner.
                if (!TeamMatch.DeclareWinner(0, "objective")) _declaredRun = int.MinValue;
            }
        } else {
            var a = Path[_m.Segment]; var b = Path[_m.Segment + 1];
            // Interpolation is in 3D and then grounded, while Progress uses the horizontal
            // lengths.
            _m.Pos = Ground(Vector3.Lerp(a, b, _m.T));
            _m.Progress = TotalProgress();
            _dirty = true;
        }
    }

    /// <summary>
    /// Finished segments count in full and the current one by T. With segments of 10 and 30,
    /// Segment 1 and T 0.5, progress is (10 + 15) / 40 = 0.625.
    /// </summary>
    private static float TotalProgress() {
        float tot = 0, done = 0;
        for (int i = 0; i < Path.Count - 1; i++) {
            float len = Vector3.Distance(Flat(Path[i]), Flat(Path[i + 1]));
            tot += len;
            if (i < _m.Segment) done += len; else if (i == _m.Segment) done += len * _m.T;
        }
        return tot > 0 ? Mathf.Clamp01(done / tot) : 0;
    }

    private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);

    // Boden unter einem Punkt: der Treffer, der dem Punkt in der Höhe am nächsten liegt.
    private static Vector3 Ground(Vector3 p) {
        // Casts from 6 units above the point down 20 units, covering 6 above to 14 below. It hits
        // all layers and ignores triggers. With no usable hit, the point is returned unchanged.
        var hits = Physics.RaycastAll(p + Vector3.up * 6f, Vector3.down, 20f, ~0, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue; Vector3 res = p;
        foreach (var h in hits) {
            if (h.collider == null) continue;
            // Characters and NPCs are skipped so a body under the cart never lifts it.
            if (h.collider.GetComponentInParent<Character>() != null) continue;
            if (h.collider.GetComponentInParent<ForgeNpc>() != null) continue;
            // der Wagen selbst zählt nicht als Boden (sonst liefert der Strahl seine eigene Höhe)
            if (_cart != null && h.collider.transform.IsChildOf(_cart.transform)) continue;
            // The hit closest in height to the waypoint wins, not the highest one, so stacked
            // floors keep the cart near the route's own level.
            float d = Mathf.Abs(h.point.y - p.y);
            if (d < best) { best = d; res = h.point; }
        }
        return res;
    }

    // Zeit abgelaufen: die Verteidigung gewinnt, wenn das Objekt noch steht; die Eskorte verliert.
    internal static int TimeOutWinner(out string how) {
        if (Mode == "defend") {
            // Reads S, so any client can evaluate the outcome.
            bool held = S.Hp > 0;
            how = held ? $"Objekt gehalten ({S.Hp:0}/{S.MaxHp:0})" : "Objekt zerstört";
            return held ? 0 : TeamConfig.NoWinner;
        }
        how = $"Zeit abgelaufen – Wagen bei {S.Progress * 100f:0} %";
        // On escort timeout the result is always 16, whatever the progress; only the message
        // reports it.
        return 16;
    }

    private static void Publish(bool force) {
        float now = Time.unscaledTime;
        // Unforced calls need both a change and 0.2 s since the last publish. Forced calls skip
        // both checks but still restart the timer.
        if (!force && (!_dirty || now < _nextPublish)) return;
        _nextPublish = now + 0.2f; _dirty = false;
        // Layout is run, status, hp, maxHp, progress, x, y, z, segment, waypoint count, T.
        // ReadRoom requires at least 10 entries and treats T as optional.
        var data = new float[] { _m.Run, _m.Status, _m.Hp, _m.MaxHp, _m.Progress, _m.Pos.x, _m.Pos.y, _m.Pos.z, _m.Segment, Path.Count, _m.T };
        var d = new ExitGames.Client.Photon.Hashtable { { "pmf.mobj", data } };
        SessionState.SetRoom(d, null, null);
    }

    private static void ReadRoom() {
        object v = SessionState.RoomValue("pmf.mobj");
        if (ReferenceEquals(v, _readRef)) return;
        _readRef = v;
        var s = new State();
        // A missing or too short value leaves a default State with Run int.MinValue, which hides
        // the cart.
        if (v is float[] a && a.Length >= 10) {
            s.Run = (int)a[0]; s.Status = (int)a[1]; s.Hp = a[2]; s.MaxHp = a[3]; s.Progress = a[4];
            s.Pos = new Vector3(a[5], a[6], a[7]); s.Segment = (int)a[8]; if (a.Length >= 11) s.T = a[10];
        }
        _r = s;
    }

    // ------------------------------------------------------------- Wagen zeichnen
    private static void Draw() {
        // The cart is shown only during an active escort whose snapshot belongs to the current
        // room run.
        if (!(Active && Mode == "escort" && S.Run == SessionState.Room.Run)) { if (_cart != null) _cart.SetActive(false); return; }
        string prefab = Game?.ObjectiveR.Prefab ?? "";
        // The cart is rebuilt whenever the prefab name changes. A primitive cart is assembled when
        // no prefab is named or the clone returns null.
        if (_cart == null || _cartKey != prefab) {
            if (_cart != null) UnityEngine.Object.Destroy(_cart);
            _cartKey = prefab;
            _cart = !string.IsNullOrEmpty(prefab) ? VisualClone.FromPrefabName(prefab, "LorviNex_EscortCart") : null;
            if (_cart == null) {
                _cart = new GameObject("LorviNex_EscortCart");
                UnityEngine.Object.DontDestroyOnLoad(_cart);
                var wood = new Color(0.55f, 0.36f, 0.2f);
                MatchObjects.Part(_cart, PrimitiveType.Cube, new Vector3(0, 0.75f, 0), new Vector3(1.6f, 0.6f, 2.4f), wood);
                MatchObjects.Part(_cart, PrimitiveType.Cube, new Vector3(0, 1.15f, 0), new Vector3(1.4f, 0.3f, 2.2f), new Color(0.85f, 0.75f, 0.45f));
                // Four wheels at the corners, rotated 90° about z so each cylinder's axis lies
                // horizontal.
                foreach (var (x, z) in new[] { (-0.85f, -0.8f), (0.85f, -0.8f), (-0.85f, 0.8f), (0.85f, 0.8f) }) {
                    var wheel = new GameObject("Rad"); wheel.transform.SetParent(_cart.transform, false);
                    wheel.transform.localPosition = new Vector3(x, 0.4f, z);
                    wheel.transform.localRotation = Quaternion.Euler(0, 0, 90);
                    MatchObjects.Part(wheel, PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.8f, 0.08f, 0.8f), new Color(0.25f, 0.18f, 0.12f));
                }
            }
        }
        _cart.SetActive(true);
        var target = S.Pos;
        var cur = _cart.transform.position;
        var d = target - cur; d.y = 0;
        // The cart turns only when the horizontal gap exceeds 0.02 units (square root of 0.0004),
        // easing 15 % of the way per frame.
        if (d.sqrMagnitude > 0.0004f) _cart.transform.rotation = Quaternion.Slerp(_cart.transform.rotation, Quaternion.LookRotation(d.normalized, Vector3.up), 0.15f);
        // Beyond 10 units (100 squared) the cart jumps straight to the target. Otherwise it closes
        // a fraction of 6 × deltaTime per frame.
        _cart.transform.position = (target - cur).sqrMagnitude > 100f ? target : Vector3.Lerp(cur, target, Mathf.Clamp01(Time.deltaTime * 6f));
    }

    /// <summary>
    /// Clears state, path, master flag and cart. The tick and publish timers keep their values.
    /// </summary>
    internal static void Reset() {
        _m = new State(); _r = new State(); _readRef = null; _master = false; _declaredRun = int.MinValue;
        Path.Clear();
        if (_cart != null) { UnityEngine.Object.Destroy(_cart); _cart = null; }
    }

    [PmfBoot(120)]
    internal static void Boot(BootContext ctx) {
        // Attaches the runner to the boot host, or to a new persistent object when no host is
        // given.
        var host = ctx != null ? ctx.Host : null;
        if (host == null) { host = new GameObject("LorviNex_Objective"); UnityEngine.Object.DontDestroyOnLoad(host); }
        host.AddComponent<Runner>();
    }

    private sealed class Runner : MonoBehaviour {
        private float _warnAt;

        private void Update() {
            try {
                if (Active) {
                    if (PhotonNetwork.IsMasterClient) {
                        // On becoming master, the client continues from the room snapshot if it
                        // belongs to the current run. The path is rebuilt because only its
                        // waypoint count is published.
                        if (!_master) {
                            _master = true;
                            ReadRoom();
                            if (_r.Run == SessionState.Room.Run) {
                                _m = _r;
                                if (Mode == "escort") BuildPath();
                            }
                        }
                        // Elapsed time since the last tick is capped at 0.5 s, so a stall cannot
                        // move the cart or drain HP in one large step.
                        float el = Time.time - _nextTick;
                        if (el >= 0.1f) { _nextTick = Time.time; MasterTick(Mathf.Min(el, 0.5f)); }
                    } else { _master = false; ReadRoom(); }
                }
                // Draw runs even when the match is inactive, so the cart is hidden then.
                Draw();
            } catch (System.Exception e) {
                // Errors are logged at most once every 10 s.
                if (Time.unscaledTime < _warnAt) return;
                _warnAt = Time.unscaledTime + 10;
                TeamLog.Warn("Koop-Ziel: " + e.Message);
            }
        }
    }
}
}
