using System;
using System.Collections;

namespace Novell.Talsario.SystemUpdate.ZenUpdater
{
	/// <summary>
	/// The command line switches of the updater. A switch is given as -x or --long-name; a flag,
	/// a switch the flags table names, reads "true" when given, any other switch takes the next
	/// word as its value. A switch that was not given reads null.
	/// </summary>
	public class Arguments
	{
		private Hashtable flags;
		private Hashtable longToShort;
		private Hashtable values = new Hashtable();

		public Arguments(Hashtable flags, Hashtable longToShort)
		{
			this.flags = flags;
			this.longToShort = longToShort;
		}

		public string this[string key]
		{
			get { return (string)values[key]; }
			set { values[key] = value; }
		}

		public void ParseArgs(string[] args)
		{
			for (int i = 0; i < args.Length; i++)
			{
				string name;
				if (args[i].StartsWith("--"))
				{
					name = args[i].Substring(2);
					if (longToShort.ContainsKey(name))
					{
						name = (string)longToShort[name];
					}
				}
				else if (args[i].StartsWith("-") && args[i].Length > 1)
				{
					name = args[i].Substring(1);
				}
				else
				{
					continue;
				}

				if (flags.ContainsKey(name))
				{
					values[name] = "true";
				}
				else
				{
					values[name] = (i + 1 < args.Length) ? args[++i] : "";
				}
			}
		}
	}
}
