/*
 * An exception that carries a StatusMessage, which starts as UNKNOWN. The string constructor sets
 * only the base message. The StatusMessage constructor leaves the base message at its default, and
 * the status can be read back or replaced later.
 */
using System;
using System.Xml.Serialization;
using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;

namespace Novell.Talsario.SystemUpdate.ZenUpdater
{
	/// <summary>
	/// Custom exception class for the ZenUpdater.
	/// </summary>
	public class ZenUpdateException : Exception
	{
		private StatusMessage statusMessage = StatusMessage.UNKNOWN;

		public ZenUpdateException(string message) : base(message)
		{
		}

		public ZenUpdateException(StatusMessage message)
		{
			statusMessage = message;
		}

        /// <summary>
        /// Gets the status message.
        /// </summary>
		public StatusMessage GetStatusMessage()
		{
			return statusMessage;
		}

        public void SetStatusMessage(StatusMessage message)
        {
            statusMessage = message;
        }
	}
}
