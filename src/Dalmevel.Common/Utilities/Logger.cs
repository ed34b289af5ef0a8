/*
 * Writes each log call as one Trace line: a round-trip timestamp, the level in brackets, then the
 * message. Every overload ends in Write, and the level is only printed, never used to filter.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Dalmevel.DataModel.Enums;

namespace Dalmevel.Utilities
{
    /// <summary>
    /// Writes one line a call to System.Diagnostics.Trace.
    /// </summary>
    public static class Logger
    {
        public static void LogMethodStart([CallerMemberName] string caller = "")
        {
            Write(LogLevels.Debug, $"Method start: {caller}");
        }

        public static void Log(LogLevels level, string format, params object[] args)
        {
            // String.Format runs only when arguments are given, so a message with literal braces
            // and no arguments is written unchanged.
            Write(level, args.Length == 0 ? format : String.Format(format, args));
        }

        public static void Log(LogLevels level, Exception exception)
        {
            Write(level, exception.ToString());
        }

        public static void Log(LogLevels level, string message, Exception exception)
        {
            Write(level, $"{message}: {exception}");
        }

        public static void Log(LogLevels level, Exception exception, string message)
        {
            // Forwards to the message-first overload, so the output is the same: message, colon,
            // then exception.ToString().
            Log(level, message, exception);
        }

        public static void OperationStart(string operation)
        {
            Write(LogLevels.Verbose, $"Operation start: {operation}");
        }

        public static void OperationEnd(string operation)
        {
            Write(LogLevels.Verbose, $"Operation end: {operation}");
        }

        private static void Write(LogLevels level, string message)
        {
            Trace.WriteLine($"{DateTime.Now:O} [{level}] {message}");
        }
    }
}
