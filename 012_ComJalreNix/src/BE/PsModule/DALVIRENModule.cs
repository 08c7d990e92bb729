/*
 * Static helpers for PowerShell cmdlets that manage a Windows service: building error records,
 * checking for elevation, reading the service name and a registry-backed settings environment,
 * setting up FIPS mode and the license, and restarting the service after changes. The settings
 * environment is created once on the first GetAppEnv call and cached in a static field that every
 * later settings or license call reads. LoadLicense runs InitFIPS, then InitLicense, then reads
 * the license, so the crypto mode and license path are set before the license is read. The loaded
 * license can be shown as console text with WriteLicenseStatus or returned as a key/value
 * dictionary with GetLicenseStatusObject. Both first pass it through _IsLicenseUsable and send
 * threshold warnings to the cmdlet's warning stream.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Management.Automation;

using Com.JalreNix.Util;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Windows;

using Com.JalreNix.Base.Settings;

namespace Com.JalreNix.BE.PsModule
{
	internal static class DALVIRENModule
	{
		internal const int TIMEOUT = 5000;
		internal const string USERDISABLED = " (disabled)";
		//
		///////////////////////////////////////////////////////////////////
		///////////////////////////////////////////////////////////////////

		internal static ErrorRecord CreateErrorRecord(Exception ex)
		{
			// The error text is built from the exception together with its inner exceptions
			// through ILog, so the record shows the full chain rather than only the outer message;
			// ex.Source becomes the record's target object.
			string msg = ILog.GetInnerExceptionsString(ex);
			return new ErrorRecord(ex, msg, ErrorCategory.NotSpecified, ex.Source);
		}
		internal static ErrorRecord CreateErrorRecord(string errorID)
		{
			// The errorID string is used both as the wrapped exception's message and as the
			// record's error ID, and there is no target object.
			return new ErrorRecord(new Exception(errorID), errorID, ErrorCategory.NotSpecified, null);
		}
		///////////////////////////////////////////////////////////////////
		///////////////////////////////////////////////////////////////////
		internal static string GetServiceName()
		{
			// The service variant is set again on every call before Variant is read, so the name
			// always comes from the variant that SetServiceVariant selects.
			AppStrings.SetServiceVariant();
			return AppStrings.Variant.ServiceName;
		}
		///////////////////////////////////////////////////////////////////
		///////////////////////////////////////////////////////////////////
		internal static void RegisterServerModel()
		{
			Base.ModelData.Generated.Register();
		}
		///////////////////////////////////////////////////////////////////
		///////////////////////////////////////////////////////////////////
		internal static void CheckAdminPrivileges(Cmdlet cmdlet)
		{
			// Check user privileges
			if (WinHelper.IsElevated())
				return;
			//
			Exception err = new UnauthorizedAccessException("Access is denied: Administrative privileges are required to execute.");
			// ThrowTerminatingError throws, so when the session is not elevated the calling cmdlet
			// stops here and never reaches its own code after this check.
			ErrorRecord er = new ErrorRecord(err, "JalreNixSettings", ErrorCategory.PermissionDenied, null);
			cmdlet.ThrowTerminatingError(er);
		}
		///////////////////////////////////////////////////////////////////
		///////////////////////////////////////////////////////////////////
		private static AppEnv _appEnv = null;

		/// <summary>
		/// Lazily builds the settings environment on first use and returns the same instance
		/// afterwards. It reads the local-machine registry keys of the current service variant,
		/// with separate key paths for the 64-bit and 32-bit registry views.
		/// </summary>
		internal static AppEnv GetAppEnv()
		{
			if (_appEnv == null)
			{
				// The variant must be selected before Variant.Registry and Variant.Registry32 are
				// read in the next line.
				AppStrings.SetServiceVariant();
				_appEnv = new AppEnv(new INIRegistry(INIRegistry.RegistryHive.LocalMachine, AppStrings.Variant.Registry, AppStrings.Variant.Registry32));
			}
			//
			return _appEnv;
		}
		///////////////////////////////////////////////////////////////////
		///////////////////////////////////////////////////////////////////
		internal static bool InitFIPS()
		{
			// Reads the ForceFIPS flag from the General section of the settings.
			bool forceFips = GetAppEnv().INI.GetBool(AppStrings.INI.General.Section, AppStrings.INI.General.ForceFIPS);  // FIPS mode settings
			// FIPS140 is only ever switched on here, never off, so a false setting leaves the
			// factory's current mode unchanged; the flag is still returned in both cases.
			if (forceFips)
				Com.JalreNix.Util.DotNet.Crypto.CryptoFactory.FIPS140 = forceFips;  // Enables FIPS if required
			return forceFips;
		}
		///////////////////////////////////////////////////////////////////
		///////////////////////////////////////////////////////////////////
		internal static void InitOutput(Cmdlet cmdlet)
		{
			// Routes runtime feedback events to console output. The cmdlet argument is not used
			// for this.
			Com.JalreNix.Util.Util.RuntimeFeedback.SetEventCallbacks(
				WinHelper.GetConsoleOutFeedback());
		}
		///////////////////////////////////////////////////////////////////
		///////////////////////////////////////////////////////////////////
		internal static void EndProcessWithRestart(Cmdlet cmdlet, SwitchParameter Restart,
			bool changed = true, bool terminateOnErrors = false)
		{
			// Three outcomes: nothing changed gives only a verbose note; changed with -Restart
			// restarts the service now; changed without -Restart only warns that a restart is
			// needed.
			try
			{
				if (!changed)
					cmdlet.WriteVerbose("No changes to apply.");
				else if (Restart.IsPresent)
				{
					cmdlet.WriteVerbose("Applying changes...");
					ServiceHelper.RestartService(cmdlet);
				}
				else
				{
					cmdlet.WriteWarning(string.Format("Changes will only take effect after restarting the {0}.", GetServiceName()));
				}
			}
			catch (Exception ex)
			{
				//
				// Alle Fehler auf die Pipeline schreiben -> kein Abbruch
				//
				if (terminateOnErrors)
					throw;
				// The failure is reported as a non-terminating error so the pipeline goes on,
				// unless terminateOnErrors was set, in which case the original exception is
				// rethrown above.
				cmdlet.WriteError(CreateErrorRecord(ex));
			}
		}
		///////////////////////////////////////////////////////////////////
		///////////////////////////////////////////////////////////////////
		internal static void InitLicense()
		{
			// Gathers the inputs for license setup: a test flag and the LicFixed setting, which
			// also decides which license file is used.
			bool licTestMode = GetAppEnv().GetTestFlag(AppStrings.INI.Test.LicTest);
			bool licFixed = GetAppEnv().INI.GetBool(AppStrings.INI.General.Section, AppStrings.INI.General.LicFixed);
			//
			string licpath;
			// Both branches use the same license folder; only the file name changes, taken from
			// AppStrings.LicFile or AppStrings.LicFixed.
			if (!licFixed)
			{
				licpath = System.IO.Path.Combine(GetAppEnv().GetLicenseFolder(), AppStrings.LicFile);
			}
			else
			{
				licpath = System.IO.Path.Combine(GetAppEnv().GetLicenseFolder(), AppStrings.LicFixed);
			}
			// Initialize receives the path, the licensed user mode, the fixed flag and the test
			// flag, and the proxy is set after it. LoadLicense calls this before ReadLicense.
			Shared.License.LicenseOperations.Initialize(licpath, GetAppEnv().GetLicensedUserMode(), licFixed, licTestMode);
			Shared.License.LicenseOperations.SetProxy(GetAppEnv().GetInternetProxy());
		}

		/// <summary>
		/// Loads the license after setting up FIPS and the license path. With a cmdlet, a missing
		/// or NotLicensed license ends the command, and a loaded license has its maintenance
		/// checked, which may print warnings. Without a cmdlet nothing is reported and the result,
		/// possibly null, is returned as is.
		/// </summary>
		internal static Base.ModelData.LicInfo LoadLicense(Cmdlet cmdlet = null)
		{
			InitFIPS();
			InitLicense();
			//
			string msg = string.Empty;
			// msg receives the reader's explanation and becomes the message of the terminating
			// error when no usable license is returned.
			Base.ModelData.LicInfo licInfo = Shared.License.LicenseOperations.ReadLicense(out msg, false);
			if (licInfo == null || licInfo.LicenseType == Base.ModelData.LicenseTypes.NotLicensed)
			{
				if (cmdlet != null)
					cmdlet.ThrowTerminatingError(new ErrorRecord(new Exception(msg), "Error loading license", ErrorCategory.NotInstalled, null));
			}

			// Only reached with a non-null cmdlet when a license was loaded, because
			// ThrowTerminatingError above throws for the failing cases.
			if (cmdlet != null)
				CheckLicense(licInfo, cmdlet);

			return licInfo;
		}

		/*
		 * Check if a license has a maintenance contract and if it is still valid
		 */
		internal static bool CheckLicense(Base.ModelData.LicInfo lic, Cmdlet cmdlet = null)
		{
			// Returns true for any license that is not a LicFull, including null, because the 'as'
			// cast then yields null. For a full license it returns true only when maintenance runs
			// until today or later.
			string licWarning;
			bool licValid = false;
			//
			Base.ModelData.LicFull licFull = lic as Base.ModelData.LicFull;
			// The maintenance check below applies only to full licenses.
			if (licFull == null)
				return true;
			//
			if (licFull.MntUntil <= new DateTime(2000, 1, 1))
			{
				// A maintenance date on or before the fixed cutoff date is treated as no
				// maintenance at all.
				if (cmdlet != null)
					cmdlet.WriteWarning("No product maintenance!");
			}
			else if (licFull.MntUntil < DateTime.Today)
			{
				// The message shows the day after MntUntil, for example a MntUntil that fell last
				// week is reported as the day following it.
				licWarning = "Product maintenance expired since " + licFull.MntUntil.AddDays(1).ToShortDateString() + "!";
				if (cmdlet != null)
					cmdlet.WriteWarning(licWarning);
			}
			else
			{
				// Product subscription is approved!
				licValid = true;
			}
			//
			return licValid;
		}
		///////////////////////////////////////////////////////////////////
		///////////////////////////////////////////////////////////////////
		private static bool _IsLicenseUsable(Cmdlet cmdlet, Base.ModelData.LicInfo lic)
		{
			// Decides whether license details may be shown. On failure it writes an error to the
			// cmdlet and returns false, so both status methods stop early. A NotLicensed license
			// uses its Comment as the error text.
			if (lic.LicenseType == Base.ModelData.LicenseTypes.NotLicensed)
			{
				cmdlet.WriteError(new ErrorRecord(new Exception(lic.Comment), "License error", ErrorCategory.LimitsExceeded, null));
				return false;
			}
			if (lic is Base.ModelData.LicDemo licDemo && !licDemo.RT_Registered)
			{
				// The offline ID is written as normal output before the error, so it stays visible
				// even when the caller only looks at output objects.
				cmdlet.WriteObject(string.Format("Offline ID4:    {0}", lic.HWID));
				string msg;
				msg = "The Evaluation license has not been registered yet. ";
				msg += "Start the Admin App to register a 30-days evaluation license, ";
				msg += "or enter a valid license key with the Initialize-DalvirenLicense cmdlet. ";
				msg += "You can obtain offline license keys for this machine if it does not have an online connection. ";
				msg += "In this case please send us the 'Offline ID4'.";
				cmdlet.WriteError(new ErrorRecord(new Exception(msg), "License not registered", ErrorCategory.ResourceUnavailable, null));
				return false;
			}
			return true;
		}
		///////////////////////////////////////////////////////////////////
		///////////////////////////////////////////////////////////////////
		internal static string GetLicProductString(Base.ModelData.LicInfo lic)
		{
			// Builds text of the form "<product> v<version> on <machine>" from the license's
			// product name, the installed version and the local machine name.
			Version dalvirenVersion = GetDALVIRENSettings.GetDALVIRENVersion();

			string machine = System.Environment.MachineName;
			string productName = lic.GetLicensedProduct();
			return string.Format("{0} v{1} on {2}", productName, dalvirenVersion, machine);
		}
		///////////////////////////////////////////////////////////////////
		///////////////////////////////////////////////////////////////////
		const string _EVAL_ = "-EVAL-";
		/// <summary>
		/// _EVAL_ stands in for a serial number on evaluation licenses. _SERNOINDENT_ is the column
		/// to which messages are padded before the serial number is appended.
		/// </summary>
		const int _SERNOINDENT_ = 60;

		private static void _WriteWarning(Cmdlet cmdlet, string headline, string warning)
		{
			// The headline goes to the output stream and the text to the warning stream, so a
			// warning keeps its label in the first column of the plain output.
			cmdlet.WriteObject(headline);
			cmdlet.WriteWarning(warning);
		}
		private static void _WriteWithSerNo(Cmdlet cmdlet, string msg, string serno, string add="")
		{
			// Pads msg with spaces to 60 characters, then appends " (serno" and, if present, ",
			// add", then ")", and always ends with a period. For example, a 45-character msg with
			// serno "X1" gets 15 spaces and becomes msg + " (X1).". A msg of 60 characters or more
			// gets no padding, and an empty serno gives just msg plus a period.
			string okMsg = msg;
			if (!string.IsNullOrEmpty(serno))
			{
				int len = _SERNOINDENT_ - msg.Length;
				if (len > 0)
					okMsg += new string(' ', len);
				okMsg += " (" + serno;
				if (!string.IsNullOrEmpty(add))
					okMsg += ", " + add;
				okMsg += ")";
			}
			cmdlet.WriteObject(okMsg + ".");
		}
		///////////////////////////////////////////////////////////////////
		///////////////////////////////////////////////////////////////////
		internal static void WriteLicenseStatus(Cmdlet cmdlet, Base.ModelData.LicInfo lic)
		{
			// A null license throws right away instead of being reported as a license error.
			if (lic == null)
				throw new Exception("not licensed");
			if (!_IsLicenseUsable(cmdlet, lic))
				return;
			//
			Base.ModelData.LicFull licFull = lic as Base.ModelData.LicFull;
			DateTime noDate = new DateTime(2000, 1, 1);
			//
			if (lic is Base.ModelData.LicFull)
			{
				// The Initialized value is passed as the extra part, so it appears after the base
				// serial number inside the parentheses.
				_WriteWithSerNo(cmdlet, string.Format("License:        Full license, {0}-User", lic.UserLimit), licFull.SerNoBase, licFull.Initialized);
				if (lic.IsOEM())
					_WriteWithSerNo(cmdlet, "                " + lic.GetLicensedOEMProduct(), lic.SerNoOEM);
				//
				string notes = licFull.InitNotes;
				// Passing an empty msg pads the notes all the way to the serial-number column, so
				// they line up under the serial of the line above.
				if (!string.IsNullOrEmpty(notes))
					_WriteWithSerNo(cmdlet, "", notes);
				//
				if (lic.Expired)
					_WriteWarning(cmdlet, "Valid until:", string.Format("License has expired since {0}!", lic.ExpiresOn.ToShortDateString()));
				else
				{
					cmdlet.WriteObject(string.Format("Valid until:    {0}", lic.ExpiresOn.ToShortDateString()));
					// Warns when fewer than 100 days are left, for example 45 remaining days gives
					// "License will expire in 45 days."
					if (lic.RemainingDays < 100)
					{
						cmdlet.WriteWarning(string.Format("License will expire in {0} days.", lic.RemainingDays));
					}
				}
			}
			else if (lic is Base.ModelData.LicDemo licDemo)
			{
				// An evaluation license shows its time left as a warning in both branches below,
				// expired or not.
				cmdlet.WriteObject(string.Format("License:        Evaluation license, {0}-User, for {1} days.", lic.UserLimit, licDemo.TrialDays));
				if (lic.Expired)
					_WriteWarning(cmdlet, "Valid until:", "Evaluation period has expired!");
				else
					_WriteWarning(cmdlet, "Valid until:", string.Format("Evaluation period: {0} days left.", lic.RemainingDays));
			}
			cmdlet.WriteObject(string.Format("Licensed for:   {0}", lic.RT_LicOwner));
			cmdlet.WriteObject(string.Format("Offline ID4:    {0}", lic.HWID));

			if (lic is Base.ModelData.LicFull)
			{
				// Uses the same cutoff date as CheckLicense to mean that no maintenance exists.
				if (licFull.MntUntil <= noDate)
					_WriteWarning(cmdlet, "Maintenance:", "No product maintenance!");
				else
				{
					// The OK message goes with the same indent as the other SerNo messages
					// But if there is a Warning for License or MNT, the warning message goes into the first column
					if (licFull.MntUntil < DateTime.Today)
						_WriteWarning(cmdlet, "Maintenance:", "Product maintenance expired since " + licFull.MntUntil.AddDays(1).ToShortDateString() + "!");
					else
					{
						// The success line carries the maintenance serial; the expired case above
						// uses the warning form, which has no serial.
						_WriteWithSerNo(cmdlet, "Maintenance:    Product maintenance until " + licFull.MntUntil.ToShortDateString(), licFull.SerNoMNT);
						// Warns when maintenance ends within 100 days. Because MntUntil is at
						// least today here, days is 0 to 99; for example, maintenance ending in 40
						// days prints "will expire in 40 days!".
						if (licFull.MntUntil < DateTime.Today.AddDays(100))
						{
							// The cast drops any part day, so a time of day in either value rounds
							// the count down.
							int days = (int)(licFull.MntUntil - DateTime.Today).TotalDays;
							cmdlet.WriteWarning("Product maintenance will expire in " + days.ToString() + " days!");
						}
					}
				}
			}
			//
			// Nur anzeigen, wenn die Laufzeit nicht abgelaufen ist
			//
			if (!lic.Expired)
			{
				// Assigned users are the limit minus the remaining count, for example a limit of
				// 25 with 2 remaining gives 23 assigned, plus the "Only 2 user licenses left"
				// warning.
				int lic_assignedUsers = (lic.UserLimit - lic.UsersRemaining);
				// Evaluation licenses skip the user-count lines; the self-service and action lines
				// below apply to both kinds.
				if (!(lic is Base.ModelData.LicDemo))
				{
					cmdlet.WriteObject(string.Format("Licensed users: {0}-User license, {1} licensed users assigned.", lic.UserLimit, lic_assignedUsers));
					// A remaining count of zero or less is reported as fully assigned; one or two
					// left gives the low-count warning.
					if (lic.UsersRemaining <= 0)
						_WriteWarning(cmdlet, "Licensed users:", "All user licenses assigned, no more user licenses available!");
					else if (lic.UsersRemaining < 3)
						_WriteWarning(cmdlet, "Licensed users:", string.Format("Licensed users: Only {0} user licenses left to assign to new users!", lic.UsersRemaining));
				}
				//
				if (lic.EndUserLimit > 0)
				{
					// The raw self-service value is passed as the extra part inside the
					// parentheses, after the serial or the evaluation marker.
					_WriteWithSerNo(cmdlet, string.Format("Self-Service:   {0} licenses, {1} Actions", lic.EndUserLimit, lic.EndUserActions),
						(lic is Base.ModelData.LicFull) ? licFull.SerNoEndUser : _EVAL_, lic.EndUserRaw.ToString());
				}
				//
				if (lic.ActionLimit > 0)
				{
					cmdlet.WriteObject(string.Format("Actions:        {0}.", lic.ActionLimit));
				}
			}
			//
			// Featurees
			if (!string.IsNullOrEmpty(lic.Features))
			{
				// The feature list is parsed from the license's Features string; each connector
				// below is listed only if its feature is present.
				Base.Services.LicFeatures features = Base.Services.LicFeatures.Create(lic.Features);
				if (features.HasFeature(Base.ModelData.LicenseFeature.WebSvcConnector))
				{
					// Extra endpoints are shown as a "+n" suffix, for example WebsLimit 5 with
					// WebsMicroLimit 2 prints "5+2 inbound connections", and 0 extra prints only
					// "5".
					string webSecureEndpoints = (lic.WebsMicroLimit > 0) ? string.Format("+{0}", lic.WebsMicroLimit) : "";
					if (lic is Base.ModelData.LicFull)
						_WriteWithSerNo(cmdlet, string.Format("WebSvc Connector:      active, {0}{1} inbound connections", lic.WebsLimit, webSecureEndpoints), licFull.SerNoWebS);
					else
						_WriteWithSerNo(cmdlet, string.Format("WebSvc Connector:      active, {0}{1} inbound connections", lic.WebsLimit, webSecureEndpoints), _EVAL_);
				}
				if (features.HasFeature(Base.ModelData.LicenseFeature.SqlServerDbConnector))
				{
					if (lic is Base.ModelData.LicFull)
						_WriteWithSerNo(cmdlet, "SQL-DB Connector:      active", licFull.SerNoSQL);
					else
						_WriteWithSerNo(cmdlet, "SQL-DB Connector:      active", _EVAL_);
				}
				if (features.HasFeature(Base.ModelData.LicenseFeature.EMailConnectorIn))
				{
					if (lic is Base.ModelData.LicFull)
						_WriteWithSerNo(cmdlet, string.Format("EMail-In Connector:    active, {0} inbound connections", lic.EmailInLimit), licFull.SerNoMail);
					else
						_WriteWithSerNo(cmdlet, string.Format("EMail-In Connector:    active, {0} inbound connections", lic.EmailInLimit), _EVAL_);
				}
				if (features.HasFeature(Base.ModelData.LicenseFeature.PasswordSvrConnector))
				{
					if (lic is Base.ModelData.LicFull)
						_WriteWithSerNo(cmdlet, "PasswordSvr Connector: active", licFull.SerNoPWS);
					else
						_WriteWithSerNo(cmdlet, "PasswordSvr Connector: active", _EVAL_);
				}
			}
		}


		///////////////////////////////////////////////////////////////////
		///////////////////////////////////////////////////////////////////
		private static readonly string _LIC_LICENSE_ = "License";
		/// <summary>
		/// These names are the keys of the dictionary returned by GetLicenseStatusObject, so
		/// renaming one changes what callers reading that output find.
		/// </summary>
		private static readonly string _LIC_LICENSESERNO_ = "LicenseSerNo";
        private static readonly string _LIC_VALIDINIT_ = "ValidInit";
		private static readonly string _LIC_VALIDUNTIL_ = "ValidUntil";
		private static readonly string _LIC_EXPIRED_ = "Expired";
		private static readonly string _LIC_DAYSLEFT_ = "DaysLeft";

		private static readonly string _LIC_PRODUCT_ = "Product";
		private static readonly string _LIC_PRODUCTSERNO_ = "ProductSerNo";
		private static readonly string _LIC_OWNER_ = "Owner";
		private static readonly string _LIC_OFFLINEID_ = "OfflineID";

		private static readonly string _LIC_MNTEXPIRED_ = "MaintenanceExpired";
		private static readonly string _LIC_MNTSERNO_ = "MaintenanceSerNo";
		private static readonly string _LIC_MNTUNTIL_ = "MaintenanceUntil";

		private static readonly string _LIC_USERSMSG_ = "LicensedUsersMsg";
		private static readonly string _LIC_USERS_ = "LicensedUsers";
		private static readonly string _LIC_USERSASSIGNED_ = "AssignedUsers";

		private static readonly string _LIC_ENDUSERS_ = "SelfServiceUsers";
		private static readonly string _LIC_ENDUSERACTIONS_ = "SelfServiceActions";
		private static readonly string _LIC_ENDUSERSERNO_ = "SelfServiceSerNo";
		private static readonly string _LIC_ENDUSERMSG_ = "SelfServiceMsg";

		private static readonly string _LIC_ACTIONS_ = "Actions";

        private static readonly string _LIC_FEATWEB_ = "WebSvcConnect";
		private static readonly string _LIC_FEATWEBSERNO_ = "WebSvcConnectSerNo";
		private static readonly string _LIC_FEATWEBMSG_ = "WebSvcConnectMsg";

        private static readonly string _LIC_FEATSQL_ = "SQLConnect";
		private static readonly string _LIC_FEATSQLSERNO_ = "SQLConnectSerNo";
		private static readonly string _LIC_FEATSQLMSG_ = "SQLConnectMsg";

        private static readonly string _LIC_FEATMAIL_ = "MailConnect";
		private static readonly string _LIC_FEATMAILSERNO_ = "MailConnectSerNo";
		private static readonly string _LIC_FEATMAILMSG_ = "MailConnectMsg";

        private static readonly string _LIC_FEATPWS_ = "PWSConnect";
		private static readonly string _LIC_FEATPWSSERNO_ = "PWSConnectSerNo";
		private static readonly string _LIC_FEATPWSMSG_ = "PWSConnectMsg";
		///////////////////////////////////////////////////////////////////
		///////////////////////////////////////////////////////////////////
		internal static object GetLicenseStatusObject(Cmdlet cmdlet, Base.ModelData.LicInfo lic)
		{
			// Dictionary form of WriteLicenseStatus. Values go into the dictionary and the same
			// threshold warnings go to the cmdlet's warning stream. It returns null after writing
			// an error when the license is not usable. Keys are added only for the cases that
			// apply, so callers must not expect every key to be present.
			if (lic == null)
				throw new Exception("not licensed");
			if (!_IsLicenseUsable(cmdlet, lic))
				return null;
			//
            Dictionary<string, object> returnObj = new Dictionary<string, object>();
			Base.ModelData.LicFull licFull = lic as Base.ModelData.LicFull;
			DateTime noDate = new DateTime(2000, 1, 1);
			//
			if (lic is Base.ModelData.LicFull)
			{
				// Only the full license gets ValidUntil and its serial-number keys; an evaluation
				// license gets License, Expired and DaysLeft only.
				returnObj[_LIC_LICENSE_] = string.Format("Full license, {0}-User", lic.UserLimit);
				if (!string.IsNullOrEmpty(licFull.SerNoBase)) returnObj[_LIC_LICENSESERNO_] = licFull.SerNoBase;
				if (!string.IsNullOrEmpty(licFull.Initialized)) returnObj[_LIC_VALIDINIT_] = licFull.Initialized;
				if (!string.IsNullOrEmpty(licFull.InitNotes)) returnObj[_LIC_VALIDINIT_] += " (" + licFull.InitNotes + ")";

				returnObj[_LIC_EXPIRED_] = lic.Expired;
				returnObj[_LIC_VALIDUNTIL_] = lic.ExpiresOn;
				// DaysLeft is forced to 0 once expired, whatever RemainingDays holds.
				returnObj[_LIC_DAYSLEFT_] = (lic.Expired ? 0 : lic.RemainingDays);
				//
				if (lic.Expired)
					cmdlet.WriteWarning(string.Format("License has expired since {0}!", lic.ExpiresOn.ToShortDateString()));
				else if (lic.RemainingDays < 100)
				{
					// Same 100-day threshold as the text output.
					cmdlet.WriteWarning(string.Format("License will expire in {0} days.", lic.RemainingDays));
				}
			}
			else if (lic is Base.ModelData.LicDemo licDemo)
			{
				returnObj[_LIC_LICENSE_] = string.Format("Evaluation license, {0}-User, for {1} days.", lic.UserLimit, licDemo.TrialDays);
				returnObj[_LIC_EXPIRED_] = lic.Expired;
				returnObj[_LIC_DAYSLEFT_] = (lic.Expired ? 0 : lic.RemainingDays);
				//
				if (lic.Expired)
					cmdlet.WriteWarning("Evaluation period has expired!");
				else
					cmdlet.WriteWarning(string.Format("Evaluation period: {0} days left.", lic.RemainingDays));
			}
			//
			string productString = GetLicProductString(lic);
			// Product holds the full "<product> v<version> on <machine>" string, not only the
			// product name.
			returnObj[_LIC_PRODUCT_] = productString;
			// ProductSerNo is added only for OEM licenses that have a non-empty OEM serial.
			if (lic.IsOEM() && !string.IsNullOrEmpty(lic.SerNoOEM))
				returnObj[_LIC_PRODUCTSERNO_] = lic.SerNoOEM;
			//
			returnObj[_LIC_OWNER_] = lic.RT_LicOwner;
			returnObj[_LIC_OFFLINEID_] = lic.HWID;
			if (lic is Base.ModelData.LicFull)
			{
				// With no maintenance none of the maintenance keys are set, so their absence means
				// no maintenance.
				if (licFull.MntUntil <= noDate)
					cmdlet.WriteWarning("No product maintenance!");
				else
				{
					// MaintenanceExpired starts as false and is set to true below when MntUntil is
					// before today.
					returnObj[_LIC_MNTEXPIRED_] = false;
					returnObj[_LIC_MNTUNTIL_] = licFull.MntUntil;
					returnObj[_LIC_MNTSERNO_] = licFull.SerNoMNT;
					//
					if (licFull.MntUntil < DateTime.Today)
					{
						returnObj[_LIC_MNTEXPIRED_] = true;
						cmdlet.WriteWarning("Product maintenance expired since " + licFull.MntUntil.AddDays(1).ToShortDateString() + "!");
					}
					else
					{
						// Days until maintenance ends, truncated; below 100 gives the warning, for
						// example 99 warns and 100 does not.
						int days = (int)(licFull.MntUntil - DateTime.Today).TotalDays;
						if (days < 100)
							cmdlet.WriteWarning("Product maintenance will expire in " + days.ToString() + " days!");
					}
				}
			}
			//
			// Nur anzeigen, wenn die Laufzeit nicht abgelaufen ist
			//
			if (!lic.Expired)
			{
				// The user keys are written only while the license has not expired, for evaluation
				// and full licenses alike.
				int lic_assignedUsers = (lic.UserLimit - lic.UsersRemaining);
				returnObj[_LIC_USERS_] = lic.UserLimit;
				returnObj[_LIC_USERSASSIGNED_] = lic_assignedUsers;
				returnObj[_LIC_USERSMSG_] =
					(lic is Base.ModelData.LicDemo)
					? string.Format("{0}-User Evaluation license.", lic.UserLimit)
					: string.Format("{0}-User license, {1} licensed users assigned.", lic.UserLimit, lic_assignedUsers);

				if (lic.UsersRemaining <= 0)
					cmdlet.WriteWarning("All user licenses assigned, no more user licenses available!");
				else if (lic.UsersRemaining < 3)
					cmdlet.WriteWarning(string.Format("Licensed users: Only {0} user licenses left to assign to new users!", lic.UsersRemaining));

				returnObj[_LIC_ENDUSERS_] = lic.EndUserLimit;
				returnObj[_LIC_ENDUSERACTIONS_] = lic.EndUserActions;
				returnObj[_LIC_ENDUSERSERNO_] = lic.SerNoEndUser;
				// The parentheses hold "<serial or marker>=<raw value>", for example "(-EVAL-=…)"
				// for an evaluation license.
				returnObj[_LIC_ENDUSERMSG_] =
					string.Format("Self-Service Users: {0}, {1} Actions ({2}={3}).", lic.EndUserLimit, lic.EndUserActions,
						(lic is Base.ModelData.LicFull) ? lic.SerNoEndUser : _EVAL_, lic.EndUserRaw.ToString());

				if (lic.ActionLimit > 0)
				{
					returnObj[_LIC_ACTIONS_] = lic.ActionLimit;
				}
			}
			//
			// Featurees
			if (!string.IsNullOrEmpty(lic.Features))
			{
				// Each present connector feature adds a limit or flag key, a message key, and for
				// full licenses a serial key.
				Base.Services.LicFeatures features = Base.Services.LicFeatures.Create(lic.Features);
				if (features.HasFeature(Base.ModelData.LicenseFeature.WebSvcConnector))
				{
					returnObj[_LIC_FEATWEB_] = lic.WebsLimit;
					string webSecureEndpoints = (lic.WebsMicroLimit > 0) ? string.Format("+{0}", lic.WebsMicroLimit) : "";
					if (lic is Base.ModelData.LicFull)
					{
						returnObj[_LIC_FEATWEBSERNO_] = licFull.SerNoWebS;
						returnObj[_LIC_FEATWEBMSG_] = string.Format("WebSvc Connector: active, {0}{1} inbound connections ({2}).", lic.WebsLimit, webSecureEndpoints, licFull.SerNoWebS);
					}
					else
						returnObj[_LIC_FEATWEBMSG_] = string.Format("WebSvc Connector: active, {0}{1} inbound connections ({2}).", lic.WebsLimit, webSecureEndpoints, _EVAL_);
				}
				//
				if (features.HasFeature(Base.ModelData.LicenseFeature.SqlServerDbConnector))
				{
					// The SQL connector has no limit, so the value 1 only marks it as active.
					returnObj[_LIC_FEATSQL_] = 1;
					if (lic is Base.ModelData.LicFull)
					{
						returnObj[_LIC_FEATSQLSERNO_] = licFull.SerNoSQL;
						returnObj[_LIC_FEATSQLMSG_] = string.Format("SQL-DB Connector: active ({0}).", licFull.SerNoSQL);
					}
					else
						returnObj[_LIC_FEATSQLMSG_] = string.Format("SQL-DB Connector: active ({0}).", _EVAL_);
				}
				//
				if (features.HasFeature(Base.ModelData.LicenseFeature.EMailConnectorIn))
				{
					returnObj[_LIC_FEATMAIL_] = lic.EmailInLimit;
					if (lic is Base.ModelData.LicFull)
					{
						returnObj[_LIC_FEATMAILSERNO_] = licFull.SerNoMail;
						returnObj[_LIC_FEATMAILMSG_] = string.Format("EMail-In Connector: active, {0} inbound connections ({1}).", lic.EmailInLimit, licFull.SerNoMail);
					}
					else
						returnObj[_LIC_FEATMAILMSG_] = string.Format("EMail-In Connector: active, {0} inbound connections ({1}).", lic.EmailInLimit, _EVAL_);

				}
				//
				if (features.HasFeature(Base.ModelData.LicenseFeature.PasswordSvrConnector))
				{
					// Like the SQL connector, the password server connector is only marked active
					// with 1.
					returnObj[_LIC_FEATPWS_] = 1;
					if (lic is Base.ModelData.LicFull)
					{
						returnObj[_LIC_FEATPWSSERNO_] = licFull.SerNoPWS;
						returnObj[_LIC_FEATPWSMSG_] =  string.Format("PasswordSvr Connector: active ({0}).", licFull.SerNoPWS);
					}
					else
						returnObj[_LIC_FEATPWSMSG_] = string.Format("PasswordSvr Connector: active ({0}).", _EVAL_);
				}
			}
			//
			// Outputs
			return returnObj;
		}
	}
}
