using System;
using System.Security.Principal;

namespace Novell.Talsario.SystemUpdate.Sqlite
{
	/// <summary>
	/// Holds a local and a remote userID (in this order), used to identify the owner of a particular
	/// cache entry
	/// </summary>
	[Serializable]
	public class UserContext
	{
		private const string PublicRemoteId = "[Public]";
		private static object instanceLock = new object();
		private IIdentity _localId;
		private string _remoteId = string.Empty;

		/// <summary>
		/// Builds a user context object from a local identity and a remote identity
		/// </summary>
		/// <param name="localId">Local identity</param>
		/// <param name="remoteId">Remote identity</param>
		public UserContext(IIdentity localId, string remoteId)
		{
			_LocalId = localId;
			_RemoteId = remoteId;
		}

		/// <summary>
		/// The shared public owner pairs the anonymous Windows identity with the reserved
		/// "[Public]" remote id.
		/// </summary>
		public static readonly UserContext PublicUser = new UserContext(WindowsIdentity.GetAnonymous(), PublicRemoteId);


		/// <summary>
		/// Returns the local ID from the UserContext
		/// </summary>
		public IIdentity LocalId
		{
			get 
			{
				return _localId;	
			}
		}

		/// <summary>
		/// GET property - Returns the remote ID from the UserContext
		/// </summary>
		public string RemoteId
		{
			get 
			{
				return _remoteId;	
			}
		}

		/// <summary>
		/// Used internally to set the local ID
		/// </summary>
		internal IIdentity _LocalId
		{
			set 
			{
				_localId = value;
			}
		}

		/// <summary>
		/// Used internally to set the remote ID
		/// </summary>
		internal string _RemoteId
		{
			set 
			{
				_remoteId = value;
			}
		}

		/// <summary>
		/// Determines if a given remoteId is public.
		/// </summary>
		/// <param name="remoteId">The remote Id to be compared.</param>
		public static bool RemoteIdIsPublicUser(string remoteId)
		{
			// The comparison is culture-sensitive and case-sensitive, unlike Equals, which ignores
			// case for remote ids; a null remoteId throws.
			return remoteId.CompareTo(PublicRemoteId) == 0;
		}

		/// <summary>Returns a string representation of the UserContext</summary>
		public override string ToString()
		{
			return string.Format("UserContext{{_LocalId={0}; _RemoteId={1}}}",
				LocalId == null ? "none" : (LocalId.Name == null || LocalId.Name.Length == 0 ? "none" : LocalId.Name),
				RemoteId);
		}

		/// <summary>
		/// Two user contexts are equal if their remote names (case insensitive) and
		/// local names (case sensitive) are the same.
		/// </summary>
		public override bool Equals(Object obj)
		{
			if (obj != null && GetType() == obj.GetType())
			{
				UserContext other = obj as UserContext;
				// The remote id ignores case but the local name does not, so "Bob"/"X" and
				// "Bob"/"x" are equal while "bob"/"X" and "Bob"/"X" are not.
				return string.Compare(RemoteId, other.RemoteId, true) == 0
					&& string.Compare(LocalId.Name, other.LocalId.Name) == 0;

			}
			return false;
		}

		/// <summary>Gets the hash code</summary>
		public override int GetHashCode()
		{
			// The remote id is upper-cased so that ids equal under case-insensitive Equals hash
			// alike. A null LocalId, LocalId.Name or RemoteId throws here.
			return RemoteId.ToUpperInvariant().GetHashCode() ^ LocalId.Name.GetHashCode();
		}

	}
}
