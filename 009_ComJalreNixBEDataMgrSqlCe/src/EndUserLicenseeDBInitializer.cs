using System.Data.Entity;

namespace Com.JalreNix.BE.DataMgr.SqlCe
{
    /// <summary>
    /// Gives a licensee file that lacks it the licensee table; the file itself is made by
    /// LicenseeMgr with SqlCeEngine.
    /// </summary>
    class EndUserLicenseeDBInitializer : IDatabaseInitializer<EndUserLicenseeContext>
    {
        public void InitializeDatabase(EndUserLicenseeContext context)
        {
            context.CreateEndUserLicenseeSet();
        }
    }
}
