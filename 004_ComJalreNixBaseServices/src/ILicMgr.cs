/*
 * Declares license checks: validating the installed license, registering a demo version, and
 * per-user checks reporting failures through an out string.
 */
using Com.JalreNix.Base.ModelData;

namespace Com.JalreNix.Base.Services
{
    public interface ILicMgr
    {
        LicInfo ValidateLicense();

        LicInfo RegisterDemoVersion(RequestInfo reqInfo, LicInfo licDummy);

        bool CheckUserLicense(string user, out string error);

        bool CheckEndUserLicense(string user, out string error);

    }
}
