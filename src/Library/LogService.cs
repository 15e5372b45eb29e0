/*
 * Appends timestamped lines, one per exception or message, to a daily text file in an EsignLog
 * folder under the system temp directory. Both methods first create the folder and the file if
 * they are missing. Both swallow any failure, so a caller never sees a logging error.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Esigner.ViewModels;
using System;
using System.Diagnostics;
using System.IO;

namespace Esigner.Library
{
    public class LogService
    {
        private static readonly string tempPath = System.IO.Path.GetTempPath();
        private static readonly string parentFolder = "EsignLog";
        public static readonly string logFolderPath = Path.Combine(tempPath, parentFolder);
        /// <summary>
        /// The date in the file name is read once, when the class is first used, so every line
        /// written during one run goes to that one file.
        /// </summary>
        private static readonly string _logFilePath = System.IO.Path.Combine(logFolderPath, $"Log_{DateTime.Now:yyyy-MM-dd}.txt");

        public static void LogException(Exception ex, string pageName)
        {
            try
            {
                if (!Directory.Exists(logFolderPath))
                {
                    Directory.CreateDirectory(logFolderPath);
                }

                if (!File.Exists(_logFilePath))
                {
                    File.Create(_logFilePath).Dispose();
                }

                // Passing true loads file and line data for the frames where debug symbols are
                // available.
                var stackTrace = new StackTrace(ex, true);
                var lineNumber = -1;

                var frames = stackTrace?.GetFrames();
                if (frames != null)
                {
                    // Takes the first frame that has a source file name. The line number stays -1
                    // when no frame has one, as happens without symbols.
                    foreach (var frame in frames)
                    {
                        if (!string.IsNullOrWhiteSpace(frame?.GetFileName()))
                        {
                            lineNumber = frame.GetFileLineNumber();
                            break;
                        }
                    }
                }

                // A line reads like "[yyyy-MM-dd HH:mm:ss] Page: X, Line: 42, Error: message", one
                // per call.
                var logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Page: {pageName}, Line: {lineNumber}, Error: {ex.Message}\n";
                File.AppendAllText(_logFilePath, logMessage);
            }
            catch
            {
                // Logging should not interrupt the app flow
            }
        }
        public static void LogData(string msg, string pageName)
        {
            try
            {
                if (!Directory.Exists(logFolderPath))
                {
                    Directory.CreateDirectory(logFolderPath);
                }

                if (!File.Exists(_logFilePath))
                {
                    File.Create(_logFilePath).Dispose();
                }

                var logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Page: {pageName}, Message: {msg}\n";
                File.AppendAllText(_logFilePath, logMessage);
            }
            catch
            {
                // Logging should not interrupt the app flow
            }
        }
        
    }
}
