// Stand-in for the maker's Braroro.Mizar.TC.Libs.Abstractions.Logging.
using System;
using System.Collections.Generic;

namespace Braroro.Mizar.TC.Libs.Abstractions.Logging
{
    /// <summary>
    /// Writes one line per call on standard output, with time and level.
    /// </summary>
    public static class Logger
    {
        public static void Trace(string message) => Write("TRACE", message);

        public static void Debug(string message) => Write("DEBUG", message);

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message, Exception exception = null)
        {
            Write("WARN", exception is null ? message : $"{message} | {exception.GetType().Name}: {exception.Message}");
        }

        /// <summary>
        /// The items' text, joined.
        /// </summary>
        public static string ToStringLog<T>(this IEnumerable<T> items)
        {
            return string.Join("; ", items);
        }

        private static void Write(string level, string message)
        {
            Console.WriteLine($"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {level} {message}");
        }
    }
}
