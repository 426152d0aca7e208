/*
 * Thin static wrappers that pass each directory operation straight to System.IO.Directory, with no
 * path rewriting or extra checks.
 */
using System.IO;
using System.Security;

namespace Base.IO
{
	[SecuritySafeCritical]
	public static class LongPathDirectory
	{
		public static bool
		Exists (string path)
		{
			return Directory.Exists (path);
		}

		public static
		string[] GetDirectories (string path)
		{
			return Directory.GetDirectories (path);
		}

		public static
		string[] GetFiles (string path)
		{
			return Directory.GetFiles (path);
		}

		public static
		void CreateDirectory (string path)
		{
			Directory.CreateDirectory (path);
		}

		public static
		void Move (string srcpath,
			string dstpath)
		{
			Directory.Move (srcpath, dstpath);
		}

		public static
		void Delete (string path, bool recursive)
		{
			Directory.Delete (path, recursive);
		}

		/// <summary>
		/// Directory.Delete(path) fails with an IOException on a non-empty directory; use the
		/// recursive overload with true to remove its contents too.
		/// </summary>
		public static
		void Delete (string path)
		{
			Directory.Delete (path);
		}

		internal static
		bool IsDirectory (FileAttributes attributes)
		{
			// Masks out only the Directory bit, so attributes such as Directory|Hidden still count
			// as a directory.
			return (attributes & FileAttributes.Directory) == FileAttributes.Directory;
		}
	}
}
