/*
 * Lists the license modules that CheckUserLicense receives for user checks.
 */
namespace Com.JalreNix.Shared.License
{
    internal enum LicenseModule
    {
        licBase,
        licMnt,
        licOEM,
        licWsvc,
        licSql, licEmail, licEndUser, licPwdServer, licEval,licReEnable
    }
}
