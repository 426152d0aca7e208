/*
 * Snapshots a file's path, existence, timestamps and length at construction through FileInfo, so
 * later reads give those captured values rather than the file's live state.
 */
using System;
using System.IO;
using System.Security;

using Base;

namespace Base.IO
{
	[SecuritySafeCritical]
	public class LongPathFileInfo
	{
		public string FullPath {
			get;
			private set;
		}

		public DateTime CreationTimeUtc {
			get;
			private set;
		}

		public DateTime LastAccessTimeUtc {
			get;
			private set;
		}

		public DateTime LastWriteTimeUtc {
			get;
			private set;
		}

		public long Length {
			get;
			private set;
		}

		public bool Exists {
			get;
			private set;
		}

		public
		LongPathFileInfo (string path)
		{
			FullPath = path;

			FileInfo fi = new FileInfo (path);
			// For a missing file, Length stays 0 and the times stay at default(DateTime), which
			// equals DateTime.MinValue.
			if (fi.Exists) {
				this.Exists = true;

				// If a time value can't be read, default it to MinValue.

				try {
					this.CreationTimeUtc = fi.CreationTimeUtc;
				} catch {
					this.CreationTimeUtc = DateTime.MinValue;
				}

				try {
					this.LastAccessTimeUtc = fi.LastAccessTimeUtc;
				}
				catch {
					this.LastAccessTimeUtc = DateTime.MinValue;
				}

				try {
					this.LastWriteTimeUtc = fi.LastWriteTimeUtc;
				}
				catch {
					this.LastWriteTimeUtc = DateTime.MinValue;
				}

				// Length is not wrapped in a try, so a failure reading it propagates out of the
				// constructor.
				this.Length = fi.Length;
			}
			else {
				this.Exists = false;
			}
		}

		/// <summary>
		/// Sets only path and existence; times and length keep their defaults.
		/// </summary>
		internal LongPathFileInfo (string path, bool exists)
		{
			this.FullPath = path;
			this.Exists = exists;
		}

		public static bool GetStatTicks (
			string path, out long creation_utc_ticks, out long lastwrite_utc_ticks)
		{
			// Both outputs are set to 0 up front because out parameters must also be assigned on
			// the false path.
			creation_utc_ticks = lastwrite_utc_ticks = 0;

			FileInfo fi = new FileInfo (path);
			if (fi.Exists) {
				creation_utc_ticks = fi.CreationTimeUtc.Ticks;
				lastwrite_utc_ticks = fi.LastWriteTimeUtc.Ticks;
				return true;
			}
			else
				return false;
		}

		public override string ToString ()
		{
			return String.Format (
				"LongPathFileInfo[Path={0},Created={1},Accessed={2},Written={3},Length={4}]",
				this.FullPath,
				this.CreationTimeUtc,
				this.LastAccessTimeUtc,
				this.LastWriteTimeUtc,
				this.Length);
		}
	}
}
