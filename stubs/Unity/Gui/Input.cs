// Stand-in for the Unity engine: Input, the old input manager. Nothing is pressed, nothing is typed, the
// mouse rests at the bottom-left corner and no axis moves.
namespace UnityEngine
{
    public class Input
    {
        public static bool anyKey => false;
        public static bool anyKeyDown => false;
        public static string inputString => "";
        public static Vector3 mousePosition => Vector3.zero;
        public static Vector2 mouseScrollDelta => Vector2.zero;
        public static bool mousePresent => true;
        public static int touchCount => 0;
        public static bool touchSupported => false;
        public static IMECompositionMode imeCompositionMode { get; set; } = IMECompositionMode.Auto;
        public static string compositionString => "";
        public static Vector2 compositionCursorPos { get; set; }

        public static bool GetKey(KeyCode key) => false;
        public static bool GetKey(string name) => false;
        public static bool GetKeyDown(KeyCode key) => false;
        public static bool GetKeyDown(string name) => false;
        public static bool GetKeyUp(KeyCode key) => false;
        public static bool GetKeyUp(string name) => false;
        public static bool GetMouseButton(int button) => false;
        public static bool GetMouseButtonDown(int button) => false;
        public static bool GetMouseButtonUp(int button) => false;
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;
        public static float GetAxis(string axisName) => 0f;
        public static float GetAxisRaw(string axisName) => 0f;

        // The mouse in GUI coordinates: y counts down from the top of the screen.
        internal static Vector2 GuiMousePosition => new Vector2(mousePosition.x, Screen.height - mousePosition.y);
    }
}
