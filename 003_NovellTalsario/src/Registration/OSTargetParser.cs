using System;
using System.IO;
using Novell.Talsario.Zmd;
using System.Xml;
using System.Collections;
using System.Collections.Generic;

namespace Novell.Talsario.Registration
{
	/// <summary>
	/// Selects the ostargets entry for this machine: each entry must first pass its detect block or
	/// be named by ZMD_DISTRO_TARGET, and then the architecture difference decides among the
	/// entries that pass.
	/// </summary>
	public class OSTargetParser
	{
        /// <summary>
        /// Stores the SUSE Release Information i.e, Major release Version and Patch Level, if any
        /// </summary>
        private string _osVersion;

		/// <summary>
		/// Stores the System CPU-architecture
		/// </summary>
		private static Arch systemArch = Arch.Unknown;

        /// <summary>
        /// Stores the OSTargets entries into a List.
        /// </summary>
        private List<string> _targetOSEntries;

        /// <summary>
        /// A non-null version given here is what OSVersion returns. The parameterless constructor
        /// leaves it null, so the first read of OSVersion asks NativeOSVersion.
        /// </summary>
        public OSTargetParser(string osVersion)
		{
			_osVersion = osVersion;
		}

        public OSTargetParser()
        {
            _osVersion = null;
        }

        /// <summary>
        /// Get the system CPU architecture
        /// </summary>
        public static Arch GetSystemArch()
        {
            systemArch = Arch.I686;
            return systemArch;
        }

        /// <summary>
        /// Parse a given ostarget entry and find out if this entry is compatible with underlying OS.
        /// </summary>
        /// <param name="reader">Machine type info</param>
        /// <returns>
        /// OSTarget object. Return OSTarget object if and only if ostarget entry is compatible with
        /// underlying OS. Return null otherwise.
        /// </returns>
        private OSTarget ParseTarget(XmlTextReader reader)
        {
            // Reads forward from an ostarget start tag until its end tag, so when it returns,
            // Parse continues with the following entry. Returns null when the input ends before
            // that end tag.
            DetectInfo detectinfo = null;
            OSTarget target = new OSTarget();
            target.SUSEProducts = new string[0];
            ArrayList /* <OSTargetFile> */ osTargetFiles = new ArrayList();
            // When this variable equals an entry's name, that entry is taken without running its
            // detect block.
            string distroTarget = Environment.GetEnvironmentVariable("ZMD_DISTRO_TARGET");

            while (reader.Read())
            {
                string localName = reader.LocalName;
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (localName == "name")
                    {
                        target.Name = reader.ReadString();
                    }
                    else if (localName == "product_name")
                    {
                        target.ProductName = reader.ReadString();
                    }
                    else if (localName == "version")
                    {
                        target.Version = reader.ReadString();
                    }
                    else if (localName == "arch")
                    {
                        // An arch name that FromString does not know throws ArgumentException, and
                        // that exception leaves Parse uncaught.
                        target.Arch = ArchUtil.FromString(reader.ReadString());
                    }
                    else if (localName == "vendor")
                    {
                        target.Vendor = reader.ReadString();
                    }
                    else if (localName == "pkgmgr")
                    {
                        target.PackageManager = reader.ReadString();
                    }
                    else if (localName == "primary_role")
                    {
                        target.PrimaryRole = reader.ReadString();
                    }                    
                    else if (localName == "detect")
                    {
                        // A later detect element in the same entry replaces an earlier one.
                        detectinfo = new RootDetectInfo(reader, this);
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement && localName == "ostarget")
                {
                    // The name check comes before detection, so a forced entry is returned even
                    // when it has no detect block or its detect block would reject it.
                    if (distroTarget != null && distroTarget == target.Name)
                        return target;

                    // Apart from ZMD_DISTRO_TARGET, an entry with no detect element is never
                    // selected.
                    bool result = false;
                    if (detectinfo != null)
                    {
                        result = detectinfo.Evaluate();
                    }

                    if (result)
                    {
                        return target;
                    }
                    else
                        return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Parse all ostarget entries and determine the exact ostarget entry that is
        /// applicable for the underlying OS.
        /// </summary>
        /// <param name="reader">XML reader</param>
        /// <returns>OSTarget object/null</returns>
        private OSTarget Parse(XmlTextReader reader)
        {
            // bestTargetArchDiff is -1 until the first fallback is recorded.
            OSTarget bestTarget = null;
            int bestTargetArchDiff = -1;
            TargetOSEntries.Clear();
            
            while (reader.Read())
            {
                if (reader.LocalName == "ostarget")
                {
                    OSTarget currentTarget = ParseTarget(reader);
                    if (currentTarget != null)
                    {
                        // A difference of 0 is an exact match and ends the search at once. Among
                        // positive values the smallest is kept, and negative values are skipped.
                        int archDiff = ArchUtil.GetCompatability(GetSystemArch(), currentTarget.Arch);
                        if (archDiff == 0)
                        {
                            PrintOsEntriesLog(true);
                            return currentTarget;
                        }
                        else if (archDiff >= 0)
                        {
                            if (archDiff < bestTargetArchDiff || bestTargetArchDiff < 0)
                            {
                                bestTarget = currentTarget;
                                bestTargetArchDiff = archDiff;
                            }
                        }
                    }
                }
            }

            PrintOsEntriesLog(false);
            return bestTarget;
        }        

        /// <summary>
        /// Prints all OstargetEntries from List.
        /// </summary>
        /// <param name="isTargetOsFound">true or false</param>
        private void PrintOsEntriesLog(bool isTargetOsFound)
        {
            // After a match only the last two recorded entries are logged; otherwise all of them
            // are. The list is emptied in both cases.
            if (isTargetOsFound)
            {
                int entriesCount = TargetOSEntries.Count;
                if (entriesCount >= 2)
                {
                    OSTargetLogger.DebugMessage(TargetOSEntries[entriesCount - 2]);
                    OSTargetLogger.DebugMessage(TargetOSEntries[entriesCount - 1]);
                }
            }
            else
            {
                foreach (string entry in TargetOSEntries)
                {
                    OSTargetLogger.DebugMessage(entry);
                }
            }           
            TargetOSEntries.Clear();
        }

        /// <summary>
        /// Overloaded method
        /// </summary>
        /// <param name="stream">Stream of the ostargets.xml file</param>
        /// <returns>OSTarget object</returns>
        public OSTarget Parse(Stream stream)
		{
			// Closing the reader also closes the stream, so the stream is closed directly only
			// when the reader could not be created. The caller's stream is always closed on
			// return.
			XmlTextReader reader = null;
			try
			{
				reader = new XmlTextReader(stream);
                return Parse(reader);
			}
			finally
			{
                if (reader != null)
                    reader.Close();
                else
                    stream.Close();
			}
		}

        /// <summary>
        /// Overloaded method
        /// </summary>
        /// <param name="path">Path to ostargets.xml</param>
        /// <returns>OSTarget object</returns>
        public OSTarget Parse(string path)
        {
            // Only IOException is caught, which includes a missing file. Malformed XML, an unknown
            // arch name or denied access propagate to the caller.
            try
            {
                return Parse(new FileStream(path, FileMode.Open));
            }
            catch (IOException e)
            {
                OSTargetLogger.DebugMessage("Exception parsing ostargets.xml: {0}", e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the SUSE Release Information i.e, Major release Version and Patch Level, if any
        /// </summary>
        public string OSVersion
        {
            get
            {
                if (_osVersion == null)
                {
                    _osVersion = NativeOSVersion.GetOSVersion();
                }
                return _osVersion;
            }
        }

        public List<string> TargetOSEntries
        {
            get
            {
                if (_targetOSEntries == null)
                {
                    _targetOSEntries = new List<string>();
                }
                return _targetOSEntries;
            }
           
        }
	}
}
