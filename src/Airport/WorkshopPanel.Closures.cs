/*
 * Small state-holding classes that the panel's UI callbacks hand their work to, each keeping a
 * reference back to WorkshopPanel (directly or through another helper) and writing that panel's
 * fields. Lobby rule, mode, time-limit, KotH and race choices each build a label plus a mutation
 * delegate and pass both to LobbyChange (team config) or LobbyGame (game spec). MapBrowser holds
 * the map-picker filters, and the toggle and choice classes around it edit the panel's filter sets
 * and reset paging. Moderation, news and map-detail helpers forward clicks to AskModAction,
 * Moderation, News or the panel and report outcomes through Say. DownloadCountdown and
 * DownloadResult count finished downloads and, once all have succeeded, reload the workshop
 * library and schedule Fly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorviNex.Format;
using LorviNex.Online;
using LorviNex.Teams;
using UnityEngine;
using UnityEngine.UI;

namespace LorviNex.Airport
{
    internal sealed partial class WorkshopPanel : MonoBehaviour
    {
        private sealed partial class bxu
        {
            /// <summary>
            /// Passes resume to qfk.FlyExpedition; DownloadResult.Apply schedules this through
            /// qfk.Later once the countdown reaches zero.
            /// </summary>
            internal void Fly()
            {
                qfk.FlyExpedition(resume);
            }
        }

        /// <summary>
        /// Shared by every download callback of one batch: left is decremented per successful job
        /// and flight is the object whose Fly runs when left reaches zero.
        /// </summary>
        private sealed class DownloadCountdown
        {
            /// <summary>
            /// Number of successful downloads still awaited; it must start at the batch size,
            /// because Apply acts only when the decrement makes it exactly 0.
            /// </summary>
            public int left;
            public WorkshopPanel.bxu flight;
            public Action<DownloadJob> onDone;

            /// <summary>
            /// Packs the finished job together with this countdown into a DownloadResult and passes
            /// its Apply to OnlineRunner.OnMain, so the counter and qfk fields are not changed here
            /// but inside Apply.
            /// </summary>
            internal void OnJobDone(DownloadJob job)
            {
                WorkshopPanel.DownloadResult result = new WorkshopPanel.DownloadResult();
                result.countdown = this;
                result.job = job;
                OnlineRunner.OnMain(new Action(result.Apply));
            }
        }

        private sealed class DownloadResult
        {
            public DownloadJob job;
            public WorkshopPanel.DownloadCountdown countdown;

            /// <summary>
            /// Applies one finished download: a failure stops the flight with an error status, and
            /// a success counts down toward the reload-and-fly step.
            /// </summary>
            internal void Apply()
            {
                // A failed job sets _xpFlying false, shows "Download failed: " plus job.Error and
                // flags the status as bad, then returns without touching left; after that, left
                // cannot reach 0 from the remaining jobs of this batch, so no reload or Fly
                // follows.
                if (job.State != JobState.Done)
                {
                    countdown.flight.qfk._xpFlying = false;
                    countdown.flight.qfk._xpStatus = Loc.Tr("Download fehlgeschlagen: ", "Download failed: ") + job.Error;
                    countdown.flight.qfk._xpStatusBad = true;
                    return;
                }
                // Example: a batch of 3 counts 3 → 2 → 1 → 0 on three successes, and only the
                // third call gets past the check below.
                int left = countdown.left - 1;
                countdown.left = left;
                if (left != 0) return;
                countdown.flight.qfk._xpFlying = false;
                // Reload runs before Fly is scheduled so the flight sees the freshly downloaded
                // content; the Fly delegate is created once, stored in qfl and reused on later
                // calls.
                WorkshopLibrary.Reload();
                countdown.flight.qfk.Later(countdown.flight.qfl ?? (countdown.flight.qfl = new Action(countdown.flight.Fly)));
            }
        }

        /// <summary>
        /// Lobby settings sheet: r supplies the rule source that decides what the host may change,
        /// g is the game spec being edited and panel receives each change through LobbyChange.
        /// </summary>
        private sealed class LobbyRules
        {
            public TeamState.MapRuleSource r;

            public GameSpec g;

            public WorkshopPanel panel;

            /// <summary>
            /// False when r.Config or its Game is null; the null-conditional makes both checks
            /// before Game.HostMayChange is called.
            /// </summary>
            internal bool HostMayChange(string key)
            {
                return r.Config?.Game != null && r.Config.Game.HostMayChange(key);
            }

            internal bool IsCurrentMode(GameModes.Info m)
            {
                return m.Id == g.Mode;
            }

            /// <summary>
            /// The label ends in "an" or "aus" depending on on, and the delegate captures on so the
            /// value written later matches the label.
            /// </summary>
            internal void SetFriendlyFire(bool on)
            {
                panel.LobbyChange("Friendly Fire " + (on ? "an" : "aus"), delegate(TeamConfig c)
                {
                    c.FriendlyFire = on;
                });
            }

            /// <summary>
            /// i indexes GraceSteps both for the label and again inside the delegate; an index
            /// outside the array throws when either runs.
            /// </summary>
            internal void SetGrace(int i)
            {
                panel.LobbyChange(string.Format("Schonzeit {0:0} s", WorkshopPanel.GraceSteps[i]), delegate(TeamConfig c)
                {
                    c.Grace = WorkshopPanel.GraceSteps[i];
                });
            }

            /// <summary>
            /// Only flips the panel's _lobbyMore flag; no lobby change is sent.
            /// </summary>
            internal void ToggleMore()
            {
                panel._lobbyMore = !panel._lobbyMore;
            }

            internal void SetHelpEnemies(bool on)
            {
                panel.LobbyChange("Gegnern helfen " + (on ? "an" : "aus"), delegate(TeamConfig c)
                {
                    c.HelpEnemies = on;
                });
            }

            internal void SetEnemyBackpacks(bool on)
            {
                panel.LobbyChange("Gegner-Rucksäcke " + (on ? "an" : "aus"), delegate(TeamConfig c)
                {
                    c.EnemyBackpacks = on;
                });
            }

            internal void SetCarryEnemies(bool on)
            {
                panel.LobbyChange("Gegner tragen " + (on ? "an" : "aus"), delegate(TeamConfig c)
                {
                    c.CarryEnemies = on;
                });
            }

            internal void SetTeamSkins(bool on)
            {
                panel.LobbyChange("Teamfarbe als Haut " + (on ? "an" : "aus"), delegate(TeamConfig c)
                {
                    c.TeamSkins = on;
                });
            }
        }

        private sealed class LobbyModes
        {
            public List<GameModes.Info> all;

            public LobbyRules rules;

            /// <summary>
            /// Sends the mode through LobbyGame, and the delegate sets it via LobbySetGameMode
            /// instead of assigning a field; all[i] is looked up again when the delegate runs.
            /// </summary>
            internal void SetMode(int i)
            {
                rules.panel.LobbyGame("Modus " + all[i].Id, delegate(GameSpec x2)
                {
                    WorkshopPanel.LobbySetGameMode(x2, all[i].Id);
                });
            }
        }

        /// <summary>
        /// Holds one time-limit index and writes owner.limits[i] into the spec, the same write that
        /// TimeLimits.SetTimeLimit makes through its delegate.
        /// </summary>
        private sealed class TimeLimitChoice
        {
            public int i;

            public TimeLimits owner;

            internal void Apply(GameSpec x2)
            {
                x2.TimeLimit = owner.limits[i];
            }
        }

        private sealed class TimeWinChoices
        {
            public string[] tws;

            public LobbyRules rules;

            // Bei Zeitablauf gewinnt …
            internal void SetTimeWin(int i)
            {
                // The label shows the raw tws entry, and the delegate writes that same entry into
                // TimeWin.
                rules.panel.LobbyGame("Bei Zeitablauf " + tws[i], delegate(GameSpec x2)
                {
                    x2.TimeWin = tws[i];
                });
            }
        }

        /// <summary>
        /// Index-bound variant of SetTimeWin's write: reads choices.tws[i] at the moment Apply
        /// runs.
        /// </summary>
        private sealed class TimeWinChoice
        {
            public int i;

            public TimeWinChoices choices;

            internal void Apply(GameSpec x2)
            {
                x2.TimeWin = choices.tws[i];
            }
        }

        /// <summary>
        /// This class and the three that follow each store one bool and copy it into a single
        /// TeamConfig flag, matching the delegates in the LobbyRules setters.
        /// </summary>
        private sealed class HelpEnemiesChange
        {
            public bool on;

            internal void Apply(TeamConfig c)
            {
                c.HelpEnemies = on;
            }
        }

        private sealed class EnemyBackpacksChange
        {
            public bool on;

            internal void Apply(TeamConfig c)
            {
                c.EnemyBackpacks = on;
            }
        }

        private sealed class CarryEnemiesChange
        {
            public bool on;

            internal void Apply(TeamConfig c)
            {
                c.CarryEnemies = on;
            }
        }

        private sealed class TeamSkinsChange
        {
            public bool on;

            internal void Apply(TeamConfig c)
            {
                c.TeamSkins = on;
            }
        }

        /// <summary>
        /// Sets the mode through LobbySetGameMode using modes.all[i].Id, the same path as
        /// LobbyModes.SetMode.
        /// </summary>
        private sealed class ModeChoice
        {
            public int i;

            public LobbyModes modes;

            internal void Apply(GameSpec x2)
            {
                WorkshopPanel.LobbySetGameMode(x2, modes.all[i].Id);
            }
        }

        private sealed class LineupChoices
        {
            public string[] ls;

            public LobbyRules rules;

            /// <summary>
            /// Lineups go through LobbySetLineup with only the string, so unlike the other setters
            /// no label or delegate is built here.
            /// </summary>
            internal void SetLineup(int i)
            {
                rules.panel.LobbySetLineup(ls[i]);
            }
        }

        /// <summary>
        /// Team count and assignment options: counts and assigns are indexed by the chosen button,
        /// and rules supplies the panel for LobbyChange.
        /// </summary>
        private sealed class TeamSetup
        {
            public List<int> counts;

            public string[] assigns;

            public LobbyRules rules;

            internal void SetCount(int i)
            {
                // Label example: counts[i] = 4 gives "4 Teams", and the delegate writes the same 4
                // into c.Count.
                rules.panel.LobbyChange(string.Format("{0} Teams", counts[i]), delegate(TeamConfig c)
                {
                    c.Count = counts[i];
                });
            }

            internal void SetAssign(int i)
            {
                rules.panel.LobbyChange("Zuteilung " + assigns[i], delegate(TeamConfig c)
                {
                    c.Assign = assigns[i];
                });
            }
        }

        /// <summary>
        /// Writes setup.counts[i] into the config; TeamAssignChoice below does the same for
        /// assigns.
        /// </summary>
        private sealed class TeamCountChoice
        {
            public int i;

            public TeamSetup setup;

            internal void Apply(TeamConfig c)
            {
                c.Count = setup.counts[i];
            }
        }

        private sealed class TeamAssignChoice
        {
            public int i;

            public TeamSetup setup;

            internal void Apply(TeamConfig c)
            {
                c.Assign = setup.assigns[i];
            }
        }

        private sealed class FriendlyFireChange
        {
            public bool on;

            internal void Apply(TeamConfig c)
            {
                c.FriendlyFire = on;
            }
        }

        /// <summary>
        /// Needs no owner reference because GraceSteps is a static member of WorkshopPanel.
        /// </summary>
        private sealed class GraceChoice
        {
            public int i;

            internal void Apply(TeamConfig c)
            {
                c.Grace = WorkshopPanel.GraceSteps[i];
            }
        }

        /// <summary>
        /// limits is a float array of selectable time limits; rules supplies the panel for
        /// LobbyGame.
        /// </summary>
        private sealed class TimeLimits
        {
            public float[] limits;

            public LobbyRules rules;

            internal void SetTimeLimit(int i)
            {
                // {0:0} rounds the shown number to a whole second (92.7 shows as "93 s"), while
                // the delegate stores the exact float.
                rules.panel.LobbyGame(string.Format("Zeitlimit {0:0} s", limits[i]), delegate(GameSpec x2)
                {
                    x2.TimeLimit = limits[i];
                });
            }
        }

        /// <summary>
        /// KotH contested-rule choices: rules holds the option strings and panel receives each
        /// change through LobbyGame.
        /// </summary>
        private sealed class KothSettings
        {
            public string[] rules;

            public WorkshopPanel panel;

            internal void SetContested(int i)
            {
                panel.LobbyGame("KotH-Regel " + rules[i], delegate(GameSpec x2)
                {
                    // Every KotH change first stores x2.KothR into KothRules and then sets one
                    // field on it, so the write lands on the value KothR yields rather than on
                    // whatever KothRules held before.
                    x2.KothRules = x2.KothR;
                    x2.KothRules.Contested = rules[i];
                });
            }
        }

        /// <summary>
        /// Hold-time options in seconds, reaching the panel through koth.
        /// </summary>
        private sealed class KothHoldChoices
        {
            public float[] hold;

            public WorkshopPanel.KothSettings koth;

            internal void SetHold(int i)
            {
                koth.panel.LobbyGame(string.Format("KotH-Haltezeit {0:0} s", hold[i]), delegate(GameSpec x2)
                {
                    x2.KothRules = x2.KothR;
                    x2.KothRules.Hold = hold[i];
                });
            }
        }

        /// <summary>
        /// Index-bound form of SetHold's delegate, with the same KothR-then-field order.
        /// </summary>
        private sealed class KothHoldChoice
        {
            public int i;

            public WorkshopPanel.KothHoldChoices choices;

            internal void Apply(GameSpec x2)
            {
                x2.KothRules = x2.KothR;
                x2.KothRules.Hold = choices.hold[i];
            }
        }

        private sealed class KothContestedChoice
        {
            public int i;

            public WorkshopPanel.KothSettings koth;

            internal void Apply(GameSpec x2)
            {
                x2.KothRules = x2.KothR;
                x2.KothRules.Contested = koth.rules[i];
            }
        }

        /// <summary>
        /// wv holds the rotation intervals in seconds; the label rounds them like the other time
        /// labels.
        /// </summary>
        private sealed class KothRotateChoices
        {
            public float[] wv;

            public WorkshopPanel.KothSettings koth;

            internal void SetRotate(int i)
            {
                koth.panel.LobbyGame(string.Format("Hügel wandert {0:0} s", wv[i]), delegate(GameSpec x2)
                {
                    x2.KothRules = x2.KothR;
                    x2.KothRules.Rotate = wv[i];
                });
            }
        }

        private sealed class KothRotateChoice
        {
            public int i;

            public WorkshopPanel.KothRotateChoices choices;

            internal void Apply(GameSpec x2)
            {
                x2.KothRules = x2.KothR;
                x2.KothRules.Rotate = choices.wv[i];
            }
        }

        /// <summary>
        /// Race win and fall options; like KotH, each write first assigns x2.RaceR to RaceRules and
        /// then sets one field.
        /// </summary>
        private sealed class RaceSettings
        {
            public string[] wins;

            public string[] falls;

            public WorkshopPanel panel;

            internal void SetWin(int i)
            {
                panel.LobbyGame("Renn-Sieg " + wins[i], delegate(GameSpec x2)
                {
                    x2.RaceRules = x2.RaceR;
                    x2.RaceRules.Win = wins[i];
                });
            }

            internal void SetOnFall(int i)
            {
                panel.LobbyGame("Sturz " + falls[i], delegate(GameSpec x2)
                {
                    x2.RaceRules = x2.RaceR;
                    x2.RaceRules.OnFall = falls[i];
                });
            }
        }

        /// <summary>
        /// Index-bound form of SetWin; RaceFallChoice below does the same for falls.
        /// </summary>
        private sealed class RaceWinChoice
        {
            public int i;

            public WorkshopPanel.RaceSettings race;

            internal void Apply(GameSpec x2)
            {
                x2.RaceRules = x2.RaceR;
                x2.RaceRules.Win = race.wins[i];
            }
        }

        private sealed class RaceFallChoice
        {
            public int i;

            public WorkshopPanel.RaceSettings race;

            internal void Apply(GameSpec x2)
            {
                x2.RaceRules = x2.RaceR;
                x2.RaceRules.OnFall = race.falls[i];
            }
        }

        /// <summary>
        /// Map-picker state for one draw: the filter test with per-facet counts, the current-map
        /// sort key, player-count labels and the actions that change filters and paging.
        /// </summary>
        private sealed class MapBrowser
        {
            /// <summary>
            /// Forwarded to LbbUse as its second argument when each entry's usability is computed.
            /// </summary>
            public bool pub;

            public WorkshopPanel panel;

            /// <summary>
            /// Mode ids paired with entry counts; IsModeMissing searches it case-insensitively.
            /// </summary>
            public List<ValueTuple<string, int>> modeCounts;

            /// <summary>
            /// Player count that PlayerLabel marks as "now"; values of 0 or below never get the
            /// mark.
            /// </summary>
            public int now;

            public List<int> playerSteps;

            public Func<string, bool> textMatch;

            /// <summary>
            /// Pairs an entry with the LbbUse result so the usability (Item2.Item1) is computed
            /// once and read later by Passes.
            /// </summary>
            internal ValueTuple<WorkshopLibrary.Entry, ValueTuple<WorkshopPanel.LbMapUse, Color, string, WorkshopPanel.LbbAction>> WithUse(WorkshopLibrary.Entry e)
            {
                return new ValueTuple<WorkshopLibrary.Entry, ValueTuple<WorkshopPanel.LbMapUse, Color, string, WorkshopPanel.LbbAction>>(e, WorkshopPanel.LbbUse(e, pub));
            }

            /// <summary>
            /// Applies every active filter in turn; skip names one facet to leave out, so a facet's
            /// option counts reflect all the other filters.
            /// </summary>
            internal bool Passes(ValueTuple<WorkshopLibrary.Entry, ValueTuple<WorkshopPanel.LbMapUse, Color, string, WorkshopPanel.LbbAction>> t, string skip = null)
            {
                WorkshopLibrary.Entry entry = t.Item1;
                // The playable-only check has no skip key and applies to every count.
                if (panel._lbbPlayableOnly && t.Item2.Item1 == WorkshopPanel.LbMapUse.No)
                {
                    return false;
                }
                // An empty filter set means no restriction; a null Mode is compared as "".
                // Example: with {"koth"} selected, an entry of mode "race" fails here, but passes
                // when skip is "mode", so the race option still shows its count.
                if (skip != "mode" && panel._lbbModes.Count > 0 && !panel._lbbModes.Contains(entry.Mode ?? ""))
                {
                    return false;
                }
                if (skip != "lineup" && panel._lbbLineups.Count > 0 && !panel._lbbLineups.Contains(entry.Lineup ?? ""))
                {
                    return false;
                }
                if (skip != "origin" && panel._lbbOrigins.Count > 0 && !panel._lbbOrigins.Contains(WorkshopPanel.LbbOrigin(entry)))
                {
                    return false;
                }
                if (skip != "cat" && panel._lbbCats.Count > 0 && !panel._lbbCats.Contains(entry.Category ?? ""))
                {
                    return false;
                }
                // A player filter of 0 means "any"; above 0 the entry must fit that number
                // according to LbbFits.
                if (skip != "players" && panel._lbbPlayers > 0 && !WorkshopPanel.LbbFits(entry, panel._lbbPlayers))
                {
                    return false;
                }
                // The search text is trimmed, so whitespace alone counts as no search; otherwise
                // any one hit among title, author, id, description, mode display name or a tag is
                // enough.
                string q = panel._lbbSearch.Trim();
                return q.Length <= 0 || WorkshopPanel.Has(entry.Title, q) || WorkshopPanel.Has(entry.Author, q) || WorkshopPanel.Has(entry.Id, q) || WorkshopPanel.Has(entry.Description, q) || WorkshopPanel.Has(WorkshopPanel.LbbModeName(entry.Mode), q) || entry.Tags.Any((string tg) => WorkshopPanel.Has(tg, q));
            }

            // Eintrag passt (Spielbarkeit/Modus/Lineup/Spielerzahl/Kategorie/Suche).
            internal bool Matches(ValueTuple<WorkshopLibrary.Entry, ValueTuple<WorkshopPanel.LbMapUse, Color, string, WorkshopPanel.LbbAction>> t)
            {
                return this.Passes(t, null);
            }

            /// <summary>
            /// Yields 0 for the map currently chosen in the lobby and 1 for all others, so an
            /// ascending sort on this key puts the current map first.
            /// </summary>
            internal int CurrentFirst(ValueTuple<WorkshopLibrary.Entry, ValueTuple<WorkshopPanel.LbMapUse, Color, string, WorkshopPanel.LbbAction>> t)
            {
                return t.Item1 != panel._lbMapEntry ? 1 : 0;
            }

            /// <summary>
            /// Closes the picker and scrolls back to the top.
            /// </summary>
            internal void ClosePicker()
            {
                panel._lbPick = false;
                panel._scroll = Vector2.zero;
                // _lbbShowMode is read before it is cleared: when set, the right tab switches to
                // 2, and reversing these two steps would lose that switch.
                if (panel._lbbShowMode)
                {
                    panel._lobbyRightTab = 2;
                }
                panel._lbbShowMode = false;
            }

            // Anzahl je Spielweise — unter den übrigen aktiven Filtern
            internal bool MatchesExceptMode(ValueTuple<WorkshopLibrary.Entry, ValueTuple<WorkshopPanel.LbMapUse, Color, string, WorkshopPanel.LbbAction>> t)
            {
                return this.Passes(t, "mode");
            }

            /// <summary>
            /// True when no entry of modeCounts has this id, ignoring case.
            /// </summary>
            internal bool IsModeMissing(string id)
            {
                return !modeCounts.Any((ValueTuple<string, int> c) => string.Equals(c.Item1, id, StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Example with now = 4: 0 gives "any"/"egal", 4 gives "now 4"/"jetzt 4", and 6 gives
            /// "6".
            /// </summary>
            internal string PlayerLabel(int n)
            {
                return (n != 0) ? ((n == this.now && this.now > 0) ? Loc.Tr($"jetzt {n}", $"now {n}") : n.ToString()) : Loc.Tr("egal", "any");
            }

            /// <summary>
            /// Compares the step at index i with the selected count, so the step 0 is marked when
            /// no player filter is set.
            /// </summary>
            internal bool IsPlayerStep(int i)
            {
                return playerSteps[i] == panel._lbbPlayers;
            }

            // Anzahl je Kategorie — unter den übrigen aktiven Filtern
            internal bool MatchesWithCategory(ValueTuple<WorkshopLibrary.Entry, ValueTuple<WorkshopPanel.LbMapUse, Color, string, WorkshopPanel.LbbAction>> t)
            {
                // Besides ignoring the category filter, it drops entries without a category, so
                // uncategorised maps add to no category count.
                return Passes(t, "cat") && !string.IsNullOrEmpty(t.Item1.Category);
            }

            /// <summary>
            /// Every filter change in these helpers also resets _lbbPage to 0, because the shorter
            /// result list may not reach the old page.
            /// </summary>
            internal void TogglePlayableOnly()
            {
                panel._lbbPlayableOnly = !panel._lbbPlayableOnly;
                panel._lbbPage = 0;
            }

            /// <summary>
            /// Stores p without bounds checks; the caller must pass a valid page.
            /// </summary>
            internal void SetPage(int p)
            {
                panel._lbbPage = p;
            }
        }

        /// <summary>
        /// Remove returns false when k is absent, and only then is k added, so one call toggles
        /// membership; ModeToggle, LineupToggle and OriginToggle use the same pattern.
        /// </summary>
        private sealed class CategoryToggle
        {
            public string k;

            public MapBrowser browser;

            internal void Toggle()
            {
                if (!browser.panel._lbbCats.Remove(k))
                {
                    browser.panel._lbbCats.Add(k);
                }
                browser.panel._lbbPage = 0;
            }
        }

        /// <summary>
        /// Stores the sort key and returns to the first page.
        /// </summary>
        private sealed class SortChoice
        {
            public int k;

            public MapBrowser browser;

            internal void Apply()
            {
                browser.panel._lbbSort = k;
                browser.panel._lbbPage = 0;
            }
        }

        private sealed class ModeToggle
        {
            public string k;

            public MapBrowser browser;

            internal void Toggle()
            {
                if (!browser.panel._lbbModes.Remove(k))
                {
                    browser.panel._lbbModes.Add(k);
                }
                browser.panel._lbbPage = 0;
            }
        }

        /// <summary>
        /// Counts entries for one lineup: all other filters apply, and the lineup must equal l
        /// ignoring case.
        /// </summary>
        private sealed class LineupFilter
        {
            public string l;

            public MapBrowser browser;

            internal bool Matches(ValueTuple<WorkshopLibrary.Entry, ValueTuple<WorkshopPanel.LbMapUse, Color, string, WorkshopPanel.LbbAction>> t)
            {
                return browser.Passes(t, "lineup") && string.Equals(t.Item1.Lineup, l, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class LineupToggle
        {
            public string k;

            public LineupFilter filter;

            internal void Toggle()
            {
                if (!filter.browser.panel._lbbLineups.Remove(k))
                {
                    filter.browser.panel._lbbLineups.Add(k);
                }
                filter.browser.panel._lbbPage = 0;
            }
        }

        /// <summary>
        /// Sets the player filter, where 0 means any count, and restarts paging.
        /// </summary>
        private sealed class PlayerChoice
        {
            public int v;

            public MapBrowser browser;

            internal void Apply()
            {
                browser.panel._lbbPlayers = v;
                browser.panel._lbbPage = 0;
            }
        }

        /// <summary>
        /// Same as LineupFilter, but the origin must equal key exactly as LbbOrigin returns it.
        /// </summary>
        private sealed class OriginFilter
        {
            public string key;

            public MapBrowser browser;

            internal bool Matches(ValueTuple<WorkshopLibrary.Entry, ValueTuple<WorkshopPanel.LbMapUse, Color, string, WorkshopPanel.LbbAction>> t)
            {
                return browser.Passes(t, "origin") && WorkshopPanel.LbbOrigin(t.Item1) == key;
            }
        }

        private sealed class OriginToggle
        {
            public string k;

            public OriginFilter filter;

            internal void Toggle()
            {
                if (!filter.browser.panel._lbbOrigins.Remove(k))
                {
                    filter.browser.panel._lbbOrigins.Add(k);
                }
                filter.browser.panel._lbbPage = 0;
            }
        }

        /// <summary>
        /// Moderation detail view for one item: kx/kw and vx/vw are the x and width of the key and
        /// value columns, and ry is the y of the next row, advanced by Row.
        /// </summary>
        private sealed class ModDetail
        {
            public WorkshopPanel panel;

            public float kx;

            public float ry;

            public float kw;

            public float vx;

            public float vw;

            public Moderation.Item item;

            /// <summary>
            /// Case-insensitive match of an item id against the panel's open detail id.
            /// </summary>
            internal bool IsShown(Moderation.Item c)
            {
                return string.Equals(c.Id, panel._modDetailId, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Clearing both _modDetailId and _modDetail closes the detail; ShowOwnerContents and
            /// OwnerLink clear the same pair.
            /// </summary>
            internal void Close()
            {
                panel._modDetailId = null;
                panel._modDetail = null;
            }

            /// <summary>
            /// Switches to the Reports tab, calls SetShowAll(false) and TouchList(true) on
            /// Moderation, and scrolls back to the top.
            /// </summary>
            internal void ShowReports()
            {
                panel._modTab = WorkshopPanel.ModTab.Reports;
                Moderation.SetShowAll(false);
                Moderation.TouchList(true);
                panel._scroll = Vector2.zero;
            }

            /// <summary>
            /// Draws a muted key and a normal value, each 24 px high, then moves ry down 26 px;
            /// rows starting at ry = 100 land at 100, 126 and 152.
            /// </summary>
            internal void Row(string k, string v)
            {
                WorkshopPanel.Label(new Rect(kx, ry, kw, 24f), k, panel.St(WorkshopPanel.F.Body, 13, WorkshopPanel.Ws.Muted, TextAnchor.MiddleLeft));
                WorkshopPanel.Label(new Rect(vx, ry, vw, 24f), v, panel.St(WorkshopPanel.F.Body, 13, WorkshopPanel.Ws.Text, TextAnchor.MiddleLeft));
                ry += 26f;
            }

            internal void MakePublic()
            {
                panel.AskModAction(item, "public");
            }

            internal void MakePrivate()
            {
                panel.AskModAction(item, "private");
            }

            internal void Inspect()
            {
                panel.StartModInspect(item.Id);
            }

            internal void Open()
            {
                panel.OpenModContent(item.Kind, item.Id, item.Status, item.Private);
            }

            internal void Hide()
            {
                panel.AskModAction(item, "hide");
            }

            /// <summary>
            /// Items with status "pending_review" get "approve"; any other status gets "restore".
            /// </summary>
            internal void ApproveOrRestore()
            {
                panel.AskModAction(item, item.Status == "pending_review" ? "approve" : "restore");
            }

            internal void Remove()
            {
                panel.AskModAction(item, "remove");
            }

            /// <summary>
            /// Sets the owner whose contents Moderation should list, then closes the detail.
            /// </summary>
            internal void ShowOwnerContents()
            {
                Moderation.SetContentsOwner(item.Owner, item.OwnerName);
                panel._modDetailId = null;
                panel._modDetail = null;
            }
        }

        /// <summary>
        /// Owner link for item o; does the same as ModDetail.ShowOwnerContents but reaches the
        /// panel through detail.
        /// </summary>
        private sealed class OwnerLink
        {
            public Moderation.Item o;

            public WorkshopPanel.ModDetail detail;

            internal void ShowContents()
            {
                Moderation.SetContentsOwner(o.Owner, o.OwnerName);
                detail.panel._modDetailId = null;
                detail.panel._modDetail = null;
            }
        }

        /// <summary>
        /// Shared by the per-group action helpers below; onResolved is built on first use from Done
        /// and then reused.
        /// </summary>
        private sealed class GroupActions
        {
            public WorkshopPanel panel;

            public Moderation.Group g;

            public Action<bool, string, string> onResolved;

            /// <summary>
            /// Reports the outcome through Say with the German and English texts; the second
            /// argument is true when ok is false.
            /// </summary>
            internal void Done(bool ok, string de, string en)
            {
                panel.Say(Loc.Tr(de, en), !ok);
            }
        }

        private sealed class GroupOpen
        {
            public Moderation.Group gg;

            public WorkshopPanel.GroupActions actions;

            internal void Open()
            {
                actions.panel.OpenModContent(gg);
            }
        }

        private sealed class GroupResolve
        {
            public long rid;

            public WorkshopPanel.GroupActions actions;

            /// <summary>
            /// Resolves report rid, passing the cached onResolved so every resolve of this group
            /// reports through the same Done.
            /// </summary>
            internal void Resolve()
            {
                Moderation.ResolveReport(rid, actions.onResolved ?? (actions.onResolved = new Action<bool, string, string>(actions.Done)));
            }
        }

        private sealed class GroupHide
        {
            public Moderation.Group gg;

            public WorkshopPanel.GroupActions actions;

            internal void Hide()
            {
                actions.panel.AskModAction(gg, "hide");
            }
        }

        private sealed class GroupApprove
        {
            public Moderation.Group gg;

            public WorkshopPanel.GroupActions actions;

            /// <summary>
            /// Same rule as ModDetail.ApproveOrRestore, applied to the group's status.
            /// </summary>
            internal void Approve()
            {
                actions.panel.AskModAction(gg, (gg.Status == "pending_review") ? "approve" : "restore");
            }
        }

        private sealed class GroupRemove
        {
            public Moderation.Group gg;

            public WorkshopPanel.GroupActions actions;

            internal void Remove()
            {
                actions.panel.AskModAction(gg, "remove");
            }
        }

        private sealed class GroupDismiss
        {
            public Moderation.Group gg;

            public WorkshopPanel.GroupActions actions;

            internal void Dismiss()
            {
                actions.panel.AskModAction(gg, "dismiss");
            }
        }

        private sealed class GroupPublic
        {
            public Moderation.Group gg;

            public WorkshopPanel.GroupActions actions;

            internal void MakePublic()
            {
                actions.panel.AskModAction(gg, "public");
            }
        }

        private sealed class GroupPrivate
        {
            public Moderation.Group gg;

            public WorkshopPanel.GroupActions actions;

            internal void MakePrivate()
            {
                actions.panel.AskModAction(gg, "private");
            }
        }

        private sealed class GroupInspect
        {
            public string mid;

            public WorkshopPanel.GroupActions actions;

            internal void Inspect()
            {
                actions.panel.StartModInspect(mid);
            }
        }

        /// <summary>
        /// g.Item2 is the catalog id to look for; the three Matches methods check the Remote of an
        /// asset, an item or a map against it.
        /// </summary>
        private sealed class CatalogMatch
        {
            public ValueTuple<string, string, string, bool> g;

            /// <summary>
            /// A null Remote never matches; ids are compared ignoring case.
            /// </summary>
            internal bool IsSame(OnlineCatalog.Remote r)
            {
                return r != null && string.Equals(r.Id, g.Item2, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesAsset(WorkshopAssets.Item i)
            {
                return IsSame(i.Remote);
            }

            internal bool MatchesItem(WorkshopItems.Entry i)
            {
                return IsSame(i.Remote);
            }

            internal bool MatchesMap(WorkshopLibrary.Entry e)
            {
                return IsSame(e.Remote);
            }
        }

        /// <summary>
        /// Editing state for one news draft d; SetMotd and SetUpdate only set its Kind string.
        /// </summary>
        private sealed class NewsEditor
        {
            public NewsItem d;

            public WorkshopPanel panel;

            internal void SetMotd()
            {
                d.Kind = "motd";
            }

            internal void SetUpdate()
            {
                d.Kind = "update";
            }

            /// <summary>
            /// On success the draft is replaced with a new empty one and the edit id set to 0; on
            /// failure the draft stays, so it can be sent again.
            /// </summary>
            internal void Saved(bool good, string de, string en)
            {
                panel.Say(Loc.Tr(de, en), !good);
                if (good)
                {
                    panel._newsDraft = new NewsItem();
                    panel._newsEditId = 0L;
                }
            }

            internal void Reset()
            {
                panel._newsDraft = new NewsItem();
                panel._newsEditId = 0L;
            }
        }

        private sealed class NewsSend
        {
            public NewsItem send;

            public WorkshopPanel.NewsEditor editor;

            /// <summary>
            /// Id above 0 sends an update to the existing entry, and 0 or below creates a new one;
            /// both outcomes come back through editor.Saved.
            /// </summary>
            internal void Send()
            {
                if (send.Id > 0)
                {
                    News.ModUpdate(send, new Action<bool, string, string>(editor.Saved));
                }
                else
                {
                    News.ModCreate(send, new Action<bool, string, string>(editor.Saved));
                }
            }
        }

        /// <summary>
        /// Detail view for one catalog entry r: matches download jobs to it, opens and closes the
        /// report form and starts a tag search.
        /// </summary>
        private sealed class MapDetail
        {
            public OnlineCatalog.Remote r;

            public WorkshopPanel panel;

            public Action<bool, string, string> onReported;

            /// <summary>
            /// The job kind is normalised with OnlineCatalog.Norm but r.Kind is compared as it
            /// stands with ordinal equality, so r.Kind must already be in that form to match.
            /// </summary>
            internal bool IsOwnJob(DownloadJob j)
            {
                return j.Ref != null && WorkshopPanel.Eq(j.Ref.Id, r.Id) && string.Equals(OnlineCatalog.Norm(j.Ref.Kind), r.Kind);
            }

            internal void OpenReport()
            {
                panel._reportOpen = true;
            }

            internal void Reported(bool ok, string de, string en)
            {
                panel.Say(Loc.Tr(de, en), !ok);
            }

            /// <summary>
            /// Closes the report form and empties its text.
            /// </summary>
            internal void CloseReport()
            {
                panel._reportOpen = false;
                panel._reportText = "";
                // Setting keyboardControl to 0 takes keyboard focus away from the report text
                // field.
                GUIUtility.keyboardControl = 0;
            }

            /// <summary>
            /// Puts the tag into the search, calls PushHistory, then switches to Browse with no
            /// map, asset or item selected and the scroll back at the top.
            /// </summary>
            internal void SearchTag(string t)
            {
                panel._search = t;
                panel.PushHistory();
                panel._page = WorkshopPanel.Page.Browse;
                panel._map = null;
                panel._asset = null;
                panel._item = null;
                panel._scroll = Vector2.zero;
            }
        }
    }
}
