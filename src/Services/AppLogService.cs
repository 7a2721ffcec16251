/*
 * Writes INFO and ERROR lines, each prefixed with a local millisecond timestamp, to app.log under
 * the user's local application-data folder. Error lines add the exception type, message and stack
 * trace.
 */
using System;
using System.IO;

namespace PridaNix.Services
{
    /// <summary>Appends time-stamped lines to the application log file.</summary>
    public static class AppLogService
    {
        private static readonly object Gate = new();

        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PridaNix", "app.log");

        public static void Info(string message) => Write("INFO ", message);

        public static void Error(string message, Exception ex) =>
            Write("ERROR", $"{message}: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}");

        private static void Write(string level, string message)
        {
            // Any failure to create the folder or append the line is swallowed, so logging cannot
            // throw into its callers.
            try
            {
                // The lock serialises writers within this process, so appended lines do not
                // interleave.
                lock (Gate)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                    File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
                }
            }
            catch { }
        }
    }
}
