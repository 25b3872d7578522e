/*
 * Locates log files. Each update's log is
 * TalsarioDir/logs/system-update/updateID/system-update.log, where TalsarioDir defaults to the
 * build prefix and may be reassigned.
 */
namespace Novell.Talsario.SystemUpdate
{
	public class Paths
	{
		private static string _talsarioDir = Novell.Talsario.Resolver.BuildConfig.PREFIX;
		/// <summary>
		/// Every path below is recomputed from this value on each call, so reassigning it redirects
		/// all later logging.
		/// </summary>
		public static string TalsarioDir
		{
		    get
		    {
			return _talsarioDir;
		    }
		    set
		    {
			_talsarioDir = value;
		    }
		}

		public static string GetUpdateLog(string updateID)
		{
			return System.IO.Path.Combine(GetStatusDir(updateID), "system-update.log");
		}

		public static string GetStatusDir(string updateID)
		{
			return System.IO.Path.Combine(GetBaseStatusDir(), updateID);
		}

		public static string GetBaseStatusDir()
		{
			return System.IO.Path.Combine(System.IO.Path.Combine(TalsarioDir,"logs"),"system-update");
		}
	}
}
