// Stand-in of the engine's Debug: log lines go to the console.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object s_lock = new object();

        static void Write(string level, object message)
        {
            // Every level, errors included, goes to standard output with a text prefix; Unity
            // writes to its own log.
            lock (s_lock) Console.Out.WriteLine(level == null ? $"{message}" : $"[{level}] {message}");
        }

        public static void Log(object message) => Write(null, message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Exception", exception);
    }
}
