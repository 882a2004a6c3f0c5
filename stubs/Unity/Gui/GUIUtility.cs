// Stand-in for the Unity engine: GUIUtility, the shared state of IMGUI (control IDs, hot and keyboard
// control, per-control state objects, coordinate conversions, the copy buffer). BeginGUI and EndGUI frame
// each behaviour's OnGUI; GUIHost calls them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class GUIUtility
    {
        private static int s_NextControlID = 1;
        private static int s_KeyboardControl;
        private static string s_CopyBuffer = "";
        private static readonly Dictionary<int, object> s_StateObjects = new Dictionary<int, object>();

        public static int hotControl { get; set; }

        public static int keyboardControl
        {
            get => s_KeyboardControl;
            set => s_KeyboardControl = value;
        }

        public static string systemCopyBuffer
        {
            get => s_CopyBuffer;
            set => s_CopyBuffer = value ?? "";
        }

        public static int GetControlID(FocusType focus, Rect position)
        {
            int id = s_NextControlID++;
            if (focus == FocusType.Keyboard) GUI.NameControl(id);
            return id;
        }

        public static object QueryStateObject(Type t, int controlID)
        {
            return s_StateObjects.TryGetValue(controlID, out object o) && t.IsInstanceOfType(o) ? o : null;
        }

        public static object GetStateObject(Type t, int controlID)
        {
            if (!s_StateObjects.TryGetValue(controlID, out object o) || !t.IsInstanceOfType(o))
            {
                o = Activator.CreateInstance(t);
                s_StateObjects[controlID] = o;
            }
            return o;
        }

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint)
        {
            Vector2 unclipped = GUIClip.Unclip(guiPoint);
            Vector3 p = GUI.matrix.MultiplyPoint(new Vector3(unclipped.x, unclipped.y, 0f));
            return new Vector2(p.x, p.y);
        }

        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint)
        {
            Matrix4x4 m = GUI.matrix;
            Vector3 p = m.isIdentity ? new Vector3(screenPoint.x, screenPoint.y, 0f)
                : m.inverse.MultiplyPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return GUIClip.Clip(new Vector2(p.x, p.y));
        }

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 pivot = GUIClip.Unclip(pivotPoint);
            var p = new Vector3(pivot.x, pivot.y, 0f);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                         * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            Vector2 pivot = GUIClip.Unclip(pivotPoint);
            var p = new Vector3(pivot.x, pivot.y, 0f);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.identity, new Vector3(scale.x, scale.y, 1f))
                         * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }

        // Starts one IMGUI event: control IDs count from 1 again, so they match between Layout and Repaint.
        internal static void BeginEvent()
        {
            s_NextControlID = 1;
            GUI.BeginEvent();
        }

        // Frames one behaviour's OnGUI: the GUI state starts fresh and the layout of this behaviour is begun.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void BeginGUI(int skinMode, int instanceID, int useGUILayout)
        {
            GUI.ResetGlobalState();
            GUIClip.Reset();
            if (useGUILayout != 0) GUILayoutUtility.Begin(instanceID);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void EndGUI(int layoutType)
        {
            if (layoutType != 0) GUILayoutUtility.End(Event.current.type == EventType.Layout);
            GUIClip.Reset();
            GUI.matrix = Matrix4x4.identity;
        }
    }

    // Stand-in for the engine's TextEditor: the state of the focused text field.
    public class TextEditor
    {
        public string text { get; set; } = "";
        public Rect position { get; set; }
        public int cursorIndex { get; set; }
        public int selectIndex { get; set; }
        public int controlID { get; set; }
    }
}
