using System;
using System.IO;

namespace Eldelin
{
	/// <summary>A named value that survives restarts.</summary>
	public abstract class EldelinRegistry
	{
		public abstract bool Exists { get; }
		public abstract string String { get; set; }
	}

	/// <summary>A named value kept as a file under the program's local app data folder.</summary>
	public class EldelinSettings : EldelinRegistry
	{
		private readonly string _path;

		public EldelinSettings(string name)
		{
			_path = Path.Combine(Utils.GetLocalApplicationDataDirectory(), name);
		}

		public override bool Exists { get { return File.Exists(_path); } }

		public override string String {
			get { return File.ReadAllText(_path); }
			set { File.WriteAllText(_path, value); }
		}
	}
}
