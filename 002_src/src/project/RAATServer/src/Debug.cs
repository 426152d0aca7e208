/*
 * Gives the program's own log calls, each forwarding unchanged to Base.Log at the same level, and
 * keeps the product name passed to Init.
 */
using System;
using Base;

namespace Eldelin
{
	/// <summary>The program's log, onto Base.Log.</summary>
	public static class Debug
	{
		/// <summary>
		/// Stays null until Init runs, and only Init sets it.
		/// </summary>
		public static string Product { get; private set; }

		public static void Init(string product)
		{
			Product = product;
		}

		// The one-argument forms write the text as it is: native log messages and JSON carry braces.
		public static void WriteCritical(string s) { Log.WriteCritical(s); }
		public static void WriteError(string s) { Log.WriteError(s); }
		public static void WriteWarning(string s) { Log.WriteWarning(s); }
		public static void WriteInfo(string s) { Log.WriteInfo(s); }
		public static void WriteTrace(string s) { Log.WriteTrace(s); }
		public static void WriteDebug(string s) { Log.WriteDebug(s); }

		/// <summary>
		/// A call with any argument after the text binds to these forms rather than the
		/// single-string ones, and the text is passed on to Log as a format.
		/// </summary>
		public static void WriteCritical(string format, params object[] args) { Log.WriteCritical(format, args); }
		public static void WriteError(string format, params object[] args) { Log.WriteError(format, args); }
		public static void WriteWarning(string format, params object[] args) { Log.WriteWarning(format, args); }
		public static void WriteInfo(string format, params object[] args) { Log.WriteInfo(format, args); }
		public static void WriteTrace(string format, params object[] args) { Log.WriteTrace(format, args); }
		public static void WriteDebug(string format, params object[] args) { Log.WriteDebug(format, args); }
	}
}
