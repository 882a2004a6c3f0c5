/*
 * Takes over the game's kick while any kick rule is on. The Harmony prefix charges stamina and
 * skips the original KickCast, then starts a coroutine. The coroutine waits out the wind-up,
 * shoots the ball (football mode only) and, where allowed, knocks down characters in a cone ahead.
 * Player-controlled targets are not pushed by the kicker: each gets a hit event that its own
 * client applies in OnHit, either through OnEvent or directly for the local player. Other
 * characters, such as zombies, fall and are pushed on the kicker's machine. TestKick reports why
 * the local character cannot kick right now.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using LorviNex.Build.Items;
using LorviNex.Net;
using UnityEngine;

namespace LorviNex.Teams
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Ersetzt den Vanilla-Tritt, solange Bergfußball oder der Mutator „kick“ aktiv ist: der Tritt kostet
    /// Ausdauer, trifft nach der Ausholzeit den Ball (nur im Bergfußball) und wirft – je nach Regeln –
    /// Figuren in einem Kegel vor dem Tretenden um. Mitglieder des eigenen Teams bleiben verschont.
    /// </summary>
    [HarmonyPatch(typeof(CharacterGrabbing), nameof(CharacterGrabbing.KickCast))]
    [PmfPatch("teams")]
    internal static class BallKick
    {
        /// <summary>
        /// Event kind carried as the first payload entry; Handles and OnEvent match incoming events
        /// against it.
        /// </summary>
        internal const byte EvKickHit = 18;

        /// <summary>Zusätzliche Reichweite für den Ballkontakt, wenn der Ball beim Tritt schon in Reichweite lag.</summary>
        private const float NearSlack = 1.2f;

        // ================================== Tritt ===================================

        [HarmonyPrefix]
        private static bool Prefix(CharacterGrabbing __instance)
        {
            // With neither football nor the kick mutator active, returning true lets the game's
            // own kick run unchanged.
            if (!MatchBall.AnyKick) return true;
            Character c = __instance.GetComponent<Character>();
            if (c == null || c.data == null) return true;
            // mode true is football, which takes its stamina cost from the ball rules; the mutator
            // takes it from the kick rules.
            bool mode = MatchBall.KickMode;
            float cost = mode ? MatchBall.Rules.Stamina : MatchBall.Kick.Stamina;
            // Stamina before the cost is paid; it is passed on as the kick's strength, so paying
            // the cost does not weaken the kick.
            float was = c.data.currentStamina;
            if (cost > 0f) c.UseStamina(cost, true, false);
            TeamLog.Info($"Kick: {(!c.IsLocal ? c.name : "eigene Figur")} tritt (Ausdauer {was:0.00} → {c.data.currentStamina:0.00})"
                + (mode ? "" : " – Mutator kick") + ".");
            // Checked at the click: if the ball was already in reach then, the delayed shot gets
            // NearSlack extra range, so a ball that rolled a little during the wind-up is still
            // hit.
            bool near = mode && MatchBall.InReach(c, 0f);
            // Tackling is always on for the mutator and follows Rules.Tackle in football; the ball
            // is only shot in football.
            __instance.StartCoroutine(Contact(__instance, c, was, !mode || MatchBall.Rules.Tackle,
                                              MatchBall.KickDelayNow, near, mode));
            // false skips the original KickCast, so the vanilla kick does not run alongside this
            // one.
            return false;
        }

        /// <summary>Wartet die Ausholzeit ab, trifft dann den Ball (falls gewünscht) und wirft anschließend
        /// Figuren im Kegel um (falls gewünscht).</summary>
        private static IEnumerator Contact(CharacterGrabbing g, Character c, float stamina,
                                           bool tackle, float delay, bool near, bool ball)
        {
            // The wind-up is clamped to 0.05–0.6 s: a configured delay of 1 s waits 0.6 s, and a
            // delay of 0 waits 0.05 s.
            yield return new WaitForSeconds(Mathf.Clamp(delay, 0.05f, 0.6f));
            // The character may have died or been removed during the wait; then nothing is shot or
            // tackled.
            if (c == null || c.data == null || c.data.dead) yield break;
            try { if (g.kickParticle != null) g.kickParticle.Play(); } catch { }
            if (ball) try {
                // Ball errors are caught on their own, so a failed shot still lets the tackle
                // below run.
                if (MatchBall.TryShoot(c, stamina, out Vector3 hit, near ? NearSlack : 0f))
                {
                    TeamLog.Info($"Kick: Ball getroffen bei {hit}" + (near && !MatchBall.InReach(c, 0f) ? " (beim Klick in Reichweite, rollte weg)." : "."));
                    c.refs.view.RPC("RPCA_KickImpact", RpcTarget.All, new object[] { hit });
                }
                else TeamLog.Info($"Kick: Ball verfehlt (Abstand {(MatchBall.Position - c.Center).magnitude:0.0} m).");
            } catch (Exception e) { TeamLog.Warn("Kick: Ball – " + e.Message); }
            if (!tackle) yield break;
            try { Tackle(c, stamina); } catch (Exception e) { TeamLog.Warn("Kick: Umwerfen – " + e.Message); }
        }

        // ================================ Umwerfen ================================

        /// <summary>Kegel vorn in Blickrichtung gegen alle lebenden Figuren außerhalb des eigenen Teams.
        /// Gesteuerte Spieler bekommen ein Treffer-Event, das ihr eigener Client anwendet; übrige Figuren
        /// (etwa Zombies) fallen und werden lokal weggestoßen.</summary>
        private static void Tackle(Character c, float stamina)
        {
            var rules = MatchBall.Kick;
            // Copied so zombie characters can be added without changing Character.AllCharacters.
            var targets = new List<Character>(Character.AllCharacters);
            if (ZombieManager.Instance != null)
                foreach (MushroomZombie z in ZombieManager.Instance.zombies)
                    if (z != null && z.character != null) targets.Add(z.character);
            Vector3 dir = c.data.lookDirection;
            // Only an upward look is flattened to the horizontal; a downward look keeps its tilt,
            // so kicking at the ground aims the cone down.
            if (dir.y > 0f) { dir.y = 0f; dir.Normalize(); }
            // Example: 0.6 stamina gives 1 + 0.5·2 = 2.0, 0 gives 0.8, and 1.0 gives 2.8, the cap.
            // Without StaminaPower the factor is 1.
            float power = rules.StaminaPower
                ? Mathf.Clamp(1f + (stamina - 0.1f) * 2f, 0.5f, 2.8f) : 1f;
            // -1 when the kicker has no owner; that disables the team check below, so every living
            // target counts.
            int myTeam = c.photonView != null && c.photonView.Owner != null ? TeamRules.TeamOf(c.photonView.Owner) : -1;
            int hit = 0;
            foreach (Character t in targets)
            {
                if (t == null || t == c || t.data == null || t.data.dead) continue;
                // Only player-controlled teammates are spared; uncontrolled characters such as
                // zombies are hit whatever their owner's team.
                if (myTeam >= 0 && t.IsPlayerControlled && t.photonView != null && t.photonView.Owner != null
                    && TeamRules.TeamOf(t.photonView.Owner) == myTeam) continue;
                float d = Vector3.Distance(c.Center, t.Center);
                // In the cone means within Range metres and no more than Angle degrees off the
                // kick direction.
                if (d > rules.Range || Vector3.Angle(dir, t.Center - c.Center) > rules.Angle) continue;
                // The impact effect sits along the kick direction at the target's distance, not at
                // the target itself.
                Vector3 impact = c.Center + dir * d;
                c.refs.view.RPC("RPCA_KickImpact", RpcTarget.All, new object[] { impact });
                hit++;
                Player who = t.photonView != null ? t.photonView.Owner : null;
                if (t.IsPlayerControlled && who != null)
                {
                    // Payload order [kind, run, x, y, z, power]; OnHit reads back indices 2, 4 and
                    // 5.
                    var ev = new object[] { EvKickHit, SessionState.Room.Run, dir.x, dir.y, dir.z, power };
                    // A hit on the local player is applied at once, with the kicker's actor number
                    // as sender. Remote players get a reliable event addressed to their actor
                    // only.
                    if (who.IsLocal) OnHit(ev, c.photonView != null && c.photonView.Owner != null
                        ? c.photonView.Owner.ActorNumber : PhotonNetwork.LocalPlayer.ActorNumber);
                    else PhotonNetwork.RaiseEvent(176, ev,
                        new RaiseEventOptions { TargetActors = new[] { who.ActorNumber } }, SendOptions.SendReliable);
                }
                else
                {
                    // Uncontrolled characters are handled here: they fall and get a push 1.5 times
                    // the configured knockback, scaled by power.
                    if (rules.Fall > 0f) t.Fall(rules.Fall, 0f);
                    if (rules.Knockback > 0f) t.AddForceAtPosition((dir + Vector3.up * rules.Lift).normalized
                        * rules.Knockback * 1.5f * power, impact, 3f);
                }
            }
            if (hit > 0) TeamLog.Info($"Kick: {hit} getroffen (Rückstoß {rules.Knockback:0.#} m/s × {power:0.##}, " +
                $"Umfallen {rules.Fall:0.#} s, Schaden {rules.Damage:0.##}).");
        }

        // ============================== Treffer (Remote) ==============================

        internal static bool Handles(byte kind) => kind == EvKickHit;

        internal static void OnEvent(byte kind, object[] d, int sender)
        {
            // Payloads shorter than six entries are dropped, since OnHit reads up to index 5.
            if (kind == EvKickHit && d.Length >= 6) OnHit(d, sender);
        }

        private static void OnHit(object[] d, int sender)
        {
            // A hit event only affects the receiving client's own character.
            Character c = Character.localCharacter;
            if (c == null || c.data == null || c.data.dead || MatchCombat.Watching) return;
            Character from = MatchObjects.CharOfActor(sender);
            // Team rules can block the hit entirely; harmless lets it through without damage,
            // while falling and knockback still apply.
            if (!TeamRules.AllowsHit(from, c, Effect.Harm, "kick", out bool harmless))
            {
                TeamLog.Info("Kick: Treffer auf die eigene Figur gesperrt (Teamregeln).");
                return;
            }
            var rules = MatchBall.Kick;
            // Only x and z of the sent direction are used; the vertical part is dropped.
            var normal = new Vector3(Convert.ToSingle(d[2], CultureInfo.InvariantCulture), 0f, Convert.ToSingle(d[4], CultureInfo.InvariantCulture));
            // A straight-down kick leaves no horizontal direction; then the push points away from
            // the kicker, or along the own flat look direction when the kicker is unknown.
            if (normal.sqrMagnitude < 0.0001f)
            {
                normal = from != null ? c.Center - from.Center : c.data.lookDirection_Flat;
            }
            normal.y = 0f; normal.Normalize();
            float power = Convert.ToSingle(d[5], CultureInfo.InvariantCulture);
            // Unstuck first so the push can move the character.
            if (c.IsStuck()) c.UnStick();
            if (!harmless && rules.Damage > 0f)
                ForgeEffects.ChangeStatus(c, CharacterAfflictions.STATUSTYPE.Injury, rules.Damage);
            if (rules.Fall > 0f) c.Fall(rules.Fall, 0f);
            if (rules.Knockback > 0f)
                ForgeItemCore.Push(c, (normal + Vector3.up * rules.Lift).normalized, rules.Knockback * power, 0.15f);
            try
            {
                // Reduces status types 11 and 14 by 1 each; errors here are ignored, so the hit
                // already applied stays.
                c.refs.afflictions.SubtractStatus((CharacterAfflictions.STATUSTYPE)11, 1f, false, false);
                c.refs.afflictions.SubtractStatus((CharacterAfflictions.STATUSTYPE)14, 1f, false, false);
            }
            catch { }
            TeamLog.Info($"Kick: getroffen von {(from != null ? from.characterName : "#" + sender)} – " +
                $"Rückstoß {rules.Knockback * power:0.#} m/s, Umfallen {rules.Fall:0.#} s, Schaden {(harmless ? 0f : rules.Damage):0.##}.");
        }

        /// <summary>Prüft, ob die eigene Figur jetzt treten kann: liefert den Grund, wenn nicht, sonst null.</summary>
        internal static string TestKick()
        {
            Character c = Character.localCharacter;
            if (c == null || c.data == null) return "keine eigene Figur";
            if (!MatchBall.AnyKick) return "Kick-Modus aus (kein Bergfußball/Mutator kick, ball.shoot aus oder Editor offen)";
            if (c.data.currentItem != null) return "Hände nicht leer";
            if (!c.data.isGrounded) return "nicht am Boden";
            if (c.data.isKicking) return "tritt gerade";
            // The cooldown only counts once a local kick has been recorded (LastLocalKick ≥ 0).
            // With a 1 s cooldown, a kick 0.4 s ago returns the cooldown reason.
            if (BallKickAnim.LastLocalKick >= 0f && Time.time - BallKickAnim.LastLocalKick < MatchBall.Kick.Cooldown)
                return "Abklingzeit läuft";
            // On success the check also sets sincePressReach to 0, so calling it changes character
            // state.
            c.data.sincePressReach = 0f;
            return null;
        }
    }
}
