using System;
using UnityEngine;

namespace Welremex
{
    /// <summary>
    /// The game's logger; writes through UnityEngine.Debug, so the engine's log handlers (the log file
    /// thread in GameManager) receive every line. Safe to call from any thread. Arguments are
    /// formatted with string.Format only when there are any, so a plain message may contain braces.
    /// </summary>
    public static class Log
    {
        public static void Write(string message) => Debug.Log(message);

        public static void Write<T>(string format, T arg) => Debug.Log(string.Format(format, arg));

        public static void Write<T1, T2>(string format, T1 arg1, T2 arg2) => Debug.Log(string.Format(format, arg1, arg2));

        public static void Write(string format, params object[] args) => Debug.Log(Format(format, args));

        public static void WriteWarning(string message) => Debug.LogWarning(message);

        public static void WriteWarning(string format, params object[] args) => Debug.LogWarning(Format(format, args));

        public static void WriteError(string message) => Debug.LogError(message);

        public static void WriteError(string format, params object[] args) => Debug.LogError(Format(format, args));

        public static void WriteException(Exception exception) => Debug.LogException(exception);

        /// <summary>
        /// The message goes out as an error line, then the exception with its stack trace.
        /// </summary>
        public static void WriteException(string format, Exception exception, params object[] args)
        {
            Debug.LogError(Format(format, args));
            Debug.LogException(exception);
        }

        static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }
    }
}
