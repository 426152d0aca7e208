/*
 * A small thread pool: QueueUserWorkItem puts work on a shared queue and starts a background
 * worker when idle workers can't cover the queued items, up to 100 threads. Workers wait on
 * __lock's monitor for work and exit after 10 seconds idle with an empty queue. Queue, counters
 * and the in-progress list are all guarded by __lock. In debug mode queued items carry stack
 * traces and running items are listed for DumpDebugStats. Long-running work skips the pool and
 * gets its own thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Diagnostics;

using System.Diagnostics.CodeAnalysis;

using System.Runtime.CompilerServices;

using Base;

public static class ThreadUtil {

    private static object __lock = new object();

    private static Queue<_WorkItem>     __work = new Queue<_WorkItem>();
    /// <summary>
    /// Workers currently blocked in Monitor.Wait; compared with the queue length to decide whether
    /// a new thread is needed.
    /// </summary>
    private static int                  __idlethreadcount = 0;
    /// <summary>
    /// Live workers, incremented before a thread starts and decremented under the lock as it exits.
    /// </summary>
    private static int                  __threadcount = 0;

    /// <summary>
    /// Filled only with items dequeued while debug mode was on, and read by DumpDebugStats.
    /// </summary>
    private static List<_WorkItem>      __inprogress = new List<_WorkItem>();
    private static bool                 __debugmode = false;

    private const int MaxThreads = 100;

    public static bool DebugMode {
        get {
            return __debugmode;
        }
        set {
            try {
                lock (__lock) {
                    if (__debugmode != value) {
                        __debugmode = value;
                        if (__debugmode) {
			                Locked_StartDebugMode();
                        } else {
                            Locked_EndDebugMode();
                        }
                    }                        
                }
            } catch (Exception ex) {
                Log.WriteException("ThreadUtil.DebugMode", ex);
            }
        }
    }

    private static void Locked_StartDebugMode() {
        Log.WriteWarning("----------------------------------------------");
        Log.WriteWarning("Threadpool debugging is enabled");
        Log.WriteWarning("----------------------------------------------");
    }

    private static void Locked_EndDebugMode() {
        Log.WriteWarning("----------------------------------------------");
        Log.WriteWarning("Threadpool debugging is disabled");
        Log.WriteWarning("----------------------------------------------");
    }

    private class _WorkItem {
        public WaitCallback Callback;
        public object Args;
        public string Name;
        public string State;
        public Stopwatch WaitTimer;
        public Stopwatch RunTimer;
        public string StackTrace;
    }

    /// <summary>
    /// Returns null when debug mode is off, so QueueUserWorkItem skips the cost of building a
    /// trace.
    /// </summary>
    public static string GetStackTraceIfDebugMode() {
		if (__debugmode) {
	        return GetStackTrace();
	    }
	    return null;
	}
	
	public static string GetStackTrace() {
		var trace = new StackTrace(true);
        var sb = new StringBuilder();
        foreach (var f in trace.GetFrames()) {
            var file = f.GetFileName();
            var line = (int?)f.GetFileLineNumber();
            if ((file != null) && file.Contains("mcs/class")) {
                // mono generates invalid file and line information for it's wrapper pinvoke thunks
                file = null;
                line = null;
            }
            var cls = f.GetMethod().DeclaringType.FullName;
            var meth = f.GetMethod().Name;
            // Leaves out the frames of GetStackTrace and GetStackTraceIfDebugMode, and any other
            // method whose name contains that text.
            if (!meth.Contains("GetStackTrace")) {
                if (file != null) {
                    // Example line: Namespace.Class.Method in path/File.cs:42; frames without a
                    // file get only class and method.
                    sb.AppendLine($@"{cls}.{meth} in {file}:{line}");
                } else {
                    sb.AppendLine(cls + "." + meth);
                }
            }
        }
        return sb.ToString();
    }

    public static void DumpDebugStats() {
        if (__debugmode) {
            lock (__lock) {
                var now = DateTime.UtcNow;
                if (__inprogress.Count > 0) {
                    Log.WriteDebug("---[ ThreadPool Stats ]--------------------------------------------------------------");
                    foreach (var x in __inprogress) {
                        var wait = x.WaitTimer.ElapsedMilliseconds;
                        var run = x.RunTimer == null ? -1 : x.RunTimer.ElapsedMilliseconds;
                        if (x.StackTrace != null) {
                            x.StackTrace.Replace("\n", "\n                 ");                            
                        }
                        if (x.Name != null) {
                            Log.WriteDebug("          Name: " + x.Name);
                        }
                        Log.WriteDebug("         State: " + x.State);
                        Log.WriteDebug($@"      Wait(ms): {wait}");
                        Log.WriteDebug($@"       Run(ms): {run}");
                        if (x.StackTrace != null) {
                            Log.WriteDebug("         Stack:");
                            foreach (var stackline in x.StackTrace.Split('\n')) {
                                Log.WriteDebug("             " + stackline);
                            }
                        }
                    }
                    Log.WriteDebug("--------------------------------------------------------------------------");
                }
            }
        }
    }

    private static void _WorkerThread() {
        for (;;) {
            _WorkItem item;
            bool debug;
            lock (__lock) {
                // A loop, not one wait: a pulse can be taken by another worker, so the queue is
                // checked again after each wake.
                while (__work.Count == 0) {
                    ++__idlethreadcount;
                    // Monitor.Wait returns false on the 10-second timeout; the worker exits only
                    // if it timed out and the queue is still empty.
                    var shutdown = !Monitor.Wait(__lock, 10 * 1000);
                    --__idlethreadcount;
                    if (shutdown && (__work.Count == 0)) {
                        --__threadcount;
                        return;
                    }
                }
                item = __work.Dequeue();
                // Debug mode is read once per item so the same item that was added to the
                // in-progress list is removed, even if the mode changes while it runs.
                debug = __debugmode;
                item.State = "Running";
                item.WaitTimer.Stop();
                item.RunTimer.Start();
                if (debug) {
                    __inprogress.Add(item);
                }
            }
            // The callback runs outside the lock so producers and other workers are not blocked
            // while it executes.
            _DoWorkItem(item);
            lock (__lock) {
                if (debug) {
                    __inprogress.Remove(item);
                }
            }
        }
    }

    private static void _DoWorkItem(_WorkItem item) {
        item.Callback(item.Args);
    }

    public static void QueueUserWorkItem(WaitCallback cb, object o, string name = null, string stacktrace = null) {
        lock (__lock) {
            // A thread is added when idle workers can't cover queued items, e.g. 1 idle and 1
            // already queued: 1 <= 1, so this item gets a new thread.
            if (__idlethreadcount <= __work.Count) {
                if (__threadcount < MaxThreads) {
                    ++__threadcount;
                    var thread = new Thread(_WorkerThread) { IsBackground = true, Name = "Worker (" + __threadcount.ToString() +")" };
                    thread.Start();
                } else {
					// At the cap the item is still queued and waits for an existing worker to free
					// up.
					Log.WriteError("Warning: Work item is being delayed because thread pool has reached max (" + MaxThreads.ToString() + ") threads" + " @" + ThreadUtil.GetStackTrace());
                }
            }
            __work.Enqueue(new _WorkItem(){
                            Callback = cb,
                            Args = o,
                            StackTrace = stacktrace ?? ThreadUtil.GetStackTraceIfDebugMode(),
                            Name = name,
                            State = "Waiting",
                            WaitTimer = Stopwatch.StartNew(),
                            RunTimer = new Stopwatch(),
                        });
            // Wakes one waiting worker, if any; a newly started thread finds the item once it
            // takes the lock.
            Monitor.Pulse(__lock);
        }
    }

    public static void QueueUserWorkItem(WaitCallback cb, string name = null, string stacktrace = null) {
        QueueUserWorkItem(cb, null, name, stacktrace);
    }

    public static void QueueUserWorkItemLongRunning(WaitCallback cb, string name = null, string stacktrace = null) {
        QueueUserWorkItemLongRunning(cb, null, name, stacktrace);
    }

    public static void QueueUserWorkItemLongRunning(WaitCallback cb, object o, string name = null, string stacktrace = null) {
        var n = name == null ? "" : " '" + name + "':";
        // Each call gets its own background thread outside the pool's queue and counters, named
        // LongWorker plus the quoted name.
        var thread = new Thread((x) => { cb(x); }) { IsBackground = true, Name = "LongWorker" + n };
        thread.Start(o);
    }
}
