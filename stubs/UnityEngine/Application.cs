// Stands in for Unity's UnityEngine.Application, SystemInfo, Cursor and GUIUtility: platform, folders, focus, version, log events, quitting, device and cursor, settable by a host or test.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, PS4 = 25, XboxOne = 27, Switch = 32, GameCoreXboxSeries = 36, GameCoreXboxOne = 37, PS5 = 38,
        LinuxServer = 41, WindowsServer = 42, OSXServer = 43
    }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum SystemLanguage { English = 10, Unknown = 43 }
    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }
    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Func<bool> wantsToQuit;
        public static event Action quitting;
        public static event Action unloading;
        public static event Action<bool> focusChanged;

        static bool s_focused = true;
        static string s_persistent;

        static Application() => Reset();

        // Stand-in setters below: a host or test says where and how the game runs.
        public static RuntimePlatform platform { get; set; }
        public static bool isFocused
        {
            get => s_focused;
            set { if (s_focused == value) return; s_focused = value; focusChanged?.Invoke(value); }
        }
        public static string persistentDataPath
        {
            get { Directory.CreateDirectory(s_persistent); return s_persistent; }
            set => s_persistent = value;
        }
        public static string dataPath { get; set; }
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => Path.Combine(Path.GetTempPath(), "unity-standin-cache");
        public static string consoleLogPath => "";
        public static string version { get; set; }
        public static string unityVersion { get; set; }
        public static string productName { get; set; }
        public static string companyName { get; set; }
        public static string identifier => $"com.{companyName}.{productName}";
        /// <summary>
        /// Both values are fixed here: isPlaying is always true and isEditor always false. Unity
        /// gives false for isPlaying in the editor outside play mode, and true for isEditor inside
        /// the editor.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode { get; set; }
        /// <summary>
        /// Both are always false here, whatever platform has been set to. Unity works them out from
        /// the platform it actually runs on.
        /// </summary>
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; }
        public static SystemLanguage systemLanguage { get; set; }
        public static NetworkReachability internetReachability { get; set; }
        public static ThreadPriority backgroundLoadingPriority { get; set; }
        public static string absoluteURL => "";
        public static bool isQuitting { get; private set; }

        // Each URL asked to open, in order (a stand-in record: nothing is opened).
        public static readonly List<string> OpenedUrls = new List<string>();
        public static void OpenURL(string url) => OpenedUrls.Add(url);

        // Asks to quit: unless a wantsToQuit handler says no, Host quits at the end of the current frame (or at once, outside a frame).
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                    if (!f()) return;
            ExitCode = exitCode;
            QuitRequested = true;
            if (!Lifecycle.s_inFrame) Host.Quit();
        }
        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }

        internal static void RaiseQuitting() { isQuitting = true; quitting?.Invoke(); }
        internal static void RaiseUnloading() => unloading?.Invoke();

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }

        /// <summary>
        /// This always gives false here, for any level name. Unity gives true for a scene that is
        /// in the build and can be loaded.
        /// </summary>
        public static bool CanStreamedLevelBeLoaded(string levelName) => false;

        internal static void Reset()
        {
            platform = RuntimePlatform.WindowsPlayer;
            s_focused = true;
            // Both folders sit under the system temp folder, in a folder keyed by process id, so
            // different processes never share them. Unity instead bases the persistent folder on
            // the company and product names.
            s_persistent = Path.Combine(Path.GetTempPath(), "unity-standin-" + Environment.ProcessId, "persistent");
            dataPath = Path.Combine(Path.GetTempPath(), "unity-standin-" + Environment.ProcessId, "game_Data");
            version = "0.0.0";
            unityVersion = "2022.3.0f1";
            productName = "Game";
            companyName = "Company";
            isBatchMode = false;
            runInBackground = false;
            targetFrameRate = -1;
            systemLanguage = SystemLanguage.English;
            internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            isQuitting = false;
            QuitRequested = false;
            ExitCode = 0;
            OpenedUrls.Clear();
            wantsToQuit = null;
            quitting = null;
            unloading = null;
            focusChanged = null;
        }
    }

    public static class SystemInfo
    {
        static SystemInfo() => Reset();

        // Stand-in setter: GraphicsDeviceType.Null means a dedicated server (no graphics device).
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; }
        public static string graphicsDeviceName { get; set; }
        public static string graphicsDeviceVendor { get; set; }
        public static string graphicsDeviceVersion { get; set; }
        public static int graphicsMemorySize { get; set; }
        public static int graphicsShaderLevel { get; set; }
        public static int maxTextureSize { get; set; }
        public static string operatingSystem { get; set; }
        public static OperatingSystemFamily operatingSystemFamily { get; set; }
        public static string processorType { get; set; }
        public static int processorCount { get; set; }
        public static int processorFrequency { get; set; }
        public static int systemMemorySize { get; set; }
        public static string deviceModel { get; set; }
        public static string deviceName { get; set; }
        public static string deviceUniqueIdentifier { get; set; }
        public static DeviceType deviceType { get; set; }
        /// <summary>
        /// This follows only from graphicsDeviceType here, so every device type except Null reports
        /// support. Unity asks the graphics device itself.
        /// </summary>
        public static bool supportsComputeShaders => graphicsDeviceType != Rendering.GraphicsDeviceType.Null;
        /// <summary>
        /// Both checks always give true here and ignore the format. Unity gives false for a format
        /// the graphics device cannot use.
        /// </summary>
        public static bool SupportsTextureFormat(TextureFormat format) => true;
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
        public const string unsupportedIdentifier = "n/a";

        internal static void Reset()
        {
            graphicsDeviceType = Rendering.GraphicsDeviceType.Direct3D11;
            graphicsDeviceName = "Stand-in Graphics";
            graphicsDeviceVendor = "Stand-in";
            graphicsDeviceVersion = "Direct3D 11.0";
            graphicsMemorySize = 4096;
            graphicsShaderLevel = 50;
            maxTextureSize = 16384;
            operatingSystem = Environment.OSVersion.ToString();
            operatingSystemFamily = OperatingSystemFamily.Windows;
            processorType = "Stand-in CPU";
            processorCount = Environment.ProcessorCount;
            processorFrequency = 3000;
            systemMemorySize = 16384;
            deviceModel = "Stand-in PC";
            deviceName = Environment.MachineName;
            deviceUniqueIdentifier = "00000000000000000000000000000000";
            deviceType = DeviceType.Desktop;
        }
    }

    public enum OperatingSystemFamily { Other = 0, MacOSX = 1, Windows = 2, Linux = 3 }
    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        // What SetCursor was last given (a stand-in record).
        public static Texture2D CurrentTexture { get; private set; }
        public static Vector2 CurrentHotspot { get; private set; }
        public static CursorMode CurrentMode { get; private set; }
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            CurrentTexture = texture; CurrentHotspot = hotspot; CurrentMode = cursorMode;
        }
        internal static void Reset() { visible = true; lockState = CursorLockMode.None; SetCursor(null, Vector2.zero, CursorMode.Auto); }
    }

    public class GUIUtility
    {
        // The system clipboard, kept in memory.
        public static string systemCopyBuffer { get; set; } = "";
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        internal static void Reset() { systemCopyBuffer = ""; hotControl = 0; keyboardControl = 0; }
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, PlayStation3 = 3, Null = 4, Xbox360 = 6, OpenGLES2 = 8, OpenGLES3 = 11,
        PlayStationVita = 12, PlayStation4 = 13, XboxOne = 14, PlayStationMobile = 15, Metal = 16, OpenGLCore = 17, Direct3D12 = 18,
        N3DS = 19, Vulkan = 21, Switch = 22, XboxOneD3D12 = 23, GameCoreXboxOne = 24, GameCoreXboxSeries = 25, PlayStation5 = 26, PlayStation5NGGC = 27, WebGPU = 28
    }
}
