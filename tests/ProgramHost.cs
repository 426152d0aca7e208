/*
 * Launches RAATServer.dll under dotnet as a child process with a temporary XDG data folder and a
 * library path into stubs, optionally in its own network namespace. Its stdout and stderr lines go
 * into one list that tests poll by substring. The assembly attribute runs tests one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the real RAATServer as a child process, with its own app data folder and the stand-in manager from stubs/.
sealed class ProgramHost : IDisposable
{
	/// <summary>
	/// FindRoot walks up from the output folder to the first directory holding stubs.
	/// </summary>
	public static readonly string Root = FindRoot(AppContext.BaseDirectory);
	public static readonly string Program = Path.Combine(AppContext.BaseDirectory, "RAATServer.dll");

	readonly Process _p;
	readonly List<string> _lines = new List<string>();
	public string AppData { get; }

	public ProgramHost(string args, string appdata = null, bool color = false, bool ownNetwork = false)
	{
		// Passing an existing appdata folder lets a later host reuse an earlier one's stored
		// state.
		AppData = appdata ?? Directory.CreateTempSubdirectory("raat").FullName;
		// unshare -n starts with loopback down, so the shell brings lo up and then execs dotnet in
		// its place. Pid then names the process inside the namespace, which nsenter needs.
		var psi = ownNetwork
			? new ProcessStartInfo("unshare", new[] { "-n", "sh", "-c", $"ip link set lo up && exec dotnet \"{Program}\" {args}" })
			: new ProcessStartInfo("dotnet", $"\"{Program}\" {args}");
		psi.RedirectStandardOutput = psi.RedirectStandardError = true;
		psi.Environment["XDG_DATA_HOME"] = AppData;
		psi.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs", "raatmanager");
		// NO_COLOR=1 is set unless colour is asked for.
		if (color) psi.Environment.Remove("NO_COLOR"); else psi.Environment["NO_COLOR"] = "1";
		_p = Process.Start(psi);
		// One handler serves both streams. A null Data marks end of stream and is skipped.
		// PulseAll wakes any WaitFor blocked on the list.
		DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
		_p.OutputDataReceived += add;
		_p.ErrorDataReceived += add;
		_p.BeginOutputReadLine();
		_p.BeginErrorReadLine();
	}

	public int Pid => _p.Id;
	public string Log { get { lock (_lines) return string.Join("\n", _lines); } }

	// the first log line that holds text, waiting for it
	public string WaitFor(string text, int seconds = 20)
	{
		var until = DateTime.UtcNow.AddSeconds(seconds);
		lock (_lines) {
			for (int seen = 0; ; seen++) {
				// Monitor.Wait releases the lock while waiting and returns false on timeout, which
				// fails the test with every line seen so far.
				while (seen >= _lines.Count) {
					var left = until - DateTime.UtcNow;
					if (left <= TimeSpan.Zero || !Monitor.Wait(_lines, left)) {
						Assert.Fail($"no line with '{text}' in:\n{string.Join("\n", _lines)}");
					}
				}
				if (_lines[seen].Contains(text)) return _lines[seen];
			}
		}
	}

	public bool Exited(int seconds) => _p.WaitForExit(seconds * 1000);
	public int ExitCode => _p.ExitCode;

	public void Dispose()
	{
		// Kill throws if the process has already exited; that is ignored before waiting.
		try { _p.Kill(); } catch { }
		_p.WaitForExit();
	}

	/// <summary>
	/// Port 0 lets the OS choose a free port, which is released again before returning.
	/// </summary>
	public static int FreePort()
	{
		var l = new TcpListener(IPAddress.Loopback, 0);
		l.Start();
		int port = ((IPEndPoint)l.LocalEndpoint).Port;
		l.Stop();
		return port;
	}

	static string FindRoot(string dir)
	{
		while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
		return dir;
	}
}
