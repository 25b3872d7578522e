/*
 * Applies registry edits from an update command: the command name picks the operation by
 * containing UPDATE, DELETE, CREATE or EXPORT, tested in that order, and each option string is
 * split on ':' into hive, key path, value name and data, with an optional fifth part giving the
 * value kind. getHive maps the hive name to a root key, marshalRegistryValue converts the data
 * text into the object the kind needs, and CREATE makes the key and then reuses updateRegistry to
 * write the value. Each option is handled on its own; a failure is logged, clears the overall
 * result, and the loop moves on to the next option.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;
using Novell.Talsario.Resolver;
using Debug;

namespace Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners
{
	/// <summary>
	/// Runs Registry command updates
	/// </summary>
	public class RegistryCommandRunner : CommandRunner
	{
		/// <summary>
		/// Creates a runner for the given update command
		/// </summary>
		/// <param name="command">UpdateCommand object that conatin details to run the command</param>
		/// <param name="logDir">Path to log directory</param>
		public RegistryCommandRunner( UpdateCommand command, string logDir ) :  base( command, logDir ) { ; }

		public override bool runCommand()
		{				
			bool retVal = true;

			//Process all the registry commands
			String[] registryCommands = command.CommandOptions;
			debugMessage("registryCommands: " + string.Join( "  ", registryCommands ));

			foreach(String registryCommand in registryCommands)
			{
				try
				{
					// Example: "HKEY_CURRENT_USER:Software\\A:Name:5" gives four parts: hive, key
					// path, value name and data.
					String[] commandArray = registryCommand.Split(new char[]{':'});
					if(commandArray.Length < 2)
					{
						debugMessage("Improperly formatted registry command: " + registryCommand);
						retVal = false;
					}

					// Substring matching, order-sensitive: a command name containing both UPDATE
					// and DELETE is treated as UPDATE.
					if(command.command.IndexOf("UPDATE", StringComparison.OrdinalIgnoreCase)!=-1)
					{
						if(commandArray.Length < 4)
						{
							debugMessage("Improperly formatted MODIFY registry command: " + String.Join(",",commandArray));
							retVal = false;
						}
						else
							retVal &= this.updateRegistry(commandArray);
					}
					else if(command.command.IndexOf("DELETE", StringComparison.OrdinalIgnoreCase)!=-1)
					{
						// DELETE takes two parts to remove a key or three to remove a value; any
						// other count does nothing and still counts as success.
						retVal &= this.deleteRegistry(commandArray);
					}
					else if(command.command.IndexOf("CREATE", StringComparison.OrdinalIgnoreCase)!=-1)
					{
						if(commandArray.Length < 4)
						{
							debugMessage("Improperly formatted MODIFY registry command: " + String.Join(",",commandArray));
							retVal = false;
						}
						else
							retVal &= this.createRegistry(commandArray);
					}
					else if(command.command.IndexOf("EXPORT", StringComparison.OrdinalIgnoreCase)!=-1)
					{
						if(commandArray.Length < 4)
						{
							debugMessage("Improperly formatted EXPORT registry command: " + String.Join(",",commandArray));
							retVal = false;
						}
						else
							retVal &= this.ExportRegistryValue(commandArray);
					}
					else
					{
						// An unknown operation is logged but leaves retVal unchanged, so it counts
						// as success.
						debugMessage("Unknown registry command option: " + command.command);
					}
				}
				catch(Exception e)
				{
					// Helpers let their exceptions escape to here, for example the
					// NullReferenceException when OpenSubKey returns null for a missing key, or a
					// FormatException from parsing the data.
					debugMessage("Unexpected exception caught in Registry command: " +e);
					retVal = false;
				}
			}
			return retVal;
		}
		/// <param name="commandArray"></param>
		protected bool ExportRegistryValue(String[] commandArray)
		{

			bool retVal = true;
			Microsoft.Win32.RegistryKey parentKey = null;
			Microsoft.Win32.RegistryKey hive = null;
			// The exported value goes to a file named by the fourth part inside the status
			// directory for the current Guid.
			String sysStatusDir = Paths.GetStatusDir(CommandRunner.Guid);
			String filePath = Path.Combine(sysStatusDir,commandArray[3]);
				
			try
			{
				hive=this.getHive(commandArray[0]);
				// The key part holds two paths joined by ';', the first used on 32-bit devices and
				// the second on 64-bit; a 64-bit device given no ';' throws
				// IndexOutOfRangeException, caught below.
				String[] tempsubKey = commandArray[1].Split(new char[]{';'});
				if(SharedUtilities.Is64BitDevice())
				{
					parentKey=hive.OpenSubKey(tempsubKey[1], true);
				}
				else
				{
					parentKey=hive.OpenSubKey(tempsubKey[0], true);
				}
				Object valueKind=null;
				try
				{
					// GetValue returns null for a missing value, so the file then gets only an
					// empty line.
					valueKind = parentKey.GetValue(commandArray[2]);
				}
				catch(IOException)
				{
					debugMessage("key does not exist: " + commandArray[1]+"/"+commandArray[2]);
				}
				debugMessage("RegistryKey: " + commandArray[2] + " RegistryValueKind: " + valueKind);
				using (StreamWriter w = File.CreateText(filePath))
				{		
					w.WriteLine(valueKind);	                  
				}
			}
			catch(IOException e)
			{
				debugMessage("Exception while writing the registry Value to file at path "+ filePath+
					"Exception -" + e);
			    retVal = false;
			}
			catch(Exception e)
			{
				debugMessage("Exception while exporting registry Value -" + e);
				retVal = false;
			}
			finally
			{
				if(parentKey != null) parentKey.Close();
				if(hive != null)     hive.Close();
			}
			return retVal;
		}
		/// <param name="commandArray"></param>
		protected bool updateRegistry(String[] commandArray)
		{
			// String is only the fallback kind; an existing value keeps its stored kind.
			return updateRegistry(commandArray, RegistryValueKind.String);
		}

		/// <param name="commandArray"></param>
		/// <param name="kind"></param>
		protected bool updateRegistry(String[] commandArray, RegistryValueKind kind)
		{
			Microsoft.Win32.RegistryKey hive = null;
			Microsoft.Win32.RegistryKey parentKey = null;
			try
			{
				hive=this.getHive(commandArray[0]);
				parentKey=hive.OpenSubKey(commandArray[1], true);
				try
				{
					// Mono gives Unknown for a missing value where Windows throws.
					kind = parentKey.GetValue(commandArray[2]) == null ? kind : parentKey.GetValueKind(commandArray[2]);
				}
				catch(IOException)
				{
					debugMessage("key does not exist: " + commandArray[1]+"/"+commandArray[2]);
				}

				debugMessage("RegistryKey: " + commandArray[2] + " RegistryValueKind: " + kind);
				// Example: kind DWord with data "42" stores the int 42.
				parentKey.SetValue(commandArray[2], this.marshalRegistryValue(kind, commandArray[3]), kind);
			}
			finally
			{
				if(parentKey != null) parentKey.Close();
				if(hive != null)     hive.Close();
			}
			return true;
		}

		/// <param name="commandArray"></param>
		protected bool deleteRegistry(String[] commandArray)
		{
			Microsoft.Win32.RegistryKey hive = null;
			Microsoft.Win32.RegistryKey parentKey = null;
			try
			{
				hive=this.getHive(commandArray[0]);
				parentKey=hive.OpenSubKey(commandArray[1], true);
			
				// Two parts delete a key, three delete a value, and more parts change nothing but
				// still return true.
				if(commandArray.Length == 2)
				{
					//This is deleting a key.  Make sure there are not subkeys or values.
					if(parentKey.ValueCount > 0 || parentKey.SubKeyCount > 0)
					{
						debugMessage("Registry key has values...will not delete: " + commandArray[1]);
						parentKey.Close();
						parentKey = null;
						return false;
					}
					else
					{
						parentKey.Close();
						// The child handle is closed before DeleteSubKey and set to null so the
						// finally block does not close it again.
						hive.DeleteSubKey(commandArray[1]);
						parentKey = null;
					}
				}
				else if(commandArray.Length == 3)
				{
					//Delete a value
					parentKey.DeleteValue(commandArray[2]);
				}
			}
			finally
			{
				if(parentKey != null) parentKey.Close();
				if(hive != null)     hive.Close();
			}
			return true;
		}
		/// <param name="commandArray"></param>
		protected bool createRegistry(String[] commandArray)
		{
			// CreateSubKey also opens a key that already exists, so creating it twice is not an
			// error; the handle is closed at once because updateRegistry reopens the key.
			this.getHive(commandArray[0]).CreateSubKey(commandArray[1]).Close();
			if(commandArray.Length == 4)
			{
				//We are creating a key
				return this.updateRegistry(commandArray);
			}
			else if(commandArray.Length > 4)
			{
				// The fifth part names the kind, ignoring case (e.g. "dword"); an unknown name
				// makes Enum.Parse throw, which runCommand catches.
				return this.updateRegistry(commandArray, (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), commandArray[4], true));
			}

			// runCommand already rejects fewer than four parts, so only other callers can reach
			// this line.
			debugMessage("Improperly formatted CREATE registry command: " + String.Join(",",commandArray));
			return false;
		}
		/// <param name="name"></param>
		protected Microsoft.Win32.RegistryKey getHive(String name)
		{

			// Names must match exactly, case included; abbreviations such as HKLM throw
			// ArgumentException.
			if(name.Equals("HKEY_LOCAL_MACHINE"))
				return Microsoft.Win32.Registry.LocalMachine;
			else if(name.Equals("HKEY_CURRENT_USER"))
				return Microsoft.Win32.Registry.CurrentUser;
			else if(name.Equals("HKEY_USERS"))
				return Microsoft.Win32.Registry.Users;
			else if(name.Equals("HKEY_CURRENT_CONFIG"))
				return Microsoft.Win32.Registry.CurrentConfig;

			throw new ArgumentException("Unsupported registry hive: " + name);
		}
		/// <param name="kind"></param>
		/// <param name="value"></param>
		protected object marshalRegistryValue(RegistryValueKind kind, String value )
		{
			switch (kind)
			{
				case RegistryValueKind.Binary:
					// Binary data is decimal bytes joined by '@': "1@255@0" becomes {1, 255, 0},
					// and a part above 255 throws OverflowException.
					String[] parts = value.Split(new char[]{'@'});
					byte[] returnValueBytes = new byte[parts.Length];
					for(int j=0; j < parts.Length; j++)
					{
						returnValueBytes[j] = Byte.Parse(parts[j]);
					}
					return returnValueBytes;
				case RegistryValueKind.DWord:
					return int.Parse(value);
				case RegistryValueKind.QWord:
					return Int64.Parse(value);
				case RegistryValueKind.MultiString:
					// "a@b" becomes the two strings "a" and "b".
					return value.Split(new char[]{'@'});
				case RegistryValueKind.String:
					return value;
				case RegistryValueKind.ExpandString:
					return value;
			}
			// Other kinds, such as Unknown or None, are given the raw string.
			return value;
		}
	}
}
