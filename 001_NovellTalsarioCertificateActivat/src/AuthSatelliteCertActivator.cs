/*
 * Activates an authentication satellite's server certificate through Validate, then Activate, then
 * Cleanup or Rollback. Validate checks the CA certificate, the server certificate and the private
 * key. Depending on whether a staged keystore exists, it either pulls the current server
 * certificate from a CA service into the remint repository or registers an externally signed
 * certificate. Activate swaps each live file in FilesToSwitchOver with its staged copy, asks a
 * server to switch the certificate in the database, and records the CA type in the registry. All
 * methods share the staging directory CONF_DIR/security/<UpdateGuid>, where marker files record
 * progress between runs.
 */
using Novell.Talsario.CertificateActivator.Utils;
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Novell.Talsario.Resolver;
using Microsoft.Win32;
using Novell.Talsario.CAService;

using Novell.Talsario.SystemUpdate.Utils;
using Novell.Talsario.SystemUpdate;

namespace Novell.Talsario.CertificateActivator
{
    public class AuthSatelliteCertActivator : ICertActivator
    {
        /// <summary>
        /// Set to true only by ReadExternalRemintInProgress and never reset here. Being static, it
        /// holds across instances in the process, so Activate sees what Validate read.
        /// </summary>
        private static bool isExternalCertRegisteredMarked = false;
        /// <summary>
        /// Set by RenameCertificateFiles before any file is moved. Rollback uses it to decide
        /// whether a live file with no backup was put in place by this activation.
        /// </summary>
        private bool certificateFilesRenamed = false;

        /// <summary>
        /// Full paths of the live files. Each one is matched to staging-directory files by name
        /// only: its staged copy is name+TEMP_FILE_EXT and its backup is name+SWITCHOVER_FILE_EXT.
        /// Activate and Rollback need it set beforehand.
        /// </summary>
        public static string[] FilesToSwitchOver { get; set; }

        public void Validate(string commonName, ActivationData data)
        {
            // Runs first so that the static registered flag reflects a previous run before the
            // serialize decision below.
            ReadExternalRemintInProgress();

            CertificateActivatorLogger.Info(
                CertificateActivator.COMPONENT_NAME, 
                "Validating CA Certificate...");
            data.CaCertFile = CertificateValidator.CheckAndValidateCACertificate(commonName);

            string updateGuid = ArgumentParser.UpdateGuid;
            String keyStorePath = data.JettyConfigInfo.KeyStorePath;
            FileInfo jfi = new FileInfo(keyStorePath);
            String jettyKeyStore = jfi.Name;
            // For a keystore path such as D:\app\keystore, this yields
            // CONF_DIR\security\<UpdateGuid>\keystore+TEMP_FILE_EXT, the same staged name
            // CreateSecurityFiles writes to.
            String jettyKeyStoreInStagedDir = Path.Combine(Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), updateGuid), jettyKeyStore + CertificateConstants.TEMP_FILE_EXT);
            try
            {
                // A staged keystore that is not yet marked as registered means the server
                // certificate is fetched from the CA service and written to the remint repository,
                // ahead of the server certificate check below.
                if (File.Exists(jettyKeyStoreInStagedDir) && !isExternalCertRegisteredMarked)
                {
                    CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Serializing server certificate from DB into remint-repo...");
                    SerializeServerCertificate();
                }
            }
            catch (Exception e)
            {
                // Any failure while fetching, including having no server URIs, is only logged, and
                // validation goes on.
                CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Exception Serializing server certifcate: " + e.Message);
            }

            CertificateActivatorLogger.Info(
                CertificateActivator.COMPONENT_NAME, 
                "Validating server Certificate...");
            data.ServerCertFile = CertificateValidator.CheckAndValidateServerCertificate(commonName);

            CertificateActivatorLogger.Info(
                CertificateActivator.COMPONENT_NAME, 
                "Validating private key...");

            // The staged keystore path is passed so the key check can work against the staged
            // keystore when it exists.
            data.PrivateKeyFile = CertificateValidator.CheckAndValidatePrivateKeyFile(data, jettyKeyStoreInStagedDir);

            // With no staged keystore, the validated server certificate is registered as
            // externally signed. Its status is then reported; UpdateCertificateOpStatus only logs
            // failures, so this reporting cannot fail Validate.
            if (!File.Exists(jettyKeyStoreInStagedDir))
            {
                CertificateActivatorLogger.Info(
                    CertificateActivator.COMPONENT_NAME,
                    "Importing externally signed certificate into db..");

                ExternalSatelliteCertActivationHelper externalCertActivationHelper = new ExternalSatelliteCertActivationHelper();
                externalCertActivationHelper.RegisterExternallySignedCert(data.ServerCertFile);

                //Updating Certificate operation status as New Certificate Uploded
                CertificateActivatorLogger.Info(
                    CertificateActivator.COMPONENT_NAME,
                    "Updating certificate op status as NEW_CERTIFICATE_UPLOADED..");
                UpdateCertificateOpStatus(CertificateOpStatus.NEW_CERTIFICATE_UPLOADED);
            }
        }

        /// <summary>
        /// Returns false after a failed step that Rollback could undo. If Rollback itself fails,
        /// its CertificateActivatorException escapes Activate instead.
        /// </summary>
        public bool Activate(ActivationData data)
        {
            bool result = true;

            string securityKeyStorageDir = Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid);
            // When the completion marker is already present, nothing is done and true is returned,
            // so a repeat call after a successful run has no effect.
            if (!File.Exists(Path.Combine(securityKeyStorageDir, CertificateActivatorConstants.PARTIAL_ACTIVATION_COMPLETED)))
            {
                try
                {
                    // Do certificate activation tasks
                    if (data != null && ArgumentParser.CAType.Equals(CertificateActivatorConstants.CA_TYPE_EXTERNAL, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only for an external CA, matched case-insensitively: the keystore and
                        // related files are generated under their staged names in the staging
                        // directory.
                        CreateSecurityFiles(data);
                        // The marker file is written only once. The flag checked here is the
                        // static one loaded from that file during Validate.
                        if (!isExternalCertRegisteredMarked)
                        {
                            CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME,
                                "marking EXTERNAL_CERT_REGISTERED=true in externalRemintInProgress file......");
                            MarkExternalCertRegistered();
                        }
                    }
                    // Order matters. Files are swapped first, then the database switch and the
                    // registry write happen, and the completion marker comes last, so the marker
                    // exists only when every step succeeded.
                    RenameCertificateFiles();
                    SwitchCertificateInDB();
                    UpdateCAInformationInRegistry();
                    // File.Create returns an open stream; closing it at once releases the handle
                    // so that Rollback or Cleanup can delete the marker later.
                    File.Create(Path.Combine(securityKeyStorageDir, CertificateActivatorConstants.PARTIAL_ACTIVATION_COMPLETED)).Close();
                }
                catch (Exception ex)
                {
                    CertificateActivatorLogger.Error(CertificateActivator.COMPONENT_NAME, "Error during Satellite Server certificate activation: " + ex.ToString());
                    result = false;
                    Rollback(data);
                }
            }

            return result;
        }

        /// <summary>
        /// Any failure is turned into a CertificateActivatorException, which makes Activate roll
        /// back. The original exception text appears only in the log.
        /// </summary>
        private void UpdateCAInformationInRegistry()
        {
            try
            {
                CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Updating CA information in registry...");
                // It writes 1 or 0 as a DWORD.
                bool isExternalCA = ArgumentParser.CAType.Equals(CertificateActivatorConstants.CA_TYPE_EXTERNAL, StringComparison.OrdinalIgnoreCase) ? true : false;
                // Registry.SetValue takes a full key name and creates the key if it is missing.
                // The value is 1 for an external CA and 0 for every other CA type.
                Registry.SetValue(CertificateActivatorConstants.IS_EXTERNAL_CA_REGISTRY_KEY, CertificateActivatorConstants.IS_EXTERNAL_CA_REGISTRY_VALUE, isExternalCA ? 1 : 0, RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                CertificateActivatorLogger.Error(CertificateActivator.COMPONENT_NAME, "Unable to set isExternalCA reg key" + e.ToString());
                throw new CertificateActivatorException("Unable to set isExternalCA registry key");
            }
        }

        /// <summary>
        /// Tries each server URI in turn and writes the first certificate chain obtained into
        /// server.cer in the remint repository. If every URI fails, the repository is left
        /// untouched and no exception is thrown.
        /// </summary>
        private void SerializeServerCertificate()
        {
            // create a delegate for server certificate validation
            ServicePointManager.ServerCertificateValidationCallback =
                new RemoteCertificateValidationCallback(CertManager.ValidateServerCertificate);

            // check whether we have atleast one Authentication availability
            if (ArgumentParser.ServerURI == null || ArgumentParser.ServerURI.Count == 0)
            {
                // Throws when no URIs are configured; Validate catches this and only logs it.
                throw new CertificateActivatorException(CertificateActivatorException.ERROR_UPDATING_CERTIFICATE_IN_DB, "No server URIs available!");
            }
            foreach (string uri in ArgumentParser.ServerURI)
            {
                CertificateActivatorLogger.Debug(
                    CertificateActivator.COMPONENT_NAME,
                    "Server URI: " + uri);
            }

            // Find any one URI which is reachable and call the GetCertificate for the current certificate
            String uriFound = null;
            Certificates[] certificates = null;
            // The device GUID is read once and passed to every GetCertificate call.
            string deviceGuid = SharedUtilities.GetDeviceGuid();

            foreach (string uri in ArgumentParser.ServerURI)
            {
                uriFound = ServiceUtil.GetCAServiceURI(uri);
                CertificateActivatorLogger.Debug(
                    CertificateActivator.COMPONENT_NAME,
                    "Getting the Certificate from URI: " + uriFound);
                // Each URI gets up to three attempts, and both an exception and a null result
                // count as a failed attempt. For example, if URI A fails three times and URI B
                // succeeds on its first try, four calls are made in total.
                int retryCount = 0;

                while (retryCount < 3)
                {
                    retryCount++;
                    try
                    {
                        certificates = CertificateUtil.GetCertificate(uriFound, deviceGuid, true, ArgumentParser.HttpProxy);
                    }
                    catch (Exception ex)
                    {
                        CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Exception raised : " + ex);
                    }
                    if (certificates != null)
                    {
                        break;
                    }
                    else
                        CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Error getting certificate");
                }

                if (certificates != null)
                {
                    CertificateActivatorLogger.Debug(
                CertificateActivator.COMPONENT_NAME,
                "Successfully got the certificate");
                    // Leaves the URI loop at the first non-null chain, so later URIs are never
                    // contacted.
                    break;
                }
                else
                    CertificateActivatorLogger.Debug(
                CertificateActivator.COMPONENT_NAME,
                "Error getting certificate for the URI" + uri + " for " + retryCount + "time(s) ");
            }

            //If GetCertificate is success, write the certificate into the repo
            if (certificates != null)
            {
                // copy each certificate in the cert array to a new stream
                // populate an X509Certificate struct from the copied array

                X509Certificate cert = null;
                // The array keeps the order returned by the service, and each entry's raw
                // certificate bytes become one X509Certificate.
                X509Certificate[] certList = new X509Certificate[certificates.Length];
                for (int i = 0; i < certificates.Length; i++)
                {
                    cert =
                                new X509Certificate(certificates[i].CertificateData);
                    certList[i] = cert;
                }

                //Delete all the serevr.* files from the remint-repo.  It may contain the files published from activation bundle and they need to be replaced by latest.
                string[] filesList = Directory.GetFiles(CertificateConstants.REMINT_REPO, "server.*");
                foreach (string file in filesList)
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Deleting " + file);
                    File.Delete(file);
                }
                CertificateUtil.WriteCertsToFile(certList, Path.Combine(CertificateConstants.REMINT_REPO, "server.cer"));
            }
        }

        /// <summary>
        /// Copies the validated file paths and the keystore settings into one settings object. The
        /// keystore path is redirected to its staged name, for example keystore+TEMP_FILE_EXT in
        /// the staging directory. ActivateNewCertFiles later moves it over the live path.
        /// </summary>
        private void CreateSecurityFiles(ActivationData data)
        {
            ExternalSatelliteCertActivationHelper helper = new ExternalSatelliteCertActivationHelper();

            ExternalKeyPairSettings settings = new ExternalKeyPairSettings();
            settings.PrivateKeyFile = data.PrivateKeyFile;
            settings.ServerCertFile = data.ServerCertFile;
            settings.CACertFile = data.CaCertFile;
            settings.CreateNewKeyStore = data.CreateNewKeyStore;

            string jettyBase = Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid);
            string jettyKeyStore = new FileInfo(data.JettyConfigInfo.KeyStorePath).Name + CertificateConstants.TEMP_FILE_EXT;
            settings.KeyStorePath = Path.Combine(jettyBase, jettyKeyStore);
            settings.KeyStorePass = data.JettyConfigInfo.KeyStorePass;
            settings.KeyPass = data.JettyConfigInfo.KeyPass;
            settings.KeyAlias = data.JettyConfigInfo.KeyAlias;

            helper.GenerateSecurityFiles(settings);
        }

        ///<Summary>
        /// Clean up all old cert files 
        ///</Summary>
        public bool Cleanup()
        {
            // Deletes every file in the staging directory, including markers, backups and staged
            // copies, but keeps the directory. Each failed delete is logged and skipped, and the
            // method always returns true.
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "AuthSatelliteCertActivator: Cleaning up old certificate files");
            string securityKeyStorageDir = Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid);
            if (Directory.Exists(securityKeyStorageDir))
            {
                string[] files = Directory.GetFiles(securityKeyStorageDir);
                foreach (string file in files)
                {
                    try
                    {
                        if (File.Exists(file))
                        {
                            // The read-only attribute is cleared first because File.Delete throws
                            // on read-only files.
                            File.SetAttributes(file, FileAttributes.Normal);
                            File.Delete(file);
                        }
                    }
                    catch (Exception e)
                    {
                        CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Unable to delete : " + file + ". Exception : " + e.Message);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Stops the services, removes the completion marker, restores backups, and for a new
        /// external keystore deletes the staged copies. Any file failure becomes ERROR_ROLLBACK,
        /// and restores already done are kept.
        /// </summary>
        public bool Rollback(ActivationData data)
        {
            CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Rolling back the files...");
            try
            {
                // A service that fails to stop is only logged, and the rollback continues with the
                // files.
                CertificateActivator.StopService(CertificateConstants.ZMD_SERVICE);
            }
            catch (Exception e)
            {
                CertificateActivatorLogger.Error(CertificateActivator.COMPONENT_NAME, "Exception occurred while stopping the Agent(ZMD) service -" + e.ToString());
            }
            try
            {
                CertificateActivator.StopService(CertificateConstants.JETTY_SERVICE_SHORT_NAME);
            }
            catch (Exception e)
            {
                CertificateActivatorLogger.Error(CertificateActivator.COMPONENT_NAME, "Exception occurred while stopping the Auth(Jetty) service -" + e.ToString());
            }
            bool result = true;
            try
            {
                string secBaseDirPath = Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid);
                string partialActivationDoneMarkerPath = Path.Combine(secBaseDirPath, CertificateActivatorConstants.PARTIAL_ACTIVATION_COMPLETED);
                if (File.Exists(partialActivationDoneMarkerPath))
                {
                    // Removing the marker lets a later Activate run every step again.
                    File.Delete(partialActivationDoneMarkerPath);
                    CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Deleted  " + partialActivationDoneMarkerPath + "...");
                }

                // For each file, the .SWITCHOVER_FILE_EXT backup is restored if it exists. The
                // current file is pushed back to the temp name first, so the new copy is not lost.
                // A file without a backup counts as new only once the files were renamed.
                foreach (string origFileName in FilesToSwitchOver)
                {
                    FileInfo origFileInfo = new FileInfo(origFileName);
                    String certFile = origFileInfo.Name;
                    String oldFileName = Path.Combine(secBaseDirPath, certFile + CertificateConstants.SWITCHOVER_FILE_EXT);
                    String newFileName = Path.Combine(secBaseDirPath, certFile + CertificateConstants.TEMP_FILE_EXT);

                    // For example, after a full swap the live file holds the new copy and the
                    // backup holds the old one. The new copy goes back to its staged name, and the
                    // backup returns to the live path.
                    if (File.Exists(oldFileName))
                    {
                        if (File.Exists(origFileName))
                        {
                            File.Move(origFileName, newFileName);
                            CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Renamed " + origFileName + " to " + newFileName + "...");
                        }
                        File.Move(oldFileName, origFileName);
                        CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Renamed " + oldFileName + " to " + origFileName + "...");
                    }
                    else if (certificateFilesRenamed && !File.Exists(newFileName) && File.Exists(origFileName))
                    {
                        File.Move(origFileName, newFileName);
                        CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Renamed " + origFileName + " to " + newFileName + "...");
                    }
                }
                // For an external CA with a newly created keystore, the staged copies came from
                // CreateSecurityFiles and are deleted. File.Delete does not throw when a copy is
                // already absent.
                if (CertificateActivatorConstants.CA_TYPE_EXTERNAL.Equals(data.CaType, StringComparison.OrdinalIgnoreCase) && data.CreateNewKeyStore)
                {
                    CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Deleting future files created as part of activation..");
                    foreach (string origFileName in FilesToSwitchOver)
                    {
                        FileInfo origFileInfo = new FileInfo(origFileName);
                        String newFileName = Path.Combine(secBaseDirPath, origFileInfo.Name + CertificateConstants.TEMP_FILE_EXT);
                        File.Delete(newFileName);
                        CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Deleted  " + newFileName + "...");
                    }
                }

                result = true;
            }
            catch (Exception ex)
            {
                CertificateActivatorLogger.Error(CertificateActivator.COMPONENT_NAME, "Error during rollback: " + ex.StackTrace);
                // Only the stack trace is logged, and callers see just the ERROR_ROLLBACK code.
                throw new CertificateActivatorException(CertificateActivatorException.ERROR_ROLLBACK);
            }
            return result;
        }

        /// <summary>
        /// Creates or overwrites the marker file with a single line. Any write error becomes a
        /// CertificateActivatorException, which makes Activate roll back.
        /// </summary>
        private void MarkExternalCertRegistered()
        {
            StreamWriter sw = null;
            string externalRemintInProgressFilePath = Path.Combine(Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid), CertificateActivatorConstants.EXTERNAL_REMINT_IN_PROGRESS);
            try
            {
                sw = new StreamWriter(externalRemintInProgressFilePath);
                sw.WriteLine("EXTERNAL_CERT_REGISTERED=true");
            }
            catch (Exception ex)
            {
                CertificateActivatorLogger.Error(CertificateActivator.COMPONENT_NAME, "Exception during MarkExternalCertRegistered...." + ex.Message);
                throw new CertificateActivatorException("Error writing to " + externalRemintInProgressFilePath + ", exception: " + ex.Message);
            }
            finally
            {
                // Closing in finally releases the file even when the write fails.
                if (sw != null) sw.Close();
            }
        }

        /// <summary>
        /// Reads only the first line of the marker file. The flag is set when that line names
        /// EXTERNAL_CERT_REGISTERED and the text after the first '=' parses as a boolean, so
        /// EXTERNAL_CERT_REGISTERED=true sets it. A false value leaves it unchanged.
        /// </summary>
        private void ReadExternalRemintInProgress()
        {
            StreamReader sr = null;
            string externalRemintInProgressFilePath = Path.Combine(Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid),
                CertificateActivatorConstants.EXTERNAL_REMINT_IN_PROGRESS);
            try
            {
                if (File.Exists(externalRemintInProgressFilePath))
                {
                    sr = new StreamReader(externalRemintInProgressFilePath);
                    string line = sr.ReadLine();
                    // Boolean.Parse ignores case and surrounding spaces. A line without '=' passes
                    // the whole line to Parse, which throws; that error is rethrown below and
                    // fails Validate.
                    if (line != null && line.Contains("EXTERNAL_CERT_REGISTERED") && Boolean.Parse(line.Substring(line.IndexOf("=") + 1)))
                    {
                        isExternalCertRegisteredMarked = true;
                    }
                }
            }
            catch (Exception ex)
            {
                CertificateActivatorLogger.Error(CertificateActivator.COMPONENT_NAME, "Exception during ReadExternalRemintInProgress...." + ex.Message);
                throw new CertificateActivatorException("Error reading " + externalRemintInProgressFilePath + ", exception: " + ex.Message);
            }
            finally
            {
                if (sr != null) sr.Close();
            }
        }

        /// <summary>
        /// The flag is set before any move, so Rollback also covers a swap that stopped partway.
        /// </summary>
        public void RenameCertificateFiles()
        {
            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Renaming certificate files");
            certificateFilesRenamed = true;
            BackUpExistingCertFiles();
            ActivateNewCertFiles();
        }

        /// <summary>
        /// Moves each staged copy over its live path. The first missing staged file stops the loop
        /// with ERROR_CERT_FILE_RENAME_TO_ORIG_FAILED, and moves already done are left for
        /// Rollback.
        /// </summary>
        private void ActivateNewCertFiles()
        {
            try
            {
                string jettyBase = Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid);
                string newFileName = null;
                foreach (string origFileName in FilesToSwitchOver)
                {
                    FileInfo origFileInfo = new FileInfo(origFileName);
                    String certFile = origFileInfo.Name;
                    newFileName = Path.Combine(jettyBase, certFile + CertificateConstants.TEMP_FILE_EXT);

                    RenameFile(newFileName, origFileName);
                }
            }
            catch (Exception ex)
            {
                throw new CertificateActivatorException(CertificateActivatorException.ERROR_CERT_FILE_RENAME_TO_ORIG_FAILED, ex.ToString());
            }
        }

        /// <summary>
        /// Moves each live file to its backup name. A live file that does not exist is logged and
        /// skipped, so files new to this install get no backup. Any other error stops the loop with
        /// ERROR_CERT_FILE_RENAME_TO_OLD_FAILED.
        /// </summary>
        private void BackUpExistingCertFiles()
        {
            string jettyBase = Path.Combine(Path.Combine(BuildConfig.CONF_DIR, "security"), ArgumentParser.UpdateGuid);
            string oldFileName = null;
            foreach (string origFileName in FilesToSwitchOver)
            {
                try
                {
                    FileInfo origFileInfo = new FileInfo(origFileName);
                    String certFile = origFileInfo.Name;
                    oldFileName = Path.Combine(jettyBase, certFile + CertificateConstants.SWITCHOVER_FILE_EXT);

                    RenameFile(origFileName, oldFileName);
                }
                catch (CertificateActivatorException e)
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Failed to rename file " + origFileName + ", exception: " + e.Message + ", continuing...");
                }
                catch (Exception ex)
                {
                    throw new CertificateActivatorException(CertificateActivatorException.ERROR_CERT_FILE_RENAME_TO_OLD_FAILED, ex.ToString());
                }
            }
        }

        /// <summary>
        /// A missing source raises ERROR_CERT_FILE_NOT_FOUND, which BackUpExistingCertFiles treats
        /// as skippable. File.Move also throws when the target already exists, so a leftover backup
        /// or live file from an earlier run makes the rename fail.
        /// </summary>
        private void RenameFile(string oldFileName, string newFileName)
        {
            if (File.Exists(oldFileName))
            {
                File.Move(oldFileName, newFileName);
                CertificateActivatorLogger.Info(CertificateActivator.COMPONENT_NAME, "Renamed " + oldFileName + " to " + newFileName + " ...");
            }
            else
            {
                throw new CertificateActivatorException(CertificateActivatorException.ERROR_CERT_FILE_NOT_FOUND, "Cert file missing: " + oldFileName);
            }
        }

        ///<Summary>
        /// Call the Jetty web service SWITCH CERTIFICATE to stage datetime in DB so Auth accept new cert 
        ///</Summary>
        public void SwitchCertificateInDB()
        {
            // create a delegate for server certificate validation
            ServicePointManager.ServerCertificateValidationCallback =
                new RemoteCertificateValidationCallback(CertManager.ValidateServerCertificate);
            // check whether we have atleast one Jetty Server availability
            if (ArgumentParser.ServerURI == null || ArgumentParser.ServerURI.Count == 0)
            {
                // Unlike UpdateCertificateOpStatus, having no URIs is an error here, so Activate
                // rolls back.
                throw new CertificateActivatorException(CertificateActivatorException.ERROR_UPDATING_CERTIFICATE_IN_DB, "No server URIs available!");
            }

            bool result = false;
            // URIs are tried in order until one returns true. An exception counts as false, and
            // the loop moves on to the next URI.
            foreach (string uri in ArgumentParser.ServerURI)
            {
                try
                {
                    string uriFound = ServiceUtil.GetCAServiceURI(uri);
                    CertificateActivatorLogger.Debug(
                        CertificateActivator.COMPONENT_NAME,
                        "Calling ActivateCertificate on URI: " + uriFound);

                    // Result is true once any server URI accepts the ActivateCertificate call
                    result = CertificateUtil.ActivateCertificate(uriFound, ArgumentParser.HttpProxy);

                    CertificateActivatorLogger.DebugAlways(
                        CertificateActivator.COMPONENT_NAME, "Certificate Activation Status:" + result);
                }
                catch (Exception e)
                {
                    CertificateActivatorLogger.DebugAlways(CertificateActivator.COMPONENT_NAME, "Web service call ActivateCertificate failed for uri: " + uri + ". Exception: " + e.Message);
                    result = false;
                }
                if (result)
                {
                    break;
                }
            }
            if (result == false)
            {
                // Reached only when every URI failed or returned false. Activate catches this and
                // rolls back the file swap.
                throw new CertificateActivatorException(CertificateActivatorException.ERROR_UPDATING_CERTIFICATE_IN_DB, "Failed to update the certificate through web service call");
            }
        }

        ///<Summary>
        /// Update the certificate operation status in DB through the web service 
        ///</Summary>
        public void UpdateCertificateOpStatus(CertificateOpStatus status)
        {
            // create a delegate for server certificate validation
            ServicePointManager.ServerCertificateValidationCallback =
                new RemoteCertificateValidationCallback(CertManager.ValidateServerCertificate);

            // check whether we have atleast one Jetty Server availability
            if (ArgumentParser.ServerURI == null || ArgumentParser.ServerURI.Count == 0)
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "No server URIs available!");
                return;
            }

            // -1 means no call has returned yet, and 0 means success. A call that throws leaves
            // the previous value in place, because result is not reset in the catch.
            int result = -1;
            foreach (string uri in ArgumentParser.ServerURI)
            {
                try
                {
                    string uriFound = ServiceUtil.GetCAServiceURI(uri);
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "updating certificate operation status in db using URI: " + uriFound);
                    result = CertificateUtil.UpdateCertificateOpStatus(uriFound, status, ArgumentParser.HttpProxy);
                }
                catch (Exception e)
                {
                    CertificateActivatorLogger.DebugAlways(
                        CertificateActivator.COMPONENT_NAME,
                        "Web service call UpdateCertificateOpStatus failed for uri: " + uri + ". Exception: " + e.ToString());
                }
                // Only a return value of exactly 0 stops the loop; any other value moves on to the
                // next URI.
                if (result == 0)
                {
                    CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Successfully updated certificate operation status in db..");
                    break;
                }
            }

            // The failure is only logged, and only when no call ever returned. If the last value
            // was some other non-zero result, nothing is logged, and the method never throws for a
            // failed update.
            if (result == -1)
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Failed to update the certificate op status in db...");
            }
        }
    }
}
