/*
 * Checks Base.Log through the shared TestLog writer and the console writers directly. The tests
 * cover the line layout (timestamp, padded level, text), when format arguments are applied, the
 * remote-time tag, level filtering against the Logged* events, and console output with and without
 * escape sequences.
 */
using System;
using System.IO;
using Base;
using Xunit;

// L8: Base.Log and its writers.
public class LogTests
{
	[Fact]
	public void L8_InitWithAStreamWriter_LinesCarryTimeLevelAndText()
	{
		TestLog.Install();
		Assert.False(Log.IsLoggingToConsole);
		// Install only triggers TestLog's static constructor, which has already called Init with a
		// writer, so a second Init is expected to throw.
		Assert.Throws<InvalidOperationException>(() => Log.Init());
		// With no arguments the text is written as given, so "{0}" stays literal; the regex below
		// escapes the braces.
		Log.WriteInfo("plain {0} stays");
		Log.WriteError("formatted {0} and {1}", 1, "two");
		// Levels are padded to five characters: "INFO" is followed by two spaces, "ERROR" by one.
		Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} INFO  plain \{0\} stays", TestLog.WaitFor("plain {0} stays"));
		Assert.EndsWith("ERROR formatted 1 and two", TestLog.WaitFor("formatted 1"));
	}

	[Fact]
	public void L8_StreamLogShowsTheRemoteLocalTimeOnceTold()
	{
		var text = new StringWriter();
		var writer = new StreamLogWriter(text);
		writer.WriteTrace("before");
		// The offset is in minutes: 330 gives UTC+5:30, which the expected string below computes
		// from UtcNow.
		writer.UpdateRemoteLocalTime("Asia/Kolkata", 330);
		writer.WriteTrace("after");
		var remote = DateTime.UtcNow.AddMinutes(330).ToString("yyyy-MM-dd HH:mm");
		// lines[0] comes from the write before the update and lines[1] from the write after it.
		var lines = text.ToString().Split(Environment.NewLine);
		Assert.DoesNotContain("[remote", lines[0]);
		Assert.Contains($"[remote {remote}", lines[1]);
		Assert.EndsWith(" Asia/Kolkata] TRACE after", lines[1]);

		// through Log, onto the installed stream writer
		TestLog.Install();
		Log.TrySetRemoteLocalTimeZone("EST", -300);
		Log.WriteWarning("remote-zone-check");
		Assert.Contains(" EST] WARN  remote-zone-check", TestLog.WaitFor("remote-zone-check"));
	}

	[Fact]
	public void L8_LevelFiltersWrites_EventsFireRegardless()
	{
		TestLog.Install();
		string warned = null, errored = null, critical = null;
		Exception thrown = null;
		Action<string> onWarning = s => warned = s, onError = s => errored = s, onCritical = s => critical = s;
		Action<string, Exception> onException = (s, e) => thrown = e;
		Log.LoggedWarning += onWarning;
		Log.LoggedError += onError;
		Log.LoggedCritical += onCritical;
		Log.LoggedException += onException;
		// At Error, the Debug, Info and Warning writes are dropped from the text, but the asserts
		// below show the warning event still fires.
		Log.Level = LogLevel.Error;
		try {
			Log.WriteDebug("filtered-debug");
			Log.WriteInfo("filtered-info");
			Log.WriteWarning("filtered-warning");
			Log.WriteError("kept-error");
			Log.WriteException("kept-exception", new InvalidOperationException("boom"));
		} finally {
			// Log is static and shared by every test in the process, so the level and handlers are
			// restored even if a write throws.
			Log.Level = LogLevel.All;
			Log.LoggedWarning -= onWarning;
			Log.LoggedError -= onError;
			Log.LoggedCritical -= onCritical;
			Log.LoggedException -= onException;
		}
		// Waiting for a kept line first makes the DoesNotContain check meaningful; on an empty log
		// it would pass trivially.
		TestLog.WaitFor("kept-error");
		// WriteException logs at CRIT as the message, a colon, then the exception's type and
		// message.
		Assert.Contains("CRIT  kept-exception: System.InvalidOperationException: boom", TestLog.WaitFor("kept-exception"));
		Assert.DoesNotContain("filtered-", TestLog.Text);
		Assert.Equal("filtered-warning", warned);
		Assert.Equal("kept-error", errored);
		Assert.StartsWith("kept-exception", critical);
		Assert.Equal("boom", thrown.Message);
	}

	[Fact]
	public void L8_ConsoleWritersWriteToTheConsole_TheColourOneInColour()
	{
		var console = Console.Out;
		var text = new StringWriter();
		// Console.Out is swapped for a StringWriter to capture output and is restored in the
		// finally block.
		Console.SetOut(text);
		try {
			new ConsoleLogWriter().WriteWarning("plain-console");
			new ColorConsoleLogWriter().WriteWarning("colour-console");
		} finally {
			Console.SetOut(console);
		}
		var lines = text.ToString().Split(Environment.NewLine);
		Assert.Matches(@"^\d{4}-\d\d-\d\d [\d:.]+ WARN  plain-console$", lines[0]);
		// The colour writer wraps the line in an escape prefix and a reset suffix; the plain
		// writer adds neither.
		Assert.StartsWith("\u001b[33m", lines[1]);
		Assert.EndsWith("WARN  colour-console\u001b[0m", lines[1]);
	}
}
