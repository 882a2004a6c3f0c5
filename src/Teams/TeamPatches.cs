/*
 * Enforces team rules in a multiplayer match through Harmony patches on game methods, in three
 * layers that share static state. The patches under Sources push the attacking character into
 * TeamScope for as long as a harmful path runs, such as a breaking item, a blast, a dart or a
 * cloud. The patches under Guards sit on the status system and the death path, ask
 * TeamRules.Allows about that attacker and the target, and skip the game method when the answer is
 * no. Gates checks interactions directly and caches prompt answers for a short time. Display
 * decides the round end under teams and tints name tags, player colour and skin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Peak.Afflictions;
using Photon.Pun;
using Photon.Realtime;
using LorviNex.Net;
using ExitGames.Client.Photon;
using UnityEngine;

namespace LorviNex.Teams
{
    using Player = Photon.Realtime.Player;

    /// <summary>
    /// Teamregeln in mehreren Schichten. Die Quellen bauen den Kontext auf (wer Unheil stiftet),
    /// die Wächter liegen am Statussystem und am Sterbeweg und setzen die Regeln durch.
    /// Dazu kommen Rundenende und Darstellung unter Teams.
    /// </summary>
    internal static class TeamPatches
    {
        /// <summary>
        /// Rundenende unter Teams (Siegerteam, Helikopter-Ende) und die Darstellung der Teams
        /// an Namensschildern, Spielerfarbe und Haut.
        /// </summary>
        internal static class Display
        {
            /// <summary>
            /// Wie lange der Wächter nach dem Helikopter-Ende auf das Echo von pmf.win wartet.
            /// </summary>
            private const float EchoTimeoutSeconds = 6f;

            /// <summary>
            /// Wie lange der Wächter nach dem Echo wartet, bevor er die Runde selbst beendet.
            /// </summary>
            private const float EchoGraceSeconds = 0.5f;

            /// <summary>
            /// Wie viele Bilder eine Qualifikation aussetzen darf, ohne neu zu beginnen.
            /// </summary>
            private const int QualifiedFrames = 2;

            /// <summary>
            /// Siegerteam "niemand gewinnt".
            /// </summary>
            private const int NoWinnerTeam = 16;

            /// <summary>
            /// How many RPCEndGame calls are running at the moment. It rises in EndGameRpc's prefix
            /// and falls in its finalizer. WinCondition overrides the game's result only while this
            /// is above zero, that is, while the end of the round is being scored.
            /// </summary>
            private static int _endDepth;
            /// <summary>
            /// Winning team chosen in EndGameRpc's prefix for the round end now being scored. A
            /// value of -1 means no team override, so CheckWinCondition keeps the game's own
            /// answer. The field is cleared only when the outermost RPCEndGame call finishes.
            /// </summary>
            private static int _endTeam = -1;
            /// <summary>
            /// The session run in which a helicopter end was declared. Together with _heliChar it
            /// identifies the intercepted EndGame call, so a declaration from an earlier run no
            /// longer counts once SessionState.Room.Run changes.
            /// </summary>
            private static int _heliRun = int.MinValue;
            /// <summary>
            /// Instance ID of the character whose EndGame call was held back for the helicopter
            /// end. HeliDeclared matches against it, so only that character's later EndGame goes
            /// through to the game.
            /// </summary>
            private static int _heliChar;
            /// <summary>
            /// Team declared as winner at the helicopter end. It is reset to -1 when
            /// TeamMatch.DeclareWinner refuses the declaration. DecidedWinner uses it only when
            /// pending winners are allowed.
            /// </summary>
            private static int _heliTeam = -1;
            /// <summary>
            /// Set as soon as any name tag has been tinted. When teams are off and this is still
            /// false, NameTag's postfix returns at once. Once it is true, the postfix keeps running
            /// after teams switch off, so earlier tints can be undone.
            /// </summary>
            private static bool _anyTinted;

            /// <summary>
            /// Qualification record for each character. It is kept in a weak table, so an entry
            /// goes away together with its character.
            /// </summary>
            private static readonly ConditionalWeakTable<Character, Qual> Qualified
                = new ConditionalWeakTable<Character, Qual>();

            /// <summary>
            /// For each name tag: its text component, its original colour and the colour last
            /// applied.
            /// </summary>
            private static readonly ConditionalWeakTable<PlayerName, NameState> Names
                = new ConditionalWeakTable<PlayerName, NameState>();

            /// <summary>
            /// Reflection handle to PlayerName's "text" field. If AccessTools finds no such field,
            /// this is null and Tint never finds a text component, so tags stay untinted.
            /// </summary>
            private static readonly FieldInfo NameTextField = AccessTools.Field(typeof(PlayerName), "text");

            /// <summary>
            /// Which character customizations currently carry a team skin, and in which colour.
            /// RefreshSkins compares against this to find the figures whose skin is out of date.
            /// </summary>
            private static readonly ConditionalWeakTable<CharacterCustomization, SkinState> Skins
                = new ConditionalWeakTable<CharacterCustomization, SkinState>();

            /// <summary>
            /// Compares the configured mode with ordinal comparison. Without a config the answer is
            /// false.
            /// </summary>
            private static bool ModeIs(string mode)
            {
                var config = TeamState.Config;
                return config != null && string.Equals(config.Mode, mode, StringComparison.Ordinal);
            }

            private static bool TeamWins
            {
                // Team victory logic applies in both "teams" and "ffa" mode. Name tint, player
                // colour and skin go through ColorTeam instead, which only accepts "teams".
                get { return Gates.TeamsOn() && (ModeIs("teams") || ModeIs("ffa")); }
            }

            /// <summary>
            /// Returns a team for colouring only in "teams" mode and only for player-controlled
            /// characters. In ffa, or for bots, it returns -1 and every display patch leaves the
            /// game's colours alone.
            /// </summary>
            private static int ColorTeam(Character c)
            {
                if (c == null || !Gates.TeamsOn() || !c.IsPlayerControlled || !ModeIs("teams"))
                {
                    return -1;
                }
                return TeamRules.TeamOf(c);
            }

            /// <summary>
            /// Reads the "pmf.win" room property, which is the winner echoed back through Photon.
            /// It returns -1 when there is no room or no such property.
            /// </summary>
            private static int RoomWinner()
            {
                return PmfProps.Int(PhotonNetwork.CurrentRoom?.CustomProperties, "pmf.win", -1);
            }

            private static string RoomWhy()
            {
                return PmfProps.Str(PhotonNetwork.CurrentRoom?.CustomProperties, "pmf.why", "");
            }

            /// <summary>
            /// True only for the character whose EndGame was intercepted, and only in the same run.
            /// This is how the watchdog's own later EndGame call is recognised.
            /// </summary>
            private static bool HeliDeclared(Character master)
            {
                return master != null && _heliRun == SessionState.Room.Run && _heliChar == master.GetInstanceID();
            }

            /// <summary>
            /// Winner in order of precedence: the local TeamState, then the room property, then the
            /// pending helicopter team if allowPending is set. Example: Winner is -1, there is no
            /// room value, and team 2 was declared at the helicopter end. With allowPending the
            /// result is 2; without it the result is -1.
            /// </summary>
            private static int DecidedWinner(Character master, bool allowPending)
            {
                int team = TeamState.Winner;
                if (team < 0)
                {
                    team = RoomWinner();
                }
                if (team < 0 && allowPending && HeliDeclared(master))
                {
                    team = _heliTeam;
                }
                return team;
            }

            /// <summary>
            /// Merkt sich beim Host, seit wann eine Figur die Siegbedingung ununterbrochen erfüllt.
            /// </summary>
            private static void Track(Character c)
            {
                // Runs only on the host, and only when team victory is active. CheckWinCondition
                // may be evaluated on every client, but only the host decides the helicopter
                // winner.
                try
                {
                    if (c == null || !TeamWins || !PhotonNetwork.IsMasterClient)
                    {
                        return;
                    }
                    // Mini runs and the nadir map state are not recorded at all, so no helicopter
                    // team victory can come from them.
                    if (RunSettings.isMiniRun)
                    {
                        return;
                    }

                    MapHandler map = Zorro.Core.Singleton<MapHandler>.Instance;
                    if (map != null && map.inNadir)
                    {
                        return;
                    }

                    // A gap of up to QualifiedFrames frames keeps the start time. Example: a
                    // character qualifies on frames 100 to 105 and then again on frame 107; the
                    // gap is 2, so Since stays. If the next qualification is on frame 109 instead,
                    // the gap is 4 and Since restarts at the current time.
                    int frame = Time.frameCount;
                    if (!Qualified.TryGetValue(c, out Qual qual))
                    {
                        // On first sight, qualification starts now. Returning here avoids the gap
                        // check against a frame of 0.
                        Qualified.Add(c, new Qual { Since = Time.time, Frame = frame });
                        return;
                    }
                    if (frame - qual.Frame > QualifiedFrames)
                    {
                        qual.Since = Time.time;
                    }
                    qual.Frame = frame;
                }
                catch (Exception e)
                {
                    Gates.WarnOnce("Helikopter-Qualifikation merken (T38)", e);
                }
            }

            /// <summary>
            /// Das Team der am längsten qualifizierten, lebenden Figur; bei Gleichstand die
            /// kleinere Actor-Nummer.
            /// </summary>
            private static int FirstQualifiedTeam(out Character first, out float since)
            {
                // Picks the smallest Since among live, player-controlled characters that are still
                // qualified, meaning they qualified no more than QualifiedFrames frames ago.
                // Characters without a team are skipped.
                first = null;
                since = 0f;
                int team = -1;
                int bestActor = int.MaxValue;
                float bestSince = float.MaxValue;
                int frame = Time.frameCount;
                List<Character> all = Character.AllCharacters;
                for (int i = 0; i < all.Count; i++)
                {
                    Character c = all[i];
                    if (c == null || !c.IsPlayerControlled || c.data.dead
                        || !Qualified.TryGetValue(c, out Qual qual) || frame - qual.Frame > QualifiedFrames)
                    {
                        continue;
                    }

                    int t = TeamRules.TeamOf(c);
                    if (t < 0)
                    {
                        continue;
                    }

                    // A character without a photonView gets int.MaxValue and so loses every tie.
                    int actor = c.photonView != null ? c.photonView.OwnerActorNr : int.MaxValue;
                    // Earlier Since wins. On an equal Since the smaller actor number wins.
                    // Example: A and B both started at 12.0 s with actors 3 and 5, so A's team is
                    // returned.
                    if (qual.Since < bestSince || qual.Since == bestSince && actor < bestActor)
                    {
                        bestSince = qual.Since;
                        bestActor = actor;
                        team = t;
                        first = c;
                    }
                }
                // since is only filled when a team was found; otherwise the caller gets 0.
                if (team >= 0)
                {
                    since = bestSince;
                }
                return team;
            }

            /// <summary>
            /// Writes the round end to the log in three cases. No team override: the game scores as
            /// usual. NoWinnerTeam: everybody loses. Any other team: winners and losers are listed.
            /// </summary>
            private static void LogEnd(int team)
            {
                if (team < 0)
                {
                    Plugin.Log.LogInfo("[Forge/Teams] Rundenende ohne Teamsieger – Auswertung wie im Grundspiel.");
                    return;
                }
                if (team == NoWinnerTeam)
                {
                    Plugin.Log.LogInfo("[Forge/Teams] Rundenende ohne Sieger (Grund " + RoomWhy()
                        + ") – niemand gewinnt, alle sehen „verloren“.");
                    return;
                }

                var winners = new List<string>();
                var losers = new List<string>();
                List<Character> all = Character.AllCharacters;
                for (int i = 0; i < all.Count; i++)
                {
                    Character c = all[i];
                    if (c == null || !c.IsPlayerControlled)
                    {
                        continue;
                    }
                    int t = TeamRules.TeamOf(c);
                    bool dead = c.data.dead;
                    bool converted = MatchRoles.Converted(c);
                    string entry = Gates.Who(c) + " [Team " + t.ToString(CultureInfo.InvariantCulture)
                        + (dead ? ", tot" : "") + (converted ? ", gefunden" : "") + "]";
                    (!dead && t == team && !converted ? winners : losers).Add(entry);
                }

                string why = RoomWhy();
                if (string.IsNullOrEmpty(why))
                {
                    why = "?";
                }
                Plugin.Log.LogInfo("[Forge/Teams] Rundenende: Team " + team.ToString(CultureInfo.InvariantCulture)
                    + " („" + TeamState.NameOf(team) + "“) gewinnt – Grund " + why + ". Sieger: "
                    + (winners.Count > 0 ? string.Join(", ", winners) : "keiner") + "; verloren: "
                    + (losers.Count > 0 ? string.Join(", ", losers) : "keiner") + ".");
            }

            /// <summary>
            /// The coroutine runs on the host's character, so Unity stops it when that character is
            /// disabled or destroyed. It is not started once the game is over.
            /// </summary>
            private static void StartWatchdog(Character master)
            {
                try
                {
                    if (master != null && master.isActiveAndEnabled && !master.gameOver)
                    {
                        master.StartCoroutine(Watchdog(master));
                    }
                }
                catch (Exception e)
                {
                    Gates.WarnOnce("Rundenende-Wächter starten (T38c)", e);
                }
            }

            /// <summary>
            /// Beendet die Runde, wenn nach dem Helikopter-Ende kein Rundenende folgt – nach dem
            /// Echo von pmf.win mit Teamsieger, ohne Echo wie im Grundspiel.
            /// </summary>
            private static System.Collections.IEnumerator Watchdog(Character master)
            {
                // Uses realtimeSinceStartup, so a changed time scale does not stretch either
                // waiting time.
                float start = Time.realtimeSinceStartup;
                float echoAt = -1f;
                while (true)
                {
                    // Yields first, so the first check happens one frame after the prefix that
                    // held back EndGame.
                    yield return null;
                    if (master == null || master.gameOver)
                    {
                        yield break;
                    }
                    // Stops when the declaration no longer belongs to this character and run, or
                    // when this client is no longer the host. Ending the round is then left to
                    // whatever replaced it.
                    if (!HeliDeclared(master) || !PhotonNetwork.IsMasterClient)
                    {
                        yield break;
                    }

                    float now = Time.realtimeSinceStartup;
                    // The first frame in which a winner is decided without the pending fallback
                    // counts as the echo, meaning pmf.win came back or TeamState has the winner.
                    if (echoAt < 0f && DecidedWinner(master, false) >= 0)
                    {
                        echoAt = now;
                    }
                    // After the echo, EchoGraceSeconds are allowed for the round to end by itself.
                    // Example: echo at 2.1 s; if gameOver is still false at 2.6 s, the watchdog
                    // ends the round.
                    if (echoAt >= 0f && now - echoAt >= EchoGraceSeconds)
                    {
                        Plugin.Log.LogInfo("[Forge/Teams] Siegerteam steht (pmf.win), aber die Runde wurde nicht beendet – der Wächter beendet sie jetzt.");
                        break;
                    }
                    // Without an echo within EchoTimeoutSeconds the round still ends. The pending
                    // team is then ignored because EndGameRpc only uses it offline.
                    if (echoAt < 0f && now - start >= EchoTimeoutSeconds)
                    {
                        Plugin.Log.LogWarning("[Forge/Teams] Kein Echo auf pmf.win nach "
                            + EchoTimeoutSeconds.ToString("0", CultureInfo.InvariantCulture)
                            + " s – Rundenende jetzt ohne Teamsieger (Auswertung wie im Grundspiel).");
                        break;
                    }
                }

                try
                {
                    // This EndGame call goes through EndGameCall's prefix again. There
                    // HeliDeclared is true, so the prefix lets the game's EndGame run.
                    master.EndGame();
                }
                catch (Exception e)
                {
                    Gates.WarnOnce("Rundenende durch den Wächter (T38c)", e);
                }
            }

            /// <summary>
            /// If the HUD setting does not exist, enemy names are shown.
            /// </summary>
            private static bool ShowEnemyNames
            {
                get
                {
                    var entry = TeamHud.ShowEnemyNames;
                    return entry == null || entry.Value;
                }
            }

            /// <summary>
            /// Creates the tag's state the first time it is needed and fetches the text component
            /// through reflection. Without a component it does nothing.
            /// </summary>
            private static void Tint(PlayerName tag, Color team)
            {
                if (!Names.TryGetValue(tag, out NameState state))
                {
                    state = new NameState();
                    Names.Add(tag, state);
                }
                if (state.Text == null)
                {
                    state.Text = NameTextField != null ? NameTextField.GetValue(tag) as Component : null;
                }
                if (state.Text == null)
                {
                    return;
                }

                // The original colour is taken once, before the first tint, from the text's
                // CanvasRenderer, falling back to white. Untint restores to exactly this value.
                if (!state.HasOriginal)
                {
                    CanvasRenderer renderer = state.Text.GetComponent<CanvasRenderer>();
                    state.Original = renderer != null ? renderer.GetColor() : Color.white;
                    state.HasOriginal = true;
                }

                // Only the team's RGB is used. The alpha stays at the original, so any fading the
                // game applies to the tag keeps working.
                var color = new Color(team.r, team.g, team.b, state.Original.a);
                // If the same colour is already set, SetColor is skipped, so a tag that is
                // refreshed often is not repainted each time.
                if (state.Tinted && state.Applied == color)
                {
                    return;
                }

                SetTextColor(state.Text, color);
                state.Applied = color;
                state.Tinted = true;
                _anyTinted = true;
            }

            /// <summary>
            /// Restores the remembered colour, or white, and marks the tag untinted so Tint will
            /// paint it again later.
            /// </summary>
            private static void Untint(NameState state)
            {
                if (state.Text != null)
                {
                    SetTextColor(state.Text, state.HasOriginal ? state.Original : Color.white);
                }
                state.Tinted = false;
            }

            private static void SetTextColor(Component text, Color color)
            {
                // Includes inactive children, so parts of the tag that are hidden at the moment
                // also get the colour.
                CanvasRenderer[] renderers = text.GetComponentsInChildren<CanvasRenderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] != null)
                    {
                        renderers[i].SetColor(color);
                    }
                }
            }

            /// <summary>
            /// A team skin applies only with teams on, TeamSkins enabled, player cosmetics not
            /// ignored, at least one player renderer present, a character that is not the
            /// scoutmaster, and a colour team from ColorTeam. If any of these fails, the result is
            /// false and the colour is default.
            /// </summary>
            private static bool TeamSkinColor(CharacterCustomization cc, out Color color)
            {
                color = default(Color);
                if (!Gates.TeamsOn())
                {
                    return false;
                }

                var config = TeamState.Config;
                if (config == null || !config.TeamSkins || cc.ignorePlayerCosmetics)
                {
                    return false;
                }

                CustomizationRefs refs = cc.refs;
                if (refs == null || refs.PlayerRenderers == null || refs.PlayerRenderers.Length == 0
                    || refs.PlayerRenderers[0] == null)
                {
                    return false;
                }

                Character character = cc._character;
                if (character == null || character.data == null || character.data.isScoutmaster)
                {
                    return false;
                }

                int team = ColorTeam(character);
                if (team < 0)
                {
                    return false;
                }

                color = TeamState.ColorOf(team);
                return true;
            }

            /// <summary>
            /// Sets the skin colour property on the body renderers and on the eye renderers.
            /// Through Renderer.material, Unity gives each renderer its own material instance, so
            /// other characters are not affected.
            /// </summary>
            private static void ApplySkin(CharacterCustomization cc, Color color)
            {
                SetSkin(cc.refs.PlayerRenderers, color);
                SetSkin(cc.refs.EyeRenderers, color);
            }

            private static void SetSkin(Renderer[] renderers, Color color)
            {
                if (renderers == null)
                {
                    return;
                }
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] != null)
                    {
                        renderers[i].material.SetColor(CharacterCustomization.SkinColor, color);
                    }
                }
            }

            [PmfBoot(60)]
            private static void Boot(BootContext ctx)
            {
                // Removing the handler before adding it keeps exactly one subscription, even if
                // Boot runs more than once.
                TeamState.Changed -= RefreshSkins;
                TeamState.Changed += RefreshSkins;
            }

            /// <summary>
            /// Frischt die Haut aller Figuren auf, deren Team-Haut nicht mehr zum Teamstand passt.
            /// </summary>
            private static void RefreshSkins()
            {
                // Runs on every TeamState change. It only touches characters whose wanted skin
                // state differs from the one recorded in Skins.
                try
                {
                    List<Character> all = Character.AllCharacters;
                    if (all == null || all.Count == 0)
                    {
                        return;
                    }

                    PersistentPlayerDataService service = null;
                    int refreshed = 0;
                    for (int i = 0; i < all.Count; i++)
                    {
                        Character character = all[i];
                        CharacterCustomization cc = character != null && character.refs != null
                            ? character.refs.customization : null;
                        if (cc == null)
                        {
                            continue;
                        }

                        bool wanted = TeamSkinColor(cc, out Color color);
                        bool tinted = Skins.TryGetValue(cc, out SkinState state) && state.Tinted;
                        // A character is skipped when wanted and recorded agree, and when tinted,
                        // the colour agrees too. Example: the team colour changed from red to blue
                        // while the skin is tinted → refresh. Teams switched off while the skin is
                        // tinted → refresh, so the base skin comes back.
                        if (wanted == tinted && !(wanted && state.Color != color))
                        {
                            continue;
                        }

                        // The player whose data drives the skin: the override player if set,
                        // otherwise the owner of the photon view. Without one the character cannot
                        // be refreshed.
                        Player owner = cc.overridePhotonPlayer
                            ?? (character.photonView != null ? character.photonView.Owner : null);
                        if (owner == null)
                        {
                            continue;
                        }

                        // The service is fetched once per pass, and only when some character needs
                        // it. If it is missing, the whole pass stops.
                        if (service == null)
                        {
                            service = GameHandler.GetService<PersistentPlayerDataService>();
                        }
                        if (service == null)
                        {
                            return;
                        }

                        // Runs the game's own OnPlayerDataChange again. The game first repaints
                        // the base skin, then the TeamSkin postfix adds the team colour or records
                        // that the skin is untinted.
                        cc.OnPlayerDataChange(service.GetPlayerData(owner));
                        refreshed++;
                    }

                    if (refreshed > 0)
                    {
                        Plugin.Trace("[Forge/Teams] Team-Haut aufgefrischt: "
                            + refreshed.ToString(CultureInfo.InvariantCulture) + " Figur(en).");
                    }
                }
                catch (Exception e)
                {
                    Gates.WarnOnce("Team-Haut auffrischen (T42)", e);
                }
            }

            /// <summary>
            /// Since is the Time.time at which uninterrupted qualification began. Frame is the last
            /// frame in which the character qualified.
            /// </summary>
            private sealed class Qual
            {
                internal float Since;
                internal int Frame;
            }

            /// <summary>
            /// Text is the tag's text component. HasOriginal tells whether Original was read from
            /// it. Tinted and Applied tell whether a team colour is on the tag and which one.
            /// </summary>
            private sealed class NameState
            {
                internal Component Text;
                internal bool HasOriginal;
                internal bool Tinted;
                internal Color Applied;
                internal Color Original = Color.white;
            }

            /// <summary>
            /// The skin state after the last OnPlayerDataChange: whether the team colour was
            /// applied, and which colour.
            /// </summary>
            private sealed class SkinState
            {
                internal bool Tinted;
                internal Color Color;
            }

            /// <summary>
            /// Am Rundenende gewinnt nur das Siegerteam (oder entscheidet das Rennen); sonst merkt
            /// sich der Host, wer die Siegbedingung erfüllt.
            /// </summary>
            [PmfPatch("teams")]
            internal static class WinCondition
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Gates.Need(typeof(Character), "CheckWinCondition", typeof(Character));
                }

                /// <summary>
                /// During the end of the round (_endDepth &gt; 0) the result is replaced. Outside
                /// of it, a true result only feeds Track, so this one patch serves both as the
                /// scoring rule and as the qualification source.
                /// </summary>
                [HarmonyPostfix]
                private static void Postfix(Character c, ref bool __result)
                {
                    if (_endDepth > 0)
                    {
                        try
                        {
                            // Unless a forced win is set, a race that decides winners takes
                            // precedence over teams: only characters qualified in the race win.
                            if (!Character.forceWin && MatchRace.DecidesWinners)
                            {
                                __result = MatchRace.IsQualified(c);
                                return;
                            }
                        }
                        catch (Exception e)
                        {
                            Gates.WarnOnce("Siegbedingung Rennen (T38)", e);
                        }

                        // Without a team override, or with a forced win, the game's answer stands.
                        if (_endTeam < 0 || Character.forceWin)
                        {
                            return;
                        }

                        try
                        {
                            // A win needs a non-null character that is alive, in the winning team
                            // and not converted. With _endTeam equal to NoWinnerTeam no character
                            // has that team, so everybody loses, as long as no team carries that
                            // number.
                            __result = c != null && !c.data.dead && TeamRules.TeamOf(c) == _endTeam
                                && !MatchRoles.Converted(c);
                        }
                        catch (Exception e)
                        {
                            Gates.WarnOnce("Siegbedingung (T38)", e);
                        }
                        return;
                    }

                    if (__result)
                    {
                        Track(c);
                    }
                }
            }

            [PmfPatch("teams")]
            internal static class EndGameRpc
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Gates.Need(typeof(Character), "RPCEndGame");
                }

                [HarmonyPrefix]
                private static void Prefix(Character __instance)
                {
                    // The depth is raised before anything else, so WinCondition sees the end of
                    // the round even if the evaluation below fails. The finalizer lowers it again
                    // in every case.
                    _endDepth++;
                    _endTeam = -1;

                    bool matchEnd;
                    try
                    {
                        string why = RoomWhy();
                        // These reasons from pmf.why mark a match end that is scored by team even
                        // when TeamsOn is false. In a ranked run they do not count. If reading
                        // fails, the end is treated as an ordinary one.
                        matchEnd = (why == "time" || why == "scenario" || why == "waves" || why == "score"
                            || why == "assault" || why == "race" || why == "escape" || why == "caught"
                            || why == "rescue" || why == "rounds" || why == "objective")
                            && !TeamRules.RankedRun;
                    }
                    catch
                    {
                        matchEnd = false;
                    }

                    if (!matchEnd && !Gates.TeamsOn())
                    {
                        return;
                    }

                    try
                    {
                        // The pending helicopter team only counts when PhotonNetwork is in offline
                        // mode. Online, DecidedWinner waits for TeamState or the room property.
                        _endTeam = DecidedWinner(__instance, PhotonNetwork.OfflineMode);
                        LogEnd(_endTeam);
                    }
                    catch (Exception e)
                    {
                        _endTeam = -1;
                        Gates.WarnOnce("Rundenende auswerten (T38b)", e);
                    }
                }

                [HarmonyFinalizer]
                private static Exception Finalizer(Exception __exception)
                {
                    // The depth is never lowered below zero, even if the finalizer runs without a
                    // matching prefix.
                    if (_endDepth > 0)
                    {
                        _endDepth--;
                    }
                    // _endTeam is only cleared when the outermost call has finished, so a nested
                    // RPCEndGame does not leave its outer call without a team.
                    if (_endDepth == 0)
                    {
                        _endTeam = -1;
                    }
                    return __exception;
                }
            }

            /// <summary>
            /// Verwirft ein zweites Rundenende und setzt beim Helikopter-Ende das Team der am
            /// längsten qualifizierten Figur als Sieger; das Rundenende folgt mit dem Echo.
            /// </summary>
            [PmfPatch("teams")]
            internal static class EndGameCall
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Gates.Need(typeof(Character), "EndGame");
                }

                [HarmonyPrefix]
                private static bool Prefix(Character __instance)
                {
                    if (!Gates.TeamsOn() || __instance == null)
                    {
                        return true;
                    }

                    try
                    {
                        // A second EndGame after the game is over is dropped. This holds for host
                        // and clients alike.
                        if (__instance.gameOver)
                        {
                            Plugin.Log.LogInfo("[Forge/Teams] Zweites Rundenende verworfen – die Runde ist schon beendet.");
                            return false;
                        }
                        // Only the host under team victory decides a helicopter winner. Every
                        // other caller goes to the game.
                        if (!PhotonNetwork.IsMasterClient || !TeamWins)
                        {
                            return true;
                        }
                        // The declared character passes, so the watchdog's later EndGame call, and
                        // any other call from it in the same run, ends the round normally.
                        if (HeliDeclared(__instance))
                        {
                            return true;
                        }
                        // When a winner already exists, no helicopter team is picked. The game
                        // ends the round, and EndGameRpc scores it with that winner.
                        if (DecidedWinner(__instance, false) >= 0)
                        {
                            return true;
                        }

                        // Without any qualified team, the game's own end applies.
                        int team = FirstQualifiedTeam(out Character first, out float since);
                        if (team < 0)
                        {
                            return true;
                        }

                        // The declaration is stored before DeclareWinner, so the watchdog and
                        // DecidedWinner can refer to it. If DeclareWinner refuses, only the team
                        // is reset to -1.
                        _heliRun = SessionState.Room.Run;
                        _heliChar = __instance.GetInstanceID();
                        _heliTeam = team;
                        // The length of the qualification for the log. Example: since = 40.0 and
                        // Time.time = 52.35 give "12.3" or "12.4", depending on rounding of the
                        // float difference.
                        string seconds = (Time.time - since).ToString("0.0", CultureInfo.InvariantCulture);
                        if (!TeamMatch.DeclareWinner(team, "helicopter"))
                        {
                            _heliTeam = -1;
                            Plugin.Log.LogWarning("[Forge/Teams] Helikopter-Ende: Team "
                                + team.ToString(CultureInfo.InvariantCulture) + " (" + Gates.Who(first) + " seit "
                                + seconds + " s qualifiziert) ließ sich nicht als Sieger setzen – Rundenende wie im Grundspiel.");
                            return true;
                        }

                        Plugin.Log.LogInfo("[Forge/Teams] Helikopter-Ende: " + Gates.Who(first)
                            + " ist am längsten qualifiziert (" + seconds + " s) → Team "
                            + team.ToString(CultureInfo.InvariantCulture)
                            + " gewinnt (pmf.win, Grund helicopter). Das Rundenende folgt mit dem Echo.");
                        StartWatchdog(__instance);
                        // The game's EndGame is held back. The round ends with the echo, through
                        // the room property and the watchdog.
                        return false;
                    }
                    catch (Exception e)
                    {
                        Gates.WarnOnce("Rundenende (T38c)", e);
                        return true;
                    }
                }
            }

            [PmfPatch("teams")]
            internal static class EndCheck
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Gates.Need(typeof(Character), "CheckEndGame");
                }

                [HarmonyPrefix]
                private static bool Prefix()
                {
                    // While MatchCombat is respawning, CheckEndGame is skipped completely, so a
                    // character that is briefly dead does not end the round.
                    try
                    {
                        if (MatchCombat.Respawning)
                        {
                            return false;
                        }
                    }
                    catch (Exception e)
                    {
                        Gates.WarnOnce("Respawn-Prüfung (T39)", e);
                    }

                    if (!Gates.TeamsOn() || !PhotonNetwork.IsMasterClient)
                    {
                        return true;
                    }

                    // The host first lets TeamMatch check for eliminated teams. The game's own
                    // check then still runs; if it ends the round, EndGameRpc will see the result.
                    try
                    {
                        TeamMatch.EvaluateElimination();
                    }
                    catch (Exception e)
                    {
                        Gates.WarnOnce("Ausscheiden prüfen (T39)", e);
                    }
                    return true;
                }
            }

            /// <summary>
            /// Färbt Namensschilder in der Teamfarbe und blendet Gegnernamen oder verkleidete
            /// Figuren aus.
            /// </summary>
            [PmfPatch("teams")]
            internal static class NameTag
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Gates.Need(typeof(UIPlayerNames), "UpdateName", typeof(int), typeof(Vector3), typeof(bool),
                        typeof(int));
                }

                [HarmonyPostfix]
                private static void Postfix(UIPlayerNames __instance, int index)
                {
                    // With teams off and no tag ever tinted, there is nothing to do. With teams
                    // off after a tint, the branch below undoes it.
                    bool teamsOn = Gates.TeamsOn();
                    if (!teamsOn && !_anyTinted)
                    {
                        return;
                    }

                    try
                    {
                        PlayerName[] tags = __instance != null ? __instance.playerNameText : null;
                        // The index comes from the game's UpdateName and is checked against the
                        // tag array before use.
                        if (tags == null || index < 0 || index >= tags.Length)
                        {
                            return;
                        }

                        PlayerName tag = tags[index];
                        if (tag == null)
                        {
                            return;
                        }

                        // Teams off: a leftover tint is removed, and nothing is hidden.
                        if (!teamsOn)
                        {
                            if (Names.TryGetValue(tag, out NameState stale) && stale.Tinted)
                            {
                                Untint(stale);
                            }
                            return;
                        }

                        Character character = tag.characterInteractable != null ? tag.characterInteractable.character : null;
                        if (character == null)
                        {
                            return;
                        }

                        // A team in "teams" mode tints the tag. Otherwise, for example in ffa or
                        // for a bot, an earlier tint is undone.
                        int team = ColorTeam(character);
                        if (team >= 0)
                        {
                            Tint(tag, TeamState.ColorOf(team));
                        }
                        else if (Names.TryGetValue(tag, out NameState state) && state.Tinted)
                        {
                            Untint(state);
                        }

                        // Hiding sets the group's alpha to 0 after the game's UpdateName has run,
                        // so it overrides the alpha the game chose for this update. Enemies are
                        // hidden only when the setting turns enemy names off. A disguise hides the
                        // name always.
                        if (!ShowEnemyNames && tag.group != null && Gates.IsEnemy(Character.localCharacter, character))
                        {
                            tag.group.alpha = 0f;
                        }
                        if (tag.group != null && MatchDisguise.HidesName(character))
                        {
                            tag.group.alpha = 0f;
                        }
                    }
                    catch (Exception e)
                    {
                        Gates.WarnOnce("Namensschild (T40)", e);
                    }
                }
            }

            [PmfPatch("teams")]
            internal static class PlayerColorOfTeam
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    // Patches the getter of the PlayerColor property. If it is missing, the
                    // exception keeps this patch out.
                    MethodInfo getter = AccessTools.PropertyGetter(typeof(CharacterCustomization), "PlayerColor");
                    if (getter != null)
                    {
                        return getter;
                    }
                    throw new MissingMethodException("CharacterCustomization.PlayerColor (Getter) nicht gefunden – andere Spielversion?");
                }

                [HarmonyPostfix]
                private static void Postfix(CharacterCustomization __instance, ref Color __result)
                {
                    if (!Gates.TeamsOn() || __instance == null)
                    {
                        return;
                    }

                    try
                    {
                        // In the default room phase, the game's colour stays untouched.
                        if (SessionState.Room.Phase == default)
                        {
                            return;
                        }

                        int team = ColorTeam(__instance._character);
                        if (team < 0)
                        {
                            return;
                        }

                        Color color = TeamState.ColorOf(team);
                        // Only RGB is replaced; the alpha from the game's colour is kept.
                        __result = new Color(color.r, color.g, color.b, __result.a);
                    }
                    catch (Exception e)
                    {
                        Gates.WarnOnce("Spielerfarbe (T41)", e);
                    }
                }
            }

            [PmfPatch("teams")]
            internal static class TeamSkin
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Gates.Need(typeof(CharacterCustomization), "OnPlayerDataChange", typeof(PersistentPlayerData));
                }

                [HarmonyPostfix]
                private static void Postfix(CharacterCustomization __instance)
                {
                    if (__instance == null)
                    {
                        return;
                    }

                    try
                    {
                        bool wanted = TeamSkinColor(__instance, out Color color);
                        // When no team skin is wanted and this customization was never recorded,
                        // the game's result stays as it is and no entry is made.
                        if (!wanted && !Skins.TryGetValue(__instance, out _))
                        {
                            return;
                        }

                        // Applied after the game's OnPlayerDataChange, so the team colour paints
                        // over the skin the game has just set.
                        if (wanted)
                        {
                            ApplySkin(__instance, color);
                        }

                        // The state is recorded even when no skin is wanted. The game's call has
                        // just restored the base skin, so Tinted false is correct and RefreshSkins
                        // sees the current state.
                        SkinState state = Skins.GetValue(__instance, _ => new SkinState());
                        state.Tinted = wanted;
                        state.Color = color;
                    }
                    catch (Exception e)
                    {
                        Gates.WarnOnce("Team-Haut (T42)", e);
                    }
                }
            }
        }

        /// <summary>
        /// Teamprüfungen an Interaktionen: Füttern, Kannibalismus, Kaktus, Rucksäcke und Tragen.
        /// </summary>
        internal static class Gates
        {
            /// <summary>
            /// Path labels that are passed to TeamRules.Allows and that also form part of the memo
            /// key.
            /// </summary>
            internal const string PathFeed = "feed";
            internal const string PathFeedCast = "feed.cast";
            internal const string PathFeedPrompt = "feed.prompt";
            internal const string PathCannibal = "cannibal";
            internal const string PathCannibalPrompt = "cannibal.prompt";
            internal const string PathCactus = "cactus";

            /// <summary>
            /// Wie lange ein geworfener Kaktus noch seinem Werfer zugerechnet wird.
            /// </summary>
            private const float ThrowAgeSeconds = 8f;

            /// <summary>
            /// Wie lange ein Prüfergebnis für Aufforderungen wiederverwendet wird.
            /// </summary>
            private const float PromptMemoSeconds = 1f;

            /// <summary>
            /// Wie lange ein Prüfergebnis für Berührungen wiederverwendet wird.
            /// </summary>
            private const float TouchMemoSeconds = 0.5f;

            /// <summary>
            /// Obergrenze des Gedächtnisses; beim Überschreiten wird alles verworfen.
            /// </summary>
            private const int MemoLimit = 256;

            /// <summary>
            /// Sperrt das Mitnehmen gegnerischer Figuren, wenn carryEnemies aus ist.
            /// </summary>
            private static bool BlocksCarry(CharacterInteractible target, Character carrier)
            {
                // Carrying is only blocked when the config exists and CarryEnemies is off.
                var config = TeamState.Config;
                if (config == null || config.CarryEnemies
                    || target == null || carrier == null)
                {
                    return false;
                }

                var victim = target.character;
                // A cannibal target is left alone here, as it is handled by the cannibalism
                // patches.
                if (victim == null || target.IsCannibal())
                {
                    return false;
                }

                // When the target is already carried by the local character, or cannot be carried,
                // the game's answer stays. So putting a character down or other non-carry actions
                // are not touched.
                if (target.CarriedByLocalCharacter() || !target.CanBeCarried())
                {
                    return false;
                }

                return IsEnemy(carrier, victim);
            }

            /// <summary>
            /// Gegner nach dem Teamstand, der am Netz liegt. Unter ffa sind alle Gegner.
            /// </summary>
            internal static bool IsEnemy(Character attacker, Character victim)
            {
                // No enemy without teams, without two characters, or when attacker and victim are
                // the same.
                if (attacker == null || victim == null || attacker == victim || !TeamsOn())
                {
                    return false;
                }

                // Bots gehören zu keinem Team und gelten überall als "nicht gegnerisch".
                if (!attacker.IsPlayerControlled || !victim.IsPlayerControlled)
                {
                    return false;
                }

                var config = TeamState.Config;
                // In ffa every player-controlled character is an enemy of every other one.
                if (config != null && config.Mode == "ffa")
                {
                    return true;
                }

                int a = TeamRules.TeamOf(attacker);
                int v = TeamRules.TeamOf(victim);
                // Two different teams make enemies. A character without a team (-1) is nobody's
                // enemy.
                return a >= 0 && v >= 0 && a != v;
            }

            /// <summary>
            /// Sind echte Teams am Netz?
            /// </summary>
            internal static bool TeamsOn()
            {
                // Any exception from TeamRules.Active counts as teams off and is logged only once.
                try { return TeamRules.Active; }
                catch (Exception e) { WarnOnce("TeamsOn", e); return false; }
            }

            /// <summary>
            /// Name einer Figur für das Log.
            /// </summary>
            internal static string Who(Character c)
            {
                // A null character stands for the environment in the log.
                if (c == null)
                {
                    return "Umgebung";
                }
                string name = c.characterName;
                if (string.IsNullOrEmpty(name))
                {
                    name = c.name;
                }
                var view = c.photonView;
                // Adds the owner's actor number when there is a photon view, so two players with
                // the same name can be told apart.
                return view != null ? name + " (#" + view.OwnerActorNr.ToString(CultureInfo.InvariantCulture) + ")" : name;
            }

            private static string ItemName(Item item)
            {
                if (item == null)
                {
                    return "?";
                }
                string name = item.name ?? "?";
                // Unity names spawned copies with a "(Clone)" suffix; it is cut off. Example:
                // "Apple(Clone)" → "Apple". A name that starts with "(Clone)" stays as it is,
                // since only an index above 0 counts.
                int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
                return clone > 0 ? name.Substring(0, clone).TrimEnd() : name;
            }

            /// <summary>
            /// Meldet einen Fehler einmal je Stelle; das Spiel läuft ohne die Regel weiter.
            /// </summary>
            internal static void WarnOnce(string where, Exception e)
            {
                // Warned is keyed by the place string, so each place warns once per session. The
                // full stack trace goes to the debug log only.
                if (!Warned.Add(where))
                {
                    return;
                }

                Plugin.Log.LogWarning("[Forge/Teams] " + where + ": " + e.GetType().Name + ": " + e.Message
                    + " – das Grundspiel läuft weiter, weitere Fehler an dieser Stelle werden nicht mehr gemeldet.");
                Plugin.Log.LogDebug(e.ToString());
            }

            /// <summary>
            /// Löst das Ziel eines Patches auf; fehlt es, sagt die Meldung, welche Methode fehlt.
            /// </summary>
            internal static MethodBase Need(Type type, string name, params Type[] args)
            {
                // Throws instead of returning null, with a message that names the type, the method
                // and the parameter types.
                var m = AccessTools.Method(type, name, args);
                if (m != null)
                {
                    return m;
                }

                throw new MissingMethodException(type.Name + "." + name + "(" + string.Join(", ", Array.ConvertAll(args, a => a.Name))
                    + ") nicht gefunden – andere Spielversion?");
            }

            /// <summary>
            /// Teamprüfung mit kurzem Gedächtnis. <paramref name="fresh"/> sagt, ob die Prüfung
            /// neu gerechnet wurde.
            /// </summary>
            private static bool AllowsMemo(Character attacker, Character victim, Effect kind, string path, float seconds,
                out bool fresh)
            {
                // The key is made of the instance IDs of both characters (0 for null), the effect
                // kind and the path. So the same pair asked through different paths is cached
                // separately.
                var key = new MemoKey(attacker != null ? attacker.GetInstanceID() : 0,
                    victim != null ? victim.GetInstanceID() : 0, kind, path);
                // unscaledTime keeps the lifetime of an entry independent of time scale. Example:
                // computed at 10.0 with PromptMemoSeconds, the answer is reused until 11.0.
                float now = Time.unscaledTime;
                if (Memo.TryGetValue(key, out var entry) && now < entry.Until)
                {
                    fresh = false;
                    return entry.Decision;
                }

                bool allowed = TeamRules.Allows(attacker, victim, kind, path);
                // The bound is kept simply: at MemoLimit entries the whole table is cleared before
                // the new answer is stored. Later queries then compute again.
                if (Memo.Count >= MemoLimit)
                {
                    Memo.Clear();
                }
                Memo[key] = (now + seconds, allowed);
                // fresh is true only when Allows was actually called. CactusStick logs only then,
                // so a blocked cactus is logged once per window.
                fresh = true;
                return allowed;
            }

            // -----------------------------------------------------------------
            // Gedächtnis
            // -----------------------------------------------------------------

            private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);

            /// <summary>
            /// Value key for the memo, with ordinal string equality on the path.
            /// </summary>
            private readonly struct MemoKey : IEquatable<MemoKey>
            {
                private readonly int _attacker;
                private readonly int _victim;
                private readonly Effect _kind;
                private readonly string _path;

                internal MemoKey(int attacker, int victim, Effect kind, string path)
                {
                    _attacker = attacker;
                    _victim = victim;
                    _kind = kind;
                    // A null path becomes "", so null and "" give the same key and the hash never
                    // sees null.
                    _path = path ?? "";
                }

                public bool Equals(MemoKey other)
                {
                    return _attacker == other._attacker && _victim == other._victim && _kind == other._kind
                        && string.Equals(_path, other._path, StringComparison.Ordinal);
                }

                public override bool Equals(object obj)
                {
                    return obj is MemoKey other && Equals(other);
                }

                public override int GetHashCode()
                {
                    // The usual multiply-by-397 and XOR hash combine over the four fields. Equal
                    // keys get equal hashes because the path hash is ordinal, like Equals.
                    return ((_attacker * 397 ^ _victim) * 397 ^ (int)_kind) * 397
                        ^ StringComparer.Ordinal.GetHashCode(_path);
                }
            }

            /// <summary>
            /// Memo of the last decisions. Until is measured in unscaledTime.
            /// </summary>
            private static readonly Dictionary<MemoKey, (float Until, bool Decision)> Memo
                = new Dictionary<MemoKey, (float Until, bool Decision)>();

            // -----------------------------------------------------------------
            // Füttern
            // -----------------------------------------------------------------

            /// <summary>
            /// Sperrt beim gefütterten Gast schädliches Füttern durch einen Gegner und baut sonst
            /// den Kontext des Fütterers auf. Das Item bleibt beim Fütterer.
            /// </summary>
            [PmfPatch("teams")]
            internal static class FeedVictim
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Gates.Need(typeof(Character), "GetFedItemRPC", typeof(int));
                }

                [HarmonyPrefix]
                private static bool Prefix(Character __instance, int itemPhotonID, out bool __state)
                {
                    __state = false;
                    if (!Gates.TeamsOn())
                    {
                        return true;
                    }

                    try
                    {
                        // Only the owner of the fed character decides, so the check runs on
                        // exactly one client per feeding.
                        if (__instance == null || __instance.photonView == null || !__instance.photonView.IsMine)
                        {
                            return true;
                        }

                        PhotonView itemView = PhotonView.Find(itemPhotonID);
                        Item item = itemView != null ? itemView.GetComponent<Item>() : null;
                        if (item == null)
                        {
                            return true;
                        }

                        Character feeder = FeederOf(item);
                        if (feeder == null)
                        {
                            return true;
                        }

                        // Only items without a configured effect are checked as harm. Items with
                        // their own effect pass here; the guards inside decide about them, because
                        // the feeder is in the scope.
                        if (TeamEffects.OfFeed(item) == Effect.Neutral
                            && !TeamRules.Allows(feeder, __instance, Effect.Harm, PathFeed))
                        {
                            Plugin.Log.LogInfo("[Forge/Teams] Füttern gesperrt: " + Who(feeder) + " → "
                                + Who(__instance) + " mit " + ItemName(item)
                                + " (Schaden, Teamschutz). Das Item bleibt beim Fütterer.");
                            // Skipping GetFedItemRPC on the fed character means the item is not
                            // consumed.
                            return false;
                        }

                        // The feeder stays in TeamScope for the whole RPC. __state tells the
                        // finalizer that there is exactly one Pop to do.
                        TeamScope.Push(feeder, PathFeed);
                        __state = true;
                    }
                    catch (Exception e)
                    {
                        Gates.WarnOnce("Füttern beim Gefütterten (T24)", e);
                    }

                    return true;
                }

                [HarmonyFinalizer]
                private static Exception Finalizer(Exception __exception, bool __state)
                {
                    // Pops only after a successful Push. A failed Pop is only warned about.
                    if (__state)
                    {
                        try { TeamScope.Pop(); }
                        catch (Exception e) { Gates.WarnOnce("Füttern, Kontext abbauen (T24)", e); }
                    }
                    return __exception;
                }

                /// <summary>
                /// The item's true holder first. Without a holder, the character of the player who
                /// sent the current RPC, taken from RpcContext, which RpcSender fills.
                /// </summary>
                private static Character FeederOf(Item item)
                {
                    Character holder = item.trueHolderCharacter;
                    if (holder != null)
                    {
                        return holder;
                    }
                    Player sender = RpcContext.Sender;
                    return sender == null ? null : PlayerHandler.GetPlayerCharacter(sender);
                }
            }

            /// <summary>
            /// Bricht schädliches Füttern eines Gegners schon beim Fütterer ab.
            /// </summary>
            [PmfPatch("teams")]
            internal static class FeedCast
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Gates.Need(typeof(Item), "FinishCastSecondary");
                }

                [HarmonyPrefix]
                private static bool Prefix(Item __instance)
                {
                    if (!Gates.TeamsOn())
                    {
                        return true;
                    }

                    try
                    {
                        // Only items that can be used on a friend go through this check.
                        if (__instance == null || !__instance.canUseOnFriend)
                        {
                            return true;
                        }

                        Interaction interaction = Interaction.instance;
                        if (interaction == null || !interaction.hasValidTargetCharacter)
                        {
                            return true;
                        }

                        // The victim is the character the local interaction is aimed at. The
                        // feeder is the true holder, else the holder. Feeding oneself is never
                        // blocked.
                        Character victim = interaction.bestCharacter != null ? interaction.bestCharacter.character : null;
                        Character feeder = __instance.trueHolderCharacter;
                        if (feeder == null)
                        {
                            feeder = __instance.holderCharacter;
                        }
                        if (victim == null || feeder == null || victim == feeder)
                        {
                            return true;
                        }

                        // Items mit konfigurierter Wirkung bleiben frei
                        if (TeamEffects.OfFeed(__instance) != Effect.Neutral)
                        {
                            return true;
                        }

                        if (TeamRules.Allows(feeder, victim, Effect.Harm, PathFeedCast))
                        {
                            return true;
                        }

                        // The use is cancelled on the feeder's side and FinishCastSecondary is
                        // skipped, so no feeding RPC is sent.
                        __instance.CancelUseSecondary();
                        Plugin.Log.LogInfo("[Forge/Teams] Füttern abgebrochen: " + Who(feeder) + " → "
                            + Who(victim) + " mit " + ItemName(__instance) + " (Schaden, Teamschutz).");
                        return false;
                    }
                    catch (Exception e)
                    {
                        Gates.WarnOnce("Füttern beim Fütterer (T24b)", e);
                        return true;
                    }
                }
            }

            // -----------------------------------------------------------------
            // Interaktionen
            // -----------------------------------------------------------------

            /// <summary>
            /// Blendet die Fütter-Aufforderung über einem Gast aus, dem das Füttern schaden würde.
            /// </summary>
            [PmfPatch("teams")]
            internal static class FeedPrompt
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Gates.Need(typeof(CharacterInteractible), "IsSecondaryInteractible", typeof(Character));
                }

                [HarmonyPostfix]
                private static void Postfix(CharacterInteractible __instance, Character interactor, ref bool __result)
                {
                    if (!__result || !Gates.TeamsOn())
                    {
                        return;
                    }

                    try
                    {
                        Character victim = __instance != null ? __instance.character : null;
                        var local = Character.localCharacter;
                        // The item looked at is the one held by the local character, not the
                        // interactor's, since the prompt is shown locally.
                        Item held = local != null && local.data != null ? local.data.currentItem : null;
                        if (victim == null || interactor == null || held == null)
                        {
                            return;
                        }

                        // Items mit konfigurierter Wirkung bleiben erreichbar
                        if (TeamEffects.OfFeed(held) != Effect.Neutral)
                        {
                            return;
                        }

                        // The prompt answer is reused for PromptMemoSeconds, so repeated queries
                        // within that window do not call TeamRules.Allows again.
                        if (!Gates.AllowsMemo(interactor, victim, Effect.Harm, PathFeedPrompt,
                            PromptMemoSeconds, out _))
                        {
                            __result = false;
                        }
                    }
                    catch (Exception e)
                    {
                        Gates.WarnOnce("Füttern-Aufforderung (T25)", e);
                    }
                }
            }

            /// <summary>
            /// Blendet die Kannibalismus-Aufforderung über einem geschützten Gast aus.
            /// </summary>
            [PmfPatch("teams")]
            internal static class CannibalPrompt
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Gates.Need(typeof(UIPlayerNames), "CanCannibalize", typeof(Character));
                }

                [HarmonyPostfix]
                private static void Postfix(Character otherCharacter, ref bool __result)
                {
                    if (!__result || !Gates.TeamsOn())
                    {
                        return;
                    }

                    try
                    {
                        var local = Character.localCharacter;
                        if (local == null || otherCharacter == null)
                        {
                            return;
                        }

                        // Same memo as the feed prompt, under its own path, so cached feed answers
                        // and cannibalism answers do not mix.
                        if (!Gates.AllowsMemo(local, otherCharacter, Effect.Harm, PathCannibalPrompt,
                            PromptMemoSeconds, out _))
                        {
                            __result = false;
                        }
                    }
                    catch (Exception e)
                    {
                        Gates.WarnOnce("Kannibalismus-Aufforderung (T26)", e);
                    }
                }
            }

            /// <summary>
            /// Sperrt den Kannibalismus an einem geschützten Gast und nimmt die Huhn-Gestalt zurück.
            /// </summary>
            [PmfPatch("teams")]
            internal static class Cannibal
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Gates.Need(typeof(CharacterInteractible), "GetEaten", typeof(Character));
                }

                [HarmonyPrefix]
                private static bool Prefix(CharacterInteractible __instance, Character eater)
                {
                    if (!Gates.TeamsOn())
                    {
                        return true;
                    }

                    Character victim;
                    try
                    {
                        victim = __instance != null ? __instance.character : null;
                        // Only the eater's own client decides, so the block and the undoing of the
                        // chicken form happen once.
                        if (eater == null || victim == null || !eater.IsLocal)
                        {
                            return true;
                        }

                        if (TeamRules.Allows(eater, victim, Effect.Harm, PathCannibal))
                        {
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        Gates.WarnOnce("Kannibalismus (T27)", e);
                        return true;
                    }

                    try
                    {
                        // Called before GetEaten is skipped. A failure here is only warned about,
                        // and the block still holds.
                        victim.refs.customization.BecomeHuman();
                    }
                    catch (Exception e)
                    {
                        Gates.WarnOnce("Kannibalismus, Huhn zurücknehmen (T27)", e);
                    }

                    Plugin.Log.LogInfo("[Forge/Teams] Kannibalismus gesperrt: " + Who(eater) + " → " + Who(victim)
                        + " (Schaden, Teamschutz).");
                    return false;
                }
            }

            /// <summary>
            /// Ein geworfener Kaktus haftet nicht an einem geschützten Gast.
            /// </summary>
            [PmfPatch("teams")]
            internal static class CactusStick
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Gates.Need(typeof(CactusBall), "OnCollide", typeof(Character), typeof(CollisionModifier),
                        typeof(Collision), typeof(Bodypart));
                }

                [HarmonyPrefix]
                private static bool Prefix(CactusBall __instance, Character character)
                {
                    if (!Gates.TeamsOn())
                    {
                        return true;
                    }

                    try
                    {
                        // Only the hit character's owner decides, and only while the cactus is not
                        // stuck yet. A cactus that is already stuck is left to the game.
                        if (__instance == null || character == null || !character.IsLocal || __instance.stuck)
                        {
                            return true;
                        }

                        Item item = __instance.item;
                        if (item == null)
                        {
                            return true;
                        }

                        // The thrower counts only within ThrowAgeSeconds of the throw. Without
                        // one, or when it hits its own thrower, the game handles the collision.
                        Character thrower = TeamScope.OfItem(item, ThrowAgeSeconds);
                        if (thrower == null || thrower == character)
                        {
                            return true;
                        }

                        bool decisive;
                        bool allowed = Gates.AllowsMemo(thrower, character, Effect.Harm, PathCactus,
                            TouchMemoSeconds, out decisive);
                        if (!allowed && decisive)
                        {
                            Plugin.Log.LogInfo("[Forge/Teams] Kaktus haftet nicht: geworfen von "
                                + Who(thrower) + " auf " + Who(character) + " (Schaden, Teamschutz).");
                        }
                        // Returning false skips OnCollide, so the cactus does not stick.
                        return allowed;
                    }
                    catch (Exception e)
                    {
                        Gates.WarnOnce("Wurf-Kaktus (T31)", e);
                        return true;
                    }
                }
            }

            /// <summary>
            /// Der Rucksack eines Gegners ist nicht greifbar, wenn enemyBackpacks aus ist; die
            /// Team-Kiste bleibt unberührt.
            /// </summary>
            [PmfPatch("teams")]
            internal static class EnemyBackpack
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Gates.Need(typeof(BackpackOnBackVisuals), "IsInteractible", typeof(Character));
                }

                [HarmonyPostfix]
                private static void Postfix(BackpackOnBackVisuals __instance, Character interactor, ref bool __result)
                {
                    if (!__result || !Gates.TeamsOn())
                    {
                        return;
                    }

                    try
                    {
                        var config = TeamState.Config;
                        // Blocking only applies with enemy backpacks switched off.
                        if (config == null || config.EnemyBackpacks || __instance == null)
                        {
                            return;
                        }

                        // The team backpack type is never blocked.
                        if (__instance.backpackType == BackpackSlot.BackpackType.TEAM)
                        {
                            return;
                        }

                        if (Gates.IsEnemy(interactor, __instance.character))
                        {
                            __result = false;
                        }
                    }
                    catch (Exception e)
                    {
                        Gates.WarnOnce("Fremde Rucksäcke (T32)", e);
                    }
                }
            }

            /// <summary>
            /// Blendet die Tragen-Aufforderung über einem Gegner aus, wenn carryEnemies aus ist.
            /// </summary>
            [PmfPatch("teams")]
            internal static class CarryPrompt
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Gates.Need(typeof(CharacterInteractible), "IsPrimaryInteractible", typeof(Character));
                }

                [HarmonyPostfix]
                private static void Postfix(CharacterInteractible __instance, Character interactor, ref bool __result)
                {
                    if (!__result || !Gates.TeamsOn())
                    {
                        return;
                    }

                    try
                    {
                        // Prompt and action use the same BlocksCarry check, so no prompt appears
                        // where the action would be refused.
                        if (Gates.BlocksCarry(__instance, interactor))
                        {
                            __result = false;
                        }
                    }
                    catch (Exception e)
                    {
                        Gates.WarnOnce("Tragen-Aufforderung (T33)", e);
                    }
                }
            }

            [PmfPatch("teams")]
            internal static class Carry
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Gates.Need(typeof(CharacterInteractible), "Interact", typeof(Character));
                }

                [HarmonyPrefix]
                private static bool Prefix(CharacterInteractible __instance, Character interactor)
                {
                    if (!Gates.TeamsOn())
                    {
                        return true;
                    }

                    try
                    {
                        // The carry interaction is skipped only where BlocksCarry says so. Errors
                        // let the game's Interact run.
                        if (!Gates.BlocksCarry(__instance, interactor))
                        {
                            return true;
                        }

                        Plugin.Log.LogInfo("[Forge/Teams] Tragen gesperrt: " + Who(interactor) + " → "
                            + Who(__instance.character) + " (Gegner, carryEnemies aus).");
                        return false;
                    }
                    catch (Exception e)
                    {
                        Gates.WarnOnce("Tragen (T33)", e);
                        return true;
                    }
                }
            }
        }

        // -----------------------------------------------------------------
        //
        // Der Wächter: Sitze des Statussystems
        //
        // -----------------------------------------------------------------
        /// <summary>
        /// Die Stellen, an denen eine Wirkung das Spiel erreicht, und der Ort der Teamprüfung.
        /// Die Quellen in <see cref="Sources"/> bauen den Kontext auf; die Wächter hier sitzen am
        /// Statussystem und am Sterbeweg.
        /// </summary>
        internal static class Guards
        {
            /// <summary>
            /// Löst das Ziel eines Wächters auf; fehlt es, bleibt der Patch aus.
            /// </summary>
            internal static MethodInfo Need(Type type, string name, params Type[] args)
            {
                // Accepts null as "no parameters". If nothing matches, it throws, and with that
                // the patch stays out.
                var m = AccessTools.Method(type, name, args ?? Type.EmptyTypes);
                if (m == null)
                {
                    throw new MissingMethodException(type.FullName + "." + name + "(" + string.Join(", ",
                        Array.ConvertAll(args ?? Type.EmptyTypes, t => t.Name))
                        + ") nicht gefunden – Spielversion geändert? Dieser Team-Patch bleibt aus.");
                }
                return m;
            }

            /// <summary>
            /// Greift die Prüfung hier? Bei RPC-Aufrufen immer, sonst nur an der eigenen Figur.
            /// </summary>
            private static bool AppliesHere(CharacterAfflictions afflictions, bool fromRpc)
            {
                // Without a character there is no check.
                if (afflictions == null || afflictions.character == null)
                {
                    return false;
                }

                // Effects that come through an RPC are checked on every client. Direct calls only
                // on the owner of the photon view, so the check runs once per character.
                if (fromRpc)
                {
                    return true;
                }

                var view = afflictions.photonView;
                return view != null && view.IsMine;
            }

            /// <summary>
            /// Fragt die Teamregel für den Angreifer aus dem Kontext und das Ziel. Ohne Angreifer
            /// oder ohne Teams bleibt alles frei; wirft die Regel, wird die Wirkung durchgelassen.
            /// </summary>
            private static bool Allowed(Character victim, Effect kind, string what, string detail)
            {
                // Neutral effects and a missing target pass without looking at the scope.
                if (kind == Effect.Neutral || victim == null)
                {
                    return true;
                }

                // The attacker is taken from the innermost scope. Without one, or when the target
                // is the attacker, everything passes, so self-harm is never blocked.
                Character attacker = TeamScope.Attacker;
                if (attacker == null || attacker == victim)
                {
                    return true;
                }

                if (!TeamScope.TeamsActive)
                {
                    return true;
                }

                // The log path joins the source path with what happened. Example: scope path
                // "break", what "die", detail "" → "break/die".
                string path = TeamScope.Path + "/" + what + detail;
                bool allow;
                try
                {
                    allow = TeamRules.Allows(attacker, victim, kind, path);
                }
                catch (Exception e)
                {
                    // An exception from the rule lets the effect through, with a limited number of
                    // warnings.
                    TeamScope.WarnLimited("allows", "TeamRules.Allows warf " + e.GetType().Name + ": "
                        + e.Message + " – Wirkung durchgelassen.");
                    return true;
                }

                if (!allow)
                {
                    // Only refusals are logged, and only through Trace.
                    Plugin.Trace(string.Format("[Forge/Teams] Wächter sperrt {0}: {1} → {2} ({3}).",
                        path, TeamScope.Who(attacker), TeamScope.Who(victim), kind));
                }
                return allow;
            }

            /// <summary>
            /// Namen eines Enums nach Zahlenwert, für die Pfade im Log.
            /// </summary>
            private static string[] NamesOf(Type enumType)
            {
                // Builds an array indexed by numeric value. Example: values 0, 1 and 3 give an
                // array of length 4 with index 2 empty; NameOf then prints "2" for it.
                int max = 0;
                foreach (object v in Enum.GetValues(enumType))
                {
                    max = Math.Max(max, Convert.ToInt32(v));
                }

                var names = new string[max + 1];
                foreach (object v in Enum.GetValues(enumType))
                {
                    int i = Convert.ToInt32(v);
                    // Negative values are skipped. For duplicate values the first name found wins.
                    if (i >= 0 && names[i] == null)
                    {
                        names[i] = v.ToString();
                    }
                }
                return names;
            }

            private static string NameOf(string[] names, int index)
            {
                // Out of range or unknown values fall back to the number.
                return index >= 0 && index < names.Length && names[index] != null
                    ? names[index] : index.ToString(CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Built once when the class is initialised, for the log paths.
            /// </summary>
            private static readonly string[] StatusNames
                = NamesOf(typeof(CharacterAfflictions.STATUSTYPE));

            private static readonly string[] AfflictionNames
                = NamesOf(typeof(Affliction.AfflictionType));

            /// <summary>
            /// Merkt sich den Absender eines eingehenden RPCs für die Dauer seiner Ausführung.
            /// </summary>
            [PmfPatch("teams")]
            internal static class RpcSender
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Guards.Need(typeof(PhotonNetwork), "ExecuteRpc", typeof(Hashtable), typeof(Player));
                }

                [HarmonyPrefix]
                private static void Prefix(Player sender, out bool __state)
                {
                    // The sender stays in RpcContext for as long as this RPC runs. The finalizer
                    // pops it again even when the RPC throws.
                    RpcContext.Push(sender);
                    __state = true;
                }

                [HarmonyFinalizer]
                private static void Finalizer(bool __state)
                {
                    if (__state)
                    {
                        RpcContext.Pop();
                    }
                }
            }

            [PmfPatch("teams")]
            internal static class AddStatusGuard
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    // The seven-parameter overload is tried first. Need then looks for the
                    // six-parameter one, and only if both are missing is the patch left out.
                    return AccessTools.Method(typeof(CharacterAfflictions), "AddStatus",
                        new[] { typeof(CharacterAfflictions.STATUSTYPE), typeof(float), typeof(bool),
                            typeof(bool), typeof(bool), typeof(bool), typeof(bool) })
                        ?? Guards.Need(typeof(CharacterAfflictions), "AddStatus",
                            typeof(CharacterAfflictions.STATUSTYPE), typeof(float), typeof(bool),
                            typeof(bool), typeof(bool), typeof(bool));
                }

                [HarmonyPrefix]
                private static bool Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType,
                    float amount, bool fromRPC, ref bool __result)
                {
                    // Depth 0 means no source is active, so this is the fast path for every status
                    // change that has no attacker.
                    if (TeamScope.Depth == 0)
                    {
                        return true;
                    }

                    if (!AppliesHere(__instance, fromRPC))
                    {
                        return true;
                    }

                    // The effect kind comes from the status type and the amount. Examples of the
                    // detail part: "status." plus the enum name, or the number when the name is
                    // unknown.
                    if (Allowed(__instance.character, TeamEffects.OfStatus(statusType, amount),
                        "status.", NameOf(StatusNames, (int)statusType)))
                    {
                        return true;
                    }

                    // Reports that the status was not added and skips AddStatus.
                    __result = false;
                    return false;
                }
            }

            /// <summary>
            /// Heilung durch einen Gegner; das natürliche Abklingen bleibt frei.
            /// </summary>
            [PmfPatch("teams")]
            internal static class SubtractStatusGuard
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Guards.Need(typeof(CharacterAfflictions), "SubtractStatus",
                        typeof(CharacterAfflictions.STATUSTYPE), typeof(float), typeof(bool), typeof(bool));
                }

                [HarmonyPrefix]
                private static bool Prefix(CharacterAfflictions __instance, CharacterAfflictions.STATUSTYPE statusType,
                    float amount, bool fromRPC, bool decreasedNaturally)
                {
                    if (TeamScope.Depth == 0)
                    {
                        return true;
                    }

                    // Natural decay is never checked; only reductions that come from someone else
                    // are.
                    if (decreasedNaturally || !AppliesHere(__instance, fromRPC))
                    {
                        return true;
                    }

                    // The amount is passed as a negative absolute value, so OfStatus judges a
                    // reduction no matter which sign the caller used.
                    return Allowed(__instance.character, TeamEffects.OfStatus(statusType, -Math.Abs(amount)),
                        "heal.", NameOf(StatusNames, (int)statusType));
                }
            }

            [PmfPatch("teams")]
            internal static class AddAfflictionGuard
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Guards.Need(typeof(CharacterAfflictions), "AddAffliction", typeof(Affliction), typeof(bool));
                }

                [HarmonyPrefix]
                private static bool Prefix(CharacterAfflictions __instance, Affliction affliction, bool fromRPC)
                {
                    if (TeamScope.Depth == 0)
                    {
                        return true;
                    }

                    if (affliction == null || !AppliesHere(__instance, fromRPC))
                    {
                        return true;
                    }

                    Effect kind = TeamEffects.OfAffliction(affliction);
                    // Neutral afflictions are never checked, and the name is not looked up.
                    if (kind == Effect.Neutral)
                    {
                        return true;
                    }

                    string type;
                    try
                    {
                        // If GetAfflictionType throws, the affliction's class name goes into the
                        // path instead.
                        type = NameOf(AfflictionNames, (int)affliction.GetAfflictionType());
                    }
                    catch (Exception)
                    {
                        type = affliction.GetType().Name;
                    }

                    return Allowed(__instance.character, kind, "affliction.", type);
                }
            }

            /// <summary>
            /// Unerlaubte Status an der eigenen Figur.
            /// </summary>
            [PmfPatch("teams")]
            internal static class IllegalStatusGuard
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Guards.Need(typeof(Character), "AddIllegalStatus", typeof(string), typeof(float));
                }

                [HarmonyPrefix]
                private static bool Prefix(Character __instance, string illegalStatus, float amount)
                {
                    if (TeamScope.Depth == 0)
                    {
                        return true;
                    }

                    // Only positive amounts on the local character are checked. The !(amount > 0f)
                    // form also lets NaN through without a check.
                    if (!(amount > 0f) || __instance == null || !__instance.IsLocal)
                    {
                        return true;
                    }

                    return Allowed(__instance, Effect.Harm, "illegal.", illegalStatus ?? "");
                }
            }

            /// <summary>
            /// Sofortiger Tod durch einen Gegner.
            /// </summary>
            [PmfPatch("teams")]
            internal static class DieInstantlyGuard
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Guards.Need(typeof(Character), "DieInstantly");
                }

                [HarmonyPrefix]
                private static bool Prefix(Character __instance)
                {
                    // Without an active source, the death goes through untouched. Otherwise it
                    // counts as harm from the attacker in the scope.
                    if (TeamScope.Depth == 0)
                    {
                        return true;
                    }

                    return Allowed(__instance, Effect.Harm, "die", "");
                }
            }
        }

        /// <summary>
        /// Die Quellen, die den Kontext aufbauen: Für die Dauer eines Schadensweges steht der
        /// Angreifer in <see cref="TeamScope"/>.
        /// </summary>
        internal static class Sources
        {
            /// <summary>
            /// Wie alt ein Wurf höchstens sein darf, um noch seinem Werfer zugerechnet zu werden.
            /// </summary>
            private const float ThrowAge = 8f;

            /// <summary>
            /// Pushes only when there is an attacker. The return value goes into __state, so Leave
            /// pops exactly once for each push.
            /// </summary>
            private static bool Enter(Character attacker, string path)
            {
                if (attacker == null)
                {
                    return false;
                }

                TeamScope.Push(attacker, path);
                return true;
            }

            private static void Leave(bool pushed)
            {
                if (pushed)
                {
                    TeamScope.Pop();
                }
            }

            /// <summary>
            /// Der Gast, der ein Item benutzt; ohne Halter der Absender des RPCs.
            /// </summary>
            private static Character UserOf(Item item)
            {
                // Order: true holder, holder, last holder, and finally the character of the RPC
                // sender.
                if (item != null)
                {
                    Character c = item.trueHolderCharacter;
                    if (c != null)
                    {
                        return c;
                    }
                    c = item.holderCharacter;
                    if (c != null)
                    {
                        return c;
                    }
                    c = item.lastHolderCharacter;
                    if (c != null)
                    {
                        return c;
                    }
                }
                return RpcContext.SenderCharacter;
            }

            private static void Fail(string where, Exception e)
            {
                // Each source has its own warning key, so a failing source does not use up the
                // warnings of the others.
                TeamScope.WarnLimited("quelle." + where, "Kontext-Quelle " + @where + ": "
                    + e.GetType().Name + ": " + e.Message + " – ohne Teamprüfung weiter.");
            }

            /// <summary>
            /// Ein zerbrechendes Item; zugerechnet wird es seinem Werfer.
            /// </summary>
            [PmfPatch("teams")]
            internal static class BreakCloud
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Guards.Need(typeof(Breakable), "RPC_BroadcastBreak", Array.Empty<Type>());
                }

                [HarmonyPrefix]
                private static void Prefix(Breakable __instance, out bool __state)
                {
                    __state = false;
                    // With teams inactive nothing is pushed, and __state stays false.
                    if (!TeamScope.TeamsActive)
                    {
                        return;
                    }
                    try
                    {
                        // A breaking item counts for its thrower within ThrowAge. Older throws
                        // count for nobody, so the guards let everything through.
                        __state = Enter(TeamScope.OfItem(__instance.item, ThrowAge), "break");
                    }
                    catch (Exception e)
                    {
                        Fail("break", e);
                    }
                }

                [HarmonyFinalizer]
                private static void Finalizer(bool __state)
                {
                    Leave(__state);
                }
            }

            /// <summary>
            /// Die Explosion des Dynamits; zugerechnet wird sie seinem letzten Halter.
            /// </summary>
            [PmfPatch("teams")]
            internal static class DynamiteBlast
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Guards.Need(typeof(Dynamite), "RPC_Explode", Array.Empty<Type>());
                }

                [HarmonyPrefix]
                private static void Prefix(Dynamite __instance, out bool __state)
                {
                    __state = false;
                    if (!TeamScope.TeamsActive)
                    {
                        return;
                    }
                    try
                    {
                        // An unlimited age: the explosion counts for the last holder however long
                        // the fuse ran.
                        __state = Enter(TeamScope.OfItem(__instance.item, float.PositiveInfinity), "dynamite");
                    }
                    catch (Exception e)
                    {
                        Fail("dynamite", e);
                    }
                }

                [HarmonyFinalizer]
                private static void Finalizer(bool __state)
                {
                    Leave(__state);
                }
            }

            /// <summary>
            /// Die Explosion eines überkochten Items.
            /// </summary>
            [PmfPatch("teams")]
            internal static class CookBlast
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Guards.Need(typeof(ItemCooking), "CookingExplodeImpl", Array.Empty<Type>());
                }

                [HarmonyPrefix]
                private static void Prefix(ItemCooking __instance, out bool __state)
                {
                    __state = false;
                    if (!TeamScope.TeamsActive)
                    {
                        return;
                    }
                    try
                    {
                        // As with dynamite: an overcooked item counts for its last holder without
                        // an age limit.
                        __state = Enter(TeamScope.OfItem(__instance.item, float.PositiveInfinity), "cook");
                    }
                    catch (Exception e)
                    {
                        Fail("cook", e);
                    }
                }

                [HarmonyFinalizer]
                private static void Finalizer(bool __state)
                {
                    Leave(__state);
                }
            }

            /// <summary>
            /// Was ein Item beim Einsatz entstehen lässt; ohne Werfer zählt der Absender des RPCs.
            /// </summary>
            [PmfPatch("teams")]
            internal static class SpawnCloud
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Guards.Need(typeof(Action_Spawn), "RPCSpawn", typeof(Vector3), typeof(Quaternion));
                }

                [HarmonyPrefix]
                private static void Prefix(Action_Spawn __instance, out bool __state)
                {
                    __state = false;
                    if (!TeamScope.TeamsActive)
                    {
                        return;
                    }
                    try
                    {
                        // Without a thrower inside ThrowAge, the player who sent the RPC counts as
                        // the attacker.
                        Character c = TeamScope.OfItem(__instance.item, ThrowAge);
                        if (c == null)
                        {
                            c = RpcContext.SenderCharacter;
                        }
                        __state = Enter(c, "spawn");
                    }
                    catch (Exception e)
                    {
                        Fail("spawn", e);
                    }
                }

                [HarmonyFinalizer]
                private static void Finalizer(bool __state)
                {
                    Leave(__state);
                }
            }

            /// <summary>
            /// Kollisionen mit einem Item; zugerechnet werden sie seinem Werfer. Das Item je
            /// Kollisions-Modifier wird einmal gesucht und gemerkt.
            /// </summary>
            [PmfPatch("teams")]
            internal static class CollideSource
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Guards.Need(typeof(CollisionModifier), "Collide", typeof(Character), typeof(ContactPoint),
                        typeof(Collision), typeof(Bodypart));
                }

                [HarmonyPrefix]
                private static void Prefix(CollisionModifier __instance, out bool __state)
                {
                    __state = false;
                    if (!TeamScope.TeamsActive || __instance == null)
                    {
                        return;
                    }

                    try
                    {
                        // The parent item is looked up once per modifier and cached. A missing
                        // item is cached too, as an ItemRef with null Item, so the search is not
                        // repeated.
                        if (!Parents.TryGetValue(__instance, out var entry))
                        {
                            entry = new ItemRef { Item = __instance.GetComponentInParent<Item>(true) };
                            Parents.Add(__instance, entry);
                        }

                        Item item = entry.Item;
                        if (item == null)
                        {
                            return;
                        }

                        __state = Enter(TeamScope.OfItem(item, ThrowAge), "collide");
                    }
                    catch (Exception e)
                    {
                        Fail("collide", e);
                    }
                }

                [HarmonyFinalizer]
                private static void Finalizer(bool __state)
                {
                    Leave(__state);
                }

                private static readonly ConditionalWeakTable<CollisionModifier, ItemRef> Parents
                    = new ConditionalWeakTable<CollisionModifier, ItemRef>();
            }

            /// <summary>
            /// Der Treffer eines Pfeils; zugerechnet wird er dem Nutzer des Items.
            /// </summary>
            [PmfPatch("teams")]
            internal static class DartImpact
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Guards.Need(typeof(Action_RaycastDart), "RPC_DartImpact", typeof(int), typeof(Vector3),
                        typeof(Vector3));
                }

                [HarmonyPrefix]
                private static void Prefix(Action_RaycastDart __instance, int characterID, out bool __state)
                {
                    __state = false;
                    // When characterID is -1, no scope is pushed.
                    if (!TeamScope.TeamsActive || characterID == -1)
                    {
                        return;
                    }
                    try
                    {
                        __state = Enter(UserOf(__instance.item), "dart");
                    }
                    catch (Exception e)
                    {
                        Fail("dart", e);
                    }
                }

                [HarmonyFinalizer]
                private static void Finalizer(bool __state)
                {
                    Leave(__state);
                }
            }

            /// <summary>
            /// Massenwirkungen eines Items an der lokalen Figur; zugerechnet dem Nutzer des Items.
            /// </summary>
            [PmfPatch("teams")]
            internal static class MassAffliction
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Guards.Need(typeof(Action_ApplyMassAffliction), "TryAddAfflictionToLocalCharacter",
                        typeof(bool));
                }

                [HarmonyPrefix]
                private static void Prefix(Action_ApplyMassAffliction __instance, out bool __state)
                {
                    __state = false;
                    if (!TeamScope.TeamsActive)
                    {
                        return;
                    }
                    try
                    {
                        // Attributed to the user of the item that applies the mass affliction to
                        // the local character.
                        __state = Enter(UserOf(__instance.item), "mass");
                    }
                    catch (Exception e)
                    {
                        Fail("mass", e);
                    }
                }

                [HarmonyFinalizer]
                private static void Finalizer(bool __state)
                {
                    Leave(__state);
                }
            }

            // -------------------------------------------------------------
            //
            // AOE-Wolken: Merken und Auslösen
            //
            // -------------------------------------------------------------
            private sealed class ItemRef
            {
                /// <summary>
                /// Cache entry for CollideSource. A null Item means the lookup already found
                /// nothing.
                /// </summary>
                internal Item Item;
            }

            private sealed class AoeTag
            {
                /// <summary>
                /// Attacker and path as they were when the AOE was enabled.
                /// </summary>
                internal Character Attacker;
                internal string Path;
            }

            /// <summary>
            /// Weak table, so the tag goes away together with the AOE.
            /// </summary>
            private static readonly ConditionalWeakTable<AOE, AoeTag> AoeTags
                = new ConditionalWeakTable<AOE, AoeTag>();

            /// <summary>
            /// Merkt sich beim Einschalten einer AOE den Angreifer aus dem laufenden Kontext;
            /// ohne Kontext wird ein alter Eintrag geleert.
            /// </summary>
            [PmfPatch("teams")]
            internal static class AoeArm
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Guards.Need(typeof(AOE), "OnEnable");
                }

                [HarmonyPrefix]
                private static void Prefix(AOE __instance)
                {
                    if (__instance == null)
                    {
                        return;
                    }
                    try
                    {
                        // Only an AOE enabled inside an active scope gets an attacker. The path
                        // gets ">aoe" so the log shows the source it came from.
                        Character attacker = TeamScope.TeamsActive && TeamScope.Depth > 0 ? TeamScope.Attacker : null;
                        if (attacker == null)
                        {
                            // Without a scope, an older tag is emptied, so a re-enabled AOE does
                            // not inherit its last attacker.
                            AoeTags.TryGetValue(__instance, out AoeTag stale);
                            if (stale != null)
                            {
                                stale.Attacker = null;
                                stale.Path = null;
                            }
                        }
                        else
                        {
                            AoeTag tag = AoeTags.GetOrCreateValue(__instance);
                            tag.Attacker = attacker;
                            tag.Path = TeamScope.Path + ">aoe";
                        }
                    }
                    catch (Exception e)
                    {
                        Fail("aoe.arm", e);
                    }
                }
            }

            /// <summary>
            /// Die Auslösung einer AOE; zugerechnet dem gemerkten Angreifer, sonst dem Werfer des
            /// umgebenden Items.
            /// </summary>
            [PmfPatch("teams")]
            internal static class AoeBlast
            {
                [HarmonyTargetMethod]
                private static MethodBase TargetMethod()
                {
                    return Guards.Need(typeof(AOE), "Explode");
                }

                [HarmonyPrefix]
                private static void Prefix(AOE __instance, out bool __state)
                {
                    __state = false;
                    if (!TeamScope.TeamsActive || __instance == null)
                    {
                        return;
                    }
                    try
                    {
                        // The remembered attacker wins. Only without one does the AOE fall back to
                        // its parent item within ThrowAge. The "aoe" path is a fallback for a tag
                        // without a path.
                        if (AoeTags.TryGetValue(__instance, out AoeTag tag) && tag.Attacker != null)
                        {
                            __state = Enter(tag.Attacker, tag.Path ?? "aoe");
                            return;
                        }
                        Item item = __instance.GetComponentInParent<Item>();
                        if (item != null)
                        {
                            __state = Enter(TeamScope.OfItem(item, ThrowAge), "aoe.item");
                        }
                    }
                    catch (Exception e)
                    {
                        Fail("aoe", e);
                    }
                }

                [HarmonyFinalizer]
                private static void Finalizer(bool __state)
                {
                    // Pops only when the prefix pushed. Exceptions from Explode are not swallowed,
                    // because this finalizer returns nothing.
                    Leave(__state);
                }
            }
        }
    }
}
