using System;
using System.IO;
using Novell.Talsario.SystemUpdate.StandaloneUpdater;

namespace Novell.Talsario.SystemUpdate.PreReqs
{
    class CertificateRemintPrereqChecker : IPrereqChecker
    {
        private const string PREREQ_NAME = "Certificate Remint";
        private string _failureMessage = String.Empty;        

        public string Name
        {
            get
            {
                return PREREQ_NAME;
            }
        }

        /// <summary>
        /// Certificate reminting prereq doesn't mark an update as unapplicable
        /// Its only purpose is to mark if this update is a reminting update or not.
        /// </summary>
        /// <param name="prereqsFile">Path to file that has prereq values</param>
        /// <returns></returns>
        public PrerequisiteStatus HasPrereqMet(string prereqsFile)
        {
            // Never reports failure. Any non-empty isRemintUpdate value gives SUCCESS, even
            // "false". A missing or empty tag gives NOT_FOUND, and the failure message stays
            // empty.
            PrerequisiteStatus prereqMet = PrerequisiteStatus.SUCCESS;
            string isRemintString = Utility.GetFirstXmlTagValue(prereqsFile, "isRemintUpdate");
            if (!string.IsNullOrEmpty(isRemintString))
            {
                prereqMet = PrerequisiteStatus.SUCCESS;
            }
            else
            {
                prereqMet = PrerequisiteStatus.NOT_FOUND;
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
