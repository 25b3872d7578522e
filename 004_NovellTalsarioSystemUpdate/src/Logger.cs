/*
 * Provides replaceable static logging hooks, plus the concrete writers a host can plug into them.
 * Each hook property lazily installs a do-nothing default, so callers can invoke it without a null
 * check. SystemUpdateLogDumpExceptionDelegageImpl and SystemUpdateLogDebugDelegateImpl both pass
 * their text to SystemUpdateLogDelegateImpl. That method appends a line formatted by GetLogMessage
 * to the per-update log that Paths locates. FileDebugDelegateImpl instead appends raw text to one
 * shared module log under the install root.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;

namespace Novell.Talsario.SystemUpdate
{
	public class Logger
	{
		public Logger() {}

	    private static DumpGeneralDebugExceptionDelegate _dumpGeneralDebugException;
	    /// <summary>
	    /// Assigning null through the setter does not disable the hook, because the next get
	    /// reinstalls the no-op default.
	    /// </summary>
	    public static DumpGeneralDebugExceptionDelegate DumpGeneralDebugException
	    {
		get
		{
		    if( _dumpGeneralDebugException == null )
		    {
			// Two overloads share this name, and the method group conversion picks the one whose
			// parameters match the delegate type.
			_dumpGeneralDebugException = DumpDebugExceptionDefaultImpl;
		    }
		    return _dumpGeneralDebugException;
		}
		set
		{
		    _dumpGeneralDebugException = value;
		}
	    }

	    public static void DumpDebugExceptionDefaultImpl(Exception e, string message, params object[] paramArray)
	    {
	    }

	    private static DumpDebugExceptionDelegate _dumpDebugException;
	    public static DumpDebugExceptionDelegate DumpDebugException
	    {
		get
		{
		    if( _dumpDebugException == null )
		    {
			_dumpDebugException = DumpDebugExceptionDefaultImpl;
		    }
		    return _dumpDebugException;
		}
		set
		{
		    _dumpDebugException = value;
		}
	    }

	    public static void DumpDebugExceptionDefaultImpl(Exception e, string message, object[] paramArray, String updateUid)
	    {
	    }

	    private static GeneralDebugMessageDelegate _generalDebugMessage;
	    public static GeneralDebugMessageDelegate GeneralDebugMessage
	    {
		get
		{
		    if( _generalDebugMessage == null )
		    {
			_generalDebugMessage = DebugMessageDefaultImpl;
		    }
		    return _generalDebugMessage;
		}
		set
		{
		    _generalDebugMessage = value;
		}
	    }

	    static void DebugMessageDefaultImpl( string message )
	    {

	    }

	    private static DebugMessageDelegate _debugMessage;
	    public static DebugMessageDelegate DebugMessage
	    {
		get
		{
		    if( _debugMessage == null )
		    {
			_debugMessage = DebugMessageDefaultImpl;
		    }
		    return _debugMessage;
		}
		set
		{
		    _debugMessage = value;
		}
	    }

	    static void DebugMessageDefaultImpl( string message, String updateUid )
	    {
	    }

	    private static LogMessageDelegate _logMessage;
	    public static LogMessageDelegate LogMessage
	    {
		get
		{
		    if( _logMessage == null )
		    {
			_logMessage = LogMessageDelegateImpl;
		    }
		    return _logMessage;
		}
		set
		{
		    _logMessage = value;
		}
	    }

	    static void LogMessageDelegateImpl( UpdateStatus status, string message, String updateUid )
	    {
	    }

		private static Object fileLock = new Object();
		/// <summary>
		/// Every call reopens the file in append mode and closes it in the finally block, and the
		/// single static lock serializes writers within this process. If the logs directory is
		/// missing, the FileStream constructor throws and the exception reaches the caller.
		/// </summary>
		public static void FileDebugDelegateImpl(string message, string updateuid )
		{
		    string talsarioHome = System.Environment.GetEnvironmentVariable("TALSARIO_HOME");
		    if(string.IsNullOrEmpty(talsarioHome))
		    {
			// Fallback install root used only when TALSARIO_HOME is unset or empty.
			talsarioHome = @"c:\program files\novell\talsario";
		    }

		    String logDir = Path.Combine(talsarioHome , "logs");
		    lock(fileLock)
		    {
			StreamWriter sw = null;
			try
			{
			    sw = new StreamWriter(new FileStream(
							System.IO.Path.Combine(logDir ,"system-update-module.log"),
							FileMode.Append));
			    sw.WriteLine(message);
			}
			finally
			{
			    if (sw != null)
				sw.Close();
			}
		    }
		}


	    /// <summary>
	    /// Maps each update uid to its own lock object, so writes to different update logs do not
	    /// block each other.
	    /// </summary>
	    private static System.Collections.Hashtable fileLockMap = new System.Collections.Hashtable();
	    public static void SystemUpdateLogDumpExceptionDelegageImpl(Exception e, string message, object[] paramArray, String updateUid )
	    {
		StringBuilder builder = new StringBuilder();
		// Produces the message, a colon, then e.ToString(), which includes the exception type,
		// text and stack trace, and logs the result at DEBUG level.
		builder.Append( message ).Append( ":").Append( e.ToString() );
		SystemUpdateLogDebugDelegateImpl( builder.ToString(), updateUid );
	    }

		/// <summary>
		/// Builds thirteen bracketed fields, each followed by a space: level, local timestamp,
		/// process id, process name, an empty field, user name, the fixed "SystemUpdate" module,
		/// message key, raw status, parameters, two empty fields and a fixed trailing tag. With
		/// status "DEBUG" and key "started", both the level field and the status field read DEBUG.
		/// </summary>
		public static String GetLogMessage(string status , string messageKey, string mesParams)
		{
			StringBuilder sb = new StringBuilder();
			DateTime dt=System.DateTime.Now;

			//#0
			sb.Append("[" + GetLogLevelForStatus(status) + "] ");

			//#1
			sb.Append("[" + dt.ToString("MM/dd/yyyy HH:mm:ss.fff") + "] ");

			//#2
			sb.Append("[" + Process.GetCurrentProcess().Id + "] ");

			//#3
			sb.Append("[" + Process.GetCurrentProcess().ProcessName + "] ");

			//#4
			sb.Append("[" + "" + "] ");

			//#5
			sb.Append("[" + Environment.UserName + "] ");

			//#6
			sb.Append("[" + "SystemUpdate" + "] ");

			//#7
			sb.Append("[" + messageKey + "] ");

			//#8
			sb.Append("[" + status + "] ");

			//#9
			sb.Append("[" + mesParams + "] ");

			//#10
			sb.Append("[" + "" + "] ");

			// #11
			sb.Append("[" + "" + "] ");

			// #12
			sb.Append("[" + "TalsaRio" + "] ");

			return sb.ToString();
		}

		private static String GetLogLevelForStatus(string status)
		{
			// The checks run in order and are case-sensitive. Null or blank gives INFO, exactly
			// "DEBUG" gives DEBUG, and any status containing "ERROR", such as "DOWNLOAD_ERROR",
			// gives ERROR. Anything else, including "debug", gives INFO.
			if(status == null || status.Trim().Length == 0)
			{
				return "INFO";
			}
			if("DEBUG".Equals(status))
			{
				return "DEBUG";
			}
			if(status.IndexOf("ERROR") > -1)
			{
				return "ERROR";
			}
			return "INFO";
		}

		// Debug messages are currently being logged into the update's log
	    public static void SystemUpdateLogDebugDelegateImpl( string message, String updateUid )
	    {
			SystemUpdateLogDelegateImpl(UpdateStatus.DEBUG , message , updateUid);
	    }

		public static void SystemUpdateLogDelegateImpl( UpdateStatus status, string message, String updateUid )
	    {
		    // The whole body is wrapped, so failures in path lookup, directory creation or the
		    // lock map are swallowed and this method does not throw to its caller.
		    try
		    {
			    // Without an update uid there is no per-update directory to write to, so the
			    // message is silently dropped.
			    if( String.IsNullOrEmpty( updateUid ) )
				    return;

			    string statusDir = Paths.GetStatusDir( updateUid );
			    if (!Directory.Exists( statusDir ))
			    {
				    System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo( statusDir );
				    dir.Create();
			    }
			    if (Directory.Exists( statusDir ))
			    {
				    if ( !fileLockMap.ContainsKey( updateUid ) )
				    {
					    fileLockMap.Add( updateUid, new Object());
				    }
				    lock ( fileLockMap[ updateUid ])
				    {
					    string updateLog = Paths.GetUpdateLog( updateUid );
					    StreamWriter sw = null;
					    try
					    {
						    sw = new StreamWriter(new FileStream(
										    updateLog,
										    FileMode.Append,
										    FileAccess.Write,
										    FileShare.ReadWrite)
										    );
						    // The caller's message fills the message-key field of GetLogMessage,
						    // the status name drives both the level lookup and the status field,
						    // and the parameters field is left empty.
						    sw.WriteLine(GetLogMessage(status.ToString() , message, string.Empty));
					    }
					    catch (Exception e)
					    {
						    System.Console.WriteLine("Exception logging SU log message  : " + e.Message);
					    }
					    finally
					    {
						    if (sw != null)
							    sw.Close();
					    }
				    }
			    }
		    }
		    catch( Exception ){
		    }
	    }
	}
}
