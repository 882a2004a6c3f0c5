// Stand-in for the Unity engine: GUISkin, the set of styles IMGUI controls use, and its settings.
// The default skin is built in code with the usual style names and plain spacing.
using System;

namespace UnityEngine
{
    [Serializable]
    public sealed class GUISettings
    {
        public bool doubleClickSelectsWord { get; set; } = true;
        public bool tripleClickSelectsLine { get; set; } = true;
        public Color cursorColor { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float cursorFlashSpeed { get; set; } = -1f;
        public Color selectionColor { get; set; } = new Color(0.5f, 0.5f, 1f, 1f);
    }

    [Serializable]
    public sealed class GUISkin : ScriptableObject
    {
        private static GUISkin s_Default;

        private GUIStyle m_Box, m_Button, m_Toggle, m_Label, m_TextField, m_TextArea, m_Window;
        private GUIStyle m_HorizontalSlider, m_HorizontalSliderThumb, m_VerticalSlider, m_VerticalSliderThumb;
        private GUIStyle m_HorizontalScrollbar, m_HorizontalScrollbarThumb;
        private GUIStyle m_HorizontalScrollbarLeftButton, m_HorizontalScrollbarRightButton;
        private GUIStyle m_VerticalScrollbar, m_VerticalScrollbarThumb;
        private GUIStyle m_VerticalScrollbarUpButton, m_VerticalScrollbarDownButton;
        private GUIStyle m_ScrollView;
        private GUIStyle[] m_CustomStyles = Array.Empty<GUIStyle>();

        public GUISkin()
        {
            m_Box = Named("box");
            m_Button = Named("button");
            m_Toggle = Named("toggle");
            m_Label = Named("label");
            m_TextField = Named("textfield");
            m_TextArea = Named("textarea");
            m_Window = Named("window");
            m_HorizontalSlider = Named("horizontalslider");
            m_HorizontalSliderThumb = Named("horizontalsliderthumb");
            m_VerticalSlider = Named("verticalslider");
            m_VerticalSliderThumb = Named("verticalsliderthumb");
            m_HorizontalScrollbar = Named("horizontalscrollbar");
            m_HorizontalScrollbarThumb = Named("horizontalscrollbarthumb");
            m_HorizontalScrollbarLeftButton = Named("horizontalscrollbarleftbutton");
            m_HorizontalScrollbarRightButton = Named("horizontalscrollbarrightbutton");
            m_VerticalScrollbar = Named("verticalscrollbar");
            m_VerticalScrollbarThumb = Named("verticalscrollbarthumb");
            m_VerticalScrollbarUpButton = Named("verticalscrollbarupbutton");
            m_VerticalScrollbarDownButton = Named("verticalscrollbardownbutton");
            m_ScrollView = Named("scrollview");
        }

        public Font font { get; set; }
        public GUISettings settings { get; private set; } = new GUISettings();

        public GUIStyle box { get => m_Box; set => m_Box = value; }
        public GUIStyle button { get => m_Button; set => m_Button = value; }
        public GUIStyle toggle { get => m_Toggle; set => m_Toggle = value; }
        public GUIStyle label { get => m_Label; set => m_Label = value; }
        public GUIStyle textField { get => m_TextField; set => m_TextField = value; }
        public GUIStyle textArea { get => m_TextArea; set => m_TextArea = value; }
        public GUIStyle window { get => m_Window; set => m_Window = value; }
        public GUIStyle horizontalSlider { get => m_HorizontalSlider; set => m_HorizontalSlider = value; }
        public GUIStyle horizontalSliderThumb { get => m_HorizontalSliderThumb; set => m_HorizontalSliderThumb = value; }
        public GUIStyle verticalSlider { get => m_VerticalSlider; set => m_VerticalSlider = value; }
        public GUIStyle verticalSliderThumb { get => m_VerticalSliderThumb; set => m_VerticalSliderThumb = value; }
        public GUIStyle horizontalScrollbar { get => m_HorizontalScrollbar; set => m_HorizontalScrollbar = value; }
        public GUIStyle horizontalScrollbarThumb { get => m_HorizontalScrollbarThumb; set => m_HorizontalScrollbarThumb = value; }
        public GUIStyle horizontalScrollbarLeftButton { get => m_HorizontalScrollbarLeftButton; set => m_HorizontalScrollbarLeftButton = value; }
        public GUIStyle horizontalScrollbarRightButton { get => m_HorizontalScrollbarRightButton; set => m_HorizontalScrollbarRightButton = value; }
        public GUIStyle verticalScrollbar { get => m_VerticalScrollbar; set => m_VerticalScrollbar = value; }
        public GUIStyle verticalScrollbarThumb { get => m_VerticalScrollbarThumb; set => m_VerticalScrollbarThumb = value; }
        public GUIStyle verticalScrollbarUpButton { get => m_VerticalScrollbarUpButton; set => m_VerticalScrollbarUpButton = value; }
        public GUIStyle verticalScrollbarDownButton { get => m_VerticalScrollbarDownButton; set => m_VerticalScrollbarDownButton = value; }
        public GUIStyle scrollView { get => m_ScrollView; set => m_ScrollView = value; }

        public GUIStyle[] customStyles
        {
            get => m_CustomStyles;
            set => m_CustomStyles = value ?? Array.Empty<GUIStyle>();
        }

        public GUIStyle FindStyle(string styleName)
        {
            foreach (GUIStyle style in AllStyles())
                if (style != null && string.Equals(style.name, styleName, StringComparison.OrdinalIgnoreCase))
                    return style;
            return null;
        }

        public GUIStyle GetStyle(string styleName)
        {
            GUIStyle style = FindStyle(styleName);
            if (style != null) return style;
            Debug.LogWarning("Unable to find style '" + styleName + "' in skin '" + name + "' " + Event.current.type);
            // An unknown name gives the shared GUIStyle.none here, where Unity returns its own
            // error style. A caller that changes the returned style therefore changes none for
            // every later user.
            return GUIStyle.none;
        }

        // Instantiate gives the copy its own styles and settings, so changing them leaves the original alone.
        internal override Object CloneAsset()
        {
            var copy = (GUISkin)base.CloneAsset();
            copy.settings = new GUISettings
            {
                doubleClickSelectsWord = settings.doubleClickSelectsWord,
                tripleClickSelectsLine = settings.tripleClickSelectsLine,
                cursorColor = settings.cursorColor,
                cursorFlashSpeed = settings.cursorFlashSpeed,
                selectionColor = settings.selectionColor,
            };
            copy.m_Box = Copy(m_Box);
            copy.m_Button = Copy(m_Button);
            copy.m_Toggle = Copy(m_Toggle);
            copy.m_Label = Copy(m_Label);
            copy.m_TextField = Copy(m_TextField);
            copy.m_TextArea = Copy(m_TextArea);
            copy.m_Window = Copy(m_Window);
            copy.m_HorizontalSlider = Copy(m_HorizontalSlider);
            copy.m_HorizontalSliderThumb = Copy(m_HorizontalSliderThumb);
            copy.m_VerticalSlider = Copy(m_VerticalSlider);
            copy.m_VerticalSliderThumb = Copy(m_VerticalSliderThumb);
            copy.m_HorizontalScrollbar = Copy(m_HorizontalScrollbar);
            copy.m_HorizontalScrollbarThumb = Copy(m_HorizontalScrollbarThumb);
            copy.m_HorizontalScrollbarLeftButton = Copy(m_HorizontalScrollbarLeftButton);
            copy.m_HorizontalScrollbarRightButton = Copy(m_HorizontalScrollbarRightButton);
            copy.m_VerticalScrollbar = Copy(m_VerticalScrollbar);
            copy.m_VerticalScrollbarThumb = Copy(m_VerticalScrollbarThumb);
            copy.m_VerticalScrollbarUpButton = Copy(m_VerticalScrollbarUpButton);
            copy.m_VerticalScrollbarDownButton = Copy(m_VerticalScrollbarDownButton);
            copy.m_ScrollView = Copy(m_ScrollView);
            copy.m_CustomStyles = Array.ConvertAll(m_CustomStyles, Copy);
            return copy;
        }

        private static GUIStyle Copy(GUIStyle style) => style != null ? new GUIStyle(style) : null;

        internal static GUISkin Default
        {
            get
            {
                if (s_Default == null)
                {
                    s_Default = CreateInstance<GUISkin>();
                    s_Default.name = "GameSkin";
                    s_Default.StyleDefaults();
                }
                return s_Default;
            }
        }

        private System.Collections.Generic.IEnumerable<GUIStyle> AllStyles()
        {
            yield return m_Box;
            yield return m_Button;
            yield return m_Toggle;
            yield return m_Label;
            yield return m_TextField;
            yield return m_TextArea;
            yield return m_Window;
            yield return m_HorizontalSlider;
            yield return m_HorizontalSliderThumb;
            yield return m_VerticalSlider;
            yield return m_VerticalSliderThumb;
            yield return m_HorizontalScrollbar;
            yield return m_HorizontalScrollbarThumb;
            yield return m_HorizontalScrollbarLeftButton;
            yield return m_HorizontalScrollbarRightButton;
            yield return m_VerticalScrollbar;
            yield return m_VerticalScrollbarThumb;
            yield return m_VerticalScrollbarUpButton;
            yield return m_VerticalScrollbarDownButton;
            yield return m_ScrollView;
            foreach (GUIStyle style in m_CustomStyles)
                yield return style;
        }

        private static GUIStyle Named(string styleName) => new GUIStyle { name = styleName };

        // Plain spacing and light text on dark plates, as the engine's default skin looks.
        private void StyleDefaults()
        {
            var text = new Color(0.9f, 0.9f, 0.9f, 1f);
            foreach (GUIStyle style in AllStyles())
            {
                style.normal.textColor = text;
                style.hover.textColor = text;
                style.active.textColor = text;
                style.focused.textColor = text;
                style.onNormal.textColor = text;
                style.onHover.textColor = text;
                style.onActive.textColor = text;
                style.onFocused.textColor = text;
            }
            m_Label.padding = new RectOffset(3, 3, 3, 3);
            m_Label.wordWrap = true;
            m_Box.padding = new RectOffset(4, 4, 4, 4);
            m_Box.margin = new RectOffset(4, 4, 4, 4);
            m_Box.alignment = TextAnchor.UpperCenter;
            m_Button.padding = new RectOffset(6, 6, 3, 3);
            m_Button.margin = new RectOffset(4, 4, 4, 4);
            m_Button.alignment = TextAnchor.MiddleCenter;
            m_Toggle.padding = new RectOffset(15, 0, 3, 0);
            m_Toggle.margin = new RectOffset(4, 4, 4, 4);
            m_Toggle.stretchWidth = false;
            m_TextField.padding = new RectOffset(3, 3, 3, 3);
            m_TextField.margin = new RectOffset(4, 4, 4, 4);
            m_TextField.clipping = TextClipping.Clip;
            m_TextArea.padding = new RectOffset(3, 3, 3, 3);
            m_TextArea.margin = new RectOffset(4, 4, 4, 4);
            m_TextArea.wordWrap = true;
            m_Window.padding = new RectOffset(8, 8, 20, 8);
            m_Window.alignment = TextAnchor.UpperCenter;
            m_Window.stretchHeight = true;
            m_HorizontalSlider.fixedHeight = 12f;
            m_HorizontalSlider.margin = new RectOffset(4, 4, 4, 4);
            m_HorizontalSliderThumb.fixedWidth = 10f;
            m_HorizontalSliderThumb.fixedHeight = 12f;
            m_VerticalSlider.fixedWidth = 12f;
            m_VerticalSlider.stretchWidth = false;
            m_VerticalSlider.stretchHeight = true;
            m_VerticalSliderThumb.fixedWidth = 12f;
            m_VerticalSliderThumb.fixedHeight = 10f;
            m_HorizontalScrollbar.fixedHeight = 15f;
            m_HorizontalScrollbarThumb.fixedHeight = 13f;
            m_VerticalScrollbar.fixedWidth = 15f;
            m_VerticalScrollbar.stretchWidth = false;
            m_VerticalScrollbar.stretchHeight = true;
            m_VerticalScrollbarThumb.fixedWidth = 15f;
            m_ScrollView.stretchHeight = true;
        }
    }
}
