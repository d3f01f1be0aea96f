using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace LeviathanAxe
{
    /// <summary>Reports through the log source handed over by the module context.</summary>
    internal static class Log
    {
        /// <summary>
        /// Keys are prefixed "w:" or "e:", so a warning and an error with the same key are each
        /// reported once.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();
        private static ManualLogSource _source;

        /// <summary>
        /// Until Init runs, every call is silently dropped.
        /// </summary>
        internal static void Init(ManualLogSource source)
        {
            _source = source;
        }

        internal static void Info(string message) { if (_source != null) _source.LogInfo(message); }

        internal static void Warning(string message) { if (_source != null) _source.LogWarning(message); }

        /// <summary>Reports a recurring warning once per session.</summary>
        internal static void WarnOnce(string key, string message)
        {
            if (Reported.Add("w:" + key) && _source != null) _source.LogWarning(message);
        }

        internal static void Error(string message) { if (_source != null) _source.LogError(message); }

        /// <summary>Reports a recurring failure once per session; never spams the log.</summary>
        internal static void ErrorOnce(string key, Exception error)
        {
            if (Reported.Add("e:" + key) && _source != null) _source.LogError(string.Format("[{0}] {1}", key, error));
        }
    }
}
