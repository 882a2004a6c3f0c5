using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using LorviNex.Bridge;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Generation;
using LorviNex.Net;
using LorviNex.Teams;
using UnityEngine;

namespace LorviNex.Bridge
{
    using Player = Photon.Realtime.Player;

    /// Bridge-Methoden für die Team-Schicht.
    /// teams.get / teams.set bearbeiten die Blöcke teams und players der offenen Karte (speichern: map.save).
    /// teams.state zeigt den Live-Stand im Photon-Raum; teams.config (pmf.tcfg) und teams.assign (pmf.teams) gehen nur beim Host.
    /// teams.log liefert die letzten Regelentscheidungen mit Angreifer.
    /// Was die Karte festlegt, ist verbindlich; alle übrigen Regeln wählt der Host.
    internal static class TeamsBridge
    {
        /// <summary>
        /// Lookup cache for RankedRun. The flag is set before the reflection search, so a failed
        /// search is not repeated, and _rankedProp then stays null for the rest of the process.
        /// </summary>
        private static bool _rankedLooked;
        private static PropertyInfo _rankedProp;

        /// <summary>
        /// Mode spellings handed to EditorUi.TeamCanon by NormalizeBlock and ValidateConfig;
        /// TeamCanon's result replaces the value only when it is not null.
        /// </summary>
        private static readonly string[] Modes = { "coop", "teams", "ffa" };
        /// <summary>
        /// Every key a teams patch may carry. NormalizeKeys rejects anything else, and teams.set
        /// additionally accepts ff as an alias that it renames to friendlyFire.
        /// </summary>
        private static readonly string[] BlockKeys = { "enabled", "mode", "count", "assign", "friendlyFire", "helpEnemies", "enemyBackpacks", "carryEnemies", "grace",
            "win", "kothRule", "kothNeed", "kothDecay",
            "timeLimit", "timeWin", "teamSkins", "list" };
        /// <summary>
        /// Keys of the players block. ReadPlayers also accepts recommended, which it stores as
        /// recommendedMin.
        /// </summary>
        private static readonly string[] PlayerKeys = { "min", "max", "recommendedMin", "recommendedMax" };
        /// <summary>
        /// Allowed keys both for each element of teams.list and for the single entry object of
        /// teams.set.
        /// </summary>
        private static readonly string[] EntryKeys = { "name", "color", "spawns" };
        /// <summary>
        /// Field names of the host config. Here ff is canonical and friendlyFire is the alias, the
        /// reverse of the map block's naming.
        /// </summary>
        private static readonly string[] ConfigKeys = { "mode", "count", "assign", "ff", "helpEnemies", "enemyBackpacks", "carryEnemies", "grace", "win", "kothRule",
            "kothNeed", "kothDecay", "timeLimit", "timeWin", "teamSkins", "names", "colors", "game" };
        /// <summary>
        /// teams.config parameters that steer the call rather than the config. They are skipped
        /// when flat fields are collected and are the only names allowed beside a config object.
        /// </summary>
        private static readonly string[] ConfigControl = { "config", "fromMap", "reset", "dryRun" };
        /// Teilpatch-Merge: Listen werden ersetzt, null-Werte ignoriert (die entfernt der Aufrufer vorher selbst).
        private static readonly JsonMergeSettings PatchMerge = new JsonMergeSettings
        {
            MergeArrayHandling = MergeArrayHandling.Replace,
            MergeNullValueHandling = MergeNullValueHandling.Ignore
        };

        /// <summary>
        /// Text selector handed to EditorUi helpers. It returns the German half of a German/English
        /// pair, so issue texts in the answers come back in German.
        /// </summary>
        private static string De(string de, string en)
        {
            return de;
        }

        // ---- teams.* (Karten-Editor) -------------------------------------------------------------------------

        /// {} → Blöcke teams und players der offenen Karte, aufgelöst und geprüft.
        [BridgeMethod("teams.get")]
        private static void TeamsGet(JObject p, EditorBridge.Job job)
        {
            // Without the notes argument, BlockAnswer leaves the notes field out of the answer.
            LorviNex.Format.PeakMap map = RequireMap();
            job.Complete(BlockAnswer(map, null));
        }

        /// { teams?, team? + entry?, players?, replace? }
        ///   teams     Teilpatch an den Block, null löscht ihn
        ///   team      Index eines Eintrags, entry {name?, color?, spawns?} setzt dessen Felder
        ///   players   Block { min, max, recommendedMin, recommendedMax }, null löscht ihn
        ///   replace   bei den Vorgaben beginnen statt beim bestehenden Block
        [BridgeMethod("teams.set")]
        private static void TeamsSet(JObject p, EditorBridge.Job job)
        {
            // The map check runs before the busy check, so with no map loaded the caller gets the
            // missing-map error even during a build.
            LorviNex.Format.PeakMap map = RequireMap();
            // Refuses before anything is read or changed, so a rejected call leaves the map
            // exactly as it was.
            if (ForgeLoad.Busy)
            {
                throw new InvalidOperationException("teams.set: der Kartenaufbau läuft gerade – nach dem Aufbau erneut (load.state zeigt busy).");
            }
            var notes = new List<string>();
            // Snapshot of the block before the edit, returned as before; it is null when the map
            // had no teams block.
            var before = map.Teams != null ? JObject.FromObject(map.Teams) : null;
            JToken teamsTok = p["teams"];
            // A team index that is present but JSON null counts as not given.
            bool entryGiven = p["team"] != null && p["team"].Type != JTokenType.Null;
            bool replace = Flag(p, "replace");

            JToken playersTok = p["players"];
            // At least one of teams, team or players must be present. A players or teams key that
            // is present with a null value counts here and means delete.
            if (teamsTok == null && !entryGiven && playersTok == null)
                throw new ArgumentException("teams.set: nichts zu tun – teams {Teil-Patch des Blocks; null löscht ihn}, team + entry {name, color, spawns} und/oder players {min, max, recommendedMin, recommendedMax} (null löscht).");

            // oldPlayers is kept for rollback. newPlayers starts as the current value, so a call
            // without players writes back what the map already has.
            LorviNex.Format.PlayersSpec oldPlayers = map.Players;
            LorviNex.Format.PlayersSpec newPlayers = map.Players;
            if (playersTok != null)
            {
                // ReadPlayers turns a null token into null, which deletes the block once it is
                // assigned.
                newPlayers = ReadPlayers(playersTok, notes);
                // Players only: the teams block is neither parsed nor normalized, and only the new
                // player counts are checked against the existing block.
                if (teamsTok == null && !entryGiven)
                {
                    // Nur die Spielerzahl: der Block teams bleibt unberührt.
                    map.Players = newPlayers;
                    // Only entries flagged as errors block the change; warnings reach the caller
                    // later through BlockAnswer.
                    var problems = EditorUi.TeamIssues(map, map.Teams, De).Where(i => i.Error).Select(i => i.Text).ToList();
                    if (problems.Count > 0)
                    {
                        // TeamIssues reads the player counts from the map, so the new value had to
                        // be set first and is restored here before throwing.
                        map.Players = oldPlayers;
                        throw new ArgumentException("teams.set abgelehnt, nichts geändert: " + string.Join(" ", problems));
                    }
                    // Commit's result is reported as changed, next to the previous players block.
                    bool playersChanged = EditorSession.Commit();
                    Plugin.Log.LogInfo(
                        $"[Forge/Teams] Brücke teams.set: players {(newPlayers != null ? JObject.FromObject(newPlayers).ToString(Newtonsoft.Json.Formatting.None) : "entfernt")}.");
                    JObject r = BlockAnswer(map, notes);
                    r["changed"] = playersChanged;
                    r["playersBefore"] = oldPlayers != null ? JObject.FromObject(oldPlayers) : null;
                    job.Complete(r);
                    return;
                }
            }

            // Deletion of the block. It also applies newPlayers, so {teams:null, players:{…}}
            // removes the block and sets the counts in one commit. This path runs no TeamIssues
            // check.
            if (teamsTok is not null && teamsTok.Type == JTokenType.Null)
            {
                if (entryGiven)
                    throw new ArgumentException("teams.set: teams = null (Block löschen) und team/entry zugleich ergibt keinen Sinn.");
                // It is a no-op only when there is nothing to delete and no players were given. A
                // players value with an already absent block still reaches the commit below.
                if (map.Teams == null && playersTok == null)
                {
                    notes.Add("Die Karte hatte keinen Block teams – nichts gelöscht.");
                    JObject noop = BlockAnswer(map, notes);
                    noop["changed"] = false;
                    job.Complete(noop);
                    return;
                }
                map.Teams = null;
                map.Players = newPlayers;
                bool removed = EditorSession.Commit();
                // Called after each commit that adds, changes or removes the teams block.
                EditorSession.SyncSpawns();
                Plugin.Log.LogInfo("[Forge/Teams] Brücke teams.set: Block teams aus der Karte entfernt.");
                JObject done = BlockAnswer(map, notes);
                done["changed"] = removed;
                done["before"] = before;
                job.Complete(done);
                return;
            }

            // replaced means the map had no block, so the result is a new block and gets the note
            // about the missing mode below.
            bool replaced = map.Teams == null;
            // The merge base is the existing block, or the defaults of a fresh TeamsSpec when
            // replace is set or no block exists.
            JObject final = (!replace && map.Teams != null) ? JObject.FromObject(map.Teams) : JObject.FromObject(new LorviNex.Format.TeamsSpec());
            bool countPresent = false, listPresent = false;
            if (teamsTok is not null)
            {
                if (teamsTok is not JObject patch)
                    throw new ArgumentException("teams.set: teams muss ein Objekt sein (oder null zum Löschen).");
                // Works on a clone so key renaming and null stripping do not alter the caller's
                // parameters.
                patch = (JObject)patch.DeepClone();
                NormalizeKeys(patch, BlockKeys, "teams", notes, ("ff", "friendlyFire"));
                // Each list element is key-checked on its own. Null elements pass here and are
                // later replaced by empty entries in NormalizeBlock; any other non-object element
                // is rejected.
                if (patch["list"] is JArray list)
                    for (int k = 0; k < list.Count; k++)
                        if (list[k] is JObject entry) NormalizeKeys(entry, EntryKeys, $"teams.list[{k}]", notes);
                        else if (list[k].Type != JTokenType.Null)
                            throw new ArgumentException($"teams.list[{k}] muss ein Objekt {{name, color, spawns}} sein.");
                // Both flags are taken before null values are stripped, so they mean "given with a
                // real value". The count check below uses them to tell whether list arrived
                // without count.
                countPresent = patch["count"] != null && patch["count"].Type != JTokenType.Null;
                listPresent = patch["list"] != null && patch["list"].Type != JTokenType.Null;
                // A null-valued field is removed from the base, so deserialization falls back to
                // the TeamsSpec default. It is also removed from the patch, because PatchMerge
                // ignores nulls and would otherwise keep the old value. Example: {win:null} on a
                // block with win "koth" yields the default win.
                foreach (JProperty pr in patch.Properties().ToList())
                    if (pr.Value.Type == JTokenType.Null) { final.Remove(pr.Name); pr.Remove(); }
                // PatchMerge replaces arrays as a whole: a patch list with one entry replaces a
                // three-entry list rather than merging into its first element.
                final.Merge(patch, PatchMerge);
                // The note appears only when a new block was created from an existing-block merge
                // and neither enabled nor mode was sent.
                if (replaced && !replace && patch["enabled"] == null && patch["mode"] == null)
                    notes.Add("Neuer Block ohne mode: den Modus wählt der Host – mode \"coop\", \"teams\" oder \"ffa\" legt ihn verbindlich fest. Jede Regel gilt nur, wenn gesetzt (null = Host).");
            }
            LorviNex.Format.TeamsSpec spec;
            // Deserialization errors, such as a string where a number belongs, become
            // ArgumentException with the serializer's message.
            try { spec = final.ToObject<LorviNex.Format.TeamsSpec>(); }
            catch (Exception e) { throw new ArgumentException("teams.set: Block nicht lesbar – " + e.Message); }
            if (spec == null) throw new ArgumentException("teams.set: Block nicht lesbar.");
            // Runs before the count logic, so List is non-null and free of null entries when it is
            // counted.
            NormalizeBlock(spec, notes);
            int members = spec.List.Count;
            // Reconciles count and list when count is set. Example: the stored block has count 2
            // and the patch sends only a three-entry list, so count becomes 3. If the patch sends
            // count 2 alone against three stored entries, the third entry is dropped instead.
            // Sending both with a mismatch is rejected.
            if (spec.Count is { } countMap)
            {
                // Mehr Einträge als count: kam nur list, wird count angehoben; sonst werden die überzähligen Einträge gestrichen.
                if (members > countMap)
                {
                    if (listPresent && countPresent)
                        throw new ArgumentException($"teams.set: list hat {spec.List.Count} Einträge, count ist {spec.Count} – das passt nicht zusammen.");
                    // Raising count is limited to at most eight entries. A longer list sent alone
                    // falls through to trimming, as long as the current count is between 2 and 8.
                    if (listPresent && spec.List.Count <= 8)
                    {
                        notes.Add($"count von {spec.Count} auf {spec.List.Count} angehoben (so viele Einträge hat list).");
                        spec.Count = spec.List.Count;
                    }
                    else if (spec.Count is >= 2 and <= 8)
                    {
                        var dropped = new List<string>();
                        // Removes entries from the end until the list length equals count, so
                        // lower team indices and their settings survive.
                        while (spec.List.Count > spec.Count.Value)
                        {
                            int i = spec.List.Count - 1;
                            LorviNex.Format.TeamSpec e = spec.List[i];
                            // Only entries with a name, colour or spawns are reported; removed
                            // empty entries pass silently.
                            if (!string.IsNullOrEmpty(e.Name) || !string.IsNullOrEmpty(e.Color) || e.Spawns.Count > 0)
                                dropped.Add($"Team {i} ({EditorUi.TeamDisplayName(spec, i, De)})");
                            spec.List.RemoveAt(i);
                        }
                        if (dropped.Count > 0)
                            notes.Add("Mit count entfernt: " + string.Join(", ", dropped) + " – samt Namen, Farbe und Spawns.");
                    }
                }
                // EditorUi.TeamsFitList is called for any count from 2 to 8, whether or not
                // entries were dropped above. With no count, or one outside that range, it is
                // skipped.
                if (spec.Count is >= 2 and <= 8) EditorUi.TeamsFitList(spec);
            }
            if (entryGiven)
            {
                // ReadInt also accepts whole-number floats and numeric strings, so "2" and 2.0
                // both select team 2.
                int index = ReadInt(p["team"], "team");
                // The index must be below both count and the list length. When count is null, the
                // lifted comparison index >= spec.Count is false, so only the list length limits
                // it.
                if (index < 0 || index >= spec.Count || index >= spec.List.Count)
                    throw new ArgumentException(string.Format("teams.set: team {0} gibt es nicht – 0 bis {1} (count). Mehr Teams: teams {{count: …}}.", index, spec.Count - 1));
                if (p["entry"] is not JObject eSrc) throw new ArgumentException(string.Format("teams.set: entry {{name?, color?, spawns?}} für Team {0} fehlt.", index));
                JObject entry = (JObject)eSrc.DeepClone();
                NormalizeKeys(entry, EntryKeys, "entry", notes);
                LorviNex.Format.TeamSpec slot = spec.List[index];
                // A JSON null or a non-string null value clears the field to an empty string; a
                // missing key leaves the field unchanged.
                if (entry["name"] != null) slot.Name = entry["name"].Type != JTokenType.Null ? ((string)entry["name"] ?? "") : "";
                if (entry["color"] != null) slot.Color = entry["color"].Type != JTokenType.Null ? ((string)entry["color"] ?? "") : "";
                if (entry["spawns"] != null)
                {
                    // A null spawns value clears the list. An array is read element by element
                    // with ReadInt, and the error names the failing position, such as
                    // entry.spawns[2].
                    if (entry["spawns"].Type == JTokenType.Null)
                        slot.Spawns = new List<int>();
                    else if (entry["spawns"] is JArray arr)
                        slot.Spawns = arr.Select((t, i) => ReadInt(t, $"entry.spawns[{i}]")).ToList();
                    else throw new ArgumentException("entry.spawns muss eine Liste von Spawn-Indizes sein (0 = Spawn 1).");
                }
                // A second normalization trims the new name and colour, uppercases a valid colour
                // and removes duplicate spawn indices from the edited entry.
                NormalizeBlock(spec, notes);
            }

            // New player counts are set before validation because TeamIssues reads them from the
            // map; they are restored if any error is found.
            map.Players = newPlayers;
            var issues = EditorUi.TeamIssues(map, spec, De).Where(i => i.Error).Select(i => i.Text).ToList();
            if (issues.Count > 0)
            {
                map.Players = oldPlayers;
                throw new ArgumentException("teams.set abgelehnt, nichts geändert: " + string.Join(" ", issues));
            }
            // The block is assigned only after validation passes, so a rejected call changes
            // neither players nor teams.
            map.Teams = spec;
            bool changed = EditorSession.Commit();
            EditorSession.SyncSpawns();
            // Logged only when the commit reports a change; a request that repeats the current
            // state stays out of the log.
            if (changed) Plugin.Log.LogInfo($"[Forge/Teams] Brücke teams.set: {Describe(spec)}.");
            JObject ok = BlockAnswer(map, notes);
            ok["changed"] = changed;
            ok["before"] = before;
            job.Complete(ok);
        }

        /// Blockform normalisieren: Modus, Zuteilung, Sieg und Koth-Regel kanonisch, Namen und Farben getrimmt, gültige Farben
        /// groß, doppelte Spawn-Indizes gestrichen (0 = Spawn 1, wie spawns.points).
        private static void NormalizeBlock(LorviNex.Format.TeamsSpec spec, List<string> notes)
        {
            // When the mode is recognized, Enabled follows from it: coop gives false, teams and
            // ffa give true. An unknown or null mode leaves both Mode and Enabled as they were.
            string mode = spec.Mode != null ? EditorUi.TeamCanon(spec.Mode, Modes) : null;
            if (mode != null)
            {
                spec.Mode = mode;
                spec.Enabled = mode != "coop";
            }
            // Unknown assign, win and kothRule spellings are kept as given rather than cleared,
            // because TeamCanon's null result falls back to the old value.
            spec.Assign = EditorUi.TeamCanon(spec.Assign, EditorUi.TeamAssigns) ?? spec.Assign;
            spec.Win = EditorUi.TeamCanon(spec.Win, EditorUi.TeamWins) ?? spec.Win;
            spec.KothRule = EditorUi.TeamCanon(spec.KothRule, EditorUi.TeamKothRules) ?? spec.KothRule;
            spec.List ??= new List<LorviNex.Format.TeamSpec>();
            for (int i = 0; i < spec.List.Count; i++)
            {
                // Null list elements are replaced in place with an empty TeamSpec, so later code
                // can read every entry without null checks.
                LorviNex.Format.TeamSpec e = spec.List[i] ?? (spec.List[i] = new LorviNex.Format.TeamSpec());
                e.Name = (e.Name ?? "").Trim();
                e.Color = (e.Color ?? "").Trim();
                // Only colours that TeamColorValid accepts are uppercased; an invalid colour stays
                // trimmed but otherwise unchanged.
                if (EditorUi.TeamColorValid(e.Color)) e.Color = e.Color.ToUpperInvariant();
                e.Spawns ??= new List<int>();
                int before = e.Spawns.Count;
                // Distinct keeps the first occurrence of each index in its original order, so [2,
                // 0, 2] becomes [2, 0] and produces one note for that team.
                e.Spawns = e.Spawns.Distinct().ToList();
                if (e.Spawns.Count != before) notes?.Add($"Team {i}: doppelte Spawn-Indizes gestrichen.");
            }
        }

        /// {} → Live-Stand der Teams im Photon-Raum.
        ///   players – je Spieler actor/userId/name, Team (pmf.teams als teamInRoom), hasMod, alive/dead/passedOut, built, slot
        ///   teams   – je Team Name, Anzeigename, Farbe, Mitglieder, Lebende und Koth-Anteil
        ///   dazu Phase, Sieger, Schonzeit, Zeitlimit, Regelquellen (Karte/Host), Raum-Properties, problems und notes.
        [BridgeMethod("teams.state")]
        private static void TeamsState(JObject p, EditorBridge.Job job)
        {
            var problems = new List<string>();
            var notes = new List<string>();
            Photon.Realtime.Room room = PhotonNetwork.CurrentRoom;
            bool inRoom = PhotonNetwork.InRoom && room != null;
            // Outside a room props is null, and RoomSnapshot.From is still called with it so snap
            // has a value for the checks below.
            ExitGames.Client.Photon.Hashtable props = inRoom ? room.CustomProperties : null;
            RoomSnapshot snap = RoomSnapshot.From(props);
            // Each state read is wrapped: on an exception the fallback is used and the getter's
            // name and exception go into problems, so one broken getter does not hide the rest of
            // the report.
            TeamConfig cfg = Try(() => TeamState.Config, null, "TeamState.Config", problems) ?? new TeamConfig();
            // The team count is clamped to 2..8 and sizes the per-team arrays. With count 12,
            // eight rows are shown, and a player on team 9 is counted as unassigned.
            int shown = Mathf.Clamp(cfg.Count, 2, 8);
            bool active = Try(() => TeamRules.Active, false, "TeamRules.Active", problems);
            bool locked = Try(() => TeamState.Locked, false, "TeamState.Locked", problems);
            int winner = Try(() => TeamState.Winner, -1, "TeamState.Winner", problems);
            bool inGrace = Try(() => TeamState.InGrace, false, "TeamState.InGrace", problems);
            float[] koth = Try(() => TeamState.Koth, null, "TeamState.Koth", problems) ?? Array.Empty<float>();
            // Three-valued: true or false when the ranked gate answers, null when it cannot be
            // found or read.
            bool? ranked = RankedRun();
            bool customSpawns = Try(() => ForgeSpawns.Active, false, "ForgeSpawns.Active", problems);

            var players = new JArray();
            var seats = new int[shown];
            var alive = new int[shown];
            int unassigned = 0;
            // Raw assignment map from the room properties, keyed by UserId. It is null outside a
            // room or when the property is not a dictionary.
            IDictionary assigned = props != null ? PmfProps.Get(props, "pmf.teams") as IDictionary : null;
            JObject me = null;
            if (inRoom)
                foreach (Photon.Realtime.Player player in PhotonNetwork.PlayerList.OrderBy(x => x.ActorNumber))
                {
                    // The team the rules currently resolve for this player; -1 means none or a
                    // failed read.
                    int team = Try(() => TeamRules.TeamOf(player), -1, "TeamRules.TeamOf", problems);
                    // Zuteilung im Raum (pmf.teams) ist nach UserId verschlüsselt.
                    object byUser = assigned != null && !string.IsNullOrEmpty(player.UserId) && assigned.Contains(player.UserId) ? assigned[player.UserId] : null;
                    Character ch = CharacterOf(player);
                    // Unity's bool conversion treats missing or destroyed objects as false, so
                    // upright is null without a character or data, and true only when the
                    // character is neither dead nor zombified.
                    bool? upright = ch && ch.data ? !ch.data.dead && !ch.data.zombified : null;
                    PlayerSnapshot s = SessionState.Of(player);
                    bool hasMod = s is { HasMod: true };
                    // built is false before the first run (run 0) and for players without a
                    // session snapshot.
                    bool built = snap.Run > 0 && s is { } && s.Built(snap.Run);
                    // SlotFor is 0-based and shifted to 1-based. A result of 0, from SlotFor
                    // returning -1 or from the fallback after an exception, becomes null. Example:
                    // SlotFor 0 gives slot 1, meaning spawns.points[0].
                    int? slot = customSpawns ? Try(() => ForgeSpawns.SlotFor(player.ActorNumber) + 1, 0, "ForgeSpawns.SlotFor", problems) : null;
                    if (slot == 0) slot = null;
                    string who = $"'{player.NickName}' (Actor {player.ActorNumber})";
                    // Members and living members are counted per shown team; any other team value
                    // adds to unassigned.
                    if (team >= 0 && team < shown) { seats[team]++; if (upright == true) alive[team]++; }
                    else unassigned++;
                    // Only in teams mode with active rules is a player without a team a problem;
                    // the hint about teams.assign is added only for host assignment.
                    if (active && cfg.Mode == "teams" && team < 0)
                        problems.Add($"Spieler {who} hat kein Team – er ist ungeschützt wie in Vanilla{(cfg.Assign == "host" ? " (Zuteilung „host“: teams.assign {actor, team})." : ".")}");
                    // In an active room that carries the mod marker, every player without the mod
                    // is listed as a problem.
                    if (active && snap.IsPmf && !hasMod)
                        problems.Add($"Spieler {who} ohne LorviNex (kein pmf.v) – seine Angriffe prüft niemand.");
                    // team is what TeamRules resolves, while teamInRoom is the raw value stored
                    // under the player's UserId in pmf.teams. The two can differ, for example
                    // before an assignment reaches the room.
                    var row = new JObject
                    {
                        ["actor"] = player.ActorNumber,
                        ["userId"] = player.UserId,
                        ["name"] = player.NickName,
                        ["local"] = player.IsLocal,
                        ["master"] = player.IsMasterClient,
                        ["inactive"] = player.IsInactive,
                        ["hasMod"] = hasMod,
                        ["team"] = team,
                        ["teamInRoom"] = byUser != null ? Convert.ToInt32(byUser, CultureInfo.InvariantCulture) : null,
                        ["teamName"] = team >= 0 ? Try(() => TeamState.NameOf(team), null, "TeamState.NameOf", problems) : null,
                        ["alive"] = upright,
                        ["dead"] = ch != null && ch.data != null ? ch.data.dead : null,
                        ["passedOut"] = ch != null && ch.data != null ? ch.data.passedOut : null,
                        ["built"] = built,
                        ["slot"] = slot
                    };
                    players.Add(row);
                    // Short record of the local player; it stays null outside a room.
                    if (player.IsLocal) me = new JObject { ["actor"] = player.ActorNumber, ["userId"] = player.UserId, ["team"] = team };
                }

            var teamsOut = new JArray();
            for (int t = 0; t < shown; t++)
            {
                int tCap = t;
                // A failed colour read falls back to gray, and the colour is formatted as #RRGGBB
                // without alpha.
                Color color = Try(() => TeamState.ColorOf(tCap), Color.gray, "TeamState.ColorOf", problems);
                teamsOut.Add(new JObject
                {
                    ["index"] = t,
                    ["name"] = cfg.Names != null && t < cfg.Names.Count ? (cfg.Names[t] ?? "") : "",
                    ["display"] = Try(() => TeamState.NameOf(tCap), "", "TeamState.NameOf", problems),
                    ["color"] = "#" + ColorUtility.ToHtmlStringRGB(color),
                    ["members"] = seats[t],
                    ["alive"] = alive[t],
                    ["koth"] = t < koth.Length ? Math.Round(koth[t], 2) : (JToken)null
                });
            }

            // Restliche Schonzeit ab dem Partie-Start.
            double? graceLeft = null;
            // Remaining grace is computed only while the match is running with a positive grace
            // time and a known start time. Example: t0 1000, grace 30, room time 1012 gives 18.0;
            // after 1030 it stays at 0.
            if (inRoom && snap.Phase == SessionPhase.Running && cfg.Grace > 0f)
            {
                double t0 = StartCountdown.MatchT0(snap);
                if (t0 > 0) graceLeft = Math.Round(Math.Max(0d, t0 + cfg.Grace - PhotonNetwork.Time), 1);    // PhotonNetwork.Time ist die Raumzeit
            }

            if (!inRoom) notes.Add("Nicht in einem Photon-Raum – Teams gibt es erst nach menu.solo (Offline-Raum), menu.host bzw. „Host Game“.");
            else
            {
                // Each room finding is reported only inside a room; outside one, the single note
                // above replaces them.
                if (!snap.IsPmf) problems.Add("Raum ohne pmf.v – der Master hat keine (oder eine alte) LorviNex-Mehrspieler-Schicht; Teams greifen nicht.");
                string tcfg = PmfProps.Str(props, "pmf.tcfg", "");
                // pmf.tcfg is only checked for being a JSON object; its fields are not validated
                // here.
                if (tcfg.Length > 0 && !IsJsonObject(tcfg)) problems.Add("pmf.tcfg ist kein lesbares JSON-Objekt – die Team-Einstellungen des Hosts kommen nicht an.");
                if (tcfg.Length == 0 && snap.IsPmf) notes.Add("pmf.tcfg fehlt – der Host hat noch keine Team-Einstellungen gesetzt (Vorgabe: coop = wie im Spiel).");
                if (locked) notes.Add($"Teams gesperrt (Phase {snap.Phase}) – Zuteilung und Einstellungen erst wieder am Flughafen.");
                if (!PhotonNetwork.IsMasterClient) notes.Add("Dieser Rechner ist Client – teams.config und teams.assign gehen nur beim Host.");
            }
            if (ranked == true) notes.Add("RankedPeak-Ranked-Lauf: Teams sind in diesem Lauf abgeschaltet.");
            if (cfg.Mode == "coop" && cfg.FriendlyFire) notes.Add("Modus coop mit Friendly Fire an = wie im Spiel (TeamRules.Active = false).");
            // Warns when rules are active without custom spawns while the loaded map has a teams
            // block but no spawn points.
            if (active && !customSpawns && EditorSession.HasMap && EditorSession.Map.Teams != null && (EditorSession.Map.Spawns?.Points?.Count ?? 0) == 0)
                notes.Add("Team-Spawns brauchen eigene Spawnpunkte (spawns.points) – die Karte hat keine.");

            // Answer assembly. timeLimit is null when no limit is set, and the room sub-object
            // repeats the raw pmf properties so they can be compared with the resolved values
            // above.
            job.Complete(new JObject
            {
                ["active"] = active,
                ["inRoom"] = inRoom,
                ["offline"] = PhotonNetwork.OfflineMode,
                ["isMaster"] = inRoom && PhotonNetwork.IsMasterClient,
                ["phase"] = inRoom ? snap.Phase.ToString() : null,
                ["phaseCode"] = inRoom ? (int)snap.Phase : null,
                ["locked"] = locked,
                ["run"] = inRoom ? snap.Run : null,
                ["mode"] = cfg.Mode,
                ["config"] = JObject.FromObject(cfg),
                ["source"] = "map",
                ["rules"] = RulesJson(Try(() => TeamState.MapRules, null, "TeamState.MapRules", problems), cfg),   // Quelle je Feld (map | host)
                ["me"] = me,
                ["players"] = players,
                ["unassigned"] = unassigned,
                ["teams"] = teamsOut,
                ["koth"] = new JArray(koth.Select(x => (object)Math.Round(x, 2))),
                ["winner"] = winner,
                ["why"] = props != null && PmfProps.Has(props, "pmf.why") ? PmfProps.Str(props, "pmf.why", "") : null, ["inGrace"] = inGrace, ["graceLeft"] = graceLeft,
                ["timeLimit"] = cfg.TimeLimit > 0 ? cfg.TimeLimit : null,
                ["timeWin"] = cfg.TimeWin,
                ["timeLeft"] = TimeLeftJson(problems),
                ["ranked"] = ranked,
                ["customSpawns"] = customSpawns,
                ["room"] = inRoom
                    ? new JObject
                    {
                        ["tcfg"] = PmfProps.Has(props, "pmf.tcfg") ? PmfProps.Str(props, "pmf.tcfg", "") : null,
                        ["teams"] = ToJson(PmfProps.Get(props, "pmf.teams")),
                        ["trev"] = PmfProps.Has(props, "pmf.trev") ? (JToken)PmfProps.Int(props, "pmf.trev", 0) : null,
                        ["koth"] = ToJson(PmfProps.Get(props, "pmf.koth")),
                        ["win"] = PmfProps.Has(props, "pmf.win") ? (JToken)PmfProps.Int(props, "pmf.win", 0) : null,
                        ["why"] = PmfProps.Has(props, "pmf.why") ? PmfProps.Str(props, "pmf.why", "") : null,
                        ["t0"] = snap.T0 > 0 ? (JToken)snap.T0 : null
                    }
                    : null,
                ["problems"] = new JArray(problems),
                ["notes"] = new JArray(notes),
                ["hint"] = "Je Regel gilt: von der Karte gesetzt = verbindlich (rules.sources[feld] = map; ändern per teams.set + map.save), sonst wählt der Host per teams.config (rules.sources[feld] = host). timeLeft = Restzeit des Zeitlimits. Allein testen: teams.assign {me:true, team:1} → teams.state. Online kommt jede Änderung erst mit dem Echo des Servers im Raum an – kurz danach erneut lesen. slot = Spawn-Nummer (1 = spawns.points[0]), null ohne eigene Spawns."
            });
        }

        // ---- teams.config (Host) -----------------------------------------------------------------------------

        /// { mode?, count?, assign?, ff?, grace?, win?, … } flach oder { config: {…} } → pmf.tcfg (nur der Host).
        /// Teilweise: nur angegebene Felder ändern, null setzt ein Feld auf die Vorgabe zurück.
        ///   fromMap/reset – von den Regeln der Karte ausgehen statt vom aktuellen Stand
        ///   dryRun        – nur prüfen, nicht senden
        [BridgeMethod("teams.config")]
        private static void TeamsConfig(JObject p, EditorBridge.Job job)
        {
            var notes = new List<string>();
            bool fromMap = Flag(p, "fromMap");
            bool reset = Flag(p, "reset");
            bool dryRun = Flag(p, "dryRun");
            // Both flags pick the map's rules as the base, so setting both at once is rejected
            // rather than resolved.
            if (fromMap && reset) throw new ArgumentException("teams.config: fromMap und reset schließen sich aus.");

            // Teilpatch: flach ODER in einem config-Objekt, nicht beides.
            var patch = new JObject();
            // With a config object, any parameter other than the control flags is an error.
            // Example: {config:{mode:"teams"}, count:3} is rejected and names count.
            if (p["config"] != null && p["config"].Type != JTokenType.Null)
            {
                if (p["config"] is not JObject cfgSrc) throw new ArgumentException("teams.config: config muss ein Objekt sein (Teil-JSON von pmf.tcfg).");
                var mixed = p.Properties().Select(x => x.Name).Where(n => !ConfigControl.Contains(n)).ToList();
                if (mixed.Count > 0) throw new ArgumentException("teams.config: entweder config {…} oder flache Felder – nicht beides (flach: " + string.Join(", ", mixed) + ").");
                patch = (JObject)cfgSrc.DeepClone();
            }
            else
                foreach (JProperty pr in p.Properties())
                    if (!ConfigControl.Contains(pr.Name)) patch[pr.Name] = pr.Value.DeepClone();
            // friendlyFire is accepted and renamed to ff, the reverse of teams.set.
            NormalizeKeys(patch, ConfigKeys, "teams.config", notes, ("friendlyFire", "ff"));
            // An empty patch is allowed only together with a flag; {dryRun:true} alone previews
            // the current config with map rules applied.
            if (patch.Count == 0 && !fromMap && !reset && !dryRun)
                throw new ArgumentException("teams.config: nichts zu ändern – Felder " + string.Join(", ", ConfigKeys) + " (flach oder in config), dazu fromMap/reset/dryRun.");

            // Reads here pass no problems list, so a failing getter silently yields a default
            // TeamConfig or rule source.
            TeamConfig current = Try(() => TeamState.Config, null, "TeamState.Config", null) ?? new TeamConfig();
            TeamState.MapRuleSource rules = Try(() => TeamState.MapRules, null, "TeamState.MapRules", null) ?? new TeamState.MapRuleSource();
            TeamConfig proposedBase;
            // fromMap and reset take the same path: the base is a clone of the map's rule config,
            // so the merge cannot alter the rule source.
            if (fromMap || reset)
            {
                if (!rules.HasBlock) notes.Add(rules.Label + " hat keinen Block teams – es gilt coop wie im Spiel.");
                proposedBase = rules.Config.Clone();
            }
            else proposedBase = current.Clone();
            // As in teams.set, fields patched to null are removed from the base so deserialization
            // uses the TeamConfig default for them.
            var cfgJson = JObject.FromObject(proposedBase);
            foreach (JProperty pr in patch.Properties().ToList())
                if (pr.Value.Type == JTokenType.Null) { cfgJson.Remove(pr.Name); pr.Remove(); }
            cfgJson.Merge(patch, PatchMerge);
            string[] modeFields = { "mode", "win", "kothRule", "kothNeed", "kothDecay", "timeLimit", "timeWin" };
            // If any flat rule field arrives without game, the base's game value is dropped before
            // deserialization, and a note says so.
            if (patch["game"] == null && modeFields.Any(k => patch[k] != null))
            {
                cfgJson.Remove("game");
                notes.Add("Flache Regelfelder (mode/win/koth…/timeLimit/timeWin) ohne „game“: Spielmodus daraus neu abgeleitet – für Kampf, Wellen, Szenario usw. game {mode, lineup, …} schicken.");
            }
            TeamConfig cfg;
            try { cfg = cfgJson.ToObject<TeamConfig>(); }
            catch (Exception e) { throw new ArgumentException("teams.config: Einstellungen nicht lesbar – " + e.Message); }
            if (cfg == null) throw new ArgumentException("teams.config: Einstellungen nicht lesbar.");
            // ValidateConfig both rewrites values to canonical spellings and collects every error,
            // so one rejection lists all bad fields at once.
            List<string> bad = ValidateConfig(cfg);
            if (bad.Count > 0) throw new ArgumentException("teams.config abgelehnt, nichts gesendet: " + string.Join(" ", bad));

            // Was die Karte festlegt, gilt: ApplyMapRules zieht die Kartenwerte nach. Nennt der Patch ein solches Feld mit
            // abweichendem Wert, wird abgelehnt und nichts gesendet.
            TeamConfig mapCfg = rules.Config;
            // ApplyMapRules copies the map-bound values onto a clone and returns the fields that
            // differed. An entry may be the key alone or the key followed by a space and detail,
            // which is why both forms are matched below.
            TeamConfig merged = cfg.Clone();
            List<string> differs = merged.ApplyMapRules(mapCfg);
            List<string> bound = rules.BoundKeys;
            // Rejection happens only when the patch itself names a bound field with a different
            // value. Example: the map binds mode teams and the patch sends {mode:"ffa"}, so it is
            // rejected; a patch of {grace:5} while the room drifted from the map is accepted, and
            // the mode is silently pulled back and noted.
            var conflict = bound.Where(k => patch[k] != null && differs.Any(d => d == k || d.StartsWith(k + " ", StringComparison.Ordinal))).ToList();
            if (conflict.Count > 0)
            {
                // Unbound rule keys are listed as free for the host, after the fixed host-only
                // fields.
                List<string> mine = LorviNex.Teams.TeamConfig.RuleKeys.Where(k => !bound.Contains(k)).ToList();
                throw new ArgumentException("teams.config abgelehnt, nichts gesendet: " + string.Join(", ", conflict) + " legt die Karte fest ("
                    + rules.Label + ": " + string.Join(", ", conflict.Select(k => k + " " + (JObject.FromObject(mapCfg)[k]?.ToString(Newtonsoft.Json.Formatting.None) ?? "?"))) + "). "
                    + "Ändern nur in der Karte – Editor Welt › Spielregeln & Teams bzw. teams.set, dann map.save. Frei für den Host: assign, ff, grace, helpEnemies, enemyBackpacks, carryEnemies, teamSkins"
                    + (mine.Count > 0 ? ", " + string.Join(", ", mine) : "") + ".");
            }
            if (differs.Count > 0) notes.Add("Aus der Karte nachgezogen (verbindlich): " + string.Join(", ", differs) + ".");
            // From here on the map-corrected config is the one that is reported and sent.
            cfg = merged;
            // The coop hint appears only when switching into coop without an explicit ff and
            // without fromMap or reset.
            if (cfg.Mode == "coop" && patch["ff"] == null && !fromMap && !reset && current.Mode != "coop")
                notes.Add("Modus coop: Friendly Fire an = wie im Spiel; nur ff:false macht coop zu „alle in einem Team, kein Teamschaden“.");
            var said = new JObject { ["config"] = JObject.FromObject(cfg), ["previous"] = JObject.FromObject(current), ["rules"] = RulesJson(rules, cfg) };
            // A dry run returns before RequireHost, so a client or a caller outside a room can
            // still preview a config.
            if (dryRun)
            {
                said["dryRun"] = true;
                said["sent"] = false;
                said["notes"] = new JArray(notes);
                job.Complete(said);
                return;
            }
            // Room, master and lock checks run only when actually sending.
            RequireHost("teams.config");
            // A false result from HostSetConfig is turned into an exception; nothing in this
            // method retries it.
            if (!TeamState.HostSetConfig(cfg))
            {
                throw new InvalidOperationException("teams.config: TeamState.HostSetConfig hat abgelehnt – nicht Master, Teams gesperrt, CAS über pmf.trev verloren oder die Team-Schicht ist noch nicht aktiv. Log-Zeilen [Forge/Teams] bzw. BepInEx/LorviNex_net.log prüfen.");
            }
            Plugin.Log.LogInfo($"[Forge/Teams] Brücke teams.config: {DescribeConfig(cfg)} gesendet.");
            said["sent"] = true;
            // Online, pending is true because the new value only shows in the room after the
            // server echoes it.
            said["pending"] = !PhotonNetwork.OfflineMode;
            notes.Add(PhotonNetwork.OfflineMode ? "Offline-Raum: gilt sofort." : "Online: steht erst mit dem Echo des Servers im Raum – teams.state gleich danach erneut lesen.");
            said["notes"] = new JArray(notes);
            job.Complete(said);
        }

        /// Prüft und kanonisiert die Einstellungen; liefert die Fehler.
        private static List<string> ValidateConfig(TeamConfig cfg)
        {
            // Mutates cfg: recognized values are stored in canonical form and unknown ones are
            // left as given. Every check runs, so all errors are returned together.
            var bad = new List<string>();
            string mode = EditorUi.TeamCanon(cfg.Mode, Modes);
            if (mode == null) bad.Add($"mode „{cfg.Mode}“ unbekannt – coop, teams oder ffa.");
            else cfg.Mode = mode;
            // Team count must lie between 2 and 8, matching the clamp in teams.state and
            // teams.assign.
            if (cfg.Count < 2 || cfg.Count > 8)
                bad.Add($"count {cfg.Count} ungültig – 2 bis 8.");
            string assign = EditorUi.TeamCanon(cfg.Assign, EditorUi.TeamAssigns);
            if (assign == null) bad.Add($"assign „{cfg.Assign}“ unbekannt – host, random oder randomOnStart.");
            else cfg.Assign = assign;
            // Win values are checked against TeamConfig.Wins, not the editor list used for the map
            // block.
            string win = EditorUi.TeamCanon(cfg.Win, TeamConfig.Wins);
            if (win == null) bad.Add($"win „{cfg.Win}“ unbekannt – lastTeam, koth, helicopter, first (score, waves, scenario kommen aus game.mode).");
            else cfg.Win = win;
            string kothRule = EditorUi.TeamCanon(cfg.KothRule, EditorUi.TeamKothRules);
            if (kothRule == null) bad.Add($"kothRule „{cfg.KothRule}“ unbekannt – exclusive oder majority.");
            else cfg.KothRule = kothRule;
            // NaN needs its own test because every comparison with NaN is false, so the range
            // checks alone would let it pass.
            if (float.IsNaN(cfg.Grace) || float.IsInfinity(cfg.Grace) || cfg.Grace < 0f || cfg.Grace > 3600f)
                bad.Add($"grace {cfg.Grace.ToString(CultureInfo.InvariantCulture)} ungültig – 0 bis 3600 Sekunden.");
            if (float.IsNaN(cfg.KothNeed) || float.IsInfinity(cfg.KothNeed) || cfg.KothNeed < 0f || cfg.KothNeed > 3600f)
                bad.Add($"kothNeed {cfg.KothNeed.ToString(CultureInfo.InvariantCulture)} ungültig – 0 (aus der hold-Zone) bis 3600 Sekunden.");
            // timeLimit 0 means no limit; the upper bound is 36000 seconds.
            if (float.IsNaN(cfg.TimeLimit) || float.IsInfinity(cfg.TimeLimit) || cfg.TimeLimit < 0f || cfg.TimeLimit > 36000f)
                bad.Add($"timeLimit {cfg.TimeLimit.ToString(CultureInfo.InvariantCulture)} ungültig – 0 (kein Zeitlimit) bis 36000 Sekunden.");
            string timeWin = EditorUi.TeamCanon(cfg.TimeWin, TeamConfig.TimeWins);
            if (timeWin == null) bad.Add($"timeWin „{cfg.TimeWin}“ unbekannt – alive, koth, score oder draw.");
            else cfg.TimeWin = timeWin;
            // Null name and colour lists become empty lists, so the loops below and later
            // serialization never see null.
            cfg.Names ??= new List<string>();
            cfg.Colors ??= new List<string>();
            if (cfg.Names.Count > 8) bad.Add($"names hat {cfg.Names.Count} Einträge – höchstens 8.");
            if (cfg.Colors.Count > 8) bad.Add($"colors hat {cfg.Colors.Count} Einträge – höchstens 8.");
            for (int i = 0; i < cfg.Names.Count; i++)
            {
                // Names are trimmed in place before the length check, so surrounding spaces do not
                // count toward the 24 characters.
                cfg.Names[i] = (cfg.Names[i] ?? "").Trim();
                if (cfg.Names[i].Length > 24) bad.Add($"names[{i}] länger als 24 Zeichen.");
            }
            for (int i = 0; i < cfg.Colors.Count; i++)
            {
                // An empty colour is allowed and left empty; a valid one is uppercased, an invalid
                // one is kept trimmed and reported.
                string c = (cfg.Colors[i] ?? "").Trim();
                if (c.Length > 0 && !EditorUi.TeamColorValid(c)) bad.Add($"colors[{i}] „{c}“ ist kein #RRGGBB (leer = Standardfarbe).");
                cfg.Colors[i] = EditorUi.TeamColorValid(c) ? c.ToUpperInvariant() : c;
            }
            return bad;
        }

        // ---- teams.assign (Host) -----------------------------------------------------------------------------

        /// {userId|actor|me, team} | {random: Startwert|true} | {balance: true} | {freeze: true}    Zuteilung → pmf.teams (nur der Host)
        ///   team −1 entfernt die Zuteilung; random/balance/freeze wie TeamState.HostRandomize/HostBalance/HostFreezeForDeparture.
        [BridgeMethod("teams.assign")]
        private static void TeamsAssign(JObject p, EditorBridge.Job job)
        {
            var notes = new List<string>();
            JToken rnd = p["random"];
            // random counts as requested for any non-null value except false: true asks for a
            // server-time seed, while a number or numeric string is used as the seed. Example:
            // random:"7" seeds with 7, random:"x" fails in ReadInt.
            bool random = rnd is not null && rnd.Type != JTokenType.Null && (rnd.Type != JTokenType.Boolean || rnd.Value<bool>());
            bool balance = Flag(p, "balance");
            bool freeze = Flag(p, "freeze");
            bool me = Flag(p, "me");
            bool hasUser = p["userId"] != null && p["userId"].Type != JTokenType.Null;
            bool hasActor = p["actor"] != null && p["actor"].Type != JTokenType.Null;
            // memberWho counts the ways a single player was named; kinds counts actions, and
            // exactly one action is required per call.
            int memberWho = (me ? 1 : 0) + (hasUser ? 1 : 0) + (hasActor ? 1 : 0);
            int kinds = (random ? 1 : 0) + (balance ? 1 : 0) + (freeze ? 1 : 0) + (memberWho > 0 ? 1 : 0);
            if (kinds == 0) throw new ArgumentException("teams.assign: was soll passieren? {userId|actor|me, team} | {random: Startwert|true} | {balance: true} | {freeze: true}.");
            if (kinds > 1) throw new ArgumentException("teams.assign: nur eine Aktion je Aufruf – zuteilen (userId/actor/me + team), random, balance oder freeze.");
            if (memberWho > 1) throw new ArgumentException("teams.assign: den Spieler nur einmal angeben – userId, actor oder me.");
            // Host, room and lock are checked before any action, including random, balance and
            // freeze.
            RequireHost("teams.assign");
            TeamConfig cfg = Try(() => TeamState.Config, null, "TeamState.Config", null) ?? new TeamConfig();
            // Team indices are limited by the clamped count. With count 3, team must be -1, 0, 1
            // or 2.
            int shown = Mathf.Clamp(cfg.Count, 2, 8);

            var said = new JObject();
            bool ok;
            if (random)
            {
                // Boolean true takes PhotonNetwork.ServerTimestamp, so repeated calls give
                // different seeds; the seed used is echoed in the answer.
                int seed = rnd.Type == JTokenType.Boolean ? PhotonNetwork.ServerTimestamp
                    : ReadInt(rnd, "random");
                ok = TeamState.HostRandomize(seed);
                said["action"] = "random";
                said["seed"] = seed;
            }
            else if (balance)
            {
                ok = TeamState.HostBalance();
                said["action"] = "balance";
            }
            else if (freeze)
            {
                // freeze has no result value, so it is reported as accepted.
                TeamState.HostFreezeForDeparture();
                ok = true;
                said["action"] = "freeze";
                notes.Add("Wie beim Abflug: randomOnStart gewürfelt, Nicht-Zugeteilte ins kleinste Team. Die Phase bleibt Flughafen – nur zum Testen.");
            }
            else
            {
                int team = ReadInt(p["team"], "team");
                if (team < -1 || team >= shown) throw new ArgumentException($"teams.assign: team {team} ungültig – 0 bis {shown - 1} (count in pmf.tcfg), −1 = Zuteilung entfernen.");
                string userId;
                Photon.Realtime.Player player;
                if (me)
                {
                    // The local player's UserId may be null, which is rejected below.
                    player = PhotonNetwork.LocalPlayer;
                    userId = player?.UserId;
                }
                else if (hasActor)
                {
                    int actor = ReadInt(p["actor"], "actor");
                    // An unknown actor number is a hard error, unlike an unknown userId.
                    player = PhotonNetwork.CurrentRoom.GetPlayer(actor);
                    if (player == null) throw new ArgumentException($"teams.assign: kein Spieler mit Actor {actor} im Raum – teams.state listet players[].actor.");
                    userId = player.UserId;
                }
                else
                {
                    // A userId is accepted even when nobody in the room has it; the assignment is
                    // stored and a note explains that it applies when that player joins.
                    userId = ((string)p["userId"] ?? "").Trim();
                    string uid = userId;
                    // UserIds are compared exactly, with case significant.
                    player = PhotonNetwork.PlayerList.FirstOrDefault(x => string.Equals(x.UserId, uid, StringComparison.Ordinal));
                    if (player == null && userId.Length > 0) notes.Add("Diese userId gehört zu keinem Spieler im Raum – der Eintrag steht in pmf.teams und wirkt, sobald er (wieder) beitritt.");
                }
                // Every assignment path needs a non-empty UserId, because assignments are stored
                // only under UserIds.
                if (string.IsNullOrEmpty(userId)) throw new ArgumentException("teams.assign: Spieler ohne UserId – Photon hat keine veröffentlicht (PublishUserId); zugeteilt wird nur über die UserId.");
                ok = TeamState.HostAssign(userId, team);
                said["action"] = team < 0 ? "unassign" : "assign";
                said["userId"] = userId;
                said["actor"] = player != null ? (JToken)player.ActorNumber : null;
                said["team"] = team;
                // In coop the assignment is still sent; only a note is added.
                if (cfg.Mode == "coop")
                    notes.Add("Modus coop: die Zuteilung wird gespeichert, wirkt aber nur auf einer Karte mit mode teams (den Modus legt die Karte fest).");
            }
            // The failing action is read back from the answer object so the message names it.
            if (!ok) throw new InvalidOperationException("teams.assign (" + ((JToken)said).Value<string>("action") + "): TeamState hat abgelehnt – nicht Master, Teams gesperrt, CAS über pmf.trev verloren oder die Team-Schicht ist noch nicht aktiv. Log [Forge/Teams] bzw. BepInEx/LorviNex_net.log prüfen.");
            Plugin.Log.LogInfo($"[Forge/Teams] Brücke teams.assign: {((JToken)said).ToString(Newtonsoft.Json.Formatting.None)}.");
            said["sent"] = true;
            // As in teams.config, pending is true online until the server echoes the change.
            said["pending"] = !PhotonNetwork.OfflineMode;
            notes.Add(PhotonNetwork.OfflineMode ? "Offline-Raum: gilt sofort." : "Online: steht erst mit dem Echo des Servers im Raum – teams.state gleich danach erneut lesen.");
            said["notes"] = new JArray(notes);
            job.Complete(said);
        }

        // ---- teams.log (Abrechnung) --------------------------------------------------------------------------

        /// Die letzten Regelentscheidungen mit Angreifer: je Eintrag { time, age, path, attacker, victim, kind, allowed }.
        /// params
        ///   limit        – höchstens so viele Einträge, die jüngsten (Vorgabe 64, max. 64)
        ///   onlyBlocked  – nur die gesperrten Angriffe
        ///   path         – nur ein Herkunftsweg (Teilstring, ohne Groß-Kleinschreibung)
        [BridgeMethod("teams.log")]
        private static void TeamsLog(JObject p, EditorBridge.Job job)
        {
            // The limit defaults to 64 and is clamped to 1..64, so 0 becomes 1 and 500 becomes 64.
            int limit = Mathf.Clamp(p["limit"] != null && p["limit"].Type != JTokenType.Null ? ReadInt(p["limit"], "limit") : 64, 1, 64);
            bool onlyBlocked = Flag(p, "onlyBlocked");
            // path is a case-insensitive substring filter; null or empty disables it.
            string path = (string)p["path"];
            IReadOnlyList<(float time, string path, string attacker, string victim, LorviNex.Net.Effect kind, bool allowed)> history = TeamRules.Recent;
            // total and blocked count the whole history, before the onlyBlocked and path filters
            // are applied.
            int total = history?.Count ?? 0;
            var rows = new List<(float time, string path, string attacker, string victim, string kind, bool allowed)>();
            int blockedTotal = 0;
            if (history != null)
                foreach (var e in history)
                {
                    if (!e.allowed) blockedTotal++;
                    if (onlyBlocked && e.allowed) continue;
                    if (!string.IsNullOrEmpty(path) && (e.path ?? "").IndexOf(path, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    rows.Add((e.time, e.path, e.attacker, e.victim, e.kind.ToString(), e.allowed));
                }
            // Removes rows from the front, keeping the last limit rows in history order.
            if (rows.Count > limit) rows.RemoveRange(0, rows.Count - limit);
            // age is measured against Unity's Time.time and clamped at 0.
            float now = Time.time;
            var entries = new JArray();
            foreach (var r in rows)
                entries.Add(new JObject
                {
                    ["time"] = Math.Round(r.time, 2),
                    ["age"] = Math.Round(Math.Max(0f, now - r.time), 1),
                    ["path"] = r.path,
                    ["attacker"] = r.attacker,
                    ["victim"] = r.victim,
                    ["kind"] = r.kind,
                    ["allowed"] = r.allowed
                });
            job.Complete(new JObject
            {
                ["count"] = entries.Count,
                ["total"] = total,
                ["blocked"] = blockedTotal,
                ["active"] = Try(() => TeamRules.Active, false, "TeamRules.Active", null),
                ["entries"] = entries,
                ["hint"] = "Nur Entscheidungen MIT Angreifer landen hier (Umweltschaden hat keinen Kontext und wird nie gesperrt). Leer bei aktiven Teams: kein Kontakt zwischen Spielern oder der Weg ist nicht abgedeckt (Körperkontakt, Bienen, Mandrake, Zombies)."
            });
        }

        // ---- Regelquellen ------------------------------------------------------------------------------------

        /// Welche Felder die Karte festlegt, welche der Host wählt, und ob die Raum-Einstellungen davon abweichen.
        private static JObject RulesJson(TeamState.MapRuleSource rules, TeamConfig room)
        {
            // Without a rule source the rules field is null.
            if (rules == null) return null;
            TeamConfig mapCfg = rules.Config ?? new TeamConfig();
            List<string> bound = rules.BoundKeys;
            // Fixed host-only fields plus every rule key the map does not bind.
            var hostFields = new List<string> { "assign", "ff", "grace", "helpEnemies", "enemyBackpacks", "carryEnemies", "teamSkins" };
            hostFields.AddRange(TeamConfig.RuleKeys.Where(k => !bound.Contains(k)));
            // Drift is found by applying the map rules to a clone of the room config; any
            // differing field sets inSync to false, and the room config itself is not modified.
            TeamConfig noDrift = room?.Clone();
            List<string> drift = noDrift != null ? noDrift.ApplyMapRules(mapCfg) : new List<string>();
            var src = new JObject();
            foreach (string key in TeamConfig.RuleKeys) src[key] = rules.SourceOf(key);
            var mapValues = JObject.FromObject(mapCfg);
            // Rule values are given only for keys the map binds; unbound keys appear as null.
            JToken Map(string k) => !rules.IsMapBound(k) ? null : mapValues[k];
            return new JObject
            {
                ["source"] = bound.Count > 0 ? "map" : "host",
                ["mapId"] = rules.MapId,
                ["title"] = rules.Title,
                ["where"] = rules.Where,
                ["hasBlock"] = rules.HasBlock,
                ["mode"] = Map("mode"),
                ["count"] = Map("count"),
                ["win"] = Map("win"),
                ["kothRule"] = Map("kothRule"),
                ["kothNeed"] = Map("kothNeed"),
                ["kothDecay"] = Map("kothDecay"),
                ["timeLimit"] = Map("timeLimit"),
                ["timeWin"] = Map("timeWin"),
                ["sources"] = src,
                ["players"] = rules.Players != null ? JObject.FromObject(rules.Players) : null,
                ["inSync"] = drift.Count == 0,
                ["drift"] = new JArray(drift),
                ["mapFields"] = new JArray(bound),
                ["hostFields"] = new JArray(hostFields),
                ["problem"] = rules.Problem
            };
        }

        /// Restzeit des Zeitlimits in Sekunden oder null.
        private static JToken TimeLeftJson(List<string> problems)
        {
            // A negative value, including the -1 fallback after an exception, means there is no
            // time limit and yields null; otherwise it is rounded to 0.1 s.
            float left = Try(() => TeamState.TimeLeft, -1f, "TeamState.TimeLeft", problems);
            return left >= 0f ? Math.Round(left, 1) : null;
        }

        // ---- Spieleranzahl der Karte -------------------------------------------------------------------------

        /// JToken → PlayersSpec (min/max/recommendedMin/recommendedMax); null/Null = Block löschen.
        private static LorviNex.Format.PlayersSpec ReadPlayers(JToken tok, List<string> notes)
        {
            // Both a missing token and JSON null return null, which the caller uses to delete the
            // block.
            if (tok is null || tok.Type == JTokenType.Null) return null;
            if (tok is not JObject presee) throw new ArgumentException("players muss ein Objekt {min, max, recommendedMin, recommendedMax} sein (null löscht).");
            JObject src = (JObject)presee.DeepClone();
            // Works on a clone so key renaming does not touch the caller's object; recommended is
            // accepted as recommendedMin.
            NormalizeKeys(src, PlayerKeys, "players", notes, ("recommended", "recommendedMin"));
            // Missing fields become 0. Example: {min:2, max:6} yields recommendedMin and
            // recommendedMax of 0.
            return new LorviNex.Format.PlayersSpec
            {
                Min  = src["min"]            != null ? ReadInt(src["min"],            "players.min")            : 0,
                Max  = src["max"]            != null ? ReadInt(src["max"],            "players.max")            : 0,
                RecommendedMin = src["recommendedMin"] != null ? ReadInt(src["recommendedMin"], "players.recommendedMin")  : 0,
                RecommendedMax = src["recommendedMax"] != null ? ReadInt(src["recommendedMax"], "players.recommendedMax")  : 0
            };
        }

        private static LorviNex.Format.PeakMap RequireMap()
        {
            // Every editor call that needs a map goes through this check and fails the same way.
            if (!EditorSession.HasMap)
                throw new InvalidOperationException("Keine Karte geladen – map.load oder map.new zuerst (im Level, Abflug-Modus „Karte bearbeiten“).");
            return EditorSession.Map;
        }

        // ---- Anzeige -----------------------------------------------------------------------------------------

        /// Antwort mit Block teams und players der Karte, aufgelöster Liste, Vorschau als TeamConfig und den Prüfergebnissen.
        ///   notes – Nebenbemerkungen    errors – harte Fehler    warnings – Hinweise    dirty – Karte ungespeichert
        private static JObject BlockAnswer(LorviNex.Format.PeakMap map, List<string> notes)
        {
            LorviNex.Format.TeamsSpec spec = map.Teams;
            int spawns = map.Spawns?.Points?.Count ?? 0;
            // The issue list is built once and is also reused for the FromMap error below, which
            // is added as a warning.
            List<(bool Bad, string Text)> issues = EditorUi.TeamIssues(map, spec, De);
            JArray resolved = null;
            if (spec != null)
            {
                resolved = new JArray();
                // The row count comes from TeamCount, not from the list, so missing entries show
                // up as rows with an empty name, colour and spawns.
                int n = EditorUi.TeamCount(spec);
                for (int i = 0; i < n; i++)
                {
                    LorviNex.Format.TeamSpec e = spec.List != null && i < spec.List.Count ? spec.List[i] : null;
                    var sp = e?.Spawns ?? new List<int>();
                    resolved.Add(new JObject
                    {
                        ["index"] = i,
                        ["name"] = e?.Name ?? "",
                        ["standardName"] = new JObject { ["de"] = EditorUi.TeamStandardName(i, (de, en) => de), ["en"] = EditorUi.TeamStandardName(i, (de, en) => en) },
                        ["color"] = e?.Color ?? "",
                        ["effectiveColor"] = EditorUi.TeamColorHex(spec, i),
                        ["spawns"] = new JArray(sp),
                        ["spawnNumbers"] = new JArray(sp.Select(s => s + 1))   // 0 = Spawn 1
                    });
                }
            }
            JObject asConfig = null;
            try
            {
                // An exception from FromMap is kept as a warning and leaves asConfig null instead
                // of failing the whole answer.
                LorviNex.Teams.TeamConfig cfg = LorviNex.Teams.TeamConfig.FromMap(spec);
                asConfig = cfg != null ? JObject.FromObject(cfg) : null;
            }
            catch (Exception e) { issues.Add((false, "TeamConfig.FromMap warf " + e.GetType().Name + ": " + e.Message)); }
            var answer = new JObject
            {
                ["teams"] = spec != null ? JObject.FromObject(spec) : null,
                ["mode"] = LorviNex.Format.TeamsSpec.EffectiveMode(spec),
                ["players"] = map.Players != null ? JObject.FromObject(map.Players) : null,
                ["spawnPoints"] = spawns,
                ["spawnMode"] = map.Spawns?.Mode ?? "order",
                ["resolved"] = resolved,
                ["asConfig"] = asConfig,
                ["errors"] = new JArray(issues.Where(i => i.Bad).Select(i => i.Text)),
                ["warnings"] = new JArray(issues.Where(i => !i.Bad).Select(i => i.Text)),
                ["dirty"] = EditorSession.Dirty,
                ["hint"] = "teams = Kartenblock wie in map.json (null = die Karte schlägt kein Teamspiel vor). spawns sind Indizes in spawns.points (0 = Spawn 1); Mitglied k eines Teams startet auf spawns[k % Anzahl]. asConfig = was der Host verbindlich bekommt (mode, count, win, kothRule, kothNeed, kothDecay legt die Karte fest; ff, grace, assign … sind nur Vorgaben) – als pmf.tcfg. players = Spieleranzahl der Karte (teams.set {players}). Speichern: map.save."
            };
            // The notes field is added only when there is at least one note.
            if (notes != null && notes.Count > 0) answer["notes"] = new JArray(notes);
            return answer;
        }

        // ---- kleine Bauteile ---------------------------------------------------------------------------------

        /// Unbekannte Schlüssel sind ein harter Fehler; andere Schreibweisen und Aliase werden auf den kanonischen Namen umgestellt.
        private static void NormalizeKeys(JObject o, string[] allowed, string what, List<string> notes, params (string From, string To)[] aliases)
        {
            var unknown = new List<string>();
            // The property list is copied first because properties are removed and re-added during
            // the loop.
            foreach (JProperty prop in o.Properties().ToList())
            {
                string name = prop.Name;
                // Matching ignores case, and canon takes the spelling from the allowed list.
                string canon = allowed.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
                // Aliases are tried only for names that are not allowed as they stand; casing
                // fixes produce no note, alias renames do.
                if (canon == null)
                    foreach ((string from, string to) in aliases)
                        if (string.Equals(from, name, StringComparison.OrdinalIgnoreCase))
                        {
                            canon = to;
                            if (notes != null) notes.Add($"{what}: „{name}“ als „{to}“ übernommen.");
                            break;
                        }
                // Unknown names are collected, so one error lists all of them at once.
                if (canon == null) { unknown.Add(name); continue; }
                if (canon == name) continue;
                // The same field under two spellings is rejected. Example: {ff:true,
                // friendlyFire:false} in a teams patch fails because ff maps to friendlyFire.
                if (o.Property(canon) != null) throw new ArgumentException($"{what}: „{name}“ und „{canon}“ zugleich – nur „{canon}“ angeben.");
                JToken v = prop.Value;
                // Removing and re-adding moves the renamed property to the end of the object;
                // values are kept.
                prop.Remove();
                o[canon] = v;
            }
            if (unknown.Count > 0) throw new ArgumentException($"{what}: unbekannte Felder {string.Join(", ", unknown)} – erlaubt: {string.Join(", ", allowed)}.");
        }

        private static void RequireHost(string what)
        {
            // Checks run in order room, master, lock, and the first one that fails decides the
            // message.
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
                throw new InvalidOperationException(what + ": nicht in einem Photon-Raum – erst menu.solo (Offline-Raum), menu.host bzw. „Host Game“.");
            if (!PhotonNetwork.IsMasterClient)
                throw new InvalidOperationException(what + ": nur der Host (Master) stellt Teams ein – dieser Rechner ist Client (teams.state zeigt den Stand).");
            bool locked = Try(() => TeamState.Locked, false, "TeamState.Locked", null);
            if (locked)
            {
                // The phase is read only to name it in the error message.
                SessionPhase phase = RoomSnapshot.From(PhotonNetwork.CurrentRoom.CustomProperties).Phase;
                throw new InvalidOperationException($"{what}: Teams sind gesperrt (Phase {phase}) – Änderungen nur am Flughafen (pmf.state = 0, nach der Rückkehr).");
            }
        }

        private static Character CharacterOf(Photon.Realtime.Player player)
        {
            // Any exception while looking up the character is swallowed and reported as no
            // character.
            try { return player != null && PlayerHandler.Exists ? PlayerHandler.GetPlayerCharacter(player) : null; }
            catch { return null; }
        }

        /// Fragt per Reflection ab, ob RankedPeak gerade einen Ranked-Lauf meldet (null = unbekannt oder nicht installiert).
        private static bool? RankedRun()
        {
            try
            {
                // Runs the reflection search only on the first call.
                if (!_rankedLooked)
                {
                    _rankedLooked = true;
                    // First an assembly-qualified lookup; if that fails, the loaded assemblies are
                    // scanned for one with the expected simple name.
                    Type gate = Type.GetType("RankedPeak.Services.RankedRunGate, RankedPeak", false);
                    if (gate == null)
                        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                        {
                            if (a.GetName().Name != "RankedPeak") continue;
                            gate = a.GetType("RankedPeak.Services.RankedRunGate", false);
                            if (gate != null) break;
                        }
                    // Only a public static property is accepted; anything else leaves _rankedProp
                    // null.
                    _rankedProp = gate?.GetProperty("IsRankedRun", BindingFlags.Public | BindingFlags.Static);
                }
                // A missing property or a non-bool value gives null, and so does any exception
                // thrown while reading it.
                return _rankedProp != null && _rankedProp.GetValue(null, null) is bool b ? b : (bool?)null;
            }
            catch { return null; }
        }

        /// Liest einen Wert; bei einer Ausnahme Ersatzwert und Eintrag in problems.
        private static T Try<T>(Func<T> read, T fallback, string what, List<string> problems)
        {
            // With a null problems list the exception is swallowed without a trace, and only the
            // fallback is returned.
            try { return read(); }
            catch (Exception e) { problems?.Add($"{what} warf {e.GetType().Name}: {e.Message}"); return fallback; }
        }

        private static int ReadInt(JToken t, string what)
        {
            // Missing and JSON null get their own message, separate from the wrong-type message
            // below.
            if (t == null || t.Type == JTokenType.Null) throw new ArgumentException(what + " fehlt.");
            switch (t.Type)
            {
                case JTokenType.Integer:
                    // Integers outside the int range fall through to the error instead of
                    // wrapping.
                    long l = t.Value<long>();
                    if (l >= int.MinValue && l <= int.MaxValue) return (int)l;
                    break;
                case JTokenType.Float:
                    double d = t.Value<double>();
                    // A float is accepted only when it is whole to within 1e-9: 3.0 gives 3, 3.5
                    // is rejected.
                    if (Math.Abs(d - Math.Round(d)) < 1e-9 && Math.Abs(d) < 2147483647.0) return (int)Math.Round(d);
                    break;
                case JTokenType.String:
                    // Strings are trimmed and parsed with the invariant culture, so " 4 " gives 4.
                    // Booleans and other token types go to the error.
                    if (int.TryParse(t.Value<string>().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int si)) return si;
                    break;
            }
            throw new ArgumentException($"{what}: ganze Zahl erwartet, bekommen {t.ToString(Newtonsoft.Json.Formatting.None)}.");
        }

        /// true/false, auch als Text oder Zahl; fehlt oder null = false.
        private static bool Flag(JObject p, string key)
        {
            JToken t = p[key];
            if (t == null || t.Type == JTokenType.Null) return false;
            if (t.Type == JTokenType.Boolean) return t.Value<bool>();
            // bool.TryParse ignores case, so "True" and "false" work, while "yes" is rejected.
            if (t.Type == JTokenType.String && bool.TryParse(t.Value<string>().Trim(), out bool b)) return b;
            // Any non-zero integer is true; floats are rejected.
            if (t.Type == JTokenType.Integer) return t.Value<long>() != 0;
            throw new ArgumentException($"{key}: true oder false erwartet, bekommen {t.ToString(Newtonsoft.Json.Formatting.None)}.");
        }

        private static bool IsJsonObject(string text)
        {
            // Arrays, primitives and unparseable text all give false.
            try { return Newtonsoft.Json.Linq.JToken.Parse(text) is JObject; }
            catch { return false; }
        }

        /// Kurzbeschreibung des Blocks für das Log.
        private static string Describe(LorviNex.Format.TeamsSpec s)
        {
            // Absent map values are shown as "Host". The spawn summary covers at most TeamCount
            // entries, and Math.Max keeps Take from getting a negative count.
            return $"Modus {LorviNex.Format.TeamsSpec.MapMode(s) ?? "Host"}, {(s.Count.HasValue ? s.Count.Value.ToString(CultureInfo.InvariantCulture) : "Host")} Teams, FF {(s.FriendlyFire ? "an" : "aus")}, Zuteilung {s.Assign}, Sieg {s.Win ?? "Host"}, Zeitlimit {(s.TimeLimit.HasValue ? s.TimeLimit.Value.ToString("0", CultureInfo.InvariantCulture) + " s" : "Host")} ({s.TimeWin ?? "Host"}), Spawns " + string.Join(" | ", (s.List ?? new List<LorviNex.Format.TeamSpec>()).Take(Math.Max(0, EditorUi.TeamCount(s))).Select((e, i) => $"{i}:{(e?.Spawns is { Count: > 0 } ? string.Join(",", e.Spawns) : "–")}"));
        }

        /// Kurzbeschreibung der Einstellungen für das Log.
        private static string DescribeConfig(TeamConfig c)
        {
            // Log line only; grace is shown with at most one decimal place.
            return $"mode {c.Mode}, {c.Count} Teams, FF {(c.FriendlyFire ? "an" : "aus")}, Zuteilung {c.Assign}, Sieg {c.Win}, Schonzeit {c.Grace.ToString("0.#", CultureInfo.InvariantCulture)} s";
        }

        /// Raum-Property → JSON; Wörterbücher mit sortierten Schlüsseln, Gleitkommazahlen auf 3 Stellen gerundet.
        private static JToken ToJson(object v)
        {
            // Converts room property values recursively, so nested dictionaries and arrays come
            // out as JSON too.
            switch (v)
            {
                case null: return JValue.CreateNull();
                case string s: return s;
                case bool b: return b;
                case byte n: return n;
                case sbyte n: return n;
                case short n: return n;
                case int n: return n;
                case long n: return n;
                // Floats and doubles are rounded to three places.
                case float f: return Math.Round(f, 3);
                case double d: return Math.Round(d, 3);
                // Keys are turned into strings with the invariant culture and sorted by ordinal
                // comparison, so the same dictionary always produces the same key order.
                case IDictionary dict:
                    var pairs = new List<(string k, object v)>();
                    foreach (DictionaryEntry e in dict) pairs.Add((Convert.ToString(e.Key, CultureInfo.InvariantCulture), e.Value));
                    pairs.Sort((a, b) => string.CompareOrdinal(a.k, b.k));
                    var o = new JObject();
                    foreach ((string k, object val) in pairs) o[k] = ToJson(val);
                    return o;
                case Array arr:
                    var jarr = new JArray();
                    foreach (object x in arr) jarr.Add(ToJson(x));
                    return jarr;
                // Any other type is written as its invariant string form.
                default: return Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }
    }
}
