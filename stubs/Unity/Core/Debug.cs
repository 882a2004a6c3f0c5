// Stand-in for the Unity engine: Debug (writes to the console and raises Application.logMessageReceived).
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        /// <summary>
        /// This is always false here. In Unity it is true in the Editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => false;
        public static bool developerConsoleVisible { get; set; }

        public static void Log(object message) => Application.Emit(LogType.Log, Format(message), null);
        /// <summary>
        /// Every context argument in this class is ignored. Unity uses it to pick the object to
        /// highlight from the Editor console.
        /// </summary>
        public static void Log(object message, Object context) => Application.Emit(LogType.Log, Format(message), null);
        public static void LogFormat(string format, params object[] args) => Application.Emit(LogType.Log, string.Format(format, args), null);
        public static void LogFormat(Object context, string format, params object[] args) => Application.Emit(LogType.Log, string.Format(format, args), null);
        public static void LogWarning(object message) => Application.Emit(LogType.Warning, Format(message), null);
        public static void LogWarning(object message, Object context) => Application.Emit(LogType.Warning, Format(message), null);
        public static void LogWarningFormat(string format, params object[] args) => Application.Emit(LogType.Warning, string.Format(format, args), null);
        public static void LogWarningFormat(Object context, string format, params object[] args) => Application.Emit(LogType.Warning, string.Format(format, args), null);
        public static void LogError(object message) => Application.Emit(LogType.Error, Format(message), null);
        public static void LogError(object message, Object context) => Application.Emit(LogType.Error, Format(message), null);
        public static void LogErrorFormat(string format, params object[] args) => Application.Emit(LogType.Error, string.Format(format, args), null);
        public static void LogErrorFormat(Object context, string format, params object[] args) => Application.Emit(LogType.Error, string.Format(format, args), null);
        public static void LogException(Exception exception) => LogException(exception, null);
        public static void LogException(Exception exception, Object context)
        {
            if (exception == null) return;
            Application.Emit(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "");
        }
        public static void LogAssertion(object message) => Application.Emit(LogType.Assert, Format(message), null);
        public static void LogAssertion(object message, Object context) => Application.Emit(LogType.Assert, Format(message), null);

        [Conditional("UNITY_ASSERTIONS")] public static void Assert(bool condition) { if (!condition) LogAssertion("Assertion failed"); }
        [Conditional("UNITY_ASSERTIONS")] public static void Assert(bool condition, object message) { if (!condition) LogAssertion(message); }
        [Conditional("UNITY_ASSERTIONS")] public static void Assert(bool condition, string message) { if (!condition) LogAssertion(message); }
        [Conditional("UNITY_ASSERTIONS")] public static void Assert(bool condition, Object context) { if (!condition) LogAssertion("Assertion failed"); }
        [Conditional("UNITY_ASSERTIONS")] public static void Assert(bool condition, object message, Object context) { if (!condition) LogAssertion(message); }

        /// <summary>
        /// These and Break do nothing here. In Unity they draw lines in the Scene view or pause the
        /// Editor.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest) { }
        public static void Break() { }
        public static void ClearDeveloperConsole() { }

        static string Format(object message) => message == null ? "Null" : message is Object o && !o ? "null" : message.ToString();
    }
}
