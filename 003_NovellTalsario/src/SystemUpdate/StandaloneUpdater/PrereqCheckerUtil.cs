/*
 * Holds the three fixed checker groups that StandaloneUpdater.HavePrerequisitesMet runs, plus a
 * log helper for checkers without a prerequisite.
 */
namespace Novell.Talsario.SystemUpdate.StandaloneUpdater
{
    using Novell.Talsario.SystemUpdate.PreReqs;

    public class PrereqCheckerUtil
    {
        /// <summary>
        /// Array order is evaluation order, and checking stops at the first non-SUCCESS status, so
        /// the agent version check runs before the GUID check.
        /// </summary>
        public static readonly IPrereqChecker[] DevicePrereqCheckers = new IPrereqChecker[] { new AgentVersionPrereqChecker(), new DeviceGuidPrereqChecker() };
        public static readonly IPrereqChecker[] CARemintPrereqCheckers = new IPrereqChecker[] { new CertificateRemintPrereqChecker(), new TargetDeviceGuidChecker() };
        public static readonly IPrereqChecker[] OSTargetPrereqCheckers = new IPrereqChecker[] { new AgentVersionPrereqChecker(), new OSTargetPrereqChecker(), new SatellitePrereqChecker() };

        /// <summary>
        /// Logs nothing when the name is null or empty.
        /// </summary>
        public static void LogPrereqNotSet(string prereqCheckerName)
        {
            if (!string.IsNullOrEmpty(prereqCheckerName))
            {
                Logger.GeneralDebugMessage(prereqCheckerName + " : No prerequisite set. ");
            }
        }
    }
}
