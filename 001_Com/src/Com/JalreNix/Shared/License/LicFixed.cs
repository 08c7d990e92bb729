/*
 * Builds a license from an INI file or an IINI object without copy protection: the License and
 * Customer sections fill a LicFull, or a LicDemo when the type is LIC_DEMO. The content is then
 * checked, in order, for a DSA signature, a matching major version and the machine name. If a
 * check fails, the license keeps the data it was built from, but its type is changed to ERROR and
 * the message is stored in Comment and in _error. Everything happens in the constructor, and
 * ReadLicense only hands back that cached result. Per-user checks always allow the user.
 */
using System;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.INI;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;
using Com.JalreNix.Util.Windows;

namespace Com.JalreNix.Shared.License
{
    /// <summary>
    /// Read and Check LicFixed from a given File
    /// </summary>
    /// <remarks>
    /// Intended to be used as Non-Copy protection from local SR12 SystemLicense
    /// </remarks>
    internal class LicFixed : LicCode
    {
        /// <summary>
        /// Default UserLimit when the file has no UserLimit entry; UsersRemaining then defaults to
        /// the same value.
        /// </summary>
        static readonly int _featureBorder = 5;   // unlimited disabled features
        /// <summary>
        /// Verification key text that _CheckSignature passes to CryptoDSA.CheckSignature; changing
        /// it changes which signed files are accepted.
        /// </summary>
        static readonly string verifkey = "BgIAAAAiAABEU1MxAAQAAM/13Z2w+Wxn13dsiAzNqyFRi6Q+6NPotPVoGOv3byKm+M92Tf3JkEiQ\r\n"
     + "b+oCZ4SAWfp/9hXjOTs2XKF/yOoIfpDVcCgCjfb6CeDRcDBEkwYN5kuFwlg93Gwh+eeYp3ewZWrx\r\n"
     + "ZkakVNSQH2UC5QMJod5XpE0VX4hv0aaxAKQMdcnRw0vGeOnnBIXbyPLxqBvTdOwNRI+t0vWBaLvB\r\n"
     + "9MDh2H8rZ7UJ0YHO20lefJmzcPbJvjvTaFposlCNSj2m9u/TCWgoU4GKXDP50mb+2AopvGhXKNsV\r\n"
     + "BA0v/sjVuCR9ty4t0255OrundefdJMXfhbodJBYJKk1pQvUFE0FNUiz0c3Pdws/e9XoGBKb0hpWD\r\n"
     + "Wit30kyBSk2T4vVKwTeVVrh0a2nlU7B3LZnLZeIQtKM4npV54fjymPWkENABRxBneSxTTDANJqVK\r\n"
     + "LujFeD6LTfm5Trxm5ekpbquUv1AyEbHfT6t2V1jVR/Yo6lNP6h2UqLhZsDFHFZGe2QiJzjm+zMII\r\n"
     + "UwL7JkAqKXsd8FQhsVKKhh2rAVV7YQEAAA1AHTxpJs8Hx3kKdegPydUOwPDI";

        /// <summary>
        /// Set once during construction and returned by each ReadLicense call; it is either the
        /// parsed license or an error license.
        /// </summary>
        LicInfo _lic;
        /// <summary>
        /// Empty when every check passed; otherwise it holds the first failure message, which
        /// ReadLicense copies into LastError.
        /// </summary>
        string _error = "";

        /// <summary>
        /// Create LicFixed from file for specified version and machine
        /// </summary>
        /// <param name="myVersion">Major Version check against (e.g. "5.0.101110")</param>
        /// <param name="myMachine">current machineName check against</param>
        /// <remarks>
        /// In case of error _lic is set to an Error License and LastError is assigned the Error Message
        /// </remarks>
        public LicFixed(Version myVersion, string myMachine, string path)
        {
            try
            {
                var ini = WinHelper.CreateINIFromFile(path, '#');
                _Init(ini, myVersion, myMachine);
            }
            catch (Exception x)
            {
                // Any exception from reading or checking the file becomes an error license, so
                // this constructor does not throw. The message goes to both _error and LastError,
                // because ReadLicense restores LastError from _error.
                _error = $"Failed to load fixed license from file '{path}': {x.Message}";
                LastError = _error;
                RuntimeFeedback.ErrorEvent(_error);
                _lic = _CreateErrorLicense(_error);
            }
        }

        /// <summary>
        /// Create LicFixed from configured ini for specified version and machine
        /// </summary>
        /// <param name="ini">assigned IINI (normally from file path')</param>
        /// <param name="myVersion">Major Version check against (e.g. "5.0.101110")</param>
        /// <param name="myMachine">current machineName check against</param>
        public LicFixed(IINI ini, Version myVersion, string myMachine)
        {
            // There is no try/catch here, so exceptions from reading the INI reach the caller and
            // no object is created.
            _Init(ini, myVersion, myMachine);
        }

        internal override LicInfo ReadLicense()
        {
            // LastError is reset from _error on every call, which replaces anything a caller or
            // subclass assigned in between.
            LastError = _error;
            return _lic;
        }

        internal override bool ExistUserLicense(LicenseModule mod, LicInfo currLic, string username)
        {
            throw new NotImplementedException();
        }

        internal override bool CheckUserLicense(LicenseModule mod, LicInfo currLic, string username, bool enable=false)
        {
            // Always returns true, whatever the module, license, user name or enable flag, so a
            // fixed license puts no limit on users.
            return true;
        }

        /// <summary>
        /// The license is built before it is checked, so even an error license still carries the
        /// file's dates, limits and customer data. MntVersion is set afterwards, whatever the check
        /// result.
        /// </summary>
        private void _Init(IINI ini, Version myVersion, string myMachine)
        {
            _lic = _CreateLicense(ini);
            _error = _CheckLicense(ini, myVersion, myMachine);
            if (!string.IsNullOrEmpty(_error))
            {
                _MakeErrorLicense(_lic, _error);
            }

            // SR12 - we want to be able to return MntVersion for maintenance checks
            if (_lic is LicFull)
            {
                (_lic as LicFull).MntVersion = myVersion.ToString();
            }
        }

        /// <summary>
        /// Used only when the file could not be loaded; Created uses local time here, whereas
        /// _CreateLicense uses UTC.
        /// </summary>
        private static LicInfo _CreateErrorLicense(string error)
        {
            var lic = new LicFull();
            lic.DisplayName = "built-in error license";
            lic.Created = DateTime.Now;
            _MakeErrorLicense(lic, error);
            return lic;
        }

        /// <summary>
        /// Changes only the type and the comment; every other field stays as it was read.
        /// </summary>
        private static void _MakeErrorLicense(LicInfo lic, string error)
        {
            lic.LicenseType = LicenseTypes.ERROR;
            lic.Comment = error;
        }

        /// <summary>
        /// LicenseType is parsed ignoring case, and a missing or unknown value falls back to
        /// LIC_FULL, so only an explicit LIC_DEMO produces a LicDemo.
        /// </summary>
        private LicInfo _CreateLicense(IINI ini)
        {
            LastError = "";

            LicenseTypes licType;
            if (!Enum.TryParse(ini.GetString("License", "LicenseType", ""), true, out licType))
                licType = LicenseTypes.LIC_FULL;

            LicInfo lic = null;
            if (licType == LicenseTypes.LIC_DEMO)
            {
                lic = new LicDemo();
            }
            else
            {
                lic = new LicFull();
            }

            // A file without ExpiresOn therefore expires 100 days in the past, so RemainingDays is
            // about -100 and the license counts as expired.
            var cexp = DateTime.UtcNow.AddDays(-100.0);
            lic.LicenseType = licType;
            lic.DisplayName = ini.GetString("License", "DisplayName", ini.Name);
            var created = ini.GetDateTime("License", "Created", DateTime.UtcNow);
            lic.Created = DateTime.SpecifyKind(created, DateTimeKind.Utc);
            var ExpiresOn = ini.GetDateTime("License", "ExpiresOn", cexp);
            lic.ExpiresOn = DateTime.SpecifyKind(ExpiresOn, DateTimeKind.Utc);
            // The INI values are longs that are narrowed to int.
            lic.UserLimit = (int)ini.GetLong("License", "UserLimit", _featureBorder);
            lic.UsersRemaining = (int)ini.GetLong("License", "UsersRemaining", lic.UserLimit);
            lic.Features = ini.GetString("License", "Features", "");
            lic.WebsLimit = (int)ini.GetLong("License", "WebsLimit", 0);   // 'new in sr10'
            // A positive web limit adds the WUS feature on top of the Features string read just
            // above.
            if (lic.WebsLimit > 0)  // 'new in sr10'
                _AddLicFeature(lic, LicenseFeature.WUS); // #76378 - add WUS licfeature for

            lic.MailAddress = ini.GetString("Customer", "MailAddress", "");
            lic.FirstName = ini.GetString("Customer", "FirstName", "");
            lic.LastName = ini.GetString("Customer", "LastName", "");
            lic.Company = ini.GetString("Customer", "Company", "");
            lic.Street = ini.GetString("Customer", "Street", "");
            lic.ZIPCode = ini.GetString("Customer", "ZIPCode", "");
            lic.City = ini.GetString("Customer", "City", "");
            lic.Country = ini.GetString("Customer", "Country", "");

            // Runs only after ExpiresOn is stored, because the overload below reads the expiry
            // back from the license.
            _SetExpiry(lic);
            _AddLicFeatures(lic);

            // For a full license the maintenance end equals the license expiry.
            if (lic is LicFull)
            {
                (lic as LicFull).MntUntil = DateTime.SpecifyKind(lic.ExpiresOn, DateTimeKind.Utc);
            }

            // The trial length defaults to 30 days when the entry is missing.
            if (lic is LicDemo)
            {
                (lic as LicDemo).TrialDays = (int)ini.GetLong("License", "TrialDays", 30);
            }

            return lic;
        }

        /// <summary>
        /// Takes the expiry from the license itself and sets RemainingDays and Expired through the
        /// base helper; returns true when RemainingDays is negative.
        /// </summary>
        private static bool _SetExpiry(LicInfo newLic)
        {
            DateTime expireOn = newLic.ExpiresOn;
            _SetExpiry(newLic, expireOn);

            bool expired = newLic.RemainingDays < 0;
            newLic.Expired = expired;

            return expired;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure is returned, so a bad signature hides
        /// any version or machine mismatch. An empty string means every check passed.
        /// </summary>
        private static string _CheckLicense(IINI ini, Version myVersion, string myMachine)
        {
            string res = _CheckSignature(ini);
            if (!string.IsNullOrEmpty(res))
            {
                return res;
            }

            if (!_CheckVersion(ini.GetStringCollection("License", "Versions", true), myVersion))
            {
                return string.Format("Product version: {0}", myVersion);
            }

            if (!_CheckMachine(ini.GetStringCollection("License", "Machines", true), myMachine))
            {
                return string.Format("Machine name: {0}", myMachine);
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads Sig1 from the Signature section and verifies it against the contents produced by
        /// SerializeContents(true, true, "Signature"). A missing or empty signature fails with its
        /// own message.
        /// </summary>
        private static string _CheckSignature(IINI ini)
        {
            var sig = ini.GetString("Signature", "Sig1", "");

            if (!string.IsNullOrEmpty(sig))
            {
                if (!CryptoDSA.CheckSignature(ini.SerializeContents(true,true,"Signature"), sig, verifkey))
                    return "Signature invalid";
                else
                    return "";
            }
            return "Signature missing.";
        }

        /// <summary>
        /// Compares only the major part: for version 5.0.101110, an entry "5.1" splits to "5" and
        /// matches, while "15" or "50" do not. Blank entries are skipped, and an empty list never
        /// matches.
        /// </summary>
        private static bool _CheckVersion(string[] versions, Version myVer)
        {
            string myMajor;

            myMajor = myVer.Major.ToString();

            foreach (var licVer in versions)
            {
                if (!string.IsNullOrWhiteSpace(licVer))
                {
                    var spl = licVer.Split('.');
                    if (myMajor.Equals(spl[0]))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Requires an exact, case-insensitive ordinal match with the machine name passed in; an
        /// empty list never matches.
        /// </summary>
        private static bool _CheckMachine(string[] machines, string myMachine)
        {
            foreach (var licMachine in machines)
            {
                if (myMachine.Equals(licMachine, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
