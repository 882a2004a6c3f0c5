// Stand-in for the Unity engine: Application (dataPath is the data folder given to EngineHost.Init,
// the other paths lie under it; log events, quitting).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, LinuxServer = 43, WindowsServer = 44, OSXServer = 45
    }

    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public enum ApplicationInstallMode { Unknown = 0, Store = 1, DeveloperBuild = 2, Adhoc = 3, Enterprise = 4, Editor = 5 }

    public enum SystemLanguage { English = 10, German = 15, French = 14, Spanish = 34, Unknown = 43 }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public delegate void LowMemoryCallback();

        internal static string s_DataFolder;
        internal static int s_MainThreadId = -1;
        internal static volatile bool s_QuitRequested;
        static readonly ConcurrentQueue<(string, string, LogType)> s_PendingLogs = new ConcurrentQueue<(string, string, LogType)>();

        /// <summary>Whether Debug messages are also written to the console (stdout).</summary>
        internal static bool s_EchoLog = true;

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Action unloading;
        public static event Func<bool> wantsToQuit;
        public static event Action<bool> focusChanged;
        public static event LowMemoryCallback lowMemory;

        static string Folder => s_DataFolder ?? Path.Combine(Path.GetTempPath(), "unity-stand-in", "Game_Data");

        // The data folder given to EngineHost.Init; the other folders lie under it.
        public static string dataPath => Folder;
        public static string persistentDataPath => Path.Combine(Folder, "Persistent");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath => Path.Combine(Folder, "Temp");
        public static string consoleLogPath => Path.Combine(persistentDataPath, "Player.log");
        public static string absoluteURL => "";

        public static string version { get; set; } = "1.0";
        public static string productName { get; set; } = "Game";
        public static string companyName { get; set; } = "Company";
        public static string identifier { get; set; } = "com.company.game";
        public static string unityVersion => "6000.0.36f1";
        public static string buildGUID { get; set; } = "00000000000000000000000000000000";
        public static bool genuine => true;
        public static bool genuineCheckAvailable => false;
        public static ApplicationInstallMode installMode => ApplicationInstallMode.Unknown;

        /// <summary>
        /// Only ever a player value picked from the host operating system, never an editor or
        /// server platform, which Unity reports when running there.
        /// </summary>
        public static RuntimePlatform platform
            => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
             : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer
             : RuntimePlatform.LinuxPlayer;
        public static bool isPlaying => true;
        /// <summary>
        /// Fixed false in this stub; Unity gives true when running inside the editor.
        /// </summary>
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static bool isBatchMode => Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;
        public static bool isFocused { get; internal set; } = true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;
        /// <summary>
        /// Fixed English in this stub; Unity reports the operating system's language.
        /// </summary>
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        /// <summary>
        /// Fixed in this stub; Unity reports the device's actual connection state.
        /// </summary>
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;

        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.IsRegistered(levelName);
        public static bool CanStreamedLevelBeLoaded(int levelIndex) => SceneManagement.SceneManager.IsRegistered(levelIndex);

        /// <summary>
        /// Only logs the URL in this stub; Unity opens it with the system's default handler.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (s_QuitRequested) return;
            var ask = wantsToQuit;
            if (ask != null)
                foreach (Func<bool> h in ask.GetInvocationList())
                {
                    bool ok;
                    try { ok = h(); }
                    catch (Exception e) { Debug.LogException(e); ok = true; }
                    if (!ok) return;
                }
            ExitCode = exitCode;
            s_QuitRequested = true;
        }
        internal static int ExitCode;

        internal static void RaiseQuitting()
        {
            try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            try { unloading?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
        }
        internal static void RaiseFocusChanged(bool focus)
        {
            isFocused = focus;
            try { focusChanged?.Invoke(focus); } catch (Exception e) { Debug.LogException(e); }
        }
        internal static void RaiseLowMemory() => lowMemory?.Invoke();

        /// <summary>Writes a message to the console and hands it to the log listeners.</summary>
        internal static void Emit(LogType type, string message, string stackTrace)
        {
            stackTrace ??= "";
            if (s_EchoLog)
            {
                string line = type switch
                {
                    LogType.Log => message,
                    LogType.Warning => "Warning: " + message,
                    LogType.Exception => message + (stackTrace.Length > 0 ? "\n" + stackTrace : ""),
                    _ => type + ": " + message
                };
                Console.WriteLine(line);
            }
            try { logMessageReceivedThreaded?.Invoke(message, stackTrace, type); }
            catch (Exception e) { Console.Error.WriteLine("logMessageReceivedThreaded handler failed: " + e.Message); }
            if (s_MainThreadId < 0 || Thread.CurrentThread.ManagedThreadId == s_MainThreadId) Dispatch(message, stackTrace, type);
            else s_PendingLogs.Enqueue((message, stackTrace, type));
        }

        static bool s_Dispatching;
        static void Dispatch(string message, string stackTrace, LogType type)
        {
            // A listener that logs again must not be called back for its own message.
            if (s_Dispatching) return;
            s_Dispatching = true;
            try { logMessageReceived?.Invoke(message, stackTrace, type); }
            catch (Exception e) { Console.Error.WriteLine("logMessageReceived handler failed: " + e.Message); }
            finally { s_Dispatching = false; }
        }

        /// <summary>Hands the messages logged on other threads to the main-thread listeners.</summary>
        internal static void FlushPendingLogs()
        {
            while (s_PendingLogs.TryDequeue(out var m)) Dispatch(m.Item1, m.Item2, m.Item3);
        }
    }
}
