/*
 * Cumulative named stopwatches: Start and End resume and pause one shared stopwatch per name, so
 * repeated intervals add up rather than reset. Names are created on first use from any thread
 * through the concurrent dictionary. While Enabled is true a timer logs every stopwatch, slowest
 * first, every 15 seconds.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Diagnostics;
using System.Threading;

using System.Diagnostics.CodeAnalysis;

using Base;

public static class ST {

    private static bool _enabled = false;
    private static ConcurrentDictionary<string,Stopwatch> _sws = new ConcurrentDictionary<string, Stopwatch>();
    private static Timer _timer;

    public static bool Enabled {
        get {
            return _enabled;
        }
        set {
            _enabled = value;
            // The previous reporting timer is disposed before a new one is made, so setting
            // Enabled true twice leaves one reporter, and setting it false stops reporting.
            _timer?.Dispose();
            if (_enabled) {
                _timer = new Timer((state) => {
                    var header = true;
                    foreach (var x in _sws.OrderByDescending(x => x.Value.ElapsedMilliseconds).ToList()) {
                        if (header) {
                            Log.WriteDebug("--[ stat timers ]----------------------------------------------------------");
                            header = false;
                        }
                        Log.WriteDebug("{0,-40} {1}ms", x.Key, x.Value.ElapsedMilliseconds);
                    }
                    // The closing rule is written only if at least one stopwatch was printed, so
                    // an empty dictionary logs nothing.
                    if (!header) {
                        Log.WriteDebug("---------------------------------------------------------------------------");
                    }
                }, null, 15 * 1000, 15*1000);
            }            
        }
    }

	private static void _Start(string name) {
        _sws.GetOrAdd(name, _ => new Stopwatch()).Start();
	}
	
    private static void _End(string name) {
        _sws.GetOrAdd(name, _ => new Stopwatch()).Stop();
    }

    public static void Start(string name) {
        if (Enabled) {
            _Start(name);
        }
    }
    
    public static void End(string name) {
        if (Enabled) {
            _End(name);
        }
    }
}
