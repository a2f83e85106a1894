/*
 * Appends timestamped lines to one log file per day under the app data folder, and swallows any
 * error so that logging never throws into the caller.
 */
using System;
using System.IO;

namespace VelneNia.Services
{
    /// <summary>
    /// 写入 %AppData%\VelneNia\logs 下按日期分开的日志文件，写入失败时不抛出
    /// </summary>
    public static class Logger
    {
        private static readonly object Sync = new();
        /// <summary>
        /// The folder sits beside the config file because it is built from
        /// ConfigManager.AppDataFolder.
        /// </summary>
        private static readonly string LogFolder = Path.Combine(ConfigManager.AppDataFolder, "logs");

        public static void Info(string message, string caller)
        {
            Write("INFO", message, null, caller);
        }

        public static void Error(string message, Exception? exception, string caller)
        {
            Write("ERROR", message, exception, caller);
        }

        private static void Write(string level, string message, Exception? exception, string caller)
        {
            try
            {
                // The time is read once, so a line logged just before midnight lands in the file
                // whose date matches its own timestamp.
                var now = DateTime.Now;
                var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{caller}] {message}";
                if (exception != null)
                {
                    line += Environment.NewLine + exception;
                }

                // The lock serialises appends from different threads within this process, so lines
                // do not interleave.
                lock (Sync)
                {
                    // The folder is created on each write, so deleting it while the app runs does
                    // no harm.
                    Directory.CreateDirectory(LogFolder);
                    File.AppendAllText(Path.Combine(LogFolder, $"{now:yyyy-MM-dd}.log"), line + Environment.NewLine);
                }
            }
            catch
            {
                // 日志写入失败不影响调用方
            }
        }
    }
}
