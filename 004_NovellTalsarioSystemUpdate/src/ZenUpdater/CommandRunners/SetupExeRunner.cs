namespace Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners
{
    using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;
    using System;
    using System.IO;
    using System.Xml;


    public class SetupExeRunner : MsiCommandRunner
    {
        #region Declarations
        public const string PRODUCT_INFO = "PRODUCT_INFO";
        public const string PRODUCT_NAME = "ProductName";
        public const string PRODUCT_VERSION = "ProductVersion";

        private string _productName = "";
        public string ProductName
        {
            set
            {
                _productName = value;
            }
            get
            {
                return _productName;
            }
        }
        private string _productVersion = "";
        public string ProductVersion
        {
            set
            {
                _productVersion = value;
            }
            get
            {
                return _productVersion;
            }
        }
        #endregion

        /// <summary>
        /// Contructor
        /// </summary>
        /// <param name="command">UpdateCommand object</param>
        /// <param name="logDir">The log directory for this thread</param>
        public SetupExeRunner(Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses.UpdateCommand command, string logDir)
            : base(command, logDir)
        {
            // The setup arguments come from the command and are resolved when runCommand is
            // called, not here.
            cmd_options = command.CommandArguments;

            // Name and version stay empty unless both the PRODUCT_INFO option and the matching
            // attribute are present. An empty value disables the version check.
            if (command.hasZENOption(PRODUCT_INFO))
            {
                if (command.hasZENAttribute(PRODUCT_INFO, PRODUCT_NAME))
                {
                    ProductName = command.getZENAttributeValue(PRODUCT_INFO, PRODUCT_NAME);
                }
                if (command.hasZENAttribute(PRODUCT_INFO, PRODUCT_VERSION))
                {
                    ProductVersion = command.getZENAttributeValue(PRODUCT_INFO, PRODUCT_VERSION);
                }
            }
        }

        /// <summary>
        /// Checks if a newer version of the product is installed
        /// </summary>
        /// <returns>Boolean indicating whether newer version is installed</returns>
        public override bool newerVersionInstalled()
        {
            debugMessage("Checking for newer version");
            // Without both values, nothing can be compared, so setup is never skipped.
            if (ProductName.Length == 0 || ProductVersion.Length == 0)
            {
                debugMessage("Missing Product information, assuming false");
                return false;
            }
            debugMessage("Checking package " + resolveString(command.command));

            try
            {
                NativePackageUtilsWin32 utils = new NativePackageUtilsWin32();

                string packVersion = ProductVersion;
                string installedVersion = utils.GetInstalledProductVersion(ProductName);

                debugMessage("package version: " + packVersion + " installedVersion: " + installedVersion);
                // A product that is not installed gives an empty installed version and therefore
                // runs setup.
                if (String.IsNullOrEmpty(packVersion) || String.IsNullOrEmpty(installedVersion))
                {
                    return false;
                }

                // Equal versions also count as newer, so the same version is not reinstalled. Any
                // exception falls through to false, which means setup runs.
                if (SharedUtilities.versionGreaterOrEqual(installedVersion, packVersion))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                debugMessage("Exception caught trying to determine installed version " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Runs the command
        /// </summary>
        /// <returns>Boolean indicating whether the command was successfully executed</returns>
        public override bool runCommand()
        {
            bool ret = true;
            String file = resolveString(command.command);
            String options = cmd_options;
            options = resolveString(options) + getZESMInstallParam();
            debugMessage("Calling setup.exe");
            debugMessage("Installdrivers parameter to zesm setup.exe = " + options);
            // The installer arguments come from the command, followed by the value from
            // getZESMInstallParam.
            ret = installMSI(file, options);
            return ret;
        }

        /// <summary>
        /// To get the parameter value for Installdrivers parameter of zeus setup .
        /// The default value is ' INSTALLDRIVERS=0 ' , this value should be changed to ' INSTALLDRIVERS=1 '
        /// if the Location aware or lite components are enabled in the device.
        /// This method checks the Location aware/lite components enabled state prior to zesm setup
        /// after zesm setup , Location award/lite will retain the state change done with setup.exe controlled
        /// through installdrivers param.
        /// </summary>
        /// <returns>installDriverValue of Zesm setup</returns>
        private string getZESMInstallParam()
        {
            // The leading and trailing spaces let this value be appended straight into a command
            // line. It is also compared literally below.
            string installDriverValue = " INSTALLDRIVERS=0 ";
            debugMessage("Determining the installdrivers parameter for zesm setup.exe ");
            FileStream fStream = null;
            try
            {

                string isZESMEnabled = null;
                string isFDEnabled = null;
                string agentName_zesm = "agentsdisable.zesm";
                string agentName_fde = "agentsdisable.fde";

                XmlDocument doc = new XmlDocument();
                XmlNodeList elemListdoc;
                string strPath = Environment.GetEnvironmentVariable("TALSARIO_HOME");
                // If TALSARIO_HOME is unset, the path becomes relative to the root of the current
                // drive. The open fails and the default "0" is returned.
                fStream = new FileStream(strPath + @"\" + "cache\\zmd\\settings\\disableagents.xml", FileMode.Open);
                XmlReader xmlreader = new XmlTextReader(fStream) { XmlResolver = null };
                doc.Load(xmlreader);
                elemListdoc = doc.GetElementsByTagName("agent");

                for (int i = 0; i < elemListdoc.Count; i++)
                {
                    XmlNode node = elemListdoc[i];
                    XmlNodeList childrenNodes = node.ChildNodes;
                    // Each agent element is expected to hold a name child followed by a state
                    // child. Any other shape throws, and the default is kept.
                    XmlNode agentNode = childrenNodes[0];
                    XmlNode innermost = agentNode.FirstChild;

                    if (innermost.Value.Equals(agentName_zesm, StringComparison.OrdinalIgnoreCase))
                    {
                        isZESMEnabled = childrenNodes[1].FirstChild.Value;

                        if (isZESMEnabled != null && isZESMEnabled.Equals("enabled", StringComparison.OrdinalIgnoreCase))
                        {
                            installDriverValue = " INSTALLDRIVERS=1 ";
                            break; // No need to proceed further if the agent ZESM/FDE is enabled.
                        }

                    }

                    // Either the ZESM or the FDE agent being enabled is enough to install drivers.
                    if (innermost.Value.Equals(agentName_fde, StringComparison.OrdinalIgnoreCase))
                    {
                        isFDEnabled = childrenNodes[1].FirstChild.Value;

                        if (isFDEnabled != null && isFDEnabled.Equals("enabled", StringComparison.OrdinalIgnoreCase))
                        {
                            installDriverValue = " INSTALLDRIVERS=1 ";
                            break; // No need to proceed further if the agent ZESM/FDE is enabled.
                        }

                    }


                }

                debugMessage("ZESM component state : " + isZESMEnabled + " FDE component state : " + isFDEnabled);
                debugMessage("Install drivers state after reading ZESM/FDE component state : " + installDriverValue);

                //no action if the component is already enabled, else we need to check the location aware
                //lite state
                if (installDriverValue.Equals(" INSTALLDRIVERS=1 ", StringComparison.OrdinalIgnoreCase))
                {

                    // The stream is closed in the finally block on this early return.
                    return installDriverValue;
                }
                // The first stream is closed before the variable is reused for the second file.
                // Otherwise only the second stream would be closed in finally.
                fStream.Close();

                //check for location aware lite state.
                fStream = new FileStream(strPath + @"\" + "cache\\zmd\\settings\\LocationAwarenessLiteSettings.xml", FileMode.Open);
                xmlreader = new XmlTextReader(fStream) { XmlResolver = null };
                doc.Load(xmlreader);
                elemListdoc = doc.GetElementsByTagName("LocationLite");
                if (elemListdoc != null && elemListdoc.Count > 0)
                {
                    string isLocLiteEnabled = elemListdoc[0].FirstChild.Value;
                    // A LocationLite value of "false" counts as enabled; any other value leaves
                    // the drivers off.
                    if (isLocLiteEnabled != null && isLocLiteEnabled.Equals("false", StringComparison.OrdinalIgnoreCase))
                    { //location aware lite component is enabled.
                        installDriverValue = " INSTALLDRIVERS=1 ";
                    }
                }
                debugMessage("Install drivers state after reading location lite setting : " + installDriverValue);
            }
            catch (Exception e)
            {
                debugMessage("zesm setup.exe installdrivers param detection failed: exception: " + e.Message);
            }
            finally
            {
                if (fStream != null)
                    fStream.Close();
            }
            return installDriverValue;
        }

    }
}
