using System;
using System.IO;
using System.Linq;
using System.Security;
using Mono.Unix;
using Mono.Unix.Native;


namespace Base.IO
{
	[SecuritySafeCritical]
	public static class LongPath
	{
		/// <summary>
		/// path must be non-null. The file-name part is checked against the stricter file-name set,
		/// then the whole path against the path set.
		/// </summary>
		public static bool IsValid (string path)
		{
			char[] invalidPathChars = System.IO.Path.GetInvalidPathChars ();
			char[] invalidFileNameChars = System.IO.Path.GetInvalidFileNameChars ();

			string fn = GetFileName (path);

			// Validate the filename chars of the string
			foreach (char c in fn) {
				if (invalidFileNameChars.Contains (c))
					return false;
			}

			// Validate all chars of the string
			foreach (var c in path) {
				if (invalidPathChars.Contains (c)) {
					return false;
				}
			}
			return true;
		}

		// Windows and Unix seperators allowed here.
		public static string GetFileName (string fn)
		{
			int index = fn.LastIndexOf ('/');
			if (index >= 0)
				return fn.Substring (index + 1);

			index = fn.LastIndexOf ('\\');
			if (index >= 0)
				return fn.Substring (index + 1);

			return fn;
		}

		/// <summary>
		/// Returns an empty string when there is no separator. "/x" also gives an empty string, and
		/// "a/" gives "a".
		/// </summary>
		public static string GetDirectoryName (string fn)
		{
			int index = fn.LastIndexOf ('/');
			if (index >= 0)
				return fn.Substring (0, index);

			index = fn.LastIndexOf ('\\');
			if (index >= 0)
				return fn.Substring (0, index);

			return string.Empty;
		}

		/// <summary>
		/// ".bashrc" gives an empty string, and "a.tar.gz" gives "a.tar".
		/// </summary>
		public static string GetFileNameWithoutExtension (string fn)
		{
			fn = GetFileName (fn);

			int index = fn.LastIndexOf ('.');
			if (index >= 0)
				return fn.Substring (0, index);

			return fn;
		}

		/// <summary>
		/// The result includes the dot. "a.tar.gz" gives ".gz", ".bashrc" gives ".bashrc", and "a."
		/// gives an empty string because the dot is last.
		/// </summary>
		public static string GetExtension (string fn)
		{
			if (fn == null)
				return null;
			fn = GetFileName (fn);
			int index = fn.LastIndexOf ('.');
			if (index >= 0 && index < fn.Length - 1)
				return fn.Substring (index);
			return string.Empty;
		}

		public static string NormalizeLongPath (string path)
		{
			/* Long path support is useless and needless on Mono because
			 * it's not like Windows at all. Mono uses wchar_t internally
			 * so no MAX_PATH restriction there, other than corresponding
			 * to the VFS's version of assumed MAX_PATH.
			 */

			return path;
		}

		public static DirectoryInfo GetDirectoryInfo (string path)
		{
			return new DirectoryInfo (path);
		}

		public static FileInfo GetFileInfo (string path)
		{
			return new FileInfo (path);
		}
	}
}
