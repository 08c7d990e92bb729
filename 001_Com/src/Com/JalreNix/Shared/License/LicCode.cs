/*
 * Defines the shared base for license back-ends: ReadLicense, CheckUserLicense and
 * ExistUserLicense must be implemented, and every other operation is virtual and throws
 * NotImplementedException unless a subclass overrides it. Subclasses report failures through
 * LastError, which only they can set, and callers read it after a call returns false or null. The
 * protected static helpers work on LicInfo objects a subclass is building: merging customer
 * fields, setting expiry and remaining days, adding feature flags, and turning a minor version
 * into the highest value of its decade.
 */
using System;
using System.Collections.Generic;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.Shared.License
{
    internal abstract class LicCode
    {
        /// <summary>
        /// Only subclasses can assign this; it holds the message of the most recent failure and is
        /// not cleared by the base class.
        /// </summary>
        public string LastError { get; protected set; }
        internal string GetLastError() { return LastError;  }
        protected const byte COPY_PROTECTION_TYPE = 4; // equals LicensingConstants.BYTE_USE_BOTH

        /// <summary>
        /// Read license from given location 
        /// </summary>
        /// <returns>LicInfo as specified in path, or null if file does not exist</returns>
        internal abstract LicInfo ReadLicense();

        /// <summary>
        /// These default bodies throw instead of returning false, so calling an operation that a
        /// subclass does not override raises NotImplementedException at the call site.
        /// </summary>
        internal virtual bool RegisterDemo(LicInfo fromLic) { throw new NotImplementedException(); }

        /// <summary>
        /// Change activation key and re-init protection license
        /// </summary>
        /// <param name="activationKey">activation license number</param>
        /// <returns>true on succces</returns>
        internal virtual bool ActivateLicense(string activationKey, out bool isReused, LicInfo fromLic) { throw new NotImplementedException(); }
        
        internal virtual bool ActivateOfflineLicense(string unlockKey, string activationKey, out bool isReused, LicInfo fromLic) { throw new NotImplementedException(); }

        /// <summary>
        /// The default argument is the compile-time constant above, so a caller that omits id asks
        /// for code type 4.
        /// </summary>
        internal virtual string GetLicenseCode(byte id = COPY_PROTECTION_TYPE) { throw new NotImplementedException(); }
        internal virtual bool IsSerialNumber(string key) { throw new NotImplementedException(); }

        internal virtual bool IsLicenseInitialized() { throw new NotImplementedException(); }
        internal virtual bool CheckKeyModules(string[] keys, LicenseModule[] allowedModules) { throw new NotImplementedException(); }
        internal virtual bool CheckKeyExpired(string[] keys, bool ignoreUnset = false) { throw new NotImplementedException(); }
        internal virtual bool AddActivationKey(string key, out bool isReused) { throw new NotImplementedException(); }

        /// <summary>
        /// checks whether a new user is allowed by this license
        /// </summary>
        /// <param name="currLic">current license</param>
        /// <param name="username">username</param>
        /// <returns>true if user is already registered and active, or limit is not exceedeed, else false</returns>
        internal abstract bool CheckUserLicense(LicenseModule mod, LicInfo currLic, string username, bool enable=false);

        /// <summary>
        /// checks, whether the pre-existing user is allowed by this license
        /// </summary>
        /// <param name="currLic">current license</param>
        /// <param name="username">username</param>
        /// <returns>false if user is not found or deactivated</returns>
        internal abstract bool ExistUserLicense(LicenseModule mod, LicInfo currLic, string username);

        internal virtual bool DeactivateUserLicense(LicenseModule mod, LicInfo currLic, string username) { throw new NotImplementedException(); }

        internal virtual IEnumerable<string> GetActivatedUserLicenses(LicenseModule mod, bool activated = true) { throw new NotImplementedException(); }

        internal virtual bool SetData(string name, string value, bool visible = false)
        {
            throw new NotImplementedException();
        }

        internal virtual string GetData(string name)
        {
            throw new NotImplementedException();
        }

        internal virtual int IncEndUserItems(int inc = 1)
        {
            throw new NotImplementedException();
        }
        internal virtual int IncAdminUserItems(int inc = 1)
        {
            throw new NotImplementedException();
        }
        internal virtual bool ResetEndUserItems(bool triggerDBReset = false)
        {
            throw new NotImplementedException();
        }
        internal virtual bool ResetAdminUserItems(bool triggerDBReset = false)
        {
            throw new NotImplementedException();
        }
        internal virtual int GetEndUserItems()
        {
            throw new NotImplementedException();
        }
        internal virtual int GetAdminUserItems()
        {
            throw new NotImplementedException();
        }
        internal virtual bool CanInitEndUserData(string activationKey, out string errorMsg)
        {
            throw new NotImplementedException();
        }
        internal virtual bool ResetEUL(Func<CItem, bool> reset, CItem item)
        {
            throw new NotImplementedException();
        }
        internal virtual bool ResetAUL(Func<CItem, bool> reset, CItem item)
        {
            throw new NotImplementedException();
        }
        internal virtual DateTime GetEndUserPeriod()
        {
            throw new NotImplementedException();
        }

        internal virtual DateTime GetAdminUserPeriod()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Merges field by field: a non-empty value in fromLic overwrites toLic, while an empty or
        /// null one keeps the existing value. For example, fromLic.City "" with toLic.City "Bonn"
        /// leaves "Bonn". A null fromLic changes nothing, but toLic must be non-null whenever
        /// fromLic is not.
        /// </summary>
        protected static void _CopyCustomerData(LicInfo fromLic, LicInfo toLic)
        {
            if (null != fromLic)
            {
                toLic.Company = !string.IsNullOrEmpty(fromLic.Company) ? fromLic.Company : toLic.Company;
                toLic.FirstName = !string.IsNullOrEmpty(fromLic.FirstName) ? fromLic.FirstName : toLic.FirstName;
                toLic.LastName = !string.IsNullOrEmpty(fromLic.LastName) ? fromLic.LastName : toLic.LastName;
                toLic.MailAddress = !string.IsNullOrEmpty(fromLic.MailAddress) ? fromLic.MailAddress : toLic.MailAddress;
                toLic.Street = !string.IsNullOrEmpty(fromLic.Street) ? fromLic.Street : toLic.Street;
                toLic.ZIPCode = !string.IsNullOrEmpty(fromLic.ZIPCode) ? fromLic.ZIPCode : toLic.ZIPCode;
                toLic.City = !string.IsNullOrEmpty(fromLic.City) ? fromLic.City : toLic.City;
                toLic.Country = !string.IsNullOrEmpty(fromLic.Country) ? fromLic.Country : toLic.Country;
            }
        }

        /// <summary>
        /// SpecifyKind only relabels the value as UTC and does not shift the clock time. The return
        /// value and lic.Expired are true only for negative RemainingDays, so a license is still
        /// valid on the day it expires, when RemainingDays is 0.
        /// </summary>
        protected static bool _SetExpiry(LicInfo lic, DateTime expireOn)
        {
            lic.ExpiresOn = DateTime.SpecifyKind(expireOn, DateTimeKind.Utc);
            lic.RemainingDays = _GetRemainingDays(expireOn);

            bool expired = lic.RemainingDays < 0;
            lic.Expired = expired;

            return expired;
        }

        /// <summary>
        /// MinValue and MaxValue act as markers for "never valid" and "never expires" and map to
        /// fixed values of -1000 and 1000 instead of a computed difference. Otherwise the
        /// difference to local midnight today is truncated toward zero. For example, an expiry at
        /// noon yesterday gives -0.5 days, which becomes 0, so the license counts as expired only
        /// once a full day has passed.
        /// </summary>
        protected static int _GetRemainingDays(DateTime expiry)
        {
            if (expiry == DateTime.MinValue)
            {
                return -1000;
            }
            if (expiry == DateTime.MaxValue)
            {
                return 1000;
            }

            TimeSpan remaining = expiry.Subtract(DateTime.Today);
            return (int)remaining.TotalDays;
        }

        protected static void _SetMntUntil(LicFull lic, DateTime until)
        {
            // Like ExpiresOn, the maintenance date is only relabelled as UTC without conversion.
            lic.MntUntil = DateTime.SpecifyKind(until, DateTimeKind.Utc);
        }

        /// <summary>
        /// Parses the existing feature string, adds four fixed features, and writes the result back
        /// as a string, so features already listed in the license are kept.
        /// </summary>
        protected static void _AddLicFeatures(LicInfo lic)
        {
            var features = LicFeatures.Create(lic.Features);

            features
                .Add(LicenseFeature.WOW) // version 8 (9.7) - WOW - installationskey mit x86 und x64 
                .Add(LicenseFeature.ANY) // version 7 (9.4) - PSH - Powershell Commandlet für DALVIREN
                .Add(LicenseFeature.WEB) // version 6 - License Feature - WEB = nicht genug andere Lizensen(WebUser,Webusage)
                .Add(LicenseFeature.User) // version 4 
                ;

            lic.Features = features.AsFeatureString();
        }

        /// <summary>
        /// Same round trip as above, but for a single feature chosen by the caller.
        /// </summary>
        protected static void _AddLicFeature(LicInfo lic, LicenseFeature feature)
        {
            var features = LicFeatures.Create(lic.Features).Add(feature);
            lic.Features = features.AsFeatureString();
        }
        /// <summary>
        /// Rounds a minor version up to the last value of its decade and returns it as text: 0 to 9
        /// give "09", 37 gives 3*10+9 = "39", a negative value gives "0", and 100 or more is
        /// returned unchanged. The debug assertion reports values outside 0 to 99.
        /// </summary>
        protected static string _MaxMinor(int minor)
        {
            Log.DALVIREN.DbgAssertFormat(minor>=0 && minor<100, "Unexpected minor version {0}", minor);

            if (minor < 0)
                return "0";
            if (minor < 10)
                return "09";
            else if (minor<100)
            {
                var major = minor/10;
                major = 10*major+9;
                return major.ToString();
            }

            return minor.ToString();
        }
    }
}
