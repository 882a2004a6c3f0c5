// Stand-in for the Unity engine: Display, the one monitor the window is on (its size is the Screen's)
// and the event raised when the set of monitors changes (never, here: there is one).
namespace UnityEngine
{
    public class Display
    {
        public delegate void DisplaysUpdatedDelegate();

        public static event DisplaysUpdatedDelegate onDisplaysUpdated;

        public static Display main { get; } = new Display();

        public int renderingWidth => Screen.width;
        public int renderingHeight => Screen.height;
    }
}
