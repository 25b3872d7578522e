namespace Novell.Talsario.SystemUpdate.Utils
{
    /// <summary>
    /// Where a keystore lies, its passwords and the alias of its key.
    /// </summary>
    public class KeyStoreConfigInfo
    {
        public string KeyStorePath;
        public string KeyStorePass;
        public string KeyPass;
        public string KeyAlias;
    }
}
