using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;

using Novell.Talsario.Common;
using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;

namespace Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners
{
	/// <summary>
	/// This class handles the two file commands that the ZENUpdater is able to do.
	/// 
	///	file_delete: This command will delete a file or directory, optionally all files or directories matching a pattern.
	///	
	/// file_move: This commands will move a file.  If the file already exists in the system it will add a suffix to the file.
	///				The command takes two parameters and will remove the source file from its original location unless the zenOption
	///				"LEAVE_SOURCE" is used, in which case the source file is kept in its original location.
	/// </summary>
	public class FileCommandRunner : CommandRunner
	{

        /// <summary>
        /// A failed delete is retried this many times after the first attempt, so at most four
        /// attempts are made in all.
        /// </summary>
        protected const int MAX_DELETE_RETRY = 3;
        /// <summary>
        /// The wait grows with each retry: 5, 10 and then 15 seconds, so a delete that keeps
        /// failing spends 30 seconds asleep before it gives up.
        /// </summary>
        protected const int FILE_OP_RETRY_WAIT_SECONDS = 5;

		// Zen File Options
		public const string LEAVE_SOURCE = "LEAVE_SOURCE"; // For file move operations, leaves the source file instead of moving it.
		public const string DO_NOT_BACKUP = "DO_NOT_BACKUP"; // Do not create a backup of the file/existing file
		public const string SKIP_IF_SOURCE_MISSING = "SKIP_IF_SOURCE_MISSING"; // Skip moving the file if the source file is missing.
		public const string SKIP_IF_PARENT_MISSING = "SKIP_IF_PARENT_MISSING"; // skip if the target's parent directory is missing
        public const string SKIP_IF_TARGET_EXISTS = "SKIP_IF_TARGET_EXISTS"; // skip if target already exists
		public const string MERGE_DIR_IF_TARGET_EXISTS = "MERGE_DIR_IF_TARGET_EXISTS"; // merge the directiories when target exists

		/// <summary>
		/// Constructor 
		/// </summary>
		/// <param name="command">UpdateCommand object that contains the information on what command to run</param>
		public FileCommandRunner(UpdateCommand command, string logDir) : base(command, logDir) {}

		/// <summary>
		/// this function handles the two different file type commands that the ZENUpdater can handle.
		/// </summary>
		/// <returns>true/false indicating whether the command completed.  True depicts success and false depicts failure to complete the command</returns>
		public override bool runCommand()
		{
			// The command type is compared case-sensitively against the enum names, so it must
			// match them exactly.
			if(command.type.Equals(CommandType.FILE_DELETE.ToString()))
			{
				return deleteFile();
			}
			else if(command.type.Equals(CommandType.FILE_MOVE.ToString()))
			{
				return moveFile();
			}

			// Any type other than FILE_DELETE or FILE_MOVE counts as a failure, and no status is
			// set for it.
			return false;
		}

        
		/// <summary>
		/// This class handles the moving of files and directories from place to another and will back up a file/directory before replacing it. 
		/// 
		/// In the xml file the command would look something like this:
		/// 
		/// <update_command zenCommand="file_move" zenTarget="&zen;">
		/// 		<command>${zen}mycommands\myfunctions.btm ; ${zen}mytests.btm</command>
		/// 		<update_content href="urn:novell-talsario-downward-zenPolicies;pt;9e2bb403e134453f94cb289b6162e183"/>
		/// </update_command>
		/// 
		/// This will move the file from where it is downloaded in the cache to where it should be and change its name to the desinational file named.
		/// </summary>
		/// <returns></returns>
		public bool moveFile()
		{
            try
            {
                // split the command string using the ; character as the delimiter
                string[] source_target = command.command.Split(';');

                // Every option is read before any file is touched, so the same set of options
                // governs the whole command.
                bool skip_if_parent_missing = command.hasZENOption(SKIP_IF_PARENT_MISSING);
                bool skip_if_source_missing = command.hasZENOption(SKIP_IF_SOURCE_MISSING);
                // The source is deleted by default. LEAVE_SOURCE turns the move into a copy.
                bool delete_source = !command.hasZENOption(LEAVE_SOURCE);
                bool dont_backup = command.hasZENOption(DO_NOT_BACKUP);

                // se if the source file exists and skip the command if it doesnt
                string sourceFile = resolveString(source_target[0]);

                // This is worked out once, before anything is changed. The answer is used again
                // after the target has been moved aside.
                bool isDir = IsDir(sourceFile);

                // A missing source without SKIP_IF_SOURCE_MISSING is not rejected here. The copy
                // further down fails instead and raises the error.
                if (!File.Exists(sourceFile) && !Directory.Exists(sourceFile))
                {
                    if (skip_if_source_missing)
                    {
                        debugMessage("Could not find source file '" + sourceFile + "', skipping command.");
                        return true;
                    }
                }

                // get the attribute of the existing file, if one exists
                FileAttributes attributes = FileAttributes.Normal;

                // test to see if a target file is supplied, if it isnt supplied this command becomes a backup command to backup
                // the original file.
                if (source_target.Length > 1)
                {
                    // resolve the target name
                    string target = resolveString(source_target[1]);

                    // see if the target should be skip before being backed up
                    bool skip_if_target_exists = command.hasZENOption(SKIP_IF_TARGET_EXISTS);
                    // This check runs before the backup step, so an existing target is left
                    // untouched and no backup is made.
                    if (skip_if_target_exists)
                    {
                        if (File.Exists(target) || Directory.Exists(target))
                        {
                            debugMessage("File/Directory '" + target + "' already exists and the option SKIP_IF_TARGET_EXISTS is specified, skipping command.");
                            return true;
                        }
                    }

                    // backup the target file/dir if it exists
                    if (File.Exists(target) || Directory.Exists(target)) // if the file/directory already exists and in case of directory, option MERGE_DIR_IF_TARGET_EXISTS is not spcified then delete the directory
                    {
                        // check to see if the source is a directory
                        if (isDir)
                        {
                            // With merge, files from the source overwrite files of the same name.
                            // Files that exist only in the target are kept.
                            if (command.hasZENOption(MERGE_DIR_IF_TARGET_EXISTS))
                            {
                                debugMessage("DirectoryDirectory already exists and option MERGE_DIR_IF_TARGET_EXISTS is specified, leaving existing directory as it is for merging.");
                            }
                            else
                            {
                                debugMessage("Directory already exists and option MERGE_DIR_IF_TARGET_EXISTS is not specified, deleting existing directory " + target);
                                // An existing target directory is deleted without a backup,
                                // whether or not DO_NOT_BACKUP is set.
                                this._deleteFile(target);
                            }

                        }
						else
						{
							// save off the attributes of the existing file and delete it
							attributes = File.GetAttributes(target);
							// The attributes are captured before the delete or move, because they
							// are applied to the new file once it is copied in.
							if (dont_backup)
							{
								if (!File.Exists(sourceFile))
									throw new FileNotFoundException("Could not find source file '" + sourceFile + "'.", sourceFile);
								debugMessage("File '" + target + "'already exists, deleting existing file");
								this._deleteFile(target);

							}
							else
							{
								// move the existing file out of the way
								debugMessage("File '" + target + "'already exists, moving existing file");

								// Directory.Move also renames a plain file. The backup name gets
								// the next free numeric suffix, for example name.bak1.
								Directory.Move(target, findBackupName(target));
							}
						}
                    }

                    // Any backup or delete of an existing target has already happened before the
                    // parent directory is checked. Skipping here still leaves that backup in
                    // place.
                    FileInfo tgtFileInfo = new FileInfo(target);

                    // check if the destination directory exists and if not create it
                    if (!Directory.Exists(tgtFileInfo.DirectoryName))
                    {
                        if (skip_if_parent_missing)
                        {
                            debugMessage("Parent directory doesn't exist, will skip this file");
                            return true;
                        }
                        debugMessage("Parent directory doesn't exist, attempting to create");
                        // CreateDirectory creates every missing ancestor in one call.
                        Directory.CreateDirectory(tgtFileInfo.DirectoryName);
                    }

                    // move the file to its destination and apply the attributes of the original 
                    debugMessage("Attempting to move file " + sourceFile + " to " + target);
                    try
                    {
                        if (!isDir)
                        {
                            // The target was cleared above, so this copy does not overwrite. It
                            // fails if the target reappeared in the meantime.
                            File.Copy(sourceFile, target);
                        }
                        else
                        {
                            this.DirectoryCopy(sourceFile, target, true);
                        }

                        // For a directory the attributes are still FileAttributes.Normal, so
                        // whatever attributes the directory had are replaced.
                        File.SetAttributes(target, attributes);

                        // dont remove external agent caches
                        if (!sourceFile.Contains("ZenCache") && !sourceFile.Contains("ZeUSCache")
                            && !sourceFile.Contains("Common"))
                        {
                            // Paths containing these substrings are never deleted, even without
                            // LEAVE_SOURCE. The substring match also catches any path that merely
                            // contains "Common".
                            if (delete_source)
                            {
                                // A failed delete of the source is not checked here. The move is
                                // still reported as successful.
                                this._deleteFile(sourceFile);
                            }
                        }
                    }
                    catch (FileNotFoundException e)
                    {
                        // Even when the error is swallowed, a target file that was moved aside
                        // stays under its backup name.
                        if (skip_if_source_missing)
                            debugMessage("File could not be moved because the file was not found: " + e.FileName);
                        else
                            throw;
                    }
                    catch (DirectoryNotFoundException e)
                    {
                        if (skip_if_source_missing)
                            debugMessage("Directory could not be moved because the directory was not found: " + e.Message);
                        else
                            throw;
                    }
                }
                else
                {
                    // not supplying a target with the move comman is to only do back up on the key file
                    try
                    {
                        // With no target, the command only rotates the single file and its .bak
                        // copy, and that cannot be done for a directory.
                        if(IsDir(sourceFile))
                        {
                            setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_MOVING_FILE, new string[]{command.command, "File move command to move directory is not supported for single arguemnt. Target location has to be provided"});
                            return false;
                        }
						// is there a file with the same name supplied
						// backup the file
						if (File.Exists(sourceFile))
						{
							// is there already a backup file?
							if(File.Exists(sourceFile + ".bak"))
							{
								// should we delete the backupfile?
								if(!dont_backup)
								{
									debugMessage("Backup file " + sourceFile + ".bak already exists, moving out of the way");
									// The old .bak is moved to a numbered name, such as name.bak1,
									// so that name.bak is free for the current file.
									File.Move(sourceFile + ".bak", findBackupName(sourceFile));

								}
								else
								{
									debugMessage("Backup file " + sourceFile + ".bak already exists, deleting");
									this._deleteFile(sourceFile + ".bak");
								}
							}
							// The file is renamed to its .bak, so the original path is left empty
							// for a later command to fill.
							File.Move(sourceFile, sourceFile + ".bak");
						}
						// or is there a backup file already that may have not been moved into place correctly
						else if(File.Exists(sourceFile + ".bak"))
						{
							// If only the .bak exists, it is moved back to the original name. This
							// reverses an earlier backup whose replacement never arrived.
							File.Move(sourceFile + ".bak", sourceFile);
						}
                    }
                    // not much we can do about this as the parent folder doesnt exist.  This is a minor error, but it means the 
                    // file wont be where it needs to be.
                    catch (FileNotFoundException)
                    {
                        debugMessage("File could not be moved because the file was not found: " + command.command);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception the handlers above do not absorb lands here and fails the command
                // with ERROR_MOVING_FILE.
                debugMessage(e.Message + e.StackTrace);
                setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_MOVING_FILE, new string[] { command.command, e.Message });
                return false;
            }

            debugMessage("File move command successful");

			return true;
		}

        /// <summary>
        /// This call throws on a missing source, because GetDirectories fails before the Exists
        /// check further down runs.
        /// </summary>
        private bool DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            DirectoryInfo[] dirs = dir.GetDirectories();

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                // Existing files are overwritten, and that is what makes a merge into an existing
                // target possible.
                file.CopyTo(temppath, true);
            }

            // If copying subdirectories, copy them and their contents to new location. 
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }

            return true;
        }

        /// <summary>
        /// The second test covers an entry that File.Exists reports but that carries the Directory
        /// attribute.
        /// </summary>
        private bool IsDir(string fileName)
        {
            if (Directory.Exists(fileName))
                return true;

            if (File.Exists(fileName) && ((File.GetAttributes(fileName) & FileAttributes.Directory) == FileAttributes.Directory))
                return true;

            return false;
        }
        
        /// <summary>
        /// This class handles the removal of files and directories from a specified location. The command is 
        /// very similar to file move but this class excludes the second input that is required like with
        /// file move.   
        /// 
        /// The xml file command for file_delete would look something like this:
        /// 
        /// <update_command zenCommand="file_delete" zenTarget="&zen;">
        ///	<command> ${zen}mycommands\myfiles</command>
        /// </update_command>
        /// </summary>
        /// <returns></returns>
		public bool deleteFile()
		{
			// The whole command string is taken as a single path. It is not split on semicolons.
			string zenupdateFile = resolveString(command.command);
            bool retValue = true;

            bool matchAllDirectories = false;
            bool matchAllFiles = false;

            // MATCH_ALL_DIRECTORIES takes precedence when both match options are set.
            if (command.hasZENOption("MATCH_ALL_DIRECTORIES"))
                matchAllDirectories = true;

            if (command.hasZENOption("MATCH_ALL_FILES"))
                matchAllFiles = true;

            if (matchAllDirectories)
            {
                // Only '/' separates the folder from the pattern. A path written with '\' is
                // searched for in the current directory instead.
                int lastpos = zenupdateFile.LastIndexOf('/');
                DirectoryInfo dir = new DirectoryInfo(".");
                string match = zenupdateFile;

                if (lastpos != -1)
                {
                    dir = new DirectoryInfo(zenupdateFile.Substring(0, lastpos));
                    match = zenupdateFile.Substring(lastpos + 1);
                }

                debugMessage("looking in " + dir.FullName + " for " + match);

                // The match uses standard wildcard rules and looks only at the top level, not
                // recursively. A missing folder makes this call throw, and the command then fails
                // with an error status.
                DirectoryInfo[] matches;
                try
                {
                    matches = dir.GetDirectories(match);
                }
                catch (Exception e)
                {
                    debugMessage("Exception deleting directory matches: " + e.Message);
                    setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_DELETING_FILE, new string[] { zenupdateFile, e.Message });
                    return false;
                }

                //delete all the matching directories
                foreach (DirectoryInfo directory in matches)
                {
                    // Every match is attempted even after one of them fails. The result is false
                    // if any of them failed.
                    retValue &= this._deleteFile(directory.FullName);
                }
            }
            else if (matchAllFiles)
            {
                retValue = _deleteFileMatches(zenupdateFile);
            }
            else
            {
                retValue = _deleteFile(zenupdateFile);
            }

            return retValue;
		}
        
        /// <summary>
        /// Helper method to delete file matches from a non constant directory 
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        protected bool _deleteFileMatches(string fileName)
        {
            debugMessage("Attempting to delete file matches: " + fileName);
            try
            {
                // Splits the same way as the directory branch, on the last '/' only.
                int lastpos = fileName.LastIndexOf('/');
                DirectoryInfo dir = new DirectoryInfo(".");
			    string match = fileName;

                if (lastpos != -1)
                {
                    dir = new DirectoryInfo(fileName.Substring(0, lastpos));
                    match = fileName.Substring(lastpos + 1);
                }

                // A missing parent folder is logged and still counts as success.
                if (dir.Exists)
                {
                    FileInfo[] matches = dir.GetFiles(match);

                    debugMessage("looking for :" + match);

                    if (matches.Length > 0)
                    {
                        foreach (FileInfo file in matches)
                        {
                            debugMessage(fileName + " is a file attempting to delete");
                            // A single Delete here has no retry. If one file fails, the files
                            // after it are left in place and the result is false.
                            file.Delete();
                        }
                    }
                    else
                    {
                        debugMessage(fileName + " does not match any files in " + dir.FullName);
                    }
                }
                else
                {
                    debugMessage("Could not determine the parent folder of " + fileName);
                }

            }
            catch(Exception e)
            {
                debugMessage("Exception deleting file matches: " + e.Message);

                setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_DELETING_FILE, new string[] { fileName, e.Message });
                return false;
            }

            return true;
        }

        /// <summary>
        /// Helper method to differentiat between Files and Subdirectory deletion.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        protected bool _deleteFile(string fileName)
        {
            debugMessage("Attempting to delete file: " + fileName);
            int retries = 0;
            while (true)
            {
                try
                {
                    FileInfo file = new FileInfo(fileName);
                    debugMessage("looking for :" + file.FullName + ". Exists: " + file.Exists);

                    // A directory is deleted together with everything it contains.
                    if (Directory.Exists(file.FullName) || (file.Exists && (file.Attributes & FileAttributes.Directory) != 0))
                    {
                        debugMessage(fileName + " is a directory attempting to delete");
                        DirectoryInfo dir = new DirectoryInfo(fileName);
                        Directory.Delete(dir.FullName, true);
                    }
                    else if (file.Exists)
                    {
                        debugMessage(fileName + " is a file attempting to delete");
                        file.Delete();
                    }
                    else
                    {
                        // A path that does not exist counts as success, so deleting twice does no
                        // harm.
                        debugMessage(fileName + " does not exist");
                    }

                }
                catch (Exception e)
                {
                    retries++;
                    // With FILE_OP_RETRY_WAIT_SECONDS at 5, retries 1, 2 and 3 wait 5000, 10000
                    // and 15000 ms.
                    int milisec_wait = FILE_OP_RETRY_WAIT_SECONDS * retries * 1000;
                    debugMessage("Exception deleting file: " + e.Message + ((retries <= MAX_DELETE_RETRY) ? ", will retry in " + (milisec_wait / 1000) + " second(s)" : ""));
                    if (retries > MAX_DELETE_RETRY)
                    {
                        // Only the final failure sets the error status. Earlier failures are just
                        // logged.
                        setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_DELETING_FILE, new string[] { fileName, e.Message });
                        return false;
                    }
                    else
                    {
                        Thread.Sleep(milisec_wait);
                        continue;  // retry
                    }
                }
                // The loop is left only after an attempt that did not throw.
                break;
            }

            return true;
        }

        /// <summary>
        /// This function will find a file of the name given.  If the file already exists it will add a number to the end of the file
        /// and keep checking until a file name does not already exist and thene will return that file name.
        /// 
        /// For example if someone is to create a backup file named intuning.inf and the file already exists, the function will
        /// first look for a file named intuning.inf.bak1 and if it finds that one it will look for intuning.inf.bak2, until it finds an 
        /// intuning.inf.bakx where x is a number and a file of that name does not already exist.  Then the function returns intuning.inf.bakx.
        /// </summary>
        /// <param name="filename">string that contains the name of the original file</param>
        /// <returns></returns>
        private string findBackupName(string filename)
        {
            // The file check runs before the directory check, so the name returned is free of both
            // a file and a directory. The directory loop does not go back and recheck files after
            // it moves on.
            int i=1;
            // loop through until we find a file name that doesnt exist
            while(File.Exists(filename + ".bak" + i))
                i++;

            // loop through until we find a directory name that doesnt exist
            while(Directory.Exists(filename + ".bak" + i))
                i++;

            return filename + ".bak" + i;
        }
    }
}
