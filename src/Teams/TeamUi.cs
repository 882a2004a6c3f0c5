using System.Collections.Generic;
using LorviNex.Build;
using LorviNex.Editor;
using LorviNex.Format;
using LorviNex.Net;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LorviNex.Teams;

/// <summary>
/// Everything about teams that is *shown*: names, colours and words for the picker lists, the round state
/// and the win reasons, plus small lookups and a few drawing helpers (plates, shadowed text, styles).
/// Kept in one place so every panel says the same thing.
/// </summary>
internal static class TeamUi
{
    private static System.Reflection.MemberInfo _needMember;
    private static bool _needSearched;

    // --- words and colours -------------------------------------------------

    internal static string ModeLabel(string mode) => mode switch
    {
        "teams" => Loc.Tr("Teams", "Teams"),
        "ffa" => Loc.Tr("Jeder gegen jeden", "Free for all"),
        _ => Loc.Tr("Koop", "Co-op"),
    };

    /// <summary>
    /// Unknown modes, including null, fall through to co-op, the same as in ModeLabel.
    /// </summary>
    internal static string ModeHint(string mode) => mode switch
    {
        "teams" => Loc.Tr(
            "2 bis 8 Teams – der Gastgeber teilt zu oder würfelt; gegnerische Teams dürfen sich schaden.",
            "2 to 8 teams – the host assigns or shuffles; opposing teams can hurt each other."),
        "ffa" => Loc.Tr(
            "Jeder gegen jeden – niemand hat Teamkameraden.",
            "Everyone against everyone – nobody has teammates."),
        _ => Loc.Tr("Alle spielen zusammen, wie im Grundspiel.",
            "Everyone plays together, like in the base game."),
    };

    /// <summary>Display name of a team; falls back to “Team N”.</summary>
    internal static string TeamName(int team)
    {
        // Negative indices mean no team.
        if (team < 0) { return Loc.Tr("ohne Team", "no team"); }
        string name = null;
        // A failing lookup is treated like an unnamed team.
        try { name = TeamState.NameOf(team); } catch { /* ignore */ }
        // Teams are zero-based, so team 0 is shown as "Team 1".
        return string.IsNullOrWhiteSpace(name) ? Loc.Tr($"Team {team + 1}", $"Team {team + 1}") : name;
    }

    /// <summary>A team’s colour; a neutral grey when there is no team.</summary>
    internal static Color TeamColor(int team)
    {
        // The neutral grey stands for no team.
        if (team < 0) { return new Color(0.55f, 0.5f, 0.46f, 1f); }
        try
        {
            Color c = TeamState.ColorOf(team);
            // Forced opaque so a team colour stored with low alpha still shows on labels and
            // plates.
            c.a = 1f;
            return c;
        }
        catch { return Color.gray; }
    }

    /// <summary>
    /// Unknown values count as host assigns, matching AssignHint.
    /// </summary>
    internal static string AssignLabel(string assign) => assign switch
    {
        "random" => Loc.Tr("Zufällig", "Random"),
        "randomOnStart" => Loc.Tr("Zufällig beim Abflug", "Random at departure"),
        _ => Loc.Tr("Gastgeber teilt zu", "Host assigns"),
    };

    internal static string AssignHint(string assign) => assign switch
    {
        "random" => Loc.Tr(
            "Wer neu dazukommt, landet im kleinsten Team; „Zufällig verteilen“ mischt alle neu.",
            "Newcomers join the smallest team; “Shuffle teams” mixes everyone again."),
        "randomOnStart" => Loc.Tr(
            "Beim Abflug wird ausgeglichen neu gewürfelt.",
            "Teams are shuffled evenly at departure."),
        _ => Loc.Tr(
            "Du setzt jeden Spieler in sein Team; wer später kommt, wartet ohne Team.",
            "You put every player into a team; latecomers wait without one."),
    };

    internal static string FriendlyFireHint(bool on, string mode)
    {
        if (!on)
        {
            return Loc.Tr(
                "Aus: kein echter Schaden unter Teamkameraden (Waffen, Explosionen, Gift, Verletzungen). "
                + "Stöße, Bonk und Tritte bleiben, Helfen auch.",
                "Off: no real damage between teammates (weapons, explosions, poison, injuries). "
                + "Shoves, bonks and kicks stay, so does helping.");
        }
        // Outside team mode, turning friendly fire on changes nothing compared with the base game.
        return mode == "teams"
            ? Loc.Tr("An: Teamkameraden können sich schaden – wie im Grundspiel.",
                     "On: teammates can hurt each other – like the base game.")
            : Loc.Tr("An: alles wie im Grundspiel.", "On: everything as in the base game.");
    }

    /// <summary>
    /// Every value other than "majority", including null, is read as the one-team-alone rule.
    /// </summary>
    internal static string KothRuleLabel(string rule) => rule != "majority"
        ? Loc.Tr("Nur ein Team drin", "One team alone")
        : Loc.Tr("Mehrheit zählt", "Majority counts");

    /// <summary>
    /// Same rule test as the label, so label and hint always agree.
    /// </summary>
    internal static string KothRuleHint(string rule) => rule != "majority"
        ? Loc.Tr("Stehen zwei Teams in der Zone, hält die Uhr an.",
                 "With two teams in the zone, the clock stops.")
        : Loc.Tr("Das Team mit den meisten Leuten in der Zone sammelt Zeit.",
                 "The team with the most people in the zone gains time.");

    /// <summary>Phase text (state line / title).</summary>
    internal static string PhaseLabel(SessionPhase phase) => phase switch
    {
        SessionPhase.Ended => Loc.Tr("Runde vorbei", "Round over"),
        SessionPhase.Running => Loc.Tr("Runde läuft", "Round running"),
        SessionPhase.Loading => Loc.Tr("Aufbau", "Building"),
        _ => Loc.Tr("Flughafen", "Airport"),
    };

    /// <summary>Sub-line under the winner: how the round was decided.</summary>
    internal static string WhyLabel(string why, bool ffa = false) => why switch
    {
        "koth" => Loc.Tr("Gipfel gehalten", "Held the summit"),
        "helicopter" => Loc.Tr("Helikopter erreicht", "Reached the helicopter"),
        "lastTeam" => ffa
            ? Loc.Tr("Als Letzter übrig", "Last one standing")
            : Loc.Tr("Als Letzte übrig", "Last ones standing"),
        "time" => Loc.Tr("Zeitlimit abgelaufen", "Time limit reached"),
        "score" => Loc.Tr("Punktelimit erreicht", "Score limit reached"),
        "waves" => Loc.Tr("Alle Wellen überstanden", "All waves survived"),
        "scenario" => ScenarioWinText(),
        "assault" => Loc.Tr("Alle Zonen erobert", "All zones captured"),
        "race" => Loc.Tr("Rennen entschieden", "Race decided"),
        "escape" => Loc.Tr("Entkommen!", "Escaped!"),
        "caught" => Loc.Tr("Alle erwischt", "Everyone caught"),
        "rescue" => Loc.Tr("Bergung geschafft", "Rescue complete"),
        "rounds" => Loc.Tr("Die meisten Runden gewonnen", "Won the most rounds"),
        "objective" => Loc.Tr("Ziel erreicht", "Objective complete"),
        _ => "",
    };

    /// <summary>The scenario’s own win line, with a generic text when it has none.</summary>
    private static string ScenarioWinText()
    {
        ScenarioRules r = TeamState.Current.Config.Game?.ScenarioRules;
        // Blank win texts count as missing, and set texts are trimmed.
        string de = string.IsNullOrWhiteSpace(r?.WinText) ? null : r.WinText.Trim();
        string en = string.IsNullOrWhiteSpace(r?.WinTextEn) ? null : r.WinTextEn.Trim();
        // If only one language is set, it is used for both. The generic line appears only when
        // neither is set.
        return de == null && en == null
            ? Loc.Tr("Siegbedingung erfüllt", "Win condition met")
            : Loc.Tr(de ?? en, en ?? de);
    }

    internal static string OnOff(bool on) => on ? Loc.Tr("an", "on") : Loc.Tr("aus", "off");

    /// <summary>Seconds as “3:30 min” / “45 s”.</summary>
    internal static string Duration(float seconds)
    {
        // Rounds to nearest and never goes below zero. 209.6 s gives "3:30 min", 59.6 s gives
        // "1:00 min", and -3 s gives "0 s".
        int s = Mathf.Max(0, Mathf.RoundToInt(seconds));
        return s >= 60 ? $"{s / 60}:{s % 60:00} min" : $"{s} s";
    }

    /// <summary>Seconds as the mm:ss clock.</summary>
    internal static string Clock(float seconds)
    {
        // Rounds up, so the clock shows 0:00 only once time is really out. 0.2 s shows "0:01", and
        // 90.1 s shows "1:31".
        int s = Mathf.Max(0, Mathf.CeilToInt(seconds));
        return $"{s / 60}:{s % 60:00}";
    }

    /// <summary>Does this mode use the friendly-fire switch at all? (FFA has no teammates.)</summary>
    internal static bool UsesFriendlyFire(string mode) => mode != "ffa";

    /// <summary>Does this win type start the king-of-the-hill zone?</summary>
    internal static bool UsesKoth(string win) => win == "koth" || win == "first";

    /// <summary>How many teams the match splits into, taken from a team block.</summary>
    internal static int CountOf(TeamConfig c) => Mathf.Clamp(c?.Count ?? 2, 2, 8);

    /// <summary>The room’s round-end reason ("koth", …; "" until it is in).</summary>
    internal static string Why => SessionState.RoomValue("pmf.why") as string ?? "";

    /// <summary>How much of a player is there: missing, alive, down (passed out) or dead.</summary>
    internal static Life LifeOf(Character c)
    {
        // A missing character or missing data counts as Missing. Dead is checked before passed
        // out, so a dead player is never reported as Down.
        if (c == null || c.data == null) { return Life.Missing; }
        if (c.data.dead) { return Life.Dead; }
        // Passed out, fully or not, counts as down.
        if (c.data.passedOut || c.data.fullyPassedOut) { return Life.Down; }
        return Life.Alive;
    }

    internal enum Life { Missing, Alive, Down, Dead }

    /// <summary>The current Character of each human, by actor number — bots and zombies excluded.</summary>
    internal static Dictionary<int, Character> CharactersByActor()
    {
        Dictionary<int, Character> map = new Dictionary<int, Character>();
        List<Character> list = Character.AllCharacters;
        if (list == null) { return map; }
        for (int i = 0; i < list.Count; i++)
        {
            Character c = list[i];
            // Only human characters count. If two entries share an owner, the later one in the
            // list wins.
            if (c == null || c.isBot || c.isZombie) { continue; }
            // Characters without a view or owner cannot be keyed by actor number, so they are left
            // out.
            Photon.Realtime.Player owner = c.view != null ? c.view.Owner : null;
            if (owner != null) { map[owner.ActorNumber] = c; }
        }
        return map;
    }

    /// <summary>How many seconds a team must hold the summit to win — the plugin's own counter
    /// (<see cref="Build.ForgeKingOfTheHill.Need"/>) when the map does not say. 0 when neither is known.</summary>
    internal static float KothNeed(TeamConfig c)
    {
        // A positive value from the map's team block overrides the plugin's own counter.
        if (c != null && c.KothNeed > 0f) { return c.KothNeed; }
        // The reflection lookup runs only once. If neither a field nor a property named Need
        // exists, the member stays null and every later call returns 0.
        if (!_needSearched)
        {
            _needSearched = true;
            System.Type t = typeof(ForgeKingOfTheHill);
            // The counter may be a field or a property: take either, and look it up once.
            _needMember = (System.Reflection.MemberInfo)t.GetField("Need",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                ?? t.GetProperty("Need",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        }
        try
        {
            object v = _needMember is System.Reflection.FieldInfo f ? f.GetValue(null)
                : (_needMember as System.Reflection.PropertyInfo)?.GetValue(null);
            // Only float, double and int are read. Any other type, a null member or a thrown read
            // gives 0, and negatives also end as 0.
            float need = v is float fl ? fl : v is double dd ? (float)dd : v is int i ? i : 0f;
            return need > 0f ? need : 0f;
        }
        catch { return 0f; }
    }

    /// <summary>Is the game’s own round-over window open (GUIManager.endScreen)?</summary>
    internal static bool EndScreenOpen
    {
        get
        {
            try
            {
                GUIManager gm = GUIManager.instance;
                return gm != null && gm.endScreen != null && gm.endScreen.isOpen;
            }
            catch { return false; }
        }
    }

    // --- drawing -----------------------------------------------------------

    /// <summary>The plate behind marks and lists: the editor’s dark panel, a little see-through.</summary>
    internal static Color PanelColor =>
        new Color(EditorUi.Pal.Bg.r, EditorUi.Pal.Bg.g, EditorUi.Pal.Bg.b, 0.82f);

    /// <summary>A rectangle (rounded).</summary>
    internal static void Fill(Rect r, Color c, float radius = 0f)
    {
        // Drawing only makes sense during Repaint. Layout and input events, and empty or negative
        // rects, are skipped.
        if (Event.current == null || Event.current.type != EventType.Repaint || r.width <= 0f || r.height <= 0f)
        { return; }
        // The corner radius is capped at half the shorter side. A 40×20 rect asked for 30 gets 10.
        GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, c, 0f,
            Mathf.Min(radius, Mathf.Min(r.width, r.height) * 0.5f));
    }

    /// <summary>Text in a colour (name in the team colour, the winning word in the palette, …).</summary>
    internal static void Text(Rect r, string text, GUIStyle style, Color color)
    {
        // Saved and put back so the tint applies to this label only.
        Color prev = GUI.color;
        GUI.color = color;
        GuiText.Label(r, text, style);
        GUI.color = prev;
    }

    /// <summary>A word over the game with a soft dark plate behind it — so it reads on the snow, on the
    /// rope and on the team colour alike. The plate is sized to the text.</summary>
    internal static void Plate(Rect r, string text, GUIStyle style, Color color)
    {
        if (string.IsNullOrEmpty(text)) { return; }
        Vector2 size = GuiText.Size(style, text);
        // The plate is the text plus 28 px, but never wider than the given rect.
        float w = Mathf.Min(r.width, size.x + 28f);
        // At least text height plus 6 px, or 85% of the rect if that is taller, so short words
        // still get a full-height plate.
        float h = Mathf.Max(size.y + 6f, r.height * 0.85f);
        // For left-aligned styles the plate starts 10 px left of the rect so the text has a
        // margin. Any other alignment centres the plate in the rect.
        float x = style.alignment == TextAnchor.MiddleLeft || style.alignment == TextAnchor.UpperLeft ||
                  style.alignment == TextAnchor.LowerLeft ? r.x - 10f : r.x + (r.width - w) * 0.5f;
        Rect plate = new Rect(x, r.y + (r.height - h) * 0.5f, w, h);
        // The plate fades with the text but keeps at least 40% of its 0.62 alpha (0.248 when the
        // text alpha is 0). A radius of half the height gives pill ends.
        Fill(plate, new Color(0.06f, 0.06f, 0.08f, 0.62f * Mathf.Max(0.4f, color.a)), h * 0.5f);
        // Drawn centred inside the plate, whatever the caller's alignment, because the plate was
        // sized around the text.
        Shadowed(plate, text, GuiText.Centered(style), color, 1.5f);
    }

    /// <summary>Text with a soft dark shadow underneath (map labels must read on every biome).</summary>
    internal static void Shadowed(Rect r, string text, GUIStyle style, Color color, float offset = 2f)
    {
        Color prev = GUI.color;
        GUIContent c = GuiText.Content(text);
        // The shadow is drawn first and offset, then the text on top. The shadow's alpha follows
        // the text alpha, so faded text does not leave a dark ghost behind.
        GUI.color = new Color(0f, 0f, 0f, 0.55f * color.a);
        GUI.Label(new Rect(r.x + offset, r.y + offset, r.width, r.height), c, style);
        GUI.color = color;
        GUI.Label(r, c, style);
        // GUI.color is global IMGUI state, so it is restored for whatever draws next.
        GUI.color = prev;
    }

    /// <summary>A wide game scale, so the words reach to the screen’s edges instead of sitting in the
    /// middle of the picture: 1080p is 1.0, 1440p about 1.33, 4K 2.0, with a floor for small
    /// windows and a ceiling.</summary>
    internal static float UiScale => Mathf.Clamp(Screen.height / 1080f, 0.75f, 2f);

    /// <summary>A cached text style in the game’s body face (or its title face when asked for), white,
    /// without rich text.</summary>
    internal static GUIStyle Style(int size, TextAnchor anchor, bool title = false, bool bold = false, bool wrap = false)
    {
        FindFonts();
        // A missing title face falls back to the body face. Both may be null, and then IMGUI uses
        // its default font.
        Font font = title ? _title ?? _body : _body;
        // Packs every option into one int: anchor (0 to 8) fits under the ×16, and the three flags
        // take the low three bits after ×8. Size 20, MiddleCenter (4), title and bold:
        // (20·16+4)·8+4+2 = 2598. Bold is part of the key even for titles, where it has no effect,
        // so those get two equal cached styles.
        int key = ((size * 16 + (int)anchor) * 8 + (title ? 4 : 0) + (bold ? 2 : 0) + (wrap ? 1 : 0));
        // A cached style is reused only while it still points at the current font, so styles made
        // before the fonts were found get rebuilt once they are.
        if (Styles.TryGetValue(key, out GUIStyle s) && s != null && s.font == font) { return s; }
        s = new GUIStyle(GUIStyle.none)
        {
            font = font,
            fontSize = Mathf.Max(6, size),
            alignment = anchor,
            wordWrap = wrap,
            richText = false,
            clipping = TextClipping.Overflow,
            fontStyle = bold && !title ? FontStyle.Bold : FontStyle.Normal,
            normal = { textColor = Color.white },
        };
        Styles[key] = s;
        return s;
    }

    /// <summary>The faces the game draws with (Tetsubin Gothic for titles, Inter for the body).</summary>
    private static Font _title, _body;
    /// <summary>
    /// Starts far in the past so the first call always searches.
    /// </summary>
    private static int _fontFrame = -100000;

    private static void FindFonts()
    {
        // Once the body face is found, the search never runs again. Until then it reruns at most
        // every 300 frames, because scanning all loaded fonts is costly and the game may load them
        // late.
        if (_body != null || Time.frameCount - _fontFrame < 300) { return; }
        _fontFrame = Time.frameCount;
        Font[] all;
        try { all = Resources.FindObjectsOfTypeAll<Font>(); } catch { return; }
        Font Pick(string[] names)
        {
            foreach (string want in names)
            {
                foreach (Font f in all)
                {
                    // Only dynamic fonts qualify, since sizes are set per style. Names are tried
                    // in list order, so an earlier name wins even if a later one appears first
                    // among the loaded fonts.
                    if (f != null && f.dynamic && string.Equals(f.name, want, System.StringComparison.OrdinalIgnoreCase))
                    { return f; }
                }
            }
            return null;
        }
        _title = Pick(new[] { "Tetsubin Gothic", "DarumaDropOne-Regular", "LondrinaSolid-Black" });
        _body = Pick(new[] { "NotInter-Regular", "Inter-Regular", "Montserrat-Medium", "LiberationSans" });
        // The faces may have changed, so styles built with the old ones must not be handed out
        // again.
        Styles.Clear();
    }

    private static readonly Dictionary<int, GUIStyle> Styles = new Dictionary<int, GUIStyle>();
}
