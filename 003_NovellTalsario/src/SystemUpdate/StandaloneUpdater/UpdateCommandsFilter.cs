/*
 * Builds the control file of update commands that apply to this device. FilterCommands streams the
 * install commands XML and deserializes each SystemUpdateCommand element one at a time. Unless
 * device-prerequisite mode is on, it keeps only the commands whose entry in a metadata map reports
 * applicable. The map is parsed on each call from a separate metadata XML file and keyed by
 * command UID. The nested CommandMetadata type decides applicability by combining platform, OS,
 * architecture and satellite-role checks against the running device. The kept commands are written
 * to update_commands.xml under the update's XML directory, and the method returns that path, or
 * null when no command remains.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using Novell.Talsario.SystemUpdate.PreReqs;
using Novell.Talsario.SystemUpdateService.Wsdl;
using Novell.Talsario.SystemUpdate.UpdateTransfer;
using Novell.Talsario.SystemUpdateService.Channel;
using Novell.Talsario.SystemUpdate.StandaloneUpdater;
using Novell.Talsario.SatelliteRoles;
namespace Novell.Talsario.SystemUpdate.StandaloneUpdater
{
    /// <summary>
    /// Filters update commands by their applicability to the device
    /// </summary>
    public class UpdateCommandsFilter
    {
        /// <summary>
        /// When true, the device identifier prerequisite was met. Commands are then kept without
        /// consulting metadata, and the metadata file need not exist.
        /// </summary>
        private bool _IsUsedDevicePrereq;
        private string _installCommandsMetadataFile;
        /// <summary>
        /// FilterCommands fills this on each call in filtering mode. AddApplicableCommand reads it,
        /// so it must be set before that method runs.
        /// </summary>
        private Dictionary<string, CommandMetadata> _cmdMetadataMap;

        /// <summary>
        /// The metadata file's existence is checked only in filtering mode. In device-prerequisite
        /// mode any path is accepted, even one that does not exist.
        /// </summary>
        public UpdateCommandsFilter(bool isUsedDevicePrereq, string installCommandsMetadataFile ) {
            _IsUsedDevicePrereq = isUsedDevicePrereq;
            if ( (!isUsedDevicePrereq) && (!File.Exists (installCommandsMetadataFile)) ) {
                throw new Exception (String.Format ("Install commands metadata file {0} does not exist.", installCommandsMetadataFile));
            }
            _installCommandsMetadataFile = installCommandsMetadataFile;
        }

        /// <summary>
        /// Defaults to install-commands-metadata.xml in the updater's update directory, so in
        /// filtering mode construction throws if that file is absent.
        /// </summary>
        public UpdateCommandsFilter(bool isUsedDevicePrereq)
            : this(isUsedDevicePrereq, Path.Combine(StandaloneUpdater.GetUpdateDir(),  "install-commands-metadata.xml") ) {
        }

        /// <summary>
        /// Assigning this after construction skips the constructor's existence check.
        /// GetCmdMetadataMap opens whatever path is set here.
        /// </summary>
        public string InstallCommandsMetadataFile {
            get { return _installCommandsMetadataFile; }
            set { _installCommandsMetadataFile = value; }
        }

        /// <summary>
        /// The root attribute lets each SystemUpdateCommand element be deserialized directly as one
        /// command object. FilterCommands relies on this to read commands one at a time from the
        /// middle of a larger document. The element name and namespace must match those used in the
        /// commands file.
        /// </summary>
        private XmlSerializer CreateXmlSerializer()
        {
            XmlRootAttribute xmlRootAttribute = new XmlRootAttribute();
            xmlRootAttribute.ElementName = "SystemUpdateCommand";
            xmlRootAttribute.Namespace = "http://www.novell.com/talsario/webservice/systemupdate";
            xmlRootAttribute.IsNullable = false;
            return new XmlSerializer(typeof(AssignedSystemUpdateCommandsResponseSystemUpdateCommand), xmlRootAttribute);
        }

        /// <summary>
        /// Does the following
        /// 1. Removes those update commands that are not applicable to the device
        /// 2. Generates a control file with the remaining applicable update commands.
        /// </summary>
        public string FilterCommands (string updateUID, string installCommandsFile) {
            // Throws when the commands file is missing or when filtering mode produces an empty
            // metadata map. Parser errors from the reader propagate. Returns the full path of the
            // generated control file, or null after logging a failure for the update when no
            // command was kept.
            if ( !File.Exists(installCommandsFile))
            {
                throw new Exception(String.Format("Install commands file {0} does not exist.", installCommandsFile));
            }
            if (!_IsUsedDevicePrereq)
            {
                // The map is parsed again on every call and replaces any map assigned through
                // CommandMetadataMap. If every entry in the metadata file lacks applicability
                // fields, the map is empty and the exception below is thrown.
                CommandMetadataMap = GetCmdMetadataMap();
                if (CommandMetadataMap == null || CommandMetadataMap.Count == 0)
                {
                    throw new Exception("No command metadata available.");
                }
            }
            else
            {
                Logger.GeneralDebugMessage ("Device GUID prerequisits met hence, transforming (but not filtering) commands in file " + installCommandsFile);
            }            
            
            //Process commands file
            XmlSerializer serializer = CreateXmlSerializer();
            List<AssignedSystemUpdateCommandsResponseSystemUpdateCommand> applicableCommands = new List<AssignedSystemUpdateCommandsResponseSystemUpdateCommand>();

            // Path.Combine returns installCommandsFile unchanged when it is a rooted path, so an
            // absolute path is used as given rather than under the update directory.
            using (XmlReader reader = XmlReader.Create(Path.Combine(StandaloneUpdater.GetUpdateDir(), installCommandsFile)))
            {
                // skipRead records whether the reader is on a node still to be processed. It
                // starts on the first node of the document.
                bool skipRead = reader.Read();
                while (skipRead)
                {
                    XmlNodeType nodeType = reader.NodeType;
                    switch (nodeType)
                    {
                        case XmlNodeType.Element:
                            {
                                string elementName = reader.LocalName;
                                if ("SystemUpdateCommand".Equals(elementName))
                                {
                                    //Now deserialize only command tags (Optimization only - to not read the whole file in memory)
                                    AssignedSystemUpdateCommandsResponseSystemUpdateCommand command =
                                        (AssignedSystemUpdateCommandsResponseSystemUpdateCommand)serializer.Deserialize(reader);
                                    // Deserialize consumes the whole element and leaves the reader
                                    // on the node after it. In device-prerequisite mode every
                                    // command is kept as read, without any metadata lookup.
                                    if ( _IsUsedDevicePrereq)
                                    {
                                        applicableCommands.Add ( command) ;
                                    }
                                    else
                                    {
                                        AddApplicableCommand(applicableCommands, command);
                                    }
                                }
                                else if ("CommandUID".Equals(elementName))
                                {
                                    // Reading the content moves the reader past the CommandUID
                                    // element. The value is only logged.
                                    string cmdUID = reader.ReadElementContentAsString();
                                    Logger.GeneralDebugMessage("Found command with UID " + cmdUID);
                                }
                                break;
                            }
                    }
                    // After Deserialize the reader may already be on the next SystemUpdateCommand
                    // element. Calling Read here would step past that element and skip that
                    // command, so the loop processes the current node again instead. With two
                    // adjacent commands, both are therefore deserialized.
                    if (reader.NodeType == XmlNodeType.Element && "SystemUpdateCommand".Equals(reader.LocalName))
                    {
                        skipRead = true;
                    }
                    else
                    {
                        skipRead = reader.Read();
                    }
                }
            }

            // ControlFileGenerator receives the kept commands in the order they appear in the
            // document.
            if ( applicableCommands != null && applicableCommands.Count > 0 )
            {
                //Write applicable commands back
                FileInfo controlFileInfo = ControlFileGenerator.generateControlFile(Path.Combine (StandaloneUpdater.GetUpdateXMLDir(updateUID), "update_commands.xml"), updateUID, applicableCommands.ToArray() );
                return controlFileInfo.FullName;
            }
            
            Logger.LogMessage(UpdateStatus.FAILURE, "No applicable commands found in " + installCommandsFile, updateUID);
         
            return null;
        }

        /// <summary>
        /// A command is kept only when its UID has a metadata entry and that entry reports
        /// applicable. Commands without an entry are excluded with a debug message. This includes
        /// commands whose metadata held only a UID, because such entries are dropped as empty when
        /// the map is built.
        /// </summary>
        private void AddApplicableCommand(List<AssignedSystemUpdateCommandsResponseSystemUpdateCommand> applicableCommands, AssignedSystemUpdateCommandsResponseSystemUpdateCommand command)
        {
            CommandMetadata metadata = null;
            // Dictionary lookups throw on a null key, so a command without a CommandUID raises an
            // exception here.
            if (CommandMetadataMap.TryGetValue(command.CommandUID, out metadata))
            {
                if (metadata.IsApplicable())
                {
                    Logger.GeneralDebugMessage("Command with id " + command.CommandUID + " is applicable.");
                    applicableCommands.Add(command);
                }
                else
                {
                    Logger.GeneralDebugMessage("Command with id " + command.CommandUID + " is not applicable.");
                }
            }
            else
            {
                Logger.GeneralDebugMessage("Metadata for command " + command.CommandUID + " not available.");
            }
        }

        /// <summary>
        /// The setter allows a caller to supply a map, but FilterCommands overwrites it in
        /// filtering mode before any lookup.
        /// </summary>
        public Dictionary<string,CommandMetadata> CommandMetadataMap
        {
            get { return _cmdMetadataMap; }
            set { _cmdMetadataMap = value; }
        }
        
        /// <summary>
        /// Walks the metadata file with a forward-only reader. It starts a new CommandMetadata at
        /// each SystemUpdateCommand start tag, fills the fields from child elements, and adds the
        /// entry to the map at the matching end tag. Field elements are expected inside a
        /// SystemUpdateCommand element, because currMetadata is null until the first start tag is
        /// seen.
        /// </summary>
        private Dictionary<string, CommandMetadata> GetCmdMetadataMap()
        {
            Dictionary<string, CommandMetadata> cmdMDMap = new Dictionary<string, CommandMetadata>();
            using (XmlReader reader = XmlReader.Create(this.InstallCommandsMetadataFile))
            {
                bool skipRead = reader.Read();
                CommandMetadata currMetadata = null;
                string nodeName = null;
                while (skipRead)
                {
                    // Set when a field element was read with ReadElementContentAsString, which
                    // already moves the reader past the element. In that case the loop must not
                    // call Read again.
                    bool advanced = false;
                    XmlNodeType nodeType = reader.NodeType;
                    switch (nodeType)
                    {
                        case XmlNodeType.Element:
                            {
                                nodeName = reader.LocalName;
                                if ("SystemUpdateCommand".Equals(nodeName))
                                {
                                    // A new start tag discards any entry that has not been added
                                    // yet. Nested or repeated SystemUpdateCommand elements are not
                                    // merged.
                                    currMetadata = new CommandMetadata();                                    
                                }
                                else if ( "arch".Equals(nodeName)){
                                    string value = reader.ReadElementContentAsString();
                                    if ( !String.IsNullOrEmpty (value))
                                    {
                                        currMetadata.Arch = value;
                                    }
                                }
                                else if ("uID".Equals(nodeName))
                                {
                                    string value = reader.ReadElementContentAsString();
                                    if (!String.IsNullOrEmpty(value))
                                    {
                                        currMetadata.UID = value;
                                    }
                                }
                                else if ("platform".Equals(nodeName))
                                {
                                    string value = reader.ReadElementContentAsString();
                                    if (!String.IsNullOrEmpty(value))
                                    {
                                        currMetadata.Platform = value;
                                    }
                                }
                                else if ("osIncludes".Equals(nodeName))
                                {
                                    string value = reader.ReadElementContentAsString();
                                    if (!String.IsNullOrEmpty(value))
                                    {
                                        // Split keeps every piece, so an osIncludes value of
                                        // os1;os2; yields three entries, the last one empty. OS
                                        // names are later compared case-sensitively.
                                        currMetadata.IncludedOSes = new List<string>(value.Split(';'));
                                    }
                                }
                                else if ("osExcludes".Equals(nodeName))
                                {
                                    string value = reader.ReadElementContentAsString();
                                    if (!String.IsNullOrEmpty(value))
                                    {
                                        currMetadata.ExcludedOSes = new List<string>(value.Split(';'));
                                    }
                                }
                                else if ("targetType".Equals(nodeName))
                                {
                                    string value = reader.ReadElementContentAsString();
                                    if (!String.IsNullOrEmpty(value))
                                    {
                                        currMetadata.TargetTypes = new List<string>(value.Split(';'));
                                    }
                                }
                                // Must list the same field names as the branches above. A name
                                // handled there but missing here would trigger an extra Read, and
                                // the node after that element would be skipped.
                                advanced = "arch".Equals(nodeName) || "uID".Equals(nodeName) || "platform".Equals(nodeName)
                                    || "osIncludes".Equals(nodeName) || "osExcludes".Equals(nodeName) || "targetType".Equals(nodeName);
                                
                                break;
                            }
                        case XmlNodeType.EndElement:
                            {
                                nodeName = reader.LocalName;
                                if ("SystemUpdateCommand".Equals(nodeName))
                                {
                                    // Entries with no applicability fields are dropped even when
                                    // they carry a UID. Add throws on a duplicate UID. It also
                                    // throws on a null UID, which comes from an entry that has
                                    // fields but no uID element.
                                    if ( currMetadata != null && !currMetadata.IsEmpty())
                                    {
                                        cmdMDMap.Add(currMetadata.UID, currMetadata);
                                    }
                                }
                                break;
                            }

                    }

                    // ReadElementContentAsString has already moved the reader to the next node.
                    skipRead = advanced ? !reader.EOF : reader.Read();
                }
            }            

            return cmdMDMap;
        }

        /// <summary>
        /// Applicability rules for one command. A field that is null or empty imposes no
        /// restriction, so an entry with only a platform is judged on the platform alone.
        /// </summary>
        public class CommandMetadata
        {
            string _uid;            
            string _arch;
            string _platform;
            List<string> _includedOSes;
            List<string> _excludedOSes;
            List<string> _targetTypes;

            public CommandMetadata() { }
            /// <summary>
            /// UID is ignored here, so an entry that carries only a UID counts as empty.
            /// </summary>
            public bool IsEmpty()
            {
                return (String.IsNullOrEmpty(Arch) && String.IsNullOrEmpty(Platform)
                    && (IncludedOSes == null || IncludedOSes.Count == 0)
                    && (ExcludedOSes == null || ExcludedOSes.Count == 0)
                    && (TargetTypes == null || TargetTypes.Count == 0));
            }

            /// <summary>
            /// All four checks must pass. They run in order, and &amp;&amp; stops at the first
            /// failure.
            /// </summary>
            public bool IsApplicable()
            {
                return ( IsDevicePlatformApplicable() &&
                    IsDeviceOSApplicable() &&
                    IsDeviceArchApplicable() &&
                    IsDeviceRoleApplicable());
            }

            /// <summary>
            /// Read from a static of SatellitePrereqChecker on every access rather than cached
            /// here.
            /// </summary>
            private static List<String> DetectedSatelliteRoles
            {
                get { return Novell.Talsario.SystemUpdate.PreReqs.SatellitePrereqChecker.DetectedRoles; }
            }

            /// <summary>
            /// A null target list, or one that names MANAGED_DEVICE, applies to every device. On a
            /// device with detected satellite roles, EXCLUDE_SATELLITES rejects the command.
            /// Otherwise the command applies only if some ROLE_name entry names a detected role,
            /// compared case-sensitively. For example, targets [ROLE_Content] with detected roles
            /// [Content] give true, while the same targets with [Imaging] give false.
            /// </summary>
            private bool IsDeviceRoleApplicable()
            {
                bool isDeviceRoleApplicable = true;

                if (TargetTypes != null && !TargetTypes.Contains("MANAGED_DEVICE"))
                {
                    if (DetectedSatelliteRoles != null && DetectedSatelliteRoles.Count > 0)
                    {
                        if (TargetTypes.Contains("EXCLUDE_SATELLITES"))
                        {
                            isDeviceRoleApplicable = false;
                        }
                        else
                        {
                            isDeviceRoleApplicable = false;
                            foreach (String targetType in TargetTypes)
                            {
                                if (targetType.StartsWith("ROLE_"))
                                {
                                    String role = targetType.Substring("ROLE_".Length);
                                    if (DetectedSatelliteRoles.Contains(role))
                                    {
                                        isDeviceRoleApplicable = true;
                                        break;
                                    }
                                }
                            }                            
                        }
                    }
                    else
                    {
                        isDeviceRoleApplicable = TargetTypes.Contains("EXCLUDE_SATELLITES");
                    }
                }
                return isDeviceRoleApplicable;
            }

            /// <summary>
            /// A 64-bit process accepts only the exact value x86_64. Otherwise the value must end
            /// in 86, so i386 or x86 pass and x86_64 fails. Is64BitDevice reflects the pointer size
            /// of the running process.
            /// </summary>
            private bool IsDeviceArchApplicable() {
                bool isDeviceArchApplicable = true;
                if ( !String.IsNullOrEmpty (Arch) )
                {
                    if (Utility.Is64BitDevice())
                    {
                        if (!Arch.Equals("x86_64"))
                        {
                            isDeviceArchApplicable = false;
                        }
                    }
                    else if (!Arch.EndsWith("86"))
                    {
                        isDeviceArchApplicable = false;
                    }
                }
                return isDeviceArchApplicable;
            }

            /// <summary>
            /// When the device OS name is unknown, the command applies. Otherwise the name must
            /// appear in the include list when that list exists. It must also be absent from the
            /// exclude list when that list exists. Both checks use exact, case-sensitive matches.
            /// </summary>
            private bool IsDeviceOSApplicable() {
                bool isDeviceOSApplicable = true;

                String osName = OSTargetPrereqChecker.DeviceOSTargetName;
                if (!String.IsNullOrEmpty(osName)) {
                    if ( (IncludedOSes != null && !IncludedOSes.Contains (osName) ) ||
                        (ExcludedOSes != null && ExcludedOSes.Contains (osName) ))
                    {
                        isDeviceOSApplicable = false;
                    }                                        
                    
                }
                
                return isDeviceOSApplicable;
            }

            /// <summary>
            /// An unset platform applies. Any other value must equal windows, ignoring case.
            /// </summary>
            private bool IsDevicePlatformApplicable() { 
                
                bool isDevicePlatformApplicable = true;

                if (!String.IsNullOrEmpty(this.Platform) )
                {
                    isDevicePlatformApplicable = this.Platform.Equals("windows", StringComparison.OrdinalIgnoreCase);
                }
                return isDevicePlatformApplicable;
            }
            
            public String UID
            {
                get { return _uid; }
                set { _uid = value; }
            }
            public String Arch
            {
                get { return _arch; }
                set { _arch = value; }
            }
            public String Platform
            {
                get { return _platform; }
                set { _platform = value; }
            }
            public List<String> IncludedOSes
            {
                get { return _includedOSes; }
                set { _includedOSes = value; }
            }
            public List<String> ExcludedOSes
            {
                get { return _excludedOSes; }
                set { _excludedOSes = value; }
            }
            public List<String> TargetTypes
            {
                get { return _targetTypes; }
                set { _targetTypes = value; }
            }

            /// <summary>
            /// Builds a log string. Unset fields are left out, and lists are rendered with
            /// Utility.IEnumerabletoString.
            /// </summary>
            public override string ToString()
            {
                StringBuilder str = new StringBuilder();
                str.AppendLine ("\n\tSU Command Metadata : ");
                str.AppendLine("\tUID = " + UID);
                if (Arch != null)
                {
                    str.AppendLine("\tArch = " + Arch);
                }
                if ( Platform != null )
                {
                    str.AppendLine("\tPlatform = " + Platform);
                }
                if (IncludedOSes != null && IncludedOSes.Count > 0)
                {
                    str.AppendLine("\tIncluded OSes = " + Utility.IEnumerabletoString<String>(IncludedOSes));
                }
                if (ExcludedOSes != null && ExcludedOSes.Count > 0)
                {
                    str.AppendLine("\tExcluded OSes = " + Utility.IEnumerabletoString<String>(ExcludedOSes));
                }
                if (TargetTypes != null && TargetTypes.Count > 0)
                {
                    str.AppendLine("\tTarget types = " + Utility.IEnumerabletoString<String>(TargetTypes));
                }
                return str.ToString();
            }
        }
    }
}
