using System;
using System.Globalization;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Windows;

namespace Com.JalreNix.Shared.License
{
    /// <summary>
    ///     Operations for checking and modifying JalreNix license
    /// </summary>
    /// <remarks>
    ///     Licenseconstraints are typically implmented as following :
    ///     - Each Protector coded license has hardware, usercount and timebased constraints
    ///     - To support new licensing models a LicFeature (usercategory) 'User' is added since version 4
    /// </remarks>
    public class LicenseOperations
    {               
        /// <summary>
        /// Static settings shared by every caller; Initialize and SetProxy must run before the
        /// first _GetInstance call, because the cached instance keeps the values it was built with.
        /// </summary>
        static bool LICFIXED = false;
        static bool LICTEST = false;
        static string LicenseFile;
        static string InternetProxy = null;
        static bool Reset = false;

        internal static bool FORCENORMALIZE { get; private set; }
        /// <summary>
        /// Initialize Data
        /// </summary>
        /// <param name="licfile">license file</param>
        /// <param name="normalize">normalize user names</param>
        /// <param name="usefixed">use unprotected system license file</param>
        internal static void Initialize(string licfile, bool normalize=false, bool usefixed=false, bool lictest=false)
        {
            // Changing these after an instance exists has no effect until something forces a
            // rebuild, since only SetProxy sets Reset.
            LicenseFile = licfile;
            FORCENORMALIZE = normalize;
            LICFIXED = usefixed;
            LICTEST = lictest;
        }
        /// <summary>
        /// set InternetProxy
        /// </summary>
        /// <param name="proxy">proxy name</param>
        internal static void SetProxy(string proxy)
        {
            InternetProxy = proxy;
            // Forces the next _GetInstance call to drop the cached instance and build a new one
            // with the new proxy.
            Reset = true;
        }

        /// <summary>
        /// Cached licence implementation, built lazily by _GetInstance and kept until Reset is set.
        /// </summary>
        static LicCode _instance = null;
        // to support multiple unique instances of LicenseProtector (fix for #72583)
        static readonly object _syncObj  = new object();

        /// <summary>
        /// create static instance on first necessity
        /// </summary>
        /// <returns>singleton instance</returns>
        internal static LicCode GetInstance()
        {
            return _GetInstance();
        }

        /// <summary>
        /// register a demo license - delegates to GetInstance.RegisterDemo
        /// </summary>
        /// <param name="licData">license data to register</param>
        /// <returns>true on success, false on system fault</returns>
        internal static bool RegisterDemoVersion(LicInfo licData, out string errmsg)
        {
            // The lock keeps RegisterDemo and the LastError read together, so another thread
            // cannot overwrite LastError between the two.
            lock (_syncObj)
            {
                var obj = _GetInstance();

                bool worked = obj.RegisterDemo(licData);
                // LastError is only passed on when registration fails; on success the caller gets
                // an empty string.
                errmsg = !worked ? obj.LastError : string.Empty;
                return worked;
            }
        }

        /// <summary>
        /// Read license from given location 
        /// </summary>
        /// <param name="withMNT">compare version strings with maintenace check</param>
        /// <returns>LicInfo as specified in path, or null if file does not exist</returns>
        internal static LicInfo ReadLicense(out string errmsg, bool withMNT = false)
        {
            lock (_syncObj)
            {
                // withMNT only matters when no instance is cached yet; an existing instance is
                // returned unchanged whatever the flag.
                var obj = _GetInstance(withMNT);

                var lic = obj.ReadLicense();
                // LastError is always copied, so errmsg can hold text even when a licence object
                // is returned.
                errmsg = obj.LastError;
                return lic;
            }
        }

        /// <summary>
        /// Normalize Username according to License setting
        /// </summary>
        /// <param name="username">username</param>
        /// <returns>username without preceeding or trailing spaces</returns>
        internal static string ToNormalized(string username)
        {
            // A null username throws here. Upper-casing uses the current culture, so the result
            // can depend on the thread culture.
            string un = username.Trim();
            return (FORCENORMALIZE)
                    ? un.ToUpper(CultureInfo.CurrentCulture)
                    : un;
        }

        /// <summary>
        /// Check whether username needs Normalization
        /// </summary>
        /// <param name="username">username</param>
        /// <returns>true if the trimmed username differs from its normalized form</returns>
        internal static bool WouldNormalize(string username)
        {
            // Trims first, so whitespace alone never counts as needing normalisation; only case
            // changes under FORCENORMALIZE do.
            username = username.Trim();
            var norm = ToNormalized(username);

            return !string.Equals(username, norm, StringComparison.Ordinal);
        }

        /// <summary>
        /// checks whether pre-existing or new user is allowed by this license
        /// </summary>
        /// <param name="currLic">current license</param>
        /// <param name="username">username</param>
        /// <returns>true if user is already registered or limit is not exceedeed, else false</returns>
        internal static bool CheckUserLicense(LicInfo currLic, string username, bool enableDeactivated = false)
        {
            // Without a module, the check applies to the base licence module.
            return CheckUserLicense(LicenseModule.licBase, currLic, username, enableDeactivated);
        }
        internal static bool CheckUserLicense(LicenseModule mod, LicInfo currLic, string username, bool enableDeactivated = false)
        {
            lock (_syncObj)
            {
                var obj = _GetInstance();
                return obj.CheckUserLicense(mod, currLic, username, enableDeactivated);
            }
        }

        /// <summary>
        /// returns the number of endUserItems currently registered
        /// </summary>
        /// <returns>number of registered items</returns>
        public static int GetEndUserItemCount()
        {
            // Unlike the calls above, the count and period wrappers below call _GetInstance
            // without taking _syncObj.
            var obj = _GetInstance();
            return obj.GetEndUserItems();
        }
        /// <summary>
        /// returns the number of adminUserItems currently registered
        /// </summary>
        /// <returns>number of registered items</returns>
        public static int GetAdminUserItemCount()
        {
            var obj = _GetInstance();
            return obj.GetAdminUserItems();
        }

        /// <summary>
        /// initializes endUserLimit with activation key
        /// </summary>
        /// <param name="activationKey">activation key</param>
        internal static bool CanInitEndUserData(string activationKey, out string errorMsg)
        {
            var obj = _GetInstance();
            return obj.CanInitEndUserData(activationKey, out errorMsg);
        }

        /// <summary>
        /// increment endUserItems by 1
        /// </summary>
        internal static int IncEndUserItems()
        {
            var obj = _GetInstance();
            return obj.IncEndUserItems(1);
        }
        /// <summary>
        /// increment AdminUserItems by 1
        /// </summary>
        internal static int IncAdminUserItems()
        {
            var obj = _GetInstance();
            return obj.IncAdminUserItems(1);
        }
        /// <summary>
        /// return period of EndUser Licences
        /// </summary>
        public static DateTime GetEndUserPeriod()
        {
            var obj = _GetInstance();
            return obj.GetEndUserPeriod();
        }
        /// <summary>
        /// return period of Admin Licences
        /// </summary>
        public static DateTime GetAdminUserPeriod()
        {
            var obj = _GetInstance();
            return obj.GetAdminUserPeriod();
        }

        /// <summary>
        /// reset the number of endUserItems
        /// </summary>
        /// <param name="reset">resetfunction</param>
        /// <param name="item">item used for reset</param>
        /// <returns>boolean</returns>
        public static bool ResetEUL(Func<CItem,bool> reset, CItem item)
        {
            var obj = _GetInstance();
            return obj.ResetEUL(reset, item);
        }
        /// <summary>
        /// reset the number of AdminUserItems
        /// </summary>
        /// <param name="reset">resetfunction</param>
        /// <param name="item">item used for reset</param>
        /// <returns>boolean</returns>
        public static bool ResetAUL(Func<CItem, bool> reset, CItem item)
        {
            var obj = _GetInstance();
            return obj.ResetAUL(reset, item);
        }
        

        internal static string GetData(string key)
        {
            var obj = _GetInstance();
            return obj.GetData(key);
        }

        /************************************* private section *******************************************************/
        private static LicCode _GetInstance(bool withMNT=false)
        {            
            // Reset is checked before the cache test, so a proxy change always rebuilds the
            // instance on the next call.
            if (Reset)
            {
                _instance = null;
                Reset = false;
            }
            var machine = NetworkInfo.GetMachineNameFQDN();

            // The fixed file licence takes priority when configured; otherwise the protector-based
            // licence is built.
            if (null == _instance && LICFIXED)
            {
                _instance = new LicFixed(WinHelper.GetVersion(true), machine, LicenseFile);
            }

            if (null == _instance)
            {
                // The version string is only passed when withMNT is set, and only on the call that
                // first creates the instance.
                _instance = new LicProtector(new LicProtector.ProtectorConfig(withMNT ? WinHelper.GetVersion(true).ToString() : null, machine, LicenseFile, InternetProxy));
            }
            return _instance;
        }
    }
}
