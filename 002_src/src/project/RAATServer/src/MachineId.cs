using System;
using System.IO;

namespace Eldelin
{
	public static class MachineId
	{
		/// <summary>The OS's machine id (/etc/machine-id) as a Guid; Guid.Empty where the OS has none.</summary>
		public static Guid GetMachineId()
		{
			foreach (string path in new string[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }) {
				try {
					return Guid.Parse(File.ReadAllText(path).Trim());
				} catch {
				}
			}
			return Guid.Empty;
		}
	}
}
