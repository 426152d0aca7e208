/*
 * Static logging facade that forwards each message to one ILogWriter when the message's level
 * passes `Level`. The default writer is chosen from the NO_COLOR environment variable when the
 * type initializes. Init may be called at most once, optionally to swap in another writer.
 * Warning, error, critical and exception messages also raise events, whether or not the level
 * filter let them through, and exceptions thrown by handlers are swallowed.
 */
using System;
using System.Threading;

namespace Base {
  public static class Log {
    private static int _didinit;
    public  static bool IsLoggingToConsole { get { return _logwriter is IConsoleLogWriter; } }

    public static LogLevel Level { get; set; } = LogLevel.All;
    private static ILogWriter _logwriter = _CreateLogWriter();
    public static ILogWriter LogWriter { get { return _logwriter; } }

    public static void Init() {
      // Interlocked makes the one-call rule hold across threads: the first caller flips the flag
      // and every later call throws.
      if (Interlocked.CompareExchange(ref _didinit, 1, 0) != 0) {
        throw new InvalidOperationException("initialized logging explicitly multiple times");
      }
    }
    public static void Init(ILogWriter logwriter) {
      if (logwriter == null) {
        throw new ArgumentNullException("logwriter");
      }
      // The writer is replaced only after Init succeeds, so a second Init(writer) throws and
      // leaves the current writer in place.
      Init();
      _logwriter = logwriter;
    }

    private static ILogWriter _CreateLogWriter() {
      var no_color = Environment.GetEnvironmentVariable("NO_COLOR") ?? "";
      // Any non-empty NO_COLOR value selects the plain console writer; unset or empty selects the
      // colored one.
      if (no_color != "") {
        return new ConsoleLogWriter();
      } else {
        return new ColorConsoleLogWriter();
      }
    }

    public static void TrySetRemoteLocalTimeZone(string iso, double utc_offset_minutes) {
      (_logwriter as StreamLogWriter)?.UpdateRemoteLocalTime(iso, utc_offset_minutes);
    }

    public static void WriteDebug(string s) {
      if (Level <= LogLevel.Debug) {
        _logwriter.WriteDebug(s);
      }
    }
    public static void WriteTrace(string s) {
      if (Level <= LogLevel.Trace) {
        _logwriter.WriteTrace(s);
      }
    }
    public static void WriteInfo(string s) {
      if (Level <= LogLevel.Info) {
        _logwriter.WriteInfo(s);
      }
    }
    /// <summary>
    /// The event is raised even when Level filters the message out of the writer.
    /// </summary>
    public static void WriteWarning(string s) {
      if (Level <= LogLevel.Warning) {
        _logwriter.WriteWarning(s);
      }
      try {
        LoggedWarning?.Invoke(s);
      } catch { }
    }
    public static void WriteError(string s) {
      if (Level <= LogLevel.Error) {
        _logwriter.WriteError(s);
      }
      try {
        LoggedError?.Invoke(s);
      } catch { }
    }
    public static void WriteCritical(string s) {
      if (Level <= LogLevel.Critical) {
        _logwriter.WriteCritical(s);
      }
      try {
        LoggedCritical?.Invoke(s);
      } catch { }
    }

    /// <summary>
    /// The string is formatted before the level check, so filtered messages still pay the
    /// formatting cost, and a bad format string still throws.
    /// </summary>
    public static void WriteDebug(string s, params object[] args) {
      WriteDebug(string.Format(s, args));
    }
    public static void WriteTrace(string s, params object[] args) {
      WriteTrace(string.Format(s, args));
    }
    public static void WriteInfo(string s, params object[] args) {
      WriteInfo(string.Format(s, args));
    }
    public static void WriteWarning(string s, params object[] args) {
      WriteWarning(string.Format(s, args));
    }
    public static void WriteError(string s, params object[] args) {
      WriteError(string.Format(s, args));
    }
    public static void WriteCritical(string s, params object[] args) {
      WriteCritical(string.Format(s, args));
    }

    /// <summary>
    /// The whole call is skipped unless Level lets critical messages through. Because it goes
    /// through WriteCritical, LoggedCritical handlers also see the combined text before
    /// LoggedException fires.
    /// </summary>
    public static void WriteException(string s, Exception e) {
      if (Level <= LogLevel.Critical) {
        try {
          WriteCritical(string.Format("{0}: {1}", s, e));
        } catch { }
        try {
          LoggedException?.Invoke(s, e);
        } catch (Exception ex) {
          WriteWarning("[logging] error in cb: " + ex);
        }
      }
    }

    public static event Action<string, Exception> LoggedException;
    public static event Action<string> LoggedCritical;
    public static event Action<string> LoggedError;
    public static event Action<string> LoggedWarning;
  }

  /// <summary>
  /// Writer that discards every message, for use with Init(ILogWriter).
  /// </summary>
  public class NullLogWriter : ILogWriter {
    public void WriteDebug(string s) { }
    public void WriteTrace(string s) { }
    public void WriteInfo(string s) { }
    public void WriteWarning(string s) { }
    public void WriteError(string s) { }
    public void WriteCritical(string s) { }
  }
}
