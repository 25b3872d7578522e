/*
 * Keeps a lazily created single instance that records update IDs in two text files under
 * WORKING_PATH/system-update: "updates-completed" and "updates-inprocess". AddCompletedUpdate
 * rewrites the completed file with an ID appended unless its text already appears.
 * RemoveInProcessUpdate rewrites the in-process file with the first occurrence of an ID cut out.
 * Both read through readContents, which drops blank lines and trims each line, and both log errors
 * instead of throwing. The file properties create missing folders whenever they are read or set.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Novell.Talsario.Resolver;


namespace Novell.Talsario.CertificateActivator
{
    public class AppliedSystemUpdateManager
    {
        private static AppliedSystemUpdateManager _manager;
        private FileInfo updateCompletedFile;
        private FileInfo updateInProcessFile;

        /// <summary>
        /// The setter lets a caller replace or clear the shared instance; after null, the next get
        /// builds a new one.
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

            set
            {
                _manager = value;
            }
        }

        public FileInfo UpdateCompletedFile
        {
            get
            {
                // A cached FileInfo is kept even if its file has disappeared, and its folder is
                // created again when missing. The default path is built only when none is set.
                if (updateCompletedFile != null)
                {
                    updateCompletedFile.Refresh();
                    if (!updateCompletedFile.Exists && !updateCompletedFile.Directory.Exists)
                        updateCompletedFile.Directory.Create();
                }
                if (updateCompletedFile == null)
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(Path.Combine(BuildConfig.WORKING_PATH, "system-update"));
                    if (!dirInfo.Exists)
                        dirInfo.Create();

                    updateCompletedFile = new FileInfo(Path.Combine(Path.Combine(BuildConfig.WORKING_PATH, "system-update"), "updates-completed"));
                }

                return updateCompletedFile;
            }
            // A path can be supplied instead of the default, and its folder is created at once.
            set
            {
                updateCompletedFile = value;
                DirectoryInfo dir = updateCompletedFile.Directory;
                if (!dir.Exists)
                    dir.Create();
            }
        }

        /// <summary>
        /// Behaves like UpdateCompletedFile but points at "updates-inprocess".
        /// </summary>
        public FileInfo UpdateInProcessFile
        {
            get
            {
                if (updateInProcessFile != null)
                {
                    updateInProcessFile.Refresh();
                    if (!updateInProcessFile.Exists && !updateInProcessFile.Directory.Exists)
                        updateInProcessFile.Directory.Create();
                }
                if (updateInProcessFile == null)
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(Path.Combine(BuildConfig.WORKING_PATH, "system-update"));
                    if (!dirInfo.Exists)
                        dirInfo.Create();

                    updateInProcessFile = new FileInfo(Path.Combine(Path.Combine(BuildConfig.WORKING_PATH, "system-update"), "updates-inprocess"));
                }

                return updateInProcessFile;
            }
            set
            {
                updateInProcessFile = value;
                DirectoryInfo dir = updateInProcessFile.Directory;
                if (!dir.Exists)
                    dir.Create();
            }
        }

        private AppliedSystemUpdateManager()
        {

        }


        /// <summary>
        /// Writes the trimmed old content and then the ID, each ending in a newline. For example,
        /// with a missing or empty file, updates is "", so the file becomes a blank line followed
        /// by the ID. readContents drops that blank line on the next read. When the text is already
        /// present, nothing is written.
        /// </summary>
        public void AddCompletedUpdate(String updateUID)
        {
            StreamWriter writer = null;
            try
            {
                StringBuilder sb = new StringBuilder();
                string updates = readContents(UpdateCompletedFile);

                sb.AppendLine(updates.Trim());
                if (updates.IndexOf(updateUID) == -1)
                {
                    sb.AppendLine(updateUID.Trim());
                    writer = new StreamWriter(UpdateCompletedFile.ToString(), false);
                    CertificateActivatorLogger.Debug("CertificateActivator", "persist update completed: " + updateUID + " to file " + UpdateCompletedFile.ToString());
                    writer.Write(sb.ToString());
                    writer.Close();
                    writer = null;
                }
            }
            catch (Exception e)
            {
                CertificateActivatorLogger.Debug("CertificateActivator", "Unable to persist update completed: " + updateUID + " Exception -" + e.Message);
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }
        }

        public void RemoveInProcessUpdate(String updateUID)
        {
            StreamWriter writer = null;
            try
            {
                StringBuilder sb = new StringBuilder();
                CertificateActivatorLogger.Debug("CertificateActivator", "UpdateInProcessFile - " + UpdateInProcessFile.ToString());
                string updates = readContents(UpdateInProcessFile);
                CertificateActivatorLogger.Debug("CertificateActivator", "File Content " + updates);
                sb.AppendLine(updates.Trim());

                // The index is found in the untrimmed text but applied to sb, which holds
                // updates.Trim(). readContents gives trimmed non-blank lines, so Trim only drops
                // the final newline and the offsets match. For example, "a\nb\n" with ID "a"
                // becomes "\nb\n", and the leftover blank line disappears on the next read.
                int updatePosition = updates.IndexOf(updateUID);
                if (updatePosition != -1)
                {
                    sb.Remove(updatePosition, updateUID.Length);
                    writer = new StreamWriter(UpdateInProcessFile.ToString(), false);
                    CertificateActivatorLogger.Debug("CertificateActivator", "remove update inprocess: " + updateUID + " from file " + UpdateInProcessFile.ToString());
                    writer.Write(sb.ToString());
                    writer.Close();
                    writer = null;
                }
            }
            catch (Exception e)
            {
                CertificateActivatorLogger.Debug("CertificateActivator", "Unable to remove update inprogress: " + updateUID + " Exception -"+e.Message);
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
            }

        }

        /// <summary>
        /// Returns each trimmed non-empty line followed by a newline, or "" when the file does not
        /// exist. Read errors are logged and rethrown, so the calling methods reach their own catch
        /// blocks.
        /// </summary>
        protected string readContents(FileInfo file)
        {
            StreamReader reader = null;
            try
            {
                StringBuilder sb = new StringBuilder();
                if (file.Exists)
                {
                    reader = new StreamReader(file.ToString());
                    string line = reader.ReadLine();
                    while (line != null)
                    {
                        line = line.Trim();
                        if (line.Length > 0)
                            sb.AppendLine(line);
                        line = reader.ReadLine();
                    }
                    reader.Close();
                    reader = null;
                }

                return sb.ToString();
            }
            catch (Exception e)
            {
                CertificateActivatorLogger.Debug("CertificateActivator", "Unable to read content from updates file: " + file.ToString());
                throw e;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }
    }
}
