/*
 * Decides when a team round ends for each match engine and runs a per-player coin economy in which
 * the master client keeps the books. Tick dispatches on the engine name. It either checks scenario
 * flag conditions or a score limit, or hands off to the race, roles and objects evaluators; any
 * winner goes through TeamMatch.DeclareWinner. For money, the master holds the accounts in Mine
 * and publishes them as the room property "pmf.money", which every client mirrors into Read. A
 * purchase is sent as an event to the master, which checks it, debits the buyer and answers only
 * that buyer. A Runner component, attached at boot, drives syncing, master takeover and the HUD
 * pops every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Build;
using LorviNex.Format;
using LorviNex.Launch;
using LorviNex.Net;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Teams
{
    /// <summary>Enginespezifische Match-Wächter.</summary>
    internal static class MatchModes
    {
        /// <summary>Mindestlaufzeit der Runde, bevor Szenario-Bedingungen greifen.</summary>
        private const float ScenarioGrace = 2f;

        /// <summary>
        /// Returns true for the engines handled here (scenario, waves, race, roles, rounds,
        /// objective, assault, domination, combat when unlimited, and objects other than
        /// hotpotato). Going by the case comments, false leaves the round outcome to the game
        /// itself.
        /// </summary>
        internal static bool Tick(RoomSnapshot room, TeamConfig cfg)
        {
            switch (cfg.Engine)
            {
                // Szenario: Sieg und Niederlage entstehen aus Flag-Bedingungen.
                case "scenario": EvaluateScenario(room, cfg); return true;
                // These engines return true but run no check in this method.
                case "waves": return true;
                // Klettern: nur im Teamspiel entscheidet das Spiel selbst.
                case "climb":     return !cfg.IsTeamPlay;
                // Arena: nur unbegrenzt mit Punktelimit, sonst kommt die Runde aus dem Spiel.
                case "combat":
                    // Combat is checked against the score limit only when it is unlimited.
                    // Otherwise false is returned and the game decides the round.
                    if (cfg.Game.Combat.Unlimited) { EvaluateScoreLimit(cfg); return true; }
                    return false;
                // Domination: Punktelimit
                case "domination": EvaluateScoreLimit(cfg); return true;
                case "assault": return true;
                // Rennen: Zielmarken erkennen
                case "race": MatchRace.Evaluate(room, cfg); return true;
                // Rollen: je Runde
                case "roles": MatchRoles.Evaluate(room, cfg); return true;
                case "rounds": return true;
                case "objective": return true;
                // Objektmodi: Hotpotato regelt sich selbst, Rettung zählt Überlebende, sonst Punktelimit.
                case "objects":
                    // Ordinary string equality is used, so the mode name must match exactly,
                    // including case.
                    if (cfg.Game.Mode == "hotpotato") return false;   // die Rolle tickt selbst (MatchObjects), kein Punktelimit noetig
                    if (cfg.Game.Mode == "rescue") { MatchObjects.Evaluate(room, cfg); return true; }
                    EvaluateScoreLimit(cfg);
                    return true;
            }
            // Unknown or null engine names fall through to here.
            return false;
        }

        /// <summary>Szenario: zuerst die Niederlage (`Lose`), dann der Sieg (`Win`). Fehlt die Siegbedingung,
        /// endet die Runde nur über Zeitlimit oder wie im Spiel.</summary>
        private static void EvaluateScenario(RoomSnapshot room, TeamConfig cfg)
        {
            // Once a winner exists, a later flag change can no longer change the result.
            if (TeamState.Winner >= 0) return;
            // No flag is checked until the round has run for ScenarioGrace (2 s).
            if (TeamMatch.RoundElapsed(room) < ScenarioGrace) return;   // erst nach der Mindestlaufzeit
            ScenarioRules sc = cfg.Game?.ScenarioR;
            if (sc == null) return;
            // Verlust zuerst: gilt die Lose-Bedingung, endet die Runde ohne Sieger.
            if (!string.IsNullOrWhiteSpace(sc.Lose) && ForgeFlagGate.CheckStrict(sc.Lose))
            {
                TeamLog.Info($"Szenario verloren: „{sc.Lose}“ gilt.");
                // A loss is declared through NoWinner rather than a team index. Lose is checked
                // before Win, so when both conditions hold on the same tick the round is lost.
                TeamMatch.DeclareWinner(TeamConfig.NoWinner, "scenario");
                return;
            }
            if (string.IsNullOrWhiteSpace(sc.Win))
            {
                // _scenarioWarnRun stores the run already warned about, so the warning is logged
                // once per run and not on every tick.
                if (_scenarioWarnRun != room.Run) { _scenarioWarnRun = room.Run; TeamLog.Warn("Szenario ohne Siegbedingung (game.scenario.win leer) – die Runde endet nur über Zeitlimit oder wie im Spiel."); }
                return;
            }
            if (!ForgeFlagGate.CheckStrict(sc.Win)) return;
            TeamLog.Info($"Szenario gewonnen: „{sc.Win}“ gilt.");
            // A win always goes to side 0.
            TeamMatch.DeclareWinner(0, "scenario");
        }

        /// <summary>Effektives Rundenzeitlimit inklusive Zonen-Bonus; 0 = kein Limit.</summary>
        internal static float TimeLimitOf(TeamConfig cfg)
            => cfg.TimeLimit <= 0f ? 0f : cfg.TimeLimit + MatchZones.TimeBonus;

        /// <summary>Erreicht ein Team das Punktelimit, gewinnt es.</summary>
        private static void EvaluateScoreLimit(TeamConfig cfg)
        {
            // Example: a gungame ladder of 10 entries with KillPoints 0 gives 10 × Max(1, 0) = 10;
            // with KillPoints 2 it gives 20. Other modes use ScoreLimit as it is.
            int limit = cfg.Game.Combat.ScoreLimit;
            // Gungame: das Limit ergibt sich aus der Leiter-Länge.
            if (cfg.Game.Mode == "gungame" && cfg.Game.Combat.Ladder != null)
                limit = cfg.Game.Combat.Ladder.Count * Math.Max(1, cfg.Game.Combat.KillPoints);
            // A limit of 0 or less means no score limit is checked.
            if (limit <= 0 || TeamState.Winner >= 0) return; // unbegrenzt → Zeitlimit entscheidet
            int leader = ScoreLeader(out int best, out bool tie);
            // A tie or a total of zero yields NoWinner, so a tied lead never ends the round, even
            // when both sides are past the limit.
            if (leader == TeamConfig.NoWinner || best < limit) return;
            TeamLog.Info($"Punktelimit {limit} erreicht: {TeamState.LogName(leader)} mit {best}.");
            TeamMatch.DeclareWinner(leader, "score");
        }

        /// <summary>Führende Seite nach Punkten; bei Gleichstand oder ohne Punkte 16.</summary>
        internal static int ScoreLeader(out int best, out bool tie)
        {
            // best starts at 0, so a side only leads with a positive total.
            best = 0; tie = false;
            int bestTeam = TeamConfig.NoWinner;
            foreach (var kv in MatchScore.SideTotals())
            {
                // A strictly higher total clears an earlier tie. Example: totals 5, 5, 7 give tie
                // true after the second entry, then team 2 leads with 7 and tie false. Totals 7,
                // 5, 7 end with tie true.
                if (kv.Value > best) { best = kv.Value; bestTeam = kv.Key; tie = false; }
                else if (kv.Value == best && best > 0) tie = true;
            }
            // The result does not depend on the order of entries, except which team's key is kept
            // when totals are equal.
            return !tie && best > 0 ? bestTeam : TeamConfig.NoWinner;
        }

        /// <summary>
        /// Starts at int.MinValue so the first run always counts as new.
        /// </summary>
        private static int _scenarioWarnRun = int.MinValue;
    }

    /// <summary>Spieler-Währung: bei Rundenstart `money.start` Coins je Spieler; Gegner-Abschuss gutschreiben
    /// (`money.kill`). Kauf: Anfrage an den Master -> Master prueft, bucht, antwortet privat.</summary>
    internal static class MatchMoney
    {
        /// <summary>
        /// Every money message travels under this one event code. The first array element (EvBuy or
        /// EvBuyResult) tells the request and the result apart.
        /// </summary>
        private const byte EvPurchase = 176;
        private const byte EvBuy = 8, EvBuyResult = 9;
        /// <summary>
        /// Mine is only authoritative when this client is master and _master is set. Read is
        /// rebuilt from the room property on every client.
        /// </summary>
        private static readonly Dictionary<int, int> Mine = new Dictionary<int, int>();   // Master: Actor -> Coins
        private static readonly Dictionary<int, int> Read = new Dictionary<int, int>();   // alle: gespiegelt
        /// <summary>
        /// Holds the room value last read, compared by reference, so ReadRoom rebuilds Read only
        /// when a new object arrives.
        /// </summary>
        private static object _readRef;
        private static bool _dirty;
        /// <summary>
        /// A switch from false to true means this client has just become master and must take over
        /// the published accounts.
        /// </summary>
        private static bool _master;                  // zuletzt: Master-Rolle aktiv (Abgabe = Kontenwechsel)
        private static int _initRun = int.MinValue;
        private static float _nextPublish;
        private static Npc.ForgeInteract _pending;
        private static float _pendingAt;

        /// <summary>
        /// Any exception during the check counts as inactive, so none of the money calls throws
        /// from here.
        /// </summary>
        internal static bool Active
        {
            get { try
                {
                    // nur ein Geldspiel mit aktiver Runde (nie beim Bauen)
                    var g = TeamState.Config.Game;
                    return g != null && g.HasMoney && PhotonNetwork.InRoom
                        && SessionState.Room.Phase == SessionPhase.Running
                        && LaunchPlan.FlightMode != "edit";
                } catch { return false; } }
        }

        /// <summary>
        /// When the game has no money rules, a fresh default MoneyRules is built on each access.
        /// </summary>
        private static MoneyRules Rules => TeamState.Config.Game?.MoneyRules ?? new MoneyRules();

        /// <summary>Coins eines Spielers (gespiegelt; der Master ist maßgebend).</summary>
        internal static int Of(int actor) => (PhotonNetwork.IsMasterClient && _master ? Mine : Read).TryGetValue(actor, out int v) ? v : 0;
        /// <summary>
        /// The value is 0 when no local player exists, for example outside a room.
        /// </summary>
        internal static int LocalMoney => PhotonNetwork.LocalPlayer == null ? 0 : Of(PhotonNetwork.LocalPlayer.ActorNumber);

        // ---------- Master (Buchführung) ----------
        /// <summary>Startgeld je Runde; Spieler ohne Konto erhalten es nachträglich. Veröffentlicht wird nur bei
        /// Änderung.</summary>
        private static void MasterTick()
        {
            var room = SessionState.Room;
            if (!StartCountdown.MatchStarted(room, out _)) return;
            // On a new run every account is wiped, so each player gets the starting money again.
            if (_initRun != room.Run)
            {
                _initRun = room.Run;
                Mine.Clear();
                TeamLog.Info($"Geld: Startgeld {Rules.Start} für alle.");
            }
            // Players who have no account yet, such as late joiners, get Start capped at Max.
            // Example: Start 500 and Max 300 give 300.
            foreach (var p in PhotonNetwork.PlayerList) if (p != null && !Mine.ContainsKey(p.ActorNumber))
                { Mine[p.ActorNumber] = Mathf.Min(Rules.Start, Rules.Max); _dirty = true; }
            Publish(false);
        }

        /// <summary>Gutschrift oder Abbuchung für einen Spieler (Master).</summary>
        internal static void Award(int actor, int amount, string why)
        {
            // Only the master books money, and only while money is active. Zero amounts and
            // negative actor numbers are ignored.
            if (!PhotonNetwork.IsMasterClient || !Active || amount == 0 || actor < 0) return;
            int old = Mine.TryGetValue(actor, out int cur) ? cur : 0;
            // The balance is clamped to the range 0 to Max. Example: 90 + 20 with Max 100 gives
            // 100, and 10 - 30 gives 0.
            int neu = Mathf.Clamp(old + amount, 0, Rules.Max);
            // An amount that is fully absorbed by the clamp leaves the account unchanged and does
            // not mark it for publishing.
            if (neu == old) return;
            Mine[actor] = neu; _dirty = true;
            Plugin.Trace($"[Forge/Teams] Geld #{actor}: {old} → {neu} ({why}).");
        }

        /// <summary>Kill-Prämie für den Schützen.</summary>
        internal static void OnKill(int killerActor)
        {
            if (Active) Award(killerActor, Rules.Kill, "Abschuss");
        }

        /// <summary>Prämie an jeden Spieler eines Teams.</summary>
        internal static void AwardTeam(int team, int amount, string why)
        {
            if (!PhotonNetwork.IsMasterClient || !Active) return;
            foreach (var p in PhotonNetwork.PlayerList)
                if (p != null && TeamRules.TeamOf(p) == team) Award(p.ActorNumber, amount, why);
        }

        // ---------- Synchronisierung ----------
        private static void Publish(bool force)
        {
            float now = Time.unscaledTime;
            // Unless forced, a publish needs a change and at least 0.25 s since the last one. A
            // forced call also resets the throttle.
            if (!force && (!_dirty || now < _nextPublish)) return;
            _nextPublish = now + 0.25f;
            _dirty = false;
            var h = new ExitGames.Client.Photon.Hashtable();
            // The whole account table is sent every time, keyed by actor number.
            foreach (var kv in Mine) h[kv.Key] = kv.Value;
            SessionState.SetRoom(new ExitGames.Client.Photon.Hashtable { ["pmf.money"] = h });
        }
        private static void ReadRoom()
        {
            var rv = SessionState.RoomValue("pmf.money");
            // An unchanged reference means the property was not replaced, so Read is kept as it
            // is.
            if (rv == _readRef) return;
            _readRef = rv; Read.Clear();
            if (rv is ExitGames.Client.Photon.Hashtable h)
                foreach (System.Collections.DictionaryEntry kv in h)
                    try { Read[Convert.ToInt32(kv.Key, System.Globalization.CultureInfo.InvariantCulture)] = Convert.ToInt32(kv.Value, System.Globalization.CultureInfo.InvariantCulture); } catch { }
        }

        // ---------- Kauf ----------
        internal static int PriceOf(InteractSpec spec)
            => spec == null || !spec.Price.HasValue || spec.Price.Value <= 0 || !Active ? 0 : spec.Price.Value;

        /// <summary>Anfrage stellen (lokal): "busy", "denied" oder "pending".</summary>
        internal static string RequestBuy(Npc.ForgeInteract target, int price)
        {
            // A request less than 3 s old blocks a new one. After that, a new request replaces the
            // old pending target.
            if (_pending && Time.unscaledTime - _pendingAt < 3f) return "busy";
            // This check uses the local mirrored balance. The master checks the balance again
            // before any debit.
            if (LocalMoney < price) return "denied";
            _pending = target; _pendingAt = Time.unscaledTime;
            int run = SessionState.Room.Run;
            // The master books its own purchase directly. Other clients send [EvBuy, run, price]
            // to the master.
            if (PhotonNetwork.IsMasterClient) MasterBuy(PhotonNetwork.LocalPlayer.ActorNumber, run, price);
            else PhotonNetwork.RaiseEvent(EvPurchase, new object[] { EvBuy, run, price }, new Photon.Realtime.RaiseEventOptions { Receivers = Photon.Realtime.ReceiverGroup.MasterClient }, ExitGames.Client.Photon.SendOptions.SendReliable);
            return "pending";
        }

        private static void MasterBuy(int actor, int run, int price)
        {
            // The request is refused for a stale run, a non-positive price, too little money or a
            // decided match.
            bool ok = Active && run == SessionState.Room.Run && price > 0 && Of(actor) >= price && TeamState.Winner < 0;
            // Publishing is forced so that buyers see the debit without waiting for the 0.25 s
            // throttle.
            if (ok) { Award(actor, -price, "Kauf"); Publish(true); }   // Abbuchen NUR bei Erfolg
            // The master's own result is handled locally. Other buyers get [EvBuyResult, run, ok,
            // price] sent only to them.
            if (actor == PhotonNetwork.LocalPlayer.ActorNumber) OnBuyResult(ok, price);
            else PhotonNetwork.RaiseEvent(EvPurchase, new object[] { EvBuyResult, run, ok, price }, new Photon.Realtime.RaiseEventOptions { TargetActors = new[] { actor } }, ExitGames.Client.Photon.SendOptions.SendReliable);
        }

        private static void OnBuyResult(bool ok, int price)
        {
            // The pending target is cleared before use. A result that arrives after Reset or after
            // a replacement therefore acts on whatever is pending now, or on nothing.
            var p = _pending; _pending = null;
            if (p == null) return;
            if (!ok) { Npc.ForgeInteractUi.Say("Zu wenig Geld.", "Not enough money.", true); return; }
            Npc.ForgeInteractUi.Purchased(p); TeamLog.Info($"Gekauft für {price}: {p.DisplayName}.");
        }

        // ---------- Ereignis ----------
        internal static bool Handles(byte kind) => kind == EvBuy || kind == EvBuyResult;
        internal static void OnEvent(byte kind, object[] d, int sender)
        {
            // The run number is read from d[1] for both kinds of message, before the length check.
            int run = Convert.ToInt32(d[1], System.Globalization.CultureInfo.InvariantCulture);
            // Buy requests are handled only on the master client. Elsewhere they fall through and
            // are ignored.
            if (kind == EvBuy && d.Length >= 3 && PhotonNetwork.IsMasterClient) { MasterBuy(sender, run, Convert.ToInt32(d[2], System.Globalization.CultureInfo.InvariantCulture)); return; }
            if (kind == EvBuyResult && d.Length >= 4)
            {
                var host = PhotonNetwork.MasterClient;
                // When the master is unknown (null), the result is accepted from any sender.
                if (host != null && sender != host.ActorNumber) return;   // gefälschtes Ergebnis vom Nicht-Master verwerfen
                // Any non-bool value in d[2] counts as a refused purchase.
                bool ok = d[2] is bool b && b;
                OnBuyResult(ok, Convert.ToInt32(d[3], System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        internal static void Reset()
        {
            Mine.Clear(); Read.Clear(); _readRef = null; _initRun = int.MinValue;
            _master = false;
            // Setting _shownMoney to int.MinValue keeps the next balance read from being shown as
            // a gain or loss pop.
            _pending = null; _shownMoney = int.MinValue; Pops.Clear();
        }

        // ---------- HUD ----------
        internal static readonly List<Pop> Pops = new List<Pop>();
        internal sealed class Pop { internal int Amount; internal float At; }
        private static int _shownMoney = int.MinValue;
        /// <summary>
        /// Update runs the money logic every frame: it takes over as master, ticks the books every
        /// 0.25 s or mirrors them, and records balance changes for the HUD.
        /// </summary>
        private sealed class Runner : MonoBehaviour
        {
            private float _warnAt, _next;   // Warnungen höchstens alle 10 s
            void Update()
            {
                try
                {
                    // While money is inactive the shown balance is forgotten, so re-activation
                    // produces no pop.
                    if (!Active) { _shownMoney = int.MinValue; return; }
                    // Beim Wechsel zur Master-Rolle die zuletzt veröffentlichten Konten übernehmen.
                    if (PhotonNetwork.IsMasterClient)
                    {
                        if (!_master)
                        {
                            _master = true;
                            ReadRoom();       // den zuletzt veröffentlichten Stand lesen...
                            Mine.Clear();     // ...und als eigene Konten übernehmen
                            foreach (var kv in Read) Mine[kv.Key] = kv.Value;
                            // When accounts were taken over, the current run is marked as started
                            // so MasterTick does not wipe them and pay the starting money again.
                            // With an empty table the run still counts as new.
                            if (Mine.Count > 0) _initRun = SessionState.Room.Run;   // bereits übernommen → kein erneutes Startgeld
                        }
                        if (Time.unscaledTime >= _next) { _next = Time.unscaledTime + 0.25f; MasterTick(); }
                    }
                    else { _master = false; ReadRoom(); }
                    int cur = LocalMoney;
                    // Each change pushes its difference to the front of Pops (for example 100 →
                    // 130 gives +30), and only the four newest are kept.
                    if (_shownMoney != int.MinValue && cur != _shownMoney)
                    { Pops.Insert(0, new Pop { Amount = cur - _shownMoney, At = Time.unscaledTime }); if (Pops.Count > 4) Pops.RemoveAt(4); }
                    _shownMoney = cur;
                }
                catch (Exception ex) { if (Time.unscaledTime < _warnAt) return; _warnAt = Time.unscaledTime + 10f; TeamLog.Warn("Geld: " + ex.Message); }
            }
        }

        // ---------- Boot ----------
        [PmfBoot(116)]
        internal static void Boot(BootContext ctx)
        {
            // The Runner attaches to the boot host when one exists. Otherwise it goes on a new
            // GameObject that survives scene loads.
            var host = ctx?.Host;
            if (host == null) { host = new GameObject("LorviNex_Money"); UnityEngine.Object.DontDestroyOnLoad(host); }
            host.AddComponent<Runner>();
        }
    }
}
