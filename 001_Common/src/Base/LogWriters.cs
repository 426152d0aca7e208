using System;
using System.IO;

namespace Base {
  /// <summary>Marks a log writer that writes onto the console (Log.IsLoggingToConsole).</summary>
  public interface IConsoleLogWriter : ILogWriter {
  }

  /// <summary>
  /// Writes each log line, with a time stamp and its level, onto a TextWriter (the console's when none is given).
  /// The console, colour console and stream writers are this writer.
  /// </summary>
  public abstract class TextLogWriter : ILogWriter {
    private readonly TextWriter _writer;
    private readonly bool _color;

    protected TextLogWriter(TextWriter writer, bool color) {
      _writer = writer;
      _color = color;
    }

    protected virtual string TimeStamp(DateTime utc) {
      return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff");
    }

    private void _Write(string level, string ansicolor, string s) {
      var line = TimeStamp(DateTime.UtcNow) + " " + level + " " + s;
      if (_color) {
        line = "\u001b[" + ansicolor + "m" + line + "\u001b[0m";
      }
      var writer = _writer ?? Console.Out;
      lock (writer) {
        writer.WriteLine(line);
        writer.Flush();
      }
    }

    public void WriteDebug(string s) { _Write("DEBUG", "90", s); }
    public void WriteTrace(string s) { _Write("TRACE", "37", s); }
    public void WriteInfo(string s) { _Write("INFO ", "0", s); }
    public void WriteWarning(string s) { _Write("WARN ", "33", s); }
    public void WriteError(string s) { _Write("ERROR", "31", s); }
    public void WriteCritical(string s) { _Write("CRIT ", "1;31", s); }
  }

  public class ConsoleLogWriter : TextLogWriter, IConsoleLogWriter {
    public ConsoleLogWriter() : this(false) { }
    protected ConsoleLogWriter(bool color) : base(null, color) { }
  }

  /// <summary>The default writer: the console, each level in its own colour (NO_COLOR turns it off).</summary>
  public class ColorConsoleLogWriter : ConsoleLogWriter {
    public ColorConsoleLogWriter() : base(true) { }
  }

  /// <summary>A log kept in a stream; once told of a remote's time zone each line also shows the remote's local time.</summary>
  public class StreamLogWriter : TextLogWriter {
    private volatile Tuple<string, TimeSpan> _remote;

    public StreamLogWriter(Stream stream) : this(new StreamWriter(stream)) { }
    public StreamLogWriter(TextWriter writer) : base(writer, false) { }

    /// <summary>iso names the remote's time zone; utc_offset_minutes is that zone's offset from UTC.</summary>
    public void UpdateRemoteLocalTime(string iso, double utc_offset_minutes) {
      _remote = Tuple.Create(iso, TimeSpan.FromMinutes(utc_offset_minutes));
    }

    protected override string TimeStamp(DateTime utc) {
      var remote = _remote;
      var stamp = base.TimeStamp(utc);
      if (remote == null) {
        return stamp;
      }
      return stamp + " [remote " + (utc + remote.Item2).ToString("yyyy-MM-dd HH:mm:ss") + " " + remote.Item1 + "]";
    }
  }
}
