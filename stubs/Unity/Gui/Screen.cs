// Stand-in for the Unity engine: Screen, Resolution and RefreshRate. The window is a fixed 1920 x 1080 at
// 60 Hz; SetResolution changes the answers.
using System;

namespace UnityEngine
{
    public struct RefreshRate : IComparable<RefreshRate>, IEquatable<RefreshRate>
    {
        public uint numerator;
        public uint denominator;

        public double value => denominator == 0 ? 0.0 : (double)numerator / denominator;

        public int CompareTo(RefreshRate other) => value.CompareTo(other.value);

        public bool Equals(RefreshRate other) => value.Equals(other.value);

        public override string ToString() => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }

        public override string ToString() => $"{width} x {height} @ {refreshRateRatio}Hz";
    }

    public sealed class Screen
    {
        private static int s_Width = 1920;
        private static int s_Height = 1080;
        private static FullScreenMode s_Mode = FullScreenMode.FullScreenWindow;

        public static int width => s_Width;
        public static int height => s_Height;
        public static float dpi => 96f;

        public static bool fullScreen
        {
            get => s_Mode != FullScreenMode.Windowed;
            set => s_Mode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        public static FullScreenMode fullScreenMode
        {
            get => s_Mode;
            set => s_Mode = value;
        }

        public static Resolution currentResolution => new Resolution
        {
            width = 1920,
            height = 1080,
            refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 },
        };

        public static Resolution[] resolutions => new[] { currentResolution };

        public static Rect safeArea => new Rect(0f, 0f, s_Width, s_Height);

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // Width and height change at once here; Unity applies a resolution switch only after
            // the current frame ends.
            s_Width = width;
            s_Height = height;
            s_Mode = fullscreenMode;
        }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        }
    }
}
