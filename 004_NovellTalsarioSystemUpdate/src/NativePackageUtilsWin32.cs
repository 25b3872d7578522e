/*
 * Queries Windows Installer through P/Invoke into msi.dll to find installed products, read their
 * versions and read properties from package files. The name-based lookups walk MsiEnumProducts by
 * increasing index until a match is found or enumeration ends, calling MsiGetProductInfo for each
 * product code. GetInstalledProductVersionEx starts from the registry key for an upgrade code
 * instead. It converts between the braced GUID form and the packed 32-character registry form with
 * PackageCodeToSystem and SystemCodeToPackage, then resolves each product code through
 * getProductVersion. Diagnostics go through the replaceable DebugMessage hook, which defaults to a
 * no-op.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Novell.Talsario.SystemUpdate
{
	public class NativePackageUtilsWin32 : INativePackageUtils
	{
		private static GeneralDebugMessageDelegate _debugMessage;
		/// <summary>
		/// As in Logger, assigning null is replaced by the no-op default on the next read.
		/// </summary>
		public static GeneralDebugMessageDelegate DebugMessage
		{
		    get
		    {
			if( _debugMessage == null )
			{
			    _debugMessage = DebugMessageDefaultImpl;
			}
			return _debugMessage;
		    }
		    set
		    {
			_debugMessage = value;
		    }
		}

		static void DebugMessageDefaultImpl( string message )
		{

		}

		/// <summary>
		/// ERROR_NO_MORE_ITEMS is what MsiEnumProducts returns once the index passes the last
		/// installed product, and the enumeration loops treat it as normal termination.
		/// </summary>
		public const int ERROR_SUCCESS = 0;
		public const int ERROR_NO_MORE_ITEMS = 259;
		public const string INSTALLPROPERTY_INSTALLEDPRODUCTNAME = "InstalledProductName";
		public const string INSTALLPROPERTY_VERSIONSTRING = "VersionString";
		public const string MSIDBOPEN_READONLY = "\x00";
		
		[DllImport("msi.dll", CharSet=CharSet.Unicode)]
		private static extern UInt32 MsiGetProductInfo(string product, string property, [Out] StringBuilder valueBuf, ref int len);

		[DllImport("msi.dll", CharSet=CharSet.Unicode)]
		private static extern UInt32 MsiEnumProducts(int iProductIndex, [Out] StringBuilder productBuf);
		
		[DllImport( "msi.dll", CharSet=CharSet.Auto )]
		private static extern UInt32 MsiOpenDatabase( string path, IntPtr openMode, out IntPtr database );

		[DllImport( "msi.dll", ExactSpelling = true, CharSet=CharSet.Auto )]
		private static extern UInt32 MsiCloseHandle( IntPtr handle );

		[DllImport( "msi.dll", CharSet=CharSet.Auto )]
		private static extern UInt32 MsiDatabaseOpenView( IntPtr handle, string query, out IntPtr viewHandle );

		[DllImport( "msi.dll", CharSet=CharSet.Unicode )]
		private static extern UInt32 MsiViewExecute( IntPtr viewHandle, IntPtr recordHandle );

		[DllImport( "msi.dll", CharSet=CharSet.Unicode )]
		private static extern UInt32 MsiViewFetch( IntPtr view, out IntPtr record );

		
		[DllImport( "msi.dll", CharSet=CharSet.Unicode )]
		private static extern UInt32 MsiRecordGetString( IntPtr record, uint field, StringBuilder data, ref uint count );

		[DllImport( "msi.dll", CharSet=CharSet.Unicode ) ]
		private static extern UInt32 MsiRecordDataSize( IntPtr record, uint field );

		[DllImport( "msi.dll", ExactSpelling = true )]
		private static extern IntPtr MsiCreateRecord( uint paramCount );

		[DllImport( "msi.dll", CharSet=CharSet.Unicode )]
		private static extern UInt32 MsiRecordSetString( IntPtr record, uint field, string value );
		
		/// <summary>
		/// Matches on the display name (InstalledProductName), not the product code, and compares
		/// case-insensitively. The loop stops at the first match, at ERROR_NO_MORE_ITEMS, or at any
		/// other enumeration error. A product whose name lookup fails is logged and skipped.
		/// </summary>
		public bool IsProductInstalled(string productName)
		{
			bool productFound = false;
			uint ret;

			int index = 0;
			int bufLength = 256;
			
			StringBuilder productBuf = new StringBuilder(bufLength);
			StringBuilder valBuf = new StringBuilder(bufLength);

			do
			{
				ret = MsiEnumProducts(index++, productBuf);
				if (ERROR_SUCCESS == ret)
				{
					// The length argument is in/out: MsiGetProductInfo overwrites it with the
					// number of characters written. It is therefore reset to the buffer capacity
					// before every call, or a short earlier name would shrink the limit for the
					// next one.
					bufLength = valBuf.Capacity;
					uint retVal = MsiGetProductInfo(productBuf.ToString(), INSTALLPROPERTY_INSTALLEDPRODUCTNAME, valBuf, ref bufLength);
					if (ERROR_SUCCESS == retVal)
					{
						if (String.Compare(productName, valBuf.ToString(), true ) == 0)
						{
							productFound = true;
						}
					}
					else
					{
						DebugMessage( String.Format("MsiGetProductInfo(\"{0}\") for product name returned {1}", productBuf.ToString(), retVal ) );
					}
				}
			} while (!productFound && ERROR_SUCCESS == ret);

			// Only codes other than success and end-of-list count as errors. The loop ends on
			// ERROR_SUCCESS when it stopped on a match.
			switch (ret)
			{
				case ERROR_SUCCESS:
				case ERROR_NO_MORE_ITEMS:
					break;
				default:
					DebugMessage( String.Format("Error {0} enumerating MSI installed products.",ret) );
					break;
			}

			if (!productFound)
			{
				DebugMessage("Did not find " + productName + " in the MSI database");
			}

			return productFound;
		}

		/// <summary>
		/// Uses the same name-based search as IsProductInstalled, but on a match it also reads
		/// VersionString. Returns null when no product has that name or when the version lookup
		/// fails. In both cases the loop stops at the first name match, so a second product with
		/// the same name is never examined.
		/// </summary>
		public string GetInstalledProductVersion( string packageName )
		{
			bool productFound = false;
			uint ret;

			int index = 0;
			int bufLength = 256;

			StringBuilder productBuf = new StringBuilder(bufLength);
			StringBuilder nameBuf = new StringBuilder(bufLength);
			StringBuilder versionBuf = new StringBuilder(bufLength);

			string installedVersion = null;

			do
			{
				ret = MsiEnumProducts(index++, productBuf);
				if (ERROR_SUCCESS == ret)
				{
					bufLength = nameBuf.Capacity;
					uint retVal = MsiGetProductInfo(productBuf.ToString(), INSTALLPROPERTY_INSTALLEDPRODUCTNAME, nameBuf, ref bufLength);
					if (ERROR_SUCCESS == retVal)
					{
						if (String.Compare(packageName, nameBuf.ToString(), true ) == 0)
						{
							productFound = true;

							bufLength = versionBuf.Capacity;
							retVal = MsiGetProductInfo(productBuf.ToString(), INSTALLPROPERTY_VERSIONSTRING, versionBuf, ref bufLength);
							if (ERROR_SUCCESS == retVal)
							{
								installedVersion = versionBuf.ToString();
							}
							else
							{
								DebugMessage( String.Format( "Error {0} calling MsiGetProductInfo(\"{1}\"...)", retVal, productBuf.ToString() ) );
							}
						}
					}
					else
					{
						DebugMessage( String.Format( "Error {0} calling MsiGetProductInfo(\"{1}\"...)", retVal, productBuf.ToString() ) );
					}
				}
			} while (!productFound && ERROR_SUCCESS == ret);

			switch (ret)
			{
				case ERROR_SUCCESS:
				case ERROR_NO_MORE_ITEMS:
					break;
				default:
					DebugMessage( String.Format("Error {0} enumerating MSI installed products.",ret) );
					break;
			}

			if (!productFound)
			{
				DebugMessage("Did not find " + packageName + " in the MSI database");
			}

			return installedVersion;
		}

        // Caters to case where an update changes the product name or GUID for a package, (like sr7->sp1 and 10.0.3 -> 10.0.4 HF upgrades)
        // while retaining the upgrade code. This function accepts an upgrade code and returns the version number of the highest version
        // installed. For example, if you have 10.0.1 and 10.0.2 installed, but not the base -gm, this should return 10.0.2.
        public string GetInstalledProductVersionEx( string upgradeCode )
        {
            string productVersion = null;
            // Accepts a GUID in either letter case, with or without surrounding braces. Anything
            // else returns null before the registry is touched.
            string upgradeCodePattern = @"^\{?[a-fA-F\d]{8}-([a-fA-F\d]{4}-){3}[a-fA-F\d]{12}\}?$";
            Match match = Regex.Match(upgradeCode, upgradeCodePattern);
            if (!match.Success)
			{
                DebugMessage("Invalid UpgradeCode " + upgradeCode + " passed to the function");
                return null;
			}
            string productCode = null;
			const string productCodePattern = @"^[a-fA-F0-9]{32}$";
            // Take each product code registered under the upgrade code and keep the highest version installed
            string systemCode = PackageCodeToSystem(upgradeCode);
            // The registry stores upgrade codes in packed form under HKLM, so the braced GUID is
            // converted first. Value names under the key that are exactly 32 hex digits are taken
            // as packed product codes, and all others are ignored.
            string keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\" + systemCode;
            RegistryKey upgradeCodeKey = null;
            upgradeCodeKey = Registry.LocalMachine.OpenSubKey(keyPath);
            if (upgradeCodeKey != null)
            {
                String[] productCodeValueNames = upgradeCodeKey.GetValueNames();
                // The key is closed as soon as its value names are read, and the loop works only
                // on that array.
                upgradeCodeKey.Close();
                foreach (string prodCodeString in productCodeValueNames)
                {
                    match = Regex.Match(prodCodeString, productCodePattern);
                    if (match.Success)
                    {
                        productCode = prodCodeString;
                        productCode = SystemCodeToPackage(productCode);
                        string pMsiProductVersion = getProductVersion(productCode);
						// productVersion starts as null and is replaced whenever
						// versionGreaterOrEqual reports the candidate against the current value.
						// The result stays null when the key is missing or has no matching value
						// names.
						if (SharedUtilities.versionGreaterOrEqual(pMsiProductVersion, productVersion))
						{
							productVersion = pMsiProductVersion;
						}
					}
				}
			}
	  		if (productVersion == null )
            {
                DebugMessage("Could not find " + upgradeCode + " in the MSI database");
		    }
            return productVersion;
        }

		public string GetPackageType()
		{
		    return "msi";
		}

		// Retrieves the version of a product by its product code,
		// iterating through the MSI database on the target machine
		protected string getProductVersion(string productCode)
		{
			bool productFound = false;
            uint ret;

			int index = 0;
			int bufLength = 256;

			StringBuilder productBuf = new StringBuilder(bufLength);
			StringBuilder versionBuf = new StringBuilder(bufLength);

			string version = null;

            do
			{
				ret = MsiEnumProducts(index++, productBuf);
				if (ERROR_SUCCESS == ret)
				{
					// The braced product code is compared against each enumerated code, ignoring
					// case. SystemCodeToPackage produces that same braced form.
					if (String.Compare(productCode, productBuf.ToString(), true ) == 0)
					{
						productFound = true;
						DebugMessage("Found matching product code " + productBuf.ToString() + " ");
						bufLength = versionBuf.Capacity;
						uint retVal = MsiGetProductInfo(productBuf.ToString(), INSTALLPROPERTY_VERSIONSTRING, versionBuf, ref bufLength);
						if (ERROR_SUCCESS == retVal)
						{
							version = versionBuf.ToString();
							DebugMessage("Product version " + version + " ");
						}
						else
						{
							DebugMessage( String.Format( "Error {0} calling MsiGetProductInfo(\"{1}\"...)", retVal, productBuf.ToString() ) );
						}
					}
					else
					{
						// In a do-while loop, continue jumps to the loop condition, so a
						// non-matching code simply moves enumeration to the next index.
						continue;
					}
				}
			} while (!productFound && ERROR_SUCCESS == ret);

			switch (ret)
			{
				case ERROR_SUCCESS:
				case ERROR_NO_MORE_ITEMS:
					break;
				default:
					DebugMessage( String.Format("Error {0} enumerating MSI installed products.",ret) );
					break;
			}

			if (!productFound)
			{
				DebugMessage("Did not find " + productCode + " in the MSI database");
			}

            return version;
        }

		/// <summary>
		/// Given 87654321DCBA10FE32547698BADCFE10, the first three chunks 87654321, DCBA and 10FE
		/// are reversed to 12345678, ABCD and EF01. Chunks 4 and 5 have each character pair
		/// swapped: 3254 becomes 2345 and 7698BADCFE10 becomes 6789ABCDEF01. The result is
		/// {12345678-ABCD-EF01-2345-6789ABCDEF01}, with a dash after every chunk but the last.
		/// Input of any other trimmed length is returned unchanged.
		/// </summary>
		protected String SystemCodeToPackage(String systemCode)
        {
            systemCode = systemCode.Trim();

            // Character count for a GUID without dashes or curly brackets
            if (systemCode.Length != 32)
            {
                return systemCode;
            }

            // Antiquated internal Windows comment:
            // The curly braces will be added at the very bottom (helps to keep
            // indexes on the subparts constant).
            System.Text.StringBuilder packageCode = new System.Text.StringBuilder("{");

            // Break the GUID into chunks
            String[] subparts = new String[] {
                systemCode.Substring(0, 8),
                systemCode.Substring(8, 4),
                systemCode.Substring(12, 4),
                systemCode.Substring(16, 4),
                systemCode.Substring(20) };

            // Chunks 1 thru 3 of the GUID have to be read in reverse
            int i = 0;
            for (; i < 3; i++)
            {
                for (int j = (subparts[i].Length - 1); j >= 0; j--)
                {
                    packageCode.Append(subparts[i][j]);
                }
                packageCode.Append("-");
            }

            // And chunks 4 and 5 get scrambled in a different way:
            // characters are read in pairs, but the read pair gets
            // flipped.  No dashes appear between chunk 4 and 5,
            // though.
            while (i < subparts.Length)
            {

                // Iterate through the pairs of characters in the
                // chunk.
                for (int j = 0; j < subparts[i].Length; j = j + 2)
                {
                    packageCode.Append(subparts[i][j + 1]).Append(subparts[i][j]);
                }

                // Don't tack on a dash after the last chunk
                if (++i < subparts.Length)
                {
                    packageCode.Append("-");
                }
            }

            packageCode.Append("}");

						// Workaround for java vs c difference.
						return packageCode.ToString().ToUpper();
        }

		/// <summary>
		/// This is the inverse of SystemCodeToPackage. Braces and dashes are split away, the first
		/// three parts are reversed, and the remaining parts are pair-swapped. Everything is
		/// concatenated without separators and upper-cased, so
		/// {12345678-ABCD-EF01-2345-6789ABCDEF01} becomes 87654321DCBA10FE32547698BADCFE10. It
		/// expects five hex parts, which the pattern check in GetInstalledProductVersionEx ensures
		/// before calling.
		/// </summary>
		protected String PackageCodeToSystem(String packageCode)
        {
            System.Text.StringBuilder sysCode = new System.Text.StringBuilder();
            String[] subparts = packageCode.Split(new char[] { '-', '{', '}' }, StringSplitOptions.RemoveEmptyEntries);
            int i = 0;
            for (; i < 3; i++)
            {
                for (int j = subparts[i].Length - 1; j >= 0; j--)
                {
                    sysCode.Append(subparts[i][j]);
                }
            }
            for (; i < subparts.Length; i++)
            {
                for (int j = 0; j < subparts[i].Length; j = j + 2)
                {
                    sysCode.Append(subparts[i][j + 1]).Append(subparts[i][j]);
                }
            }
			// Workaround for java vs c difference.
			return sysCode.ToString().ToUpper();
        }

		/// <summary>
		/// Runs a parameterized query against the package's Property table and returns the single
		/// Value string, or null if any step fails. The failure reason goes to DebugMessage rather
		/// than to the caller.
		/// </summary>
		public string GetPropertyFromPackage( string packagePath, string propertyName )
		{
			string propertyValue = null;
			uint result;
			IntPtr hDatabase = new IntPtr(0);
			IntPtr hView = new IntPtr(0);
			IntPtr hRecord = new IntPtr(0);
			IntPtr hParams = new IntPtr(0);

			try
			{
				DebugMessage("Opening MSI package database: "+packagePath);
				// Open mode 0 is the Windows Installer read-only mode, so the package file is not
				// modified.
				result = MsiOpenDatabase( packagePath, new IntPtr(0), out hDatabase );
				if( result != 0 )
				{
					throw new Exception("Unable to open package: " + result);
				}

				string query = "SELECT `Value` FROM `Property` WHERE `Property`=?";
				DebugMessage("Executing query: "+query);
				result = MsiDatabaseOpenView( hDatabase, query, out hView );
				if( result != 0 )
				{
					throw new Exception("Unable to open view: " + result);
				}

				// The ? in the query is bound to field 1 of this one-field record, so the property
				// name is passed as data and never spliced into the SQL text.
				hParams = MsiCreateRecord( 1 );
				MsiRecordSetString( hParams, 1, propertyName );
				result = MsiViewExecute( hView, hParams );
				if( result != 0 )
				{
					throw new Exception("Unable to execute view: " + result);
				}

				// When the property is absent the view yields no row and MsiViewFetch returns a
				// nonzero code, so that case also ends in the catch with a null result.
				result = MsiViewFetch( hView, out hRecord );
				if( result != 0 )
				{
					throw new Exception("Unable to fetch view: " + result);
				}
				uint dataSize = MsiRecordDataSize( hRecord, 1 );
				if( dataSize == 0 )
				{
					throw new Exception("No matching records for query");
				}
				
				// MsiRecordDataSize counts characters without the terminating null, so one extra
				// slot is allocated. The count is passed in and out, as with MsiGetProductInfo.
				StringBuilder value = new StringBuilder((int)dataSize + 1);
				uint dataSizeReceived = (uint)value.Capacity;
				result = MsiRecordGetString( hRecord,1, value, ref dataSizeReceived );
				if( result != 0 )
				{
					throw new Exception("Unable to get results string: " + result);
				}
				propertyValue = value.ToString();
			}
			catch( Exception e )
			{
				propertyValue = null;
				DebugMessage( e.Message );				
			}
			finally
			{
				// Handles are closed in reverse order of creation. A zero handle means that step
				// was never reached, so it is skipped.
				if( hRecord.ToInt32() != 0 )
				    MsiCloseHandle( hRecord );
				if( hParams.ToInt32() != 0 )
				    MsiCloseHandle( hParams );
				if( hView.ToInt32() != 0 )
				    MsiCloseHandle( hView );
				if( hDatabase.ToInt32() != 0 )
					MsiCloseHandle( hDatabase );
			}		
			return propertyValue;
		}
    }
}
