/*
 * Holds the resolved values for one content item: uid, full path, file name and destination
 * folder. CommandRunner creates one per item, with Path set to the location plus a backslash and
 * the name, caches it in knownContent by uid, and returns its Name, Path or DestinationLocation
 * for "${uid.sub}" references.
 */
namespace Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners
{
    public class ContentVariable {
        #region
        private string _uid;
        private string _path;
        private string _name;
        private string _destinationLocation;

        public string UID
        {
            get { return _uid; }
            set { _uid = value; }
        }

        public string Path {
            get{ 
                return _path; 
            }
            set{
                _path = value;
            }
        }

        public string Name {
            get{ 
                return _name; 
            }
            set{
                _name = value;
            }
        }

        public string DestinationLocation
        {
            get
            {
                return _destinationLocation;
            }
            set
            {
                _destinationLocation = value;
            }
        }

        /// <summary>
        /// Only assigns the four values. Nothing here checks for null or builds a path.
        /// </summary>
        public ContentVariable(string uid, string path, string name, string destinationLocation)
        {
            this.UID = uid;
            this.Path = path;
            this.Name = name;
            this.DestinationLocation = destinationLocation;            
        }        
        #endregion               
    }
}
