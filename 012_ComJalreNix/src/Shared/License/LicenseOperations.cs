/*
 * Wraps one cached LicCode object behind static methods used by the cmdlets and other callers.
 * Initialize sets the license file and flags, and SetProxy marks the cached object for
 * replacement. _GetInstance builds a LicFixed or LicProtector on first use, or again after a
 * reset, and returns the same object after that. Reads and changes of the license and its users
 * run under the shared _syncObj lock. The user-name helpers trim names and, when FORCENORMALIZE is
 * set, upper-case them, which the cmdlets use to match names.
 */
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.LicProtector.LicenseWrapper;
using Com.JalreNix.Util.Windows;
using System;
using System.Collections.Generic;
using Com.JalreNix.Util.DotNet;
using System.Globalization;

namespace Com.JalreNix.Shared.License
{
    public class LicenseOperations
    {
        /// <summary>
        /// Set only by Initialize and read only when _GetInstance creates a new object.
        /// </summary>
        private static string LicenseFile;

        /// <summary>
        /// Controls whether user names are upper-cased with the current culture when they are
        /// normalized. It is read by Disable-DalvirenLicensedUser to find invalid entries.
        /// </summary>
        internal static bool FORCENORMALIZE { get; private set; } = false;

        /// <summary>
        /// Doesn't set Reset, so if an instance already exists, the new file and flags have no
        /// effect until SetProxy forces the next call to rebuild it.
        /// </summary>
        internal static void Initialize(string licfile, bool normalize = false, bool usefixed = false, bool lictest = false)
        {
            LicenseFile = licfile;
            FORCENORMALIZE = normalize;
            LICFIXED = usefixed;
            LICTEST = lictest;
        }

        /// <summary>
        /// Changes the proxy and sets Reset, so the next _GetInstance call discards the cached
        /// object and builds a new one with this proxy.
        /// </summary>
        internal static void SetProxy(string proxy)
        {
            InternetProxy = proxy;
            Reset = true;
        }

        //---- public interface starts here

        internal static LicCode GetInstance()
        {
            return _GetInstance(false);
        }

        internal static bool RegisterDemoVersion(LicInfo licData, out string errmsg)
        {
            lock(_syncObj)
            {
                LicCode lic = _GetInstance();
                bool ok = lic.RegisterDemo(licData);
                // On success errmsg is string.Empty. On failure it holds LastError from the same
                // instance, read while the lock is still held.
                errmsg = ok ? string.Empty : lic.LastError;
                return ok;
            }
        }


        /// <summary>
        /// withMNT only changes anything when this call creates the instance, because a cached
        /// object is returned as it is. errmsg is always set to LastError, even after a successful
        /// read.
        /// </summary>
        internal static LicInfo ReadLicense(out string errmsg, bool withMNT = false)
        {
            lock (_syncObj)
            {
                LicCode lic = _GetInstance(withMNT);
                LicInfo retLic = lic.ReadLicense();
                errmsg = lic.LastError;
                return retLic;
            }
        }

        /// <summary>
        /// A null licData is passed by Enable-DalvirenLicensedUser; what LicCode does with null is up to
        /// it.
        /// </summary>
        internal static bool ActivateLicense(LicInfo licData, string activationKey, out bool isReused, out string errmsg)
        {
            // Holding the lock keeps the activation call and the LastError read on the same
            // instance together.
            lock (_syncObj)
            {
                LicCode lic = _GetInstance();
                bool ok = lic.ActivateLicense(activationKey, out isReused, licData);
                errmsg = ok ? "" : lic.LastError;
                return ok;
            }
        }

        internal static bool ActivateOfflineLicense(LicInfo licData, string unlockKey, string activationKey, out bool isReused, out string errmsg)
        {
            lock (_syncObj)
            {
                LicCode lic = _GetInstance();
                bool ok = lic.ActivateOfflineLicense(unlockKey, activationKey, out isReused, licData);
                errmsg = ok ? "" : lic.LastError;
                return ok;
            }
        }

        internal static string GetLicenseCode()
        {
            LicCode lic = _GetInstance();
            return lic.GetLicenseCode(4);
        }


        internal static bool IsSerialNumber(string key)
        {
            LicCode lic = _GetInstance();
            return lic.IsSerialNumber(key);
        }

        internal static bool CheckKeyModules(string[] keys, params LicenseModule[] allowedModules)
        {
            LicCode lic = _GetInstance();
            return lic.CheckKeyModules(keys, allowedModules);
        }
        internal static bool CheckKeyExpired(string[] keys, bool ignoreUnset = false)
        {
            LicCode lic = _GetInstance();
            return lic.CheckKeyExpired(keys, ignoreUnset);
        }

        internal static bool IsLicenseInitialized()
        {
            LicCode lic = _GetInstance();
            return lic.IsLicenseInitialized();
        }

        internal static bool AddActivationKey(string key, out bool isReused, out string errmsg)
        {
            lock (_syncObj)
            {
                LicCode lic = _GetInstance();
                bool ok = lic.AddActivationKey(key, out isReused);
                errmsg = ok ? "" : lic.LastError;
                return ok;
            }
        }

        /// <summary>
        /// Trims, then upper-cases in the current culture only when FORCENORMALIZE is set. For
        /// example, " bob " becomes "bob", or "BOB" when forced. A null name throws on Trim.
        /// </summary>
        internal static string ToNormalized(string username)
        {
            string ret = username.Trim();
            if (!FORCENORMALIZE)
                return ret;

            return ret.ToUpper(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Trims before comparing, so surrounding whitespace alone never counts. With
        /// FORCENORMALIZE off this is always false, and with it on, "Bob" gives true and "BOB"
        /// gives false.
        /// </summary>
        internal static bool WouldNormalize(string username)
        {
            username = username.Trim();
            var norm = ToNormalized(username);
            return !String.Equals(username, norm, StringComparison.Ordinal);
        }

        internal static bool CheckUserLicense(LicInfo currLic, string username, bool enableDeactivated = false)
        {
            // Uses licBase, the same module that GetMainModule returns.
            return CheckUserLicense(LicenseModule.licBase, currLic, username, enableDeactivated);
        }

        internal static bool CheckUserLicense(LicenseModule mod, LicInfo currLic, string username, bool enableDeactivated = false)
        {
            lock (_syncObj)
            {
                LicCode lic = _GetInstance();
                return lic.CheckUserLicense(mod, currLic, username, enableDeactivated);
            }
        }

        /// <summary>
        /// Always returns licBase, whatever license is passed in.
        /// </summary>
        internal static LicenseModule GetMainModule(LicInfo currLic)
        {
            return LicenseModule.licBase;
        }

        internal static bool ExistUserLicense(LicenseModule mod, LicInfo currLic, string username)
        {
            lock (_syncObj)
            {
                LicCode lic = _GetInstance();
                return lic.ExistUserLicense(mod, currLic, username);
            }
        }

        internal static bool DeactivateUserLicense(LicenseModule mod, LicInfo currLic, string userName)
        {
            lock (_syncObj)
            {
                LicCode lic = _GetInstance();
                return lic.DeactivateUserLicense(mod, currLic, userName);
            }
        }

        /// <summary>
        /// A null result from LicCode becomes an exception carrying LastError, so callers get
        /// either a sequence or an exception.
        /// </summary>
        internal static IEnumerable<string> GetUserLicenses(LicenseModule mod, bool activated = true)
        {
            LicCode lic = _GetInstance();
            var result = lic.GetActivatedUserLicenses(mod, activated);
            if (result == null)
                throw new Exception("Error accessing license: " + lic.LastError);

            return result;
        }

        #region Subjob functions


        /// <summary>
        /// Pass-through to the cached instance, without taking the lock.
        /// </summary>
        public static int GetEndUserItemCount()
        {
            LicCode lic = _GetInstance();
            return lic.GetEndUserItems();
        }

        public static int GetAdminUserItemCount()
        {
            LicCode lic = _GetInstance();
            return lic.GetAdminUserItems();
        }

        internal static bool CanInitEndUserData(string activationKey, out string errorMsg)
        {
            LicCode lic = _GetInstance();
            return lic.CanInitEndUserData(activationKey, out errorMsg);
        }

        internal static int IncEndUserItems()
        {
            LicCode lic = _GetInstance();
            return lic.IncEndUserItems();
        }

        internal static int IncAdminUserItems()
        {
            LicCode lic = _GetInstance();
            return lic.IncAdminUserItems();
        }

        public static DateTime GetEndUserPeriod()
        {
            LicCode lic = _GetInstance();
            return lic.GetEndUserPeriod();
        }

        public static DateTime GetAdminUserPeriod()
        {
            LicCode lic = _GetInstance();
            return lic.GetAdminUserPeriod();
        }

        public static bool ResetEUL(Func<CItem, bool> reset, CItem item)
        {
            LicCode lic = _GetInstance();
            return lic.ResetEUL(reset, item);
        }

        public static bool ResetAUL(Func<CItem, bool> reset, CItem item)
        {
            LicCode lic = _GetInstance();
            return lic.ResetAUL(reset, item);
        }

        internal static bool ResetEndUserItems(bool triggerDBReset = false)
        {
            LicCode lic = _GetInstance();
            return lic.ResetEndUserItems(triggerDBReset);
        }

        internal static bool ResetAdminUserItems(bool triggerDBReset = false)
        {
            LicCode lic = _GetInstance();
            return lic.ResetAdminUserItems(triggerDBReset);
        }
        #endregion

        #region Subscription-Mode-Data

        /// <summary>
        /// Pass-through to the cached instance's key/value store, without taking the lock.
        /// </summary>
        internal static bool SetData(string key, string value, bool visible = false)
        {
            LicCode lic = _GetInstance();
            return lic.SetData(key, value, visible);
        }

        internal static string GetData(string key)
        {
            LicCode lic = _GetInstance();
            return lic.GetData(key);
        }

        #endregion

        //---- No public interface below here!!

        private static bool LICFIXED = false;
        private static bool LICTEST  = false;
        private static string InternetProxy = null;
        /// <summary>
        /// Set by SetProxy and cleared by the next _GetInstance call, after it drops the cached
        /// object.
        /// </summary>
        private static bool Reset = false;

        /// <summary>
        /// One lock object is shared by every wrapper that locks, so those calls run one at a time
        /// across the process.
        /// </summary>
        private static readonly object _syncObj = new object();

        /// <summary>
        /// Null until the first _GetInstance call, and again after a reset. Every wrapper works on
        /// this one object.
        /// </summary>
        private static LicCode _instance = null;

        /// <summary>
        /// Drops the cached object if a reset is pending, then returns the cached object or builds
        /// one. For example, after SetProxy("p"), the next call creates a new LicProtector with
        /// proxy "p" unless LICFIXED is set.
        /// </summary>
        private static LicCode _GetInstance(bool withMNT = false)
        {
            if (Reset)
            {
                _instance = null;
                Reset = false;
            }

            // The machine name is looked up on every call, even when the cached object is returned
            // and the name goes unused.
            var machine = NetworkInfo.GetMachineNameFQDN();

            // With LICFIXED set, LicFixed is always built and the LicProtector branch below is
            // skipped.
            if (_instance == null && LICFIXED)
                _instance = new LicFixed(WinHelper.GetVersion(true), machine, LicenseFile);

            // withMNT passes the version string; otherwise the first config argument is null.
            if (_instance == null)
                _instance = new LicProtector(new LicProtector.ProtectorConfig(withMNT ? WinHelper.GetVersion(true).ToString() : null, machine, LicenseFile, InternetProxy));

            return _instance;
        }
    }
}
