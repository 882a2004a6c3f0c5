/*
 * Decides whether a hit between two characters goes through under the team rules, and keeps a
 * short history of those decisions for diagnosis. Allows first notes every hit with MatchCombat.
 * It lets neutral effects, self-hits, non-player characters and ranked runs pass, then checks
 * push-only, spawn shield and round pause, and finally free-for-all or team membership through
 * TeamOf and KeyOf. AllowsHit wraps Allows so that in the push-only mutator a harmful hit can pass
 * as a pure push. Decided hits go through Record into a 64-slot ring that Recent reads, and
 * denials are logged at a limited rate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using ExitGames.Client.Photon;
using LorviNex.Teams;
using Photon.Realtime;
using UnityEngine;

namespace LorviNex.Net
{
    using Player = Photon.Realtime.Player;

    // Ein einziger Einstieg, der jeden Treffer zwischen Spielern gegen die Teamregeln prüft.
    internal static class TeamRules
    {
        const string RankedAssembly = "RankedPeak";
        const string RankedGateType = "RankedPeak.Services.RankedRunGate";
        /// <summary>
        /// Capacity of the decision ring; once 64 entries are held, each new one overwrites the
        /// oldest.
        /// </summary>
        const int RingSize = 64;
        /// <summary>
        /// An identical decision (same two characters, effect, path and outcome) repeated within
        /// half a second of game time is not recorded again.
        /// </summary>
        const float DedupSeconds = 0.5f;
        /// <summary>
        /// Denial log lines are spaced at least a quarter second apart in unscaled time; denials
        /// that fall in between are only counted.
        /// </summary>
        const float DenyLogGap = 0.25f;

        /// <summary>
        /// True only when the rules are switched on and no ranked run is active; the ranked case
        /// also writes the one-time info line.
        /// </summary>
        internal static bool Active
        {
            get
            {
                if (!TeamState.Current.Config.RulesOn) return false;
                // Gewertete Läufe: die Spielvariante setzt Friendly Fire selbst. Dann nichts sperren.
                if (RankedRun) { NoteRanked(); return false; }
                return true;
            }
        }

        /// <summary>
        /// _ringStart is the slot of the oldest entry and _ringCount is how many slots are filled,
        /// from 0 up to RingSize.
        /// </summary>
        static int _ringStart, _ringCount;
        static readonly (float t, string path, string attacker, string victim, Effect kind, bool allowed)[] Ring =
            new (float, string, string, string, Effect, bool)[RingSize];
        /// <summary>
        /// The last recorded decision, which Record uses to drop repeats; _lastTime starts at
        /// negative infinity so the first decision is never taken for a repeat.
        /// </summary>
        static int _lastA, _lastV;
        static string _lastPath;
        static Effect _lastKind;
        static bool _lastAllowed;
        static float _lastTime = float.NegativeInfinity;
        static float _lastDenyLog = float.NegativeInfinity;
        /// <summary>
        /// Number of denial lines held back since the last one written; it is appended to the next
        /// line and then reset.
        /// </summary>
        static int _denySuppressed;

        static Func<bool> _rankedGate;
        /// <summary>
        /// While _rankedSearched is false, the next RankedRun read searches the loaded assemblies
        /// again; _rankedNoted keeps the info line to a single time.
        /// </summary>
        static bool _rankedSearched, _rankedNoted;

        static TeamRules()
        {
            try
            {
                // Wird RankedPeak nachträglich geladen, beim nächsten Zugriff neu suchen.
                AppDomain.CurrentDomain.AssemblyLoad += (_, e) =>
                {
                    // Resetting the flag makes the next RankedRun read run FindRankedGate again;
                    // exceptions are swallowed so they do not propagate out of the load event.
                    try { if (e?.LoadedAssembly?.GetName().Name == RankedAssembly) _rankedSearched = false; }
                    catch { }
                };
            }
            catch { }
        }

        internal static int TeamOf(Player p)
        {
            // -1 means no known team; a null player maps to -1 without a lookup.
            return p == null ? -1 : TeamState.TeamOfKey(KeyOf(p));
        }

        internal static int TeamOf(Character c)
        {
            if (c == null) return -1;
            try
            {
                // Characters not controlled by a player have no team, and an exception while
                // reading the view or owner also yields -1.
                if (!c.IsPlayerControlled) return -1;
                // Uses the view field and falls back to photonView when it is null.
                var view = c.view != null ? c.view : c.photonView;
                var owner = view != null ? view.Owner : null;
                return owner == null ? -1 : TeamState.TeamOfKey(KeyOf(owner));
            }
            catch (Exception) { return -1; }
        }

        internal static int TeamOf(string userId) =>
            string.IsNullOrEmpty(userId) ? -1 : TeamState.TeamOfKey(userId);

        // Schlüssel eines Spielers: UserId, sonst die Eigenschaft "UserID", sonst die ActorNumber.
        internal static string KeyOf(Player p)
        {
            if (p == null) return null;
            var id = p.UserId;
            if (!string.IsNullOrEmpty(id)) return id;
            var ch = p.CustomProperties;
            if (ch != null && ch.TryGetValue("UserID", out var o) && o is string s && s.Length > 0) return s;
            // When neither id is set, the actor number gives a key such as "#5" for actor 5,
            // formatted with invariant culture so it does not depend on locale.
            return "#" + p.ActorNumber.ToString(CultureInfo.InvariantCulture);
        }

        internal static bool Allows(Character attacker, Character victim, Effect kind, string path)
        {
            // Beobachtung immer, auch wenn danach nichts entschieden wird.
            MatchCombat.NoteHit(attacker, victim, kind, path);
            // Neutral effects are let through without reaching the rule checks or Record.
            if (kind == Effect.Neutral) return true;
            if (attacker == null || victim == null || attacker == victim) return true;

            var cfg = TeamState.Current.Config;
            if (!cfg.RulesOn) return true;

            // KI und Umgebung: immer durch.
            bool ap, vp;
            // If reading either control flag throws, the hit is let through instead of being
            // judged.
            try { ap = attacker.IsPlayerControlled; vp = victim.IsPlayerControlled; }
            catch (Exception) { return true; }
            if (!ap || !vp) return true;

            // Gewertete Läufe (RankedPeak): die Spielvariante setzt Friendly Fire selbst. Da nichts anfassen.
            if (RankedRun) { NoteRanked(); return true; }

            bool allowed; string reason;
            // The checks run in this order and the first match wins; for example, a harmful hit on
            // a shielded victim while push-only is on is denied with the push-only reason, not the
            // spawn shield reason.
            if (kind == Effect.Harm && cfg.PushOnly) { allowed = false; reason = "Mutator „nur Stöße“"; }
            // Frisch Wiedergeborene sind geschützt.
            else if (kind == Effect.Harm && MatchCombat.Shielded(victim)) { allowed = false; reason = "Spawnschutz"; }
            else if (kind == Effect.Harm && MatchRounds.NoHarm) { allowed = false; reason = "Rundenpause (Vorbereitung/Rundenende)"; }
            else if (cfg.Mode == "ffa")
            {
                // In free-for-all every other player counts as an enemy, so no team lookup
                // happens.
                Enemies(cfg, kind, out allowed, out reason);
            }
            else
            {
                int ta = TeamOf(attacker), tv = TeamOf(victim);
                // Returning here skips Record, so such hits never appear in Recent.
                if (ta < 0 || tv < 0) return true;          // Team unbekannt – lieber durchlassen
                if (ta == tv)
                {
                    // Between teammates, help is always allowed and harm passes only while
                    // FriendlyFire is on.
                    allowed = kind != Effect.Harm || cfg.FriendlyFire;
                    reason = allowed ? "gleiches Team" : "gleiches Team, Friendly Fire aus";
                }
                else
                {
                    Enemies(cfg, kind, out allowed, out reason);
                }
            }

            // Only decided hits reach Record; every early return above leaves the ring and the log
            // untouched.
            Record(path, attacker, victim, kind, allowed, reason);
            return allowed;
        }

        // Schaden an Gegnern ist während der Schonzeit gesperrt, Hilfe hängt an "Gegnern helfen".
        static void Enemies(TeamConfig cfg, Effect kind, out bool allowed, out string reason)
        {
            // Harm against enemies is denied while TeamState.InGrace is set; any other non-neutral
            // effect follows HelpEnemies.
            if (kind == Effect.Harm)
            {
                allowed = !TeamState.InGrace;
                reason = allowed ? "Gegner" : "Gegner, Schonzeit läuft";
                return;
            }
            allowed = cfg.HelpEnemies;
            reason = allowed ? "Gegner" : "Gegner, „Gegnern helfen“ ist aus";
        }

        // Wie Allows, wandelt aber im Nur-Stöße-Mutator einen Schadenstreffer in einen reinen Stoss um.
        // pushOnly sagt dem Aufrufer, dass der Treffer ohne Schaden durchgeht.
        internal static bool AllowsHit(Character attacker, Character victim, Effect kind, string path, out bool pushOnly)
        {
            pushOnly = false;
            try
            {
                // RankedRun is consulted only when all earlier conditions hold, so the reflection
                // search is not triggered by ordinary hits.
                if (kind == Effect.Harm && attacker != null && victim != null
                    && attacker != victim && TeamState.Current.Config.PushOnly
                    && attacker.IsPlayerControlled && victim.IsPlayerControlled
                    && !RankedRun)
                {
                    // When spawn shield, grace time or round pause applies, the hit goes through
                    // Allows, which under push-only denies it and records the push-only reason.
                    if (MatchCombat.Shielded(victim) || TeamState.InGrace || MatchRounds.NoHarm)
                        return Allows(attacker, victim, kind, path);
                    // The hit is noted as neutral and never reaches Record, so it does not show up
                    // as a denial.
                    MatchCombat.NoteHit(attacker, victim, Effect.Neutral, path);
                    pushOnly = true;
                    return true;
                }
            }
            catch (Exception) { pushOnly = false; }
            return Allows(attacker, victim, kind, path);
        }

        internal static bool AllowsHit(Character attacker, Character victim, Effect kind, string path) =>
            AllowsHit(attacker, victim, kind, path, out _);

        // Diagnose: die letzten Entscheidungen samt Pfad.
        internal static IReadOnlyList<(float t, string path, string attacker, string victim, Effect kind, bool allowed)> Recent
        {
            get
            {
                // Copies the ring oldest first; with _ringStart 3 and 64 entries, slot 3 comes
                // first and slot 2 last.
                var list = new List<(float, string, string, string, Effect, bool)>(_ringCount);
                for (int i = 0; i < _ringCount; i++) list.Add(Ring[(_ringStart + i) % RingSize]);
                return list;
            }
        }

        static void Record(string path, Character a, Character v, Effect kind, bool allowed, string reason)
        {
            float now = Time.time;
            int ia = a.GetInstanceID(), iv = v.GetInstanceID();
            path = path ?? "";
            // Only a repeat within DedupSeconds is dropped; if game time has gone backwards, the
            // difference is negative and the entry is recorded anyway.
            if (ia == _lastA && iv == _lastV && kind == _lastKind && allowed == _lastAllowed &&
                string.Equals(path, _lastPath, StringComparison.Ordinal) && now - _lastTime >= 0f && now - _lastTime < DedupSeconds)
                return;
            _lastA = ia; _lastV = iv; _lastKind = kind; _lastAllowed = allowed; _lastPath = path; _lastTime = now;
            var entry = (now, path, Label(a), Label(v), kind, allowed);
            // Until the ring is full, entries go after the last filled slot; after that the oldest
            // slot is overwritten and the start moves on, so after 65 records the start is 1 and
            // the first record is gone.
            if (_ringCount < RingSize) Ring[(_ringStart + _ringCount++) % RingSize] = entry;
            else { Ring[_ringStart] = entry; _ringStart = (_ringStart + 1) % RingSize; }

            if (allowed) return;
            float unscaled = Time.unscaledTime;
            // Example: distinct denials at 0.0, 0.1 and 0.2 seconds write one line and count two;
            // a denial at 0.3 writes a line ending with "+2".
            if (unscaled - _lastDenyLog < DenyLogGap) { _denySuppressed++; return; }
            var sup = _denySuppressed > 0 ? $" (+{_denySuppressed} weitere seit der letzten Zeile)" : "";
            _denySuppressed = 0; _lastDenyLog = unscaled;
            TeamLog.Trace($"gesperrt: {path} {kind} {entry.Item3} → {entry.Item4} ({reason}){sup}.");
        }

        static string Label(Character c)
        {
            // The name falls back from characterName to the owner's nickname to the Unity object
            // name, and a positive actor number is appended, as in "Name (#3)"; on failure it
            // keeps whatever name was found, or "?".
            string name = null; int actor = 0;
            try
            {
                name = c.characterName;
                var o = c.view != null ? c.view.Owner : null;
                if (o != null) { actor = o.ActorNumber; if (string.IsNullOrEmpty(name)) name = o.NickName; }
                if (string.IsNullOrEmpty(name)) name = c.name;
            }
            catch (Exception) { name = name ?? "?"; }
            return actor > 0 ? $"{name} (#{actor.ToString(CultureInfo.InvariantCulture)})" : name ?? "?";
        }

        internal static bool RankedRun
        {
            get
            {
                // The search runs on first use and again after each load of the ranked assembly.
                if (!_rankedSearched) FindRankedGate();
                var gate = _rankedGate;
                if (gate == null) return false;
                try { return gate(); }
                catch (Exception e)
                {
                    // With the delegate cleared and _rankedSearched still true, later reads return
                    // false without retrying until the ranked assembly loads again.
                    _rankedGate = null;
                    TeamLog.Warn("RankedPeak-Abfrage fehlgeschlagen – Teamregeln gelten wieder: " + e.Message);
                    return false;
                }
            }
        }

        // RankedPeak liegt in einer eigenen Assembly: geladene Assemblies durchsuchen und einmal auflösen.
        static void FindRankedGate()
        {
            // The flag is set before searching so that a failed or empty search is not repeated on
            // every read.
            _rankedSearched = true; _rankedGate = null;
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    string name;
                    try { name = asm.GetName().Name; } catch { continue; }
                    if (name != RankedAssembly) continue;
                    var prop = asm.GetType(RankedGateType, throwOnError: false)?
                        .GetProperty("IsRankedRun", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    var get = prop?.GetGetMethod(nonPublic: true);
                    // The getter must be parameterless and return bool; otherwise it could not be
                    // bound as Func<bool>.
                    if (get == null || get.ReturnType != typeof(bool) || get.GetParameters().Length != 0)
                    {
                        TeamLog.Warn($"RankedPeak gefunden, aber ohne {RankedGateType}.IsRankedRun – gewertete Läufe werden nicht erkannt.");
                        return;
                    }
                    // Binding the static getter to a delegate means later RankedRun reads call it
                    // directly instead of going through reflection.
                    _rankedGate = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), get);
                    TeamLog.Trace("RankedPeak erkannt – in gewerteten Läufen sind die Teamregeln aus.");
                    return;
                }
            }
            catch (Exception e) { TeamLog.Warn("RankedPeak suchen: " + e.Message); }
        }

        static void NoteRanked()
        {
            if (_rankedNoted) return;
            _rankedNoted = true;
            TeamLog.Info("Gewerteter RankedPeak-Lauf – Teamregeln und Friendly-Fire-Schutz sind aus.");
        }
    }
}
