using System;
using UnityEngine;

namespace Solvira.Utility
{
    /// <summary>
    /// Writes a titled line through Debug when it is shown; errors and exceptions are shown unless
    /// the caller says otherwise.
    /// </summary>
    public static class GameConsole
    {
        public static void Log(string title, string detail, bool show)
        {
            if (show)
                Debug.Log(Format(title, detail));
        }

        public static void LogWarning(string title, string detail, bool show)
        {
            if (show)
                Debug.LogWarning(Format(title, detail));
        }

        public static void LogError(string title, string detail, bool show = true)
        {
            if (show)
                Debug.LogError(Format(title, detail));
        }

        public static void LogException(string title, Exception exception, bool show = true)
        {
            if (show)
                Debug.LogError(Format(title, exception.GetType().Name + ": " + exception.Message));
        }

        private static string Format(string title, string detail)
        {
            return string.IsNullOrEmpty(detail) ? title : title + " : " + detail;
        }
    }
}
