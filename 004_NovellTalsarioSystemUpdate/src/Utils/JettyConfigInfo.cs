using System;
using System.IO;
using Novell.Talsario.Resolver;

namespace Novell.Talsario.SystemUpdate.Utils
{
    /// <summary>
    /// The keystore of the satellite's web server, as its jetty.properties names it in the
    /// security folder: keystore.path, keystore.password, key.password and key.alias.
    /// </summary>
    public class JettyConfigInfo : KeyStoreConfigInfo
    {
        public static readonly string JETTY_PROPERTIES_FILE = Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), "jetty.properties");

        /// <summary>
        /// Throws when the file or one of its values is missing.
        /// </summary>
        public void Initialize()
        {
            if (!File.Exists(JETTY_PROPERTIES_FILE))
            {
                throw new FileNotFoundException("jetty.properties not found", JETTY_PROPERTIES_FILE);
            }
            Properties properties = new Properties(JETTY_PROPERTIES_FILE);
            KeyStorePath = Required(properties, "keystore.path");
            KeyStorePass = Required(properties, "keystore.password");
            KeyPass = Required(properties, "key.password");
            KeyAlias = Required(properties, "key.alias");
        }

        private static string Required(Properties properties, string key)
        {
            string value = properties.get(key);
            if (String.IsNullOrEmpty(value))
            {
                throw new CertificateConfigureException(key + " is not set in " + JETTY_PROPERTIES_FILE);
            }
            return value;
        }
    }
}
