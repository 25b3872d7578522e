/*
 * Decides whether an update applies to this device by comparing the device GUID against a
 * comma-separated targetDeviceGuids list read from the prerequisites file. An absent list means
 * the update applies to every device.
 */
using System;
using Novell.Talsario.SystemUpdate.StandaloneUpdater;

namespace Novell.Talsario.SystemUpdate.PreReqs
{
    class TargetDeviceGuidChecker : IPrereqChecker
    {
         private const string PREREQ_NAME = "UpdateTargetDevice";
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
             // Starts at FAILURE so that only an exact match in the loop below can turn it into
             // SUCCESS.
             PrerequisiteStatus prereqMet = PrerequisiteStatus.FAILURE;
             string targetDeviceGuid = Utility.GetFirstXmlTagValue(prereqsFile, "targetDeviceGuids");
             if (targetDeviceGuid != null)
             {
                // Entries are not trimmed and Equals is an ordinal, case-sensitive comparison, so
                // "aa,bb" matches a device GUID of "bb" but "aa, bb" does not.
                string[] targetDeviceGuids = targetDeviceGuid.Split(',');
                string deviceGuid = SharedUtilities.GetDeviceGuid();
                foreach (string guid in targetDeviceGuids)
                {
                    if (deviceGuid.Equals(guid))
                    {
                        prereqMet = PrerequisiteStatus.SUCCESS;
                        break;
                    }
                }
                // On a miss the message is kept for PrereqFailureMessage and also logged.
                if (prereqMet != PrerequisiteStatus.SUCCESS)
                {
                    _failureMessage = "Update is not applicable for the current device";
                    PrereqCheckerUtil.LogPrereqNotSet(_failureMessage);
                }
            }
            else
            {
                // No targetDeviceGuids tag means the update is not limited to particular devices.
                prereqMet = PrerequisiteStatus.SUCCESS;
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
