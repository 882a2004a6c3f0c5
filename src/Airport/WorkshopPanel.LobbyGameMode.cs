/*
 * Handles the lobby panel's edits to the team configuration and draws the game-mode card. Each
 * edit copies the current config, applies a change to the copy and passes it to
 * TeamState.HostSetConfig, which decides whether it takes effect. A rejection is traced and
 * reported in the panel. Rule edits clone the GameSpec, normalize it and flatten it into the
 * config, and lineup switches follow the same path. The card method draws at the given position
 * and returns the height it used, so the caller can place the next element below it.
 */
using System;
using System.Linq;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Net;
using LorviNex.Teams;
using UnityEngine;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        /// <summary>
        /// Team-Konfig ändern – nur der Gastgeber im Lobby-Screen. HostSetConfig
        /// lehnt unerlaubte Situationen ab (Rangliste an, Map lädt), Terminal und
        /// Panel sehen also dasselbe „nicht übernommen".
        /// </summary>
        private bool LobbyChange(string what, Action<TeamConfig> change)
        {
            // Working on a clone leaves TeamState.Config untouched when HostSetConfig refuses the
            // copy. A missing config starts from a fresh TeamConfig.
            var cfg = (TeamState.Config ?? new TeamConfig()).Clone();
            change(cfg);
            bool ok = TeamState.HostSetConfig(cfg);
            Plugin.Trace("[Forge/Teams] Terminal: " + what
                + (ok ? "" : " – nicht übernommen (nicht Gastgeber, gesperrt oder abgelehnt)") + ".");
            if (!ok) Say(LobbyNotApplied, true);
            return ok;
        }

        /// <summary>Eine Spielregel ändern (GameSpec) – gleicher Übertrag wie im Terminal.</summary>
        private bool LobbyGame(string what, Action<GameSpec> edit)
        {
            return LobbyChange(what, c =>
            {
                var g = (c.Game ?? new GameSpec()).Clone();
                edit(g);
                // Normalize runs before FlatFromGame, so the config's flat fields are derived from
                // the normalized spec.
                c.Game = g.Normalize();
                c.FlatFromGame();
            });
        }

        /// <summary>Spielmodus wechseln: Modus + Aufstellung aus dem Katalog.</summary>
        private static void LobbySetGameMode(GameSpec g, string id)
        {
            var d = GameModes.Defaults(id);
            var lineup = g.Lineup;
            g.Mode = d.Mode;
            // The current lineup is kept only if the new mode's catalog info lists it. Otherwise
            // the mode's default lineup is used.
            g.Lineup = d.Info.Lineups.Contains(lineup) ? lineup : d.Lineup;
            // TimeWin is cleared, and every rule block and the mutators are taken from the mode's
            // defaults, so nothing from the previous mode carries over.
            g.TimeWin = null;
            g.ClimbRules = d.ClimbRules;
            g.KothRules = d.KothRules;
            g.CombatRules = d.CombatRules;
            g.ScenarioRules = d.ScenarioRules;
            g.ZoneRules = d.ZoneRules;
            g.RaceRules = d.RaceRules;
            g.RoleRules = d.RoleRules;
            g.ObjectRules = d.ObjectRules;
            g.RoyaleRules = d.RoyaleRules;
            g.Mutators = d.Mutators;
        }

        /// Aufstellung wechseln: „Alle zusammen" = FF an, Teams = FF aus (wie im Terminal).
        private void LobbySetLineup(string lineup)
        {
            // Friendly fire is off only for "teams". Every other lineup, including "ffa", turns it
            // on.
            bool ff = lineup != "teams";
            if (!LobbyChange("Aufstellung " + lineup + ", Friendly Fire " + (ff ? "an" : "aus"), c =>
            {
                var g = (c.Game ?? new GameSpec()).Clone();
                g.Lineup = lineup;
                c.Game = g.Normalize();
                c.FlatFromGame();
                // This is set after the spec is flattened, so the friendly-fire value chosen here
                // is what gets stored.
                c.FriendlyFire = ff;
            })) return;
            // The hint appears only when HostSetConfig accepted the change and the lineup is not
            // "ffa".
            if (lineup != "ffa")
                Say(ff ? Loc.Tr("Alle zusammen: Friendly Fire ist an (Vorgabe).",
                    "Everyone together: friendly fire is on (default).")
                    : Loc.Tr("Teams: Friendly Fire ist aus (Vorgabe) – umstellbar darunter.",
                        "Teams: friendly fire is off (default) – change it below."), false);
        }

        /// Modus-Karte: Titel, Pitch, Aufstellung, Mutatoren – und was sie ankreuzt.
        private float LobbyModeCard(float x, float y, float w, GameSpec g)
        {
            float y0 = y;
            var info = g.Info;
            Caps(new Rect(x, y, w, 16f), Loc.Tr("Spielmodus", "Game mode"));
            y += 22f;
            string pitch = TerminalText.Esc(Loc.Tr(info.PitchDe, info.PitchEn));
            float ph = Height(STiny, pitch, w - 56f);
            // The tile is 42 for the title row, plus the pitch height, plus 8 padding. A pitch 30
            // high gives a tile 80 high.
            float h = 42f + ph + 8f;
            Fill(new Rect(x, y, w, h), Ws.Button, 10f);
            IconAt(new Rect(x + 14f, y + 12f, 20f, 20f), Icon.Map, Ws.Accent);
            Label(new Rect(x + 44f, y + 8f, w - 56f, 26f),
                TerminalText.Esc(Loc.Tr(info.TitleDe, info.TitleEn)) + "  ·  " + TerminalText.Esc(EditorUi.GmLineupName(g.Lineup)),
                St(F.Title, 17, Ws.Text, TextAnchor.MiddleLeft));
            Label(new Rect(x + 44f, y + 38f, w - 56f, ph), pitch, STiny);
            y += h + 8f;
            // The mutator line is drawn only when at least one mutator is set.
            if (g.Mutators != null && g.Mutators.Count > 0)
            {
                string line = string.Join(", ", g.Mutators.Select(EditorUi.GmMutatorName));
                float mh = Height(STiny, line, w);
                Label(new Rect(x, y, w, mh), Loc.Tr("Mutatoren: ", "Mutators: ") + TerminalText.Esc(line), STiny);
                y += mh + 4f;
            }
            // The return value is the total height used since y0, plus a 12-unit bottom gap.
            return y - y0 + 12f;
        }
    }
}
