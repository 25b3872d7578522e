using System;

namespace Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses
{
	[Serializable()]
	public class Content
	{


		string _name; // Name of the content file.
		string _uid;//unique identifier of the content
		string _location;// the location of the content file

		public string name
		{
			get {
				return _name;
			}
			set {
				_name = value;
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

		public string location
		{
			get {
				return _location;
			}
			set {
				_location = value;
			}
		}


		public Content()
		{
		}

		public Content(string uid, string name, string location)
		{
			this.uid = uid;
			this.name = name;
			this.location = location;
		}
	}
}
