using System;

namespace Eldelin
{
	/// <summary>The process's own command line options: -name and -name=value.</summary>
	public static class EldelinCommandLine
	{
		/// <summary>"" for -name, value for -name=value, null when the option is absent.</summary>
		public static string Get(string name)
		{
			string[] args = Environment.GetCommandLineArgs();
			for (int i = 1; i < args.Length; i++) {
				if (args[i] == "-" + name) return "";
				if (args[i].StartsWith("-" + name + "=", StringComparison.Ordinal)) return args[i].Substring(name.Length + 2);
			}
			return null;
		}
	}
}
