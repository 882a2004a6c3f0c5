// Stand-in for the BepInEx mod loader: log sources writing to the console and BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    /// <summary>A named log source; every line goes to the console and to LogOutput.log.</summary>
    public class ManualLogSource
    {
        private static readonly object Lock = new object();
        private static StreamWriter _file;
        private static string _filePath;

        public string SourceName { get; }

        /// <summary>Off for the engine's own messages, which the engine prints itself.</summary>
        internal bool ToConsole { get; set; } = true;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// This stub writes to the console and the file itself. A BepInEx source only raises
        /// LogEvent, and its listeners do the writing.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Lock)
            {
                if (ToConsole) Console.WriteLine(line);
                try
                {
                    string path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                    if (_file == null || _filePath != path)
                    {
                        _file?.Dispose();
                        Directory.CreateDirectory(Paths.BepInExRootPath);
                        _file = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { AutoFlush = true };
                        _filePath = path;
                    }
                    _file.WriteLine(line);
                }
                catch (IOException) { }
            }
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string name) => new ManualLogSource(name);
    }
}
