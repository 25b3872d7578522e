/*
 * Queries Windows Installer through P/Invoke into msi.dll and, for upgrade codes, the registry.
 * Three lookups walk the installed-product list by index with MsiEnumProducts until they find a
 * match or reach the end of the list. Two match on product name, to test presence or to read the
 * version, and one matches on product code to read the version. The upgrade-code lookup packs the
 * GUID into the registry's form, reads the product codes listed under it, unpacks each one and
 * keeps the greatest version. GetPropertyFromPackage reads one row of a package file's Property
 * table. All diagnostics go through the static DebugMessage delegate.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace Novell.Talsario.SystemUpdate
{
    /// <summary>
    /// Package utilities specific to Microsoft Windows.
    /// </summary>
    public class NativePackageUtilsWin32 : INativePackageUtils
    {
        public const int ERROR_SUCCESS = 0;
        /// <summary>
        /// MsiEnumProducts returns this once the index passes the last installed product; each
        /// enumeration loop treats it as the normal end of the list, not as an error.
        /// </summary>
        public const int ERROR_NO_MORE_ITEMS = 259;

        /// <summary>
        /// Property names passed to MsiGetProductInfo: the product's display name, used for name
        /// matching, and its version string.
        /// </summary>
        public const string INSTALLPROPERTY_INSTALLEDPRODUCTNAME = "InstalledProductName";
        public const string INSTALLPROPERTY_VERSIONSTRING = "VersionString";

        /// <summary>
        /// When no delegate has been set, the getter fills in a do-nothing default, so every call
        /// site can invoke DebugMessage without a null check; assigning null brings the default
        /// back on the next read.
        /// </summary>
        public static GeneralDebugMessageDelegate DebugMessage { get
                { 
                    if(_debugMessage==null)
                        _debugMessage = DebugMessageDefaultImpl;; 
                    return _debugMessage;
                } 
            set{ _debugMessage = value;} }
        private static GeneralDebugMessageDelegate _debugMessage;
        static void DebugMessageDefaultImpl(string message) {}

        /// <summary>
        /// len is in/out: on entry it must hold the buffer capacity in characters, and on return it
        /// holds the length of the value, which is why every caller resets it from Capacity before
        /// each call. A value too long for the buffer makes the call fail with ERROR_MORE_DATA
        /// instead of being truncated.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 MsiGetProductInfo(string product,
                                                       string property,
                                                       [Out] StringBuilder valueBuf,
                                                       ref int len);

        /// <summary>
        /// The index must start at zero and rise by one per call. productBuf receives the braced
        /// product-code GUID, which needs 39 characters including the terminator, well within the
        /// 256 the callers allocate.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 MsiEnumProducts(int iProductIndex,
                                                     [Out] StringBuilder productBuf);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern uint MsiOpenDatabase(string path, IntPtr openMode,
		    out IntPtr database);

        [DllImport("msi.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        private static extern uint MsiCloseHandle(IntPtr handle);

        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        private static extern uint MsiDatabaseOpenView(IntPtr handle, string query,
            out IntPtr viewHandle);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 MsiViewExecute(
            IntPtr viewHandle,
            IntPtr recordHandle);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern UInt32 MsiViewFetch(IntPtr view,
            out IntPtr record);

        /// <summary>
        /// count is in/out like MsiGetProductInfo's len: the buffer capacity on entry, the
        /// characters copied on return.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiRecordGetString(IntPtr record,
	        uint field, StringBuilder data, ref uint count);

        /// <summary>
        /// For a string field this returns its length in characters without the terminating null;
        /// zero means the field is empty or null.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiRecordDataSize(IntPtr record, uint field);

        public const string MSIDBOPEN_READONLY = "\0";

        /// <summary>
        /// Returns true when any installed product's display name equals productName, ignoring
        /// case. A product whose name can't be read is logged and skipped. An enumeration error
        /// ends the search with false unless a match came first.
        /// </summary>
        public bool IsProductInstalled(string productName)
        {
            bool installed = false;
            uint rc;
            Int32 cnt = 0;
            Int32 size = 256;
            StringBuilder prodCode = new StringBuilder(size);
            StringBuilder valueBuf = new StringBuilder(size);
            do
            {
                // cnt++ passes the current index and then advances it, so the first call asks for
                // index 0.
                rc = MsiEnumProducts(cnt++,
                                     prodCode);

                if (rc == ERROR_SUCCESS)
                {
                    uint rc2;
                    // The previous call overwrote size with a returned length, so it is reset to
                    // the full capacity before each query.
                    size = valueBuf.Capacity;
                    rc2 = MsiGetProductInfo(prodCode.ToString(),
                                           INSTALLPROPERTY_INSTALLEDPRODUCTNAME,
                                           valueBuf,
                                           ref size);
                    if (rc2 == ERROR_SUCCESS)
                    {
                        if (string.Compare(productName,
                                           valueBuf.ToString(),
                                           true) == 0)
                        {
                            // match found
                            installed = true;
                        }
                    }
                    else
                    {
                        DebugMessage(String.Format("MsiGetProductInfo(\"{0}\") for product name returned {1}", prodCode.ToString(), rc2));
                    }
                }
            } while (!installed && rc == ERROR_SUCCESS);
            // rc is ERROR_SUCCESS here only when a match ended the loop.
            switch (rc)
            {
                case ERROR_SUCCESS:
                    break; // expected
                case ERROR_NO_MORE_ITEMS:
                    break; // end of process list case
                default:
                    DebugMessage(String.Format("Error {0} enumerating MSI installed products.", rc));
                    break;
            }

            if (!installed)
            {
                DebugMessage(String.Format("Did not find {0} in the MSI database", productName));
            }

            return installed;
        }

        /// <summary>
        /// Walks the products as IsProductInstalled does, but on the first name match it reads the
        /// version string and stops. The match alone ends the loop, so a failed version read yields
        /// null even if a later product has the same name. Null is also returned when nothing
        /// matches.
        /// </summary>
        public string GetInstalledProductVersion(string packageName)
        {
            bool installed = false;
            uint rc;
            Int32 cnt = 0;
            Int32 size = 256;
            StringBuilder prodCode = new StringBuilder(size);
            StringBuilder productName = new StringBuilder(size);
            StringBuilder productVersion = new StringBuilder(size);
            string installedVersion = null;
            do
            {
                rc = MsiEnumProducts(cnt++,
                                     prodCode);

                if (rc == ERROR_SUCCESS)
                {
                    uint rc2;
                    size = productName.Capacity;
                    rc2 = MsiGetProductInfo(prodCode.ToString(),
                                           INSTALLPROPERTY_INSTALLEDPRODUCTNAME,
                                           productName,
                                           ref size);
                    if (rc2 == ERROR_SUCCESS)
                    {
                        if (string.Compare(packageName,
                                           productName.ToString(),
                                           true) == 0)
                        {
                            // match found
                            installed = true;
                            // size still holds the name length from the previous call, so it is
                            // reset to the version buffer's capacity.
                            size = productVersion.Capacity;
                            rc2 = MsiGetProductInfo(prodCode.ToString(),
                                               INSTALLPROPERTY_VERSIONSTRING,
                                               productVersion,
                                               ref size);
                            if (rc2 == ERROR_SUCCESS)
                            {
                                installedVersion = productVersion.ToString();
                            }
                            else
                            {
                                DebugMessage(String.Format("Error {0} calling MsiGetProductInfo(\"{1}\"...)", rc2, prodCode.ToString()));
                            }
                        }
                    }
                    else
                    {
                        DebugMessage(String.Format("Error {0} calling MsiGetProductInfo(\"{1}\"...)", rc2, prodCode.ToString()));
                    }
                }
            } while (!installed && rc == ERROR_SUCCESS);

            switch (rc)
            {
                case ERROR_SUCCESS:
                    break; // expected
                case ERROR_NO_MORE_ITEMS:
                    break; // end of process list case
                default:
                    DebugMessage(String.Format("Error {0} enumerating MSI installed products.", rc));
                    break;
            }

            if (!installed)
            {
                DebugMessage(String.Format("Did not find {0} in the MSI database", packageName));
            }
            return installedVersion;
        }

        /// <param name="upgradeCode">a upgradecode for msi package</param>
        /// <returns>a version of installed component with upgradecode passed</returns>
        public string GetInstalledProductVersionEx(string upgradeCode)
        {
            // Remains null when the upgrade-code key is missing or lists no product-code values.
            string bestVersion = null;
            // Accepts a hyphenated GUID of 8-4-4-4-12 hex digits, with an optional brace at either
            // end. Passing this check also gives PackageCodeToSystem the five blocks it indexes
            // into.
            string guidPattern ="^\\{?[a-fA-F\\d]{8}-([a-fA-F\\d]{4}-){3}[a-fA-F\\d]{12}\\}?$";
            if (!Regex.IsMatch(upgradeCode, guidPattern))
            {
                DebugMessage(String.Format("Invalid UpgradeCode {0} passed to the function", upgradeCode));
                return null;
            }
            string productCode = null;
            // Value names under the key are packed product codes: exactly 32 hex digits, with no
            // braces or hyphens.
            string productCodePattern = "^[a-fA-F0-9]{32}$";
            string systemCode = PackageCodeToSystem(upgradeCode);
            // Windows Installer stores upgrade codes under this key in packed form, so the key
            // name is built from the converted code and not from the GUID as given.
            string regPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\" + systemCode;
            // Opened read-only under HKEY_LOCAL_MACHINE. OpenSubKey returns null when nothing is
            // registered under this upgrade code, which leaves the result null.
            RegistryKey rkUpgradeCodes = Registry.LocalMachine.OpenSubKey(regPath);
            if (rkUpgradeCodes != null)
            {
                // enumerate all productcodes under this upgradecode
                string[] valueNames = rkUpgradeCodes.GetValueNames();
                // The names are copied out first, so the key is closed before the MSI enumeration
                // runs once for each product code.
                rkUpgradeCodes.Close();
                foreach (string name in valueNames)
                {
                    if (Regex.IsMatch(name, productCodePattern))
                    {
                        productCode = name;
                        // Converted back to the braced GUID form, because getProductVersion
                        // compares against codes in the form MsiEnumProducts reports them.
                        productCode = SystemCodeToPackage(productCode);

                        // get version for productcode
                        string candidateVersion = getProductVersion(productCode);

                        // update bestVersion
                        if (SharedUtilities.versionGreaterOrEqual(candidateVersion, bestVersion))
                        {
                            bestVersion = candidateVersion;
                        }
                    }
                }
            }

            if (bestVersion == null)
            {
                DebugMessage(String.Format("Could not find {0} in the MSI database", upgradeCode));
            }

            return bestVersion;
        }

        public string GetPackageType()
        {
            return "msi";
        }

        /// <param name="productCode">product code of the package</param>
        /// <returns>version of package passed a parameter if present. otherwise null</returns>
        protected string getProductVersion(string productCode)
        {
            // Walks the installed products until one's code equals productCode, ignoring case,
            // then reads its version string. productCode must be in the braced form that
            // MsiEnumProducts returns, such as {12345678-9ABC-DEF0-1234-56789ABCDEF0}; otherwise
            // nothing matches and null is returned.
            bool installed = false;
            uint rc;
            Int32 cnt = 0;
            Int32 size = 256;
            StringBuilder enumProductCodeInfo = new StringBuilder(size);
            StringBuilder productVersion = new StringBuilder(size);
            string foundVersion = null;
            
            do
            {
                rc = MsiEnumProducts(cnt++,
                                     enumProductCodeInfo);

                if (rc == ERROR_SUCCESS
                    && string.Compare(productCode, enumProductCodeInfo.ToString(), true) == 0)
                {
                    // match found
                    installed = true;
                    DebugMessage(String.Format("Found matching product code {0} ", enumProductCodeInfo.ToString()));
                    size = productVersion.Capacity;
                    // rc is reused for this call, so after a match the switch below examines the
                    // MsiGetProductInfo result and not an enumeration code.
                    rc = MsiGetProductInfo(enumProductCodeInfo.ToString(),
                                           INSTALLPROPERTY_VERSIONSTRING,
                                           productVersion,
                                           ref size);
                    if (rc == ERROR_SUCCESS)
                    {
                        foundVersion = productVersion.ToString();
                        DebugMessage(String.Format("Product version {0} ", foundVersion));
                    }
                    else
                    {
                        DebugMessage(String.Format("Error {0} calling MsiGetProductInfo(\"{1}\"...)", rc, enumProductCodeInfo.ToString()));
                    }
                }
            } while (!installed && rc == ERROR_SUCCESS);

            switch (rc)
            {
                case ERROR_SUCCESS:
                    break; // expected
                case ERROR_NO_MORE_ITEMS:
                    break; // end of process list case
                default:
                    DebugMessage(String.Format("Error {0} enumerating MSI installed products.", rc));
                    break;
            }

            if (!installed)
            {
                DebugMessage(String.Format("Did not find {0} in the MSI database", productCode));
            }
            return foundVersion;
        }

        // msi system guid --> package guid
        protected string SystemCodeToPackage(string systemCode)
        {
            // Converts a packed 32-digit code back to a braced GUID. The first three blocks (8, 4
            // and 4 digits) are reversed whole, and the last two (4 and 12 digits) have each pair
            // of digits swapped. For example, 87654321CBA90FED21436587A9CBED0F becomes
            // {12345678-9ABC-DEF0-1234-56789ABCDEF0}.
            systemCode = systemCode.Trim();
            // Anything that isn't 32 characters long after trimming is returned unchanged, so
            // braced or differently shaped input passes straight through.
            if (systemCode.Length != 32)
            {
                return systemCode;
            }

            // system code is a guid without any special characters
            // need to put special charachters and reverse 5 blocks of code respectively. 4 blocks each contain 2 characters. And last block contains 12 characters.
            StringBuilder packageGuid = new StringBuilder("{");
            // split system code in 5 blocks respectively.
            string[] ss = new string[] { systemCode.Substring(0, 8), systemCode.Substring(8, 4), systemCode.Substring(12, 4), systemCode.Substring(16, 4), systemCode.Substring(20) };

            int count = 0;
            // reverse order of characters in first 3 blocks.
            for (; count < 3; count++)
            {
                for (int i = ss[count].Length - 1; i >= 0; i--)
                {
                    packageGuid.Append(ss[count][i]);
                }
                packageGuid.Append("-");
            }

            // In case of last 2 blocks, just need to reverse each adjacent pair character.
            while (count < ss.Length)
            {
                for (int i = 0; i < ss[count].Length; i = i + 2)
                {
                    packageGuid.Append(ss[count][i + 1]).Append(ss[count][i]);
                }
                // The pre-increment adds a hyphen between the fourth and fifth blocks but none
                // after the last one.
                if (++count < ss.Length)
                    packageGuid.Append("-");
            }

            packageGuid.Append("}");
            // Uppercasing gives one output form whether the registry name used upper- or lowercase
            // hex.
            return packageGuid.ToString().ToUpper();
        }

        // msi package guid --> system guid
        protected string PackageCodeToSystem(string packageCode)
        {
            // Inverse of SystemCodeToPackage, using the same reverse and pair-swap steps, each of
            // which undoes itself when applied twice. Splitting on hyphens and braces with empty
            // entries removed gives the same five blocks whether or not the GUID is braced. For
            // example, {12345678-9ABC-DEF0-1234-56789ABCDEF0} becomes
            // 87654321CBA90FED21436587A9CBED0F.
            StringBuilder systemCode = new StringBuilder();

            string[] ss = packageCode.Split(new char[] { '-', '{', '}' }, StringSplitOptions.RemoveEmptyEntries);
            int count = 0;
            for (; count < 3; count++)
            {
                for (int i = ss[count].Length - 1; i >= 0; i--)
                {
                    systemCode.Append(ss[count][i]);
                }
            }
            // Pair swapping reads i + 1, so it relies on the fourth and fifth blocks having even
            // lengths, which the caller's GUID pattern guarantees.
            for (; count < ss.Length; count++)
            {
                for (int i = 0; i < ss[count].Length; i = i + 2)
                {
                    systemCode.Append(ss[count][i + 1]).Append(ss[count][i]);
                }
            }
            return systemCode.ToString().ToUpper();
        }

        /// <summary>
        /// Returns the Value column of the Property-table row named propertyName in the package
        /// file, or null on any failure. Each step throws with its return code when it fails; the
        /// catch logs the message and returns null. The finally block closes the record, view and
        /// database handles that were opened, in the reverse of the order they were opened.
        /// </summary>
        public string GetPropertyFromPackage(string packagePath, string propertyName)
        {
            string result = null;
            uint rv;
		    IntPtr database, view, record;
		    // All handles start at zero, so the finally block can tell which ones were actually
		    // opened.
		    database = view = record = new System.IntPtr();
		    try
		    {
			    DebugMessage("Opening MSI package database: " + packagePath);
			    // An open mode of zero is Windows Installer's read-only mode, so the package file
			    // is not modified.
			    rv = MsiOpenDatabase(packagePath, new IntPtr(0), out database);
			    if (rv != 0)
				    throw new Exception("Unable to open package: " + rv);

			    // The name is spliced into a quoted SQL literal below, and a single quote would
			    // end that literal early. When this check throws, the finally block still closes
			    // the database handle opened above.
			    if (propertyName == null || propertyName.IndexOf('\'') >= 0)
				    throw new Exception("Invalid property name");

			    string query = String.Format("SELECT `Value` FROM `Property` WHERE `Property`='{0}'", propertyName);
			    DebugMessage("Executing query: " + query);
			    rv = MsiDatabaseOpenView(database, query, out view);
			    if (rv != 0)
				    throw new Exception("Unable to open view: " + rv);
			
			    rv = MsiViewExecute(view, IntPtr.Zero);
			    if (rv != 0)
				    throw new Exception("Unable to execute view: " + rv);
			
			    // When no row matches, MsiViewFetch returns ERROR_NO_MORE_ITEMS, which surfaces
			    // here as a fetch failure.
			    rv = MsiViewFetch(view, out record);
			    if (rv != 0)
				    throw new Exception("Unable to fetch view: " + rv);
			
			    UInt32 sz = MsiRecordDataSize(record, 1);
			    // An empty Value is treated the same as a missing row.
			    if (sz == 0)
				    throw new Exception("No matching records for query");
			
			    // The extra character leaves room for the terminating null, which
			    // MsiRecordDataSize doesn't count; for example, a 5-character value gets a
			    // capacity of 6.
			    StringBuilder sb = new StringBuilder(((int)sz) + 1);
			    UInt32 lth = (uint)sb.Capacity;
			    rv = MsiRecordGetString(record, 1, sb, ref lth);
			    if (rv != 0)
				    throw new Exception("Unable to get results string: " + rv);
			
			    result = sb.ToString();
		    }
		    catch(Exception e)
		    {
			    result = null;
			    DebugMessage(e.Message);
		    }
		    finally 
		    { 
			    if (record.ToInt32() != 0) MsiCloseHandle(record);
                if (view.ToInt32() != 0) MsiCloseHandle(view);
                if (database.ToInt32() != 0) MsiCloseHandle(database);
		    }
		    return result;
        }
    }
}
