/*
 * Checks that the installed agent is at least the version named by requiredVersion in the
 * prerequisites file. The installed version is found through the native package utilities under a
 * fixed package name. A missing or empty requiredVersion passes the check and is only logged.
 * Otherwise the check returns FAILURE unless the comparison succeeds, and _failureMessage says
 * why.
 */
using System;
using Novell.Talsario.SystemUpdate.Utils;
using Novell.Talsario.SystemUpdate.PreReqs;

namespace Novell.Talsario.SystemUpdate.StandaloneUpdater
{
    class AgentVersionPrereqChecker : IPrereqChecker
    {
        private const string PREREQ_NAME = "Agent Version";
        /// <summary>
        /// Package name passed to INativePackageUtils to read the installed agent version.
        /// </summary>
        private const string AGENT_VERSION_PACKAGE = "TalsaRio Version Information";

        private string _failureMessage = String.Empty;

        public string Name
        {
            get
            {
                return PREREQ_NAME;
            }
        }

        public PrerequisiteStatus HasPrereqMet(string prereqsFile)
        {
            // Starts at FAILURE so that each path that does not explicitly succeed reports
            // failure.
            PrerequisiteStatus prereqMet = PrerequisiteStatus.FAILURE;
            string requiredVersion = Utility.GetFirstXmlTagValue(prereqsFile, "requiredVersion");
            if (!String.IsNullOrEmpty(requiredVersion))
            {
                INativePackageUtils nativeUtils = SUCore.GetNativeUtils();
                string installedAgentVersion = nativeUtils.GetInstalledProductVersion(AGENT_VERSION_PACKAGE);
                Logger.GeneralDebugMessage("Found installed agent version " + installedAgentVersion);
                // A null or empty installed version means the package could not be found, and that
                // fails the check rather than passing it.
                if (!String.IsNullOrEmpty(installedAgentVersion))
                {
                    // SUCCESS only when versionGreaterOrEqual accepts the installed version
                    // against the required one; otherwise the message records both versions for
                    // PrereqFailureMessage.
                    if (SharedUtilities.versionGreaterOrEqual(installedAgentVersion, requiredVersion))
                    {
                        Logger.GeneralDebugMessage("Installed agent version " + installedAgentVersion + " greater than or equal to required version " + requiredVersion);
                        prereqMet = PrerequisiteStatus.SUCCESS;
                    }
                    else
                    {
                        _failureMessage = "Installed agent version " + installedAgentVersion + " lesser than required version " + requiredVersion;
                    }
                }
                else
                {
                    _failureMessage = "No package found to detect agent version";
                }
            }
            else
            {
                // A prerequisite that is not set does not block the update.
                prereqMet = PrerequisiteStatus.SUCCESS;
                PrereqCheckerUtil.LogPrereqNotSet(PREREQ_NAME);
            }
            return prereqMet;
        }

        public string PrereqFailureMessage
        {
            get
            {
                return _failureMessage;
            }
        }
    }
}
