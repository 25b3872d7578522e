/*
 * Records an update status in a local log line and, on request, on a remote update service.
 * setStatus joins the message parameters and formats one bracketed line with GetLogMessage. It
 * appends that line to a per-update log file, or writes it to the console if the path is null.
 * When sendToServer is set, it then calls the SOAP status service over HTTPS on each configured
 * server URI, with retries. The whole sequence runs under one static lock, and the server list,
 * update GUID and proxy come from ArgumentParser.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

using Novell.Talsario.Resolver;
using Novell.Talsario.SystemUpdate;
using Novell.Talsario.SystemUpdate.Utils;
using Novell.Talsario.SystemUpdate.VO.V1;
using Novell.Talsario.SystemUpdateService.Wsdl;

namespace Novell.Talsario.CertificateActivator
{
    class StatusSender
    {
        /// <summary>
        /// Held for all of setStatus, including retries and sleeps, so a slow or unreachable server
        /// also blocks every other caller of setStatus.
        /// </summary>
        private static object mutex = new Object();

        /// <summary>
        /// Each log field is wrapped in square brackets, so brackets inside the parameters would
        /// blur field boundaries; "a[1]" becomes "a(1)". Null is returned unchanged.
        /// </summary>
        private static string replaceBrackets(string str)
        {
            if (str != null)
            {
                str = str.Replace("[", "(");
                str = str.Replace("]", ")");
            }
            return str;
        }
        /// <summary>
        /// The check is case-sensitive. Null or blank gives INFO, exactly "DEBUG" gives DEBUG, and
        /// any status containing "ERROR", such as "INSTALL_ERROR", gives ERROR. Anything else is
        /// INFO.
        /// </summary>
        private static string GetLogLevelForStatus(String status) 
        {
            if (status == null || status.Trim().Length == 0)
            {
                return "INFO";
            }

            if ("DEBUG".Equals(status))
            {
                return "DEBUG";
            }

            if (status.IndexOf("ERROR") > -1)
            {
                return "ERROR";
            }
            return "INFO";
        }

        /// <summary>
        /// Builds thirteen positional fields, each as "[value] ", so readers that split on position
        /// depend on this order. Some slots hold values other than their label suggests: the
        /// process id goes under THREAD_ID, status under TIER_NAME and the parameters under
        /// TIER_SERVER. Empty slots still appear as "[] ".
        /// </summary>
        public static String GetLogMessage(String status, String messageKey, String mesParams)
        {
            System.Text.StringBuilder logMessage = new System.Text.StringBuilder();
            // Local time, formatted as 24-hour time with milliseconds.
            DateTime now = DateTime.Now;

            //LEVEL
            logMessage.Append("[" + StatusSender.GetLogLevelForStatus(status) + "] ");
            //TIMESTAMP
            logMessage.Append("[" + now.ToString("MM/dd/yyyy HH:mm:ss.fff") + "] ");
            //THREAD_ID
            logMessage.Append("[" + System.Diagnostics.Process.GetCurrentProcess().Id.ToString() + "] ");
            //FILE_NAME
            logMessage.Append("[" + System.Diagnostics.Process.GetCurrentProcess().ProcessName.ToString() + "] ");
            //LINE_NUMBER
            logMessage.Append("[" + "" + "] ");
            //USERNAME
            logMessage.Append("[" + System.Environment.UserName + "] ");
            //COMPONENT_NAME
            logMessage.Append("[" + "SystemUpdate" + "] ");
            //MESSAGE
            logMessage.Append("[" + messageKey + "] ");
            //TIER_NAME
            logMessage.Append("[" + status + "] ");
            //TIER_SERVER
            logMessage.Append("[" + mesParams + "] ");
            //CLIENT_IP
            logMessage.Append("[" + "" + "] ");
            //TXN_ID
            logMessage.Append("[" + "" + "] ");
            //PRODUCT_NAME
            logMessage.Append("[" + "TalsaRio" + "] ");

            string str = logMessage.ToString();
            return str;
        }
        public static void setStatus(String status, String messageKey, String[] messageParams, bool sendToServer)
        {

            lock (mutex)
            {
                // Stays "" when the parameter array is null or empty.
                string mesParams = "";
                if (messageParams != null && messageParams.Length > 0)
                {
                    StringBuilder param = new StringBuilder();
                    foreach (String s in messageParams)
                    {
                        param.Append("," + s);
                    }
                    // The loop puts a comma before every element, so ["a","b"] yields ",a,b", and
                    // dropping the first character gives "a,b".
                    mesParams = param.ToString().Substring(1);
                    mesParams = replaceBrackets(mesParams);
                }

                //Status to the log file
                try
                {
                    string logMessage = GetLogMessage(status, messageKey, mesParams);

                    // Resolves to LOG_DIR/system-update/<UpdateGuid>/system-update.log. Any
                    // exception while writing, for example from a missing directory, is swallowed
                    // by the empty catch so that sending to the server still runs.
                    String filePath = GetLogFileName();
                    if (filePath != null)
                    {
                        // FileMode.Append creates the file if it is absent but not its folders.
                        // FileShare.ReadWrite lets other writers and readers keep the log open at
                        // the same time.
                        StreamWriter wrtr = new StreamWriter(new FileStream(filePath,
                        FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                        wrtr.WriteLine(logMessage);
                        wrtr.Close();
                    }
                    else
                    {
                        System.Console.WriteLine(logMessage);
                    }
                }
                catch (Exception) { }

                //Send the status to the SUS
                if (sendToServer)
                {
                    // This callback is process-wide, so it applies to every HTTPS request the
                    // process makes, not just these calls.
                    System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(CertManager.ValidateServerCertificate);
                    

                    // Returning here also releases the lock; the local log line has already been
                    // written.
                    if (ArgumentParser.ServerURI == null || ArgumentParser.ServerURI.Count == 0)
                    {
                        CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "No server URIs avalaiable, unable to send status to server");
                        return;
                    }

                    // Makes up to three passes over all URIs and stops a pass at the first
                    // success. Each failure sleeps numOfTimesTried × 10 seconds. With two URIs
                    // that always fail, that is 2 × (10 + 20 + 30) = 120 seconds asleep while
                    // holding the lock. After three failed passes the method returns without
                    // throwing.
                    int numOfTimesTried = 0;
                    bool entryFound = false;
                    while (numOfTimesTried < 3)
                    {
                        numOfTimesTried++;
                        foreach (String uri in ArgumentParser.ServerURI)
                        {
                            try
                            {

                                String fullURI = GetSUServiceURI(uri);
                                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Calling DeviceUpdateStatusRequest on URI: " + fullURI);
                                UpdateSUStatus(fullURI, status, messageKey, mesParams);
                                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Updated SU Status to  " + status);
                                entryFound = true;
                                break;
                            }
                            catch (Exception e)
                            {
                                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Failed to update SU status using URI: " + uri + ". Error: " + e.Message);
                                CertificateActivatorLogger.Debug (CertificateActivator.COMPONENT_NAME, "sleeping for : " + (numOfTimesTried * 10) + " secs before trying again...");
                                System.Threading.Thread.Sleep(numOfTimesTried * 10000);
                                
                            }
                        }
                        if (entryFound)
                        {
                            CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Successfully updated the SU status...");
                            break;
                        }
                        CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Unable to update the SU status, number of times tried already: " + numOfTimesTried);
                    }
                }
           }
        }

        /// <summary>
        /// Throws CertificateActivatorException on any failure, and setStatus treats that as a
        /// signal to try the next URI. A Result of "0" counts as success.
        /// </summary>
        private static void UpdateSUStatus(String uri, String status, String messageKey, String mesParams)
        {            
            SystemUpdateServiceService suProxy = (SystemUpdateServiceService) SoapUtil.CreateProxy(uri,typeof(SystemUpdateServiceService), ArgumentParser.HttpProxy);

            DeviceUpdateStatusRequest suReq = new DeviceUpdateStatusRequest();
            suReq.DeviceUID = SharedUtilities.GetDeviceGuid();
            suReq.UpdateUID = ArgumentParser.UpdateGuid;    
            suReq.Status = status;
            suReq.StatusMessageKey = messageKey;
            suReq.StatusMessageParams = mesParams;
            
            try
            {
                DeviceUpdateStatusResponse suResp = suProxy.setDeviceUpdateStatus(suReq);
                if (!"0".Equals(suResp.Result))
                {
                    // A non-zero Result is tolerated only for the AWAITING_PERMISSION and
                    // PERMISSION_GRANTED statuses.
                    if (!status.Equals(UpdateStatus.AWAITING_PERMISSION.ToString()) && !status.Equals(UpdateStatus.PERMISSION_GRANTED.ToString())) {
                        CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "There was an unknown error updating the status on the server. (" + suResp.Result + ")");
                        // The catch below also catches this exception and wraps it again, so
                        // callers always receive the "error: ..." form of the message.
                        throw new CertificateActivatorException(CertificateActivatorException.ERROR_FAILED_TO_UPDATE_STATUS, "Failed to update SU status");
                    }                
                }
            }
            catch (Exception ex)
            {
                CertificateActivatorLogger.Debug(CertificateActivator.COMPONENT_NAME, "Unable to update status with server.  This status will be saved and reported later. Exception : " + ex.Message);
                throw new CertificateActivatorException(CertificateActivatorException.ERROR_FAILED_TO_UPDATE_STATUS, "Failed to update SU status, error: " + ex.Message);
            }

        }

        private static String GetLogFileName() {
            string logFolderName = Path.Combine(BuildConfig.LOG_DIR, "system-update");
            string subdir = Path.Combine(logFolderName, ArgumentParser.UpdateGuid);
            return Path.Combine(subdir, "system-update.log");
        }
        private static String GetSUServiceURI(String baseURI)
        {
            return "https" + "://" + baseURI + "/" + "talsario-systemupdate" + "/";
        }

    }

}
