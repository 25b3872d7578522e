/*
 * Keeps a plain-text record of applied system update identifiers, one per line, in a file under
 * the working path, and answers whether a given identifier is already recorded. One shared
 * instance is reached through Instance. Each public call re-reads the whole file through
 * readContents, so nothing is cached between calls. addCompletedUpdate rewrites the file in full
 * with the old lines plus the new identifier, while GetCompletedUpdates and hasUpdateBeenApplied
 * only read it.
 */
using System;
using System.IO;
using System.Text;

using Novell.Talsario.Resolver;

namespace Novell.Talsario.SystemUpdate
{
    public class AppliedSystemUpdateManager
    {
        private static AppliedSystemUpdateManager _manager;
        /// <summary>
        /// Created lazily on first read. The setter lets another instance, or null, take its place,
        /// and null makes the next read build a fresh one.
        /// </summary>
        public static AppliedSystemUpdateManager Instance
        {
            get
            {
                if (_manager == null)
                {
                    _manager = new AppliedSystemUpdateManager();
                }
                return _manager;
            }
            set { _manager = value; }
        }

        private FileInfo _appliedUpdatesFile;
        /// <summary>
        /// Refresh picks up deletion by another process. A file that has gone is kept and its
        /// directory recreated; the default path WORKING_PATH/system-update/updates-completed is
        /// built only when none is set.
        /// </summary>
        public FileInfo appliedUpdatesFile
        {
            get
            {
                if (_appliedUpdatesFile != null)
                {
                    // Check to see if the file has been updated.
                    _appliedUpdatesFile.Refresh();
                    if (!_appliedUpdatesFile.Exists && !_appliedUpdatesFile.Directory.Exists)
                    {
                        _appliedUpdatesFile.Directory.Create();
                    }
                }

                if (_appliedUpdatesFile == null)
                {
                    DirectoryInfo systemUpdateDir = new DirectoryInfo(Path.Combine(BuildConfig.WORKING_PATH, "system-update"));

                    if (!systemUpdateDir.Exists)
                    {
                        systemUpdateDir.Create();
                    }
                    _appliedUpdatesFile = new FileInfo(Path.Combine(Path.Combine(BuildConfig.WORKING_PATH, "system-update"), "updates-completed"));
                }
                return _appliedUpdatesFile;
            }
            // The directory of the assigned file is created at once, so later reads and writes
            // find a parent folder even when the file itself does not exist yet.
            set
            {
                _appliedUpdatesFile = value;
                DirectoryInfo dir = _appliedUpdatesFile.Directory;
                if (!dir.Exists)
                {
                    dir.Create();
                }
            }
        }

        private AppliedSystemUpdateManager() {}

        /// <summary>
        /// Blank lines are already gone from readContents' result. Splitting on both '\n' and '\r'
        /// with empty entries removed handles "\r\n" endings, so "a\r\nb\r\n" gives exactly ["a",
        /// "b"]. A missing or empty file yields an empty array.
        /// </summary>
        public string[] GetCompletedUpdates()
        {
            String contents = readContents();
            if (!String.IsNullOrEmpty(contents))
            {
                return contents.Split(new char[]{'\n', '\r'},StringSplitOptions.RemoveEmptyEntries);
            }
            return new String[0];
        }
        public void addCompletedUpdate(String updateUID)
        {
            StreamWriter writer = null;
            try
            {
                StringBuilder fileBuilder = new StringBuilder();

                //Read content of the file
                String content = readContents();
                // The existing text is trimmed and re-added first. With an empty file this writes
                // a blank first line, which readContents later skips.
                fileBuilder.AppendLine(content.Trim());
                // Ordinal, case-sensitive substring search over the whole text. When the
                // identifier is found, nothing is written and the file is left as it was.
                if (content.IndexOf(updateUID) == -1)
                {
                    fileBuilder.AppendLine(updateUID.Trim());

                    // replace the file contents
                    writer = new StreamWriter(this.appliedUpdatesFile.ToString(), false);
                    writer.Write(fileBuilder.ToString());
                    writer.Close();
                    writer = null;

                }
            }
            catch (Exception e)
            {
                // Write failures are logged and swallowed, so the caller cannot tell whether the
                // identifier was stored.
                Logger.DumpGeneralDebugException(e, "Unable to persist applied update: " + updateUID, new object[0]);
            }
            finally
            {
                if (writer != null)
				{
					writer.Close();
				}
			}
		}

		public Boolean hasUpdateBeenApplied(String updateUID)
        {
            Boolean hasSucceeded = false;
            
            String content = readContents();

            Logger.GeneralDebugMessage("Contents of applied update file: " + content);

            if (!String.IsNullOrEmpty(content))
            {
                // Case-insensitive substring search, so "ABC" is reported as applied when the file
                // holds "abc".
                hasSucceeded = (content.IndexOf(updateUID,StringComparison.OrdinalIgnoreCase) != -1);
            }
            return hasSucceeded;
        }


        protected String readContents()
        {
            StreamReader reader = null;

            try
            {
                StringBuilder StrBuilder = new StringBuilder();
            
                // When the file does not exist the empty builder is returned, which callers treat
                // as no applied updates.
                if (appliedUpdatesFile.Exists)
                {
                    // Simpler just to pipe straight to a string, but this is also much more efficient
                    // Lets deal with exception anywhere since we need this file.
                //    Read the file line by line.
                    reader = new StreamReader(appliedUpdatesFile.ToString());
                    String CurrentLine = reader.ReadLine();
                    while (CurrentLine != null)
                    {
                        // Each line is trimmed, empty lines are dropped, and the rest are rejoined
                        // with the platform newline, giving one identifier per line.
                        CurrentLine = CurrentLine.Trim();
                        if (CurrentLine.Length > 0)
                            StrBuilder.AppendLine(CurrentLine);
                        CurrentLine = reader.ReadLine();
                    }
                    reader.Close();
                    reader = null;
                }
                return StrBuilder.ToString();
            }
            catch (Exception ex)
            {
                Logger.DumpGeneralDebugException( ex, "Unable to read applied updates file: " + appliedUpdatesFile.ToString(), new object[0]);
                // Read failures are rethrown after logging. They reach callers of
                // GetCompletedUpdates and hasUpdateBeenApplied, while addCompletedUpdate catches
                // them.
                throw ex;
            }
            finally 
            { 
                if (reader != null) 
                    reader.Close(); 
            }
        }


    }
}
