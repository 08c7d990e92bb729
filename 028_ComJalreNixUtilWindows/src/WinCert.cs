using System;
using System.IO;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;

using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Util.Windows
{
	/// <summary>
	/// Certificate/cert store helper functions
	/// </summary>
	public class WinCert
	{
		/// <summary>
		/// Unless SHIM is running as LocalSystem account, the application
		/// tries to read the certificate from the user''s certificate store.
		/// As a LocalSystem account it tries to read it from the local computer's
		/// certificate store.
		/// </summary>
		/// <param name="thumbPrint">thumbprint of the certificate to look up</param>
		/// <returns>the certificate found, or null</returns>
		public static X509Certificate2 GetAppOnlyCertificate(String thumbPrint)
		{
			// The store follows the process identity: LocalSystem reads the machine store and
			// every other account reads the current user's store.
			StoreLocation storeLocation = StoreLocation.CurrentUser;
			// if running as LocalSystem then retrieve cert from LocalMachine store
			if (IsLocalSystem())
				storeLocation = StoreLocation.LocalMachine;

			X509Certificate2 cert = null;
			using (X509Store store = new X509Store(StoreName.My, storeLocation))
			{
				store.Open(OpenFlags.ReadOnly);
				// The false argument means certificates are returned even if they fail chain
				// validation. If several match, the first one is used.
				X509Certificate2Collection certCol = store.Certificates.Find(X509FindType.FindByThumbprint,
					thumbPrint, false);
				if (certCol.Count > 0)
					cert = certCol[0];
				store.Close();
				return cert;
			}
		}

		/// <summary>
		/// Get private key certificate from file. The file path must be full qualified.
		/// </summary>
		/// <param name="certFilePath"></param>
		/// <param name="certPassword"></param>
		/// <returns></returns>
		public static X509Certificate2 GetCertFromPfx(string certFilePath, string certPassword = "")
		{
			X509Certificate2 cert = null;
			// A missing file gives null rather than an exception. A file that exists but cannot be
			// read still throws from Import.
			if (File.Exists(certFilePath))
			{
				X509Certificate2Collection col = new X509Certificate2Collection();
				// An empty or null password imports without one, so both count as no password.
				if (String.IsNullOrEmpty(certPassword))
				{
					col.Import(certFilePath);
				}
				else
				{
					col.Import(certFilePath, certPassword, X509KeyStorageFlags.DefaultKeySet);
				}
				if (col.Count > 0)
				{
					cert = col[0];
					foreach (X509Certificate2 c in col)
					{
						if (c.HasPrivateKey)
						{
							cert = c;
							break;
						}
					}
				}
			}
			return cert;
		}

		/// <summary>
		/// Current process running as LocalSystem?
		/// </summary>
		/// <returns></returns>
		private static bool IsLocalSystem()
		{
			WindowsIdentity id = WindowsIdentity.GetCurrent();
			SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
			// The check needs both IsSystem and a SID equal to the well-known LocalSystem SID.
			if ((id.IsSystem) && (id.User == sid))
				return true;
			else
				return false;
		}
	}
}
