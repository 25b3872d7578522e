/*
 * Holds the XML-serialisable description of an update: an Update with a version attribute, a uid
 * and an array of UpdateCommand entries. Each entry names a command, its type, the content it uses
 * and an options string. Setting options parses it at once into command options, a space-joined
 * argument string and a table of named zen options with attributes. Options in XML form are read
 * from cmdoptions and zenoptions elements. Text that is not well-formed XML falls back to an
 * '@'-separated format, where recognised names become zen options and the rest become command
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses
{
	/// <summary>
	/// Holds the element names used in the XML options form and the option names recognised in the
	/// '@'-separated form. The trailing comments note which commands read each option.
	/// </summary>
	internal class CommandOptionConsants
	{
		public const String XML_OPTIONS = "options";
		public const String XML_CMD_OPTIONS = "cmdoptions";
		public const String XML_ZEN_OPTIONS = "zenoptions";
		public const String XML_OPTION = "option";
		
		// Command Runtime Options
		public const String WAIT_FOR_EXIT = "wait_for_exit";                            // run.exe + ifthenelse.exe
		public const String START_PROCESS_ALL_SESSIONS = "all_sessions";                // run.exe + ifthenelse.exe
		
		// Update File Options
		public const String OPTION_LEAVE_SOURCE = "leave_source";                 // update_file
		public const String OPTION_DO_NOT_BACKUP = "do_not_backup";               // update-file + update-files
		public const String OPTION_MATCH_ALL_FILES = "match_all_files";           // update-files only
		public const String OPTION_SKIP_IF_SOURCE_MISSING = "skip_if_source_missing";   // update-file + update-files
		public const String OPTION_SKIP_IF_PARENT_MISSING = "skip_if_parent_missing";   // update-file only
		public const String OPTION_MERGE_DIR_IF_TARGET_EXISTS = "merge_dir_if_target_exists";   // update-file only

		//certificateactivator options
		public const String OPTION_CA_IPLIST = "iplist"; //certificateactivator options update-file only
		public const String OPTION_CA_DETAILS = "ca"; //certificateactivator options update-file only
		public const String OPTION_ROLE = "role";


	}

    /// <summary>
    /// Serialised as a plain element whose name, uid and location children map to the public
    /// properties.
    /// </summary>
    [Serializable]
    public class Content
    {
        private String _name;
        public String name
        {
            get { return _name; }
            set { _name = value; }
        }

        private String _uid;
        public String uid
        {
            get { return _uid; }
            set { _uid = value; }
        }

        private String _location;
        public String location
        {
            get { return _location; }
            set { _location = value; }
        }


        public Content()
        {
        }

        public Content(String uid, String name, String location)
        {
            this.uid = uid;
            this.name = name;
            this.location = location;
        }
    }

	/// <summary>
	/// XmlSerializer root element. Commands go inside an UpdateCommands wrapper with one
	/// UpdateCommand per entry, version is written as an attribute and uid as a child element.
	/// </summary>
	[System.Xml.Serialization.XmlRoot("Update", Namespace="", IsNullable=false)]
    public class Update
    {
		private UpdateCommand[] _commands;
		[System.Xml.Serialization.XmlArray("UpdateCommands")]
		[System.Xml.Serialization.XmlArrayItem("UpdateCommand", typeof(UpdateCommand))]
        public UpdateCommand[] commands
        {
            get { return _commands; }
            set { _commands = value; }
        }

		private String _uid;
		public String uid
		{
			get { return _uid; }
			set { _uid = value; }
		}

		private String _version;
		[System.Xml.Serialization.XmlAttribute]
        public String version
        {
            get { return _version; }
            set { _version = value; }
        }

        public Update()
        {
        }

        public Update(String version, String uid, UpdateCommand[] commands)
        {
            this.version = version;
            this.commands = commands;
			this.uid = uid;

        }

    }

    [Serializable]
    public class UpdateCommand
    {
		private String _command;
		/// <summary>
		/// parseOldOption lower-cases the name part of each token (before any ':') and looks it up here, so entries must be
		/// lower case. Tokens not found become command arguments.
		/// </summary>
		public static List<String> optionsNameList;
		/// <summary>
		/// Fills the recognised legacy option names once, before any instance is created.
		/// </summary>
		static UpdateCommand()
		{
			optionsNameList = new List<string>();
			optionsNameList.Add(CommandOptionConsants.WAIT_FOR_EXIT);
			optionsNameList.Add(CommandOptionConsants.START_PROCESS_ALL_SESSIONS);
			// Update File Options
			optionsNameList.Add(CommandOptionConsants.OPTION_LEAVE_SOURCE);
			optionsNameList.Add(CommandOptionConsants.OPTION_DO_NOT_BACKUP);
			optionsNameList.Add(CommandOptionConsants.OPTION_SKIP_IF_SOURCE_MISSING);
			optionsNameList.Add(CommandOptionConsants.OPTION_MATCH_ALL_FILES);
			optionsNameList.Add(CommandOptionConsants.OPTION_SKIP_IF_PARENT_MISSING);
			optionsNameList.Add(CommandOptionConsants.OPTION_MERGE_DIR_IF_TARGET_EXISTS);
			//certificateactivator options.
			optionsNameList.Add(CommandOptionConsants.OPTION_CA_IPLIST);
			optionsNameList.Add(CommandOptionConsants.OPTION_CA_DETAILS);
			optionsNameList.Add(CommandOptionConsants.OPTION_ROLE);


		}
		/// <summary>
		/// Keyed by lower-cased option element name. Each value maps lower-cased attribute names to
		/// their values as written. A repeated option name keeps only its last occurrence.
		/// </summary>
		private Dictionary<String, Dictionary<String, String>> _zenoptions = new Dictionary<string, Dictionary<string,string>>();
        public String command
        {
            get { return _command; }
            set { _command = value; }
        }

        String _options;

		public String options
		{
			get { return _options; }
			// Every assignment, including the one XmlSerializer makes while reading, replaces all
			// parsed state. A command built without options leaves CommandOptions and
			// CommandArguments null.
			set { _options = value; parseOption(); }
		}

		private String[] _cmdoptions;
		/// <summary>
		/// Read-only, so XmlSerializer does not write it; it is rebuilt from options instead.
		/// </summary>
		public String[] CommandOptions
		{
			get { return _cmdoptions; }
		}

		private String _cmdargs;
		public String CommandArguments
		{
			get { return _cmdargs; }
		}

		private String _type;
        public String type
        {
            get { return _type; }
            set { _type = value; }
        }


        Content[] _content;
		[System.Xml.Serialization.XmlArray("Contents")]
		[System.Xml.Serialization.XmlArrayItem("Content", typeof(Content))]
        public Content[] content
        {
            get { return _content; }
            set { _content = value; }
        }


		private int _contentIndex;
		/// <summary>
		/// Excluded from serialisation, so its value does not survive a round trip through XML.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public int ContentIndex
		{
			get { return _contentIndex; }
			set { _contentIndex = value; }
		}


        public UpdateCommand()
        {
        }

        public UpdateCommand(String command, String commandType, Content[] content)
        {
			this.command = command;
            this.type = commandType;
            this.content = content;
        }

		public UpdateCommand(String command, String options, String commandType, Content[] content)
		{
            this.command = command;
            this.type = commandType;
            this.content = content;
			this.options = options;
		}

		/// <summary>
		/// Lookups lower-case the requested name to match how keys are stored, so "Wait_For_Exit"
		/// finds "wait_for_exit".
		/// </summary>
		public bool hasZENOption(String option)
		{
			return _zenoptions.ContainsKey(option.ToLower());
		}

		public bool hasZENAttribute(String optionName, String attributeName)
		{
			return _zenoptions.ContainsKey(optionName.ToLower()) && _zenoptions[optionName.ToLower()].ContainsKey(attributeName.ToLower());
		}

		/// <summary>
		/// Returns null when either the option or the attribute is absent.
		/// </summary>
		public String getZENAttributeValue(String optionName, String attributeName)
		{
			String attributeValue = null;
			if(_zenoptions.ContainsKey(optionName.ToLower()))
			{
				_zenoptions[optionName.ToLower()].TryGetValue(attributeName.ToLower(), out attributeValue);
			}

			return attributeValue;
		}

		public Boolean getBooleanZENAttributeValue(String optionName, String attributeName)
		{
			return getBooleanZENAttributeValue(optionName, attributeName, false);
		}

		public Boolean getBooleanZENAttributeValue(String optionName, String attributeName, Boolean defaultVal)
		{
			String value = getZENAttributeValue(optionName, attributeName);
			// Boolean.Parse throws on anything other than "true" or "false" in any case. That is
			// not caught here, unlike the integer version below.
			if(value != null)
			return Boolean.Parse(value);

			return defaultVal;
		}

		public int getZENAttributeValueInt(String optionName, String attributeName)
		{
			return getZENAttributeValueInt(optionName, attributeName, 0);
		}

		public int getZENAttributeValueInt(String optionName, String attributeName, int defaultVal)
		{
			String value = getZENAttributeValue(optionName, attributeName);
			if (value != null)
			{
				try
				{
					// Unparseable or out-of-range text falls back to defaultVal, so "12x" and
					// "99999999999" both give 0 with the two-argument overload.
					return Int32.Parse(value);
				}
				catch (Exception e) { };
			}
			
			return defaultVal;
		}

		public bool hasCommandOption(String option)
		{
			if (CommandOptions != null)
			{
				foreach (String cmdoption in CommandOptions)
				{
					// Case-sensitive exact comparison with each token, unlike the zen option
					// lookups.
					if (cmdoption == option)
						return true;
				}
			}
			return false;
		}

		protected void parseOption()
		{
			// State is reset first, so an empty or null options string leaves empty options, empty
			// arguments and no zen options.
			_cmdoptions = new String[0]; ;
			_zenoptions.Clear();
			_cmdargs = "";

			if (String.IsNullOrEmpty(_options))
				return;


			try
			{
				XmlDocument document = new XmlDocument();
				document.LoadXml(_options);
				XmlElement docElement = document.DocumentElement;

				// Only the first cmdoptions element is read. Each option element below it, at any
				// depth, contributes its inner text as a token, so
				// <option>/q</option><option>/norestart</option> gives the arguments "/q
				// /norestart".
				XmlNodeList nodeList = docElement.GetElementsByTagName(CommandOptionConsants.XML_CMD_OPTIONS);
				if (nodeList.Count > 0)
				{
					XmlElement cmdOptions = (XmlElement) nodeList[0];
					List<string> optionsList = new List<string>();

					XmlNodeList optionList = cmdOptions.GetElementsByTagName(CommandOptionConsants.XML_OPTION);
					foreach (XmlNode option in optionList)
					{
						String strOption = ((XmlElement)option).InnerText;

						optionsList.Add(strOption);
						_cmdargs = _cmdargs + " " + strOption;
					}

					_cmdoptions = optionsList.ToArray();

					_cmdargs = _cmdargs.Trim();
				}
				nodeList = docElement.GetElementsByTagName(CommandOptionConsants.XML_ZEN_OPTIONS);
				if (nodeList.Count > 0)
				{
					foreach (XmlNode node in nodeList[0].ChildNodes)
					{
						if (node is XmlElement)
						{
							XmlElement elOption = (XmlElement)node;
							String option = elOption.Name.ToLower();
							Dictionary<String, String> attributes = new Dictionary<string, string>();

							if (elOption.Attributes.Count > 0)
							{
								foreach (XmlAttribute attribute in elOption.Attributes)
								{
									attributes[attribute.Name.ToLower()] = attribute.Value;
								}
							}

							_zenoptions[option] = attributes;
						}
					}
				}
			}
			catch (XmlException exception)
			{
				// Previous SUA version updates will not have the necessary options set.
				// Parse the options using old verion of parsing.
				parseOldOption();
			}
		}

		/// <summary>
		/// Legacy format: tokens are separated by '@', and each is either a recognised option name
		/// with optional ':'-separated name=value pairs or a plain command argument. For
		/// "wait_for_exit@all_sessions:x=1@/S", wait_for_exit gets no attributes, all_sessions gets
		/// x="1", and CommandOptions is ["/S"] with arguments "/S".
		/// </summary>
		private void parseOldOption()
		{
			_cmdoptions = new String[0]; ;
			_zenoptions.Clear();
			_cmdargs = "";

			String[] options = this.options.Split('@');
			List<String> cmdoptions = new List<string>();

			if (options != null && options.Length > 0)
			{
				foreach (String optionStr in options)
				{
					// Blank tokens, such as the empty piece from a leading or doubled '@', are
					// skipped. Kept tokens are not trimmed.
					if (optionStr.Trim().Length == 0)
						continue;

					if (optionsNameList.Contains(optionStr.Split(':')[0].ToLower()))
					{
						Dictionary<String, String> attributes = new Dictionary<string, string>();

						String option = parseOldOptionAttributes(optionStr, attributes);
						_zenoptions[option] = attributes;
					}
					else
					{
						cmdoptions.Add(optionStr);
						_cmdargs = _cmdargs + " " + optionStr;
					}
				}

				_cmdoptions = cmdoptions.ToArray();
				_cmdargs = _cmdargs.Trim();
			}


		}

		/// <summary>
		/// Returns the lower-cased option name and fills attributes from the remaining ':' pieces.
		/// A piece without '=' gets an empty value, and only the text between the first and second
		/// '=' is kept, so "a=b=c" stores a="b". Attribute names are lower-cased, while values keep
		/// their case.
		/// </summary>
		private String parseOldOptionAttributes(String option, Dictionary<String,String> attributes)
		{
			String[] subValues = option.Split(':');
			option = subValues[0].ToLower();

			if (subValues.Length > 1)
			{
				for (int index = 1; index < subValues.Length; index++)
				{
					String[] attribute = subValues[index].Split('=');
					String value = "";
					if (attribute.Length > 1)
					{
						value = attribute[1];
					}

					attributes[attribute[0].ToLower()] = value;
				}
			}
			return  option;
		}
	}
}
