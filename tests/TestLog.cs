using System;
using System.IO;
using System.Linq;
using System.Threading;
using Base;
using Xunit;

// Base.Log written into a StreamLogWriter over a StringWriter, for tests that read the log.
static class TestLog
{
	static readonly StringWriter _text = new StringWriter();

	/// <summary>
	/// Runs once per process, so all tests share one log and tell their lines apart by unique text.
	/// </summary>
	static TestLog()
	{
		Log.Init(new StreamLogWriter(_text));
	}

	public static void Install() { }

	public static string Text { get { lock (_text) return _text.ToString(); } }

	// the last log line that holds text, waiting for it
	public static string WaitFor(string text, int seconds = 5)
	{
		for (var until = DateTime.UtcNow.AddSeconds(seconds); ; Thread.Sleep(20)) {
			// Returns the last matching line, polling every 20 ms until the deadline.
			var line = Text.Split('\n').LastOrDefault(l => l.Contains(text));
			if (line != null) return line;
			if (DateTime.UtcNow > until) Assert.Fail($"no log line with '{text}'");
		}
	}
}
