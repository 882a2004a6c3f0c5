/*
 * Drives the trash tab from the bridge and reports its state as JSON. It also looks up UI fonts at
 * runtime, and it builds `GUIStyle` objects and caches them under a packed numeric key. Text
 * measurement goes through `MeasureCached` and `HeightCached`, and each call is counted in
 * `DebugFrames`. `St` depends on `FindFonts` having filled the font fields. Until it has, `f` is
 * null and the style falls back to the default font.
 */
using System;
using System.Linq;
using UnityEngine;

namespace LorviNex.Airport;

internal sealed partial class WorkshopPanel : MonoBehaviour
{
    /// <summary>Bridge-Befehl: Papierkorb nach <paramref name="rel"/> durchsuchen,
    ///  „Endgültig löschen“ bzw. „Wiederherstellen“ für diesen Eintrag anbieten und den
    ///  Confirm-Dialog wie einen Klick bestätigen lassen.
    ///  <paramref name="what"/> ist entweder „purge“, „restore“ oder „empty“.</summary>
    internal string TrashDialogForBridge(string what, string rel)
    {
        // Papierkorb zeigen UND scannen (ein eigener Tab statt eines Drawer-Abschnitts).
        ShowTrashForBridge(null);
        // Fehlt der Scan oder ist er veraltet, wird er hier synchron nachgeholt.
        if (_trashScan == null || _trashVersion != WorkshopTrash.Version)
        {
            // Dropping the pending task makes `scanning` report false, and setting the version
            // marks this synchronous scan as current.
            _trashTask = null;
            _trashVersion = WorkshopTrash.Version;
            ApplyTrash(WorkshopTrash.Scan(WorkshopTrash.Root, LorviNex.Editor.EditorSession.MapsRoot()));
        }
        // A null `what` becomes an empty string, and matching ignores case and surrounding spaces.
        var w = (what ?? "").Trim().ToLowerInvariant();
        if (w == "empty")
        {
            // „Papierkorb leeren“ hat keine rel-Angabe.
            AskEmptyTrash();
            return ConfirmKey;
        }
        // `rel` is normalised before matching, so "\maps\foo\" matches the entry "maps/foo",
        // ignoring case.
        var entry = _trashScan.Entries.FirstOrDefault(x =>
            string.Equals(x.Rel, (rel ?? "").Replace('\\', '/').Trim('/'), StringComparison.OrdinalIgnoreCase));
        // This lookup runs before `what` is checked. A wrong dialog name given with an unknown
        // `rel` therefore throws the "not in trash" error first.
        if (entry == null)
            throw new InvalidOperationException("Eintrag nicht im Papierkorb: " + rel);
        if (w == "purge")
            AskPurgeTrash(entry);
        else if (w == "restore")
            TrashRestore(entry);
        else
            throw new InvalidOperationException("dialog muss purge, empty oder restore sein.");
        return ConfirmKey;
    }

    /// <summary>Bridge-Zustand fürs `ui`-Snapshot.</summary>
    internal Newtonsoft.Json.Linq.JObject TrashStateForBridge() => new()
    {
        ["visible"] = _open && _section == Section.Mine && _mineTab == MineTab.Trash,
        ["filter"] = _trashFilter,
        ["scanned"] = _trashScan != null,
        ["scanning"] = _trashTask != null,
        ["entries"] = _trashScan?.Entries.Count,
        ["shown"] = _trashScan == null ? (int?)null : TrashFiltered().Count,
        ["thumbs"] = _trashScan?.Entries.Count(e => e.Thumb != null),
        ["confirm"] = ConfirmKey,
    };

    private static void FindFonts()
    {
        // Beim ersten Aufruf können die Schriften noch fehlen → alle 120 Frames
        // neu suchen, bis welche da sind.
        if (_fontsSearched && (_fBody != null || Time.frameCount % 120 != 0)) return;
        // The flag is set before the search, so a failing `FindObjectsOfTypeAll` is also retried
        // only on the 120-frame schedule.
        _fontsSearched = true;
        Font[] all;
        // Names are tried in order and the first dynamic font found wins. `all` is assigned before
        // any call to this function.
        Font Pick(string[] names)
        {
            foreach (var n in names)
            {
                // dynamic skaliert scharf auf jede Größe.
                var f = all.FirstOrDefault(x => x != null && x.dynamic
                    && string.Equals(x.name, n, StringComparison.OrdinalIgnoreCase));
                if (f != null) return f;
            }
            return null;
        }
        try { all = Resources.FindObjectsOfTypeAll<Font>(); } catch { return; }
        _fTitle = Pick(["Tetsubin Gothic", "DarumaDropOne-Regular", "LondrinaSolid-Black"]);
        _fHand  = Pick(["Pangolin-Regular"]);
        _fBody  = Pick(["NotInter-Regular", "Inter-Regular", "Montserrat-Medium", "LiberationSans"]);
    }
    /// <summary>
    /// Turns a 0–1 channel into a byte. For example, 1.0 gives 255, 1.2 gives 306 and clamps to
    /// 255, and negative values give 0.
    /// </summary>
    private static long StyleByte(float c) => Mathf.Clamp(Mathf.RoundToInt(c * 255f), 0, 255);

    private GUIStyle St(F font, int size, Color color,
        TextAnchor align = TextAnchor.UpperLeft, bool wrap = false, bool bold = false)
    {
        // The RGBA bytes fill the low 32 bits. The font, the size (masked to 16 bits), the
        // alignment and the two flags sit above them. Opaque white alone gives 0xFFFFFFFF.
        long key = (StyleByte(color.r) << 24) | (StyleByte(color.g) << 16)
                 | (StyleByte(color.b) << 8) | StyleByte(color.a)
                 | ((long)font << 32) | ((long)(size & 0xFFFF) << 34)
                 | ((long)align << 50) | (wrap ? 1L << 54 : 0) | (bold ? 1L << 55 : 0);
        // A cached entry that is null is rebuilt and stored again.
        if (_styles.TryGetValue(key, out var s) && s != null) return s;
        // A missing title or hand font falls back to the body font.
        var f = font == F.Title ? (_fTitle ?? _fBody)
              : font == F.Hand ? (_fHand ?? _fBody)
              : _fBody;
        // Wrapped styles clip to their rect, and unwrapped styles overflow. Rich text is always
        // enabled.
        s = new GUIStyle(GUIStyle.none)
        {
            font = f,
            fontSize = size,
            alignment = align,
            wordWrap = wrap,
            richText = true,
            clipping = wrap ? TextClipping.Clip : TextClipping.Overflow,
            fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
            normal = { textColor = color },
            padding = new RectOffset(0, 0, 0, 0),
            margin = new RectOffset(0, 0, 0, 0),
        };
        _styles[key] = s;
        return s;
    }

    private GUIStyle SBody => St(F.Body, 14, Ws.Text, wrap: true);
    /// <summary>
    /// `SSmall` and `STiny` produce the same key, so they share one cached style.
    /// </summary>
    private GUIStyle SSmall => St(F.Body, 12, Ws.Muted, wrap: true);
    private GUIStyle STiny => St(F.Body, 12, Ws.Muted, wrap: true);

    // Messungen laufen über den Cache und werden in DebugFrames erfasst.
    private static float Measure(GUIStyle s, string text)
    {
        // The memory span and the call count are recorded for cache hits as well as misses.
        long t = LorviNex.Bridge.DebugFrames.BeginMem();
        var w = MeasureCached(s, text);
        LorviNex.Bridge.DebugFrames.EndMem("ws.Measure", t);
        LorviNex.Bridge.DebugFrames.Count("ws.Measure", 1);
        return w;
    }

    /// <summary>
    /// Instrumented the same way under "ws.Height". The cached result depends on `width` as well as
    /// the style and text.
    /// </summary>
    private static float Height(GUIStyle s, string text, float width)
    {
        long t = LorviNex.Bridge.DebugFrames.BeginMem();
        var h = HeightCached(s, text, width);
        LorviNex.Bridge.DebugFrames.EndMem("ws.Height", t);
        LorviNex.Bridge.DebugFrames.Count("ws.Height", 1);
        return h;
    }
}
