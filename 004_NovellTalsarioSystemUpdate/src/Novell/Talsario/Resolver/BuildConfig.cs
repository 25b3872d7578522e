using System;
using System.IO;

using Microsoft.Win32;

namespace Novell.Talsario.Resolver
{
	/// <summary>
	/// Contains the values of build time constants so that the ZMD
	/// 'shell' and the core libraries look in the same place for
	/// shared data like plugin files.
	/// </summary>
	class BuildConfig
	{
		/// <summary>
		/// Path to the central installation of ZMD
		/// </summary>
		public static string PREFIX;

		/// <summary>
		/// Path to the system configuration directory
		/// </summary>
		public static string SYSCONFDIR;

		/// <summary>
		/// Path to the config file directory
		/// </summary>
		public static string CONF_DIR;

		/// <summary>
		/// Path to the shared binary data directory
		/// </summary>
		public static string BINDIR;

		/// <summary>
		/// Path to the ZMD variable data directory
		/// </summary>
		public static string VAR_DIR;

		/// <summary>
		/// Path to the ZMD modules
		/// </summary>
		public static string MODULE_PATH;

		/// <summary>
		/// Path to the ZMD core set of libraries
		/// </summary>
		public static string LIB_PATH;

		/// <summary>
		/// Path to the ZMD language localization files
		/// </summary>
		public static string LANG_PATH;

		/// <summary>
		/// Path to the ZMD command handler scripts
		/// </summary>
		public static string HANDLER_PATH;

		/// <summary>
		/// Path to the ZMD password file
		/// </summary>
		public static string PASSWORD_FILE;

		/// <summary>
		/// Path to the file holding the initial user name and password
		/// combination for Web Service configurations
		/// </summary>
		public static string INITIAL_WEB_SERVICE_FILE;

		/// <summary>
		/// Path to the file holding the initial user name and password
		/// combination for File Service configurations
		/// </summary>
		public static string INITIAL_FILE_SERVICE_FILE;

		/// <summary>
		/// Path to the package cache directory
		/// </summary>
		public static string CACHE_PATH;

        /// <summary>
        /// Path to the shared resources directory.
        /// </summary>
         public static string RESOURCE_DIR;

         /// <summary>
         /// Path to the CA cert file
         /// </summary>
         public static string CA_CERT_FILE;

        /// <summary>
        /// full path to the DATA directory of zmd data structures
        /// </summary>
        public static string WORKING_DATA_PATH;

        /// <summary>
        /// Path to the work directory
        /// </summary>
        public static string WORKING_PATH;

        /// <summary>
        /// Path to the pstore directory
        /// </summary>
        public static string PROTECTED_STORE_DIR;

        /// <summary>
        /// work/addons folder where all the addons are copied for processing
        /// </summary>
        public static string IMG_ADDONS;

		/// <summary>
        /// Path to the status directory 
        /// </summary>
		public static string STATUS_PATH;

        /// <summary>
        /// Path to the help directory in shared.
        /// </summary>
        public static string HELP_DIR;

		/// <summary>
        /// Path to the system32 dir for windows
        /// </summary>
        public static string SYSTEM32_DIR;

        /// <summary>
        /// Path to the zpm directory
        /// </summary>
        public static string ZPM_DIR;

        /// <summary>
        /// Path to the esm directory
        /// </summary>
        public static string ESM_DIR;

        /// <summary>
        /// Path to the FDE directory
        /// </summary>
        public static string FDE_DIR;

		/// <summary>
        /// Path to the Casa bin directory
        /// </summary>
        public static string CASA_BIN_DIR;
        
		/// <summary>
        /// Path to the logs folder
        /// </summary>
        public static string LOG_DIR;
        
		
		/// <summary>
        /// Path to the install if one is found
        /// </summary>
        private static string m_installPath;

		/// <summary>
        /// Path to the casa install if one is found
        /// </summary>
        private static string m_casainstallPath;

		/// <summary>
        /// Gets the path to the directory where ZMD/ZUC are installed
        /// </summary>
        private static string InstallPath
        {
            // Resolved once per process and cached; the static constructor reads it first, so
            // every path field depends on it.
            get
            {
                // A cached empty string is replaced by the fallback in finally, so later reads
                // never see an empty path.
                if (m_installPath == null)
                {
                    try
                    {
                        RegistryKey zenUpdaterKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Novell\ZCM");
                        if (zenUpdaterKey != null)
                        {
                            m_installPath = (string)zenUpdaterKey.GetValue("AgentInstallPath");
                            zenUpdaterKey.Close();
                        }
                    }
                    catch (Exception)
                    {
                        // ok, the right value is guessed below
                    }
                    finally
                    {
                        // The fallback runs both when the registry value is absent or empty and
                        // when reading it threw. It assumes the current directory is one level
                        // below the install root, for example "C:\Agent\bin" giving "C:\Agent".
                        if (m_installPath == null || m_installPath.Length == 0)
                        {
                            m_installPath = System.IO.Directory.GetParent(System.IO.Directory.GetCurrentDirectory()).FullName;
                        }   
                    }
                }

                return m_installPath;
            }
        }

        /// <summary>
        /// Gets the path to the directory where CASA is installed
        /// </summary>
        private static string CASAInstallPath
        {
            // Unlike InstallPath there is no fallback, so this stays null when the service key or
            // its ImagePath is missing, and is looked up again on each read.
            get
            {
                if (m_casainstallPath == null)
                {
                    RegistryKey zcmKey = null;

                    try
                    {
                        zcmKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Novell Identity Store");
                        string casaImagePath = null;

                        if (zcmKey != null)
                        {
                            casaImagePath = (string) zcmKey.GetValue("ImagePath");
                        }

                        if (casaImagePath != null)
                        {
                            // ImagePath is often quoted because of spaces; the quotes must go
                            // before GetParent can parse it.
                            casaImagePath = casaImagePath.Replace("\"", string.Empty);
                            // Goes two levels up from the executable. For example
                            // "C:\Prog\CASA\bin\svc.exe" gives "C:\Prog\CASA", so a bin folder can
                            // be appended later.
                            DirectoryInfo casaDir = System.IO.Directory.GetParent(casaImagePath).Parent;
                            m_casainstallPath = casaDir.FullName;
                        }
                    }
                    catch (Exception)
                    {
                        // ok, we ignore that error for now
                    }
                    finally
                    {
                        // The key is closed even when parsing the image path throws.
                        if (null != zcmKey)
                        {
                            zcmKey.Close();
                        }
                    }
                    
                }

                return m_casainstallPath;
            }
        }
        
		/// <summary>
		/// Builds a set of config variables into the known locations
		/// based on the given install path
		/// </summary>
		public static void InitializeBuildConfig(string installPath) 
		{
			// Combining with an empty first part returns installPath unchanged; PREFIX and
			// SYSCONFDIR hold the same root.
			PREFIX = Path.Combine("", installPath);
			SYSCONFDIR = installPath;

			CONF_DIR = Path.Combine(PREFIX, "conf");
			BINDIR = Path.Combine(PREFIX, "bin");
			LOG_DIR = Path.Combine(PREFIX, "logs");
			VAR_DIR = Path.Combine(PREFIX, "var");

            // WORKING_PATH must be set before the DATA, addons and status paths, which are built
            // under it.
            WORKING_PATH = Path.Combine(PREFIX, "work");
            WORKING_DATA_PATH = Path.Combine(WORKING_PATH, "DATA");
            PROTECTED_STORE_DIR = Path.Combine(PREFIX, "pstore");

            IMG_ADDONS = Path.Combine(WORKING_PATH, "addons");
            HELP_DIR = Path.Combine(PREFIX, "help");
            // Built in two steps, for example "C:\Agent" gives "C:\Agent\work\zmd\status".
            STATUS_PATH = Path.Combine(WORKING_PATH, "zmd");
            STATUS_PATH = Path.Combine(STATUS_PATH, "status");
            RESOURCE_DIR = Path.Combine(PREFIX, "resources");
			
			LIB_PATH = Path.Combine(PREFIX, "lib");
			LANG_PATH = Path.Combine(PREFIX, "lang");
			// BINDIR must already be assigned, because modules and handlers live under bin.
			MODULE_PATH = Path.Combine(BINDIR, "modules");
			HANDLER_PATH = Path.Combine(BINDIR, "handlers");

			/* top-level variable config files */
			INITIAL_WEB_SERVICE_FILE = SYSCONFDIR + Path.DirectorySeparatorChar 
				+ "conf" +
				Path.DirectorySeparatorChar + "initial-web-service";

			// This is built by concatenation rather than Path.Combine, so a trailing separator on
			// SYSCONFDIR gives a doubled separator.
			INITIAL_FILE_SERVICE_FILE = SYSCONFDIR + Path.DirectorySeparatorChar 
				+ "conf" + 
				Path.DirectorySeparatorChar + "initial-file-service";

			PASSWORD_FILE = SYSCONFDIR + 
			Path.DirectorySeparatorChar + "novell"+Path.DirectorySeparatorChar+"zmd.passwd";

            CACHE_PATH = Path.Combine(PREFIX, "cache");
			// Gives "<root>\cache\zmd".
			CACHE_PATH = Path.Combine(CACHE_PATH, "zmd");

            CA_CERT_FILE = SYSCONFDIR+Path.DirectorySeparatorChar+"CA_CERT";
            SYSTEM32_DIR = Environment.GetFolderPath(Environment.SpecialFolder.System);
            ZPM_DIR = Path.Combine(PREFIX,"zpm");
            ESM_DIR = Path.Combine(PREFIX,"esm");
            FDE_DIR = Path.Combine(PREFIX,"FDE");
		}

		/// <summary>
		/// Builds a set of config variables based on the given CASA install path
		/// </summary>
		public static void InitializeCASABuildConfig(string casaInstallPath)
		{
            // A null CASA path leaves CASA_BIN_DIR null, so callers must handle a missing identity
            // store.
            if(casaInstallPath != null)
            {
				CASA_BIN_DIR = Path.Combine(casaInstallPath, "bin");
			}
		}

		/// <summary>
		/// When the class is instantiated, build the configuration info
		/// </summary>
		static BuildConfig()
		{
			// Both paths are read before any field is set, because the init methods only take the
			// resolved values.
			string installPath = InstallPath;
			string casaInstallPath = CASAInstallPath;

			InitializeBuildConfig(installPath);
            InitializeCASABuildConfig( casaInstallPath );
		}
	}
}
