/*
 * Defines an internal set of license modules, numbered explicitly from zero to nine.
 */
namespace Com.JalreNix.Shared.License
{
    enum LicenseModule
    {
        licBase = 0,
        licMnt = 1,
        licOEM = 2,
        licWsvc = 3,
        licSql = 4,
        licEmail = 5,
        licEndUser = 6,
        licPwdServer = 7,
        licEval = 8,
        licReEnable = 9
    }
}
