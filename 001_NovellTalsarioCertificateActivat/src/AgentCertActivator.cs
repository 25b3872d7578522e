/*
 * Finishes a certificate update on a Windows agent by running three checkpointed steps in the
 * order of the ActivationCheckPointRestart enum. The first restarts the remote management service
 * when the zone CA subject changed. The second rewrites the initial web service file with the SSL
 * certificate the zone servers present now. The third restarts the agent service and then runs a
 * general refresh through zac. Each step's success is kept in a static dictionary that Activate
 * loads from, and saves back to, a file under CONF_DIR/security/UpdateGuid, so a later run skips
 * steps already marked done. Cleanup deletes that folder, checkpoint file included, after
 * activation.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Xml;

using Novell.Talsario.CertificateActivator.Utils;
using Novell.Talsario.Resolver;
using Novell.Talsario.SystemUpdate;
using Novell.Talsario.SystemUpdate.Utils;


namespace Novell.Talsario.CertificateActivator
{
    /// <summary>
    /// This class implements ICertActivator interface for workstation, server, datamodel cert update.
    /// And hold methods for downloading the initial web service file, on Windows Workstations and Servers.
    /// </summary>
    public class AgentCertActivator : ICertActivator
    {
        /// <summary>
        /// zac command
        /// </summary>
        public static readonly string ZAC = "zac.exe";
        /// <summary>
        /// The declared order is the order Activate runs the steps, and each member's ToString name
        /// is both the dictionary key and the name written to the checkpoint file.
        /// </summary>
        private enum ActivationCheckPointRestart
        {
            RM_SERVICE_RESTART = 0, INITIAL_WS_FILE_UPDATE, AGENT_SERVICE_RESTART
        }

        /// <summary>
        /// Static, so all instances in the process share it. A true value means that step has
        /// succeeded, and it stays true for the rest of the process unless the loaded file sets it
        /// back.
        /// </summary>
        private static Dictionary<string, bool> activationCheckPointRestart = new Dictionary<string, bool>()
        {
            {ActivationCheckPointRestart.RM_SERVICE_RESTART.ToString(), false},
            {ActivationCheckPointRestart.INITIAL_WS_FILE_UPDATE.ToString(), false},
            {ActivationCheckPointRestart.AGENT_SERVICE_RESTART.ToString(), false}
        };

        public void Validate(string commonName, ActivationData data)
        {
                   
        }

        /// <summary>
        /// This method performs the actions required after the certificate has been updated.
        /// </summary>
        /// <returns></returns>
        public bool Activate(ActivationData data)
        {
            // Starts true and is ANDed only with the flags of steps run in this call. A step
            // already marked done by a previous run does not affect the result.
            bool activated = true;
            try
            {
                RemoteCertificateValidationCallback defaultCallBack = ServicePointManager.ServerCertificateValidationCallback;
                ServicePointManager.ServerCertificateValidationCallback =
                                   new RemoteCertificateValidationCallback(CertManager.ValidateServerCertificate);

                // Must come before the loop so steps recorded as done in an earlier run are
                // skipped. A malformed checkpoint file throws here, and the catch below returns
                // false without running any step.
                LoadAgentActivationCheckPointRestart();
                bool activatorCheckPointRestart = false;
                foreach (ActivationCheckPointRestart act in Enum.GetValues(typeof(ActivationCheckPointRestart)))
                {
                    if (activationCheckPointRestart[act.ToString()] == false)
                    {
                        // With an expired CA, the agent restart is skipped while the web service
                        // file step is still false. It stays false and is saved that way, so a
                        // later run retries it. Because the enum order puts the file step first, a
                        // file update that succeeds in this same pass lets the restart go ahead.
                        if (((int)ActivationCheckPointRestart.AGENT_SERVICE_RESTART).Equals((int)act) && (data.IsCaExpired) && (activationCheckPointRestart[ActivationCheckPointRestart.INITIAL_WS_FILE_UPDATE.ToString()] != true))
                            continue;
                        
                        // PerformAction sets the flag to true only on success, so reading it back
                        // tells whether this step worked.
                        PerformAction(act, data);
                        activatorCheckPointRestart = activationCheckPointRestart[act.ToString()];
                        activated &= activatorCheckPointRestart;
                    }
                }
                // Reached only when nothing above threw. On an exception the checkpoint file is
                // not rewritten, and the next run starts from the state saved before.
                SerializeAgentActivationCheckPointRestart();
            }
            catch (Exception ex)
            {
                activated = false;
                CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Error activating agent: " + ex.ToString());
            }

            return activated;
        }

        private void SerializeAgentActivationCheckPointRestart()
        {
            // Same path that LoadAgentActivationCheckPointRestart reads; the file holds one
            // "NAME=True" or "NAME=False" line per step.
            string filePath = Path.Combine(Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid), "agentActivationCPR");
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            
            // The StreamWriter creates the file but not its folder, so
            // CONF_DIR/security/UpdateGuid must already exist.
            using (StreamWriter writer = new StreamWriter(filePath))
            {
                foreach(ActivationCheckPointRestart act in Enum.GetValues(typeof(ActivationCheckPointRestart)))
                {
                    string line = act.ToString() + "=" + activationCheckPointRestart[act.ToString()];
                    writer.Write(line);
                    writer.WriteLine();
                }
            }
        }

        
        /// <summary>
        /// Maps a checkpoint to its helper. The checkpoint is marked done only when the helper
        /// returns true; a false result leaves it false for a later retry.
        /// </summary>
        private void PerformAction(ActivationCheckPointRestart agentActivationCheckPoint, ActivationData data)
        {
            switch(agentActivationCheckPoint)
            {
                case ActivationCheckPointRestart.RM_SERVICE_RESTART:
                    CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Checking if Restart Remote Management Service required...");
                    if (RestartRMService(data))
                    {
                        UpdateActivationCheckPointRestart(agentActivationCheckPoint);
                    }
                    
                    break;
                case ActivationCheckPointRestart.INITIAL_WS_FILE_UPDATE:
                        CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Updating Initial Web Service File Started...");
                        // The proxy comes from the parsed command-line arguments, not from
                        // ActivationData.
                        if (UpdateInitialWebServiceFile(data.RemintType, ArgumentParser.HttpProxy))
                        {
                            UpdateActivationCheckPointRestart(agentActivationCheckPoint);
                        }
                    break;
                case ActivationCheckPointRestart.AGENT_SERVICE_RESTART:
                    CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Restarting Talsario Agent Service....");
                    
                    if (RestartAgentService(data.IsCaExpired))
                    {
                        UpdateActivationCheckPointRestart(agentActivationCheckPoint);
                    }
                    break;
            }
        }

        private void UpdateActivationCheckPointRestart(ActivationCheckPointRestart key)
        {
            activationCheckPointRestart[key.ToString()] = true;
        }

        /// <summary>
        /// Returns true when the remint type is not zone remint, and also when no restart is
        /// needed. It returns false only when something throws, such as a missing CA subject or a
        /// missing RegistryOut.txt value.
        /// </summary>
        private bool RestartRMService(ActivationData data)
        {
            bool status = true;
            try
            {
                if (CertificateActivatorConstants.ZONE_REMINT.Equals(data.RemintType, StringComparison.OrdinalIgnoreCase))
                {
                    // Called only for zone remint; it may return null when remint-repo/ca.cert is
                    // absent, and IsRMServiceRestartNeeded then throws.
                    string caSubjectFromCACert = GetCASubjectFromCACertificate();

                    if (IsRMServiceRestartNeeded(caSubjectFromCACert))
                    {
                        CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Update the CASubject in registry...");
                        // The registry gets the new CA subject before the service is stopped and
                        // started.
                        SharedUtilities.AddCACertNameToRegistry(caSubjectFromCACert);

                        CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Restarting the RM Service...");
                        // StartService in the finally runs even when StopService throws. That
                        // exception still reaches the outer catch, so the step reports false and
                        // is retried on a later run.
                        try
                        {
                            CertificateActivator.StopService(Novell.Talsario.SystemUpdate.Utils.CertificateConstants.RM_SERVICE);
                        }
                        finally
                        {
                            //restart it, while exception or not
                            CertificateActivator.StartService(Novell.Talsario.SystemUpdate.Utils.CertificateConstants.RM_SERVICE);
                        }
                    }
                }
                else
                {
                    CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "No need to restart RM service in case of Server Remint...");
                }
            }
            catch (Exception ex)
            {
                status = false;
                CertificateActivatorLogger.Error(CertificateActivator.COMPONENT_NAME, "Exception RestartRMService()..." + ex.ToString());
            }
            return status;
        }

        /// <summary>
        /// restarts the agent after updating the cert
        /// </summary>
        private bool RestartAgentService(bool isCaExpired)
        {
            bool status = true;
            int minsToSleep = 5;
            try
            {
                CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Invoking RestartAgentService()...");
                try
                {
                    CertificateActivator.StopService(Novell.Talsario.SystemUpdate.Utils.CertificateConstants.ZMD_SERVICE);
                    
                    if (isCaExpired)
                    {
                        minsToSleep = 10;
                        // Done between stop and start, while the agent service is down, and only
                        // when the CA has expired.
                        DeleteCachedRegistrationDeviceResponse();
                    }
                }
                catch (Exception ex)
                {
                    status = false;
                    CertificateActivatorLogger.Error(CertificateActivator.COMPONENT_NAME, "Exception while Agent Service Stop..." + ex.ToString());
                }
                finally
                {
                    //restart it, while exception or not
                    CertificateActivator.StartService(Novell.Talsario.SystemUpdate.Utils.CertificateConstants.ZMD_SERVICE);
                }
            }
            catch (Exception ex)
            {
                status = false;
                CertificateActivatorLogger.Error(CertificateActivator.COMPONENT_NAME, "Exception while Agent Service ReStart..." + ex.ToString());
            }
            if (status)
            {
                CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Restarting Agent Service Done successfully...");
                System.Threading.Thread.Sleep(minsToSleep * 60 * 1000); //Sleep for 5 min(Device on WAN might take more time in case of Device Level Refresh)
                TriggerGeneralRefresh(); // In case of successful remint trigger general refresh
            }
            return status;
        }

        /// <summary>
        /// Try to trigger the general refresh for 5 times 
        /// to compensate for services are not up during certificate update
        /// </summary>
        private void TriggerGeneralRefresh()
        {
            string cmd = Path.Combine(BuildConfig.BINDIR, ZAC);
            string args = String.Format("ref");
            int zacExecCode = -1;

            for (int i = 0; i < 5; i++)
            {
                CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Triggering the general refresh by zac ref command");
                string zacOp = null;
                try
                {
                   // If ExecuteProcess throws, zacExecCode keeps its earlier value. That value is
                   // -1 or a failed code, since a 0 would already have ended the loop, so the
                   // attempt counts as failed.
                   zacExecCode = Novell.Talsario.SystemUpdate.SharedUtilities.ExecuteProcess(cmd, args, out zacOp);
                }
                catch (Exception ex)
                {
                    CertificateActivatorLogger.Error(CertificateActivator.COMPONENT_NAME, "Exception during zac ref command -" + ex);
                }
                if (zacExecCode == 0)
                {
                    CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "General refresh completed");
                    break;
                }
                else
                {
                    CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "zac ref returned code " + zacExecCode + " Output -" + zacOp);
                    // i runs from 0 to 4, so i < 4 holds for all but the fifth attempt, which logs
                    // an error instead of a retry notice.
                    if (i < 4)
                        CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "trying again zac ref...");
                    else
                        CertificateActivatorLogger.Error(CertificateActivator.COMPONENT_NAME, "Error executing zac ref. This could be due to Agent Service not fully initialized yet. Please try manually..");
                }
                try
                {
                    System.Threading.Thread.Sleep(60 * 1000);
                }
                catch (Exception ex)
                {

                }
            }
        }
        
        /// <summary>
        /// Reads PREFIX/remint-repo/ca.cert and returns the subject name of the last certificate in
        /// it, or null when the file does not exist. The multi-block parser is tried first. If it
        /// throws or gives no subject, the file is read again with GetCertificateFromFile. That
        /// second try is not guarded, so its exceptions, including an empty collection giving index
        /// -1, reach RestartRMService's catch.
        /// </summary>
        private string GetCASubjectFromCACertificate()
        {
            string caCertFile = Path.Combine(Path.Combine(BuildConfig.PREFIX, "remint-repo"), "ca.cert");
            X509Certificate2Collection x509CertCollection = null;
            X509Certificate2 x509Cert = null;
            string caSubjectFromCACert = null;

            if (File.Exists(caCertFile))
            {
                CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Reading Subject from CA certificate at path -" + caCertFile);
                try
                {
                    x509CertCollection = CertUtilities.GetCertificateFromFileHavingMultipleBeginEnd(caCertFile);
                    int count = x509CertCollection.Count - 1; //take the last one
                    x509Cert = x509CertCollection[count];

                    //get Subject field
                    caSubjectFromCACert = x509Cert.GetName();
                }
                catch (Exception ex)
                {
                    //Do Nothing try other way of reading the certificate
                }
                if (caSubjectFromCACert == null)
                {
                    x509CertCollection = CertUtilities.GetCertificateFromFile(caCertFile);
                    int count = x509CertCollection.Count - 1; //take the last one
                    x509Cert = x509CertCollection[count];

                    //get Subject field
                    caSubjectFromCACert = x509Cert.GetName();
                }
            }
            return caSubjectFromCACert;
        }

        /// <summary>
        /// Compares the new CA subject with the first line of
        /// LOG_DIR/system-update/UpdateGuid/RegistryOut.txt, ignoring case, and asks for a restart
        /// only when they differ. It throws when either value is null, so a missing file or subject
        /// fails the step instead of skipping the restart.
        /// </summary>
        private bool IsRMServiceRestartNeeded(string subjectFromCACert)
        {
            bool isRestartRequired = false;
            
            CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Subject from CA certificate - " + subjectFromCACert);
            if(subjectFromCACert == null)
            {
                throw new CertificateActivatorException("Unable to get the Subject from CA certificate");
            }

            string updateLogsDir = Path.Combine(Path.Combine(BuildConfig.LOG_DIR, "system-update"), ArgumentParser.UpdateGuid);
            string registryFilePath = Path.Combine(updateLogsDir, "RegistryOut.txt");

            string oldZoneCASubjectFromRegistryFile = ReadOldCASubjectFromFile(registryFilePath);
            CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Subject returned from RegistryOut.txt " + oldZoneCASubjectFromRegistryFile);
            if (oldZoneCASubjectFromRegistryFile == null)
            {
                CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Unable to get the oldZoneCASubject From RegistryOut.txt file");
                throw new CertificateActivatorException("Unable to get the oldZoneCASubject From RegistryOut.txt file");
            }
            if (!subjectFromCACert.Equals(oldZoneCASubjectFromRegistryFile, StringComparison.OrdinalIgnoreCase))
            {
                isRestartRequired = true;
            }

            CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "IsRMServiceRestartNeeded returns " + isRestartRequired);
            return isRestartRequired;
        }

        /// <summary>
        /// Returns the trimmed first line, or null when the file is missing or empty. A blank first
        /// line gives an empty string, which never equals a real subject and so leads to a restart.
        /// </summary>
        private string ReadOldCASubjectFromFile(string filePath)
        {
            string oldZoneCASubject = null;
            if (File.Exists(filePath))
            {
                using (StreamReader sr = new StreamReader(new FileStream(filePath, FileMode.Open)))
                {
                    oldZoneCASubject = sr.ReadLine();

                    if (oldZoneCASubject != null)
                    {
                        oldZoneCASubject = oldZoneCASubject.Trim();
                    }
                }
            }
            return oldZoneCASubject;
        }

        /// <summary>
        /// Gets the cached registration response path from the XML schedule file and deletes that
        /// file. A missing schedule file, node or target file leaves everything unchanged. Errors
        /// are not caught here and reach RestartAgentService's inner catch.
        /// </summary>
        private void DeleteCachedRegistrationDeviceResponse()
        {
            CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Running on windows platform");
            FileInfo scheduleFileInfo = new FileInfo(Novell.Talsario.SystemUpdate.Utils.CertificateConstants.CERTIFICATE_ACTIVATOR_SCHEDULE_FILE);
            if (scheduleFileInfo.Exists)
            {
                CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Reading schedule file from path -" + scheduleFileInfo.FullName);
                string expression = "CachedRegistrationDeviceResponseFile";
                string cachedDeviceRegistrationResponseFile = GetValueFromScheduleFile(expression, scheduleFileInfo.FullName);
                CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, " got the cachedDeviceRegistrationResponseFile file path -" + cachedDeviceRegistrationResponseFile);
                if (cachedDeviceRegistrationResponseFile != null)
                {
                    FileInfo cachedDeviceRegistrationResponseFileInfo = new FileInfo(cachedDeviceRegistrationResponseFile);
                    if (cachedDeviceRegistrationResponseFileInfo.Exists)
                    {
                        cachedDeviceRegistrationResponseFileInfo.Delete();
                        CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, cachedDeviceRegistrationResponseFile + " File Deleted");
                    }
                }
            }            
        }

        /// <summary>
        /// Returns the InnerText of the node that XPathUtil.getNodeForExpression finds for the
        /// expression, or null when it finds none.
        /// </summary>
        private string GetValueFromScheduleFile(string expression, string scheduleFilePath)
        {
            string finalValue = null;
            //parse the schedule file for the required elements
            XmlDocument doc = XPathUtil.getDocument(scheduleFilePath);
            XmlNode node = XPathUtil.getNodeForExpression(doc, expression);
            if (node != null)
            {
                finalValue = node.InnerText;
            }
            return finalValue;
        }

        /// <summary>
        /// Remove old certificate-activator files
        /// </summary>
        /// <returns>
        /// true if cleanup was successful, false otherwise
        /// This is called by the activator framework.
        /// </returns>
        public bool Cleanup()
        {
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "AgentCertActivator: Cleaning up old certificate files");
            string securityRepoPath = Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid);
            if (Directory.Exists(securityRepoPath))
            {
                string[] filePaths = Directory.GetFiles(securityRepoPath);
                foreach (string path in filePaths)
                {
                    try
                    {
                        if (File.Exists(path))
                        {
                            File.SetAttributes(path, FileAttributes.Normal);
                            File.Delete(path);
                        }
                    }
                    catch (Exception ex)
                    {
                        CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Unable to delete : " + path + ". Exception : " + ex.Message);
                    }
                } //for each file in directory

                try
                {
                    Directory.Delete(securityRepoPath, false);
                }
                catch (Exception e)
                {
                    CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Unable to delete directory : " + securityRepoPath);
                }//try-catch
            }
            //If cas were not retained, then cleanup security folder too
            string securityDirectory = Path.Combine(BuildConfig.CONF_DIR, "security");
            if (!CertificateActivator.IsAuthSatellite)
            {
                try
                {
                    //fails if not empty
                    Directory.Delete(securityDirectory, false);
                }
                catch (Exception ex)
                {
                    //will fail if not empty  
                }
            }
            return true;
        }

        /// <summary>
        /// This method is used to rollback the activation.
        /// </summary>
        /// <returns></returns>
        public bool Rollback(ActivationData data)
        {
            return true;
        }

        /// <summary>
        /// Read the existing wsFile, Get URIs, key , cert from the existing ws file
        /// Try to Retrieve SSL certificate from ws URIs.
        /// </summary>
        /// <param name="remintType"></param>
        /// <param name="httpProxy"></param>
        /// <returns></returns>
        public bool UpdateInitialWebServiceFile(string remintType, string httpProxy)
        {
            bool returnVal = true;

            string[] zoneuri = null;
            string key = null;
            string cert = null;
            string existingInitialWebServiceFile = BuildConfig.INITIAL_WEB_SERVICE_FILE;
            try
            {
                // Throws CertificateActivatorException when the file cannot be read or has no
                // first line, which the catch below turns into false.
                ReadInitialWebServiceFile(existingInitialWebServiceFile, out zoneuri, out key, out cert);

                if (zoneuri == null || zoneuri.Length < 1)
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "No URIs in initial-web-service file, returning");
                    throw new CertificateActivatorException("No URIs in initial-web-service file, returning");
                }


                //Adding Alternative HostName (If ZAM is configured with alternative Fqdn )
                if (!string.IsNullOrEmpty(cert))
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Adding Alternative HostName for the certificate in initail web service file");
                    CertManager.AddURIToAlternateHostNames(zoneuri, cert);
                }
                //callout for web service - get ServerCertificate
                X509Certificate x509Cert = RetrieveCertificateFromURI(zoneuri, httpProxy);
                if (x509Cert == null)
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Failed to retrieve the certificate from the server, returning");
                    throw new CertificateActivatorException("Failed to retrieve the certificate from the server, returning");
                }
                //convert SSLServerCertificate to writtable format
                string newCert = CertManager.ConvertCertToBase64Format(x509Cert, false);
                if (!string.IsNullOrEmpty(newCert))
                {
                    bool addCert = true;
                    // Exact string comparison: any difference, even in line breaks, causes a
                    // rewrite.
                    if (!string.IsNullOrEmpty(cert) && newCert.Equals(cert))
                    {
                        addCert = false;
                    }
                    if (addCert)
                    {
                        //update the initial ws file.
                        CreateInitialWebServiceFile(existingInitialWebServiceFile, zoneuri, key,
                                                    CertManager.ConvertCertToBase64Format(x509Cert, true));
                    }
                }
                else
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "The certificate is empty or null, returning");
                    throw new CertificateActivatorException("The ConvertCertToBase64Format returns empty or null certificate");
                }
            }
            catch (Exception ex)
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Exception while updating initial web service file :" + ex.Message);
                returnVal = false;
            }
            return returnVal;
        }

        /// <summary>
        /// Tries each URI in file order with a 5-second timeout, taking the certificate from the
        /// request's ServicePoint after a response arrives. The first non-null certificate ends the
        /// loop. Failed URIs, including those the installed callback rejects, are logged and
        /// skipped. Returns null when none yields a certificate.
        /// </summary>
        private X509Certificate RetrieveCertificateFromURI(string[] zoneuri, string httpProxy)
        {
            ServicePointManager.ServerCertificateValidationCallback =
                    new RemoteCertificateValidationCallback(CertManager.ValidateServerCertificateAgainstCA);
            
            X509Certificate cert = null;
            foreach (string uri in zoneuri)
            {
                HttpWebResponse response = null;
                try
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Sending request to uri: " + uri);
                    HttpWebRequest request = ((HttpWebRequest)(WebRequest.Create(uri)));
                    //proxy based on remint
                    request.Proxy = getWebProxy(httpProxy);
                    // Timeout is in milliseconds, so with three unreachable URIs the loop can wait
                    // about 15 seconds.
                    request.Timeout = 5000; //5 secs
                    response = ((HttpWebResponse)(request.GetResponse()));
                    cert = request.ServicePoint.Certificate;
                    if (cert != null)
                        CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Retreived certificate from uri: " + uri);
                }
                catch (Exception ex)
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Unable to fecth certificate from URI " +
                                                    uri + " or it is not the correct certificate to be updated in initial web service file");
                }
                finally
                {
                    // Closing the response frees the connection even when no certificate was taken
                    // from it.
                    if (response != null)
                        response.Close();
                }
                if (cert != null)
                    break;
            }
            return cert;
        }


        /// <summary>
        ///  Gets the insatnce of WebProxy
        /// </summary>
        /// <param name="httpProxy">httpProxy</param>
        /// <returns>returns the instance of WebProxy</returns>
        private IWebProxy getWebProxy(string httpProxy)
        {
            //Read the httpProxy.
            if (httpProxy != null && httpProxy.Length > 0)
            {
                //It can be either ip:port format or in the talsario format, so use
                //proxyCache to create the object. This will parse both of them.
                ProxyCacheEntry entry = ProxyCacheEntry.CreateProxyObjFromString(httpProxy);
                ICredentials credential = null;
                if (entry.username != "")
                {
                    credential = new NetworkCredential(entry.username, entry.password != "" ? entry.password : null);
                }
                return new WebProxy(entry.uri, true, null, credential);
            }

            return null;
        }


        #region Read from and Create Initial-web service file methods
        public void ReadInitialWebServiceFile(
            string existingInitialWebServiceFile,
            out string[] zoneUri,
            out string initialRegistrationKey,
            out string certBase64)
        {
            zoneUri = null;
            initialRegistrationKey = null;
            certBase64 = null;
            try
            {
                using (StreamReader sr = new StreamReader(existingInitialWebServiceFile))
                {
                    string zones = sr.ReadLine();
                    if (zones == null)
                    {
                        CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "URL was not in INITIAL_WEB_SERVICE_FILE");
                        throw new CertificateActivatorException("URL was not in INITIAL_WEB_SERVICE_FILE");
                    }
                    zoneUri = zones.Split(';');
                    // Null when the file has only one line; the following ReadLine then also gives
                    // null and no certificate is found.
                    initialRegistrationKey = sr.ReadLine();
                    StringBuilder sb = null;
                    string line = sr.ReadLine();
                    // Only an exact third line counts; leading or trailing spaces or a different
                    // third line leave certBase64 null.
                    if (line != null && line.Equals("-----BEGIN CERTIFICATE-----"))
                    {
                        sb = new StringBuilder(2048);
                        line = sr.ReadLine();
                        while (line != null && !line.Equals("-----END CERTIFICATE-----"))
                        {
                            sb.Append(line);
                            line = sr.ReadLine();
                        }
                    }

                    if (sb == null)
                    {
                        CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Initial-web-service files does not contain a certificate.");
                    }
                    else
                    {
                        certBase64 = sb.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Exception reading initial-web-service file: " + ex.ToString());
                throw new CertificateActivatorException("Exception reading initial-web-service file");
            }
        }


        /// <summary>
        /// Writes the new content to a ".future" file beside the target, backs up and removes the
        /// current file, then moves the new file into place. On any failure the temp file is
        /// deleted and a CertificateActivatorException is thrown. zoneURI needs at least one
        /// element, because the last URI is written by index Length - 1.
        /// </summary>
        public void CreateInitialWebServiceFile(
            string existingInitialWebServiceFile,
            string[] zoneURI,
            string key,
            string serverCertString)
        {
            string initialWebServiceFileTemp = existingInitialWebServiceFile + ".future";
            try
            {
                using (StreamWriter sw = File.CreateText(initialWebServiceFileTemp))
                {
                    for (int i = 0; i < zoneURI.Length - 1; i++)
                    {
                        sw.Write(zoneURI[i]);
                        sw.Write(";");
                    }
                    sw.Write(zoneURI[zoneURI.Length - 1]);
                    sw.WriteLine();
                    // A null key still writes an empty line, so the certificate block stays on the
                    // third line where ReadInitialWebServiceFile looks for it.
                    if (key != null)
                    {
                        sw.WriteLine(key);
                    }
                    else
                    {
                        sw.WriteLine();
                    }

                    if (serverCertString != null)
                    {
                        sw.WriteLine("-----BEGIN CERTIFICATE-----");
                        sw.WriteLine(serverCertString);
                        sw.WriteLine("-----END CERTIFICATE-----");
                        CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Added new certificate in the initial web service file");
                    }
                }
                // The original must be gone first, because File.Move throws when the destination
                // exists. The rename always works on BuildConfig.INITIAL_WEB_SERVICE_FILE, which
                // matches the argument when called from UpdateInitialWebServiceFile.
                RenameInitialWebServiceFile();
                File.Move(initialWebServiceFileTemp, existingInitialWebServiceFile);
            }
            catch (Exception ex)
            {
                CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Exception while creating new initial web service file - " + ex.ToString());
                if (File.Exists(initialWebServiceFileTemp))
                {
                    CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Deleting future initial web service file created....");
                    File.Delete(initialWebServiceFileTemp);
                }
                
                throw new CertificateActivatorException("Exception while creating new initial web service file");
            }
        }

        /// <summary>
        /// Chooses the first unused backup name: ".bak", then ".bak1", ".bak2" and so on. For
        /// example, if .bak and .bak1 exist, the loop tries .bak1 with counter 1, then .bak2 with
        /// counter 2, which is free. It copies and then deletes so an existing file is never
        /// overwritten. On an IOException after the delete, the original is restored from the
        /// backup before the exception is rethrown.
        /// </summary>
        private void RenameInitialWebServiceFile()
        {
            String backup;
            int counter = 1;

            if (File.Exists(BuildConfig.INITIAL_WEB_SERVICE_FILE))
            {
                backup = BuildConfig.INITIAL_WEB_SERVICE_FILE + ".bak";
                //unlikely possibility of equal naming
                //goes like ..., bak1, bak2, bak3, ....
                while (File.Exists(backup))
                {
                    backup = BuildConfig.INITIAL_WEB_SERVICE_FILE + ".bak" + counter;
                    counter++;
                }

                try
                {   //copy and delete instead of file move to avoid overwrite.
                    File.Copy(BuildConfig.INITIAL_WEB_SERVICE_FILE, backup);
                    File.Delete(BuildConfig.INITIAL_WEB_SERVICE_FILE);
                }
                catch (IOException e)
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "IOException while renaming file: " + BuildConfig.INITIAL_WEB_SERVICE_FILE);
                    if (!File.Exists(BuildConfig.INITIAL_WEB_SERVICE_FILE) && File.Exists(backup))
                    {
                        File.Copy(backup, BuildConfig.INITIAL_WEB_SERVICE_FILE);
                        File.Delete(backup);
                    }
                    throw e;
                }
            }
        }
        #endregion

        /// <summary>
        /// Reads "NAME=value" lines into the shared dictionary, stopping at end of file or at the
        /// first empty line. Names not in the enum are added as extra keys and ignored by the
        /// loops. A line without "=" makes Substring(0, -1) throw, and a value bool.Parse rejects
        /// throws too; both are wrapped in a CertificateActivatorException. A missing file leaves
        /// the dictionary as it is.
        /// </summary>
        private void LoadAgentActivationCheckPointRestart()
        {
            StreamReader reader = null;
            string line = null;
            try
            {
                string filePath = Path.Combine(Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid), "agentActivationCPR");
                if (File.Exists(filePath))
                {
                    using (reader = new StreamReader(filePath))
                    {
                        while ((line = reader.ReadLine()) != null && line.Length > 0)
                        {
                            int index = line.IndexOf("=");
                            String state = line.Substring(0, index).Trim();
                            bool val = bool.Parse(line.Substring(index + 1).Trim());
                            activationCheckPointRestart[state] = val;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                CertificateActivatorLogger.Error(CertificateActivator.COMPONENT_NAME, "Exception during LoadAgentActivationCheckPointRestart...." + ex.ToString());
                throw new CertificateActivatorException("Error reading agent activation check point restart file, exception: " + ex.ToString());
            }
        }
    }
}
