/*
 * Resolves the agent's install root from the registry, falling back to the parent of the current
 * working directory, and derives the installation folder and file paths from it into public static
 * fields. A second root, for a separately installed identity-store service, comes from that
 * service's registered executable path and feeds only CASA_BIN_DIR. The static constructor fills
 * the fields on first use of the class, so reading any field triggers the registry lookups. The
 * two Initialize methods are public and can be called again to re-point the fields.
 */
using System;
using Microsoft.Win32;
using System.IO;

namespace Novell.Talsario.Resolver
{
    class BuildConfig
    {
        public static String PREFIX;
        public static String SYSCONFDIR;
        public static String CONF_DIR;
        public static String BINDIR;
        public static String VAR_DIR;
        public static String MODULE_PATH;
        public static String LIB_PATH;
        public static String LANG_PATH;        
        public static String HANDLER_PATH;
        public static String PASSWORD_FILE;
        public static String INITIAL_WEB_SERVICE_FILE;
        public static String INITIAL_FILE_SERVICE_FILE;
        public static String CACHE_PATH;
        public static String RESOURCE_DIR;
        public static string CA_CERT_FILE;
        public static String WORKING_DATA_PATH;
        public static string WORKING_PATH;
        public static String PROTECTED_STORE_DIR;
        public static String IMG_ADDONS;
        public static String STATUS_PATH;
        public static String HELP_DIR;
        public static String SYSTEM32_DIR;
        public static String ZPM_DIR;
        public static String ESM_DIR;
        public static String FDE_DIR;
        public static String CASA_BIN_DIR;
        public static String LOG_DIR;

        /// <summary>
        /// Runs once, before the first access to any static member. Both roots are read before
        /// initializing, which keeps the registry work inside the property getters, and each getter
        /// caches its result.
        /// </summary>
        static BuildConfig()
        {
            String installPath = InstallPath;
            String casainstallPath = CASAInstallPath;
            InitializeBuildConfig(installPath);
            InitializeCASABuildConfig(casainstallPath);
        }

        /// <summary>
        /// Cached install root, filled on the first read of InstallPath.
        /// </summary>
        private static String m_installPath;

        private static String InstallPath
        {
            get
            {
                // The AgentInstallPath registry value is tried first, and any exception there is
                // swallowed. When nothing usable was read, the finally block substitutes the
                // parent of the current working directory, e.g. a working directory ...\Agent\bin
                // gives ...\Agent.
                if (m_installPath == null)
                {
                    try
                    {
                        RegistryKey subKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Novell\\ZCM");
                        if (subKey != null)
                        {
                            m_installPath = (string)subKey.GetValue("AgentInstallPath");
                            subKey.Close();
                        }
                    }
                    catch (Exception e)
                    {
                    }
                    finally
                    {
                        if (m_installPath == null || m_installPath.Length == 0)
                        {
                            m_installPath = Directory.GetParent(Directory.GetCurrentDirectory()).FullName;
                        }
                    }
                }
                return m_installPath;
            }
        }

        /// <summary>
        /// Cached service root. It stays null when the service key or its ImagePath is missing or
        /// parsing fails, and is then looked up again on the next read.
        /// </summary>
        private static String m_casainstallPath;

        private static String CASAInstallPath
        {
            get
            {
                if (m_casainstallPath == null)
                {
                    RegistryKey subKey = null;
                    try
                    {
                        subKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Novell Identity Store");
                        string path = null;
                        if (subKey != null)
                        {
                            path = (string)subKey.GetValue("ImagePath");
                        }
                        // ImagePath is the service executable, so quotes are stripped and the root
                        // is two levels up, e.g. "C:\Svc\bin\store.exe" gives C:\Svc\bin and then
                        // C:\Svc.
                        if (path != null)
                        {
                            path = path.Replace("\"", string.Empty);
                            DirectoryInfo binDIr = Directory.GetParent(path);
                            DirectoryInfo casaInstalDir = binDIr.Parent;
                            m_casainstallPath = casaInstalDir.FullName;
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                    finally
                    {
                        if (subKey != null)
                        {
                            subKey.Close();
                        }
                    }
                }
                return m_casainstallPath;
            }
        }

        public static void InitializeBuildConfig(String installPath)
        {
            // Combining with an empty first part just yields installPath, so PREFIX and SYSCONFDIR
            // hold the same root and every other path hangs off one of them.
            PREFIX = System.IO.Path.Combine("",installPath);
            SYSCONFDIR = installPath;
            CONF_DIR = System.IO.Path.Combine(PREFIX, "conf");
            BINDIR = System.IO.Path.Combine(PREFIX, "bin");
            VAR_DIR = System.IO.Path.Combine(PREFIX, "var");
            WORKING_PATH = System.IO.Path.Combine(PREFIX, "work");
            WORKING_DATA_PATH = System.IO.Path.Combine(WORKING_PATH, "DATA");
            PROTECTED_STORE_DIR = System.IO.Path.Combine(PREFIX, "pstore");
            IMG_ADDONS = System.IO.Path.Combine(WORKING_PATH, "addons");
            HELP_DIR = System.IO.Path.Combine(PREFIX, "help");
            // Built in two steps, giving work\zmd\status below the root. CACHE_PATH below is built
            // the same way as cache\zmd.
            STATUS_PATH = System.IO.Path.Combine(WORKING_PATH, "zmd");
            STATUS_PATH = System.IO.Path.Combine(STATUS_PATH, "status");
            RESOURCE_DIR = System.IO.Path.Combine(PREFIX, "resources");
            LIB_PATH = System.IO.Path.Combine(PREFIX, "lib");
            LANG_PATH = System.IO.Path.Combine(PREFIX, "lang");
            MODULE_PATH = System.IO.Path.Combine(BINDIR, "modules");
            HANDLER_PATH = System.IO.Path.Combine(BINDIR, "handlers");
            // These file paths are joined by hand with the platform separator. The first two fall
            // in the same folder as CONF_DIR because SYSCONFDIR equals PREFIX.
            INITIAL_WEB_SERVICE_FILE = SYSCONFDIR + System.IO.Path.DirectorySeparatorChar + "conf" + System.IO.Path.DirectorySeparatorChar + "initial-web-service";
            INITIAL_FILE_SERVICE_FILE = SYSCONFDIR + System.IO.Path.DirectorySeparatorChar + "conf" + System.IO.Path.DirectorySeparatorChar + "initial-file-service";
            PASSWORD_FILE = SYSCONFDIR + System.IO.Path.DirectorySeparatorChar + "novell" + System.IO.Path.DirectorySeparatorChar + "zmd.passwd";
            CACHE_PATH = System.IO.Path.Combine(PREFIX, "cache");
            CACHE_PATH = System.IO.Path.Combine(CACHE_PATH, "zmd");
            CA_CERT_FILE = SYSCONFDIR + System.IO.Path.DirectorySeparatorChar + "CA_CERT";
            // The only path not derived from the install root: the operating system's system
            // folder.
            SYSTEM32_DIR = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);
            ZPM_DIR = System.IO.Path.Combine(PREFIX, "zpm");
            ESM_DIR = System.IO.Path.Combine(PREFIX, "esm");
            FDE_DIR = System.IO.Path.Combine(PREFIX, "FDE");
            LOG_DIR = System.IO.Path.Combine(PREFIX, "logs");
        }

        public static void InitializeCASABuildConfig(string casaInstallPath)
        {
            // A null root, from a missing service registration, leaves CASA_BIN_DIR at its
            // previous value, which is null on first initialization.
            if (casaInstallPath != null)
            {
                CASA_BIN_DIR = System.IO.Path.Combine(casaInstallPath, "bin");
            }
        }
    }
}
