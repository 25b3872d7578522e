using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Novell.Talsario.SystemUpdate
{
    /// <summary>
    /// Reads back what the updater wrote: the ids of the updates in process, one a line, and the
    /// status lines of each update's log under the base status folder.
    /// </summary>
    public class UpdateStatusReader
    {
        private FileInfo inprocessFile;
        private DirectoryInfo baseStatusDir;

        public UpdateStatusReader(FileInfo inprocessFile, DirectoryInfo baseStatusDir)
        {
            this.inprocessFile = inprocessFile;
            this.baseStatusDir = baseStatusDir;
        }

        /// <summary>
        /// The update ids in the in-process file, or null when it names none.
        /// </summary>
        public string[] readPersistedStatuses()
        {
            inprocessFile.Refresh();
            if (!inprocessFile.Exists)
            {
                return null;
            }
            List<string> ids = new List<string>();
            foreach (string line in File.ReadAllLines(inprocessFile.FullName))
            {
                if (line.Trim().Length > 0)
                {
                    ids.Add(line.Trim());
                }
            }
            return ids.Count > 0 ? ids.ToArray() : null;
        }

        /// <summary>
        /// Whether the last status of the update ends it: finished, with or without error, or
        /// aborted. The last status is given back either way.
        /// </summary>
        public bool updateIsComplete(string updateUid, out UpdateStatus status, out StatusMessage message, out string details)
        {
            FileInfo log = new FileInfo(Path.Combine(Path.Combine(baseStatusDir.FullName, updateUid), "system-update.log"));
            readLastStatus(log, updateUid, out status, out message, out details);
            return status == UpdateStatus.FINISHED || status == UpdateStatus.FINISHED_WITH_ERROR || status == UpdateStatus.ABORTED;
        }

        /// <summary>
        /// The last status line of the log that is not a debug line, or null when there is none;
        /// its status, message key and parameters are given back, UNKNOWN when they cannot be read.
        /// </summary>
        public static string readLastStatus(FileInfo log, string updateUid, out UpdateStatus status, out StatusMessage message, out string details)
        {
            status = UpdateStatus.UNKNOWN;
            message = StatusMessage.UNKNOWN;
            details = null;
            log.Refresh();
            if (!log.Exists)
            {
                return null;
            }
            string lastLine = null;
            using (StreamReader sr = new StreamReader(new FileStream(log.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Trim().Length > 0 && line.IndexOf("[DEBUG]") == -1)
                    {
                        lastLine = line;
                    }
                }
            }
            if (lastLine != null)
            {
                MatchCollection fields = new Regex(@"\[.*?\]").Matches(lastLine);
                if (fields.Count > 9)
                {
                    details = fields[9].Value.Substring(1, fields[9].Length - 2);
                }
                try
                {
                    SharedUtilities.parseStatusMessage(lastLine, out status, out message);
                }
                catch (Exception)
                {
                    status = UpdateStatus.UNKNOWN;
                    message = StatusMessage.UNKNOWN;
                }
            }
            return lastLine;
        }
    }
}
