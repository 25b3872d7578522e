/*
 * Holds one update command: its command text, type, content files and an options string, which is
 * parsed as soon as it is set. Parsing fills three views: a list of command-line options, the same
 * options joined by spaces, and a map from option name to its attributes. The XML form is tried
 * first. If that raises XmlException, the older '@'-separated form is read instead, where a part
 * counts as a zen option only if its name is in optionsNameList. All lookups lowercase the names
 * they are given, so they match regardless of case.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses
{
	[Serializable()]
	public class UpdateCommand
	{
		string _command; // file path to the file. File is just as string.
		/// <summary>
		/// These are the only names the older string form treats as zen options. Names are matched
		/// after lowercasing, so every entry must be lowercase.
		/// </summary>
		static public List<string> optionsNameList;

		string _options; // Options might constitute of both ZenOptions (wait_for_exit....) and .
						// these are comma seperated.
		string[] _cmdoptions; // List of command line options
		string _cmdargs; // Command line args
		/// <summary>
		/// Maps option name to a map of attribute name to value, with both keys lowercased. It is
		/// rebuilt on every options assignment.
		/// </summary>
		Dictionary<string, Dictionary<string, string>> _zenoptions = new Dictionary<string, Dictionary<string, string>>();


		string _type; // This indicates the action applied on the file.
		Content[] _content;
		/// <summary>
		/// Excluded from XML and not read or changed by this class's own methods.
		/// </summary>
		int _contentIndex = 0;

		public string command
		{
			get { return _command; }
			set { _command = value; }
		}

		static UpdateCommand()
		{
			optionsNameList = new List<string>();

			optionsNameList.Add("wait_for_exit");
			optionsNameList.Add("all_sessions");
			optionsNameList.Add("leave_source");
			optionsNameList.Add("do_not_backup");
			optionsNameList.Add("skip_if_source_missing");
			optionsNameList.Add("match_all_files");
			optionsNameList.Add("skip_if_parent_missing");
			optionsNameList.Add("merge_dir_if_target_exists");
			optionsNameList.Add("iplist");
			optionsNameList.Add("ca");
			optionsNameList.Add("role");
		}

		public string options
		{
			get {
				return _options;
			}
			// Parsing here also runs when XmlSerializer sets the property, so deserialized
			// commands are parsed as well.
			set {
				_options = value;
				parseOption();
			}
		}

		public string[] CommandOptions
		{
			get
			{
				return _cmdoptions;
			}
		}

		public string CommandArguments
		{
			get
			{
				return _cmdargs;
			}
		}
			
		public string type
		{
			get { return _type; }
			set { _type = value; }
		}

		[XmlArray("Contents")]
		[XmlArrayItem("Content", typeof(Content))]
		public Content[] content
		{
			get 
			{
				return _content;
			}
			set 
			{
				_content = value;
			}
		}


		[XmlIgnore]
		public int ContentIndex
		{
			get 
			{
				return _contentIndex;
			}
			set 
			{
				_contentIndex = value;
			}
		}

		public UpdateCommand()
		{
		}

		public UpdateCommand(string command, string commandType, 
			Content[] content)
		{
			this.command = command;
			this.type = commandType;
			this.content = content;
		}

		public UpdateCommand(string command, string options, string commandType, 
			Content[] content)
		{
			this.command = command;
			this.type = commandType;
			this.content = content;
			this.options = options;
		}

        public bool hasZENOption(string option)
        {
            return _zenoptions.ContainsKey(option.ToLower());
        }

        public bool hasZENAttribute(string optionName, string attributeName)
        {
            return _zenoptions.ContainsKey(optionName.ToLower()) && 
					_zenoptions[optionName.ToLower()].ContainsKey(attributeName.ToLower());
        }

        /// <summary>
        /// Returns null when either the option or the attribute is absent, because TryGetValue sets
        /// attValue to null on a miss.
        /// </summary>
        public string getZENAttributeValue(string optionName, string attributeName)
		{
            string attValue = null;
            if (_zenoptions.ContainsKey(optionName.ToLower()))
            {
                _zenoptions[optionName.ToLower()].TryGetValue(attributeName.ToLower(), out attValue);
            }

            return attValue;
		}

        public bool getBooleanZENAttributeValue(string optionName, string attributeName)
        {
            return getBooleanZENAttributeValue(optionName, attributeName, false);
        }

        public bool getBooleanZENAttributeValue(string optionName, string attributeName, bool defaultVal)
        {
            bool boolVal = defaultVal;
            string attValue = getZENAttributeValue(optionName, attributeName);
            if (attValue != null)
            {
                // Boolean.Parse accepts only "true" or "false" in any case and throws
                // FormatException on other text. The default is used only when the attribute is
                // missing.
                boolVal = Boolean.Parse(attValue);
            }

            return boolVal;
		}

        public int getZENAttributeValueInt(string optionName, string attributeName)
        {
            return getZENAttributeValueInt(optionName, attributeName, 0);
        }

        public int getZENAttributeValueInt(string optionName, string attributeName, int defaultVal)
        {
            int intVal = defaultVal;
            string attValue = getZENAttributeValue(optionName, attributeName);
            if (attValue != null)
            {
                try
                {
                    // Non-numeric or overflowing text is swallowed and the default is kept. For
                    // example, "abc" returns 0 through the two-argument overload.
                    intVal = Int32.Parse(attValue);
                }
                catch (Exception) { }
            }

            return intVal;
		}

		public bool hasCommandOption(string option)
		{
			if (CommandOptions != null)
			{
				foreach (string optVal in CommandOptions)
				{
					// An exact, case-sensitive match, unlike the zen option lookups.
					if (optVal == option)
					{
						return true;
					}
				}
			}
		
			return false;
		}

		protected void parseOption()
		{
			// Resets all parsed state first, so a new options value never keeps entries from an
			// old one. A null or empty value leaves an empty array, an empty map and "".
			_cmdoptions = new String[0];
			_zenoptions.Clear();
			_cmdargs = "";

			if (string.IsNullOrEmpty(_options))
			{
				return;
			}

			try
			{
				XmlDocument doc = new XmlDocument();

				doc.LoadXml(_options);
				XmlElement root = doc.DocumentElement;
                // GetElementsByTagName searches all descendants, and only the first cmdoptions
                // match is used. For example, two option elements "/q" and "/norestart" give
                // CommandOptions ["/q", "/norestart"] and CommandArguments "/q /norestart".
                XmlNodeList cos = root.GetElementsByTagName("cmdoptions");
                if (cos.Count > 0)
                {
                    XmlElement cmdopt = (XmlElement)cos[0];
                    List<string> list = new List<string>();
                    XmlNodeList opts = cmdopt.GetElementsByTagName("option");
                    foreach(XmlNode child in opts)
                    {
                        String opt = ((XmlElement)child).InnerText;
                        list.Add(opt);

                        _cmdargs += " " + opt;

                    }
                    _cmdoptions = list.ToArray();
                    _cmdargs = _cmdargs.Trim();
                }

                XmlNodeList zos = root.GetElementsByTagName("zenoptions");
                if (zos.Count > 0)
                {
                    // Only direct element children of the first zenoptions are read. Each element
                    // name becomes a key and its attributes are copied with lowercased names but
                    // unchanged values. A repeated name replaces the earlier entry.
                    foreach (XmlNode cnode in zos[0].ChildNodes)
                    {
                        //check if the node is an option elment
                        if (cnode is XmlElement)
                        {
                            XmlElement opt = (XmlElement)cnode;
                            String optname = opt.Name.ToLower();

                            Dictionary<string, string> options = new Dictionary<string, string>();

                            //get the option's attributes
                            if (opt.Attributes.Count > 0)
                            {
                                foreach (XmlAttribute att in opt.Attributes)
                                {
                                    options[att.Name.ToLower()] = att.Value;
                                }
                            }

                            _zenoptions[optname] = options;
                        }
                    }

                }

			}
			catch (XmlException)
			{
				// Clears anything the XML attempt set before failing, so the fallback starts from
				// empty state.
				_cmdoptions = new String[0];
				_zenoptions.Clear();
				_cmdargs = "";

				//the option must be of the older string format
				//optiona@optionb@nameType:k1=v1:k2=v2@nameTypeWithoutAttribute
				String[] parts = options.Split('@');
				List<string> cmdOpts = new List<string>();
				
				if (parts != null && parts.Length > 0)
				{ 
					foreach (String part in parts)
					{
						//ingore empty string.
						if (part.Trim().Length == 0)
						{
							continue;
						}

						//check if the option name is in the list (case-insentitive) is yes it is a zenoption else a cmd option
						if (optionsNameList.Contains(part.Split(':')[0].ToLower()))
						{
							Dictionary<string, string> attrib = new Dictionary<string, string>();
							String optName = parseOldOptionAttributes( part, attrib);

							_zenoptions[optName] = attrib;
						}
						else
						{
							cmdOpts.Add(part);

							_cmdargs += " " + part;
						}
					}

					_cmdoptions = cmdOpts.ToArray();
					_cmdargs = _cmdargs.Trim();
				}
			}

		}

		private string parseOldOptionAttributes(string option, Dictionary<string, string> attributes)
		{
			String[] opts = option.Split(':');
			// Each ':'-separated piece after the name becomes one attribute. A piece without '='
			// gets an empty value, and only the text between the first and second '=' is kept, so
			// "k=a=b" stores "a".
			option = opts[0].ToLower();

			if (opts.Length > 1)
			{
				for (int i=1; i < opts.Length; i++ )
				{
					String[] attr = opts[i].Split('=');
					String value = "";
					if (attr.Length > 1)
					{
						value = attr[1];
					}

					attributes[attr[0].ToLower()] = value;
				}
			}

			return option;
		}
	}
}
