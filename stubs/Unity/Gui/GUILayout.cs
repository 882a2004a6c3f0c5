// Stand-in for the Unity engine: GUILayout, the IMGUI controls placed by automatic layout. Each control
// takes its rectangle from GUILayoutUtility and then behaves as its GUI counterpart: nothing is drawn,
// buttons answer false, text fields give their text back, scroll views their position.
namespace UnityEngine
{
    public class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => DoLabel(GUIContent.Temp(text), GUI.skin.label, options);
        public static void Label(Texture image, params GUILayoutOption[] options) => DoLabel(GUIContent.Temp(image), GUI.skin.label, options);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => DoLabel(content, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => DoLabel(GUIContent.Temp(text), style, options);
        public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options) => DoLabel(GUIContent.Temp(image), style, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => DoLabel(content, style, options);

        public static bool Button(string text, params GUILayoutOption[] options) => DoButton(GUIContent.Temp(text), GUI.skin.button, options);
        public static bool Button(Texture image, params GUILayoutOption[] options) => DoButton(GUIContent.Temp(image), GUI.skin.button, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => DoButton(content, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => DoButton(GUIContent.Temp(text), style, options);
        public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) => DoButton(GUIContent.Temp(image), style, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => DoButton(content, style, options);

        public static string TextField(string text, params GUILayoutOption[] options) => DoTextField(text, -1, GUI.skin.textField, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => DoTextField(text, maxLength, GUI.skin.textField, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => DoTextField(text, -1, style, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => DoTextField(text, maxLength, style, options);

        public static void Space(float pixels)
        {
            if (GUILayoutUtility.topLevel.isVertical)
                GUILayoutUtility.GetRect(0f, pixels, GUILayoutUtility.spaceStyle, Height(pixels));
            else
                GUILayoutUtility.GetRect(pixels, 0f, GUILayoutUtility.spaceStyle, Width(pixels));
            if (Event.current.type == EventType.Layout) GUILayoutUtility.LastEntryIgnoresMargin();
        }

        // A flexible space outweighs every other stretching control.
        public static void FlexibleSpace()
        {
            GUILayoutOption option = GUILayoutUtility.topLevel.isVertical ? ExpandHeight(true) : ExpandWidth(true);
            option.value = 10000f;
            GUILayoutUtility.GetRect(0f, 0f, GUILayoutUtility.spaceStyle, option);
            if (Event.current.type == EventType.Layout) GUILayoutUtility.LastEntryIgnoresMargin();
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) => BeginGroup(false, GUIStyle.none, options);
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => BeginGroup(false, style, options);
        public static void EndHorizontal() => GUILayoutUtility.EndLayoutGroup();

        public static void BeginVertical(params GUILayoutOption[] options) => BeginGroup(true, GUIStyle.none, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => BeginGroup(true, style, options);
        public static void EndVertical() => GUILayoutUtility.EndLayoutGroup();

        public static void BeginArea(Rect screenRect) => DoBeginArea(screenRect, GUIStyle.none);
        public static void BeginArea(Rect screenRect, GUIStyle style) => DoBeginArea(screenRect, style);

        public static void EndArea()
        {
            GUILayoutUtility.EndLayoutGroup();
            GUI.EndGroup();
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
            => BeginScrollView(scrollPosition, false, false, GUI.skin.horizontalScrollbar, GUI.skin.verticalScrollbar, GUI.skin.scrollView, options);

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
            => BeginScrollView(scrollPosition, alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar,
                GUI.skin.scrollView, options);

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options)
        {
            var g = (GUIScrollGroup)GUILayoutUtility.BeginLayoutGroup(background, null, typeof(GUIScrollGroup));
            if (Event.current.type == EventType.Layout)
            {
                g.resetCoords = true;
                g.isVertical = true;
                g.stretchWidth = 1;
                g.stretchHeight = 1;
                g.needsVerticalScrollbar = alwaysShowVertical;
                g.needsHorizontalScrollbar = alwaysShowHorizontal;
                g.horizontalScrollbar = horizontalScrollbar;
                g.verticalScrollbar = verticalScrollbar;
                g.ApplyOptions(options);
                // The rectangles are not known yet: the position is kept as it is.
                GUIClip.Push(g.rect, -scrollPosition);
                return scrollPosition;
            }
            return GUI.BeginScrollView(g.rect, scrollPosition, new Rect(0f, 0f, g.clientWidth, g.clientHeight),
                alwaysShowHorizontal, alwaysShowVertical, horizontalScrollbar, verticalScrollbar);
        }

        public static void EndScrollView() => EndScrollView(true);

        internal static void EndScrollView(bool handleScrollWheel)
        {
            GUILayoutUtility.EndLayoutGroup();
            if (Event.current.type == EventType.Layout) GUIClip.Pop();
            else GUI.EndScrollView(handleScrollWheel);
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Type.fixedWidth, width);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(GUILayoutOption.Type.minWidth, minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption(GUILayoutOption.Type.maxWidth, maxWidth);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Type.fixedHeight, height);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Type.minHeight, minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption(GUILayoutOption.Type.maxHeight, maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Type.stretchWidth, expand ? 1f : 0f);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Type.stretchHeight, expand ? 1f : 0f);

        private static void DoLabel(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            GUI.Label(GUILayoutUtility.DoGetRect(content, style, options), content, style);
        }

        private static bool DoButton(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            return GUI.Button(GUILayoutUtility.DoGetRect(content, style, options), content, style);
        }

        private static string DoTextField(string text, int maxLength, GUIStyle style, GUILayoutOption[] options)
        {
            Rect r = GUILayoutUtility.DoGetRect(GUIContent.Temp(text), style, options);
            return GUI.TextField(r, text, maxLength, style);
        }

        private static void BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
        {
            GUILayoutGroup g = GUILayoutUtility.BeginLayoutGroup(style, options, typeof(GUILayoutGroup));
            g.isVertical = vertical;
        }

        private static void DoBeginArea(Rect screenRect, GUIStyle style)
        {
            GUILayoutGroup g = GUILayoutUtility.BeginLayoutArea(style, typeof(GUILayoutGroup));
            if (Event.current.type == EventType.Layout)
            {
                g.resetCoords = true;
                g.SetFixedSize(screenRect.width, screenRect.height);
                g.rect = new Rect(screenRect.x, screenRect.y, screenRect.width, screenRect.height);
            }
            GUI.BeginGroup(g.rect);
        }
    }
}
