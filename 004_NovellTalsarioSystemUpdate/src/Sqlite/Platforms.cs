namespace Novell.Talsario.SystemUpdate.Sqlite
{
	/// <summary>
	/// Accepted Platforms
	/// </summary>
	public enum Platforms : int
	{
		/// <summary>
		/// Linux Platform
		/// </summary>
		LINUX = 0x00000001,

		/// <summary>
		/// Windows Platform.
		/// </summary>
		WINDOWS = 0x00000002
	}
}
