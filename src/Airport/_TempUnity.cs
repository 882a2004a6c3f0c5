// Temporary stand-in for the Unity engine's colour text helper, which the Unity stand-in in stubs/
// does not have yet (src calls ToHtmlStringRGB and TryParseHtmlString). Belongs in stubs/Unity.
using System.Globalization;

namespace UnityEngine
{
    internal static class ColorUtility
    {
        /// <summary>"RRGGBB" in upper-case hex, each channel clamped to 0..1.</summary>
        internal static string ToHtmlStringRGB(Color c)
        {
            static int B(float v) => Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
            return B(c.r).ToString("X2") + B(c.g).ToString("X2") + B(c.b).ToString("X2");
        }

        /// <summary>Reads "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" or a basic colour name.</summary>
        internal static bool TryParseHtmlString(string html, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(html)) return false;
            if (html[0] != '#')
            {
                switch (html.ToLowerInvariant())
                {
                    case "red": color = new Color(1f, 0f, 0f); return true;
                    case "green": color = new Color(0f, 0.5f, 0f); return true;
                    case "blue": color = new Color(0f, 0f, 1f); return true;
                    case "white": color = new Color(1f, 1f, 1f); return true;
                    case "black": color = new Color(0f, 0f, 0f); return true;
                    case "yellow": color = new Color(1f, 0.92f, 0.016f); return true;
                    case "cyan": case "aqua": color = new Color(0f, 1f, 1f); return true;
                    case "magenta": case "fuchsia": color = new Color(1f, 0f, 1f); return true;
                    case "grey": case "gray": color = new Color(0.5f, 0.5f, 0.5f); return true;
                    case "orange": color = new Color(1f, 0.65f, 0f); return true;
                    default: return false;
                }
            }
            string h = html.Substring(1);
            if (h.Length == 3 || h.Length == 4)
            {
                var s = new System.Text.StringBuilder();
                foreach (char ch in h) s.Append(ch).Append(ch);
                h = s.ToString();
            }
            if ((h.Length != 6 && h.Length != 8)
                || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
            if (h.Length == 6) v = (v << 8) | 0xFF;
            color = new Color(((v >> 24) & 0xFF) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }
}
