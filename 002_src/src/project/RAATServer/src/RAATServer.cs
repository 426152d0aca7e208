using System;

namespace Eldelin
{
	/// <summary>
	/// The start of RAATServer: a background program that a parent app starts and holds alive
	/// by keeping connections open to RefCountPort on loopback.
	/// Usage: RAATServer [-noexit] [-serviceid=ID] [-bitsurl=URL]
	/// </summary>
	public static class RAATServer
	{
		// loopback port the parent connects to; each connection is a reference
		public const int RefCountPort = 9338;

		// the service number handed to the manager when -serviceid is not given
		public const int ServiceId = 1;

		public static void Main(string[] args)
		{
			RAATServerApp.Go(args);
		}
	}
}
