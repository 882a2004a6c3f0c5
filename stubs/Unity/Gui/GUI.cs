// Stand-in for the Unity engine: GUI, the immediate-mode controls. Nothing is drawn and nothing is pressed:
// buttons answer false, text fields give their text back (cut to maxLength), sliders their value, scroll
// views their position kept inside the content. Groups and scroll views open clip areas, so positions and
// the visible area stay right; named controls can take keyboard focus.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUI
    {
        private static GUISkin s_Skin;
        private static Matrix4x4 s_Matrix = Matrix4x4.identity;
        private static string s_NextControlName;
        private static string s_PendingFocus;
        private static int s_PendingFocusAge;
        private static Dictionary<string, int> s_NameToId = new Dictionary<string, int>();
        private static Dictionary<string, int> s_LastNameToId = new Dictionary<string, int>();
        private static Dictionary<int, string> s_IdToName = new Dictionary<int, string>();
        private static Dictionary<int, string> s_LastIdToName = new Dictionary<int, string>();
        private static readonly Stack<bool> s_ScrollViews = new Stack<bool>();

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        /// <summary>
        /// No control sets this here; in Unity it holds the tooltip of the control under the mouse.
        /// </summary>
        public static string tooltip { get; set; } = "";

        public static Matrix4x4 matrix
        {
            get => s_Matrix;
            set => s_Matrix = value;
        }

        public static GUISkin skin
        {
            get => s_Skin != null ? s_Skin : GUISkin.Default;
            set => s_Skin = value;
        }

        // Labels and boxes: nothing is drawn.
        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, Texture image) { }
        public static void Label(Rect position, GUIContent content) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, Texture image, GUIStyle style) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }

        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, Texture image) { }
        public static void Box(Rect position, GUIContent content) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, Texture image, GUIStyle style) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }

        // Buttons: never pressed.
        public static bool Button(Rect position, string text) => DoButton(position);
        public static bool Button(Rect position, Texture image) => DoButton(position);
        public static bool Button(Rect position, GUIContent content) => DoButton(position);
        public static bool Button(Rect position, string text, GUIStyle style) => DoButton(position);
        public static bool Button(Rect position, Texture image, GUIStyle style) => DoButton(position);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => DoButton(position);

        // Text input: the text comes back unchanged, cut to maxLength.
        public static string TextField(Rect position, string text) => DoTextField(position, text, -1);
        public static string TextField(Rect position, string text, int maxLength) => DoTextField(position, text, maxLength);
        public static string TextField(Rect position, string text, GUIStyle style) => DoTextField(position, text, -1);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => DoTextField(position, text, maxLength);

        public static string TextArea(Rect position, string text) => DoTextField(position, text, -1);
        public static string TextArea(Rect position, string text, int maxLength) => DoTextField(position, text, maxLength);
        public static string TextArea(Rect position, string text, GUIStyle style) => DoTextField(position, text, -1);
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style) => DoTextField(position, text, maxLength);

        public static string PasswordField(Rect position, string password, char maskChar) => DoTextField(position, password, -1);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength) => DoTextField(position, password, maxLength);
        public static string PasswordField(Rect position, string password, char maskChar, GUIStyle style) => DoTextField(position, password, -1);
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style) => DoTextField(position, password, maxLength);

        // Sliders: the value is never dragged.
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => DoSlider(position, value);

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
            => DoSlider(position, value);

        // Textures: nothing is drawn.
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, float borderWidth, float borderRadius) { }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, Vector4 borderWidths, float borderRadius) { }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, Vector4 borderWidths, Vector4 borderRadiuses) { }

        // Groups and scroll views open a clip area; the matching End closes it.
        public static void BeginGroup(Rect position) => GUIClip.Push(position, Vector2.zero);
        public static void BeginGroup(Rect position, GUIStyle style) => GUIClip.Push(position, Vector2.zero);
        public static void BeginGroup(Rect position, GUIContent content, GUIStyle style) => GUIClip.Push(position, Vector2.zero);

        public static void EndGroup() => GUIClip.Pop();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
            => BeginScrollView(position, scrollPosition, viewRect, false, false, skin.horizontalScrollbar, skin.verticalScrollbar);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect,
            bool alwaysShowHorizontal, bool alwaysShowVertical)
            => BeginScrollView(position, scrollPosition, viewRect, alwaysShowHorizontal, alwaysShowVertical,
                skin.horizontalScrollbar, skin.verticalScrollbar);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
            => BeginScrollView(position, scrollPosition, viewRect, false, false, horizontalScrollbar, verticalScrollbar);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect,
            bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            Rect clip = position;
            bool needV = alwaysShowVertical || viewRect.height > clip.height;
            if (needV && verticalScrollbar != null) clip.width -= verticalScrollbar.fixedWidth + verticalScrollbar.margin.left;
            bool needH = alwaysShowHorizontal || viewRect.width > clip.width;
            if (needH && horizontalScrollbar != null) clip.height -= horizontalScrollbar.fixedHeight + horizontalScrollbar.margin.top;
            if (!needV && viewRect.height > clip.height && verticalScrollbar != null)
                clip.width -= verticalScrollbar.fixedWidth + verticalScrollbar.margin.left;
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(viewRect.width - clip.width, 0f));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(viewRect.height - clip.height, 0f));
            GUIClip.Push(clip, new Vector2(Mathf.Round(-scrollPosition.x - viewRect.x), Mathf.Round(-scrollPosition.y - viewRect.y)));
            s_ScrollViews.Push(true);
            return scrollPosition;
        }

        public static void EndScrollView() => EndScrollView(true);

        /// <summary>
        /// handleScrollWheel is ignored here; in Unity it lets the view scroll on mouse wheel
        /// events.
        /// </summary>
        public static void EndScrollView(bool handleScrollWheel)
        {
            if (s_ScrollViews.Count == 0)
            {
                Debug.LogError("You are ending a ScrollView that was never begun.");
                return;
            }
            s_ScrollViews.Pop();
            GUIClip.Pop();
        }

        // Control names and keyboard focus.
        public static void SetNextControlName(string name) => s_NextControlName = name;

        public static string GetNameOfFocusedControl()
        {
            int id = GUIUtility.keyboardControl;
            if (id == 0) return "";
            if (s_IdToName.TryGetValue(id, out string name) || s_LastIdToName.TryGetValue(id, out name)) return name;
            return "";
        }

        public static void FocusControl(string name)
        {
            s_PendingFocus = null;
            if (string.IsNullOrEmpty(name))
            {
                GUIUtility.keyboardControl = 0;
                return;
            }
            if (s_NameToId.TryGetValue(name, out int id) || s_LastNameToId.TryGetValue(name, out id))
            {
                GUIUtility.keyboardControl = id;
                return;
            }
            // The control has not been seen yet: it takes the focus when it next appears.
            s_PendingFocus = name;
            s_PendingFocusAge = 0;
        }

        // Gives a keyboard control the name set just before it.
        internal static void NameControl(int id)
        {
            string name = s_NextControlName;
            s_NextControlName = null;
            if (string.IsNullOrEmpty(name)) return;
            s_NameToId[name] = id;
            s_IdToName[id] = name;
            if (name == s_PendingFocus)
            {
                GUIUtility.keyboardControl = id;
                s_PendingFocus = null;
            }
        }

        internal static void BeginEvent()
        {
            (s_LastNameToId, s_NameToId) = (s_NameToId, s_LastNameToId);
            (s_LastIdToName, s_IdToName) = (s_IdToName, s_LastIdToName);
            s_NameToId.Clear();
            s_IdToName.Clear();
            s_NextControlName = null;
            // A focus request for a name that never appears lapses after a full frame.
            if (s_PendingFocus != null && ++s_PendingFocusAge > 2) s_PendingFocus = null;
        }

        // Every behaviour's OnGUI starts from the default skin, white colors and no transform.
        internal static void ResetGlobalState()
        {
            s_Skin = null;
            color = Color.white;
            backgroundColor = Color.white;
            contentColor = Color.white;
            enabled = true;
            changed = false;
            s_Matrix = Matrix4x4.identity;
            s_ScrollViews.Clear();
        }

        private static bool DoButton(Rect position)
        {
            GUIUtility.GetControlID(FocusType.Passive, position);
            return false;
        }

        private static float DoSlider(Rect position, float value)
        {
            GUIUtility.GetControlID(FocusType.Passive, position);
            return value;
        }

        private static string DoTextField(Rect position, string text, int maxLength)
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard, position);
            text ??= "";
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            if (GUIUtility.keyboardControl == id)
            {
                var editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
                editor.text = text;
                editor.position = position;
                editor.controlID = id;
            }
            return text;
        }
    }
}
