// Stand-in for the TextMeshPro package (TMPro): text components that hold their settings and measure
// text plainly (each character 0.55 of the font size wide, each line 1.2 of it high), font assets that
// hold every character, and the settings with a default font asset.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        Underline = 4,
        LowerCase = 8,
        UpperCase = 16,
        SmallCaps = 32,
        Strikethrough = 64,
        Superscript = 128,
        Subscript = 256,
        Highlight = 512,
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        TopJustified = 264,
        Left = 513,
        Center = 514,
        Right = 516,
        Justified = 520,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
        BaselineLeft = 2049,
        Baseline = 2050,
        BaselineRight = 2052,
        MidlineLeft = 4097,
        Midline = 4098,
        MidlineRight = 4100,
        CaplineLeft = 8193,
        Capline = 8194,
        CaplineRight = 8196,
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
        PreserveWhitespace = 2,
        PreserveWhitespaceNoWrap = 3,
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Masking = 2,
        Truncate = 3,
        ScrollRect = 4,
        Page = 5,
        Linked = 6,
    }

    public class TMP_Asset : ScriptableObject
    {
        public Material material { get; set; }
    }

    public class TMP_FontAsset : TMP_Asset
    {
        private List<TMP_FontAsset> m_Fallbacks = new List<TMP_FontAsset>();

        public Font sourceFontFile { get; set; }

        public List<TMP_FontAsset> fallbackFontAssetTable
        {
            get => m_Fallbacks;
            set => m_Fallbacks = value;
        }

        /// <summary>
        /// Every character counts as present here; TextMeshPro answers false for a character the
        /// font asset lacks.
        /// </summary>
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false) => true;

        public bool HasCharacters(string text, out uint[] missingCharacters, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            missingCharacters = Array.Empty<uint>();
            return true;
        }
    }

    public static class TMP_Settings
    {
        private static TMP_FontAsset s_Default;

        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (s_Default == null)
                {
                    s_Default = ScriptableObject.CreateInstance<TMP_FontAsset>();
                    s_Default.name = "Default SDF";
                }
                return s_Default;
            }
        }

        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int spaceCount;
        public int wordCount;
        public int lineCount;
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_Text = "";
        private TMP_FontAsset m_Font;
        private Material m_SharedMaterial;
        private readonly TMP_TextInfo m_TextInfo = new TMP_TextInfo();

        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? "";
        }

        public TMP_FontAsset font
        {
            get => m_Font ??= TMP_Settings.defaultFontAsset;
            set => m_Font = value;
        }

        public virtual Material fontSharedMaterial
        {
            get => m_SharedMaterial ?? font?.material;
            set => m_SharedMaterial = value;
        }

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }

        public bool enableWordWrapping
        {
            get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public TMP_TextInfo textInfo
        {
            get
            {
                string plain = Plain(m_Text);
                m_TextInfo.characterCount = plain.Length;
                m_TextInfo.spaceCount = plain.Split(' ').Length - 1;
                m_TextInfo.wordCount = plain.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries).Length;
                m_TextInfo.lineCount = Measure(m_Text, Wraps ? rectTransform?.rect.width ?? 0f : 0f, out _);
                return m_TextInfo;
            }
        }

        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;

        public void SetText(string sourceText) => text = sourceText;

        /// <summary>
        /// Does nothing here; TextMeshPro rebuilds the mesh and refills textInfo, which this stub
        /// recomputes on each read instead.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
        }

        public Vector2 GetPreferredValues() => GetPreferredValues(m_Text, 0f, 0f);

        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_Text, width, height);

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        // The size the text needs; with wrapping on, lines break at spaces to fit the given width.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float marginX = margin.x + margin.z, marginY = margin.y + margin.w;
            float wrapWidth = Wraps && width > 0f ? Mathf.Max(0f, width - marginX) : 0f;
            int lines = Measure(text ?? "", wrapWidth, out float widest);
            return new Vector2(widest + marginX, lines * LineHeight + marginY);
        }

        private bool Wraps => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;

        private float CharWidth => fontSize * ((fontStyle & FontStyles.Bold) != 0 ? 0.6f : 0.55f);

        private float LineHeight => fontSize * 1.2f;

        // Counts the lines and the widest one; a width of 0 means no wrapping.
        private int Measure(string text, float wrapWidth, out float widest)
        {
            widest = 0f;
            int lines = 0;
            int perLine = wrapWidth > 0f ? Mathf.Max(1, Mathf.FloorToInt(wrapWidth / CharWidth)) : int.MaxValue;
            foreach (string line in Plain(text).Split('\n'))
            {
                int used = 0;
                lines++;
                foreach (string word in line.Split(' '))
                {
                    int need = used == 0 ? word.Length : used + 1 + word.Length;
                    if (need <= perLine)
                    {
                        used = need;
                        continue;
                    }
                    widest = Mathf.Max(widest, used * CharWidth);
                    int len = word.Length;
                    if (used > 0) lines++;
                    if (len > perLine)
                    {
                        lines += (len - 1) / perLine;
                        widest = Mathf.Max(widest, perLine * CharWidth);
                    }
                    used = len > perLine ? len - (len - 1) / perLine * perLine : len;
                }
                widest = Mathf.Max(widest, used * CharWidth);
            }
            return lines;
        }

        private string Plain(string text)
        {
            if (!richText || text.IndexOf('<') < 0) return text;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '<')
                {
                    int end = text.IndexOf('>', i + 1);
                    if (end > i + 1)
                    {
                        i = end;
                        continue;
                    }
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }
}
