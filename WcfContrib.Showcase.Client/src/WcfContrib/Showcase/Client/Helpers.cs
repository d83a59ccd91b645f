/*
 * Writes a formatted console line in a given color, then restores whatever color was active
 * before.
 */
using System;

namespace WcfContrib.Showcase.Client
{
    static class Helpers
    {
        internal static void WriteLine(ConsoleColor color, string input, params object[] format)
        {
            var originalColor = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.WriteLine(String.Format(input, format));
            Console.ForegroundColor = originalColor;
        }
    }
}
