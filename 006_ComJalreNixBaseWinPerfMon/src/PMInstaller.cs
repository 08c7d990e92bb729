/*
 * Installs and removes a fixed set of performance-monitor categories, adding up each call's
 * integer result.
 */
using static Com.JalreNix.Base.WinPerfMon.PerfMon;
using Com.JalreNix.Util.Windows;

namespace Com.JalreNix.Base.WinPerfMon
{
    public class PMInstaller
    {
        public static int Install()
        {
            // Operands run left to right, and every Install call runs whatever earlier ones
            // return.
            return 0 + _SCRStatusCategory.Install() + _SCRScriptingCategory.Install() + _ValvaNexCategory.Install() +
                   _SCRDatabaseCategory.Install() + _SCRConnectorsCategory.Install();
        }

        public static int Uninstall()
        {
            // The four deletions by name run before the five per-category Uninstall calls.
            return 0 + PerfmonCategory.DeleteCategory("SCRExecution") + PerfmonCategory.DeleteCategory("SCRStatus") +
                   PerfmonCategory.DeleteCategory("ValvaNex") + PerfmonCategory.DeleteCategory("SCRDatabase") +
                   _SCRStatusCategory.Uninstall() + _SCRScriptingCategory.Uninstall() + _ValvaNexCategory.Uninstall() +
                   _SCRDatabaseCategory.Uninstall() + _SCRConnectorsCategory.Uninstall();
        }
    }
}
