/*
 * Serves two callers of the editor UI. First, a remote controller sends a JSON object: `Remote`
 * applies each recognised key to the live editor instance, its shared preferences and its tools,
 * then returns the `State` snapshot of what is now shown. Second, the dialog, prop and hazard
 * editors need text helpers: `DlgSplit` breaks "kind:argument" strings apart, and the
 * `DlgCond*`/`DlgAction*` methods turn written conditions and actions into localized sentences or
 * editable parts. `DlgWalk` visits every condition and action string in the loaded map, so
 * `DlgAllFlags` and `DlgAllCounters` can offer the names already in use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using LorviNex.Build;
using LorviNex.Format;
using UnityEngine;

namespace LorviNex.Editor;

internal sealed partial class EditorUi : MonoBehaviour
{
    // ---------------------------- external control: JSON → same actions/fields ---------------

    /// <summary>Applies remote-control commands (JSON) to the interface state and returns what is shown now;
    /// an invalid command throws.</summary>
    internal static object Remote(JObject p)
    {
        // Keys are applied in a fixed order with no rollback, so a command that throws partway
        // (for example on a bad "tab") keeps every change made by the keys above it.
        var u = Current;
        if (u == null)
            throw new InvalidOperationException("Editor nicht aktiv – erst peak_editor action enter.");
        p ??= new JObject();
        if (p["lang"] != null) // language lever (save + apply immediately)
            Loc.Set(p.Value<string>("lang"));
        if (p["search"] != null)
            u.ShowInPalette(p.Value<string>("search"));
        if (p["tab"] != null)
        {
            // The tab name is matched case-insensitively in either language: "Welt" → "welt" →
            // index 2.
            var t = (p.Value<string>("tab") ?? "").ToLowerInvariant();
            var game = t is "game" or "spielmodus" or "mode";
            var tabIdx = t is "scene" or "szene" or "outline" ? 0 : t is "palette" or "bausteine" or "blocks" ? 1
                : t is "world" or "welt" ? 2 : t is "map" or "karte" or ("game" or "spielmodus" or "mode") ? 3 : -1;
            if (tabIdx < 0) throw new ArgumentException("tab: scene | palette | world | map | game");
            u.SetTab(tabIdx);
            if (tabIdx == 3) u._mpSub = game ? 1 : 0; // sub-page on the map tab (tab "game" = multiplayer page)
        }
        if (p["scale"] != null)
            UiPrefs.ScaleSetting = p.Value<float>("scale");
        if (p["hints"] != null)
            UiPrefs.Hints = p.Value<bool>("hints");
        if (p["outline"] != null)
            UiPrefs.ByBiome = string.Equals(p.Value<string>("outline"), "biome", StringComparison.OrdinalIgnoreCase);
        if (p["help"] != null)
            u._showHelp = p.Value<bool>("help");
        // An unknown tool name fails `TryParse` and is ignored without an error, unlike an unknown
        // tab. The same applies to "room" and "brush".
        if (p["tool"] != null && u.Tools != null
            && Enum.TryParse<EditorTools.Tool>(p.Value<string>("tool"), true, out var tl))
            u.Tools.SetTool(tl);
        if (p["drillDepth"] != null && u.Tools != null)
            u.Tools.DrillDepth = p.Value<float>("drillDepth");
        if (p["drillRadius"] != null && u.Tools != null)
            u.Tools.DrillRadius = p.Value<float>("drillRadius");
        if (p["roomSize"] != null && u.Tools != null)
            u.Tools.RoomSize = p.Value<float>("roomSize");
        if (p["room"] != null && u.Tools != null
            && Enum.TryParse<EditorTools.RoomShape>(p.Value<string>("room"), true, out var rm))
            u.Tools.Room = rm;
        if (p["brush"] != null && u.Tools != null
            && Enum.TryParse<EditorTools.RockBrushMode>(p.Value<string>("brush"), true, out var rb))
            u.Tools.RockBrush = rb;
        if (p["brushRadius"] != null && u.Tools != null)
            u.Tools.RockBrushRadius = p.Value<float>("brushRadius");
        if (p["brushHeight"] != null && u.Tools != null)
            u.Tools.RockLiftHeight = Mathf.Clamp(p.Value<float>("brushHeight"), 0.1f, 10f);
        if (p["profile"] != null && u.Tools != null)
            u.Tools.RockProfile = Build.RockBuilder.Profiles.Normalize(p.Value<string>("profile"));
        if (p["preview"] != null && u.Tools != null)
        {
            // off: the live rock preview is cleared.
            u.Tools.RockPreview = p.Value<bool>("preview");
            if (!u.Tools.RockPreview)
                u.Tools.ClearRockPreview();
        }
        if (p["paintRadius"] != null && u.Tools != null)
            u.Tools.PaintRadius = Mathf.Clamp(p.Value<float>("paintRadius"), 0.5f, 40f);
        // Reading `bool?` leaves a missing key as null, so only an explicit true finishes
        // anything. With any tool other than Drill or RockRoom, nothing happens.
        if (p.Value<bool?>("finish") == true && u.Tools != null)
        {
            // finishes the current drill hole or the free-form room.
            if (u.Tools.Current == EditorTools.Tool.Drill) u.Tools.FinishDrill();
            else if (u.Tools.Current == EditorTools.Tool.RockRoom) u.Tools.FinishFreeRoom();
        }
        if (p["quit"] != null)
            u._quitDialog = p.Value<bool>("quit");
        if (p["palette"] != null) // "grid" | "list"
            UiPrefs.PaletteGrid = !string.Equals(p.Value<string>("palette"), "list", StringComparison.OrdinalIgnoreCase);
        // "open" forces every section open and "closed" forces them shut. Any other text removes
        // the force. "default" additionally wipes the remembered per-section states.
        if (p["sections"] is { } secos)
        {
            u._forceSections = (secos.Value<string>() ?? "").ToLowerInvariant() switch
            {
                "open" => true, "closed" => false, _ => (bool?)null
            };
            if (secos.Value<string>()?.ToLowerInvariant() == "default") // default: forget the remembered states
                u._open.Clear();
        }
        // "close" is processed after "open", so a name listed in both ends up closed. Any
        // non-empty list also cancels a "sections" force given in the same command.
        foreach (var (key, open) in new[] { ("open", true), ("close", false) })
        {
            var list = p.Value<string>(key); // comma-separated section names
            if (string.IsNullOrEmpty(list)) continue;
            // Blank entries are dropped: "a, ,b" sets only "a" and "b".
            foreach (var name in list.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0))
                u._open[name] = open;
            u._forceSections = null; // targeted commands: sections keep their remembered states
        }
        // Only the vertical position is set; the horizontal scroll is reset to 0.
        if (p["scroll"] != null)
            u._leftScroll = new Vector2(0, p.Value<float>("scroll"));
        if (p["inspectorScroll"] != null)
            u._inspectorScroll = new Vector2(0, p.Value<float>("inspectorScroll"));
        if (p.Value<bool?>("deselect") == true)
            EditorSession.ClearSelection();
        if (p["materials"] != null) // asset / material library
        {
            // True only raises a request to open the library. False also drops the current target,
            // which `State` then reports as a null `matTarget`.
            if (p.Value<bool>("materials"))
                u._matOpenRequested = true;
            else
            {
                u._matTarget = null;
                u._matOpenRequested = false;
            }
        }
        if (p["materialSearch"] != null)
            u._matSearch = p.Value<string>("materialSearch") ?? "";
        if (p["materialGroup"] != null)
            u._matGroup = p.Value<string>("materialGroup") ?? "";
        if (p["materialScroll"] != null)
            u._matScroll = new Vector2(0, p.Value<float>("materialScroll"));
        if (p["stray"] != null) // "prop:1553" / "hazard:44" / 1553 (= prop with this source index)
            u.SelectStray(ParseStray(p["stray"]), false);
        // viewport overlays
        if (p["show"] is JObject sh)
        {
            // These overlay switches are reached without the instance `u`, so they are shared
            // statics rather than members of the current editor.
            if (sh["fogWalls"] != null) _showFogWalls = sh.Value<bool>("fogWalls");
            if (sh["skyZones"] != null) ShowSkyZones = sh.Value<bool>("skyZones");
            if (sh["gameZones"] != null) ShowGameZones = sh.Value<bool>("gameZones");
            if (sh["gravityFields"] != null) ShowGravityFields = sh.Value<bool>("gravityFields");
            if (sh["teleports"] != null) ShowTeleports = sh.Value<bool>("teleports");
        }
        // Every command closes any open popup, even an empty one.
        u._popup = null;
        return u.State();
    }

    /// <summary>
    /// Turns a "stray" value into a prop or hazard reference. An integer token is a prop index:
    /// 1553 → (false, 1553). A string needs a colon followed by an integer. A prefix of hazard,
    /// gefahr or zone marks a hazard, and any other prefix means a prop: "Hazard:44" → (true, 44),
    /// "prop:1553" → (false, 1553). A string without a colon, such as "1553", throws.
    /// </summary>
    private static LightVolumeExtender.StrayRef ParseStray(JToken t)
    {
        if (t.Type == JTokenType.Integer) return new LightVolumeExtender.StrayRef(false, t.Value<int>());
        var s = (t.ToString() ?? "").Trim().ToLowerInvariant();
        bool hazard = s.StartsWith("hazard", StringComparison.Ordinal) || s.StartsWith("gefahr", StringComparison.Ordinal)
                      || s.StartsWith("zone", StringComparison.Ordinal);
        var c = s.IndexOf(':');
        if (c < 0 || !int.TryParse(s[(c + 1)..], out var idx))
            throw new ArgumentException("stray: props-Index oder \"prop:1553\" / \"hazard:44\"");
        return new LightVolumeExtender.StrayRef(hazard, idx);
    }

    /// <summary>
    /// Builds the anonymous object that `Remote` returns. Its keys and values mirror the command
    /// vocabulary, so a reported value can be sent back unchanged.
    /// </summary>
    private object State()
    {
        var langNow = Loc.Code;
        var setting = Loc.Setting;
        // This reverses the tab mapping in `Remote`: tab 3 reads as "game" when the multiplayer
        // sub-page is showing, otherwise as "map".
        var tab = _leftTab == 0 ? "scene" : _leftTab == 1 ? "palette" : _leftTab == 2 ? "world"
            : _mpSub == 1 ? "game" : "map";
        // `scale` is the scale currently in effect. `startupScale` is the stored preference that
        // the "scale" command writes.
        var scale = _scale;
        var startupScale = UiPrefs.ScaleSetting;
        var hints = UiPrefs.Hints;
        var help = _showHelp;
        var quit = _quitDialog;
        var paletteView = UiPrefs.PaletteGrid ? "grid" : "list";
        var matTarget = _matTarget == null ? null : new { target = _matTarget.Title, search = _matSearch, group = _matGroup };
        var search = _search;
        // A null force is reported as "remembered", meaning each section uses its own stored
        // state.
        var sections = _forceSections is { } fs ? (fs ? "open" : "closed") : "remembered";
        var displayScale = new[] { Mathf.Round(_vw), Mathf.Round(_vh) }; // IMGUI working area: width, height
        var panels = new
        {
            left = Mathf.Round(_leftW), right = Mathf.Round(_rightW), top = TopH,
            textFieldH = 28f
        };
        var scroll = new { left = Mathf.Round(_leftScroll.y), inspector = Mathf.Round(_inspectorScroll.y) };
        var show = new { fogWalls = _showFogWalls, skyZones = ShowSkyZones, gameZones = ShowGameZones, gravityFields = ShowGravityFields, teleports = ShowTeleports };
        var focused = new { name = _focusedLastFrame, control = GUIUtility.keyboardControl, textFocus = TextFieldFocused, staged = _edits.Count };
        // Stays null when no map is loaded, so callers must allow for a missing list.
        string[] strays = null;
        if (EditorSession.HasMap)
        {
            var sv = LightVolumeExtender.StraysCached(EditorSession.Map); // cached: no report rebuild per state poll
            strays = sv?.Strays.Select(r => r.ToString()).ToArray(); // "prop:1553" / "hazard:44"
        }
        return new
        {
            lang = langNow, langSetting = setting, tab, scale, startupScale, hints, help, quit,
            paletteView, focused, matTarget, search, sections, displayScale, panels, scroll, show, strays
        };
    }

    // ---------------------------- dialog conditions and actions: readable text and helpers for the editors -------------

    /// <summary>"kind[:argument]" → (!?kind, argument).</summary>
    private static (string kind, string arg) DlgSplit(string s)
    {
        // Null, empty and blank input all give ("", ""), which every caller treats as no kind.
        if (string.IsNullOrWhiteSpace(s))
            return ("", "");
        s = s.Trim();
        // The negation is removed before the colon is looked for: " ! Flag : door " → ("!flag",
        // "door").
        var neg = s.StartsWith('!');
        if (neg)
            s = s[1..].Trim();
        // Only the first colon splits, so "count:a:b" keeps "a:b" as the argument. A colon at
        // position 0 is not a separator: ":x" gives kind ":x" and an empty argument.
        var c = s.IndexOf(':');
        var kind = (c > 0 ? s[..c] : s).Trim().ToLowerInvariant();
        var arg = c > 0 ? s[(c + 1)..].Trim() : "";
        return ((neg ? "!" : "") + kind, arg);
    }

    /// <summary>Display name for an item value – the catalogue's label for the resolved item, otherwise for the value itself.</summary>
    private static string DlgItem(string name)
    {
        // An empty item value returns a localized "pick an item" placeholder instead of a label.
        if (string.IsNullOrEmpty(name))
            return Loc.Tr("(Gegenstand wählen)", "(pick an item)");
        // If the catalogue cannot resolve the value, its label for the raw text is used.
        return ItemCatalog.Label(ItemCatalog.Resolve(name) ?? name);
    }

    /// <summary>
    /// Returns a placeholder for an empty name; otherwise the name is quoted with the quote marks
    /// of the current language.
    /// </summary>
    private static string DlgFlag(string name) =>
        string.IsNullOrEmpty(name) ? Loc.Tr("(Merker wählen)", "(pick a flag)") : Loc.Tr($"„{name}“", $"“{name}”");

    /// <summary>A written condition as readable text; compound conditions included.</summary>
    internal static string DlgCondText(string cond)
    {
        // A separator anywhere sends the whole string to the compound path. That path calls back
        // here for each single part, which contains no separators, so the recursion goes only one
        // level deep.
        if (cond is not null && (cond.Contains('|') || cond.Contains('&')))
            return DlgCondCompound(cond);
        // A null condition reaches here and splits to an empty kind, so it reads as "always".
        var (kind, arg) = DlgSplit(cond);
        switch (kind)
        {
            case "item":
                return Loc.Tr($"Spieler hat {DlgItem(arg)}", $"player has {DlgItem(arg)}");
            case "!item":
                return Loc.Tr($"Spieler hat kein(e) {DlgItem(arg)}", $"player has no {DlgItem(arg)}");
            case "flag":
                return Loc.Tr($"gemerkt: {DlgFlag(arg)}", $"remembered: {DlgFlag(arg)}");
            case "!flag":
                return Loc.Tr($"nicht gemerkt: {DlgFlag(arg)}", $"not remembered: {DlgFlag(arg)}");
            // `TryCount` gives the counter name, operator and threshold. "≥" and "≤" replace the
            // two-character operators, and other operators are shown as written. A leading "!"
            // adds a "not: " prefix.
            case "count" or "!count":
                if (!ForgeFlagGate.TryCount(arg, out var n, out var op, out var th))
                    return Loc.Tr("Zähler (wählen)", "counter (pick)");
                var o = op == ">=" ? "≥" : op == "<=" ? "≤" : op;
                return (kind.StartsWith('!') ? Loc.Tr("nicht: ", "not: ") : "")
                    + Loc.Tr($"Zähler „{n}“ {o} {th}", $"counter “{n}” {o} {th}");
            // Unknown kinds, including the empty kind, read as "always".
            default:
                return Loc.Tr("immer", "always");
        }
    }

    /// <summary>A compound condition as readable text: `&` joins parts with "and", `|` separates groups with "or".</summary>
    private static string DlgCondCompound(string cond)
    {
        // "|" binds more loosely than "&". So "item:rope & flag:met | count:bells>=3" gives two
        // groups: "player has … and remembered: …" — or — "counter … ≥ 3".
        var groups = cond.Split('|').Select(g => g.Trim()).Where(g => g.Length > 0).ToList();
        string Group(string g) => string.Join(Loc.Tr(" und ", " and "),
            g.Split('&').Select(x => x.Trim()).Where(x => x.Length > 0).Select(DlgCondText));
        // Empty groups are dropped, so "a||b" reads as two groups. A single group gets no "or"
        // joiner.
        if (groups.Count <= 1)
            return Group(groups.FirstOrDefault() ?? "");
        return string.Join(Loc.Tr(" — oder — ", " — or — "), groups.Select(Group));
    }

    /// <summary>Splits a condition into parts with their SEPARATOR, so the parts can be edited visually
    /// without typing a `|`. The first part has no separator; `&` means "AND", `|` means "OR".</summary>
    private static List<(string op, string cond)> DlgCondParts(string cond)
    {
        // Null or blank input gives an empty list, which `DlgCondJoin` turns back into null.
        var parts = new List<(string, string)>();
        if (string.IsNullOrWhiteSpace(cond))
            return parts;
        var op = "";
        var start = 0;
        // The loop runs one step past the end so that the final piece is flushed. Example: "a & b
        // | c" → [("", "a"), ("&", "b"), ("|", "c")].
        for (var i = 0; i <= cond.Length; i++)
        {
            if (i < cond.Length && cond[i] != '&' && cond[i] != '|')
                continue;
            var piece = cond[start..i].Trim();
            // An empty piece is skipped, but its separator still overwrites `op`. So in "a & | b",
            // b gets "|". The first stored part always has an empty operator.
            if (piece.Length > 0)
                parts.Add((parts.Count == 0 ? "" : op, piece));
            if (i < cond.Length)
                op = cond[i].ToString();
            start = i + 1;
        }
        return parts;
    }

    /// <summary>Back to the "a & b | c" text.</summary>
    private static string DlgCondJoin(List<(string op, string cond)> parts) =>
        parts.Count == 0 ? null : string.Concat(parts.Select((p, i) => (i == 0 ? "" : " " + (p.op == "|" ? "|" : "&") + " ") + p.cond));

    // effect actions: readable name and explanation.
    private static string DlgActionName(string kind) => kind switch
    {
        "give" => Loc.Tr("Gegenstand geben", "Give item"),
        "loot" => Loc.Tr("Beute auswerfen", "Spill loot"),
        "take" => Loc.Tr("Gegenstand nehmen", "Take item"),
        "heal" => Loc.Tr("Heilen", "Heal"),
        "flag" => Loc.Tr("Merken, dass …", "Remember that …"),
        "unflag" => Loc.Tr("Vergessen, dass …", "Forget that …"),
        "add" => Loc.Tr("Zähler +1", "Counter +1"),
        "sub" => Loc.Tr("Zähler −1", "Counter −1"),
        "waves" => Loc.Tr("Wellen starten", "Start waves"),
        "teleport" => Loc.Tr("Teleportieren", "Teleport"),
        "follow" => Loc.Tr("Wird Begleiter", "Becomes companion"),
        "hostile" => Loc.Tr("Wird feindlich", "Turns hostile"),
        _ => kind
    };

    /// <summary>Explanation of an action kind (null when unknown).</summary>
    private static string DlgActionTip(string kind) => kind switch
    {
        "give" => Loc.Tr("Gespräch: Die Figur legt dem Spieler einen Gegenstand hin. Objekt (E, Kauftheke): der Gegenstand kommt direkt in die Hand.", "Dialog: the character puts an item down for the player. Object (E, shop counter): the item goes straight into the hand."),
        "loot" => Loc.Tr("Truhe: würfelt aus einem gemeinsamen Beutepool der Karte (angelegt im Inspektor eines Koffers › Beute) und lässt die Gegenstände hier herausfallen – mit „einmal je Runde“ eine Minecraft-Truhe.", "Chest: rolls from one of the map's shared loot pools (created in a suitcase's inspector › Loot) and drops the items out here – with “once per round” a Minecraft chest."),
        "take" => Loc.Tr("Nimmt dem Spieler einen Gegenstand ab (auch aus der Hand). Bedingung „Spieler hat …“ dazu setzen.", "Takes an item from the player (also from the hand). Add the condition “player has …”."),
        "heal" => Loc.Tr("Heilt Verletzung, Gift, Kälte und Hitze.", "Heals injury, poison, cold and heat."),
        "flag" => Loc.Tr("Setzt einen Merker für die ganze Runde – z. B. „Tausch erledigt“. Antworten und Abschnitte können davon abhängen.", "Sets a flag for the whole round – e.g. “trade done”. Answers and sections can depend on it."),
        "unflag" => Loc.Tr("Nimmt einen Merker wieder weg.", "Removes a flag again."),
        "add" => Loc.Tr("Zählt einen Zähler hoch, z. B. „glocken“ – drei geläutete Glocken = 3. Bedingungen fragen ihn mit „Zähler mindestens …“ ab.", "Counts a counter up, e.g. “bells” – three bells rung = 3. Conditions check it with “counter at least …”."),
        "sub" => Loc.Tr("Zählt einen Zähler wieder herunter.", "Counts a counter down again."),
        "waves" => Loc.Tr("Startet die Wellen der Karte (Karte › Wellen).", "Starts the map's waves (Map › Waves)."),
        "teleport" => Loc.Tr("Versetzt den Spieler an einen Ort.", "Moves the player to a place."),
        "follow" => Loc.Tr("Nur bei Haustieren: kommt mit bzw. bleibt.", "Pets only: comes along or stays."),
        "hostile" => Loc.Tr("Die Figur greift den Spieler danach an.", "The character attacks the player afterwards."),
        _ => null
    };

    /// <summary>A written action as readable text.</summary>
    internal static string DlgActionText(string action)
    {
        // A negated action keeps its "!" in the kind, so it matches no case here and falls through
        // to the name lookup.
        var (kind, arg) = DlgSplit(action);
        return kind switch
        {
            "give" => Loc.Tr($"gibt {DlgItem(arg)}", $"gives {DlgItem(arg)}"),
            "loot" => Loc.Tr($"wirft Beute aus „{arg}“ aus", $"spills loot from “{arg}”"),
            "take" => Loc.Tr($"nimmt {DlgItem(arg)}", $"takes {DlgItem(arg)}"),
            "flag" => Loc.Tr($"merkt {DlgFlag(arg)}", $"remembers {DlgFlag(arg)}"),
            "unflag" => Loc.Tr($"vergisst {DlgFlag(arg)}", $"forgets {DlgFlag(arg)}"),
            "add" => Loc.Tr($"zählt „{arg}“ hoch", $"counts “{arg}” up"),
            "sub" => Loc.Tr($"zählt „{arg}“ herunter", $"counts “{arg}” down"),
            "teleport" => Loc.Tr($"teleportiert nach {arg}", $"teleports to {arg}"),
            _ => DlgActionName(kind).ToLowerInvariant()
        };
    }

    /// <summary>All flag names written in the map — for quick selection in the editors.</summary>
    private static List<string> DlgAllFlags()
    {
        // Names are sorted and compared without regard to case, so "Door" and "door" collapse into
        // one entry.
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        DlgWalk(EditorSession.Map, s =>
        {
            if (string.IsNullOrWhiteSpace(s)) return;
            // Only "&" separates parts here. Each part is checked for a flag, negated flag or
            // unflag kind.
            foreach (var part in s.Split('&'))
            {
                var (kind, arg) = DlgSplit(part);
                // Arguments that start with "einmal:" or contain "#" are left out of the list.
                if ((kind.TrimStart('!') == "flag" || kind == "unflag") && arg.Length > 0
                    && !arg.StartsWith("einmal:", StringComparison.OrdinalIgnoreCase)
                    && !arg.Contains('#'))
                    set.Add(arg);
            }
        });
        return set.ToList();
    }

    /// <summary>All counter names written in the map — for quick selection in the editors.</summary>
    private static List<string> DlgAllCounters()
    {
        // Counter names come from two kinds of text. For add and sub actions, `CounterArg`
        // extracts the name. For count and !count conditions, `TryCount` does. Text that neither
        // can parse is ignored.
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        DlgWalk(EditorSession.Map, s =>
        {
            if (string.IsNullOrWhiteSpace(s)) return;
            foreach (var part in s.Split('&'))
            {
                var (kind, arg) = DlgSplit(part);
                if ((kind == "add" || kind == "sub") && ForgeFlagGate.CounterArg(arg, out var nm, out _))
                    set.Add(nm);
                else if (kind.TrimStart('!') == "count" && ForgeFlagGate.TryCount(arg, out var cn, out _, out _))
                    set.Add(cn);
            }
        });
        return set.ToList();
    }

    /// <summary>
    /// Calls `take` once for each condition or action string stored in the map. Null lists are
    /// replaced by empty ones, but null strings are passed through, so `take` must accept null
    /// (both callers return early on blank input).
    /// </summary>
    private static void DlgWalk(PeakMap map, Action<string> take)
    {
        if (map is null) return;
        // For NPC dialogs it visits each node's condition, then each option's condition and
        // actions.
        foreach (var t in map.Npcs?.Types ?? new List<NpcTypeSpec>())
            foreach (var n in t.Dialog?.Nodes ?? new List<DialogNodeSpec>())
            {
                take(n.If);
                foreach (var o in n.Options)
                {
                    take(o.If);
                    foreach (var a in o.Actions ?? new List<string>())
                        take(a);
                }
            }
        // Null props are skipped. Each prop's "When" condition is always visited; interact
        // conditions and actions are visited only when an interaction exists.
        foreach (var p in map.Props ?? new List<PropSpec>())
            if (p is not null)
            {
                take(p.When);
                if (p.Interact is not null)
                {
                    take(p.Interact.If);
                    foreach (var a in p.Interact.Actions ?? new List<string>())
                        take(a);
                }
            }
        foreach (var t in map.Terrain ?? new List<TerrainSpec>())
            take(t?.When);
        foreach (var h in map.Hazards ?? new List<HazardSpec>())
            foreach (var eff in h?.Effects ?? new List<EffectSpec>())
            {
                // Only "trigger" effects carry actions. "launch" effects add just a condition, and
                // other effect kinds are not visited.
                if (eff?.Kind == "trigger")
                {
                    take(eff.If);
                    foreach (var a in eff.Actions ?? new List<string>())
                        take(a);
                }
                else if (eff?.Kind == "launch")
                    take(eff.If);
            }
    }
}
