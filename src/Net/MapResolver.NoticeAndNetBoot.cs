/*
 * Holds the data for a map-resolution decision and for a host map that can't be used here, an
 * on-screen notice explaining that map, and the one-time startup that discovers [PmfBoot] methods
 * and [PmfPatch] classes. ResolverNotice.Show creates or reuses a single persistent component and
 * stores a MissingMap in it; when the player must leave, it also queues a coroutine that calls
 * MapResolver.LeaveRoomNow one frame later, and OnGUI draws the notice until its deadline passes.
 * NetBoot.Install scans the loadable types, sorts the boot methods and patch classes it finds,
 * runs every boot method before applying any patch class, and appends results to the shared
 * Entries list that Report exposes.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LorviNex.Net;

/// <summary>
/// Plain record of one decision; Dir and Problem only mean something for the Source values named
/// beside them, while Cid and SeedFrom start as empty strings so callers can test Length without a
/// null check.
/// </summary>
internal sealed class BuildDecision
{
    internal MapSource Source;
    internal string Dir;        // build path, nur bei Source == Build
    internal string Problem;    // readable reason, nur bei Source == None
    internal int Seed;
    internal int Run;
    internal bool AsClient;
    internal DateTime At;
    internal string Cid = "";   // expedition identity, empty otherwise
    internal string SeedFrom = "";
}

/// <summary>
/// Describes a host map that can't be used locally; ResolverNotice.Show takes one and chooses its
/// headline and body text from Reason.
/// </summary>
internal sealed class MissingMap
{
    /// <summary>
    /// NotHere is the first member and so the default; OnGUI shows the generic "map missing" text
    /// for it and for any value its switch doesn't name.
    /// </summary>
    internal enum Why
    {
        NotHere,
        Differs,
        NoIdentity,
        Unreadable,
        NoRoomData,
    }

    internal Why Reason;
    internal int Rev;
    internal string Title = "";
    internal string MapId = "";
    internal string Cid = "";

    /// <summary>
    /// Falls back from Title to MapId to a localized "unknown"; for example, Title "" and MapId
    /// "abc" gives "abc".
    /// </summary>
    internal string Name => Title.Length > 0
        ? Title
        : MapId.Length > 0 ? MapId : Loc.Tr("unbekannt", "unknown");

    /// <summary>
    /// A null room gives empty strings and Rev 0, which the notice later shows as "?".
    /// </summary>
    internal static MissingMap Of(Why why, RoomSnapshot room) => new MissingMap
    {
        Reason = why,
        Title = room?.Title ?? "",
        MapId = room?.MapId ?? "",
        Cid = room?.Cid ?? "",
        Rev = room != null ? room.Rev : 0,
    };
}

internal sealed class ResolverNotice : MonoBehaviour
{
    // Keeps itself alive in DontDestroyOnLoad and shows for a while why the
    // host's map can't be used here.
    private static ResolverNotice _instance;
    /// <summary>
    /// While this is null, OnGUI draws nothing.
    /// </summary>
    private MissingMap _info;
    private bool _leaving;
    /// <summary>
    /// Deadline in realtimeSinceStartup seconds, so a paused or slowed Time.timeScale doesn't
    /// stretch it.
    /// </summary>
    private float _until;
    /// <summary>
    /// Stops repeated Show calls with leaving set from starting a second LeaveSoon before the first
    /// has run.
    /// </summary>
    private bool _leaveQueued;

    internal static void Show(MissingMap info, bool leaving)
    {
        // Unity's overloaded null check also treats a destroyed instance as null, so a new object
        // is created in that case.
        if (_instance == null)
        {
            var go = new GameObject("LorviNex_MapNotice");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<ResolverNotice>();
        }
        _instance._info = info;
        _instance._leaving = leaving;
        // Each call replaces the info and resets the deadline; for example, at t=10 s leaving
        // gives 130 s and staying gives 35 s.
        _instance._until = Time.realtimeSinceStartup + (leaving ? 120f : 25f);
        if (leaving && !_instance._leaveQueued)
        {
            // One frame's grace – the player sees the text before the room
            // closes.
            _instance._leaveQueued = true;
            _instance.StartCoroutine(_instance.LeaveSoon());
        }
    }

    private System.Collections.IEnumerator LeaveSoon()
    {
        // Waiting one frame lets OnGUI draw the notice before the room is left.
        yield return null;
        // Cleared before leaving, so a later Show with leaving set can queue a new departure.
        _leaveQueued = false;
        MapResolver.LeaveRoomNow(null);
    }

    /// <summary>
    /// With GUILayout off, OnGUI skips the layout pass and draws only with explicit Rects.
    /// </summary>
    private void Awake() => useGUILayout = false;

    private void OnGUI()
    {
        if (_info == null || Time.realtimeSinceStartup > _until)
            return;

        using var _ = Loc.UiNumbers();
        var name = Airport.TerminalText.Esc(_info.Name);
        // Invariant formatting; a revision of 0 or less shows as "?", and only the default case
        // uses this text.
        var revText = _info.Rev > 0 ? _info.Rev.ToString(System.Globalization.CultureInfo.InvariantCulture) : "?";
        string head, what;
        switch (_info.Reason)
        {
            case MissingMap.Why.Differs:
                head = Loc.Tr("KARTE WEICHT AB", "MAP DIFFERS");
                what = Loc.Tr($"Deine Kopie von „{name}“ weicht von der Karte des Hosts ab "
                              + "(anderer Inhalt, etwa eine andere Revision).",
                              $"Your copy of “{name}” differs from the host’s map "
                              + "(different content, e.g. another revision).");
                break;
            case MissingMap.Why.NoIdentity:
                head = Loc.Tr("KARTE NICHT PRÜFBAR", "CAN’T CHECK THE MAP");
                what = Loc.Tr($"Der Host hat für „{name}“ keine Kartenkennung gesendet "
                              + "– ob eure Karten gleich sind, lässt sich nicht prüfen.",
                              $"The host sent no map ID for “{name}” "
                              + "– there’s no way to check that your maps match.");
                break;
            case MissingMap.Why.Unreadable:
                head = Loc.Tr("KARTE NICHT LESBAR", "MAP UNREADABLE");
                what = Loc.Tr($"Die Karte „{name}“ des Hosts liegt zwar hier, "
                              + "lässt sich aber nicht lesen.",
                              $"The host’s map “{name}” is here but can’t be read.");
                break;
            case MissingMap.Why.NoRoomData:
                head = Loc.Tr("KEINE KARTENDATEN", "NO MAP DATA");
                what = Loc.Tr("Vom Host kamen für diesen Flug keine Kartendaten "
                              + "(ältere Mod-Fassung?).",
                              "The host sent no map data for this flight (older mod version?).");
                break;
            default:
                head = Loc.Tr("KARTE FEHLT", "MAP MISSING");
                what = Loc.Tr($"Der Host spielt „{name}“ (Rev. {revText}). Diese Karte liegt "
                              + "auf deinem Rechner nicht vor.",
                              $"The host is playing “{name}” (rev {revText}). You don’t have this map.");
                break;
        }
        // An expedition never is just “missing” – its biome couldn’t be
        // resolved. The notice then shows the concrete reason instead, so the
        // player knows what to fix.
        var expeditionProblem = _info.Cid.Length > 0 &&
                                ExpeditionLobby.LastFailCid == _info.Cid &&
                                ExpeditionLobby.LastFailText.Length > 0;
        if (expeditionProblem)
        {
            head = Loc.Tr("EXPEDITION NICHT LADBAR", "EXPEDITION NOT LOADABLE");
            what = Loc.Tr("Der Host spielt die Expedition „" + name + "“. Biom nicht ladbar – "
                          + Airport.TerminalText.Esc(ExpeditionLobby.LastFailText),
                          "The host is playing the expedition “" + name + "”. Biome not loadable – "
                          + Airport.TerminalText.Esc(ExpeditionLobby.LastFailText));
        }
        // Leaving explains why the room is closing and what to do before rejoining; staying tells
        // the player they continue separately on the unchanged island.
        var then = _leaving
            ? (expeditionProblem
                ? Loc.Tr("Ohne dieses Biom gäbe es eine andere Welt – deshalb verlässt du den Raum. Der Host muss es im Workshop veröffentlichen; dann erneut beitreten.", "Without this biome you’d get a different world – so you’re leaving the room. The host has to publish it in the workshop; then join again.")
                : Loc.Tr("Eine andere Karte zu bauen gäbe eine andere Welt – deshalb verlässt "
                         + "du den Raum. Hol dir die Karte vom Host (.peakmap) und tritt erneut bei.",
                         "Building a different map would give you a different world – so you’re leaving "
                         + "the room. Get the map from the host (.peakmap) and join again."))
            : Loc.Tr("Du spielst die unveränderte Insel – getrennt von der Welt des Hosts.",
                     "You’re playing the unchanged island – separate from the host’s world.");

        // Scales everything by UiScale and works in unscaled units; for example, 1920 px wide at s
        // = 1.5 gives uw = 1280 and a panel x of (1280 − 540) / 2 = 370.
        var s = Teams.TeamUi.UiScale;
        var saved = GUI.matrix;
        GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
        try
        {
            var width = 540f;
            var uw = Screen.width / s;
            var uh = Screen.height / s;
            // First pass only measures, so the background panel can be sized before the second
            // pass draws the text over it.
            var height = Draw(0f, 0f, width, head, what, then, draw: false);
            var panel = new Rect((uw - width) * 0.5f, uh * 0.18f, width, height);
            Airport.OverlayUi.Panel(panel);
            Draw(panel.x, panel.y, width, head, what, then, draw: true);
        }
        finally
        {
            // Restored in finally so later GUI code isn't drawn scaled, even if drawing throws.
            GUI.matrix = saved;
        }
    }

    /// <summary>
    /// Returns the height used from y; each OverlayUi helper returns its own height and only paints
    /// when draw is true, so both passes add the same amounts: 20 px side padding, 16 px top and 18
    /// px bottom.
    /// </summary>
    private float Draw(float x, float y, float width, string head, string what, string then, bool draw)
    {
        var start = y;
        var inner = width - 40f;
        x += 20f; y += 16f;

        y += Airport.OverlayUi.Caps(x, y, inner, Loc.Tr("PEAK WORKSHOP · KARTE", "PEAK WORKSHOP · MAP"),
            Editor.EditorUi.Pal.Red, draw);
        y += Airport.OverlayUi.Para(x, y, inner, head, Airport.OverlayUi.Head,
            Editor.EditorUi.Pal.Text, draw) + 6f;
        y += Airport.OverlayUi.Para(x, y, inner, what, Airport.OverlayUi.Body,
            Editor.EditorUi.Pal.Text, draw) + 8f;
        y += Airport.OverlayUi.Marked(x, y, inner, then,
            _leaving ? Editor.EditorUi.Pal.Red : Editor.EditorUi.Pal.Accent, draw) + 4f;
        // The OK button only takes space while the cursor is visible, so measuring and drawing
        // agree only if Cursor.visible doesn't change between the two calls.
        if (Cursor.visible)
        {
            y += 12f;
            // Setting _until to 0 hides the notice on the next OnGUI; it does not cancel a
            // LeaveSoon that is already queued.
            if (draw && Airport.OverlayUi.Button(new Rect(x + inner - 110f, y, 110f, 34f), "OK", true))
                _until = 0f;
            y += 34f;
        }
        return (y + 18f) - start;
    }
}

// Signature validation, assembly walk and diagnostics for the discovery
// attributes (PmfBootAttribute / PmfPatchAttribute).
internal static class NetBoot
{
    /// <summary>
    /// Area label under which boot-method results appear in Report.
    /// </summary>
    private const string BootArea = "boot";
    /// <summary>
    /// Grows with each recorded result and is never cleared; Report returns this same list typed as
    /// read-only.
    /// </summary>
    private static readonly System.Collections.Generic.List<(
        string Area, string Type, bool Ok, string Error)> Entries = new();

    internal static System.Collections.Generic.IReadOnlyList<(
        string Area, string Type, bool Ok, string Error)> Report => Entries;
    internal static bool Installed { get; private set; }
    internal static BootContext Context { get; private set; }

    internal static void Install(
        HarmonyLib.Harmony harmony, GameObject host,
        BepInEx.Configuration.ConfigFile config)
    {
        // Installed is set before any work, so a second call is ignored even if the first one
        // threw partway through.
        if (Installed)
        {
            NetDiag.Warn("Mehrspieler-Start: Install wurde ein zweites Mal aufgerufen – ignoriert.");
            return;
        }
        Installed = true;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Created once; boot methods that declare a BootContext parameter all receive this same
        // instance.
        Context = new BootContext { Harmony = harmony, Host = host, Config = config };
        var types = LoadableTypes(typeof(NetBoot).Assembly);
        var boots = FindBoots(types);
        var patches = FindPatches(types);

        var booted = 0;
        foreach (var (_, _, method) in boots)
            if (RunBoot(method)) booted++;

        var patched = 0;
        var patchedMethods = 0;
        // Without a Harmony object, each patch class is recorded as failed and none is applied;
        // with no patch classes, the else loop simply runs zero times.
        if (harmony == null && patches.Count > 0)
        {
            foreach (var (area, type) in patches) Add(area, Short(type), false, "kein Harmony-Objekt übergeben");
            NetDiag.Warn($"Mehrspieler-Start: kein Harmony-Objekt – {patches.Count} "
                         + "Patchklasse(n) nicht angemeldet.");
        }
        else
        {
            foreach (var (area, type) in patches)
            {
                var count = ApplyPatch(harmony, type, area);
                if (count > 0) { patched++; patchedMethods += count; }
            }
        }

        // Counts every failed entry, including boot methods rejected for their signature and boot
        // methods that threw.
        var failedRegs = Entries.Count(e => !e.Ok);
        // Nothing found means only an info line, with no summary and no failure list.
        if (boots.Count == 0 && patches.Count == 0)
        {
            NetDiag.Info("Mehrspieler-Start: keine [PmfBoot]-Methoden und keine "
                         + $"[PmfPatch]-Klassen gefunden ({types.Count} Typen durchsucht, "
                         + $"{sw.ElapsedMilliseconds} ms).");
            return;
        }
        // For example: 2 of 3 boot methods ran, 4 of 4 patch classes were applied with 9 methods.
        var summary = $"Mehrspieler-Start: {booted}/{boots.Count} Startmethode(n), "
                      + $"{patched}/{patches.Count} Patchklasse(n) "
                      + $"mit {patchedMethods} Methode(n) angemeldet, {sw.ElapsedMilliseconds} ms.";
        if (failedRegs == 0) NetDiag.Info(summary);
        else NetDiag.Warn(summary + $" {failedRegs} Eintrag/Einträge NICHT aktiv: "
                          + string.Join("; ", Entries.Where(e => !e.Ok)
                              .Select(e => e.Area + "/" + e.Type + ": " + e.Error)));
    }

    // Types that actually load – a broken file may not take the scan out.
    private static System.Collections.Generic.List<Type> LoadableTypes(Assembly assembly)
    {
        // If loading throws ReflectionTypeLoadException, the failed types show up as nulls in
        // e.Types; for example, 10 types with 2 failures gives a warning about 2 and returns the
        // other 8.
        try
        {
            return assembly.GetTypes().ToList();
        }
        catch (ReflectionTypeLoadException e)
        {
            var loaded = e.Types.Where(t => t != null).ToList();
            // Only the first non-null loader message is shown, or "?" when there is none.
            var first = e.LoaderExceptions?.FirstOrDefault(x => x != null)?.Message ?? "?";
            NetDiag.Warn($"Mehrspieler-Start: {e.Types.Length - loaded.Count} Typ(en) nicht ladbar, "
                         + "übersprungen (erster Grund: " + first + ").");
            return loaded;
        }
    }

    private static System.Collections.Generic.List<(int Order, string Name, MethodInfo Method)>
        FindBoots(System.Collections.Generic.List<Type> types)
    {
        // DeclaredOnly keeps an inherited method from being found again under each derived type;
        // instance methods are included so CheckBootSignature can report them instead of skipping
        // them silently.
        const BindingFlags flags = BindingFlags.Static
            | BindingFlags.Instance | BindingFlags.Public
            | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        var found = new System.Collections.Generic.List<(int Order, string Name, MethodInfo Method)>();
        foreach (var type in types)
        {
            MethodInfo[] methods;
            try { methods = type.GetMethods(flags); }
            catch (Exception e)
            {
                NetDiag.Warn("Mehrspieler-Start: Methoden von " + Short(type) + " nicht lesbar: " + e.Message);
                continue;
            }
            foreach (var method in methods)
            {
                PmfBootAttribute attribute;
                try
                {
                    // Reading attributes can throw on broken metadata; such methods get a warning
                    // but no Report entry.
                    if (!method.IsDefined(typeof(PmfBootAttribute), false)) continue;
                    attribute = method.GetCustomAttribute<PmfBootAttribute>(false);
                }
                catch (Exception e)
                {
                    NetDiag.Warn("Mehrspieler-Start: Attribute von " + Short(type) + "." + method.Name
                                 + " nicht lesbar: " + e.Message);
                    continue;
                }
                if (attribute == null) continue;
                var name = Short(type) + "." + method.Name;
                // Methods with a wrong signature are recorded as failed and never invoked.
                var problem = CheckBootSignature(method);
                if (problem != null)
                {
                    Add(BootArea, name, false, problem);
                    NetDiag.Warn("Mehrspieler-Start: [PmfBoot] " + name + " übersprungen – " + problem + ".");
                    continue;
                }
                found.Add((attribute.Order, name, method));
            }
        }
        // Ties on Order run in ordinal name order; for example, (0, "B.Init"), (0, "A.Init") and
        // (−1, "Z.Run") run as Z.Run, A.Init, B.Init.
        return found.OrderBy(b => b.Order).ThenBy(b => b.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Returns null when the method is acceptable, otherwise a reason text; only static,
    /// non-generic, void methods taking nothing or exactly one parameter whose type is BootContext
    /// itself pass.
    /// </summary>
    private static string CheckBootSignature(MethodInfo m)
    {
        if (!m.IsStatic) return "muss static sein";
        if (m.ContainsGenericParameters) return "darf nicht generisch sein";
        if (m.ReturnType != typeof(void)) return "muss void zurückgeben";
        var parameters = m.GetParameters();
        if (parameters.Length == 0) return null;
        if (parameters.Length == 1 && parameters[0].ParameterType == typeof(BootContext)) return null;
        return "Signatur muss (BootContext ctx) oder () sein";
    }

    private static System.Collections.Generic.List<(string Area, Type Type)> FindPatches(
        System.Collections.Generic.List<Type> types)
    {
        var found = new System.Collections.Generic.List<(string Area, Type Type)>();
        foreach (var type in types)
        {
            PmfPatchAttribute attribute;
            try
            {
                attribute = type.IsDefined(typeof(PmfPatchAttribute), false)
                    ? type.GetCustomAttribute<PmfPatchAttribute>(false)
                    : null;
            }
            catch (Exception e)
            {
                NetDiag.Warn("Mehrspieler-Start: Attribute von " + Short(type) + " nicht lesbar: " + e.Message);
                continue;
            }
            if (attribute == null) continue;
            // A blank area becomes "?", and any other area is trimmed, so it groups and sorts
            // consistently.
            var area = string.IsNullOrWhiteSpace(attribute.Area) ? "?" : attribute.Area.Trim();
            // Rejects structs, interfaces and open generic classes, recording each as failed.
            if (!type.IsClass || type.ContainsGenericParameters)
            {
                Add(area, Short(type), false, "keine gewöhnliche (nicht generische) Klasse");
                NetDiag.Warn("Mehrspieler-Start: [PmfPatch] " + Short(type)
                             + " übersprungen – keine gewöhnliche (nicht generische) Klasse.");
                continue;
            }
            found.Add((area, type));
        }
        // Patch classes are applied in this order: by area, then by full type name, both ordinal.
        return found.OrderBy(p => p.Area, StringComparer.Ordinal)
            .ThenBy(p => p.Type.FullName, StringComparer.Ordinal).ToList();
    }

    private static bool RunBoot(MethodInfo m)
    {
        var name = Short(m.DeclaringType) + "." + m.Name;
        try
        {
            // A parameterless method gets null arguments; a one-parameter method can only be the
            // BootContext form, because CheckBootSignature has already filtered the rest.
            var args = m.GetParameters().Length == 1 ? new object[] { Context } : null;
            m.Invoke(null, args);
            Add(BootArea, name, true, null);
            Plugin.Trace("[Forge/Net] Mehrspieler-Start: " + name + " gelaufen.");
            return true;
        }
        catch (Exception e)
        {
            // Unwrapping makes the report name the exception thrown inside the boot method, not
            // the reflection wrapper.
            var inner = Unwrap(e);
            Add(BootArea, name, false, inner.GetType().Name + ": " + inner.Message);
            NetDiag.Warn("Mehrspieler-Start: " + name + " fehlgeschlagen – "
                         + inner.GetType().Name + ": " + inner.Message + ". Der Rest läuft weiter.");
            Plugin.Log.LogDebug(inner.ToString());
            return false;
        }
    }

    /// <summary>
    /// Returns how many methods Harmony patched for the class; any failure, or zero methods, counts
    /// as 0 and is recorded as a failed entry.
    /// </summary>
    private static int ApplyPatch(HarmonyLib.Harmony harmony, Type type, string area)
    {
        var name = Short(type);
        try
        {
            // Harmony's class processor returns the list of methods it patched, so an empty or
            // null result means nothing was patched.
            var methods = harmony.CreateClassProcessor(type).Patch();
            var count = methods?.Count ?? 0;
            if (count == 0)
            {
                Add(area, name, false, "keine Methode gepatcht (HarmonyPrepare lieferte false "
                                       + "oder kein Ziel angegeben)");
                NetDiag.Warn("Mehrspieler-Start: Patch " + area + "/" + name
                             + ": keine Methode gepatcht (HarmonyPrepare lieferte false "
                             + "oder kein Ziel angegeben).");
                return 0;
            }
            Add(area, name, true, null);
            Plugin.Trace($"[Forge/Net] Mehrspieler-Start: Patch {area}/{name} angemeldet ({count} Methode(n)).");
            return count;
        }
        catch (Exception e)
        {
            var inner = Unwrap(e);
            Add(area, name, false, inner.GetType().Name + ": " + inner.Message);
            NetDiag.Warn("Mehrspieler-Start: Patch " + area + "/" + name + " NICHT angemeldet – "
                         + inner.GetType().Name + ": " + inner.Message + ". Die übrigen Patches laufen weiter.");
            // Logs the whole wrapped chain at debug level, whereas RunBoot logs only the unwrapped
            // exception.
            Plugin.Log.LogDebug(e.ToString());
            return 0;
        }
    }

    private static void Add(string area, string type, bool ok, string error)
        => Entries.Add((area, type, ok, error));

    /// <summary>
    /// Peels reflection, Harmony and type-initializer wrappers while an inner exception exists; for
    /// example, TargetInvocationException → TypeInitializationException → NullReferenceException
    /// yields the NullReferenceException.
    /// </summary>
    private static Exception Unwrap(Exception e)
    {
        while ((e is TargetInvocationException
                || e is HarmonyLib.HarmonyException
                || e is TypeInitializationException) && e.InnerException != null)
            e = e.InnerException;
        return e;
    }

    private static string Short(Type t)
    {
        // Method-level callers pass DeclaringType, which can be null; "?" keeps the label usable.
        if (t == null) return "?";
        // Nested types use '+' in FullName. For example "LorviNex.Net.A+B" becomes "Net.A.B"
        // once the prefix is stripped.
        var name = (t.FullName ?? t.Name).Replace('+', '.');
        const string ns = "LorviNex.";
        // For example, "LorviNex.Net.NetBoot" becomes "Net.NetBoot", while names outside that
        // prefix stay whole.
        return name.StartsWith(ns, StringComparison.Ordinal) ? name.Substring(ns.Length) : name;
    }
}
