using System;
using Novell.Talsario.SystemUpdate.ZenUpdater;
using Novell.Talsario.Resolver;

namespace Novell.Talsario.SystemUpdate.ZenUpdater
{
	/// <summary>
	/// This is an exception that is thrown if the process 
	/// timed-out
	/// </summary>
	public class ProcessTimedOutException : Exception
	{
		/// <param name="processName"></param>
		public ProcessTimedOutException(string processName) : base(processName + " timed out")
		{
			// Carries only the message built from the process name.
			;
		}
	}
}
