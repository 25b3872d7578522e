using System;
using System.Text;
using System.Collections;
using System.Xml.Serialization;
using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;
using Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners;
using Microsoft.Win32;

namespace Novell.Talsario.SystemUpdate.ZenUpdater
{
	/// <summary>
	/// Runs every command of one update package in order and turns the overall outcome into
	/// exceptions. A missing content file, a failed command, a cert status request, an unavailable
	/// Windows Installer and a pending reboot each end the run with their own exception.
	/// </summary>
	public class UpdateRunner
	{
        public const string ZMD_SERVICE = "Novell TalsaRio Agent Service";

		public const string REG_KEY_ROOT_PRE_11_3 = @"SOFTWARE\Novell\ZCM\ZenLgn\History";
		public const string REG_KEY_USER_IN_USE_PRE_11_3 = "ZenUsername";
        public const string REG_KEY_USER_DOMAIN_IN_USE_PRE_11_3 = "RealmName";

        public const string REG_KEY_ROOT_POST_11_3 = @"SOFTWARE\Novell\ZCM";
        public const string REG_KEY_USER_IN_USE_POST_11_3 = "ConsoleUsername";
        public const string REG_KEY_USER_DOMAIN_IN_USE_POST_11_3 = "ConsoleUserRealm";
        

		protected Update update;


		public UpdateRunner(Update update)
		{
			this.update = update;
		}

		/// <summary>
		/// The order of the final checks matters: a command error wins over the cert status
		/// request, that wins over an unavailable Windows Installer, and a pending reboot is raised
		/// only when all of them pass.
		/// </summary>
		public void runUpdate(string newZoneCertsDir)
		{
			if (SharedUtilities.IsCertificateUpdate(update.uid))
			{
				ZENUpdater.setStatus(UpdateStatus.REMINTING_CA, StatusMessage.REMINTING_CA_PROGRESS, null);
			}
			else
			{
				this.SetStatus(0);
			}

			// The update directory is taken from the folder of the "f" argument and is created if
			// it is missing, because every command runner is built with that directory.
			System.IO.FileInfo fileInfo = new System.IO.FileInfo(ZENUpdater.args["f"]);
			System.IO.DirectoryInfo updateDir = fileInfo.Directory;
			if ( !updateDir.Exists ) 
			{
				System.IO.Directory.CreateDirectory(updateDir.ToString());
			}

			bool errorOccured = false;
			bool rebootRequired = false;
			int count = 0;
			bool msiCanBeUsed = true;
			// A reboot counts as suppressed only when "s" is "true" and "r" is not "true"; a
			// reboot command can later turn suppression on, but nothing in this method turns it
			// off.
			bool suppressReboot = ((ZENUpdater.args["s"].Equals("true")) && (!ZENUpdater.args["r"].Equals("true")));
			bool userSaved = false;

            bool markCertStatus = false;
            string errorMsg = null;

            StatusMessage failureStatus = StatusMessage.ERROR_DURING_INSTALL;

            // get the current logged in user from the registry for posting as an event for reboot
            string currentLoggedInUser = GetCurrentLoggedInUser();
            ZENUpdater.debugMessage("Current logged in user in agent is: " + currentLoggedInUser);

			// With a null command list no command runs.
			if (update.commands != null)
			{
                ArrayList missingContent = new ArrayList();

                // All content files are checked before any command runs, so a package with missing
                // files fails without leaving the endpoint half updated.
                foreach (UpdateCommand command in update.commands)
                {
                    Content[] contents = command.content;
                    if (contents == null)
                    {
                        continue;
                    }
                    foreach (Content content in contents)
                    {
                        string location = content.location;
                        string name = content.name;
                        if (string.IsNullOrEmpty(location) || string.IsNullOrEmpty(name))
                        {
                            ZENUpdater.debugMessage(string.Format("Ignoring Content UID = {0}, Location = {1}, Name = {2} as at least one of them is null.", content.uid, content.location, content.name));
                            continue;
                        }

                        // concatenate the content's location and name (fileName) to create a new path
                        // and check whether this new path i.e. content file exists or not.
                        string contentFilePath = System.IO.Path.Combine(location, name);

                        // add the file name to the arraylist of Missing files if it is not present in the transfered content.
                        if (!System.IO.File.Exists(contentFilePath))
                        {
                            missingContent.Add(contentFilePath);
                        }
                    }
                }


                // if any content is missing, set the missing content error status and throw
                if (missingContent.Count > 0)
                {
                    StringBuilder contentList = new StringBuilder();

                    foreach (string missingFile in missingContent)
                    {
                        contentList.Append(missingFile + "\n");
                    }
                    ZENUpdater.setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_MISSING_CONTENT, null);
                    ZENUpdater.debugMessage("Unable to proceed with update as the following content files are missing: ");
                    ZENUpdater.debugMessage(contentList.ToString().Trim());

                    throw new ZenUpdateException(StatusMessage.ERROR_MISSING_CONTENT);
                }
                else
                {
                    ZENUpdater.debugMessage("All content required for this update are present. Proceeding with update.");
                }


				// Commands run strictly in document order; the state set by earlier commands
				// (rebootRequired, msiCanBeUsed, errorOccured) decides whether later commands run.
				foreach (UpdateCommand command in update.commands )
				{
					CommandRunner runner = CommandRunner.factoryRunner(command, updateDir.ToString());
					if ( (!msiCanBeUsed) && (runner is MsiCommandRunner) )
					{
						ZENUpdater.debugMessage("Will not run the MSI command as the Windows Installer service is not available.");
						runner = null;
					}
					else if ( ((runner is ServiceControlCommandRunner) || (runner is ProcessControlCommandRunner))
						&& command.hasZENOption( "START_IF_NO_REBOOT" )
						&& (command.type.Equals(CommandType.SERVICE_START.ToString()) 
							|| command.type.Equals(CommandType.PROCESS_START.ToString() ) ) 
						&& rebootRequired )
					{
						if (suppressReboot)
						{
                        
                            // The user is written at most once, and only before the agent service
                            // starts, because the other services do not read the saved user.
                            if (!userSaved)
                            {
                                // check whether this is ZMD service
                                // save this user only if we are about to start the ZMD service
                                // the other services are not aware of current logged in user.
                                string[] serviceNames = command.command.Split(';');
                                foreach (string serviceName in serviceNames)
                                {
                                    if (serviceName.Equals(ZMD_SERVICE))
                                    {
                                        SetUserToBeLoggedIn(currentLoggedInUser);
                                        userSaved = true;
                                        break;
                                    }
                                }
                            }


                            if ( !RebootCommandRunner.StartServices )
                            {
                                // RebootCommandRunner specifies not to start services 
                                // nullify the runner.
                                runner = null;
                            }
						}
						else
						{
							ZENUpdater.debugMessage(
								"The service(s)/process(es) [" + command.command 
								+ "] will not be started since a reboot is pending." );
							runner = null;
						}
					}

					// These skip checks come after the reboot logic and can null a runner that the
					// earlier branches kept.
					if( command.hasZENOption( "SKIP_IF_INSTALLER_LAUNCH" ) &&  ZENUpdater.RunningFromInstaller )
					{
						ZENUpdater.debugMessage("Will skip running the command '" + command.command + "' as we are running from Upgrade Installer");
						runner = null;
					}

					if( command.hasZENOption( "SKIP_IF_APPLIANCE" ) && ZENUpdater.RunningOnAppliance )
					{
						ZENUpdater.debugMessage("Skipping the command '" + command.command + "' as we are running Upgrade Installer on Appliance");
						runner = null;
					}
					
					if( runner != null )
					{
						// Only unexpected exceptions are retried, and at most 3 attempts are made
						// in total. A RebootRequiredException or MsiUnavailableException ends the
						// loop at once, because retry is reset to false before each attempt.
						bool retry = true;
						int retries = 0;
						while( retry )
						{
							try
							{
								retry = false;
								bool okayToRun = shouldRunCommand(command, runner, errorOccured);
								if( okayToRun )
								{
									bool successful = runner.runCommand();
									if (!successful)
									{
										ZENUpdater.debugMessage("An error occured during command execution...details should have already been logged");
										errorOccured=true;
									}

									RebootCommandRunner rebootRunner = runner as RebootCommandRunner;
                                    if ( rebootRunner != null )
									{
										// Suppression is sticky. Once true it stays true, and it
										// is written back to args["s"] so later code sees the same
										// decision.
										suppressReboot = (suppressReboot) ? suppressReboot : 
											RebootCommandRunner.SuppressReboot;
										if ( suppressReboot )
										{
											ZENUpdater.args["s"] = "true";
										}

										ZENUpdater.debugMessage( string.Format("Reboot after update is {0} suppressed.", 
											( suppressReboot ) ? "" : "not" ) );
									}
								}
								else
								{
									ZENUpdater.debugMessage("This command appears to be an identifier command.  Because an error has already been logged, this command will not be executed");
								}
							}
							catch( RebootRequiredException )
							{
								rebootRequired = true;
							}
							catch( MsiUnavailableException )
							{
								msiCanBeUsed = false;
							}
							catch( Exception ex )
							{
								ZENUpdater.debugMessage("An unexpected error occured: " +  ex.Message + " :" + ex.StackTrace);
								if ( ++retries < 3 )
								{
									ZENUpdater.debugMessage("Will retry the command");
									retry = true;
								}
								else
								{
									ZENUpdater.debugMessage("Will not retry the command, marking the update as failed");
									errorOccured = true;
								}
							}
						}
					}
					// Progress moves forward for skipped commands too, so the percentage reaches
					// 100 when the list ends. For example, 3 of 4 commands gives 75.
					count++;
					this.SetStatus(count);

                    // A later CERT_INFO command with an empty MarkCertStatus leaves the flag on
                    // but replaces errorMsg with that empty value.
                    if (command.hasZENOption("CERT_INFO"))
                    {
                        errorMsg = command.getZENAttributeValue("CERT_INFO", "MarkCertStatus");
                        
                        if (!string.IsNullOrEmpty(errorMsg))
                        {
                            markCertStatus = true;
                        }
                    }

                    // errorOccured stays set once any command fails, so this check looks at the
                    // current command's option even when the failure came earlier. Processing
                    // stops only when "continue" parses to false; Boolean.Parse throws on any
                    // other text.
                    if (errorOccured && command.hasZENOption("CONTINUE_ON_FAILURE"))
                    {
                        string continueOnFailure = command.getZENAttributeValue("CONTINUE_ON_FAILURE", "continue");
                        if (!string.IsNullOrEmpty(continueOnFailure) && !Boolean.Parse(continueOnFailure))
                        {
							break;
                        }
                    }
				}
			}

			if (errorOccured)
			{
				if ( SharedUtilities.IsCertificateUpdate(update.uid) )
				{
					failureStatus = StatusMessage.ERROR_REMINTING_CA;
				}

				throw new ZenUpdateException(failureStatus);
			}

            if (markCertStatus)
            {
                throw new DoNotMarkStatusFinishException(errorMsg);
            }

            if (!msiCanBeUsed)
            {
                ZENUpdater.setStatus(UpdateStatus.ERROR, StatusMessage.ERROR_MSI_UNAVAILABLE, null);
                throw new ZenUpdateException(StatusMessage.ERROR_MSI_UNAVAILABLE);
            }
           
            // a new certificate is added only if no error occurred, because if a new certificate
            // is added and the update fails to upgrade the certificates present on the device
            // the new cert will be present and the update will be successful which is not desirable.
			if ((string.IsNullOrEmpty(newZoneCertsDir) == false) && errorOccured == false )
			{
				// This check is always true here, because an unavailable Windows Installer has
				// already thrown above.
				if ( msiCanBeUsed )
				{
					NewZoneRegistration.AddNewZoneCerts(newZoneCertsDir);
				}
			}

			if( rebootRequired )
			{
				throw new RebootRequiredException();
			}
		}

		/// <summary>
		/// The percentage is truncated, not rounded. For example, 1 of 3 commands gives 33.
		/// Certificate updates report their own status instead of percentages.
		/// </summary>
		private void SetStatus( int count )
		{
			float ratioCompleted = (count == 0) ? 0 : (float) count/update.commands.Length;
			
			int completionPct = (int) ( ratioCompleted * 100 );

			if ( ! SharedUtilities.IsCertificateUpdate(update.uid) )
			{
				ZENUpdater.setStatus(UpdateStatus.INSTALLING, StatusMessage.INSTALLING_PERCENTAGE,
					new string[] { completionPct.ToString() });
			}
		}


        /// <summary>
        /// Get the current user in FQDN format from the registry.
        /// </summary>
        /// <returns>current logged in user in FQDN format ("FQDN/username")</returns>
        private static string GetCurrentLoggedInUser()
        {
            
            string currentUserName = GetCurrentLoggedInUserName();

            string currentUserRealm = GetCurrentLoggedInUserRealm();

            if (string.IsNullOrEmpty(currentUserName) || string.IsNullOrEmpty(currentUserRealm))
            {
                // if the user is SYSTEM, the realm or user_Name would be null
                // there would be some other cases where it might be null
                // then do not create the realm/user_name string
                // return null.
                return null;
            }


            // return the user name in FQDN format
            return currentUserRealm + "/" + currentUserName;
        }

        /// <summary>
        /// The older History location is read first, and the newer location is read only when the
        /// first gives nothing. Registry errors are logged and treated as "not found", so the
        /// result is never null.
        /// </summary>
        private static string GetCurrentLoggedInUserRealm()
        {
            RegistryKey key = null;
            // get the current logged in user from the location
            string userRealm = "";
            try
            {
                // try to get the value of the realm from pre 11.3 location
                key = Registry.LocalMachine.OpenSubKey(REG_KEY_ROOT_PRE_11_3 + @"\" + REG_KEY_USER_DOMAIN_IN_USE_PRE_11_3, false);
                if (key != null)
                {
                    // get the value
                    userRealm = key.GetValue("Name", "").ToString();
                }
            }
            catch (Exception e)
            {
                ZENUpdater.debugMessage("Failed to get FQDN from registry in history: " + e.Message);
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                    key = null;
                }
            }

            if (string.IsNullOrEmpty(userRealm))
            {

                try
                {
                    // try to get the value of the realm from 11.3 location
                    key = Registry.LocalMachine.OpenSubKey(REG_KEY_ROOT_POST_11_3 + @"\" + REG_KEY_USER_DOMAIN_IN_USE_POST_11_3, false);
                    if (key != null)
                    {
                        // get the value
                        userRealm = key.GetValue("Name", "").ToString();
                    }
                }
                catch (Exception e)
                {
                    ZENUpdater.debugMessage("Failed to get FQDN from registry: " + e.Message);
                }
                finally
                {
                    if (key != null)
                    {
                        key.Close();
                        key = null;
                    }
                }
            }
            
            return userRealm;
        }

        private static string GetCurrentLoggedInUserName()
        {
            RegistryKey key = null;
            // get the current logged in user from the location
            string userName = "";
            try
            {
                // try to get the value of the name from pre 11.3 location
                key = Registry.LocalMachine.OpenSubKey(REG_KEY_ROOT_PRE_11_3 + @"\" + REG_KEY_USER_IN_USE_PRE_11_3, false);
                if (key != null)
                {
                    // get the value
                    userName = key.GetValue("Name", "").ToString();
                }
            }
            catch (Exception e)
            {
                ZENUpdater.debugMessage("Failed to get logged in user from registry in history: " + e.Message);
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                    key = null;
                }
            }

            if (string.IsNullOrEmpty(userName))
            {
                try
                {
                    // try to get the value of the name from 11.3 location
                    key = Registry.LocalMachine.OpenSubKey(REG_KEY_ROOT_POST_11_3 + @"\" + REG_KEY_USER_IN_USE_POST_11_3, false);
                    if (key != null)
                    {
                        // get the value
                        userName = key.GetValue("Name", "").ToString();
                    }
                }
                catch (Exception e)
                {
                    ZENUpdater.debugMessage("Failed to get user name from registry: " + e.Message);
                }
                finally
                {
                    if (key != null)
                    {
                        key.Close();
                        key = null;
                    }
                }
            }

            return userName;
        }

        /// <summary>
        /// Save the current logged in user for the agent before it restarts after doing the upgrades
        /// when it is just upgraded. This logged in user would be used to reboot the device.
        /// </summary>
        /// <param name="currentLoggedInUser">current logged in user name from agent</param>
        private static void SetUserToBeLoggedIn(string currentLoggedInUser)
        {
            // With no known user nothing is written, so any file left by an earlier run stays in
            // place.
            if ( string.IsNullOrEmpty(currentLoggedInUser) )
            {
                return;
            }
            try
            {
                // find the temp directory for the system
                // this works on 32-bit and 64-bit systems as well
                string fileName = System.IO.Path.GetTempPath() + "loggedinuser.txt";
                ZENUpdater.debugMessage("Trying to set the current logged in user as " + currentLoggedInUser + " at " + fileName);

                // create this file and store the current user in it
                using (System.IO.FileStream fs = System.IO.File.Create(fileName))
                {
                    System.IO.StreamWriter sw = new System.IO.StreamWriter(fs);
                    sw.WriteLine(currentLoggedInUser);
                    sw.Flush();
                }
            }
            catch (Exception e)
            {
                ZENUpdater.debugMessage("Unable to store current logged in user " + e.Message + ", " + e.StackTrace);
                // this error needs not to be raised to the user...
            }
        }

        /// <summary>
        /// Version-stamping commands are skipped after an earlier error so the device does not
        /// record a version whose patching failed. Every other command still runs.
        /// </summary>
        private bool shouldRunCommand(UpdateCommand command, CommandRunner runner, bool errorOccured)
        {
            bool shouldRun = true;
            // We dont want to run some commands if previous error has occured in the operation.
            // Because the commands that we dont want to de run are only to set version info in config file or to restart certain services
            // after the update file is applied, if patching has stopped we dont want to do anything.
            shouldRun = !runner.resolveString(command.command).Contains("novell-talsario-version") || !errorOccured;
            return shouldRun;
        }
	}
}
