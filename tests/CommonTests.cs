/*
 * Each test exercises one Common utility: sRGB conversion, the thread pool wrapper, trace and stat
 * timers, pooled byte buffers and their streams, CRC64, CSV parsing, a lock-free queue, a bounded
 * scheduler and a synchronization context, localisation, JSON, child processes, long-path file
 * calls, Unix calls and the Windows version name. Tests that check log output call TestLog.Install
 * first, then use TestLog.WaitFor, which returns a logged line holding the given text, because
 * workers write their lines asynchronously. The tests that switch on ThreadUtil.DebugMode or the
 * PT and ST timers switch them off again in finally blocks, so other tests in the same process see
 * them off.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Base;
using Base.IO;
using Xunit;

// Common's jobs L1-L7, L9, L10, L12-L16.
public class CommonTests
{
	[Fact]
	public void L1_ColorUtils_ConvertsBetweenSrgbAndLinear()
	{
		// Above the linear segment the sRGB curve is ((c + 0.055) / 1.055)^2.4, so 0.5 gives
		// 0.52607^2.4 ≈ 0.2140.
		Assert.Equal(0.2140, ColorUtils.SrgbToLinear(0.5), 4);
		Assert.Equal(0.5, ColorUtils.LinearToSrgb(ColorUtils.SrgbToLinear(0.5)), 6);
		// Small values lie on the linear segment of the curve, so 0.02 only divides by 12.92, and
		// the check holds to nine places.
		Assert.Equal(0.02 / 12.92, ColorUtils.SrgbToLinear(0.02), 9);
		// The inverse of the same linear segment: 0.001 maps to 0.01292.
		Assert.Equal(12.92 * 0.001, ColorUtils.LinearToSrgb(0.001), 9);
		// Out-of-range input is clamped to 0 and 1 rather than run through the power curve.
		Assert.Equal(0.0, ColorUtils.LinearToSrgb(-1));
		Assert.Equal(1.0, ColorUtils.LinearToSrgb(2));
		Assert.Equal(0.2140f, ColorUtils.SrgbToLinearF(0.5f), 4);
		// The float round trip is only held to five places, one fewer than the double one, because
		// single precision is coarser.
		Assert.Equal(0.5f, ColorUtils.LinearToSrgbF(ColorUtils.SrgbToLinearF(0.5f)), 5);
		Assert.Equal(0f, ColorUtils.LinearToSrgbF(-1f));
		Assert.Equal(1f, ColorUtils.LinearToSrgbF(2f));
	}

	[Fact]
	public void L2_ThreadUtil_RunsWorkItems_DebugModeDumpsWhatRuns()
	{
		// The log is installed before DebugMode is set, so the dump's lines are captured.
		TestLog.Install();
		var done = new CountdownEvent(3);
		var args = new ConcurrentBag<object>();
		var release = new ManualResetEventSlim();
		// With DebugMode on, DumpDebugStats lists each running item by its name and state, which
		// the asserts below look for.
		ThreadUtil.DebugMode = true;
		try {
			ThreadUtil.QueueUserWorkItem(o => { args.Add(o); done.Signal(); }, (object)"arg", "named");
			// This item blocks on release, so it is still running when the dump is taken and
			// yields the "Name: blocked-item" and "State: Running" lines.
			ThreadUtil.QueueUserWorkItem(o => { release.Wait(); done.Signal(); }, "blocked-item");
			// The long-running item records its thread's name; the expected "LongWorker
			// 'slow-one':" shows it gets its own thread named after the item.
			ThreadUtil.QueueUserWorkItemLongRunning(o => { args.Add(o); args.Add(Thread.CurrentThread.Name); done.Signal(); }, (object)"long", "slow-one");
			// The 200 ms pause lets all three items start before the dump is written.
			Thread.Sleep(200);
			ThreadUtil.DumpDebugStats();
			TestLog.WaitFor("Name: blocked-item");
			Assert.Contains("State: Running", TestLog.WaitFor("State: Running"));
			// GetStackTrace, called on the test thread, must include this test method's frame.
			Assert.Contains("L2_ThreadUtil_RunsWorkItems", ThreadUtil.GetStackTrace());
		} finally {
			// release is set in finally so the blocked item ends even if an assert fails;
			// otherwise it would hold a pool thread and done.Wait would time out.
			release.Set();
			ThreadUtil.DebugMode = false;
		}
		Assert.True(done.Wait(5000));
		// The arguments are sorted because the workers finish in any order.
		Assert.Equal(new object[] { "arg", "long", "LongWorker 'slow-one':" }, args.OrderBy(x => x));
		// Turning DebugMode off writes this line.
		TestLog.WaitFor("Threadpool debugging is disabled");

		// items queued at once while workers are idle each get a thread: all 20 run together
		var together = new CountdownEvent(20);
		var met = new ConcurrentBag<bool>();
		// Each item signals, then waits up to 3 s for all 20 to have signalled; a false in met
		// means some item could not start while the others were waiting, so the pool did not give
		// every item a thread.
		for (int i = 0; i < 20; i++) ThreadUtil.QueueUserWorkItem(o => { together.Signal(); met.Add(together.Wait(3000)); });
		while (met.Count < 20) Thread.Sleep(10);
		Assert.DoesNotContain(false, met);
	}

	[Fact]
	public void L3_PT_NestsTraces_ST_WritesStatTimers()
	{
		TestLog.Install();
		// PTST.Start and PTST.End drive a PT trace and an ST stat timer under one name, so both
		// switches are needed.
		PT.Enabled = ST.Enabled = true;
		try {
			PTST.Start("pt-outer");
			PT.Start("pt-inner");
			PT.End();
			PTST.End("pt-outer");
			var trace = TestLog.WaitFor("PT END   pt-outer");
			var lines = TestLog.Text.Split('\n');
			// The nested trace is indented four spaces, one level, and its start line is followed
			// by 72 spaces of padding.
			Assert.Contains(lines, l => l.EndsWith("    PT START pt-inner" + new string(' ', 80 - 8)));
			// The inner end line sits at the same indentation and ends with the elapsed time.
			Assert.Contains(lines, l => l.Contains("    PT END   pt-inner") && l.EndsWith("ms"));
			Assert.Matches(@"pt-outer +\d+ms$", trace);
			TestLog.WaitFor("--[ stat timers ]", 20);
			// The stat timer line carries the DEBUG level, the name, then exactly 33 spaces before
			// the milliseconds.
			Assert.Matches(@"DEBUG pt-outer {33}\d+ms", TestLog.WaitFor("DEBUG pt-outer "));
			// an unmatched End, or a Restart, on a thread with no trace yet
			Exception thrown = null;
			// A new thread has no trace yet; the exception is caught and handed back because an
			// assert on another thread would not be reported by the test.
			var fresh = new Thread(() => { try { PT.End(); PT.Restart("pt-fresh"); PT.End(); } catch (Exception e) { thrown = e; } });
			fresh.Start();
			fresh.Join();
			Assert.Null(thrown);
		} finally {
			// The switches go off in finally so other tests see the timers disabled.
			PT.Enabled = ST.Enabled = false;
		}
	}

	[Fact]
	public async Task L4_ByteBuffer_PoolsRetainsAndConverts()
	{
		// A request for 10000 bytes gets a 16384-byte array; the test pins that size class.
		var big = ByteBuffer.Get(10000);
		var data = big.Data;
		Assert.Equal(16384, data.Length);
		// Retain returns the same buffer and adds a reference, so two Release calls are needed
		// before it goes back to the pool.
		Assert.Same(big, big.Retain());
		big.Release();
		big.Release();
		// A request that falls in the same 16384 size class receives that very array again.
		Assert.Same(data, ByteBuffer.Get(9000).Data);

		var bytes = Encoding.UTF8.GetBytes("bytebuffer");
		using (var stream = new ByteBufferStream()) {
			stream.Write(bytes, 0, bytes.Length);
			// Seeking 6 back from the end of 10 bytes lands at position 4, so a 10-byte read
			// returns only 6.
			stream.Seek(-6, SeekOrigin.End);
			var tail = new byte[10];
			Assert.Equal(6, stream.Read(tail, 0, 10));
			Assert.Equal("buffer", Encoding.UTF8.GetString(tail, 0, 6));
			// Seeking past the end is refused with ArgumentException.
			Assert.Throws<ArgumentException>(() => stream.Seek(1, SeekOrigin.End));
			Assert.Equal("bytebuffer", stream.Buffer.ToString(Encoding.UTF8));
			// Clone gives a stream whose buffer holds the same bytes.
			Assert.Equal(bytes, stream.Clone().Buffer.ToArray());
		}

		var path = Path.GetTempFileName();
		ByteBuffer.Get(bytes).WriteToFile(path);
		Assert.Equal(bytes, ByteBuffer.FromFile(path).ToArray());
		// Reading an unseekable stream must go forward to its end, without asking for Length or
		// Position.
		Assert.Equal(bytes, ByteBuffer.FromStream(new UnseekableStream(bytes)).ToArray());
		Assert.Equal(bytes, (await ByteBuffer.FromStreamAsync(new UnseekableStream(bytes), default)).ToArray());
		// The text is ASCII, so each char cast back to a byte equals the original byte.
		Assert.Equal(bytes, new StreamReader(ByteBuffer.Get(bytes).ToStream()).ReadToEnd().Select(c => (byte)c));
		// a seekable stream part-way through gives what is left
		var positioned = new MemoryStream(bytes) { Position = 4 };
		// Position 4 of "bytebuffer" leaves "buffer".
		Assert.Equal(bytes.Skip(4), ByteBuffer.FromStream(positioned).ToArray());
		// The synchronous read consumed the stream, so it is rewound before the async read.
		positioned.Position = 4;
		Assert.Equal(bytes.Skip(4), (await ByteBuffer.FromStreamAsync(positioned, default)).ToArray());
		// the stream of a pooled buffer that was dropped keeps its data when the pool hands out buffers again
		var pooled = Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray();
		// After the helper returns, only the stream refers to the pooled buffer; the forced
		// collection runs any finalizer, and filling the next pooled 200000-byte array with 0xff
		// would show up in the stream if it shared that array.
		var kept = StreamOfDroppedBuffer(pooled);
		GC.Collect();
		GC.WaitForPendingFinalizers();
		Array.Fill(ByteBuffer.Get(200000).Data, (byte)0xff);
		Assert.Equal(pooled, ByteBuffer.FromStream(kept).ToArray());
	}

	/// <summary>
	/// NoInlining keeps the buffer's local in the helper's own frame, so no reference to it
	/// survives in the test method.
	/// </summary>
	[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	static Stream StreamOfDroppedBuffer(byte[] bytes)
	{
		var buffer = ByteBuffer.Get(bytes.Length);
		Buffer.BlockCopy(bytes, 0, buffer.Data, 0, bytes.Length);
		return buffer.ToStream();
	}

	// a stream that can't seek, as a network stream
	internal class UnseekableStream : MemoryStream
	{
		/// <summary>
		/// CanSeek is false and setting Position throws, so code under test must read forward only;
		/// EasyHttpTests uses this class too.
		/// </summary>
		public UnseekableStream(byte[] b) : base(b) { }
		public override bool CanSeek => false;
		public override long Position { get => base.Position; set => throw new NotSupportedException(); }
	}

	[Fact]
	public void L5_CRC64_ComputesTheJonesChecksum()
	{
		var check = Encoding.ASCII.GetBytes("123456789");
		// The expected value is this CRC-64's result for the nine ASCII bytes "123456789".
		Assert.Equal(0xe9c6d914c4b8d9caUL, CRC64.Compute(check));
		Assert.Equal(0xe9c6d914c4b8d9caUL, CRC64.Compute(ByteBuffer.Get(check)));
		// Passing an earlier CRC as the seed continues it: the first 4 bytes, then the remaining
		// 5, give the whole-input value.
		Assert.Equal(0xe9c6d914c4b8d9caUL, CRC64.Compute(CRC64.Compute(check, 0, 4), check, 4, 5));
		Assert.Equal(CRC64.Compute(check, 2, 3), CRC64.Compute(Encoding.ASCII.GetBytes("345")));
		// The ref overloads update crc in place; starting from 0 is the same as having no earlier
		// data.
		ulong crc = 0;
		CRC64.Compute(ref crc, check, 0, 4);
		CRC64.Compute(ref crc, ByteBuffer.Get(Encoding.ASCII.GetBytes("5678")));
		CRC64.Compute(ref crc, Encoding.ASCII.GetBytes("9"));
		Assert.Equal(0xe9c6d914c4b8d9caUL, crc);
		// The seeded overloads for a byte array and for a ByteBuffer must agree.
		Assert.Equal(CRC64.Compute(crc, check), CRC64.Compute(crc, ByteBuffer.Get(check)));
	}

	[Fact]
	public void L6_CSVParser_ParsesQuotesAndEscapes()
	{
		// The input covers a quoted comma, doubled quotes, a backslash-escaped comma outside
		// quotes, an empty field, a quoted newline, a backslash kept as text when not before a
		// comma, and a quoted run followed by text, which keeps its quotes.
		const string csv = "a,\"b,c\",\"say \"\"hi\"\"\"\n1\\,5,,\"two\nlines\"\nx\\y,\"q\"z,last";
		var expected = new[] {
			new[] { "a", "b,c", "say \"hi\"" },
			new[] { "1,5", "", "two\nlines" },
			new[] { "x\\y", "\"q\"z", "last" },
		};
		Assert.Equal(expected, CSVParser.Parse(new StringReader(csv)));
		// The same rows must come from a TextReader, a UTF-8 stream and a file path.
		Assert.Equal(expected, CSVParser.Parse(new MemoryStream(Encoding.UTF8.GetBytes(csv))));
		var path = Path.GetTempFileName();
		File.WriteAllText(path, csv);
		Assert.Equal(expected, CSVParser.Parse(path));
		// CRLF line ends and a trailing line break produce no extra empty row.
		Assert.Equal(new[] { new[] { "a", "b" }, new[] { "c", "d" } }, CSVParser.Parse(new StringReader("a,\"b\"\r\nc,d\r\n")));
	}

	[Fact]
	public void L7_LockFreeQueue_KeepsOrderAcrossThreads()
	{
		var q = new LockFreeQueue<int>();
		// Dequeue on an empty queue returns false rather than throwing.
		Assert.False(q.Dequeue(out _));
		// Four producers each enqueue 1000 values tagged t*1000+i, so a value's producer is
		// value/1000.
		Parallel.For(0, 4, t => { for (int i = 0; i < 1000; i++) q.Enqueue(t * 1000 + i); });
		var seen = new List<int>();
		while (q.Dequeue(out var x)) seen.Add(x);
		// Every value arrives exactly once: nothing is lost or duplicated.
		Assert.Equal(Enumerable.Range(0, 4000), seen.OrderBy(x => x));
		// Each producer's own values come out in the order it enqueued them.
		for (int t = 0; t < 4; t++) Assert.Equal(seen.Where(x => x / 1000 == t).OrderBy(x => x), seen.Where(x => x / 1000 == t));
		q.Enqueue(7);
		Assert.Equal(7, q.Dequeue());
		// The value-returning Dequeue gives default(int), 0, on an empty queue.
		Assert.Equal(0, q.Dequeue());
	}

	[Fact]
	public void L9_ParallelWorkScheduler_RunsAtMostN_SyncContextSendWaits()
	{
		// three rounds of three jobs: each job waits for its round to be running together
		var scheduler = new ParallelWorkScheduler(3);
		// running counts jobs in flight and most keeps the peak; the lock makes the
		// read-compare-write of most atomic.
		int running = 0, most = 0;
		var done = new CountdownEvent(9);
		var rounds = new[] { new CountdownEvent(3), new CountdownEvent(3), new CountdownEvent(3) };
		var met = new ConcurrentBag<bool>();
		for (int i = 0; i < 9; i++) {
			// Jobs 0-2 share round 0, 3-5 round 1 and 6-8 round 2.
			var round = rounds[i / 3];
			scheduler.Enqueue(() => {
				int now = Interlocked.Increment(ref running);
				lock (done) most = Math.Max(most, now);
				round.Signal();
				// Wait is true only if all three jobs of a round run at once, which a limit below
				// 3 would prevent.
				met.Add(round.Wait(3000));
				Thread.Sleep(50);
				Interlocked.Decrement(ref running);
				done.Signal();
			});
		}
		Assert.True(done.Wait(15000));
		// A peak of exactly 3 shows the limit is reached but never passed.
		Assert.Equal(3, most);
		Assert.DoesNotContain(false, met);

		// This context dispatches each callback on a new thread after 100 ms.
		var context = new CustomSynchronizationContext((cb, state) => new Thread(() => { Thread.Sleep(100); cb(state); }).Start());
		var ran = new ManualResetEventSlim();
		context.Send(s => ran.Set(), null);
		// Send blocks until the callback has run on the other thread, so ran is already set.
		Assert.True(ran.IsSet);
		ran.Reset();
		context.Post(s => ran.Set(), null);
		// Post returns before the 100 ms delay has passed, so ran is not yet set.
		Assert.False(ran.IsSet);
		Assert.True(ran.Wait(5000));

		// a callback that throws: Send returns, and throws it
		var pooled = new CustomSynchronizationContext((cb, state) => Task.Run(() => cb(state)));
		// Send rethrows the callback's exception; running it in a task wraps it, so Wait throws an
		// AggregateException whose inner exception is the original.
		var failing = Task.Run(() => pooled.Send(s => throw new InvalidOperationException("in callback"), null));
		var thrown = Assert.Throws<AggregateException>(() => failing.Wait(5000));
		Assert.Equal("in callback", thrown.InnerException.Message);
	}

	[Fact]
	public void L10_LocalizationDict_TranslatesEachCategoryFromTheShippedFile()
	{
		var dict = new LocalizationDict();
		var loaded = new List<string>();
		// The load hook receives each loaded term; "Dirigent" is never looked up, so the hook sees
		// terms beyond those asked for.
		dict.LocalTermLoadAction = (lang, text) => loaded.Add(text);
		Assert.Equal("Sinfonie", dict.LookupLocalizedForm("de", "Symphony"));
		Assert.Equal("Klassik", dict.LookupLocalizedGenre("de", "Classical"));
		Assert.Equal("Kammermusik", dict.LookupLocalizedInstrumentation("de", "Chamber Music"));
		Assert.Equal("Barock", dict.LookupLocalizedPeriod("de", "Baroque"));
		Assert.Equal("Compositeur", dict.LookupLocalizedCreditRole("fr", "Composer"));
		Assert.Contains("Dirigent", loaded);
		// A term with no translation comes back unchanged.
		Assert.Equal("Folk", dict.LookupLocalizedGenre("fr", "Folk"));
		Assert.Equal("Unknown", dict.LookupLocalizedGenre("de", "Unknown"));
		// Baroque is translated only as a period; looked up as a genre it comes back untranslated,
		// so the categories are kept apart.
		Assert.Equal("Baroque", dict.LookupLocalizedGenre("de", "Baroque"));
		// A language with no entries gives an empty dictionary rather than null.
		Assert.Empty(dict.GetLocalizedDict("ja"));
		dict.Enabled = false;
		Assert.Equal("Symphony", dict.LookupLocalizedForm("de", "Symphony"));
	}

	[Fact]
	public void L12_JSON_DecodesToJTypes_WritesOneLine()
	{
		var decoded = (JDictionary)JSON.JsonDecode("{ \"s\": \"t\", \"n\": 3, \"d\": 1.5, \"b\": true, \"z\": null,\n \"l\": [1, {\"k\": false}] }");
		Assert.Equal("t", decoded["s"]);
		// Integers decode to long, since TryGetInt64 is tried before GetDouble.
		Assert.Equal(3L, decoded["n"]);
		Assert.Equal(1.5, decoded["d"]);
		Assert.Equal(true, decoded["b"]);
		// A JSON null keeps its key with a null value.
		Assert.Null(decoded["z"]);
		var list = Assert.IsType<JList>(decoded["l"]);
		Assert.Equal(false, Assert.IsType<JDictionary>(list[1])["k"]);
		// The one-line form has no spaces and keeps the keys in the order they were decoded.
		Assert.Equal("{\"s\":\"t\",\"n\":3,\"d\":1.5,\"b\":true,\"z\":null,\"l\":[1,{\"k\":false}]}", decoded.ToOneLine());
		Assert.Equal("x", JSON.JsonDecode("\"x\""));
		// ThrowsAny is used because JsonDocument.Parse throws a subtype of JsonException.
		Assert.ThrowsAny<System.Text.Json.JsonException>(() => JSON.JsonDecode("{ not json"));
	}

	[Fact]
	public void L13_ChildProcess_RunsAProgramFromPathWithRedirectedStreams()
	{
		using var child = new ChildProcess();
		child.StartInfo.FileName = "sh";
		// The shell reads one line, echoes it to stdout, writes to stderr and exits with 3.
		child.StartInfo.Arguments = "-c \"read line; echo got $line; echo oops >&2; exit 3\"";
		child.StartInfo.RedirectStandardInput = child.StartInfo.RedirectStandardOutput = child.StartInfo.RedirectStandardError = true;
		child.StartInfo.EnableProcessReaper = true;
		ChildProcess.ProcessReaper = new NullProcessReaper();
		Assert.False(child.HasExited);
		child.Start();
		// Once started, StartInfo is frozen, ExitCode is unavailable until exit, and a second
		// Start is refused.
		Assert.Throws<InvalidOperationException>(() => child.StartInfo.Arguments = "changed");
		Assert.Throws<InvalidOperationException>(() => child.ExitCode);
		Assert.Throws<InvalidOperationException>(() => child.Start());
		// StandardInput takes bytes; the Flush is needed for the shell's read to see the line.
		child.StandardInput.Write(Encoding.ASCII.GetBytes("hello\n"));
		child.StandardInput.Flush();
		Assert.Equal("got hello", new StreamReader(child.StandardOutput).ReadLine());
		Assert.Equal("oops", new StreamReader(child.StandardError).ReadLine());
		// WaitForExit comes before HasExited and ExitCode are read.
		child.WaitForExit();
		Assert.True(child.HasExited);
		Assert.Equal(3, child.ExitCode);
	}

	[Fact]
	public void L13_ChildProcess_KillsAndRefusesWhatItCannotDo()
	{
		using var sleeper = new ChildProcess();
		sleeper.StartInfo.FileName = "sleep";
		sleeper.StartInfo.Arguments = "30";
		// Without redirection, StandardOutput throws both before and after Start.
		Assert.Throws<InvalidOperationException>(() => sleeper.StandardOutput);
		sleeper.Start();
		Assert.Throws<InvalidOperationException>(() => sleeper.StandardOutput);
		sleeper.Kill();
		sleeper.WaitForExit();
		// 137 is 128 plus SIGKILL's number 9, the shell convention for a process killed by that
		// signal.
		Assert.Equal(137, sleeper.ExitCode);

		using var missing = new ChildProcess();
		missing.StartInfo.FileName = "no-such-program-here";
		// A program not found on the PATH, or an empty FileName, fails Start with
		// ArgumentException.
		Assert.Throws<ArgumentException>(() => missing.Start());
		Assert.Throws<ArgumentException>(() => new ChildProcess().Start());
		Assert.Throws<ArgumentException>(() => missing.StartInfo.UseShellExecute = true);
		// Disposing early makes later member calls throw ObjectDisposedException; the using
		// disposes it again at scope end.
		sleeper.Dispose();
		Assert.Throws<ObjectDisposedException>(() => sleeper.HasExited);
		Assert.Throws<ObjectDisposedException>(() => sleeper.WaitForExit());
		Assert.Throws<ObjectDisposedException>(() => sleeper.Kill());
	}

	[Fact]
	public void L14_LongPath_NamesDirectoriesAndFilesAcrossFileSystems()
	{
		// A backslash counts as a separator whatever the platform.
		Assert.Equal("c.txt", LongPath.GetFileName("a\\b\\c.txt"));
		Assert.Equal("a/b", LongPath.GetDirectoryName("a/b/c.txt"));
		Assert.Equal("c", LongPath.GetFileNameWithoutExtension("a/b/c.txt"));
		Assert.Equal(".txt", LongPath.GetExtension("c.txt"));
		Assert.Equal("", LongPath.GetExtension("c."));
		// A dot in a directory name is not an extension.
		Assert.Equal("", LongPath.GetExtension("a.d/c"));
		Assert.Equal("", LongPath.GetDirectoryName("c.txt"));
		Assert.True(LongPath.IsValid("a/b.txt"));
		Assert.False(LongPath.IsValid("a/b\0.txt"));

		var dir = Path.Combine(Path.GetTempPath(), "longpath-" + Guid.NewGuid().ToString("N"));
		// Creating "sub" creates the missing parent dir too.
		LongPathDirectory.CreateDirectory(Path.Combine(dir, "sub"));
		Assert.True(LongPathDirectory.Exists(dir));
		var file = Path.Combine(dir, "f.txt");
		using (var w = LongPathFile.OpenWrite(file)) w.Write(new byte[] { 1, 2, 3 });
		// GetFiles returns full paths, not bare names.
		Assert.Equal(new[] { file }, LongPathDirectory.GetFiles(dir));
		Assert.Single(LongPathDirectory.GetDirectories(dir));
		var info = new LongPathFileInfo(file);
		Assert.True(info.Exists);
		Assert.Equal(3, info.Length);
		// The second out of GetStatTicks is the write time in ticks, matching LastWriteTimeUtc.
		Assert.True(LongPathFileInfo.GetStatTicks(file, out _, out var written));
		Assert.Equal(info.LastWriteTimeUtc.Ticks, written);
		Assert.False(new LongPathFileInfo(file + ".none").Exists);

		LongPathFile.Move(file, file + ".moved");
		Assert.False(LongPathFile.Exists(file));
		// /dev/shm is another file system: the move copies, then deletes
		var other = Path.Combine("/dev/shm", Path.GetFileName(dir) + ".txt");
		LongPathFile.Move(file + ".moved", other);
		Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(other));
		// The directory is empty afterwards, so the source of the cross-file-system move is gone.
		Assert.Empty(LongPathDirectory.GetFiles(dir));
		LongPathFile.Delete(other);
		// Moving a source that no longer exists throws IOException.
		Assert.Throws<IOException>(() => LongPathFile.Move(file, file + ".x"));
		LongPathDirectory.Delete(dir, true);
		Assert.False(LongPathDirectory.Exists(dir));
	}

	[Fact]
	public void L15_Unix_CallsTheSystem()
	{
		Assert.Equal(Environment.ProcessId, Base.Unix.getpid());
		var user = Base.Unix.getpwuid(Base.Unix.getuid());
		Assert.Equal(Environment.UserName, user.pw_name);
		var path = Path.GetTempFileName();
		int fd = Base.Unix.open(path, Mono.Unix.Native.OpenFlags.O_RDONLY, 0);
		Assert.True(fd >= 0);
		// Setting close-on-exec on the descriptor returns 0.
		Assert.Equal(0, Base.Unix.fcntl(fd, Mono.Unix.Native.FcntlCommand.F_SETFD, Base.Unix.FileDescriptorFlags.FD_CLOEXEC));
		Assert.Equal(0, Base.Unix.close(fd));
		Assert.Equal(-1, Base.Unix.close(fd));
		// The second close fails with -1 and the error is read straight after, while it still
		// belongs to that call.
		Assert.Equal(Mono.Unix.Native.Errno.EBADF, Base.Unix.GetLastError());
		var link = path + ".link";
		File.CreateSymbolicLink(link, path);
		// ReadLink returns the target path as it was written into the link.
		Assert.Equal(path, Base.Unix.ReadLink(link));
	}

	[Fact]
	public void L16_WinVersion_NamesAWindowsRelease()
	{
		// The name must begin with "Windows ".
		Assert.StartsWith("Windows ", WinVersion.OSVersion);
	}
}
