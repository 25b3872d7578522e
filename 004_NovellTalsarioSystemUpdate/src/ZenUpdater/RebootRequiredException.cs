using System;
using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;


namespace Novell.Talsario.SystemUpdate.ZenUpdater
{
	/// <summary>
	/// Exception indicating that a reboot is required to update the resources. 
	/// This is the case when important resources such as TalsaRio services 
	/// are updated and cannot be updated live
	/// </summary>
	class RebootRequiredException:Exception
	{
		/// <summary>
		/// Carries no message; the type alone signals that a reboot is needed.
		/// </summary>
		public RebootRequiredException():base()
		{
		}
	}
}
