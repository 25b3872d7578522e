/*
 * Maps an XML Update root element onto a plain object: a uid child element, a version attribute
 * and an UpdateCommands list whose UpdateCommand items are deserialized into the commands array.
 */
using System.Xml.Serialization;

namespace Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses
{
	[XmlRoot("Update", Namespace="", IsNullable=false)]
	public class Update
	{

		private UpdateCommand[] _commands;
		private string _uid;
		private string _version;

		/// <summary>
		/// Stays null unless it is set through the constructor or filled by deserialization.
		/// </summary>
		[XmlArray("UpdateCommands")]
		[XmlArrayItem("UpdateCommand", typeof(UpdateCommand))]
		public UpdateCommand[] commands
		{
			get {
				return _commands;
			}
			set {
				_commands = value;
			}
		}

		public string uid
		{
			get {
				return _uid;
			}
			set {
				_uid = value;
			}
		}

		[XmlAttribute]
		public string version
		{
			get {
				return _version;
			}
			set {
				_version = value;
			}
		}

		public Update()
		{
		}

		public Update(string version, string uid, UpdateCommand[] commands)
		{
			this.version = version;
			this.commands = commands;
			this.uid = uid;
		}
	}
}
