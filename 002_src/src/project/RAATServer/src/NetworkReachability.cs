using System;
using System.Net.NetworkInformation;

namespace Eldelin
{
	/// <summary>Raises ReachabilityChanged on the OS's network address and availability change notifications.</summary>
	public class NetworkReachability
	{
		public static NetworkReachability Instance { get; } = new NetworkReachability();

		public event Action<NetworkReachability> ReachabilityChanged;

		private NetworkReachability()
		{
			NetworkChange.NetworkAddressChanged += (sender, e) => ReachabilityChanged?.Invoke(this);
			NetworkChange.NetworkAvailabilityChanged += (sender, e) => ReachabilityChanged?.Invoke(this);
		}
	}
}
