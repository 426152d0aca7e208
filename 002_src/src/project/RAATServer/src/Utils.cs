using System;
using System.IO;
using System.Runtime.InteropServices;
using Base;

namespace Eldelin
{
	/// <summary>What the program tells the manager about this machine, and where it keeps its data.</summary>
	public static class Utils
	{
		public static string MachineName { get { return Environment.MachineName; } }

		public static string AppNameModifier { get { return IsDevEnvironment ? " (dev)" : ""; } }

		public static string OSVersion {
			get { return RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? WinVersion.OSVersion : RuntimeInformation.OSDescription; }
		}

		public static string Vendor { get { return ReadDmi("sys_vendor"); } }

		public static string Model { get { return ReadDmi("product_name"); } }

		// the firmware's DMI values, where the OS has them
		private static string ReadDmi(string name)
		{
			try {
				return File.ReadAllText("/sys/class/dmi/id/" + name).Trim();
			} catch {
				return "";
			}
		}

		/// <summary>The user's local app data folder for this product, created.</summary>
		public static string GetLocalApplicationDataDirectory()
		{
			string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), Debug.Product);
			Directory.CreateDirectory(dir);
			return dir;
		}

#if DEBUG
		public static bool IsDevEnvironment { get { return true; } }
#else
		public static bool IsDevEnvironment { get { return false; } }
#endif
	}
}
