// Stands in for Unity's UnityEngine.Screen: the game window's size, mode and displays, settable by a host or test.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Holds the window's size, mode and display list in static fields. Reset fills these with one
    /// 1920 by 1080 display at 60 Hz, and SetResolution and MoveMainWindowTo change them at once.
    /// </summary>
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum ScreenOrientation { Unknown = 0, Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
        public override string ToString() => value.ToString("0.##");
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public int refreshRate => (int)System.Math.Round(refreshRateRatio.value);
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio}Hz";
    }

    public struct DisplayInfo
    {
        public ulong handle;
        public int width;
        public int height;
        public RefreshRate refreshRate;
        public RectInt workArea;
        public string name;
    }

    public struct RectInt
    {
        public int x, y, width, height;
        public RectInt(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public int xMin => x; public int yMin => y; public int xMax => x + width; public int yMax => y + height;
        public Vector2Int position => new Vector2Int(x, y);
        public Vector2Int size => new Vector2Int(width, height);
        public bool Contains(Vector2Int p) => p.x >= x && p.y >= y && p.x < x + width && p.y < y + height;
    }

    public static class Screen
    {
        const int DefaultWidth = 1920, DefaultHeight = 1080;
        static readonly List<DisplayInfo> s_displays = new List<DisplayInfo>();
        static int s_mainDisplay;

        static Screen() => Reset();

        public static int width { get; private set; }
        public static int height { get; private set; }
        public static FullScreenMode fullScreenMode { get; set; }
        public static bool fullScreen
        {
            get => fullScreenMode != FullScreenMode.Windowed;
            set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }
        // Stand-in setter: the screen's dots per inch (Unity reads it from the monitor).
        public static float dpi { get; set; }
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static int sleepTimeout { get; set; }
        /// <summary>
        /// Always the whole screen, while Unity reports a smaller area on devices with notches or
        /// rounded corners.
        /// </summary>
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static Vector2Int mainWindowPosition { get; private set; }

        public static Resolution currentResolution
        {
            get
            {
                var d = mainWindowDisplayInfo;
                return new Resolution { width = d.width, height = d.height, refreshRateRatio = d.refreshRate };
            }
        }
        /// <summary>
        /// Lists only the current resolution, where Unity lists every mode the monitor supports.
        /// </summary>
        public static Resolution[] resolutions => new[] { currentResolution };

        public static DisplayInfo mainWindowDisplayInfo => s_displays[Mathf.Clamp(s_mainDisplay, 0, s_displays.Count - 1)];

        public static void GetDisplayLayout(List<DisplayInfo> displayLayout)
        {
            displayLayout.Clear();
            displayLayout.AddRange(s_displays);
        }

        // Puts the window on the given display (matched by name, else by handle) at a position there.
        public static AsyncOperation MoveMainWindowTo(ref DisplayInfo display, Vector2Int position)
        {
            var d = display;
            int i = s_displays.FindIndex(x => x.name == d.name && x.handle == d.handle);
            if (i < 0) i = s_displays.FindIndex(x => x.name == d.name);
            if (i >= 0) { s_mainDisplay = i; mainWindowPosition = position; }
            return new AsyncOperation();
        }

        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        /// <summary>
        /// Takes effect within the call, unlike Unity, which switches resolution only when the
        /// current frame is finished.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = System.Math.Max(1, width);
            Screen.height = System.Math.Max(1, height);
            fullScreenMode = fullscreenMode;
        }
        /// <summary>
        /// The preferred refresh rate is dropped here, while Unity tries to use it.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode, RefreshRate preferredRefreshRate) => SetResolution(width, height, fullscreenMode);

        // Stand-in setter: the monitors there are (the first is where the window starts).
        public static void SetDisplays(params DisplayInfo[] displays)
        {
            s_displays.Clear();
            s_displays.AddRange(displays);
            if (s_displays.Count == 0) s_displays.Add(Display0());
            s_mainDisplay = 0;
        }

        static DisplayInfo Display0() => new DisplayInfo
        {
            handle = 1, name = "Display 1", width = DefaultWidth, height = DefaultHeight,
            refreshRate = new RefreshRate { numerator = 60, denominator = 1 },
            workArea = new RectInt(0, 0, DefaultWidth, DefaultHeight)
        };

        internal static void Reset()
        {
            width = DefaultWidth;
            height = DefaultHeight;
            fullScreenMode = FullScreenMode.FullScreenWindow;
            dpi = 96f;
            orientation = ScreenOrientation.LandscapeLeft;
            mainWindowPosition = Vector2Int.zero;
            SetDisplays();
        }
    }
}
