using System;

namespace Base
{
	/// <summary>
	/// Arranges for a process to automatically terminate when the parent terminates
	/// </summary>
	public interface IProcessReaper
	{
		/// <summary>
		/// All this method does is cause the child process (childpid) to terminate
		/// when the parent processs (parentpid) terminates. The function returns an
		/// object, upon whose disposal, the reaper's trip is canceled.
		///
		/// Warning: If the user fails to Dispose() the returned object, this could
		/// result in the death of a process that the user had considered freestanding.
		///
		/// A reaper need not take full responsibility for this feature.  If the calling
		/// process hasn't forked a child (e.g, fork-exec), then the facility's raison
		/// d'etre is defeated.  If the reaper detects that it's being asked to babysit
		/// the wrong process, it should simply fail to babysit that process.  The function
		/// should not throw exceptions in this case.
		/// </summary>
		/// <returns>An IDisposable.  The reaping is cancled when the user disposes
		/// of this object (or its parent parent process - me - dies).</returns>
		IDisposable ReapProcess (int parentpid, int childpid);
	}
}
