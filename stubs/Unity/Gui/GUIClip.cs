// Stand-in for the Unity engine: GUIClip, the stack of clipping rectangles that GUI groups and scroll views
// open. It converts between the coordinates of the current group and unclipped GUI coordinates and gives
// the part of the group that is visible.
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class GUIClip
    {
        private struct Entry
        {
            public Rect visible;   // visible area, in unclipped coordinates
            public Vector2 offset; // where the group's origin lies, in unclipped coordinates
        }

        private static readonly List<Entry> s_Stack = new List<Entry>();

        internal static bool enabled => s_Stack.Count > 0;

        // The visible part of the current group, in the group's own coordinates.
        internal static Rect visibleRect
        {
            get
            {
                Entry top = Top;
                return new Rect(top.visible.x - top.offset.x, top.visible.y - top.offset.y, top.visible.width, top.visible.height);
            }
        }

        // Opens a group at screenRect (in the current group's coordinates) whose content is moved by scrollOffset.
        internal static void Push(Rect screenRect, Vector2 scrollOffset)
        {
            Entry parent = Top;
            var abs = new Rect(screenRect.x + parent.offset.x, screenRect.y + parent.offset.y, screenRect.width, screenRect.height);
            float xMin = Mathf.Max(abs.xMin, parent.visible.xMin), yMin = Mathf.Max(abs.yMin, parent.visible.yMin);
            float xMax = Mathf.Min(abs.xMax, parent.visible.xMax), yMax = Mathf.Min(abs.yMax, parent.visible.yMax);
            s_Stack.Add(new Entry
            {
                visible = new Rect(xMin, yMin, Mathf.Max(0f, xMax - xMin), Mathf.Max(0f, yMax - yMin)),
                offset = new Vector2(abs.x + scrollOffset.x, abs.y + scrollOffset.y),
            });
        }

        internal static void Pop()
        {
            if (s_Stack.Count == 0)
            {
                Debug.LogError("GUI Error: You are pushing more GUIClips than you are popping. Make sure they are balanced.");
                return;
            }
            s_Stack.RemoveAt(s_Stack.Count - 1);
        }

        internal static void Reset() => s_Stack.Clear();

        internal static Vector2 Unclip(Vector2 pos)
        {
            Vector2 o = Top.offset;
            return new Vector2(pos.x + o.x, pos.y + o.y);
        }

        internal static Vector2 Clip(Vector2 absolutePos)
        {
            Vector2 o = Top.offset;
            return new Vector2(absolutePos.x - o.x, absolutePos.y - o.y);
        }

        private static Entry Top => s_Stack.Count > 0
            ? s_Stack[s_Stack.Count - 1]
            : new Entry { visible = new Rect(0f, 0f, Screen.width, Screen.height), offset = Vector2.zero };
    }
}
