using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

using Novell.Talsario.Resolver;

namespace Novell.Talsario.SystemUpdate.ZenUpdater
{
	public class NewZoneRegistration
	{
		//consts for caSubject
		private const string CACertNameKeyValue = "CASubject";
		//registry locations
		private const string RegLoc_32bit = @"HKEY_LOCAL_MACHINE\SOFTWARE\Novell\ZCM";
		private const string RegLoc_64bit = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Novell\ZCM";
		
		/// <summary>
		/// Joins the device to a new zone from a directory holding "initial-web-service" and
		/// "ca.cert". Nothing is written unless the device has no web service file yet and both
		/// input files exist. Every failure is logged and swallowed, so callers get no error back.
		/// </summary>
		public static void AddNewZoneCerts(string newZoneCertsDir)
		{
			FileInfo currentTrustedRoot = new FileInfo(BuildConfig.INITIAL_WEB_SERVICE_FILE);
			if (currentTrustedRoot.Exists)
			{
				ZENUpdater.debugMessage("Device already registered since " + currentTrustedRoot.FullName + " already exists. Cannot add new zone information.");
				return;
			}

			FileInfo newTrustedRoot = new FileInfo(Path.Combine(newZoneCertsDir, "initial-web-service"));
			if (!newTrustedRoot.Exists)
			{
				ZENUpdater.debugMessage(String.Format("New initial-web-service file could not be located at {0}. Cannot add new zone information.", newTrustedRoot.FullName));
				return;
			}

			FileInfo newCACert = new FileInfo(Path.Combine(newZoneCertsDir, "ca.cert"));
			if (!newCACert.Exists)
			{
				ZENUpdater.debugMessage(String.Format("New CA certificate file could not be located at {0}. Cannot add new zone information.", newCACert.FullName));
				return;
			}

			// Steps run in order and are not rolled back. The certificate is loaded before the
			// copy, so one that cannot be loaded leaves the device unregistered for a later call.
			try
			{
				X509Certificate newCA = new X509Certificate(newCACert.FullName);

				//copy over the initial web service file
				File.Copy(newTrustedRoot.FullName, currentTrustedRoot.FullName);

				//let's add the new CA cert subject to the registry
				// A registry failure is logged inside the callee and does not stop the store
				// install below.
				AddCACertNameToRegistry(newCA);

				//add the new ca cert to the machine root store
				AddCertToMachineStore(newCA);
			}
			catch (Exception e)
			{
				ZENUpdater.debugMessage("Exception adding new zone information. Message = " + e.Message);
				return;
			}
		}

		/// <summary>
		/// Writes the certificate's subject name under the ZCM key as a string value. Exceptions
		/// are logged and swallowed.
		/// </summary>
		public static void AddCACertNameToRegistry(X509Certificate cert)
		{
			try
			{
				// This checks pointer size, so it reflects the running process rather than the OS.
				// A 64-bit process writes the Wow6432Node path directly.
				if (Is64BitOperatingSystem())
				{
					Registry.SetValue(RegLoc_64bit, CACertNameKeyValue, cert.GetName(), RegistryValueKind.String);
				}
				else
				{
					Registry.SetValue(RegLoc_32bit, CACertNameKeyValue, cert.GetName(), RegistryValueKind.String);
				}
			}
			catch (Exception e)
			{
				ZENUpdater.debugMessage("Exception adding CASubject. Message = " + e.Message);
				return;
			}
		}

		/// <summary>
		/// Returns true only when IntPtr is 8 bytes, meaning the current process is 64-bit. A
		/// 32-bit process on a 64-bit OS returns false.
		/// </summary>
		public static Boolean Is64BitOperatingSystem()
		{
			if (IntPtr.Size == 8)
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		// Add the given certificate to LocalMachine->Root (Trusted Root Certification Authorities
		//    without UI.
		public static void AddCertToMachineStore(X509Certificate cert)
		{
			X509Store x509Store = null;
			try
			{
				// Get the store
				x509Store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
				// Open the store so that we can add to it
				x509Store.Open(OpenFlags.ReadWrite);

				// The store's Add method needs an X509Certificate2, so the incoming certificate is
				// wrapped.
				X509Certificate2 certificate = new X509Certificate2(cert);
				// Add the certificates
				x509Store.Add(certificate);
			}
			catch (Exception e)
			{
				ZENUpdater.debugMessage("Failed to add root cert to trusted root store. message = " + e.Message);
			}
			finally
			{
				// close the store
				if (x509Store != null)
				{
					// Close runs even if Open or Add throws, so the store handle is always
					// released.
					x509Store.Close();
				}
			}
		}
	}
}
