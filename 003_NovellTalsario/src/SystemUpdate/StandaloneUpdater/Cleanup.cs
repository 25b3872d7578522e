using System;
using System.IO;
using Novell.Talsario.SystemUpdate.ZenUpdater;
using System.Security.Principal;

namespace Novell.Talsario.SystemUpdate.StandaloneUpdater
{
    public class Cleanup
    {
        /// <summary>
        /// If WINDIR is unset, Path.Combine throws ArgumentNullException. dirExists lets the caller
        /// skip per-file checks when the stage folder is absent.
        /// </summary>
        static string GetStageDir(out bool dirExists)
        {
            string windir = Environment.GetEnvironmentVariable("WINDIR");
            const string stageDir = @"novell\talsario\stage";
            string stagingPath = Path.Combine(windir, stageDir);
            dirExists = Directory.Exists(stagingPath);
            return stagingPath;
        }

        /// <summary>
        /// Clean up the files in the update directory
        /// </summary>
        /// <param name="onlyDeleteOnReboot">only mark for deletion or force deletion</param>
        public static void Do(bool onlyDeleteOnReboot) 
        {
            bool dirExists = false;
            string stagingPath = GetStageDir(out dirExists);
            DirectoryInfo updateDir = new DirectoryInfo(StandaloneUpdater.GetUpdateDir());
            // Only files directly in the update directory are handled; subdirectories are left as
            // they are.
            foreach (FileInfo file in updateDir.GetFiles())
            {
                bool deleted = false;
                try
                {
                    string completedFile = Path.Combine(stagingPath, file.Name);
                    if (dirExists && File.Exists(completedFile))
                    {
                        // Delete the completed file, if it already exists. The staging directory is not fully cleaned up during undo
                        // When we download a system update again, the completed directory contains the vestige of the previously
                        // downloaded file. We should clean that up. SO, that it doesn't make ZSC upgrade the agent the next time 
                        // we run Update Now :(
                        File.Delete(completedFile);
                    }

                    // Delete or mark all files for deletion.
                    if (!onlyDeleteOnReboot)
                    {                        
                        file.Delete();
                        deleted = true;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception deleting file " + file.FullName + " : " + ex.Message);
                }
                // A file is scheduled for deletion at reboot when only reboot deletion was asked
                // for or when any step above threw. This includes a failure deleting the staged
                // copy, which skips the immediate delete.
                if (!deleted)
                {
                    DeleteOnReboot(file);
                }
             }            
        }

        /// <summary>
        /// Errors are only written to the console, and a file whose marking fails stays in place.
        /// </summary>
        private static void DeleteOnReboot(FileInfo file)
        {
            Console.WriteLine("Marking " + file.FullName + " for deletion on reboot.");
            try
            {
                bool success = NativeTools.MarkFileToDeleteOnReboot(file.FullName);
                if (!success)
                {
                    Console.WriteLine("FAILED Marking " + file.FullName + " for deletion on reboot.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception deleting file " + file.FullName + " : " + ex.Message);
            }
        }
        
  

    }
}
