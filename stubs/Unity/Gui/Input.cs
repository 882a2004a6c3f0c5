// Stand-in for the Unity engine: Input, the old input manager. No key is pressed, nothing is typed and no
// axis moves; the mouse is the Input System's mouse (at rest in the bottom-left corner, unpressed, unless
// states are queued for it).
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public class Input
    {
        public static bool anyKey => false;
        public static bool anyKeyDown => false;
        public static string inputString => "";
        public static Vector3 mousePosition => Mouse.current.position.ReadValue();
        public static Vector2 mouseScrollDelta => Mouse.current.scroll.ReadValue();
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
        public static bool GetMouseButton(int button) => MouseButton(button)?.isPressed ?? false;
        public static bool GetMouseButtonDown(int button) => MouseButton(button)?.wasPressedThisFrame ?? false;
        public static bool GetMouseButtonUp(int button) => MouseButton(button)?.wasReleasedThisFrame ?? false;
        public static bool GetButton(string buttonName) => false;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;
        public static float GetAxis(string axisName) => 0f;
        public static float GetAxisRaw(string axisName) => 0f;

        private static InputSystem.Controls.ButtonControl MouseButton(int button) => button switch
        {
            0 => Mouse.current.leftButton,
            1 => Mouse.current.rightButton,
            2 => Mouse.current.middleButton,
            3 => Mouse.current.backButton,
            4 => Mouse.current.forwardButton,
            _ => null,
        };

        // The mouse in GUI coordinates: y counts down from the top of the screen.
        internal static Vector2 GuiMousePosition => new Vector2(mousePosition.x, Screen.height - mousePosition.y);
    }
}
