using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorviNex;

/// <summary>
/// IMGUI text caches. The UI keeps re-sending the same strings: every control copies its text
/// into a fresh GUIContent on use, GUIStyle.CalcSize runs native text layout each time, and
/// plain integers go through the culture formatter on every OnGUI frame. These keep one copy
/// per distinct string instead (GUIContent is only read by GUI, and GUIStyle.CalcSize's result
/// for a given text/font/size is a constant). Renderer text (TextMeshPro) is unaffected.
/// </summary>
internal static class GuiText
{
    /// <summary>
    /// Ordinal keys; Content maps null to "" before lookup.
    /// </summary>
    private static readonly Dictionary<string, GUIContent> Contents = new Dictionary<string, GUIContent>(StringComparer.Ordinal);
    private static readonly Dictionary<SizeKey, Vector2> Sizes = new Dictionary<SizeKey, Vector2>();
    private static readonly string[] SmallInts = new string[1024];
    private static readonly Dictionary<Key, string> KeyNames = new Dictionary<Key, string>();

    // CalcSize depends on more than (style, text): also the style's font, font size and font style.
    private struct SizeKey : IEquatable<SizeKey>
    {
        internal GUIStyle Style;
        internal string Text;
        internal Font Font;
        internal int Size;
        internal FontStyle Face;
        public bool Equals(SizeKey o) => ReferenceEquals(Style, o.Style)
            && ReferenceEquals(Font, o.Font) && Size == o.Size && Face == o.Face
            && string.Equals(Text, o.Text, StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is SizeKey o && Equals(o);
        /// <summary>
        /// Identity hash to match ReferenceEquals in Equals. Font is left out of the hash but still
        /// compared, so keys differing only in font share a bucket.
        /// </summary>
        public override int GetHashCode() => (((RuntimeHelpers.GetHashCode(Style) * 31
            + (Text?.GetHashCode() ?? 0)) * 31 + Size) * 31) + (int)Face;
    }

    /// <summary>Shared GUIContent for a string. Treat it as read-only and do not keep it:
    /// anything can replace the contents of a shared instance.</summary>
    internal static GUIContent Content(string? text)
    {
        text ??= "";
        if (Contents.TryGetValue(text, out var content))
            return content;
        // Clearing drops sharing only; instances already handed out keep working.
        if (Contents.Count > 2048) // counters and timers make strings dynamic; don't retain them forever
            Contents.Clear();
        content = new GUIContent(text);
        Contents[text] = content;
        return content;
    }

    /// <summary>GUI.Label with the shared GUIContent instead of a new one per call.</summary>
    internal static void Label(Rect r, string? text, GUIStyle style) => GUI.Label(r, Content(text), style);

    /// <summary>GUIStyle.CalcSize, cached per (style, text). Use only for constant text.</summary>
    internal static Vector2 Size(GUIStyle style, string? text)
    {
        // Font, size and face are read at call time, so restyling a style after caching gives a
        // new entry instead of a stale size.
        var key = new SizeKey { Style = style, Text = text ?? "", Font = style.font, Size = style.fontSize, Face = style.fontStyle };
        if (Sizes.TryGetValue(key, out var size))
            return size;
        if (Sizes.Count > 2048)
            Sizes.Clear();
        // Goes through Content, so measuring also fills the shared GUIContent cache.
        size = style.CalcSize(Content(text));
        Sizes[key] = size;
        return size;
    }

    /// <summary>Invariant decimal string, pre-rendered for small ints (counts and the like).</summary>
    internal static string Int(int n)
    {
        // Only 0 to 1023 are cached; e.g. 1023 is rendered once, while 1024 and -1 are formatted
        // on every call.
        if (n < 0 || n >= SmallInts.Length)
            return n.ToString(CultureInfo.InvariantCulture);
        // Filled lazily, on first request for each value.
        return SmallInts[n] ?? (SmallInts[n] = n.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>That key's name, rendered once (key binding lists ask for it on every frame).</summary>
    internal static string KeyName(Key key)
    {
        if (KeyNames.TryGetValue(key, out var name))
            return name;
        // Bounded by the number of Key values, so no cap is needed.
        name = key.ToString();
        KeyNames[key] = name;
        return name;
    }

    /// <summary>
    /// A shared per-(style, alignment) copy with zero padding and no word wrap. The copy tracks the
    /// source's font/size/face/richText at every access; the source styles are never mutated.
    /// Render copies only: a persistently laid-out control keeps its own instance.
    /// </summary>
    private static readonly Dictionary<(GUIStyle, TextAnchor), GUIStyle> AlignedCopies =
        new Dictionary<(GUIStyle, TextAnchor), GUIStyle>();

    internal static GUIStyle Aligned(GUIStyle style, TextAnchor anchor)
    {
        if (!AlignedCopies.TryGetValue((style, anchor), out var copy) || copy == null)
        {
            if (AlignedCopies.Count > 256)
                AlignedCopies.Clear();
            // Overflow clipping lets text draw past its rect.
            copy = new GUIStyle(style) { alignment = anchor, padding = new RectOffset(0, 0, 0, 0), wordWrap = false, clipping = TextClipping.Overflow };
            AlignedCopies[(style, anchor)] = copy;
        }
        // Only these properties follow the source; colors and the fixed alignment, padding and
        // wrap stay as set when the copy was made.
        if (copy.font != style.font) copy.font = style.font;
        if (copy.fontSize != style.fontSize) copy.fontSize = style.fontSize;
        if (copy.fontStyle != style.fontStyle) copy.fontStyle = style.fontStyle;
        if (copy.richText != style.richText) copy.richText = style.richText;
        return copy;
    }

    private static readonly Dictionary<GUIStyle, GUIStyle> CenteredCopies = new Dictionary<GUIStyle, GUIStyle>();

    /// <summary>A render copy of a label style, centered with zero padding (button captions).
    /// Kept in sync with the source style like Aligned, including wordWrap.</summary>
    internal static GUIStyle Centered(GUIStyle style)
    {
        if (!CenteredCopies.TryGetValue(style, out var copy) || copy == null)
        {
            if (CenteredCopies.Count > 256)
                CenteredCopies.Clear();
            // Unlike Aligned, this keeps the source's clipping, and wordWrap is synced below.
            copy = new GUIStyle(style) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(0, 0, 0, 0) };
            CenteredCopies[style] = copy;
        }
        if (copy.font != style.font) copy.font = style.font;
        if (copy.fontSize != style.fontSize) copy.fontSize = style.fontSize;
        if (copy.fontStyle != style.fontStyle) copy.fontStyle = style.fontStyle;
        if (copy.wordWrap != style.wordWrap) copy.wordWrap = style.wordWrap;
        if (copy.richText != style.richText) copy.richText = style.richText;
        return copy;
    }
}
