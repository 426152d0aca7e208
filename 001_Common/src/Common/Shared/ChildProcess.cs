using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Text;
using System.IO;
using Base;

namespace Base
{
	/// <summary>
	/// State enum for child process. Knowledge of this enum shouldn't be
	/// necessary. This value is used whey psoting the complex exceptions that
	/// may get thrown as a result of misusing the ChildProcess class.
	/// </summary>
	internal enum ChildProcessState
	{
		///	State set after process is instantiated, before Start()
		Init,
		///	State set after process is Start()ed
		Running,
		/// State set after underlying child process terminates
		Done,
		/// State for disposed child processes. All operations on a child process
		/// after state is set to disposed result in an exception
		Disposed
	}

	/// <summary>
	/// Exception thrown from ChildProcess methods when an operation can't be
	/// completed based on the current state of the ChildProcess object.
	///
	/// For example, ChildProcess.ExitCode can't be called unless the process has
	/// already exited.
	/// </summary>
	public class ChildProcessInvalidStateException:InvalidOperationException
	{
		/// <summary>
		/// Builds a message such as "ChildProcess in state Init. Valid states for this operation:
		/// Running Done ", which ends with a trailing space.
		/// </summary>
		internal ChildProcessInvalidStateException (ChildProcessState[] validstates, ChildProcessState processstate)
			: base (_BuildMessage (validstates, processstate))
		{
		}

		private static string _BuildMessage (
			ChildProcessState[] validstates,
			ChildProcessState processstate
		)
		{
			StringBuilder message =
				new StringBuilder ("ChildProcess in state " + processstate.ToString () + ". Valid states for this operation: ");
			foreach (ChildProcessState s in validstates) {
				message.Append (s.ToString () + " ");
			}
			return message.ToString ();
		}
	}

	/// <summary>
	/// Holds config for a child process. The interface is a direct subset of .NET's ChildProcess.ChildProcessStartInfo
	///
	/// Illegal options are provided, but throw run-time exceptions at Start() time
	/// </summary>
	public class ChildProcessStartInfo
	{
		private string _filename;
		private string _arguments;
		private string _workingdirectory;
		private bool _enableprocessreaper;

		private bool _redirectstderr;
		private bool _redirectstdout;
		private bool _redirectstdin;

		// A ChildProcessStartInfo is locked once it's assigned to a ChildProcess and
		// ChildProcess.Start is called. This prevents users from changing the config
		// of already-running child procsses.
		//
		// Note that this is thread-safe. Users will avoid messing around with different
		// ChildProcessStartInfo objects from different threads, but ChildProcess objects
		// are not thread-safe since users can't synchronize against their calls to Start()
		private bool _islocked;

		/// <summary>
		/// Getters read without the lock. Setters throw InvalidOperationException once Lock() has
		/// run.
		/// </summary>
		public string FileName {
			get { return _filename; }
			set {
				lock (this._lock) {
					this._CheckLock ();
					this._filename = value;
				}
			}
		}
		public string Arguments {
			get { return _arguments; }
			set {
				lock (this._lock) {
					this._CheckLock ();
					this._arguments = value;
				}
			}
		}
		public string WorkingDirectory {
			get { return _workingdirectory; }
			set {
				lock (this._lock) {
					this._CheckLock ();
					this._workingdirectory = value;
				}
			}
		}

		public bool EnableProcessReaper {
			get { return _enableprocessreaper; }
			set {
				lock (this._lock) {
					this._CheckLock ();
					this._enableprocessreaper = value;
				}
			}
		}

		public bool RedirectStandardError {
			get { return _redirectstderr; }
			set {
				lock (this._lock) {
					this._CheckLock ();
					this._redirectstderr = value;
				}
			}
		}
		public bool RedirectStandardOutput {
			get { return _redirectstdout; }
			set {
				lock (this._lock) {
					this._CheckLock ();
					this._redirectstdout = value;
				}
			}
		}
		public bool RedirectStandardInput {
			get { return _redirectstdin; }
			set {
				lock (this._lock) {
					this._CheckLock ();
					this._redirectstdin = value;
				}
			}
		}

		/// <summary>
		/// This is fixed at false. Assigning false does nothing and assigning true throws, so code
		/// written against Process.StartInfo still compiles.
		/// </summary>
		public bool UseShellExecute {
			get { return false; }
			set {
				if (value == true)
					throw new ArgumentException ("ChildProcess doesn't support UseShellExecute=true");
			}
		}

		/// <summary>
		/// This is fixed at true. Assigning true does nothing and assigning false throws.
		/// </summary>
		public bool CreateNoWindow {
			get { return true; }
			set {
				if (value != true)
					throw new ArgumentException ("ChildProcess doesn't support CreateNoWindow=false");
			}
		}

		private object _lock = new Object ();

		/// <summary>
		/// Called from setters that already hold _lock. Monitor locks are reentrant, so taking it
		/// again here does not deadlock.
		/// </summary>
		private void _CheckLock ()
		{
			lock (this._lock) {
				if (_islocked)
					throw new InvalidOperationException ("Attempted to change StartInfo after ChildProcess was started");
			}
		}

		internal void Lock ()
		{
			lock (this._lock) {
				_islocked = true;
			}
		}
	}

	/// <summary>
	/// Base implementation for Start(), WaitForExit(), Dispose().
	/// </summary>
	public abstract class ChildProcessBase:IDisposable
	{
		/// <summary>
		/// Guards _state. Every transition Init -&gt; Running -&gt; Done -&gt; Disposed happens
		/// under this lock.
		/// </summary>
		private object _lock = new Object ();

		private ChildProcessState _state;
		private ChildProcessStartInfo _startinfo = new ChildProcessStartInfo ();

		protected abstract void WaitForExitImp ();
		protected abstract void StartImp (string binarypath);
		protected abstract string ResolveImp (string path);
		protected abstract void KillImp ();
		protected abstract void TerminateImp ();
		protected abstract void DisposeImp ();

		protected abstract Stream StandardOutputImp { get; }

		protected abstract Stream StandardInputImp { get; }

		protected abstract Stream StandardErrorImp { get; }

		protected abstract int ExitCodeImp { get; }
		protected abstract bool HasExitedImp { get; }

		/// <summary>
		/// Disposed always throws ObjectDisposedException, even if it were listed in states. Any
		/// other state not listed throws InvalidOperationException.
		/// </summary>
		private void _CheckState (params ChildProcessState[] states)
		{
			if (_state == ChildProcessState.Disposed) {
				throw new ObjectDisposedException ("Attempted to manipulate disposed ChildProcess", (Exception)null);
			}
			foreach (ChildProcessState s in states) {
				if (_state == s)
					return;
			}
			throw new InvalidOperationException ("Invalid state (" + _state.ToString () + ") for this operation");
		}

		public ChildProcessStartInfo StartInfo {
			get { return _startinfo; }
			set {
				lock (this._lock) {
					this._CheckState (ChildProcessState.Init);
					this._startinfo = value;
				}
			}
		}

		public void Start ()
		{
			lock (this._lock) {
				// FileName is checked before the state, so a null FileName throws
				// ArgumentException even on a started or disposed object.
				if (StartInfo.FileName == null) {
					throw new ArgumentException ("ChildProcess.StartInfo.FileName must be set");
				}
				this._CheckState (ChildProcessState.Init);
				// StartInfo is locked before the path is resolved. If the executable isn't found,
				// the state stays Init but StartInfo can no longer be changed.
				_startinfo.Lock ();

				// ResolveImp may return null. File.Exists(null) returns false, so an unresolved
				// name ends in the ArgumentException below.
				string resolvedpath = this.ResolveImp(StartInfo.FileName);
				if (!System.IO.File.Exists(resolvedpath)) {
					throw new ArgumentException ("Executable '" + StartInfo.FileName + "' doesn't exist");
				}
				this.StartImp (resolvedpath);
				_state = ChildProcessState.Running;
			}
		}

		public void Terminate ()
		{
			lock (this._lock) {
				// Done is allowed, so terminating twice is not an error. The state becomes Done
				// before TerminateImp runs, so ExitCode is readable afterwards.
				this._CheckState (ChildProcessState.Running, ChildProcessState.Done);
				_state = ChildProcessState.Done;
				TerminateImp ();
			}
		}

		public void Kill ()
		{
			lock (this._lock) {
				this._CheckState (ChildProcessState.Running, ChildProcessState.Done);
				_state = ChildProcessState.Done;
				KillImp ();
			}
		}

		public Stream StandardInput {
			get {
				lock (this._lock) {
					// Streams are only available while Running. Once HasExited or WaitForExit has
					// moved the state to Done, these getters throw.
					this._CheckState (ChildProcessState.Running);
					if (!StartInfo.RedirectStandardInput) {
						throw new InvalidOperationException ("Standard Input was not redirected for this ChildProcess");
					}
					return this.StandardInputImp;
				}
			}
		}

		public Stream StandardError {
			get {
				lock (this._lock) {
					this._CheckState (ChildProcessState.Running);
					if (!StartInfo.RedirectStandardError) {
						throw new InvalidOperationException ("Standard Error was not redirected for this ChildProcess");
					}
					return this.StandardErrorImp;
				}
			}
		}

		public Stream StandardOutput {
			get {
				lock (this._lock) {
					this._CheckState (ChildProcessState.Running);
					if (!StartInfo.RedirectStandardOutput) {
						throw new InvalidOperationException ("Standard Output was not redirected for this ChildProcess");
					}
					return this.StandardOutputImp;
				}
			}
		}

		/// <summary>
		/// Returns whether the child process has exited.
		///
		/// This is indirectly synchronized against the Thread that that is waiting
		/// on the child process.
		/// </summary>
		public bool HasExited {
			get {
				lock (this._lock) {
					// Init returns false without touching the implementation, which has no process
					// yet.
					this._CheckState (ChildProcessState.Running, ChildProcessState.Init, ChildProcessState.Done);
					if (_state == ChildProcessState.Init)
						return false;
					bool exited = this.HasExitedImp;
					// Moving to Done here is what makes ExitCode readable after polling.
					if ((exited == true) && (_state == ChildProcessState.Running)) {
						_state = ChildProcessState.Done;
					}
					return exited;
				}
			}
		}

		public int ExitCode {
			get {
				lock (this._lock) {
					// Requires Done. Call WaitForExit, Kill or Terminate first, or wait until
					// HasExited has returned true.
					this._CheckState (ChildProcessState.Done);
					return this.ExitCodeImp;
				}
			}
		}

		public void Dispose ()
		{
			lock (this._lock) {
				// A second Dispose is a no-op rather than an ObjectDisposedException.
				if (_state == ChildProcessState.Disposed)
					return;
				this.DisposeImp ();
				_state = ChildProcessState.Disposed;
			}
		}

		public void WaitForExit ()
		{
			// The lock is released before the blocking wait so that Kill, HasExited or Dispose can
			// run from other threads while this one waits.
			lock (this._lock) {
				this._CheckState (ChildProcessState.Done, ChildProcessState.Running);
				if (_state == ChildProcessState.Done)
					return;
			}

			this.WaitForExitImp ();

			// Another thread may have moved the state to Done or Disposed during the wait. Only
			// Running is advanced, so Disposed is never overwritten.
			lock (this._lock) {
				if (_state == ChildProcessState.Running) {
					_state = ChildProcessState.Done;
				}
			}
		}
	}

	public class DotNetChildProcess:ChildProcessBase
	{
		private IDisposable _reaper;

		private Process _p;

		/// <summary>
		/// An existing name relative to the current directory wins first. Otherwise PATH entries
		/// are tried in order and empty entries are skipped. For example, "ls" with PATH
		/// "/usr/bin:/bin" checks ./ls, then /usr/bin/ls, then /bin/ls. No extension is appended,
		/// and null is returned when nothing matches.
		/// </summary>
		protected override string ResolveImp (string filename)
		{
			// If the file exists in the current path, then we're done. The user gave us a fully qualified path.
			FileInfo fi = new FileInfo (filename);
			if (fi.Exists) {
				return fi.FullName;
			}

			// At this point, I should try to resolve the path in the list of directories
			// from the PATH environment profile.

			List<string> dirs = new List<string> ();
			String PATH = Environment.GetEnvironmentVariable ("PATH");
			if (PATH != null) {
				foreach (string p in PATH.Split(new char[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries)) {
					dirs.Add (p);
				}
			}

			foreach (string d in dirs) {
				fi = new FileInfo (Path.Combine (d, filename));
				if (fi.Exists) {
					return fi.FullName;
				}
			}
			return null;
		}

		protected override void StartImp (string filename)
		{
			_p = new Process ();
			_p.StartInfo.FileName = filename;
			if (StartInfo.Arguments != null) {
				_p.StartInfo.Arguments = StartInfo.Arguments;
			}

			if (StartInfo.WorkingDirectory != null) {
				_p.StartInfo.WorkingDirectory = StartInfo.WorkingDirectory;
			}

			_p.StartInfo.CreateNoWindow = true;
			_p.StartInfo.UseShellExecute = false;
			_p.StartInfo.RedirectStandardError = StartInfo.RedirectStandardError;
			_p.StartInfo.RedirectStandardInput = StartInfo.RedirectStandardInput;
			_p.StartInfo.RedirectStandardOutput = StartInfo.RedirectStandardOutput;
			_p.Start ();

			// The reaper is registered only after Start so the child pid exists. Sharing
			// _reaperlock with _KillReaper keeps registration and cancellation from interleaving.
			lock (_reaperlock) {
				if (StartInfo.EnableProcessReaper) {
					if (ChildProcess.ProcessReaper != null) {
						_reaper = ChildProcess.ProcessReaper.ReapProcess (Process.GetCurrentProcess ().Id, _p.Id);
					}
					else {
						Log.WriteError ("Warning: process reaping was requested but no process reaper is configured");
					}
				}
			}
		}

		protected override void WaitForExitImp ()
		{
			// Reads _p into a local before the null check. Exceptions from the wait are swallowed,
			// and the reaper is cancelled regardless once the wait returns or fails.
			Process p = _p;
			if (p != null) {
				try {
					p.WaitForExit ();
				}
				catch {
				}
			}
			_KillReaper ();
		}

		protected override bool HasExitedImp {
			get {
				return _p.HasExited;
			}
		}

		protected override void TerminateImp ()
		{
			// Waiting after Kill ensures the child has exited before the reaper is cancelled.
			// Exceptions from an already-exited process are swallowed.
			try {
				_p.Kill ();
				_p.WaitForExit ();
			}
			catch {
			}
			this._KillReaper ();
		}

		protected override void KillImp ()
		{
			try {
				_p.Kill ();
				_p.WaitForExit ();
			}
			catch {
			}
			this._KillReaper ();
		}

		protected override Stream StandardOutputImp {
			get { return _p.StandardOutput.BaseStream; }
		}

		protected override Stream StandardInputImp {
			get { return _p.StandardInput.BaseStream; }
		}

		protected override Stream StandardErrorImp {
			get { return _p.StandardError.BaseStream; }
		}

		protected override int ExitCodeImp {
			get { return _p.ExitCode; }
		}

		protected override void DisposeImp ()
		{
			// _p is null if Start never reached StartImp, in which case only the reaper is cleaned
			// up. Otherwise the child is killed before the Process object is disposed.
			if (_p != null) {
				this.KillImp ();
				try {
					_p.Dispose ();
				}
				catch {
				}
			}
			_KillReaper ();
		}

		private object _reaperlock = new Object ();

		private void _KillReaper ()
		{
			lock (_reaperlock) {
				if (_reaper != null) {
					try {
						_reaper.Dispose ();
					}
					catch {
					}
					_reaper = null;
				}
			}
		}

	}

	/// <summary>
	/// A ChildProcess is a child process, using an interface similar to .NET's
	/// Process object.
	/// </summary>
	/// <remarks>
	/// .NET's Process class has a number of shortcomings.
	///
	/// 1) Process.WaitForExit(<timeout>) has bad semantics at timeout when I want
	///    non-blocking polling for process exit.
	/// 2) Child processes sometime fail to exit gracefully
	/// 3) No child processes reaped when the parent crashes or execs or
	///    whatever. Parent must explicitly call some distasteful deconstructor.
	///
	/// This cures that situation.
	/// </remarks>
	public class ChildProcess:IDisposable
	{
		private readonly ChildProcessBase _imp;

		/// <summary>
		/// All instances of ChildProcess can be guarded by a process reaper
		/// </summary>
		public static IProcessReaper ProcessReaper { get; set; }
		public static bool UseUnixChildProcess { get; set; }

		/// <summary>
		/// Creates a new ChildProcess object.
		/// </summary>
		public ChildProcess ()
		{
			// Every instance is backed by DotNetChildProcess, and state checks happen in
			// ChildProcessBase.
			_imp = new DotNetChildProcess ();
		}

		/// <summary>
		/// Transitions child process to a running state. StartInfo must have
		/// been set to reasonable values for this call not to throw an exception.
		///
		/// Child Process must be in an "inited" state to call this method. This
		/// enforced by throwing an exception when Start is called against a process
		/// that has already been started.
		/// </summary>
		public void Start ()
		{
			_imp.Start ();
		}

		/// <summary>
		/// Ensures that child process has terminated.
		///
		/// *** The object is still live and can be polled for exitcodes and what-not.
		/// </summary>
		public void Terminate ()
		{
			_imp.Terminate ();
		}

		/// <summary>
		/// Kills the underlying process; behaves like Terminate().
		/// </summary>
		public void Kill ()
		{
			_imp.Kill ();
		}

		/// <summary>
		/// Release any resources held by this object and kill the subprocess if it is still running.
		/// </summary>
		public void Dispose ()
		{
			_imp.Dispose ();
		}

		/// <summary>
		/// Blocks and waits for the underlying process to exit, then cancels
		/// any process reaper that guards it.
		///</summary>
		public void WaitForExit ()
		{
			_imp.WaitForExit ();
		}

		/// <summary>
		/// Update the start configuration of this ChildProcess
		/// </summary>
		public ChildProcessStartInfo StartInfo {
			get {
				return _imp.StartInfo;
			}
			set {
				_imp.StartInfo = value;
			}
		}

		public Stream StandardInput {
			get { return _imp.StandardInput; }
		}

		public Stream StandardError {
			get { return _imp.StandardError; }
		}

		public Stream StandardOutput {
			get { return _imp.StandardOutput; }
		}

		public bool HasExited {
			get { return _imp.HasExited; }
		}

		public int ExitCode {
			get { return _imp.ExitCode; }
		}
	}
}
