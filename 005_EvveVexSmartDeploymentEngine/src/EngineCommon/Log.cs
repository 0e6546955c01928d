using System;
using System.IO;

namespace EvveVex.SmartDeployment.Engine.Common
{
    /// <summary>
    /// The application log: each line is time stamped and appended to the log file beside the
    /// program, and echoed to the console while UseConsole is set (the unattended runs).
    /// </summary>
    public static class Log
    {
        private static readonly object _lock = new object();

        public static bool UseConsole { get; set; } = true;

        public static string FilePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "SmartDeployment.log");

        public static void Write(string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
            lock (_lock)
            {
                if (UseConsole)
                    Console.WriteLine(line);
                try
                {
                    File.AppendAllText(FilePath, line + Environment.NewLine);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        public static void LogError(string message) => Write("ERROR: " + message);

        public static void LogError(Exception exception) => LogError(exception.ToString());

        public static void LogWarning(string message) => Write("WARNING: " + message);

        public static void LogInfo(string message) => Write("INFO: " + message);
    }
}
