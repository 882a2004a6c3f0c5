/*
 * Answers two bridge commands about the shared loading phase of a multiplayer run. "load.state"
 * takes one LoadSync status snapshot and the live ForgeLoad build values. It turns them into a
 * single JSON reply: the peers still awaited, all peers, the last release and its history, the
 * release rules and deadlines, and a list of explanatory notes. "load.release" works only on the
 * Photon master client in a room; it calls LoadSync.ReleaseCore with a reason taken from the
 * optional "why" parameter, then reads a fresh snapshot to report the outcome. Negative numbers
 * from LoadSync and ForgeLoad mean "unknown or not applicable" and are sent as JSON null
 * throughout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using LorviNex.Generation;
using LorviNex.Net;

namespace LorviNex.Bridge
{
    /// <summary>
    /// Lade-Zustand der Mitspieler als Brücken-Befehl. Die Daten kommen aus <c>LoadSync</c> und
    /// <c>ForgeLoad</c>.
    /// </summary>
    internal static class LoadBridge
    {
        /// <summary>
        /// Der Warte-Zustand: wer baut gerade wie viel, wer fehlt, welche Phase, welche Regel und welche Frist.
        /// </summary>
        [BridgeMethod("load.state")]
        static void LoadState(JObject p, EditorBridge.Job job)
        {
            // All s.* values below come from this one Status() call, while every ForgeLoad value
            // is read directly where it is used.
            var s = LoadSync.Status();
            // Hinweise, was dieser Rechner gerade tut und warum der Lauf (noch) nicht spawnt
            var notes = new JArray();

            // die wartenden Mitspieler – auf dem Host die ausstehenden, auf einem Mitspieler alle
            // PMF-Teilnehmer, die noch nicht fertig gebaut haben
            var waiting = new JArray();
            foreach (var x in s.Players)
            {
                // On the host the list follows the Awaited flag. A client has no such flag, so it
                // lists remote peers that have the mod, are active and have not finished building;
                // the host itself counts if it is still building.
                bool wants = s.Master ? x.Awaited : !x.IsLocal && x.HasMod && !x.Inactive && !x.Built;
                if (!wants) continue;
                // Load is reported only when the peer has been heard and the value is not
                // negative, otherwise null; a negative GraceLeft likewise becomes null.
                waiting.Add(new JObject
                {
                    ["actor"] = x.Actor,
                    ["name"] = x.Name,
                    ["state"] = LoadSync.StateCode(x.State),
                    ["load"] = x.Heard && x.Load >= 0 ? (JToken)x.Load : JValue.CreateNull(),
                    ["graceLeftSec"] = x.GraceLeft >= 0 ? Num(x.GraceLeft) : JValue.CreateNull(),
                });
            }

            // alle Teilnehmer, damit sich die Synchro nachvollziehen lässt
            var players = new JArray();
            // Unlike the waiting list, this one is unfiltered and includes the local peer, with
            // the full detail from PeerJson.
            foreach (var x in s.Players) players.Add(PeerJson(x));

            // die letzten Freigaben
            var history = new JArray();
            // Entries keep the order in which LoadSync.History yields them.
            foreach (var r in LoadSync.History) history.Add(ReleaseJson(r));

            // A negative ETA means no estimate and is sent as null; progress keeps three decimals,
            // the longest slice none.
            float eta = ForgeLoad.EtaSeconds;
            // In the sync block, phase is null outside a room, and startTogether.effective is set
            // only for a master in a room: then it is true exactly when NoWait is null, meaning no
            // reason to skip waiting applies.
            var j = new JObject
            {
                ["busy"] = ForgeLoad.Busy,
                ["deferred"] = ForgeLoad.Deferred,
                ["stage"] = ForgeLoad.StageDe ?? "",
                ["stageEn"] = ForgeLoad.StageEn ?? "",
                ["detail"] = ForgeLoad.Detail ?? "",
                ["progress"] = Num(ForgeLoad.Progress, 3),
                ["eta"] = eta >= 0 ? Num(eta) : JValue.CreateNull(),
                ["frames"] = s.Frames,
                ["longestSliceMs"] = Num(s.LongestFrameMs, 0),
                ["buildSec"] = Num(s.BuildSec),
                ["measuring"] = s.Measuring,
                ["holdSpawn"] = ForgeLoad.HoldSpawn,
                ["waitingForPlayers"] = ForgeLoad.WaitingForPlayers,
                ["waiting"] = waiting,
                ["sync"] = new JObject
                {
                    ["role"] = s.Role,
                    ["inRoom"] = s.InRoom,
                    ["offline"] = s.Offline,
                    ["master"] = s.Master,
                    ["inIsland"] = s.InIsland,
                    ["pmf"] = s.IsPmf,
                    ["phase"] = s.InRoom ? s.Phase.ToString() : null,
                    ["run"] = s.Run,
                    ["trackedRun"] = s.TrackedRun,
                    ["t0"] = s.HasT0 ? (JToken)s.T0 : JValue.CreateNull(),
                    ["released"] = s.Released,
                    ["releaseSent"] = s.ReleaseSent,
                    ["ownDone"] = s.OwnDone,
                    ["ownDoneAgoSec"] = s.OwnDoneAgo >= 0 ? Num(s.OwnDoneAgo) : JValue.CreateNull(),
                    // Freigabe-Regeln – die Schalter aus Konfiguration und Raum und was sie gerade bedeuten
                    ["startTogether"] = new JObject
                    {
                        ["config"] = s.ConfigStartTogether,
                        ["map"] = s.MapStartTogether.HasValue ? (JToken)s.MapStartTogether.Value : JValue.CreateNull(),
                        ["mapBase"] = s.MapBaseStartTogether,
                        ["mapKnown"] = s.MapKnown,
                        // wirkt auf DIESEM Rechner nur als Master mit Raum
                        ["effective"] = s.Master && s.InRoom ? (JToken)(s.NoWait == null) : JValue.CreateNull(),
                        ["noWait"] = s.NoWait,
                        ["noWaitText"] = s.NoWaitText,
                    },
                    ["timeoutSec"] = Num(s.TimeoutSec, 0),
                    ["graceSec"] = Num(s.GraceSec, 0),
                    ["maxHoldSec"] = Num(s.MaxHoldSec, 0),
                    ["waitedSec"] = s.WaitedSec >= 0 ? Num(s.WaitedSec) : JValue.CreateNull(),
                    ["remainingSec"] = s.RemainingSec >= 0 ? Num(s.RemainingSec) : JValue.CreateNull(),
                    ["holdSec"] = s.HoldSec >= 0 ? Num(s.HoldSec) : JValue.CreateNull(),
                    ["footer"] = s.Footer,
                    ["players"] = players,
                },
                ["lastRelease"] = ReleaseJson(LoadSync.LastRelease),
                ["history"] = history,
            };

            // The notes are chosen by a chain checked in order: room, pmf layer, phase Loading,
            // then host or client. Only the first matching case adds a note, so a host in a phase
            // other than Loading never gets the waiting message.
            if (!s.InRoom)
                notes.Add("Nicht in einem Photon-Raum – kein gemeinsamer Start. Solo (menu.solo) ist ein Offline-" +
                          "Raum und gibt nach dem Aufbau sofort frei.");
            else if (!s.IsPmf)
                notes.Add("Raum ohne pmf.v – der Host hat keine LorviNex-Mehrspieler-Schicht; es gibt " +
                          "keine Phase und keine Freigabe.");
            else if (s.Phase != SessionPhase.Loading)
                notes.Add($"Phase {s.Phase}: kein Aufbau läuft – gewartet wird nur in Phase Loading (nach dem " +
                          "Abflug bis zur Freigabe).");
            else if (s.Master)
            {
                // Host cases in order: already released (sent, or a send still pending), own build
                // still running, a NoWait reason present, otherwise real waiting. F prints "?" for
                // a negative waited or remaining time.
                if (s.Released)
                    notes.Add(s.ReleaseSent
                        ? $"Lauf {s.Run} ist freigegeben (Echo steht ggf. noch aus)."
                        : $"Lauf {s.Run} ist freigegeben, aber noch nicht gesendet – neuer Versuch jede " +
                          "Sekunde.");
                else if (!s.OwnDone)
                    notes.Add("Eigener Aufbau läuft noch – die Frist (sync.timeoutSec) beginnt mit seinem Ende." +
                              (ForgeLoad.WaitingForPlayers ? " Vorhalt aktiv: der Host spawnt nicht, bevor " +
                               "freigegeben ist." : ""));
                else if (s.NoWait != null)
                    notes.Add("Kein Warten (" + s.NoWaitText + ") – die Freigabe folgt im nächsten Takt.");
                else
                    notes.Add($"Host wartet seit {F(s.WaitedSec)} s auf {waiting.Count} Mitspieler, Freigabe " +
                              $"spätestens in {F(s.RemainingSec)} s (load.release gibt sofort frei).");
            }
            else
                notes.Add(s.OwnDone
                    ? "Eigener Aufbau fertig – warte auf die Freigabe des Hosts (pmf.state = Running)."
                    : "Eigener Aufbau läuft noch.");

            // Separate from the chain above, this can add a second note: spawn is held although
            // nothing is building, nothing is waiting, and the own build is done.
            if (ForgeLoad.HoldSpawn && !ForgeLoad.Busy && !ForgeLoad.WaitingForPlayers && s.OwnDone)
                notes.Add("holdSpawn ist an, obwohl weder gebaut noch gewartet wird – Halte-Bedingung in " +
                          "ForgeLoad prüfen (Höchstdauer [Load] MaxHoldSeconds).");

            // Notes are attached only now because the chain above runs after the reply object has
            // been built.
            j["notes"] = notes;
            job.Complete(j);
        }

        /// <summary>
        /// Den Lauf als <b>Host</b> freigeben (<see cref="LoadSync.ReleaseCore"/>) und danach den neuen Stand melden.
        /// </summary>
        [BridgeMethod("load.release")]
        static void LoadRelease(JObject p, EditorBridge.Job job)
        {
            // The guards ask Photon directly instead of a LoadSync snapshot, so a refusal reflects
            // the current connection.
            if (!PhotonNetwork.InRoom)
            {
                job.Fail("load.release: nicht in einem Photon-Raum – es gibt nichts freizugeben.");
                return;
            }

            // Clients are refused here, before ReleaseCore is ever called.
            if (!PhotonNetwork.IsMasterClient)
            {
                job.Fail("load.release: nur der Host (Photon-Master) gibt frei – dieser Rechner ist Client.");
                return;
            }

            string why = null;
            // "why" is optional; a token that cannot be cast to a string throws and is treated as
            // absent. For example, " test " gives the reason "bruecke: test", and a missing or
            // blank value gives "bruecke".
            try { why = p != null ? (string)p["why"] : null; } catch { why = null; }
            // A false result means no release happened; note carries LoadSync's explanation either
            // way.
            bool released = LoadSync.ReleaseCore(
                string.IsNullOrWhiteSpace(why) ? "bruecke" : "bruecke: " + why.Trim(), out string note);
            // The snapshot is taken after ReleaseCore so that run and phase show the state the
            // call left behind.
            var st = LoadSync.Status();
            job.Complete(new JObject
            {
                ["released"] = released,
                ["note"] = note,
                ["run"] = st.Run,
                ["phase"] = st.InRoom ? st.Phase.ToString() : null,
                ["release"] = released ? ReleaseJson(LoadSync.LastRelease) : JValue.CreateNull(),
            });
        }

        /// <summary>
        /// Progress is 1 for Built and Load/100 capped at 1 for Building with a known load, for
        /// example 45 -&gt; 0.45 and 130 -&gt; 1. Every other case gives -1, which is sent as null.
        /// </summary>
        static JObject PeerJson(LoadSync.Peer s)
        {
            float progress = s.State == LoadSync.PeerState.Built ? 1f
                : s.State == LoadSync.PeerState.Building && s.Load >= 0 ? Math.Min(1f, s.Load / 100f) : -1f;
            return new JObject
            {
                ["actor"] = s.Actor,
                ["name"] = s.Name,
                ["isLocal"] = s.IsLocal,
                ["isHost"] = s.IsHost,
                ["mod"] = s.HasMod,
                ["inactive"] = s.Inactive,
                ["state"] = LoadSync.StateCode(s.State),
                ["stateText"] = LoadSync.StateText(s),
                ["heard"] = s.Heard,
                ["built"] = s.Built,
                ["load"] = s.Load >= 0 ? (JToken)s.Load : JValue.CreateNull(),
                ["progress"] = progress >= 0 ? Num(progress, 2) : JValue.CreateNull(),
                // Awaited = der Host wartet (noch); GraceLeft = Restsekunden der Frist
                ["awaited"] = s.Awaited,
                ["graceLeftSec"] = s.GraceLeft >= 0 ? Num(s.GraceLeft) : JValue.CreateNull(),
                ["buildMs"] = s.BuildMs >= 0 ? (JToken)s.BuildMs : JValue.CreateNull(),
                ["builtAgoSec"] = s.BuiltAgo >= 0 ? Num(s.BuiltAgo) : JValue.CreateNull(),
            };
        }

        /// <summary>Die ausgewertete Freigabe (<see cref="LoadSync.ReleaseInfo"/>) für die Brücke – die Zahlen,
        /// auf denen die Entscheidung gefallen ist, und wer gefehlt hat.</summary>
        static JToken ReleaseJson(LoadSync.ReleaseInfo r)
        {
            // A null ReleaseInfo is sent as JSON null rather than an empty object; t0 is filled
            // only once the release was sent, and At uses the round-trip "o" format.
            if (r == null) return JValue.CreateNull();
            return new JObject
            {
                ["run"] = r.Run,
                ["room"] = r.Room,
                ["why"] = r.Why,
                ["whyText"] = r.WhyText,
                ["at"] = r.At.ToString("o", CultureInfo.InvariantCulture),
                ["waitedSec"] = r.WaitedSec >= 0 ? Num(r.WaitedSec) : JValue.CreateNull(),
                ["sent"] = r.Sent,
                ["t0"] = r.Sent ? (JToken)r.T0 : JValue.CreateNull(),
                ["missing"] = BriefList(r.Missing),
                ["ready"] = BriefList(r.Ready),
                ["noMod"] = BriefList(r.NoMod),
            };
        }

        /// <summary>
        /// Gives the short peer form used inside a release: identity, state code, heard load and
        /// build time.
        /// </summary>
        static JArray BriefList(List<LoadSync.Peer> peers)
        {
            var a = new JArray();
            // A null list yields an empty array, so missing, ready and noMod are always arrays.
            if (peers == null) return a;
            foreach (var x in peers)
                a.Add(new JObject
                {
                    ["actor"] = x.Actor,
                    ["name"] = x.Name,
                    ["state"] = LoadSync.StateCode(x.State),
                    ["load"] = x.Heard && x.Load >= 0 ? (JToken)x.Load : JValue.CreateNull(),
                    ["buildMs"] = x.BuildMs >= 0 ? (JToken)x.BuildMs : JValue.CreateNull(),
                });
            return a;
        }

        /// <summary>
        /// Rounds to the given number of decimals (one by default), for example 12.34 -&gt; 12.3;
        /// NaN and infinity become null because JSON cannot represent them.
        /// </summary>
        static JToken Num(float v, int digits = 1)
            => float.IsNaN(v) || float.IsInfinity(v) ? JValue.CreateNull() : (JToken)Math.Round(v, digits);

        /// <summary>
        /// Formats a number for note text with one decimal and invariant culture, so 7.26 -&gt;
        /// "7.3" with a point on every locale, and -1 -&gt; "?".
        /// </summary>
        static string F(float v) => v < 0 ? "?" : v.ToString("0.0", CultureInfo.InvariantCulture);
    }
}
