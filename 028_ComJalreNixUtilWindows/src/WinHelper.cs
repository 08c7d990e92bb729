using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text;

using Microsoft.Win32;

using Com.JalreNix.Util.INI;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using System.Linq;

namespace Com.JalreNix.Util.Windows
{
	/// <summary>
	/// Windows platform specific helpers.
	/// </summary>
	public static class WinHelper
	{
		/// <summary>
		/// Running as 64-bit process?
		/// </summary>
		/// <returns></returns>
		public static bool Is64BitProcess()
		{
			// The pointer size is 8 bytes only in a 64-bit process.
			return IntPtr.Size == 8;
		}
		/// <summary>
		/// WinHelp::GetProcessBitness
		/// </summary>
		/// <returns></returns>
		public static String GetProcessBitness()
		{
			return Is64BitProcess() ? "64-bit process" : "32-bit process";
		}

		private static WindowsIdentity GetCurrentIdentity()
		{
			try
			{
				// An error is logged and gives null, so GetCurrentIdentityName can fall back to
				// its default value.
				return WindowsIdentity.GetCurrent();
			}
			catch (Exception ex)
			{
				Log.JobO.ErrorFormat(ex, "Failed to retrieve current process WindowsIdentity");
			}
			return null;
		}
		/// <summary>
		/// WinHelper::GetCurrentIdentity().Name or default return value.
		/// </summary>
		/// <returns></returns>
		public static String GetCurrentIdentityName(String defValue = "")
		{
			WindowsIdentity identity = GetCurrentIdentity();
			return identity != null ? identity.Name : defValue;
		}

		/// <summary>
		/// Returns String compatible to GetCurrentIdentityName() *or* the
		/// exception message that was encountered upon trying to retrieve the WindowsIdentity.
		/// </summary>
		/// <returns></returns>
		public static String GetCurrentIdentityNameDbg()
		{
			try
			{
				return WindowsIdentity.GetCurrent().Name;
			}
			catch (Exception ex)
			{
				Log.JobO.ErrorFormat(ex, "Failed to retrieve current process WindowsIdentity");
				// The caller gets the exception text in place of a name, so the result cannot tell
				// a name from an error.
				return ILog.GetInnerExceptionsString(ex, "", "", false, false);
			}
		}

		/// <summary>
		/// Check if the current process runs with elevated (administrative) privileges.
		/// </summary>
		public static bool IsElevated()
		{
			// This call is not wrapped in a try block, so a failure to read the identity throws to
			// the caller.
			return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
		}

		/// <summary>
		/// Create error, success and infromation level console output based
		/// Console::Out. of NorsaNia CLI applications. Limited in use for console APP only 
		/// as Console::Out -- by default -- will only output text in error colors to the
		/// attached console output stream and error text to the output-redirected stream.
		/// </summary>
		/// <returns></returns>
		public static RuntimeCallbacks GetConsoleOutFeedback()
		{
		   return RuntimeCallbacks.CreateCallbacks(ErrConsoleOut, SuccConsoleOut, InfoConsoleOut);
		}

		/// <summary>
		/// Create an INI-file detached from file system.
		/// 
		/// P.S. The StreamReader requires its encoding settings.
		/// </summary>
		/// <param name="inifile"></param>
		public static INIFile CreateINIFromFile(String inifile, char comment = '#')
		{
			using (StreamReader sr = new StreamReader(inifile, Encoding.UTF8))
			{
				// The reader is disposed when the method returns, so INIFile must read everything
				// it needs while it is being constructed.
				INIFile file = new INIFile(sr, inifile, comment);
				return file;
			}
		}

		/// <summary>
		/// Read environment key from assigned registry path&key.
		/// 
		/// e.g. SOFTWARE/NorsaNia Framework/AppConfig
		/// </summary>
		/// <param name="regpath"></param>
		/// <param name="regkey"></param>
		/// <returns></returns>
		public static string ReadAppConfigPathFromRegistry(string regpath, string regkey)
		{
			// The machine hive wins. The user hive is read only when the key or value is absent
			// there. If neither has it, the result is an empty string, not null.
			using (RegistryKey regHKLM = Registry.LocalMachine.OpenSubKey(regpath))
			{
				if (regHKLM != null)
				{
					object value = regHKLM.GetValue(regkey);
					if (value != null)
					{
						return Convert.ToString(value);
					}
				}
			}
			using (RegistryKey regH = Registry.CurrentUser.OpenSubKey(regpath))
			{
				if (regH != null)
				{
					object value = regH.GetValue(regkey);
					if (value != null)
					{
						return Convert.ToString(value);
					}
				}
			}
			return String.Empty;
		}

		/// <summary>
		/// Retrieve the System.Version as declared in the entry assembly
		/// </summary>
		public static Version GetVersion(bool orAssembly = true)
		{
			String vs = null;
			Assembly asm = Assembly.GetEntryAssembly();
			if (asm != null)
			{
				// The file version comes first. The assembly attribute is the fallback, and
				// FirstOrDefault gives null when there is no attribute, so then the Version read
				// throws.
				vs = FileVersionInfo.GetVersionInfo(asm.Location).FileVersion;
				if (String.IsNullOrEmpty(vs))
				{
					vs = ((AssemblyFileVersionAttribute)asm.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true).FirstOrDefault()).Version;
				}
			}
			// A string with a space, such as "1.2.3 beta", is not parsed; it falls through to the
			// executing assembly's version or null.
			if (!String.IsNullOrEmpty(vs) && !vs.Contains(' '))	// filter "qualifier" postfixes
			{
				try 
				{
					return new Version(vs);
				}
				catch (FormatException ex)
				{
					Log.Util.WarnFormat(ex, "FormatException parsing version string '{0}'", vs);
				}
				catch (Exception ex)
				{
					Log.Util.WarnFormat(ex, "Exception parsing version string '{0}'", vs);
				}
			}
			// Parse failures are logged, not thrown, and fall through to the same fallback.
			return orAssembly ? Assembly.GetExecutingAssembly().GetName().Version : null;
		}

		/// <summary>
		/// Sources are tried in a fixed order: HKLM WinHttpSettings (only if checkHKLM is set),
		/// then HKCU DefaultConnectionSettings, then the Internet Settings values. The first value
		/// that is not blank wins, and foundAt names where it came from; it is empty when nothing
		/// is found.
		/// </summary>
		public static String GetInternetProxy(bool checkHKLM, out String foundAt)
		{
			String proxy = null;
			if (checkHKLM)
			{
				proxy = GetHKLMProxy();	// WinHttpSettings
				if (!String.IsNullOrWhiteSpace(proxy))
				{
					foundAt = "HKLM WinHttpSettings";
					return proxy;
				}
			}
			proxy = GetConnectionProxy();	// HKCU::DefaultConnectionSettings
			if (!String.IsNullOrWhiteSpace(proxy))
			{
				foundAt = "HKCU DefaultConnectionSettings";
				return proxy;
			}
			proxy = GetIEProxy();	// InternetSettings : ProxyEnable && ProxyServer
			if (!String.IsNullOrWhiteSpace(proxy))
			{
				foundAt = "HKCU Internet Settings";
				return proxy;
			}
			foundAt = "";
			return null;
		}

		public static string GetIEProxy(bool use32bitHive = false)
		{
			INIRegistry IER = new INIRegistry(INIRegistry.RegistryHive.HKCU, @"Software\Microsoft\Windows\CurrentVersion", use32bitHive);
			bool proxyEnable = IER.GetBool("Internet Settings", "ProxyEnable", false);
			string proxyServer = IER.GetString("Internet Settings", "ProxyServer", "");

			// The server is returned only when ProxyEnable is set and ProxyServer is not blank.
			return (proxyEnable && !String.IsNullOrWhiteSpace(proxyServer)) ? proxyServer : null;
		}

		private static String _ParseConnectionProxy(object binData, string protocol = "http", string dbgHint = "")
		{
			// Registry data that is not binary is rejected here before parsing.
			Byte[] DefaultSettingsHKLM = binData as byte[];
			if (DefaultSettingsHKLM == null)
			{
				Log.Util.DbgAssertFormat("Unexpected connection proxy data element: '{0}' ({1})", binData, dbgHint);
				return null;
			}
			var p = new ProxyParser(DefaultSettingsHKLM, dbgHint);
			if (p.ProxyEnable)
			{
				return p.GetProxyServer(protocol);
			}
			return null;
		}

		/// <summary>
		/// GetProxy from HKCU::DefaultConnectionSettings
		/// </summary>
		/// <param name="use32bitHive"></param>
		/// <param name="protocol"></param>
		/// <returns></returns>
		public static String GetConnectionProxy(bool use32bitHive = false, string protocol = "http")
		{
			String inetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
			// .\Connections\DefaultConnectionSettings
			Object DefaultSettings = new INIRegistry(INIRegistry.RegistryHive.HKCU, inetSettings, use32bitHive).GetRaw("Connections", "DefaultConnectionSettings", null);
			if (DefaultSettings != null)
			{
				String proxy = _ParseConnectionProxy(DefaultSettings, protocol,
					"HKCU DefaultConnectionSettings" + (use32bitHive ? "32" : ""));
				if (!String.IsNullOrEmpty(proxy))
				{
					return proxy;
				}
			}
			else {
				Log.Util.InfoFormat(@"No such entry: HKCU\{0}\Connections\DefaultConnectionSettings", inetSettings);
			}
			return null;
		}

		/// <summary>
		/// GetProxy from HKLM::WinHttpSettings
		/// </summary>
		/// <param name="use32bitHive"></param>
		/// <param name="protocol"></param>
		/// <returns></returns>
		public static String GetHKLMProxy(bool use32bitHive = false, string protocol = "http")
		{
			String inetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
			// The default here is an empty string, not null, so a missing value usually reaches
			// the parser and is rejected as non-binary, and the "No such entry" branch is seldom
			// hit.
			Object DefaultSettingsHKLM = new INIRegistry(INIRegistry.RegistryHive.HKLM, inetSettings, use32bitHive).GetRaw("Connections", "WinHttpSettings", "");
			if (DefaultSettingsHKLM != null)
			{
				string proxy = _ParseConnectionProxy(DefaultSettingsHKLM, protocol,
					"HKLM WinHttpSettings" + (use32bitHive ? "32" : ""));
				if (!String.IsNullOrEmpty(proxy))
				{
					return proxy;
				}
			}
			else
			{
				Log.Util.InfoFormat(@"No such entry: HKLM\{0}\Connections\WinHttpSettings", inetSettings);
			}
			return null;
		}

		/// <summary>
		/// Wrapper to surpress "target of assignment" warning.
		/// </summary>
		private static Action<string> ErrConsoleOut = x => { var fgc = Console.ForegroundColor; Console.ForegroundColor = ConsoleColor.Red; Console.WriteLine(x); Console.ForegroundColor = fgc; };
		/// <summary>
		/// Wrapper to surpress "target of assignment" warning.
		/// </summary>
		private static Action<string> SuccConsoleOut = x => { var fgc = Console.ForegroundColor; Console.ForegroundColor = ConsoleColor.Green; Console.WriteLine(x); Console.ForegroundColor = fgc; };
		/// <summary>
		/// Wrapper to surpress "target of assignment" warning.
		/// </summary>
		private static Action<string> InfoConsoleOut = x => { var fgc = Console.ForegroundColor; Console.ForegroundColor = ConsoleColor.Gray; Console.WriteLine(x); Console.ForegroundColor = fgc; };

		/// <summary>
		/// Ported from C# shim (using fiddler's RegPat-guessing approach from winpty.cs)
		/// plus clarifications from https://stackoverflow.com/questions/7305790/reading-system-proxy-settings
		/// </summary>
		public class ProxyParser
		{
			public bool ProxyEnable;
			private string _dbgHint;

			private Dictionary<string, string> proxies = new Dictionary<string, string>();

			private bool single;
			/// <summary>
			/// When single is set, theProxy is used for every protocol. Otherwise only the
			/// per-protocol map is used.
			/// </summary>
			private string theProxy = String.Empty;

			public ProxyParser(byte[] defaultConnectionSettings, string dbgHint = "")
			{
				_dbgHint = dbgHint;
				if (defaultConnectionSettings != null)
				{
					ProxyEnable = _Parse(defaultConnectionSettings);
				}
				else
				{
					Log.Util.WarnFormat("Ignoring NULL proxy connection data ({0}).", dbgHint);
				}
			}

			public String GetProxyServer(string protocol = "http")
			{
				if (single)
				{
					return theProxy;
				}
				if (proxies.ContainsKey(protocol))
					return proxies[protocol];
				return null;
			}
			private bool _Parse(byte[] bytes)
			{
				const int DBGLENGTH = 40;
				String dbgBytes = String.Format("[{0}: {1}{2}]", bytes.Length, StrHelper.EncodeToHex(bytes, DBGLENGTH, ' ', false), bytes.Length > DBGLENGTH ? "..." : "");
				Log.Util.InfoFormat("Inspecting connection proxy: {0} ({1})", dbgBytes, _dbgHint);
				// Byte 8 carries the flags. Bit 2 set means the proxy is enabled, and only then is
				// the rest read.
				if (bytes.Length < 9)
				{
					Log.Util.WarnFormat("Invalid connection proxy data: {0} ({1})", dbgBytes, _dbgHint);
					return false;
				}
				if ((bytes[8] & 2) <= 0)
					return false;
				// Bytes 12 to 15 hold the string length and byte 16 is where the string starts, so
				// at least 16 bytes are needed.
				if (bytes.Length < 16)
				{
					Log.Util.WarnFormat("Invalid connection proxy data: {0} ({1})", dbgBytes, _dbgHint);
					return false;
				}

				// The length is little-endian. For example, bytes 0x0F 0x00 0x00 0x00 give 15. A
				// large high byte can overflow int to a negative value.
				int proxyStrLength = bytes[12] + 256*(bytes[13] + 256*(bytes[14] + 256*bytes[15]));
				// A zero length, or a string that runs past the end of the buffer, is treated as
				// disabled.
				if (proxyStrLength == 0 || bytes.Length < 16 + proxyStrLength)
				{
					Log.Util.WarnFormat("Invalid connection proxy string length {0}: {1} ({2})", proxyStrLength, dbgBytes, _dbgHint);
					return false;
				}
				String proxyStr = Encoding.ASCII.GetString(bytes, 16, proxyStrLength);
				Log.Util.InfoFormat("Decoded connection proxy string: '{0}' ({1})", proxyStr, _dbgHint);

				String[] scheme = proxyStr.Split(';');
				Log.Util.DbgAssertFormat(scheme.Length != 0, "Unexpected connection proxy string: '{0}' ({1})", proxyStr, _dbgHint);
				String first = scheme.FirstOrDefault();
				//~ <proxies>127.0.0.1:8192</proxies>
				// -or-
				// http=127.0.0.1:18282;https=127.0.0.1:18282;ftp=127.0.0.1:18282

				if (scheme.Length == 1 && !first.Contains("="))
				{
					single = true;
					theProxy = first;
					return true;
				}
				foreach (String proto in scheme)
				{
					String[] entry = proto.Split('=');
					if (entry.Length == 2)
					{
						// Dictionary.Add throws on a protocol that appears twice. An entry without
						// exactly one '=' is logged and skipped.
						proxies.Add(entry[0], entry[1]);
					}
					else
					{
						Log.Util.WarnFormat("Unexpected proxy entry '{0}' in '{1}' ({2})", proto, proxyStr, _dbgHint);
					}
				}
				// The proxy counts as enabled only if at least one per-protocol entry was parsed.
				return proxies.Count > 0;
			}

		} //EO class ProxyParser
	}
}
