/*
 * Hosts a native RAAT manager in a process whose lifetime is tied to loopback TCP connections. Go
 * starts the manager on a background thread and starts an auto-exit check. It then blocks on the
 * calling thread accepting connections on RefCountPort, where each open connection counts as one
 * reference; the process ends when that count drops to zero, or when no connection has arrived
 * after ten seconds. The manager thread stops early if the ALSA probe fails. Otherwise it builds
 * identity values, creates the manager through the RC and RAAT wrappers, registers its discovery
 * data as a service after 500 ms, pushes bits settings and runs the manager until it returns.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Base;

namespace Eldelin
{
    // Helpers to wrap native RC and RAAT APIs

	// Corresponds to "enum RC__Status"
	public enum RC__Status : int {
		RC__STATUS_SUCCESS = 0,
		/// <summary>
		/// Values after SUCCESS count up implicitly, so UNEXPECTED_ERROR is 1 and CANCELED is 6.
		/// The enum crosses the native boundary as an int, so this order must match the native one.
		/// </summary>
		RC__STATUS_UNEXPECTED_ERROR,
        RC__STATUS_OUT_OF_MEMORY,
        RC__STATUS_NOT_IMPLEMENTED,
        RC__STATUS_NOT_SUPPORTED,
        RC__STATUS_INVALID_ARGUMENT,
        RC__STATUS_CANCELED,
    };

	internal static class RC
    {
        /// <summary>
        /// These levels are the values LogEntryCallback switches on; a level outside 0 to 5 is
        /// dropped there.
        /// </summary>
        public const int RC__LOG_LEVEL_CRITICAL = 0;
        public const int RC__LOG_LEVEL_ERROR = 1;
        public const int RC__LOG_LEVEL_WARNING = 2;
        public const int RC__LOG_LEVEL_INFO = 3;
        public const int RC__LOG_LEVEL_TRACE = 4;
        public const int RC__LOG_LEVEL_DEBUG = 5;
        
        // Corresponds to "struct RC__LogEntry"
        public struct RC__LogEntry
        {
			/// <summary>
			/// Sequential field order here is the layout that PtrToStructure uses to read the
			/// native entry, so fields must not be reordered.
			/// </summary>
			public int seq;
			public int level;
			public long time;
			public IntPtr message_ptr;
			/// <summary>
			/// This reads native memory on every access, so it is only valid while the log callback
			/// that received the entry is still running.
			/// </summary>
			public string message { get { return GetUTF8CString(message_ptr); } }
        };
        
        [DllImport ("raatmanager", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr RC__status_to_string_(RC__Status status);

        [DllImport ("raatmanager", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RC__suppress_crash_dialogs();

        // Helper to get string out of invalid UTF-8 C string (use when you're expecting string, but it could be invalid UTF-8)
        internal static unsafe string GetUTF8CString(IntPtr ptr) {
            // A null pointer gives null rather than an empty string.
            if (ptr == IntPtr.Zero) return null;
            int len = 0;
            // Counts bytes up to the NUL terminator. For example, bytes 'h','i',0 give len 2 and
            // the result "hi".
            byte* c = (byte*)ptr; while (*c != 0) { ++len; ++c; }
            byte[] buf = new byte[len];
            Marshal.Copy(ptr, buf, 0, len);
            // Encoding.UTF8 replaces invalid byte sequences with U+FFFD instead of throwing, which
            // is why this helper tolerates bad input.
            return System.Text.Encoding.UTF8.GetString(buf);
        }

        /// <summary>
        /// Converts the native status text to a managed string, for the critical log lines in
        /// ev_go.
        /// </summary>
        public static string RC__status_to_string(RC__Status status) {
            return GetUTF8CString(RC__status_to_string_(status));
        }
        
        // Callback type for receiving log entries
        // The entry (and its messages) must not be accessed outside the callback
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void RC__LogEntryCallback(IntPtr entry, IntPtr userdata);
    };
    
    internal static class RAAT
    {
        // Discovery protocol: a key/value collection that make up the UDP broadcast
        // Supported keys:
        //   raat_version
        //   protocol_version
        //   config_version
        //   tcp_port
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void RAAT__DiscoveryDataCallback(string key, string value);
        
        [DllImport ("raatmanager", CallingConvention = CallingConvention.Cdecl)]
        public static extern RC__Status RAAT__manager_new(
            IntPtr alloc, [MarshalAs (UnmanagedType.LPStr)] string appdata_dir,
            [MarshalAs (UnmanagedType.LPStr)] string unique_id, //< UUID
            [MarshalAs (UnmanagedType.LPStr)] string machine_id, //< UUID
            [MarshalAs (UnmanagedType.LPStr)] string machine_name, //< device name
            [MarshalAs (UnmanagedType.LPStr)] string os_version, //< operating system version
            [MarshalAs (UnmanagedType.LPStr)] string vendor, //< vendor
            [MarshalAs (UnmanagedType.LPStr)] string model, //< machine model
            [MarshalAs (UnmanagedType.LPStr)] string service_id, //< unique service number
            [MarshalAs (UnmanagedType.U1)] bool is_dev,
            RC.RC__LogEntryCallback cb_log, IntPtr cb_log_userdata,
            out IntPtr self);
            
        [DllImport ("raatmanager", CallingConvention = CallingConvention.Cdecl)]
        public static extern RC__Status RAAT__manager_run(IntPtr self);
        [DllImport ("raatmanager", CallingConvention = CallingConvention.Cdecl)]
        public static extern RC__Status RAAT__manager_stop(IntPtr self);
        [DllImport ("raatmanager", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RAAT__manager_refresh_discovery(IntPtr self, [MarshalAs (UnmanagedType.U1)] bool network_change);
        /// <summary>
        /// The callback is invoked once per key/value pair and is only used during this call.
        /// </summary>
        [DllImport ("raatmanager", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RAAT__manager_get_discovery_data(IntPtr self, RAAT.RAAT__DiscoveryDataCallback cb);
        [DllImport ("raatmanager", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RAAT__manager_refresh_devices(IntPtr self);
        [DllImport ("raatmanager", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RAAT__manager_delete(IntPtr self);

        /// <summary>
        /// Takes the bits settings as one JSON string; ev_go passes its dictionary in one-line
        /// form.
        /// </summary>
        [DllImport ("raatmanager", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RAAT__manager_set_bits(IntPtr self,
            [MarshalAs (UnmanagedType.LPStr)] string json_str);
    }

    // End RAAT





	public class RAATServerApp
	{
		// RefCounting -- when we run out of references, we exit
		private static byte[] _buf = new byte[1];
		/// <summary>
		/// Guards _conns, which the accept loop, every socket's receive callback and ev_autoexit
		/// all touch from different threads.
		/// </summary>
		private static object _lock = new object();
		private static int _conns = 0;
		
		/// <summary>
		/// Holds the log delegate in a static field so the garbage collector cannot reclaim it
		/// while native code still holds the function pointer.
		/// </summary>
		private static RC.RC__LogEntryCallback callback;

		/// <summary>
		/// Set by RAAT__manager_new and cleared after run returns. Every refresh call checks it for
		/// zero first.
		/// </summary>
		private static IntPtr _manager = IntPtr.Zero;

        private static void LogEntryCallback(IntPtr entryptr, IntPtr userdata)
        {
			// Copies the native struct into a managed RC__LogEntry; entry.message still points
			// into native memory.
			RC.RC__LogEntry entry = (RC.RC__LogEntry)System.Runtime.InteropServices.Marshal.PtrToStructure(entryptr, typeof(RC.RC__LogEntry));
			switch (entry.level)
			{
				case RC.RC__LOG_LEVEL_CRITICAL: Debug.WriteCritical(entry.message); break;
				case RC.RC__LOG_LEVEL_ERROR: Debug.WriteError(entry.message); break;
				case RC.RC__LOG_LEVEL_WARNING: Debug.WriteWarning(entry.message); break;
				case RC.RC__LOG_LEVEL_INFO: Debug.WriteInfo(entry.message); break;
				case RC.RC__LOG_LEVEL_TRACE: Debug.WriteTrace(entry.message); break;
				case RC.RC__LOG_LEVEL_DEBUG: Debug.WriteDebug(entry.message); break;
			}
        }

		

        public static void Go(string[] argv)
		{
			Debug.Init("RAATServer");

			// main app
			new Thread(new ThreadStart(ev_go)) {IsBackground = true}.Start();
				
			// autoexit
			new Thread(new ThreadStart(ev_autoexit)) {IsBackground = true}.Start();
			
			// refcounting
			new ThreadStart(
			() => {
				try {
					// Binds only to the loopback address, so only local processes can hold a
					// reference.
					TcpListener server = new TcpListener(IPAddress.Loopback, RAATServer.RefCountPort);
					server.Start();
					while (true) {
						Socket child = server.AcceptSocket();
						// Counts the connection before reading starts, so a client that closes at
						// once is counted up and then down.
						lock (_lock) { _conns++; }
						// Returns at once: ev_read only starts an asynchronous receive, so the
						// loop goes straight back to accepting.
						ev_read(child);
					}
					
				} catch {
					// Any failure to bind or accept ends the loop. The finally block then ends the
					// whole process.
					return;
				} finally {
					Exit(0);
				}
			}).Invoke();
			
			
		}

        [DllImport ("libc", CallingConvention = CallingConvention.Cdecl, EntryPoint="_exit")]
        private static extern void _exit(int code);
		public static void Exit(int code)
		{
			// Ends the process at once through libc _exit: background threads stop, and no managed
			// finally blocks or atexit handlers run.
			_exit(code);
		}




		
		
		private static void ev_autoexit()
		{
			// With the noexit command-line option the process stays up even if no connection ever
			// arrives.
			if (EldelinCommandLine.Get("noexit") != null) return;
			
			Thread.Sleep(10000);
			// Only the startup case is handled here. Once a connection exists, unref decides when
			// to exit.
			lock(_lock) { if (_conns == 0) { Exit(0); } }
		}
		private static void unref()
		{
			lock (_lock) {
				// The count reaches zero when the last client drops. For example, with two
				// connections open the second close takes it from 1 to 0 and exits.
				if (--_conns == 0) {
					Exit(0);
				}	
			}
		}
		
		private static void ev_read(Socket child)
		{
			// All sockets share the one-byte _buf and its contents are ignored; the read only
			// detects when the peer closes.
			child.BeginReceive(_buf, 0, 1, SocketFlags.None, (ar) => {
				try {
					// Zero bytes means an orderly close by the peer.
					if (child.EndReceive(ar) == 0) {
						// the other side closed the connection, drop its reference
						try {
							unref();
							child.Close();
							child.Dispose();
						} catch {
						}
						return;
					}
					
					// Data arrived, so a new receive is queued; the connection keeps its
					// reference.
					ev_read(child);
				} catch {
					// A socket error is treated like a close and drops the reference. Errors while
					// closing are swallowed.
					try {
						unref();
						child.Close();
						child.Dispose();
					} catch {
					}
				}
			}, null);
		}






		/* <from cs_alsa.h> */
		private static class ALSADetector
		{
			private static bool? _hasalsa;
			public static bool HasAlsa
			{
				// The result is cached in the nullable field, so the native probe runs at most
				// once per process.
				get {
					// we only compute this once per-run
					if (_hasalsa.HasValue) return _hasalsa.Value;

					try {
						// check ALSA at all
						int card = -1;
						// Only whether the call succeeds matters. Its return value and card number
						// are ignored, and any exception, such as failure to load asound.so.2,
						// counts as no ALSA.
						Native.snd_card_next(ref card);


						Debug.WriteTrace("[RAATServer] detected ALSA support");
						_hasalsa = true;
					} catch {
						Debug.WriteWarning("[RAATServer] detected no ALSA support");
						_hasalsa = false;
					}
					return _hasalsa.Value;
				}
			}

			public static class Native
			{
                [DllImport("asound.so.2", CallingConvention = CallingConvention.Cdecl, EntryPoint="snd_card_next")]
				public extern static int snd_card_next(ref int card);
			}

		}
		/* </from cs_alsa.h> */


		
		private static void ev_reachability_changed(NetworkReachability r)
		{
			Debug.WriteTrace("[RAATServer] network reachability changed, refreshing discovery");
			// Passes true for network_change, then rescans devices; the zero check skips both
			// before the manager exists or after it has finished.
			if (_manager != IntPtr.Zero) RAAT.RAAT__manager_refresh_discovery(_manager, true);
			if (_manager != IntPtr.Zero) RAAT.RAAT__manager_refresh_devices(_manager);
		}
		
		private static void ev_didwake()
		{
			Debug.WriteTrace("[RAATServer] woke from sleep, refreshing discovery");
			if (_manager != IntPtr.Zero) RAAT.RAAT__manager_refresh_discovery(_manager, true);
			if (_manager != IntPtr.Zero) RAAT.RAAT__manager_refresh_devices(_manager);
		}

		private static NetworkReachability _netreachability;
		private static void ev_go()
		{
			// Without ALSA the manager is never created; ev_autoexit or the reference count still
			// end the process.
			if (ALSADetector.HasAlsa == false) return;
			
			// Crash dialog handling
			RC.RC__suppress_crash_dialogs();

			// Unique UUID
			Guid unique_id;
			{
				// Note: the "unique_id" is stored as a setting so it survives restarts.
				EldelinRegistry unique_id_r = new EldelinSettings("unique_id");
				bool store_unique_id = true;
				// A stored value that fails to parse is replaced by a new GUID and overwritten. A
				// valid one is kept as it is.
				if (unique_id_r.Exists) {
					try {
						unique_id = Guid.Parse(unique_id_r.String);
						store_unique_id = false;
					} catch {
						unique_id = Guid.NewGuid();
					}
				} else {
					unique_id = Guid.NewGuid();
				}
				
				// A failure to save is ignored; the process then uses a new id that will not
				// persist to the next start.
				if (store_unique_id) {
					try {
						unique_id_r.String = unique_id.ToString();
					} catch {
					}
				}
			}

            
            Bits.AddRequestPrefix("zalsabex.base.");
            Bits.AddRequestPrefix("zalsabex.internet_discovery.");
            Bits.AddRequestPrefix("zalsabex.raatserver.");
            try {
                // Waits at most one second for the bits refresh, and any error is ignored, so
                // startup carries on with whatever bits are already present.
                Bits.Update().Wait(1000);
            } catch {
            }
            
            Guid machine_id = MachineId.GetMachineId();
            string machine_name = Utils.MachineName + Utils.AppNameModifier;
            string os_version = Utils.OSVersion;
            string vendor = Utils.Vendor;
            string model = Utils.Model;
            // A serviceid command-line option overrides the default service id; either way
            // surrounding whitespace is trimmed.
            string service_id = (EldelinCommandLine.Get("serviceid") ?? RAATServer.ServiceId.ToString()).Trim();
            Debug.WriteInfo("[RAATServer] creating RAAT__manager");
            Debug.WriteInfo("[RAATServer]     appdata_dir  = {0}", Utils.GetLocalApplicationDataDirectory());
            Debug.WriteInfo("[RAATServer]     unique_id    = {0}", unique_id);
            Debug.WriteInfo("[RAATServer]     machine_id   = {0}", machine_id);
            Debug.WriteInfo("[RAATServer]     machine_name = {0}", machine_name);
            Debug.WriteInfo("[RAATServer]     os_version   = {0}", os_version);
            Debug.WriteInfo("[RAATServer]     vendor       = {0}", vendor);
            Debug.WriteInfo("[RAATServer]     model        = {0}", model);
            Debug.WriteInfo("[RAATServer]     service_id   = {0}", service_id);
            Debug.WriteInfo("[RAATServer]     is_dev       = {0}", Utils.IsDevEnvironment);
            // Assigning callback inline keeps the delegate rooted for the lifetime of the manager.
            RC__Status status = RAAT.RAAT__manager_new(
				IntPtr.Zero, Utils.GetLocalApplicationDataDirectory(),
				unique_id.ToString(), machine_id.ToString(), machine_name, os_version, vendor, model,
				service_id, Utils.IsDevEnvironment, callback = new RC.RC__LogEntryCallback(LogEntryCallback), IntPtr.Zero, out _manager);
            // A failed create ends the process with code 1, so the code below never sees a zero
            // handle from a failed create.
            if (status != RC__Status.RC__STATUS_SUCCESS) {
                Debug.WriteCritical("[RAATServer] failed to create manager: " + RC.RC__status_to_string(status));
                Exit(1);
			}
			
			// Used to quickly get network change notifications, rather than waiting for the
			// 4s spacing between queries.
			_netreachability = NetworkReachability.Instance;
			_netreachability.ReachabilityChanged += ev_reachability_changed;
			SystemNotification.Instance.DidWake += ev_didwake;

			// Setup the RC__SERVICE to return keys
			CallingThread.Current.AddOneShotTimer(500, () => {
				Base.JDictionary protocolprops = new Base.JDictionary();
				int tcp_port = 0;
				// Maps native discovery keys to camelCase property names. tcp_port is kept aside
				// because it goes into the service address, not the properties.
				RAAT.RAAT__manager_get_discovery_data(_manager, (key, val) => {
					if (key == null) return;
					switch (key)
					{
						case "raat_version": protocolprops["raatVersion"] = val; break;
						// Int32.Parse throws if the native value is not a plain integer.
						case "protocol_version": protocolprops["protocolVersion"] = Int32.Parse(val); break;
						case "config_version": protocolprops["configVersion"] = Int32.Parse(val); break;
						case "tcp_port": tcp_port = Int32.Parse(val); break;
					}
				});

				// Registration is skipped when no tcp_port key was reported, or when it reported
				// zero.
				if (tcp_port != 0) {
					ServiceRegistration reg = ServiceManager.Registration;
					// Device and service both use "raatserver/" plus unique_id as their key, so
					// repeated calls update the same entry instead of adding a new one.
					reg.AddOrUpdateDevice("raatserver/" + unique_id.ToString(), new string[]{"addr:__ADDR__"}, new Base.JDictionary{{"machineId",machine_id},{"machineName",machine_name},{"osVersion",os_version},{"vendor",vendor},{"model",model},{"isDev",Utils.IsDevEnvironment},{"product",Debug.Product}});
					reg.AddOrUpdateService("raatserver/" + unique_id.ToString(), "com.torvolix.raatserver.tcp", new string[]{String.Format("tcp://{0}:{1}", "__LOCALADDR__", tcp_port)}, null, protocolprops);
				}
				
				// make a kickstart thread. we're seeing
				// 1. kickstart works really hard to do the right thing with core_connection_info/raw_ifaddrs 
				// 2. macosx goes to sleep between the time of initing asar and it getting to here
				// 3. the dispatch_after can wait for many seconds
				// so, do the kickstart on a thread, sleep for 10s, hit it, and yolo
				new Thread(new ThreadStart(() => {
					try {
						// Sleeps ten seconds, then refreshes devices and discovery with
						// network_change false; exceptions are swallowed.
						Thread.Sleep(10000);
						Debug.WriteTrace("[RAATServer] refreshing @ 10s");
						if (_manager != IntPtr.Zero) RAAT.RAAT__manager_refresh_devices(_manager);
						if (_manager != IntPtr.Zero) RAAT.RAAT__manager_refresh_discovery(_manager, false);
					} catch {
					}
				}) ) {IsBackground = true}.Start();
	
			}, null);
			

            JDictionary bitsdict;
            // If the setting is missing, is not a dictionary or is null, an empty dictionary is
            // sent instead.
            if (Bits.Get("zalsabex.raatserver.raatmanager_json_bits").TryGetJDictionary(out bitsdict) == false || bitsdict == null) {
                bitsdict = new JDictionary();
            }
			string bits_str = bitsdict.ToOneLine();
			RAAT.RAAT__manager_set_bits(_manager, bits_str);
			
			// Simple RAAT server
            Debug.WriteInfo("[RAATServer] running RAAT__manager");
            // Blocks this thread until the manager stops; only then do the status check and exit
            // run.
            status = RAAT.RAAT__manager_run(_manager);
            if (status != RC__Status.RC__STATUS_SUCCESS)
            {
                Debug.WriteCritical("[RAATServer] failed to run manager: " + RC.RC__status_to_string(status));
                Exit(1);
            }
            // Clearing the handle makes later wake, reachability and timer refreshes skip the
            // manager.
            _manager = IntPtr.Zero;
            Debug.WriteInfo("[RAATServer] RAAT__manager_run returned cleanly. Exiting");
            Exit(0);
	    }
	    
	}
	
	
	
	
	
	
	
}
