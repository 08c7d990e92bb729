// Stand-in for the LicProtector licence engine (third-party wrapper, licence server): compiled into the
// library, since it derives from the internal Shared.License.LicCode. It always refuses: a licence file
// it reads is reported as not activated (type Expired, reason in Comment), a missing one as "no license"
// (type NoLicense), activation, registration, every key check and user grant fail; nothing is ever
// granted. Its data store (SetData/GetData: connector secrets, SQL connection string) is no licence
// check: it keeps each value as given, per machine, in $JALRENIX_STUBS_HOME/licprotector/<machine>.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Shared.License;
using Com.JalreNix.Util.DotNet;
using Stubs.Common;

namespace Com.JalreNix.Util.LicProtector.LicenseWrapper
{
    internal class LicProtector : LicCode
    {
        internal class ProtectorConfig
        {
            public string Version { get; }
            public string Machine { get; }
            public string LicFile { get; }
            public string Proxy { get; }

            public ProtectorConfig(string version, string machine, string licFile, string proxy)
            {
                Version = version;
                Machine = machine;
                LicFile = licFile;
                Proxy = proxy;
            }
        }

        private readonly ProtectorConfig _cfg;

        public LicProtector(ProtectorConfig cfg)
        {
            _cfg = cfg;
        }

        private bool _Refuse(string what)
        {
            LastError = string.Format("{0} refused: no LicProtector licence server on this machine ('{1}').", what, _cfg.Machine);
            return false;
        }

        internal override LicInfo ReadLicense()
        {
            if (string.IsNullOrEmpty(_cfg.LicFile) || !File.Exists(_cfg.LicFile))
            {
                LastError = "License file not found: " + _cfg.LicFile;
                var none = new LicDemo { DisplayName = "no license", LicenseType = LicenseTypes.NoLicense, Comment = LastError, HWID = _cfg.Machine };
                _SetExpiry(none, DateTime.MinValue);
                return none;
            }
            _Refuse("License validation");
            var lic = new LicDemo();
            lic.DisplayName = Path.GetFileName(_cfg.LicFile);
            lic.LicenseType = LicenseTypes.Expired;
            lic.Comment = "License not activated - " + LastError;
            lic.HWID = _cfg.Machine;
            lic.RT_InternetProxy = _cfg.Proxy;
            lic.MntVersion = _cfg.Version;
            lic.UserLimit = 0;
            lic.UsersRemaining = 0;
            _SetExpiry(lic, DateTime.MinValue);
            return lic;
        }

        internal override bool RegisterDemo(LicInfo fromLic) => _Refuse("Demo registration");
        internal override bool ActivateLicense(string activationKey, out bool isReused, LicInfo fromLic)
        {
            isReused = false;
            return _Refuse("Activation");
        }
        internal override bool ActivateOfflineLicense(string unlockKey, string activationKey, out bool isReused, LicInfo fromLic)
        {
            isReused = false;
            return _Refuse("Offline activation");
        }
        internal override bool AddActivationKey(string key, out bool isReused)
        {
            isReused = false;
            return _Refuse("Activation key");
        }
        internal override string GetLicenseCode(byte id = COPY_PROTECTION_TYPE)
        {
            _Refuse("License code");
            return string.Empty;
        }
        internal override bool IsSerialNumber(string key) => _Refuse("Serial number check");
        internal override bool IsLicenseInitialized() => _Refuse("License initialization");
        internal override bool CheckKeyModules(string[] keys, LicenseModule[] allowedModules) => _Refuse("Key module check");
        internal override bool CheckKeyExpired(string[] keys, bool ignoreUnset = false) => _Refuse("Key expiry check");
        internal override bool CheckUserLicense(LicenseModule mod, LicInfo currLic, string username, bool enable = false) => _Refuse("User license");
        internal override bool ExistUserLicense(LicenseModule mod, LicInfo currLic, string username) => _Refuse("User license");
        internal override bool DeactivateUserLicense(LicenseModule mod, LicInfo currLic, string username) => _Refuse("User deactivation");
        internal override IEnumerable<string> GetActivatedUserLicenses(LicenseModule mod, bool activated = true)
        {
            _Refuse("User license list");
            return null;
        }
        private string _DataFile => Path.Combine(StubsHome.Dir("licprotector"), _cfg.Machine + ".json");
        private static JsonObject _LoadData(string file) => File.Exists(file) ? (JsonObject)JsonNode.Parse(File.ReadAllText(file)) : new JsonObject();
        internal override bool SetData(string name, string value, bool visible = false)
        {
            var file = _DataFile;
            StubsHome.Locked(file, () =>
            {
                var all = _LoadData(file);
                all[name] = value;
                StubsHome.WriteAtomic(file, Encoding.UTF8.GetBytes(all.ToJsonString()));
            });
            return true;
        }
        internal override string GetData(string name) => (string)_LoadData(_DataFile)[name];
        internal override int IncEndUserItems(int inc = 1) => _Refuse("End user count") ? 0 : -1;
        internal override int IncAdminUserItems(int inc = 1) => _Refuse("Admin user count") ? 0 : -1;
        internal override int GetEndUserItems() => 0;
        internal override int GetAdminUserItems() => 0;
        internal override bool ResetEndUserItems(bool triggerDBReset = false) => _Refuse("End user reset");
        internal override bool ResetAdminUserItems(bool triggerDBReset = false) => _Refuse("Admin user reset");
        internal override bool CanInitEndUserData(string activationKey, out string errorMsg)
        {
            _Refuse("End user data");
            errorMsg = LastError;
            return false;
        }
        internal override bool ResetEUL(Func<CItem, bool> reset, CItem item) => _Refuse("End user reset");
        internal override bool ResetAUL(Func<CItem, bool> reset, CItem item) => _Refuse("Admin user reset");
        internal override DateTime GetEndUserPeriod() => DateTime.MinValue;
        internal override DateTime GetAdminUserPeriod() => DateTime.MinValue;
    }
}
