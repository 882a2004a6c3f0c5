using UnityEngine;

namespace LorviNex.Airport;

/// <summary>
/// Kleine Helfer für Terminal-Text: gedämpfte Farbe, Fehlerfarbe, Entschärfen von RichText-Klammern
/// und eine Farbfläche für IMGUI.
/// </summary>
internal static class TerminalText
{
    /// <summary>Gedämpfter Text.</summary>
    internal static string Mut(string text) => "<color=#a89a8a>" + text + "</color>";

    /// <summary>Fehlertext in Fehlerfarbe.</summary>
    internal static string Err(string text) => "<color=#e36352>" + text + "</color>";

    /// <summary>
    /// A null input gives an empty string; angle brackets become look-alike characters, so rich
    /// text cannot open or close tags in the text.
    /// </summary>
    internal static string Esc(string s) => (s ?? "").Replace("<", "‹").Replace(">", "›");

    /// <summary>Zentrierte quadratische Farbfläche in einem 18 px breiten Layout-Feld.</summary>
    internal static void Swatch(Color color, float size, float height = 22f)
    {
        var r = GUILayoutUtility.GetRect(18f, height, GUILayout.Width(18f), GUILayout.Height(height));
        // The rectangle is reserved on every event so layout stays the same, but drawing happens
        // only on Repaint.
        if (Event.current.type != EventType.Repaint) return;
        var col = GUI.color;
        GUI.color = color;
        // Centres the square; for example, with size 10 in an 18 by 22 field it is inset 4 px
        // sideways and 6 px from the top.
        GUI.DrawTexture(new Rect(r.x + (r.width - size) * 0.5f, r.y + (r.height - size) * 0.5f, size, size), Texture2D.whiteTexture);
        // Restores the tint so later IMGUI controls are not drawn in the swatch colour.
        GUI.color = col;
    }
}
