// Stand-in for the Unity engine: the driver of IMGUI for the frame loop (UnityEngine.EngineHost). Each frame
// runs OnGUI twice, first in a Layout event and then in a Repaint event, with nothing pressed.
//
// RunOnGUI is installed as EngineHost.GuiPass when the assembly loads; the frame loop hands it the action
// that calls every OnGUI. When that action wraps each behaviour's call in GUIHost.Call, every behaviour
// gets a fresh GUI state and its own layout; an exception thrown by OnGUI passes through Call after the
// GUI state is closed. Without Call, all behaviours share one layout per event.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class GUIHost
    {
        private static readonly Event s_Layout = new Event { type = EventType.Layout };
        private static readonly Event s_Repaint = new Event { type = EventType.Repaint };

#pragma warning disable CA2255 // the stand-in installs its GUI pass when the assembly loads
        [ModuleInitializer]
        internal static void Install()
        {
            EngineHost.GuiPass = RunOnGUI;
            EngineHost.GuiCall = Call;
        }
#pragma warning restore CA2255

        internal static void RunOnGUI(Action invokeAll)
        {
            GUILayoutUtility.BeginFrame();
            RunEvent(s_Layout, EventType.Layout, invokeAll);
            RunEvent(s_Repaint, EventType.Repaint, invokeAll);
        }

        internal static void Call(int instanceID, Action onGui)
        {
            GUIUtility.BeginGUI(0, instanceID, 1);
            try
            {
                onGui();
            }
            finally
            {
                GUIUtility.EndGUI(1);
            }
        }

        private static void RunEvent(Event e, EventType type, Action invokeAll)
        {
            // Each pass gets a fresh event: OnGUI code may have changed or used the last one.
            e.type = type;
            e.SetScreenMousePosition(Input.GuiMousePosition);
            Event.current = e;
            GUIUtility.BeginEvent();
            // Behaviours drawn without Call share one layout, begun here.
            GUIUtility.BeginGUI(0, 0, 1);
            try
            {
                invokeAll();
            }
            finally
            {
                GUIUtility.EndGUI(1);
            }
        }
    }
}
