/*
 * Thin static facade over Mono.Unix.Native that exposes a few syscalls and errno handling under
 * fixed names, each passing straight through and returning the call's raw result.
 */
using Mono.Unix;
using Mono.Unix.Native;

namespace Base
{
	public static class Unix
	{
		public const Errno EAGAIN = Errno.EAGAIN;
		public const Errno EWOULDBLOCK = Errno.EWOULDBLOCK;

		public enum FileDescriptorFlags
		{
			FD_CLOEXEC = 1,
		};

		// Syscalls with names that changed

		public static uint getuid()
		{
			return Syscall.getuid ();
		}

		public static int getpid()
		{
			return Syscall.getpid ();
		}

		public static Passwd getpwuid (uint uid)
		{
			return Syscall.getpwuid (uid);
		}

		public static int open (string pathname, OpenFlags flags, FilePermissions mode)
		{
			return Syscall.open (pathname, flags, mode);
		}

		public static int close(int fd)
		{
			return Syscall.close (fd);
		}

		// Syscalls with signatures that changed

		public static int fcntl (int fd, FcntlCommand cmd, ref Flock flock)
		{
			return Syscall.fcntl (fd, cmd, ref flock);
		}

		public static int fcntl (int fd, FcntlCommand cmd, Unix.FileDescriptorFlags flags)
		{
			// Casts the flag enum to int to reach the integer-argument fcntl overload.
			return Syscall.fcntl (fd, cmd, (int)flags);
		}

		// Error handling changes

		public static Errno GetLastError ()
		{
			// Reads errno from the last native call, so call this right after a failing syscall,
			// before other native work overwrites it.
			return Stdlib.GetLastError ();
		}

		// Utility functions

		public static string ReadLink (string path)
		{
			return UnixPath.ReadLink (path);
		}
	}
}
