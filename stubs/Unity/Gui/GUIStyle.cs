// Stand-in for the Unity engine: GUIStyle and GUIStyleState. Styles hold their settings and measure text
// plainly: each character is 0.55 of the font size wide (0.6 when bold), each line 1.2 of it high.
// Drawing does nothing.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    [Serializable]
    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Texture2D[] scaledBackgrounds { get; set; } = Array.Empty<Texture2D>();
        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);

        internal GUIStyleState Copy() => new GUIStyleState
        {
            background = background,
            scaledBackgrounds = scaledBackgrounds,
            textColor = textColor,
        };
    }

    [Serializable]
    public sealed class GUIStyle
    {
        internal const int DefaultFontSize = 13;

        private static GUIStyle s_None;

        private GUIStyleState m_Normal, m_Hover, m_Active, m_Focused;
        private GUIStyleState m_OnNormal, m_OnHover, m_OnActive, m_OnFocused;
        private RectOffset m_Border, m_Padding, m_Margin, m_Overflow;
        private string m_Name = "";

        public GUIStyle()
        {
            m_Normal = new GUIStyleState();
            m_Hover = new GUIStyleState();
            m_Active = new GUIStyleState();
            m_Focused = new GUIStyleState();
            m_OnNormal = new GUIStyleState();
            m_OnHover = new GUIStyleState();
            m_OnActive = new GUIStyleState();
            m_OnFocused = new GUIStyleState();
            m_Border = new RectOffset();
            m_Padding = new RectOffset();
            m_Margin = new RectOffset();
            m_Overflow = new RectOffset();
            stretchWidth = true;
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                Debug.LogError("Copied style is null. Using StyleNotFound instead.");
                other = none;
            }
            m_Name = other.m_Name;
            m_Normal = other.m_Normal.Copy();
            m_Hover = other.m_Hover.Copy();
            m_Active = other.m_Active.Copy();
            m_Focused = other.m_Focused.Copy();
            m_OnNormal = other.m_OnNormal.Copy();
            m_OnHover = other.m_OnHover.Copy();
            m_OnActive = other.m_OnActive.Copy();
            m_OnFocused = other.m_OnFocused.Copy();
            m_Border = other.m_Border.Copy();
            m_Padding = other.m_Padding.Copy();
            m_Margin = other.m_Margin.Copy();
            m_Overflow = other.m_Overflow.Copy();
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            clipping = other.clipping;
            imagePosition = other.imagePosition;
            contentOffset = other.contentOffset;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
        }

        public static GUIStyle none => s_None ??= new GUIStyle();

        public string name
        {
            get => m_Name;
            set => m_Name = value ?? "";
        }

        /// <summary>
        /// A null state is replaced by a blank one here, where Unity's setter throws on null.
        /// </summary>
        public GUIStyleState normal { get => m_Normal; set => m_Normal = value ?? new GUIStyleState(); }
        public GUIStyleState hover { get => m_Hover; set => m_Hover = value ?? new GUIStyleState(); }
        public GUIStyleState active { get => m_Active; set => m_Active = value ?? new GUIStyleState(); }
        public GUIStyleState focused { get => m_Focused; set => m_Focused = value ?? new GUIStyleState(); }
        public GUIStyleState onNormal { get => m_OnNormal; set => m_OnNormal = value ?? new GUIStyleState(); }
        public GUIStyleState onHover { get => m_OnHover; set => m_OnHover = value ?? new GUIStyleState(); }
        public GUIStyleState onActive { get => m_OnActive; set => m_OnActive = value ?? new GUIStyleState(); }
        public GUIStyleState onFocused { get => m_OnFocused; set => m_OnFocused = value ?? new GUIStyleState(); }

        /// <summary>
        /// A null offset becomes an empty one here, where Unity's setter throws on null.
        /// </summary>
        public RectOffset border { get => m_Border; set => m_Border = value ?? new RectOffset(); }
        public RectOffset padding { get => m_Padding; set => m_Padding = value ?? new RectOffset(); }
        public RectOffset margin { get => m_Margin; set => m_Margin = value ?? new RectOffset(); }
        public RectOffset overflow { get => m_Overflow; set => m_Overflow = value ?? new RectOffset(); }

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public ImagePosition imagePosition { get; set; }
        public Vector2 contentOffset { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; }
        public bool stretchHeight { get; set; }

        /// <summary>
        /// At the default size of 13 this is 16 (15.6 rounded). Unity takes the line height from
        /// the font instead.
        /// </summary>
        public float lineHeight => Mathf.Round(EffectiveFontSize * 1.2f);

        // Drawing: nothing is drawn.
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? "";
            Texture image = imagePosition == ImagePosition.TextOnly ? null : content?.image;
            if (imagePosition == ImagePosition.ImageOnly) text = "";
            float tw = 0f, th = 0f;
            if (text.Length > 0)
            {
                foreach (string line in Lines(text))
                    tw = Mathf.Max(tw, line.Length * CharWidth);
                th = LineCount(text) * lineHeight;
            }
            Vector2 size = Combine(tw, th, image);
            size.x += padding.horizontal;
            size.y += padding.vertical;
            if (fixedWidth != 0f) size.x = fixedWidth;
            if (fixedHeight != 0f) size.y = fixedHeight;
            return size;
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight != 0f) return fixedHeight;
            string text = content?.text ?? "";
            Texture image = imagePosition == ImagePosition.TextOnly ? null : content?.image;
            if (imagePosition == ImagePosition.ImageOnly) text = "";
            float available = width - padding.horizontal;
            if (image != null && imagePosition == ImagePosition.ImageLeft) available -= image.width;
            float th = 0f;
            if (text.Length > 0)
                th = (wordWrap ? WrappedLineCount(text, available) : LineCount(text)) * lineHeight;
            float ih = image != null ? image.height : 0f;
            float h = imagePosition == ImagePosition.ImageAbove ? th + ih : Mathf.Max(th, ih);
            return h + padding.vertical;
        }

        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
        {
            maxWidth = CalcSize(content).x;
            if (fixedWidth != 0f || !wordWrap)
            {
                minWidth = maxWidth;
                return;
            }
            float longest = 0f;
            foreach (string line in Lines(content?.text ?? ""))
            foreach (string word in line.Split(' '))
                longest = Mathf.Max(longest, word.Length * CharWidth);
            Texture image = imagePosition == ImagePosition.TextOnly ? null : content?.image;
            minWidth = Combine(longest, 0f, image).x + padding.horizontal;
        }

        public override string ToString() => "GUIStyle '" + m_Name + "'";

        private int EffectiveFontSize
        {
            get
            {
                if (fontSize > 0) return fontSize;
                Font f = font ?? GUI.skin.font;
                return f != null && f.fontSize > 0 ? f.fontSize : DefaultFontSize;
            }
        }

        private float CharWidth =>
            EffectiveFontSize * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f);

        private Vector2 Combine(float tw, float th, Texture image)
        {
            if (image == null) return new Vector2(tw, th);
            float iw = image.width, ih = image.height;
            if (imagePosition == ImagePosition.ImageAbove) return new Vector2(Mathf.Max(tw, iw), th + ih);
            return new Vector2(tw + iw, Mathf.Max(th, ih));
        }

        private IEnumerable<string> Lines(string text)
        {
            return (richText ? StripTags(text) : text).Split('\n');
        }

        private int LineCount(string text)
        {
            int n = 1;
            foreach (char c in text)
                if (c == '\n') n++;
            return n;
        }

        // Greedy wrap at spaces; a word longer than a line breaks where the line ends.
        private int WrappedLineCount(string text, float width)
        {
            // Unity wraps by glyph widths, but here a line holds a fixed number of characters. At
            // size 13 and width 100 that is 13 (100 / 7.15), so a 30-letter word takes three lines
            // with 4 characters on the last.
            int perLine = Mathf.Max(1, Mathf.FloorToInt(width / CharWidth));
            int lines = 0;
            foreach (string line in Lines(text))
            {
                int used = 0;
                lines++;
                foreach (string word in line.Split(' '))
                {
                    int len = word.Length;
                    int need = used == 0 ? len : used + 1 + len;
                    if (need <= perLine)
                    {
                        used = need;
                        continue;
                    }
                    if (used > 0) lines++;
                    lines += (len - 1) / perLine;
                    used = len - (len - 1) / perLine * perLine;
                }
            }
            return lines;
        }

        private static string StripTags(string text)
        {
            if (text.IndexOf('<') < 0) return text;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '<')
                {
                    int end = text.IndexOf('>', i + 1);
                    if (end > i + 1 && IsTag(text, i + 1, end))
                    {
                        i = end;
                        continue;
                    }
                }
                sb.Append(text[i]);
            }
            return sb.ToString();
        }

        private static bool IsTag(string text, int start, int end)
        {
            string tag = text.Substring(start, end - start).TrimStart('/');
            int cut = tag.IndexOfAny(new[] { '=', ' ' });
            if (cut >= 0) tag = tag.Substring(0, cut);
            return tag is "b" or "i" or "size" or "color" or "material" or "quad";
        }

    }
}
