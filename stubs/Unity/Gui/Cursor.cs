// Stand-in for the Unity engine: Cursor, the mouse cursor's visibility, lock state and image, held as set.
namespace UnityEngine
{
    public class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
        }
    }
}
