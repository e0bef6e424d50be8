// Stand-in of the engine's Screen: a fixed window size and display settings stored.
namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>
        /// Width and height start at a fixed 1920 by 1080 and change only through SetResolution;
        /// Unity reports the real size of the window or screen.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
        /// <summary>A 60 Hz display.</summary>
        public static Resolution currentResolution => At(width, height);
        /// <summary>
        /// A fixed pair of sizes here; Unity lists the modes the connected display supports.
        /// </summary>
        public static Resolution[] resolutions => new[] { At(1280, 720), At(1920, 1080) };
        static Resolution At(int w, int h) => new Resolution { width = w, height = h, refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
        /// <summary>
        /// Always the whole screen here; on devices with notches or rounded corners Unity's
        /// safeArea can be smaller.
        /// </summary>
        public static Rect safeArea => new Rect(0f, 0f, width, height);
        public static int sleepTimeout { get; set; } = -2;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool autorotateToPortrait { get; set; }
        public static bool autorotateToPortraitUpsideDown { get; set; }
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // The new size applies at once here, within the same frame; Unity carries out a
            // resolution switch only when the current frame has finished.
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
            fullScreen = fullscreenMode != FullScreenMode.Windowed;
        }
    }

    public struct Resolution
    {
        public int width;
        public int height;
        public RefreshRate refreshRateRatio;
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public enum FullScreenMode { FullScreenWindow = 1, Windowed = 3 }
    public enum ScreenOrientation { LandscapeLeft = 3, AutoRotation = 5 }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public enum TouchScreenKeyboardType { Default }

    /// <summary>No on-screen keyboard exists here: it is never visible.</summary>
    public sealed class TouchScreenKeyboard
    {
        public static bool visible => false;
        public string text { get; set; }
        public bool active { get; set; }

        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType, bool autocorrection, bool multiline, bool secure, bool alert)
            => new TouchScreenKeyboard { text = text, active = true };
    }
}
