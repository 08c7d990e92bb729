/*
 * Schedules periodic license verification on a background worker. Start sets the first check one
 * minute ahead and registers CheckNextSchedule as the periodic callback, which returns early until
 * _nextTime unless a proxy change is flagged. Each due check calls ReadLicense, which stores the
 * license in the local config, reports it and writes event log entries. _PerformLicenseCheck then
 * turns the outcome into the next due time: a short retry after a missing or expired license, or a
 * full interval after a valid one.
 */
using System;
using System.Security;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Shared.License;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;

namespace Com.JalreNix.BE.ResourceMgr
{
	/// <summary>
	/// Periodically check whether license is valid.
	/// </summary>
	internal class LicenseChecker
	{
		/// <summary>
		/// Used as hours after a good check and as minutes after a failed one, so 24 gives a normal
		/// wait of 24 hours and a retry after 24 minutes.
		/// </summary>
		private readonly int _intervalHours;
		private readonly LocalConfig _localCfg;
		private DateTime _nextTime;

		public LicenseChecker(LocalConfig localCfg, int intervalHours)
		{
			_localCfg = localCfg;
			_intervalHours = intervalHours;
		}

		/// <summary>
		/// Start interval check.
		/// </summary>
		public LicenseChecker Start(PMWorkerFactory workerFactory, int msInterval)
		{
			_nextTime = DateTime.Now.AddMinutes(1);
			workerFactory.StartNewPeriodic(CheckNextSchedule, "LicenseChecker", msInterval);
			return this;
		}

		/// <summary>
		/// Called by background thread
		/// </summary>
		private void CheckNextSchedule(WorkerTaskBase task, object obj)
		{
			DateTime now = DateTime.Now;
			// check whether license proxy needs setting
			if (_localCfg.LocalAppEnv.GetLicenseProxyUpdated())
			{
				// A flagged proxy change forces an immediate check that skips the _nextTime wait.
				// The flag is cleared here so that later ticks go back to waiting for _nextTime.
				LicenseOperations.SetProxy(_localCfg.LocalINI.GetString(
					AppStrings.INI.General.Section, AppStrings.INI.General.InternetProxy, string.Empty));
				_localCfg.LocalAppEnv.ClearLicenseProxyUpdated();
			}
			else if (now < _nextTime)
			{
				return;
			}

			// The short retry time is stored before the check. If the check throws or is skipped
			// because of cancellation, the next attempt still waits that interval instead of
			// running on every tick.
			_nextTime = _GetNextTime(now, true);
			if (!task.CancelToken.IsCancellationRequested)
			{
				_nextTime = _PerformLicenseCheck(now);
			}
		}

		/// <summary>
		/// License has already been read and stored in _localCfg.
		/// </summary>
		private static void WriteEventlog(ServiceEventLogger evt, LicInfo lic, string errmsg)
		{
			if (evt == null) return;
			// No license is tested first and expiry second, so an expired full or demo license is
			// logged as expired rather than valid.
			if (lic.LicenseType == LicenseTypes.NoLicense)
				evt.ENoLicense(lic, errmsg);
			else if (lic.Expired)
				evt.ELicenseExpired(lic);
			else if (lic is LicFull)
				evt.IFullLicenseValid(lic as LicFull);
			else if (lic is LicDemo)
				evt.WEvalLicenseValid(lic as LicDemo);
            else Log.DALVIREN.DbgAssertFormat("Unknown license type {0}", lic.GetType());
		}

		/// <summary>
		/// Try to load and check license.
		/// </summary>
		/// <param name="error">ret message indicating error</param>
		/// <returns>LicInfo; never null, but some properties might indicate invalid license</returns>
		public LicInfo ReadLicense(out string error)
		{
			const string msg = "{0}License is {1} ({2}-User, {3} remaining), until {4} ({5}, {6}).";

			var rt = new ASRuntime();

			var license = LicenseOperations.ReadLicense(out error, true);
			// From here on the code uses the value returned by SetLicense, not the one just read.
			license = _localCfg.SetLicense(license);

			// The OEM product name is prefixed only for OEM licenses; otherwise the first
			// placeholder is empty.
			var oem = (license.IsOEM()) ? license.GetLicensedProduct() + " " : "";
			RuntimeFeedback.SuccessEvent(msg,
				oem, license.LicenseType,
				license.UserLimit, license.UsersRemaining,
				license.ExpiresOn.ToShortDateString(),
				license.RemainingDays, rt.Elapsed);
			WriteEventlog(_localCfg.Eventlog, license, error);
			if (license is LicFull licf)
			{
				string mntMsg = "";
                // A maintenance end at or before the fixed cutoff counts as no maintenance. A past
                // date reports expiry starting from the day after MntUntil.
                if (licf.MntUntil <= new DateTime(2000, 1, 1))
                    mntMsg = "No product maintenance!";
                else if (licf.MntUntil < DateTime.Today)
                    mntMsg = "Product maintenance expired since " +
                             licf.MntUntil.AddDays(1).ToShortDateString() + "!";
                if (!string.IsNullOrEmpty(mntMsg) && null != _localCfg.Eventlog)
                    _localCfg.Eventlog.WLicense(license, mntMsg);
                }
			return license;
		}

		private DateTime _GetNextTime(DateTime now, bool errorMode)
		{
			DateTime next;
			if (errorMode)
				next = now.AddMinutes(_intervalHours);
			else
				next = now.AddHours(_intervalHours);
			return next;
		}

		/// <summary>Check license and log the result.
		/// </summary>
		/// <returns>time of next license verification</returns>
		private DateTime _PerformLicenseCheck(DateTime now)
		{
			string error;
			LicInfo lic = ReadLicense(out error);
			bool errmode = false;
			// A null result, no license or an expired license puts the schedule in error mode,
			// which logs the error text and uses the short retry interval.
			if (null == lic)
				errmode = true;
			else if (lic.LicenseType == LicenseTypes.NoLicense)
				errmode = true;
			else if (lic.Expired)
				errmode = true;

			if (errmode)
				Log.DALVIREN.ErrorFormat("Error reading license: {0}", error);
			else if (!string.IsNullOrEmpty(error))
				Log.DALVIREN.InfoFormat("Reading license: {0}", error);

			return _GetNextTime(now, errmode);
		}
	}
}
