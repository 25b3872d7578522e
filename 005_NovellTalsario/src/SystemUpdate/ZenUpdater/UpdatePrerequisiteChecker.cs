using System;
using System.IO;

namespace Novell.Talsario.SystemUpdate.ZenUpdater
{
	/// <summary>
	/// Checks, before an update's commands run, that the device can take the update; a failed
	/// check throws with the key of the message that tells why.
	/// </summary>
	public static class UpdatePrerequisiteChecker
	{
		public static void DoPreReq()
		{
			CheckNoPreviousUpdatePendingReboot();
		}

		/// <summary>
		/// An update that needed a reboot leaves update_needs_reboot in its status folder until the
		/// device restarts.
		/// </summary>
		private static void CheckNoPreviousUpdatePendingReboot()
		{
			DirectoryInfo statusBase = ZENUpdater.statusDir.Parent;
			foreach (DirectoryInfo updateDir in statusBase.GetDirectories())
			{
				if (File.Exists(Path.Combine(updateDir.FullName, "update_needs_reboot")))
				{
					ZENUpdater.debugMessage("Update " + updateDir.Name + " is waiting for a reboot");
					throw new Exception("PRECHQ_PREVIOUS_UPDATE_PENDING_REBOOT");
				}
			}
		}
	}
}
