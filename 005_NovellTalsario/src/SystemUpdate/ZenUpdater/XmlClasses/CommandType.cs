/*
 * Enumerates command kinds: package installs, service and process control, file operations,
 * scripts, reboot, registry, certificate and schedule steps.
 */
using System.Xml.Serialization;

using Novell.Talsario.SystemUpdate;
using Novell.Talsario.SystemUpdateService.Wsdl;
using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;
using Novell.Talsario.SystemUpdate.ZenUpdater;

using log4net;
using Camux;

namespace Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses
{
	public enum CommandType
	{
		MSI,
		RPM,
		SERVICE_START,
		SERVICE_STOP,
		PROCESS_START,
		PROCESS_STOP,
		FILE_MOVE,
		FILE_DELETE,
		SCRIPT,
		REBOOT,
		REGISTRY,
		IMPORTCA,
		CREATECSR,
		CREATESCHEDULE,
		/// <summary>
		/// Last member, so its implicit value is 14.
		/// </summary>
		UNKNOWN
	}
}
