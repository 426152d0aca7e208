/*
 * Keeps, for the whole process, one registry of devices and services, each stored as a JDictionary
 * and logged as one line of JSON when added or replaced.
 */
using System;
using System.Collections.Generic;
using Base;

namespace Eldelin
{
	public static class ServiceManager
	{
		public static ServiceRegistration Registration { get; } = new ServiceRegistration();
	}

	/// <summary>The devices and services this program registers for discovery, each kept by its id.</summary>
	public class ServiceRegistration
	{
		private readonly object _lock = new object();
		/// <summary>
		/// Keyed by device id, so registering the same id again replaces the earlier entry.
		/// </summary>
		private readonly Dictionary<string, JDictionary> _devices = new Dictionary<string, JDictionary>();
		private readonly Dictionary<string, JDictionary> _services = new Dictionary<string, JDictionary>();

		public void AddOrUpdateDevice(string id, string[] addrs, JDictionary props)
		{
			var device = new JDictionary { { "id", id }, { "addrs", addrs }, { "props", props } };
			lock (_lock) { _devices[id] = device; }
			// Logged after the lock is released, so the write does not hold up other
			// registrations.
			Debug.WriteInfo("[ServiceManager] registered device " + device.ToOneLine());
		}

		public void AddOrUpdateService(string device_id, string type, string[] urls, string name, JDictionary props)
		{
			var service = new JDictionary { { "deviceId", device_id }, { "type", type }, { "urls", urls }, { "name", name }, { "props", props } };
			// The key is device id and type, so "d1/audio" holds one service and a second audio
			// service for d1 replaces it.
			lock (_lock) { _services[device_id + "/" + type] = service; }
			Debug.WriteInfo("[ServiceManager] registered service " + service.ToOneLine());
		}
	}
}
