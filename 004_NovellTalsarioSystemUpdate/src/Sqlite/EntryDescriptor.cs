using System;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
    /// <summary>
    /// Descriptor class for user data items associated with the cache entry. Centrally manages
    /// equality checks for data items.
    /// </summary>
    public class EntryDescriptor : MarshalByRefObject
    {
        #region Fields

        private long _id;
        /// <summary>
        /// Name and Value start empty rather than null. GetHashCode needs both to be non-null.
        /// </summary>
        private string _name = String.Empty;
        private string _value = String.Empty;
        /// <summary>
        /// A descriptor created without an owner belongs to the public user.
        /// </summary>
        private UserContext _owner = UserContext.PublicUser;
        #endregion Fields

        #region Constructors

        /// <summary>
        /// Constructs a EntryDescriptor object with default values
        /// </summary>
        public EntryDescriptor()
        {
        }

        /// <summary>
        /// Constructs a EntryDescriptor object with the specified name, value and owner.
        /// </summary>
        /// <param name="name">Name of the meta-data item</param>
        /// <param name="value">Value of the meta-data item</param>
        /// <param name="owner">Owner of the meta-data item</param>
        public EntryDescriptor(string name, string value, UserContext owner)
        {
            Name = name;
            Value = value;
            _Owner = owner;
        }
        #endregion Constructors

        #region Properties

        /// <summary>
        /// Name of user item. DescriptorName is case-insensitive when stored in the cache.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// The value of the meta data item.
        /// </summary>
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }
        /// <summary>
        /// The owner of this association.
        /// </summary>
        public UserContext Owner
        {
            get { return _owner; }
        }
        /// <summary>
        /// The unique identifier for this meta-data item.
        /// </summary>
        public long Id
        {
            get { return _id; }
        }
        /// <summary>
        /// Id and Owner are read-only in the public surface. These internal setters let the cache
        /// assign them.
        /// </summary>
        internal long _Id
        {
            set { _id = value; }
        }
        internal UserContext _Owner
        {
            set { _owner = value; }
        }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Returns a string representation of the class
        /// </summary>
        /// <returns>String representation of meta data</returns>
        public override string ToString()
        {
            return String.Format("name={0}; value={1}; owner=({2})", Name, Value, Owner);
        }

        public override bool Equals(object obj)
        {
            if (obj != null && this.GetType() == obj.GetType())
            {
                EntryDescriptor desc = obj as EntryDescriptor;
                // Name and value compare ignoring case, and the owner by its own Equals. Owner
                // must be non-null here and in GetHashCode.
                return String.Compare(Name, desc.Name, true) == 0 && String.Compare(Value, desc.Value, true) == 0 && Owner.Equals(desc.Owner);
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Upper-casing both strings gives descriptors that differ only in case the same hash
            // code, matching Equals.
            return Name.ToUpperInvariant().GetHashCode() ^
                Value.ToUpperInvariant().GetHashCode() ^
                Owner.GetHashCode();
        }
        #endregion Public Methods

    }
}
