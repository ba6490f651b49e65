/*
 * Drops messages above the process-wide Level and writes the rest to standard error under one
 * lock. Each line starts with the local time and the level name in upper case.
 */
using System;

namespace Shared.Debug
{
    /// <summary>
    /// Process-wide log written to standard error, one line a message with time and level.
    /// </summary>
    public static class Log
    {
        private static readonly object _lock = new object();

        public static LogLevel Level { get; set; } = LogLevel.Info;

        public static bool IsDebugEnabled => Level >= LogLevel.Debug;

        public static bool IsDumpEnabled => Level >= LogLevel.Dump;

        public static void Dump(string message) => Write(LogLevel.Dump, message);

        public static void Trace(string message) => Write(LogLevel.Trace, message);

        public static void Debug(string message) => Write(LogLevel.Debug, message);

        public static void Info(string message) => Write(LogLevel.Info, message);

        public static void Warn(string message) => Write(LogLevel.Warn, message);

        public static void Error(string message) => Write(LogLevel.Error, message);

        public static void Fatal(string message) => Write(LogLevel.Fatal, message);

        private static void Write(LogLevel level, string message)
        {
            // The levels run from Fatal (0) to Dump (6). With Level at Info (3), a Debug (4)
            // message is dropped and a Warn (2) message is written.
            if (level > Level)
            {
                return;
            }

            // The lock keeps lines written by concurrent threads from mixing.
            lock (_lock)
            {
                Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level.ToString().ToUpper()} {message}");
            }
        }
    }
}
