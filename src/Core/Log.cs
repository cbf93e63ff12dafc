using System;
using System.IO;

namespace ColorTuner.Core
{
    /// <summary>Appends timestamped lines to colortuner.log in the settings folder.</summary>
    public static class Log
    {
        static readonly string FilePath = Path.Combine(SettingsStore.Folder, "colortuner.log");
        static readonly object Gate = new object();

        public static void Info(string message) { Write("INFO  " + message); }

        public static void Error(string message, Exception ex)
        {
            Write("ERROR " + message + (ex != null ? Environment.NewLine + ex : ""));
        }

        static void Write(string line)
        {
            // Logging must never take the program down, so a failed write is dropped.
            try
            {
                lock (Gate)
                {
                    Directory.CreateDirectory(SettingsStore.Folder);
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
