/*
 * Nested per-thread timing trace: Start pushes a named stopwatch onto a thread-local stack and
 * appends an indented START line to a thread-local buffer, and End pops the top one and appends
 * its elapsed time. When the outermost timer on a thread ends, the whole buffer goes to the debug
 * log if that timer took longer than DisplayThreshold milliseconds, then is cleared. All three
 * public calls do nothing while Enabled is false, and Start and End must pair up on the same
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Threading;

using System.Diagnostics.CodeAnalysis;

using Base;

public static class PT {

	public static bool Enabled = false;
	public static int DisplayThreshold = 0;

    private struct _Timer {
        public Stopwatch                Stopwatch;
        public string                   Name;
    }

    /// <summary>
    /// Thread-static, so each thread keeps its own stack, id prefix and buffer, created lazily in
    /// _Start.
    /// </summary>
    [ThreadStatic] private static Stack<_Timer> __timers;
    [ThreadStatic] private static string __threadid;
    [ThreadStatic] private static StringBuilder __sb;

    private static void _Start(string name) {
        if (__sb == null) {
            __sb = new StringBuilder("\n");
        }
        if (__threadid == null) {
            var s = Thread.CurrentThread.ManagedThreadId.ToString();
            // Pads the id to five characters, e.g. id 12 becomes "12" followed by three spaces.
            __threadid = s + new string(' ', 5 - s.Length);
        }
        if (__timers == null) {
            __timers = new Stack<_Timer>();
        }
        var sw = new Stopwatch();
        sw.Start();
        __sb.AppendLine(__threadid + new string(' ', 4 * __timers.Count) + "PT START " + name + new string(' ', Math.Max(0, 80 - name.Length)));
        __timers.Push(new _Timer(){ Name = name, Stopwatch = sw });
    }

    private static void _End() {
        if (__timers != null && __timers.Count > 0) {
            var t = __timers.Pop();
            t.Stopwatch.Stop();
            __sb.AppendLine(__threadid + new string(' ', 4 * __timers.Count) + "PT END   " + t.Name + new string(' ', Math.Max(0, 80 - t.Name.Length - 4 * __timers.Count)) + " " + t.Stopwatch.ElapsedMilliseconds.ToString() + "ms");
            if (__timers.Count == 0) {
                if (t.Stopwatch.ElapsedMilliseconds > DisplayThreshold) {
                    Log.WriteDebug(__sb.ToString());
                }
                __sb.Clear();
            }
        }
    }
	
	/// <summary>
	/// Ends the current timer and starts the new one at the same nesting depth.
	/// </summary>
	public static void Restart(string name) {
        if (Enabled) {
            _End();
            _Start(name);
        }
	}
	
	public static void Start(string name) {
        if (Enabled) {
        	_Start(name);
        }
	}
	
	public static void End() {
        if (Enabled) {
        	_End();
        }
	}
}
