/*
 * Identifies the license modules that user license checks take.
 */
namespace Com.JalreNix.Shared.License
{
    internal enum LicenseModule
    {
        licBase, licMnt, licOEM, licWsvc, licSql, licEmail, licEndUser, licPwdServer, licEval, licReEnable
    }
}
