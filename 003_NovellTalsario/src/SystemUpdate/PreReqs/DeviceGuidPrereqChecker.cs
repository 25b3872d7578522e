/*
 * Checks whether the device identifier written in a prerequisites XML file matches the identifier
 * of the device the updater is running on. It reports success when they match, failure with a
 * message when they differ, and not found when the file gives no identifier.
 */
using System;

namespace Novell.Talsario.SystemUpdate.PreReqs
{
    class DeviceGuidPrereqChecker : IPrereqChecker
    {
        const string PREREQ_NAME = "Device GUID";
        /// <summary>
        /// Stays empty until a mismatch is seen. A later successful call on the same instance does
        /// not clear it.
        /// </summary>
        private string _failureMessage = String.Empty;
        #region IPrereqChecker Members

        public string Name
        {
            get { return PREREQ_NAME; }
        }

        /// <summary>
        /// Reads the first deviceguid element. A missing file, a missing element or an empty value
        /// all give NOT_FOUND, because GetFirstXmlTagValue returns null for each. The comparison is
        /// exact and case-sensitive.
        /// </summary>
        public PrerequisiteStatus HasPrereqMet (string prereqsFile )
        {
            PrerequisiteStatus status = PrerequisiteStatus.SUCCESS;
            
            string xmlDeviceGUID = Novell.Talsario.SystemUpdate.StandaloneUpdater.Utility.GetFirstXmlTagValue(prereqsFile, "deviceguid");
            if ( ! String.IsNullOrEmpty (xmlDeviceGUID ) )
            {
                string crtDeviceGuid = StandaloneUpdater.StandaloneUpdater.GetDeviceID();
                if (xmlDeviceGUID.Equals(crtDeviceGuid))
                {
                    status = PrerequisiteStatus.SUCCESS;
                }
                else
                {
                    _failureMessage = "Device GUID " + crtDeviceGuid + " does not match the required GUID value " + xmlDeviceGUID;
                    status = PrerequisiteStatus.FAILURE;
                }
            }
            else
            {
                status = PrerequisiteStatus.NOT_FOUND;
                StandaloneUpdater.PrereqCheckerUtil.LogPrereqNotSet(PREREQ_NAME);
            }
            return status;
        }

        public string PrereqFailureMessage
        {
            get { return _failureMessage; }
        }
        
        #endregion
    }
}
