/*
 * Appends timestamped entries to one log file per process, named and created by the static
 * constructor on first use of the class. WriteLog formats each entry and appends it under a lock
 * so concurrent writers don't interleave. The Info, Warning and Error helpers add a level prefix,
 * and LogError folds the exception's type, message, stack trace and first inner exception into the
 * details. Write failures are swallowed.
 */
using System;
using System.IO;

namespace PCController
{
    /// <summary>
    /// Simple logging system for debugging issues
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Set once by the static constructor and reused for every write and read.
        /// </summary>
        private static string _logFilePath;
        private static readonly object _lockObject = new object();

        static Logger()
        {
            // The static constructor creates the folder and names one file per process start, down
            // to the second, for example SyteRa_2024-01-31_09-05-07.log.
            Directory.CreateDirectory(AppPaths.LogsDir);
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
            _logFilePath = Path.Combine(AppPaths.LogsDir, $"SyteRa_{timestamp}.log");
            
            // Log startup
            WriteLog("Application", "Logger initialized", $"Log file: {_logFilePath}");
        }

        public static void WriteLog(string component, string message, string details = null)
        {
            try
            {
                lock (_lockObject)
                {
                    // Local time with milliseconds, unlike the file name, which stops at seconds.
                    var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    var logEntry = $"[{timestamp}] [{component}] {message}";
                    if (!string.IsNullOrEmpty(details))
                    {
                        // Details go on an indented second line of the same entry.
                        logEntry += $"\n    Details: {details}";
                    }
                    logEntry += Environment.NewLine;

                    // The file is opened and closed on each call, so the entry is written out
                    // before the call returns.
                    File.AppendAllText(_logFilePath, logEntry);
                }
            }
            catch
            {
                // Silently fail if logging fails - don't crash the app
            }
        }

        public static void LogInfo(string component, string message, string details = null)
        {
            WriteLog(component, $"INFO: {message}", details);
        }

        public static void LogError(string component, string message, Exception ex = null, string details = null)
        {
            var errorDetails = details;
            if (ex != null)
            {
                // The caller's details come first; when details is null, the text starts with a
                // line break.
                errorDetails = $"{details}\n    Exception: {ex.GetType().Name}\n    Message: {ex.Message}\n    StackTrace: {ex.StackTrace}";
                if (ex.InnerException != null)
                {
                    errorDetails += $"\n    Inner Exception: {ex.InnerException.GetType().Name} - {ex.InnerException.Message}";
                }
            }
            WriteLog(component, $"ERROR: {message}", errorDetails);
        }

        public static void LogWarning(string component, string message, string details = null)
        {
            WriteLog(component, $"WARNING: {message}", details);
        }

        public static string GetLogFilePath()
        {
            return _logFilePath;
        }

        public static string GetLatestLogContent(int maxLines = 100)
        {
            try
            {
                if (File.Exists(_logFilePath))
                {
                    var lines = File.ReadAllLines(_logFilePath);
                    var startLine = Math.Max(0, lines.Length - maxLines);
                    return string.Join(Environment.NewLine, lines, startLine, lines.Length - startLine);
                }
            }
            catch (Exception ex)
            {
                return $"Error reading log file: {ex.Message}";
            }
            return "No log file found.";
        }
    }
}
