/*
 * Builds an Update object from the commands the update service assigned and writes it out as an
 * XML control file. generateUpdateObject turns each assigned command into an UpdateCommand and
 * hands content conversion to the static GenerateCommandContent delegate, so callers must assign
 * that delegate first. generateControlFile builds that object, creates the target directory,
 * serializes the Update to the given path, and returns a FileInfo for the new file, or null when
 * writing fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Novell.Talsario.SystemUpdate.Utils;
using Novell.Talsario.SystemUpdate.Sqlite;
using SystemUpdate.Logger;
using Novell.Talsario.SystemUpdateService.Wsdl;
using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;
using Novell.Talsario.SystemUpdate.Core;

namespace Novell.Talsario.SystemUpdate
{
    public class ControlFileGenerator
    {
        public const string CONTROL_FILE_VERSION = "1.0";

        public delegate Content[] GenerateCommandContentDelegate(AssignedSystemUpdateCommandsResponseSystemUpdateCommandContent[] contentArray);
        
        /// <summary>
        /// Shared by every caller in the process; while it is unassigned, any non-empty command
        /// array makes generateUpdateObject throw a NullReferenceException.
        /// </summary>
        private static GenerateCommandContentDelegate _genCmdContent;

        public static GenerateCommandContentDelegate GenerateCommandContent
        {
            get { return _genCmdContent; }
            set { _genCmdContent = value; }
        }

        public static Update generateUpdateObject(string updateId, AssignedSystemUpdateCommandsResponseSystemUpdateCommand[] commands)
        {
            List<UpdateCommand> updateCommands = new List<UpdateCommand>();

            // A null command array gives an Update with an empty command list rather than an
            // error.
            if (commands != null)
            {
                foreach (AssignedSystemUpdateCommandsResponseSystemUpdateCommand command in commands)
                {
                    Content[] commandContent = GenerateCommandContent(command.Content);
                    updateCommands.Add(
                        new UpdateCommand(
                            command.Command, command.CommandOptions, command.Type,
                            commandContent));
                }
            }

            return new Update(CONTROL_FILE_VERSION, updateId, updateCommands.ToArray());
        }

        public static FileInfo generateControlFile(string path, string updateId, AssignedSystemUpdateCommandsResponseSystemUpdateCommand[] commands)
        {
            // Built outside the try block, so an exception while converting commands reaches the
            // caller instead of being logged and turned into null.
            Update update = generateUpdateObject(updateId, commands);

            try
            {
                prepareDirectory(path);
                ObjectXMLSerializer<Update>.Save(update, path);
                return new FileInfo(path);
            }
            catch (Exception e)
            {
                Logger.DumpGeneralDebugException(e, "Unable to generate xml control file");
            }
            // Reached only when directory creation or serialization threw; the exception is
            // logged, so callers must check for null.
            return null;
        }


        protected static void prepareDirectory(string path)
        {
            FileInfo fInfo = new FileInfo(path);
            // CreateDirectory does not fail when the folder already exists, so writing repeatedly
            // to the same path works.
            DirectoryInfo theTrashDir = Directory.CreateDirectory(fInfo.Directory.ToString());
        }
    }
}
