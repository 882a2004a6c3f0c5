// Stand-in for the Unity engine: GUILayoutUtility, the layout state of each behaviour's OnGUI. The Layout
// event records entries and groups; its end computes every rectangle; the events after it hand the
// rectangles back in the same order. topLevel is the group open at the moment.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUILayoutUtility
    {
        internal static readonly Rect kDummyRect = new Rect(0f, 0f, 1f, 1f);

        internal sealed class LayoutCache
        {
            public GUILayoutGroup root = new GUILayoutGroup();
            public GUILayoutGroup topLevel;
            public readonly Stack<GUILayoutGroup> layoutGroups = new Stack<GUILayoutGroup>();
            public GUILayoutGroup windows = new GUILayoutGroup();
            public int lastFrame;
        }

        private static readonly Dictionary<int, LayoutCache> s_Caches = new Dictionary<int, LayoutCache>();
        private static LayoutCache s_Current = NewCache();
        private static readonly Stack<LayoutCache> s_Outer = new Stack<LayoutCache>();
        private static GUIStyle s_SpaceStyle;
        private static int s_Frame;

        internal static GUILayoutGroup topLevel => s_Current.topLevel;

        internal static GUIStyle spaceStyle => s_SpaceStyle ??= new GUIStyle { stretchWidth = false };

        public static Rect GetRect(float width, float height) => DoGetRect(width, width, height, height, GUIStyle.none, null);

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
            => DoGetRect(width, width, height, height, GUIStyle.none, options);

        public static Rect GetRect(float width, float height, GUIStyle style) => DoGetRect(width, width, height, height, style, null);

        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options)
            => DoGetRect(width, width, height, height, style, options);

        public static Rect GetRect(GUIContent content, GUIStyle style) => DoGetRect(content, style, null);

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => DoGetRect(content, style, options);

        public static Rect GetLastRect()
        {
            if (Event.current.type == EventType.Layout) return kDummyRect;
            return s_Current.topLevel.GetLast();
        }

        internal static Rect DoGetRect(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            style ??= GUIStyle.none;
            if (Event.current.type == EventType.Layout)
            {
                if (style.wordWrap && style.fixedHeight == 0f && style.imagePosition != ImagePosition.ImageOnly)
                {
                    s_Current.topLevel.Add(new GUIWordWrapSizer(style, content, options));
                }
                else
                {
                    Vector2 size = style.CalcSize(content);
                    s_Current.topLevel.Add(new GUILayoutEntry(size.x, size.x, size.y, size.y, style, options));
                }
                return kDummyRect;
            }
            return NextRect();
        }

        internal static Rect DoGetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, GUIStyle style,
            GUILayoutOption[] options)
        {
            if (Event.current.type == EventType.Layout)
            {
                s_Current.topLevel.Add(new GUILayoutEntry(minWidth, maxWidth, minHeight, maxHeight, style, options));
                return kDummyRect;
            }
            return NextRect();
        }

        // Space and flexible space do not take part in margins.
        internal static void LastEntryIgnoresMargin()
        {
            List<GUILayoutEntry> entries = s_Current.topLevel.entries;
            if (entries.Count > 0) entries[entries.Count - 1].consideredForMargin = false;
        }

        internal static GUILayoutGroup BeginLayoutGroup(GUIStyle style, GUILayoutOption[] options, Type layoutType)
        {
            GUILayoutGroup g;
            if (Event.current.type == EventType.Layout)
            {
                g = (GUILayoutGroup)Activator.CreateInstance(layoutType);
                g.style = style;
                g.ApplyOptions(options);
                s_Current.topLevel.Add(g);
            }
            else
            {
                // When the entry at the cursor is not a group, this stub goes on with a new empty
                // group. Unity throws an ArgumentException for the mismatched layout group
                // instead.
                g = s_Current.topLevel.GetNext() as GUILayoutGroup ?? (GUILayoutGroup)Activator.CreateInstance(layoutType);
                g.ResetCursor();
            }
            Push(g);
            return g;
        }

        internal static void EndLayoutGroup()
        {
            if (s_Current.layoutGroups.Count <= 1)
            {
                Debug.LogError("EndLayoutGroup: BeginLayoutGroup must be called first.");
                return;
            }
            s_Current.layoutGroups.Pop();
            s_Current.topLevel = s_Current.layoutGroups.Peek();
        }

        // Areas are laid out on their own, at the rectangle they were given.
        internal static GUILayoutGroup BeginLayoutArea(GUIStyle style, Type layoutType)
        {
            GUILayoutGroup g;
            if (Event.current.type == EventType.Layout)
            {
                g = (GUILayoutGroup)Activator.CreateInstance(layoutType);
                g.style = style;
                s_Current.windows.Add(g);
            }
            else
            {
                g = s_Current.windows.GetNext() as GUILayoutGroup ?? (GUILayoutGroup)Activator.CreateInstance(layoutType);
                g.ResetCursor();
            }
            Push(g);
            return g;
        }

        // Starts the layout of one behaviour's OnGUI.
        internal static void Begin(int instanceID)
        {
            if (!s_Caches.TryGetValue(instanceID, out LayoutCache cache))
            {
                cache = NewCache();
                s_Caches[instanceID] = cache;
            }
            cache.lastFrame = s_Frame;
            s_Outer.Push(s_Current);
            s_Current = cache;
            if (Event.current.type == EventType.Layout)
            {
                cache.root = new GUILayoutGroup();
                cache.windows = new GUILayoutGroup();
            }
            else
            {
                cache.root.ResetCursor();
                cache.windows.ResetCursor();
            }
            cache.layoutGroups.Clear();
            Push(cache.root);
        }

        // Ends it; after the Layout event every rectangle is computed.
        internal static void End(bool layout)
        {
            if (layout) Layout();
            s_Current.layoutGroups.Clear();
            s_Current.layoutGroups.Push(s_Current.root);
            s_Current.topLevel = s_Current.root;
            if (s_Outer.Count > 0) s_Current = s_Outer.Pop();
        }

        // Called once per frame: drops the layouts of behaviours that no longer draw.
        internal static void BeginFrame()
        {
            s_Frame++;
            if (s_Caches.Count == 0) return;
            List<int> stale = null;
            foreach (KeyValuePair<int, LayoutCache> pair in s_Caches)
                if (s_Frame - pair.Value.lastFrame > 2) (stale ??= new List<int>()).Add(pair.Key);
            if (stale != null)
                foreach (int id in stale)
                    s_Caches.Remove(id);
        }

        private static void Layout()
        {
            GUILayoutGroup root = s_Current.root;
            root.CalcWidth();
            // The root always gets the whole screen here. Unity gives it no more than its own
            // maximum size and divides the screen size by the pixels-per-point scale.
            root.SetHorizontal(0f, Screen.width);
            root.CalcHeight();
            root.SetVertical(0f, Screen.height);
            foreach (GUILayoutEntry e in s_Current.windows.entries)
            {
                var g = (GUILayoutGroup)e;
                g.CalcWidth();
                g.SetHorizontal(g.rect.x, g.maxWidth);
                g.CalcHeight();
                g.SetVertical(g.rect.y, g.maxHeight);
            }
        }

        private static Rect NextRect()
        {
            // Past the last recorded entry this stub hands out the dummy rectangle, where Unity
            // throws an ArgumentException.
            GUILayoutEntry e = s_Current.topLevel.GetNext();
            return e != null ? e.rect : kDummyRect;
        }

        private static void Push(GUILayoutGroup g)
        {
            s_Current.layoutGroups.Push(g);
            s_Current.topLevel = g;
        }

        private static LayoutCache NewCache()
        {
            var cache = new LayoutCache();
            cache.topLevel = cache.root;
            cache.layoutGroups.Push(cache.root);
            return cache;
        }
    }
}
