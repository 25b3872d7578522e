using System;

namespace Novell.Talsario.SystemUpdate.ZenUpdater
{
	/// <summary>
	/// Ends an update without the FINISHED status; the message names the status to report instead.
	/// </summary>
	public class DoNotMarkStatusFinishException : Exception
	{
		public DoNotMarkStatusFinishException(string status) : base(status)
		{
		}
	}
}
