/*
 * Turns the zenoptions of an update command into a certificate activator configuration file.
 * runCommand parses the command's options as XML and copies a fixed set of recognised child
 * elements of the first zenoptions element into a new document rooted at Remint. When
 * ZoneCAExpired is true, it also adds the local path of the cached device registration response
 * taken from the SQLite entry store. The document is written to SCHEDULE_FILE only when every step
 * has succeeded.
 */
using System;
using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;
using System.Xml;
using System.IO;
using Novell.Talsario.SystemUpdate.Sqlite;

namespace Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners
{
    public class CreateScheduleCommandRunner : CommandRunner
    {
        /// <summary>
        /// These names form the whitelist of zenoptions children copied into the schedule file.
        /// Matching is case-insensitive, and any other element is left out.
        /// </summary>
        private static readonly string SCHEDULE_ELEMENT_NAME = "Schedule";
        private static readonly string UPDATE_GUID_ELEMENT_NAME = "UpdateGUID";
        private static readonly string ALTHOST_NAMES_ELEMENT_NAME = "AltHostNames";


        private static readonly string CERT_ACTIVATION_SCHEDULE_ELEMENT_NAME = "CertActivationSchedule";
        private static readonly string CERT_VERIFICATION_SCHEDULE_ELEMENT_NAME = "CertVerificationSchedule";
        private static readonly string CERT_CLEANUP_SCHEDULE_ELEMENT_NAME = "CertCleanUpSchedule";
        private static readonly string CURRENT_CA_CERT_ELEMENT_NAME = "CurrentCACert";
        private static readonly string CATYPE_ELEMENT_NAME = "CAType";
        private static readonly string REMINTTYPE_ELEMENT_NAME = "RemintType";
        private static readonly string COMMONNAME_ELEMENT_NAME = "CommonName";
        private static readonly string REMINTMODE_ELEMENT_NAME = "RemintMode";
        private static readonly string ELEMENT_NAME_HAS_CA_EXPIRED = "ZoneCAExpired";
        private static readonly string ELEMENT_NAME_REMINT = "Remint";
        
        /// <summary>
        /// Resolved once when the class is first used. Each successful run overwrites this file.
        /// </summary>
        public static readonly string SCHEDULE_FILE = Path.Combine(Resolver.BuildConfig.CONF_DIR, "CertificateActivator.xml");


        public CreateScheduleCommandRunner(UpdateCommand command, string logDir) : base(command, logDir)
        {
            
        }

        public override bool runCommand()
        {
            bool isSuccess = true;
            debugMessage("Starting create schedule command runner");
            XmlDocument doc = new XmlDocument();
            // The output root is named Remint. All copied options and the optional file path
            // become its direct children.
            XmlNode remintNode = doc.CreateElement(ELEMENT_NAME_REMINT);
            doc.AppendChild(remintNode);
            bool isCAExpired = false;
            string options = command.options;
            debugMessage("zenoption for create schedule :" + options);
            XmlDocument exdoc = new XmlDocument();
            // LoadXml failures are not caught here, so malformed options end the run with an
            // exception instead of a false result.
            exdoc.LoadXml(options);
            XmlElement rootElem = exdoc.DocumentElement;
            // Only the first zenoptions element found anywhere under the root is read, and its
            // element children are the option entries.
            XmlNodeList cmdoptionsNodeList = rootElem.GetElementsByTagName("zenoptions");
            if (cmdoptionsNodeList.Count > 0)
            {
                foreach (XmlNode node in cmdoptionsNodeList[0].ChildNodes)
                {
                    if (node is XmlElement)
                    {
                        XmlElement elOption = (XmlElement)node;
                        string option = elOption.Name.ToLower();
                        if (option != null)
                        {
                            if (option.Equals(SCHEDULE_ELEMENT_NAME, StringComparison.OrdinalIgnoreCase) ||
                                option.Equals(CERT_ACTIVATION_SCHEDULE_ELEMENT_NAME, StringComparison.OrdinalIgnoreCase) ||
                                option.Equals(CERT_VERIFICATION_SCHEDULE_ELEMENT_NAME, StringComparison.OrdinalIgnoreCase) ||
                                option.Equals(CERT_CLEANUP_SCHEDULE_ELEMENT_NAME, StringComparison.OrdinalIgnoreCase) ||
                                option.Equals(CURRENT_CA_CERT_ELEMENT_NAME, StringComparison.OrdinalIgnoreCase) ||
                                option.Equals(CATYPE_ELEMENT_NAME, StringComparison.OrdinalIgnoreCase) ||
                                option.Equals(REMINTTYPE_ELEMENT_NAME, StringComparison.OrdinalIgnoreCase) ||
                                option.Equals(ELEMENT_NAME_HAS_CA_EXPIRED, StringComparison.OrdinalIgnoreCase) ||
                                option.Equals(REMINTMODE_ELEMENT_NAME, StringComparison.OrdinalIgnoreCase) ||
                                option.Equals(COMMONNAME_ELEMENT_NAME, StringComparison.OrdinalIgnoreCase)||
                                option.Equals(UPDATE_GUID_ELEMENT_NAME, StringComparison.OrdinalIgnoreCase) ||
                                option.Equals(ALTHOST_NAMES_ELEMENT_NAME, StringComparison.OrdinalIgnoreCase))                               
                            {
                                // ImportNode with deep set copies the element, with its attributes
                                // and children, into the new document, since a node owned by exdoc
                                // cannot be appended to doc directly.
                                XmlNode updatenode = remintNode.OwnerDocument.ImportNode(node, true);
                                remintNode.AppendChild(updatenode);
                            }
                        }
                        if (option != null && option.Equals(ELEMENT_NAME_HAS_CA_EXPIRED, StringComparison.OrdinalIgnoreCase))
                        {
                            debugMessage("Reading the value corresponding to ZoneCAExpired option, and value is -" + elOption.InnerText);
                            if (elOption.InnerText != null)
                            {
                                // Boolean.Parse accepts only "true" or "false" in any case, with
                                // surrounding spaces. Any other text throws, and this is not
                                // caught, so the file is not written. Since ZoneCAExpired is also
                                // in the whitelist, it is copied as well as read.
                                isCAExpired = Boolean.Parse(elOption.InnerText);
                            }
                        }
                    }
                }
            }
            
            if (isCAExpired)
            {
                debugMessage("ZoneCA is Expired, so getting the device registration response file path location from sqlite");
                try
                {
                    // Looks up the local path stored for the device response cache key under the
                    // public user. If that file does not exist, no path element is added and the
                    // run still succeeds.
                    FileInfo cachedEntryPath = SqliteEntryInfoProvider.Instance.GetObjectEntryLocalPathField(Utils.CertificateConstants.DEVICE_RESPONSE_CACHE_KEY, UserContext.PublicUser);
                    debugMessage("Cached Entry File path -" + cachedEntryPath.FullName);
                    String filePath = null;
                    if (cachedEntryPath.Exists)
                    {
                        try
                        {
                            filePath = cachedEntryPath.FullName;
                            XmlNode filepathNode = doc.CreateElement(Utils.CertificateConstants.ELEMENT_NAME_CACHED_DEVICE_RESPONSE_FILEPATH);
                            filepathNode.InnerText = filePath;
                            XmlNode filePathNode = remintNode.OwnerDocument.ImportNode(filepathNode, true);
                            remintNode.AppendChild(filePathNode);
                        }
                        catch (Exception exc)
                        {
                            throw new Exception("Exception during adding the new node for file path" + exc);
                        }
                    }

                }
                catch (Exception e)
                {
                    // Any failure in the lookup or in adding the path element marks the run as
                    // failed. That skips saving, so an earlier schedule file is left in place.
                    debugMessage("Exception occured -" + e);
                    isSuccess = false;
                }
            }
            if (isSuccess)
            {
                // XmlDocument.Save replaces any existing file at this path.
                doc.Save(SCHEDULE_FILE);
                debugMessage("Successfully created the configuration file created for certificate activator");

                debugMessage("Finished create schedule command runner");
            }
            return isSuccess;
        }




    }
}
