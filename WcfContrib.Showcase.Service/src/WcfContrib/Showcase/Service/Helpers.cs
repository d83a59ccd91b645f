/*
 * Prints a composite-formatted console line in a chosen foreground color, then restores the
 * earlier color.
 */
using System;

namespace WcfContrib.Showcase.Service
{
	static class Helpers
	{
		internal static void WriteLine(ConsoleColor color, string input, params object[] format)
		{
			// Saved first so later console output returns to the earlier color.
			var consoleColor = Console.ForegroundColor;
			Console.ForegroundColor = color;
			Console.WriteLine(String.Format(input, format));
			Console.ForegroundColor = consoleColor;
		}
	}
}
