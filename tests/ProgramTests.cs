/*
 * Drives RAATServer from outside by opening TCP references to its RefCountPort, reading its log
 * through ProgramHost.WaitFor, serving stubs/bits with python's http.server and adding an address
 * inside its namespace with nsenter. The assertions cover exit codes, timing and exact log lines.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// RAATServer's jobs (P1-P6), each run from its start as a child process against the stand-ins in stubs/.
public class ProgramTests
{
	/// <summary>
	/// Each open connection counts as one reference, and closing it releases that reference.
	/// </summary>
	static Socket Reference()
	{
		var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		s.Connect(IPAddress.Loopback, Eldelin.RAATServer.RefCountPort);
		return s;
	}

	[Fact]
	public void P1_ExitsZeroWhenTheLastReferenceCloses()
	{
		using var server = new ProgramHost("");
		server.WaitFor("running RAAT__manager");
		using var first = Reference();
		using var second = Reference();
		// The pause lets the server accept both connections, so closing the first one leaves one
		// reference.
		Thread.Sleep(1000); // both accepted
		first.Close();
		Assert.False(server.Exited(2), "exited with a reference still open");
		second.Close();
		Assert.True(server.Exited(5));
		Assert.Equal(0, server.ExitCode);
	}

	[Fact]
	public void P1_SecondCopyExitsAtOnce_NoExitOutlivesTheTenSeconds()
	{
		using var first = new ProgramHost("-noexit");
		// The first copy holds the port. The second is expected to exit 0 within five seconds, and
		// the first must outlast eleven seconds with no references.
		first.WaitFor("running RAAT__manager");
		using var second = new ProgramHost("");
		Assert.True(second.Exited(5), "second copy still running");
		Assert.Equal(0, second.ExitCode);
		Assert.False(first.Exited(11), "-noexit exited without references");
	}

	[Fact]
	public void P1_WithNoReferenceExitsZeroAfterTenSeconds()
	{
		// The clock starts before launch, so start-up time counts; the 9.5 lower bound rules out
		// an early exit.
		var clock = Stopwatch.StartNew();
		using var server = new ProgramHost("");
		Assert.True(server.Exited(20));
		Assert.Equal(0, server.ExitCode);
		Assert.InRange(clock.Elapsed.TotalSeconds, 9.5, 20);
	}

	[Fact]
	public void P2_StartsTheManagerWithTheMachineDetails_KeepsItsUniqueId()
	{
		string appdata, unique_id;
		using (var server = new ProgramHost("-noexit -serviceid=77")) {
			appdata = server.AppData;
			server.WaitFor("running RAAT__manager");
			// /etc/machine-id holds 32 hex digits, which Guid.Parse turns into the hyphenated form
			// the log prints.
			var machine_id = Guid.Parse(File.ReadAllText("/etc/machine-id").Trim());
			Assert.EndsWith($"machine_id   = {machine_id}", server.WaitFor("machine_id   ="));
			Assert.EndsWith("service_id   = 77", server.WaitFor("service_id   ="));
			Assert.EndsWith($"appdata_dir  = {appdata}/RAATServer", server.WaitFor("appdata_dir  ="));
			Assert.EndsWith(System.Runtime.InteropServices.RuntimeInformation.OSDescription, server.WaitFor("os_version   ="));
			// The id is the text after "= " on the unique_id line, reused to check persistence
			// below.
			unique_id = server.WaitFor("unique_id    =").Split("= ")[1];
			server.WaitFor($"created: unique_id={unique_id} machine_id={machine_id}");
		}
		// Same appdata, so the stored unique_id is reused. Without -serviceid the log shows
		// service_id 1.
		using (var again = new ProgramHost("-noexit", appdata)) {
			Assert.EndsWith($"= {unique_id}", again.WaitFor("unique_id    ="));
			Assert.EndsWith("service_id   = 1", again.WaitFor("service_id   ="));
		}
		// A file that does not parse as a UUID makes the next run write a new, valid one.
		File.WriteAllText(Path.Combine(appdata, "RAATServer", "unique_id"), "not a uuid");
		using (var fresh = new ProgramHost("-noexit", appdata)) {
			var fresh_id = fresh.WaitFor("unique_id    =").Split("= ")[1];
			Assert.NotEqual(unique_id, fresh_id);
			Assert.True(Guid.TryParse(fresh_id, out _));
		}
	}

	// P2's failure path and P3: the manager refuses an empty service id; its own ERROR line comes through at
	// its level (red in the default colour log) before the critical line, and the program exits 1.
	[Fact]
	public void P2_P3_RefusedManagerLogsAtItsLevelsAndExitsOne()
	{
		// colour is on so the manager's ERROR line keeps its escape prefix; an empty -serviceid=
		// makes creation fail.
		using var server = new ProgramHost("-serviceid=", color: true);
		Assert.True(server.Exited(15));
		Assert.Equal(1, server.ExitCode);
		Assert.StartsWith("\u001b[31m", server.WaitFor("ERROR [raatmanager] RAAT__manager_new: service_id is missing"));
		Assert.Contains("CRIT  [RAATServer] failed to create manager: RC__STATUS_INVALID_ARGUMENT", server.Log);
		Assert.DoesNotContain("running RAAT__manager", server.Log);
	}

	[Fact]
	public void P3_ManagerLogLinesKeepTheirLevels()
	{
		using var server = new ProgramHost("-noexit");
		server.WaitFor("INFO  [raatmanager] created: unique_id=");
		server.WaitFor("DEBUG [raatmanager] appdata_dir=");
		server.WaitFor("TRACE [raatmanager] listening on 127.0.0.1:");
		server.WaitFor("INFO  [raatmanager] run: started");
	}

	[Fact]
	public void P4_BitsFromTheBitsServiceReachTheManager()
	{
		int port = ProgramHost.FreePort();
		using var bits = Process.Start(new ProcessStartInfo("python3", $"-m http.server {port} --bind 127.0.0.1") {
			WorkingDirectory = Path.Combine(ProgramHost.Root, "stubs", "bits"),
			RedirectStandardError = true, RedirectStandardOutput = true,
		});
		try {
			for (int i = 0; ; i++) {
				// The connect is retried every 100 ms; once i reaches 100 the filter is false and
				// the exception fails the test.
				try { new TcpClient("127.0.0.1", port).Dispose(); break; } catch when (i < 100) { Thread.Sleep(100); }
			}
			using var server = new ProgramHost($"-noexit -bitsurl=http://127.0.0.1:{port}/bits.json");
			server.WaitFor("[bits] got 3 bits");
			// The JSON shows the bits as the manager received them from bits.json.
			server.WaitFor("DEBUG [raatmanager] set_bits: {\"enable_clock_sync\":true,\"max_streams\":4}");
		} finally {
			bits.Kill();
		}
	}

	[Fact]
	public void P5_RegistersDeviceAndServiceWithTheManagersPort_RefreshesAtTenSeconds()
	{
		using var server = new ProgramHost("-noexit");
		// The manager's port is the text after the last colon of its listening line, and the
		// service URL must carry it.
		string port = server.WaitFor("listening on 127.0.0.1:").Split(':')[^1];
		string unique_id = server.WaitFor("unique_id    =").Split("= ")[1];
		var device = server.WaitFor("[ServiceManager] registered device");
		Assert.Contains($"\"id\":\"raatserver/{unique_id}\"", device);
		Assert.Contains("\"product\":\"RAATServer\"", device);
		var service = server.WaitFor("[ServiceManager] registered service");
		// The URL keeps the literal __LOCALADDR__ host, with the manager's own port.
		Assert.Contains($"\"deviceId\":\"raatserver/{unique_id}\",\"type\":\"com.torvolix.raatserver.tcp\",\"urls\":[\"tcp://__LOCALADDR__:{port}\"]", service);
		Assert.Contains("\"props\":{\"raatVersion\":\"1.1.39\",\"protocolVersion\":5,\"configVersion\":3}", service);
		// The refresh is expected at ten seconds and triggers both refresh_devices and
		// refresh_discovery with network_change=0.
		server.WaitFor("refreshing @ 10s");
		server.WaitFor("[raatmanager] refresh_devices");
		server.WaitFor("[raatmanager] refresh_discovery: network_change=0");
	}

	[Fact]
	public void P6_NetworkChangeRefreshesDiscoveryAndDevices()
	{
		// ownNetwork isolates the address change below from the host's interfaces.
		using var server = new ProgramHost("-noexit", ownNetwork: true);
		server.WaitFor("running RAAT__manager");
		Thread.Sleep(500);
		Process.Start("nsenter", $"-t {server.Pid} -n ip addr add 127.0.0.2/8 dev lo").WaitForExit();
		server.WaitFor("network reachability changed, refreshing discovery");
		server.WaitFor("[raatmanager] refresh_discovery: network_change=1");
		server.WaitFor("[raatmanager] refresh_devices");
	}
}
