using System;
using Base;

namespace Base
{
	/// <summary>
	/// A simple interface to permit generic writing to logs of arbitrary destinations. This interface was 
	/// initially created to allow for logs of messages outside the context of a debug build.
	/// </summary>
	public interface ILogWriter
	{
		void WriteDebug (string s);
		void WriteTrace (string s);
		void WriteInfo (string s);
		void WriteWarning (string s);
		void WriteError (string s);
		void WriteCritical (string s);
	}

	/// <summary>
	/// Enum for specifying the relative priority of a log line. This value is compared against the global LogManager.LogLevel 
	/// prior to sending a message to a destination.
	/// 
	/// If the message doesn't have a high enough priority, it is dropped without consideration.
	/// </summary>
	public enum LogLevel
	{
		/// <summary>
		/// Levels are spaced by 10 so new ones can fit between existing values. With a threshold of
		/// Warning (40), Info (30) is dropped and Error (50) is kept. Off (100) is above Critical,
		/// so it drops everything.
		/// </summary>
		All = 0,
		Trace = 10,
		Debug = 20,
		Info = 30,
		Warning = 40,
		Error = 50,
		Critical = 60,
		Off = 100}
	;
}
