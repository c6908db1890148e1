using System;

namespace Solvira.Utility
{
    public static class EnumParser
    {
        /// <summary>
        /// Case-insensitive; the fallback when the text is empty or names no value.
        /// </summary>
        public static T Parse<T>(string text, T fallback) where T : struct, Enum
        {
            if (!string.IsNullOrEmpty(text) && Enum.TryParse(text.Trim(), true, out T value) && Enum.IsDefined(typeof(T), value))
                return value;
            return fallback;
        }
    }
}
