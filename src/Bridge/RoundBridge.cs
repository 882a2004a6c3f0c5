/*
 * Exposes round and match tools to the editor bridge as static handlers, each tagged with a
 * "round.*" name, taking an optional JSON parameter object and a job it must finish with exactly
 * one Complete or Fail. Most handlers check a precondition first, such as being in a room, being
 * the master client, having a local character or an active game mode, and fail early with a short
 * German message when it is not met. round.state only reads the shared static state of the team,
 * build and network modules into one JSON snapshot. The test handlers mostly set flags or
 * deadlines on those modules, or send Photon RPCs, and point to round.state for the visible
 * result, since the effect shows up later in the game loop.
 */
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;

namespace LorviNex.Bridge
{
    /// <summary>
    /// Rundenwerkzeug: aktuelle Runde beenden, Spielstand lesen, Testschalter und zurück zum Flughafen.
    /// </summary>
    internal static class RoundBridge
    {
        /// <summary>
        /// Forces the end screen for everyone; only the master client inside a room may trigger it,
        /// and it needs the local character because the RPC is sent through that character's
        /// PhotonView.
        /// </summary>
        [BridgeMethod("round.end")]
        static void EndRound(JObject p, EditorBridge.Job job)
        {
            // Both conditions are needed: outside a room there is no master, and a non-master
            // client is refused so only the host can end the round.
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient)
            { job.Fail("Nur der Host in einem Raum."); return; }
            // The local character exists only on the island scene, so calling this in the airport
            // or menu fails here instead of throwing on the null PhotonView.
            var ch = Character.localCharacter;
            if (ch == null) { job.Fail("Keine eigene Spielfigur (nur auf der Insel)."); return; }

            try
            {
                // RpcTarget.All runs the force-win RPC on every client including the sender, so
                // the host sees the end screen too; the follow-up step is round.airport, as the
                // hint says.
                ch.photonView.RPC("RPCEndGame_ForceWin", RpcTarget.All);
                Plugin.Log.LogInfo("[Forge/Brücke] round.end: Spielende ausgelöst (RPCEndGame_ForceWin an alle).");
                job.Complete(new JObject { ["started"] = true, ["hint"] = "Endbildschirm; danach round.airport." });
            }
            catch (System.Exception e) { job.Fail("Spielende fehlgeschlagen: " + e.Message); }
        }

        // ---- Spielmodus-Stand (nur Anzeige/Diagnose; liest, ändert nichts) ----
        [BridgeMethod("round.state")]
        static void State(JObject p, EditorBridge.Job job)
        {
            // Snapshot of the current mode for diagnosis: every section is built from static state
            // at call time, and sections whose module is inactive come out as null rather than
            // empty, so callers can tell "not running" from "running with nothing in it".
            var tc = LorviNex.Teams.TeamState.Config;
            // Game may be null when no mode has been read; every use below goes through g?. or a
            // null check, so mode, lineup and game become null and mutators an empty array.
            var g = tc.Game;
            var ch = Character.localCharacter;
            // Read once up front because it is used both for the null check and for the position
            // in the koth section.
            var koth = LorviNex.Build.ForgeKingOfTheHill.ActiveZone;
            job.Complete(new JObject
            {
                ["phase"] = LorviNex.Net.SessionState.Room.Phase.ToString(),
                ["run"] = LorviNex.Net.SessionState.Room.Run,
                ["mode"] = g?.Mode,
                ["lineup"] = g?.Lineup,
                ["engine"] = tc.Engine,
                ["win"] = tc.Win,
                ["game"] = g != null ? JObject.FromObject(g) : null,   // der komplette eingelesene Spielmodus
                ["winner"] = LorviNex.Teams.TeamState.Winner,
                ["why"] = LorviNex.Teams.TeamState.WinReason,
                ["timeLeft"] = LorviNex.Teams.TeamState.TimeLeft,
                ["combatActive"] = LorviNex.Teams.MatchCombat.Active,
                ["score"] = new JArray(System.Linq.Enumerable.Select(
                    LorviNex.Teams.MatchScore.Table, kv => new JObject
                    {
                        ["key"] = kv.Key,
                        ["side"] = LorviNex.Teams.MatchScore.IsSideKey(kv.Key, out var si)
                            ? si : LorviNex.Net.TeamRules.TeamOf(kv.Key),
                        ["points"] = kv.Value.Points,
                        ["kills"] = kv.Value.Kills,
                        ["deaths"] = kv.Value.Deaths,
                    })),
                ["feed"] = new JArray(System.Linq.Enumerable.Select(
                    LorviNex.Teams.MatchCombat.Feed, f => new JObject
                    {
                        ["killer"] = f.Killer,
                        ["victim"] = f.Victim,
                        ["path"] = f.Path,
                    })),
                ["me"] = ch == null ? null : new JObject   // eigene Figur / Respawn
                {
                    ["dead"] = ch.data.dead,
                    ["passedOut"] = ch.data.fullyPassedOut,
                    ["respawnIn"] = LorviNex.Teams.MatchCombat.RespawnIn,
                    ["out"] = LorviNex.Teams.MatchCombat.LocalOut,
                    ["testOut"] = LorviNex.Teams.MatchCombat.TestOut,
                    ["protected"] = LorviNex.Teams.MatchCombat.LocalProtected,
                    ["role"] = LorviNex.Teams.MatchRoles.Active
                        ? new[] { "normal", "special", "vip" }[Mathf.Clamp(LorviNex.Teams.MatchRoles.LocalRole, 0, 2)] : null,
                },
                ["objects"] = LorviNex.Teams.MatchObjects.Active
                    ? new JArray(System.Linq.Enumerable.Select(
                          LorviNex.Teams.MatchObjects.Objects, (LorviNex.Teams.MatchObjects.Obj o) =>
                          new JObject
                          {
                              ["kind"] = new[] { "?", "flag", "treasure", "token", "potato", "cargo" }[Mathf.Clamp(o.Kind, 0, 5)],
                              ["team"] = o.Team,
                              ["state"] = new[] { "home", "carried", "dropped", "gone" }[Mathf.Clamp(o.State, 0, 3)],
                              ["carrier"] = o.Carrier,
                              ["pos"] = o.Pos.ToString("0.0"),
                          })) : null,
                ["heli"] = Zorro.Core.Singleton<PeakHandler>.Instance != null
                           && Zorro.Core.Singleton<PeakHandler>.Instance.summonedHelicopter,
                ["mutators"] = g?.Mutators != null ? new JArray(g.Mutators) : new JArray(),
                // Arsenal (mode: runtime): was der Emitter gerade unterwegs hat
                ["emitted"] = LorviNex.Build.ForgeEmitter.Thrown,  // Projektile insgesamt
                ["rocks"] = new JArray(System.Linq.Enumerable.Select(       // Momentaufnahme
                    LorviNex.Build.ForgeEmitter.Live(), ((Vector3, float) r)
                    => (JToken)($"{r.Item1.x:0.0} {r.Item1.y:0.0} {r.Item1.z:0.0} v{r.Item2:0.0}"))),
                // Abwurf (dropMode plane): null, solange kein Abwurf läuft
                ["drop"] = LorviNex.Teams.RoyaleDrop.State == LorviNex.Teams.RoyaleDrop.Stage.None ? null
                           : new JObject
                           {
                               ["stage"] = LorviNex.Teams.RoyaleDrop.State.ToString(),
                               ["progress"] = System.Math.Round(LorviNex.Teams.RoyaleDrop.Progress, 3),
                               ["plane"] = new JArray(System.Math.Round((double)LorviNex.Teams.RoyaleDrop.PlanePos.x, 1),
                                   System.Math.Round((double)LorviNex.Teams.RoyaleDrop.PlanePos.y, 1),
                                   System.Math.Round((double)LorviNex.Teams.RoyaleDrop.PlanePos.z, 1)),
                               ["agl"] = System.Math.Round((double)LorviNex.Teams.RoyaleDrop.LastAgl, 1),
                               ["vy"] = System.Math.Round((double)LorviNex.Teams.RoyaleDrop.LastVy, 1),
                               ["hz"] = System.Math.Round((double)LorviNex.Teams.RoyaleDrop.LastHz, 1),
                               ["target"] = System.Math.Round((double)LorviNex.Teams.RoyaleDrop.LastTarget, 1),
                           },
                // Strecke (checkpoint-race): Stand + eigener Takt
                ["course"] = new JObject
                {
                    ["raceMode"] = LorviNex.Build.ForgeCourse.RaceMode,
                    ["checkpoint"] = LorviNex.Build.ForgeCourse.CheckpointNumber,
                    ["finish"] = LorviNex.Build.ForgeCourse.FinishTime,
                    ["respawns"] = LorviNex.Build.ForgeCourse.Respawns,
                    ["clock"] = LorviNex.Build.ForgeCourse.CourseRunning      // Sekunden seit Start, sonst -1
                        ? LorviNex.Build.ForgeMotion.Now - LorviNex.Build.ForgeCourse.CourseZero : -1f,
                },
                ["race"] = new JArray(System.Linq.Enumerable.Select(LorviNex.Teams.MatchRace.Ranking(), x => new JObject
                {
                    ["key"] = x.Item1, ["cp"] = x.Item2.Cp, ["place"] = x.Item2.Place,
                    ["finishMs"] = x.Item2.FinishMs, ["out"] = x.Item2.Out,
                })),
                ["zones"] = new JArray(System.Linq.Enumerable.Select(LorviNex.Teams.MatchZones.Zones, (LorviNex.Teams.MatchZones.Zone z) => new JObject
                {
                    ["letter"] = z.Letter, ["owner"] = z.Owner, ["capSide"] = z.CapSide, ["cap"] = z.Cap, ["contested"] = z.Contested,
                })),
                ["captured"] = LorviNex.Teams.MatchZones.Captured,
                ["koth"] = new JObject
                {
                    ["counting"] = LorviNex.Build.ForgeKingOfTheHill.Counting.ToString(),
                    ["held"] = LorviNex.Build.ForgeKingOfTheHill.Held,
                    ["need"] = LorviNex.Build.ForgeKingOfTheHill.Need,
                    ["activeZone"] = koth != null ? koth.transform.position.ToString("0.0") : null,
                    ["nextMoveIn"] = LorviNex.Build.ForgeKingOfTheHill.NextMoveIn,  // countdown-Mutator
                },
                ["rounds"] = LorviNex.Teams.MatchRounds.Active ? new JObject
                {
                    ["round"] = LorviNex.Teams.MatchRounds.S.Round,
                    ["phase"] = new[] { "wait", "prep", "live", "end", "over" }[Mathf.Clamp(LorviNex.Teams.MatchRounds.S.Phase, 0, 4)],
                    ["phaseLeft"] = LorviNex.Teams.MatchRounds.PhaseLeft,
                    ["swapped"] = LorviNex.Teams.MatchRounds.S.Swapped,
                    ["attackTeam"] = LorviNex.Teams.MatchRounds.AttackTeam,
                    ["lastWinner"] = LorviNex.Teams.MatchRounds.S.LastWinner,
                    ["why"] = LorviNex.Teams.MatchRounds.S.Why,
                    ["wins"] = new JArray(System.Linq.Enumerable.Take(LorviNex.Teams.MatchRounds.S.Wins,
                        System.Math.Max(2, tc.TeamCount > 2 ? 8 : 2))),
                    ["frozen"] = LorviNex.Teams.MatchRounds.LocalFrozen,
                    ["noHarm"] = LorviNex.Teams.MatchRounds.NoHarm,
                } : null,
                ["money"] = LorviNex.Teams.MatchMoney.Active ? new JObject
                {
                    ["mine"] = LorviNex.Teams.MatchMoney.LocalMoney,
                    ["all"] = new JObject(System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(PhotonNetwork.PlayerList, pp => pp != null),
                        pp => new Newtonsoft.Json.Linq.JProperty((pp.NickName ?? "#") + "#" + pp.ActorNumber,
                            LorviNex.Teams.MatchMoney.Of(pp.ActorNumber)))),
                } : null,
                // "disguise": wer ist wie verwandelt (Actor → Prop). null = kein Prop Hunt.
                ["disguise"] = !LorviNex.Teams.MatchDisguise.Active ? null
                    : new JObject(System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(PhotonNetwork.PlayerList,
                            pp => pp != null && LorviNex.Teams.MatchDisguise.Of(pp.ActorNumber) != null),
                        pp => new Newtonsoft.Json.Linq.JProperty(
                            (pp.NickName ?? "#") + "#" + pp.ActorNumber,
                            LorviNex.Teams.MatchDisguise.Of(pp.ActorNumber).Prefab))),
                ["taunt"] = LorviNex.Teams.MatchDisguise.Active ? new JObject
                {
                    ["mode"] = LorviNex.Teams.MatchDisguise.Rules.Taunt,
                    ["every"] = LorviNex.Teams.MatchDisguise.Rules.TauntEvery,
                    ["nextIn"] = LorviNex.Teams.MatchDisguise.NextIntervalTaunt,
                    ["cooldownLeft"] = LorviNex.Teams.MatchDisguise.TauntCooldownLeft,
                    ["thirdPerson"] = LorviNex.Teams.MatchDisguise.ThirdPersonActive,
                    ["locked"] = LorviNex.Teams.MatchDisguise.LocalLocked,
                    ["allowed"] = LorviNex.Teams.MatchDisguise.Rules.Restricted
                        ? new JArray(LorviNex.Teams.MatchDisguise.Rules.Props) : null,
                } : null,
                // Nebenziel (Stand, Lebenspunkte, Fortschritt)
                ["objective"] = LorviNex.Teams.MatchObjective.Active ? new JObject
                {
                    ["status"] = new[] { "idle", "moving", "blocked", "done" }[Mathf.Clamp(LorviNex.Teams.MatchObjective.S.Status, 0, 3)],
                    ["hp"] = LorviNex.Teams.MatchObjective.S.Hp,
                    ["maxHp"] = LorviNex.Teams.MatchObjective.S.MaxHp,
                    ["progress"] = LorviNex.Teams.MatchObjective.S.Progress,
                    ["segment"] = LorviNex.Teams.MatchObjective.S.Segment,
                    ["pos"] = LorviNex.Teams.MatchObjective.S.Pos.ToString("0.0"),
                } : null,
                // Ball (football)
                ["ball"] = LorviNex.Teams.MatchBall.Active && LorviNex.Teams.MatchBall.Present ? new JObject
                {
                    ["pos"] = LorviNex.Teams.MatchBall.Position.ToString("0.0"),
                    ["kickoff"] = LorviNex.Teams.MatchBall.Kickoff().ToString("0.0"),
                } : null,
                // Taktik-Pakete: Bombe (tragen / pflanzen / entschärfen) + Geiseln
                ["tactic"] = LorviNex.Teams.MatchTactic.Active ? new JObject
                {
                    ["bomb"] = new[] { "none", "carried", "dropped", "planted", "defused", "exploded" }[Mathf.Clamp(LorviNex.Teams.MatchTactic.TheBomb.State, 0, 5)],
                    ["carrier"] = LorviNex.Teams.MatchTactic.TheBomb.Carrier,
                    ["site"] = LorviNex.Teams.MatchTactic.TheBomb.Site,
                    ["fuseLeft"] = LorviNex.Teams.MatchTactic.FuseLeft,
                    ["bombPos"] = LorviNex.Teams.MatchTactic.TheBomb.Pos.ToString("0.0"),
                    ["sites"] = new JArray(System.Linq.Enumerable.Select(
                        LorviNex.Teams.MatchTactic.Sites(), ((int i, Vector3 pos) x) => new JObject
                        {
                            ["letter"] = LorviNex.Teams.MatchHud.Letter(x.i),
                            ["center"] = x.pos.ToString("0.0"),
                        })),
                    ["canDo"] = LorviNex.Teams.MatchTactic.CanDo,         // 1 legen / 2 entschärfen
                    ["hold"] = LorviNex.Teams.MatchTactic.HoldKind,
                    ["holdProgress"] = LorviNex.Teams.MatchTactic.HoldProgress,
                    ["rescued"] = LorviNex.Teams.MatchTactic.Rescued,
                    ["total"] = LorviNex.Teams.MatchTactic.Total,
                    ["hostages"] = new JArray(System.Linq.Enumerable.Select(
                        LorviNex.Teams.MatchTactic.Hostages, (LorviNex.Teams.MatchTactic.Hostage h)
                        => (JToken)($"{new[] { "home", "following", "dropped", "saved" }[Mathf.Clamp(h.State, 0, 3)]} "
                            + $"{h.Pos.x:0.0} {h.Pos.y:0.0} {h.Pos.z:0.0} carrier {h.Carrier}"))),
                } : null,
            });
        }

        // ---- Taktik-Test: Halten (legen / entschärfen) ----
        /// Hält die Taktik-Aktion testweise für "seconds" Sekunden (Standard 6, 0.1–30) gedrückt.
        [BridgeMethod("round.hold")]
        static void Hold(JObject p, EditorBridge.Job job)
        {
            // Both a missing parameter object and a missing "seconds" key fall back to 6 seconds.
            float secs = p?.Value<float?>("seconds") ?? 6f;
            // Stores an absolute deadline in game time rather than a duration; the clamp keeps it
            // between 0.1 and 30 seconds, so seconds 0.01 gives Time.time + 0.1 and seconds 100
            // gives Time.time + 30.
            LorviNex.Teams.MatchTactic.TestHoldUntil = Time.time
                + Mathf.Clamp(secs, 0.1f, 30f);
            // canDo is read at call time, so it shows whether the local player can currently plant
            // (1) or defuse (2) while the hold runs.
            job.Complete(new JObject { ["holding"] = secs,
                ["canDo"] = LorviNex.Teams.MatchTactic.CanDo,  // 1 legen (Bombenzone) / 2 entschärfen (an der Bombe)
                ["hint"] = "canDo 1 = legen (in einer Bombenzone, Träger), 2 = entschärfen (Verteidiger an der Bombe)." });
        }

        // ---- Prop Hunt (disguise) ----
        [BridgeMethod("round.disguise")]
        static void Disguise(JObject p, EditorBridge.Job job)
        {
            // Every disguise path needs an active Prop Hunt mode, so this check comes before any
            // parameter is read.
            if (!LorviNex.Teams.MatchDisguise.Active)
            { job.Fail("Kein Prop Hunt aktiv."); return; }
            // Three ways to pick a prop, tried in order: "index" wins over "prefab", and with
            // neither the crosshair target is used; gi stays -1 unless a concrete world prop was
            // chosen.
            string prefab = p?.Value<string>("prefab");
            int? index = p?.Value<int?>("index");
            int gi = -1;
            if (index.HasValue)         // "index": eine bestimmte Requisite aus der Welt wählen
            {
                // Resolves a placed prop by its index; null means no prop with that index stands
                // in the world, e.g. props[12] when fewer were placed.
                var pr = LorviNex.Build.ForgePropRef.Of(index.Value);
                if (pr == null) { job.Fail($"props[{index.Value}] steht nicht in der Welt."); return; }
                // Checked against the disguise.props rules before any request, so a forbidden
                // world prop fails without changing the disguise.
                if (!LorviNex.Teams.MatchDisguise.Rules.Allows(pr.Prefab))
                { job.Fail($"props[{index.Value}] „{pr.Prefab}“ ist nicht erlaubt (disguise.props)."); return; }
                // The world prop's own scale and yaw are passed on, so the disguise matches how
                // that prop is placed in the map.
                prefab = pr.Prefab; gi = index.Value;
                LorviNex.Teams.MatchDisguise.Request(prefab,
                    pr.transform.lossyScale, pr.transform.eulerAngles.y, gi);
            }
            else if (prefab == null)    // „Blick nehmen“ (Fadenkreuz-Ziel)
            {
                // TryPick supplies prefab, scale, yaw and index from what the crosshair aims at,
                // or a reason text that is passed straight into Fail.
                if (!LorviNex.Teams.MatchDisguise.TryPick(out prefab, out var scale, out var yaw, out gi, out var why))
                { job.Fail(why); return; }
                LorviNex.Teams.MatchDisguise.Request(prefab, scale, yaw, gi);
            }
            else LorviNex.Teams.MatchDisguise.Request(prefab, Vector3.one, 0f, -1);
            // Index is -1 for the plain prefab path, otherwise the chosen world prop index; the
            // actual state is only visible in round.state on the host.
            job.Complete(new JObject { ["prefab"] = prefab, ["index"] = gi,
                ["hint"] = "round.state › disguise zeigt den Stand beim Host." });
        }

        /// „Was steht vor mir?“ – der Strahl von der Kamera (oder von from→to) durch die
        /// Kartengeometrie. Reine Diagnose: verwandelt und verschießt nichts.
        [BridgeMethod("round.disguiseRay")]
        static void DisguiseRay(JObject p, EditorBridge.Job job)
        {
            // Fails without touching the ray code when there is no main camera or it has no Camera
            // component.
            var cam = MainCamera.instance != null ? MainCamera.instance.cam : null;
            if (cam == null) { job.Fail("Keine Kamera."); return; }
            // Default ray length is 60 units along the camera's forward direction.
            float dist = p?.Value<float?>("dist") ?? 60f;
            var from = cam.transform.position;
            var dir = cam.transform.forward;
            // Only when both "from" and "to" are three-element arrays does the explicit segment
            // replace the camera ray; with one of them missing or of another length the camera ray
            // is used.
            if (p?["from"] is JArray f && f.Count == 3 && p["to"] is JArray g && g.Count == 3)
            { from = new Vector3((float)f[0], (float)f[1], (float)f[2]);
              var to = new Vector3((float)g[0], (float)g[1], (float)g[2]);
              // Direction is normalized and the distance set to the segment length, so the ray
              // ends exactly at "to": from (0,0,0) to (0,0,10) casts 10 units along +z.
              dir = (to - from).normalized; dist = (to - from).magnitude; }
            // hc receives the character that was hit, d the distance along the ray and pt the hit
            // point; all three are reported only when hit is true.
            bool hit = LorviNex.Teams.MatchDisguise.RayHit(from, dir, dist, null,
                out Character hc, out float d, out var pt);
            job.Complete(new JObject
            {
                ["hit"] = hit,
                ["dist"] = hit ? (double?)d : null,
                ["point"] = hit ? pt.ToString("0.00") : null,
                ["target"] = hit && hc?.photonView?.Owner != null ? hc.photonView.Owner.NickName : null,
            });
        }

        /// Das Trefferzeichen ansehen; mit prop (Standard) zusätzlich der Flash an der eigenen Figur.
        [BridgeMethod("round.hitMarker")]
        static void HitMarkerTest(JObject p, EditorBridge.Job job)
        {
            // Without the "prop" parameter the flash is shown too, because the default is true.
            bool prop = p?.Value<bool?>("prop") ?? true;
            LorviNex.Teams.HitMarker.Show(prop);
            // The flash on the own figure needs a local character; the hit marker itself is shown
            // either way.
            if (prop && Character.localCharacter != null)
                LorviNex.Teams.MatchDisguise.Flash(Character.localCharacter);
            job.Complete(new JObject { ["shown"] = true, ["prop"] = prop });
        }

        /// <summary>
        /// Toggles or sets the local disguise lock; only works in Prop Hunt, and SetLock refuses
        /// when the player is not disguised or not alive.
        /// </summary>
        [BridgeMethod("round.lock")]
        static void Lock(JObject p, EditorBridge.Job job)
        {
            if (!LorviNex.Teams.MatchDisguise.Active)
            { job.Fail("Kein Prop Hunt aktiv."); return; }
            // A missing "on" becomes a toggle of the current lock state, so repeated calls without
            // parameters switch it back and forth.
            bool? on = p?.Value<bool?>("on");
            if (!LorviNex.Teams.MatchDisguise.SetLock(on ?? !LorviNex.Teams.MatchDisguise.LocalLocked))
            { job.Fail("Nur verwandelt (und lebend) – erst round.disguise."); return; }
            // Reports the lock state read after SetLock, not the requested value.
            job.Complete(new JObject { ["locked"] = LorviNex.Teams.MatchDisguise.LocalLocked });
        }

        /// Third-Person-Kamera testweise an/aus (ohne "on": umschalten)
        [BridgeMethod("round.thirdPerson")]
        static void ThirdPerson(JObject p, EditorBridge.Job job)
        {
            if (!LorviNex.Teams.MatchDisguise.Active)
            { job.Fail("Kein Prop Hunt aktiv."); return; }
            // Without "on" the current third-person state is inverted.
            bool on = p?.Value<bool?>("on") ?? !LorviNex.Teams.MatchDisguise.ThirdPersonActive;
            LorviNex.Teams.MatchDisguise.SetThirdPerson(on);
            // "on" is the requested value and "active" the real state afterwards; they differ when
            // the player is not disguised, because third person is only active while disguised.
            job.Complete(new JObject { ["on"] = on,
                ["active"] = LorviNex.Teams.MatchDisguise.ThirdPersonActive,
                ["hint"] = "active nur, solange man verwandelt ist" });
        }

        /// <summary>
        /// Triggers a taunt for the local player; TryTaunt gives the refusal reason, which is
        /// passed on unchanged.
        /// </summary>
        [BridgeMethod("round.taunt")]
        static void Taunt(JObject p, EditorBridge.Job job)
        {
            if (!LorviNex.Teams.MatchDisguise.Active)
            { job.Fail("Kein Prop Hunt aktiv."); return; }
            if (!LorviNex.Teams.MatchDisguise.TryTaunt(out string why))
            { job.Fail(why); return; }
            // Returns the configured cooldown from the rules, not the time still left; round.state
            // › taunt.cooldownLeft shows that.
            job.Complete(new JObject { ["ok"] = true,
                ["cooldown"] = LorviNex.Teams.MatchDisguise.Rules.TauntCooldown });
        }

        // ---- Taktik-Runden: Test-Schalter (Master) ----
        /// Beendet die laufende Runde; ohne "winner" geht -1 an TestSkip.
        [BridgeMethod("round.skip")]
        static void Skip(JObject p, EditorBridge.Job job)
        {
            // Round control exists only while tactic rounds are running, so this is checked before
            // the host check.
            if (!LorviNex.Teams.MatchRounds.Active)
            { job.Fail("Keine Taktik-Runden aktiv (Spielmodus bomb/hostage/duel, Runde läuft)."); return; }
            // Skipping changes the shared round state, so only the master client may do it.
            if (!Photon.Pun.PhotonNetwork.IsMasterClient)
            { job.Fail("Nur der Host."); return; }
            // Only a JSON integer counts as a winner; a string "1", a float 1.5 or a missing key
            // all become -1.
            int winner = p?["winner"]?.Type == Newtonsoft.Json.Linq.JTokenType.Integer
                ? (int)p["winner"] : -1;
            // TestSkip returns a text describing what it did, which is passed through as "done".
            string ok = LorviNex.Teams.MatchRounds.TestSkip(winner);
            job.Complete(new JObject { ["done"] = ok, ["hint"] = "round.state › rounds zeigt den neuen Stand." });
        }

        // ---- Flugzeug-Abwurf (dropMode plane): erzwungener Sprung ----
        [BridgeMethod("round.drop")]
        static void Drop(JObject p, EditorBridge.Job job)
        {
            // A stage of None means no plane drop is running, so there is no jump to force.
            if (LorviNex.Teams.RoyaleDrop.State == LorviNex.Teams.RoyaleDrop.Stage.None)
            { job.Fail("Kein Flugzeug-Abwurf aktiv (Modus royale, dropMode plane, Runde läuft)."); return; }
            // The stage is captured before setting the flag, because the jump itself is carried
            // out later by the drop logic.
            string before = LorviNex.Teams.RoyaleDrop.State.ToString();
            // Only sets a flag; the stage change (Riding → Falling → Gliding → Landed) shows up in
            // later round.state calls, not in this response.
            LorviNex.Teams.RoyaleDrop.ForceJump = true;
            job.Complete(new JObject { ["before"] = before,
                ["hint"] = "round.state › drop.stage zeigt den neuen Stand (Riding → Falling → Gliding → Landed)." });
        }

        /// <summary>
        /// Kills the own character through the game's death RPC, to test kill feed, score and
        /// respawn timing.
        /// </summary>
        [BridgeMethod("round.die")]
        static void Die(JObject p, EditorBridge.Job job)
        {
            var ch = Character.localCharacter;
            if (ch == null) { job.Fail("Keine eigene Spielfigur (nur auf der Insel)."); return; }
            // A figure that is already dead is refused, so the death RPC is not sent a second
            // time.
            if (ch.data.dead) { job.Fail("Figur ist schon tot."); return; }
            // Sent to RpcTarget.All so every client, the sender included, runs the death for this
            // character.
            ch.photonView.RPC("RPCA_Die", RpcTarget.All);
            job.Complete(new JObject { ["died"] = true,
                ["hint"] = "round.state zeigt feed, score und me.respawnIn." });
        }

        // ---- Zurück zum Flughafen ----
        // GameOverHandler.LoadAirport lädt die Szene "Airport", der Raum bleibt stehen.
        [BridgeMethod("round.airport")]
        static void BackToAirport(JObject p, EditorBridge.Job job)
        {
            // Going back needs a Photon room; the room stays in place while the airport scene
            // loads.
            if (!PhotonNetwork.InRoom)
            { job.Fail("Nicht in einem Raum."); return; }
            // GameOverHandler is looked up in the loaded scene; off the island none is found and
            // the call fails instead of loading.
            var go = Object.FindFirstObjectByType<GameOverHandler>();
            if (go == null)
            { job.Fail("Kein GameOverHandler in der Szene (nur auf der Insel)."); return; }
            try
            {
                // Any exception from the load is caught below and reported through Fail with its
                // message.
                go.LoadAirport();
                Plugin.Log.LogInfo("[Forge/Brücke] round.airport: zurück zum Flughafen (GameOverHandler.LoadAirport, Raum bleibt).");
                // The room name is read with ?. so a missing CurrentRoom gives null instead of an
                // exception; the loaded scene can be checked later with menu.state.
                job.Complete(new JObject { ["started"] = true, ["room"] = PhotonNetwork.CurrentRoom?.Name,
                    ["hint"] = "Flughafen lädt; menu.state zeigt scene 'Airport', sobald man steht." });
            }
            catch (System.Exception e) { job.Fail("LoadAirport fehlgeschlagen: " + e.Message); }
        }
    }
}
