/*
 * Tracks which updates are in progress by writing their ids, one per line, to an updates-inprocess
 * file under the working path's system-update directory. PersistedUpdatesFile builds the cached
 * location on first use and builds it again whenever the file has vanished.
 * ReadPersistedUpdateStatuses and PersistRunningUpdates take the same static lock, so a read never
 * overlaps a rewrite. SetDeviceStatus is a replaceable static callback that falls back to a no-op.
 * GetNativeUtils hands out the Win32 package helper with its debug output routed to the logger.
 */
using System;
using System.Collections.Generic;
using Novell.Talsario.Resolver;
using System.IO;   

namespace Novell.Talsario.SystemUpdate
{

    public class SUCore
	{
		/// <summary>
		/// Cached location of the persisted list. It is reset to null whenever the file is found
		/// missing, so the next access rebuilds the path and recreates the directory.
		/// </summary>
		private static FileInfo _persistedUpdatesFile = null;
		/// <summary>
		/// Guards every read and every rewrite of the persisted file across threads.
		/// </summary>
		private static Object _persistedFileMutex = new Object();

		private static SetDeviceStatusDelegate _setDeviceStatus;

		public static SetDeviceStatusDelegate SetDeviceStatus
		{
			get
			{
				// Installs the no-op default on first read, so callers can invoke the delegate
				// without a null check. Assigning null brings the default back on the next read.
				if (_setDeviceStatus == null)
				{
					_setDeviceStatus = new SetDeviceStatusDelegate(SetDeviceStatusDefaultImpl);
				}
				return _setDeviceStatus;
			}
			set
			{
				_setDeviceStatus = value;
			}
		}

		/// <summary>
		/// Ignores all of its arguments and always reports success.
		/// </summary>
		public static bool SetDeviceStatusDefaultImpl(string updateId, UpdateStatus status, StatusMessage message, string statusParams)
		{
			// default behavior is to do nothing.
			return true;
		}
	
		public static FileInfo PersistedUpdatesFile
        {
            get
            {
                if (_persistedUpdatesFile != null)
				{
					// Refresh is needed because FileInfo caches Exists from the first time it was
					// queried.
					_persistedUpdatesFile.Refresh();
					if (!_persistedUpdatesFile.Exists)
					{
						Logger.GeneralDebugMessage("updates-inprocess file does not exist, forcing creation");
                        _persistedUpdatesFile = null;
					}
                }

                if (_persistedUpdatesFile == null)
                {
					// Creating the directory here means a later StreamWriter on the file does not
					// fail because the folder is missing.
					DirectoryInfo suDir = new DirectoryInfo(Path.Combine(BuildConfig.WORKING_PATH, "system-update"));
					if (!suDir.Exists)
					{
						suDir.Create();
					}
                    _persistedUpdatesFile =
                        new FileInfo(Path.Combine(Path.Combine(BuildConfig.WORKING_PATH, "system-update"),
                                     "updates-inprocess"));
                }

                return _persistedUpdatesFile;
            }
        }
		public static string[] ReadPersistedUpdateStatuses(System.Collections.Generic.List<string> currentDownloads)
		{
			lock (_persistedFileMutex)
			{
				UpdateStatusReader sr = new UpdateStatusReader(PersistedUpdatesFile, new DirectoryInfo(Paths.GetBaseStatusDir()));
				string []persistedStatus = sr.readPersistedStatuses();				
	
				// The caller's list is cleared and then refilled, so after the call it holds
				// exactly what the file contained.
				if ((currentDownloads != null) && (currentDownloads.Count > 0))
				{
					currentDownloads.Clear();
				}
	
				if (persistedStatus != null)
				{
					if (currentDownloads == null)
					{
						currentDownloads = new System.Collections.Generic.List<string>();
					}
	
					currentDownloads.AddRange(persistedStatus);
				}
				return persistedStatus;
			}
		}
	
	
		public static void PersistRunningUpdates(System.Collections.Generic.List<string> currentDownloads)
		{
			lock (_persistedFileMutex)
			{
				// A null or empty list removes the file rather than writing an empty one.
				// File.Delete does not throw when the file is already absent.
				if (currentDownloads == null || currentDownloads.Count == 0)
				{
					File.Delete(PersistedUpdatesFile.ToString());
					return;
				}
	
				StreamWriter sw = null;
				try
				{
					// Passing false for append overwrites the whole list each time.
					sw = new StreamWriter(PersistedUpdatesFile.ToString(), false);
					foreach (String updateId in currentDownloads)
					{
						sw.WriteLine(updateId);
					}
	
					sw.Close();
					sw = null;
				}
				catch (Exception e)
				{
					// Write failures are only logged, and the caller is not told.
					Logger.GeneralDebugMessage("Unable to add update id to persisted list");
					Logger.GeneralDebugMessage(e.StackTrace);
				}
				finally
				{
					if (sw != null)
					{
						sw.Close();
					}
				}
			}
		}

        public static INativePackageUtils GetNativeUtils()
        {
            INativePackageUtils iUtils = new NativePackageUtilsWin32();
            // Each call adds the logger to the static DebugMessage event.
            NativePackageUtilsWin32.DebugMessage += Logger.GeneralDebugMessage;

            return iUtils;
        }
    }
}
