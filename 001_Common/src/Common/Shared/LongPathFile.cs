/*
 * Wraps file operations from System.IO.File, except Move, which calls the C rename so that a move
 * across file systems can be detected and done by copying.
 */
using System;
using System.IO;
using System.Security;
using Mono.Unix;
using Mono.Unix.Native;

using Base;

namespace Base.IO
{
	[SecuritySafeCritical]
	public static class LongPathFile
	{
		public static bool
		Exists (string path)
		{
			return File.Exists (path);
		}

		public static void
		Copy (string srcpath, string dstpath)
		{
			File.Copy (srcpath, dstpath);
		}

		public static void
		Move (string srcpath,
			string dstpath)
		{
			// rename returns 0 on success; on failure errno tells why.
			int res = Stdlib.rename (srcpath, dstpath);
			if (res != 0) {
				Errno e = Stdlib.GetLastError ();
				if (e == Errno.EXDEV) {
					// Trying to rename across file systems. Perform the move manually
					string tmpfile = dstpath + ".tmp-" + System.Guid.NewGuid ().ToString ("n");
					// The copy goes to a uniquely named temp file beside dstpath, so the recursive
					// Move is a rename within one file system, and the source is deleted only
					// after that succeeds.
					Copy (srcpath, tmpfile);
					Move (tmpfile, dstpath);
					Delete (srcpath);
				}
				else {
					throw new IOException ("file move failed: " + res.ToString () + " errno=" + e.ToString ());
				}
			}
		}

		public static
		void Delete (string path)
		{
			File.Delete (path);
		}

		public static FileStream
		Open (string path, FileMode mode, FileAccess access, FileShare share)
		{
			return File.Open (path, mode, access, share);
		}

		public static FileStream
		OpenRead (string path)
		{
			return LongPathFile.Open (path, FileMode.Open, FileAccess.Read, FileShare.Read);
		}

		public static FileStream
		OpenWrite (string path)
		{
			// OpenOrCreate doesn't truncate, so writing fewer bytes than an existing file holds
			// leaves its old tail in place.
			return LongPathFile.Open (path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
		}
	}
}
