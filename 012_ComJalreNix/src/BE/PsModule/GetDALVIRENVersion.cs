/*
 * Writes the module version as a Version object taken from GetDALVIRENSettings.GetDALVIRENVersion,
 * so it matches the settings output.
 */
using System;
using System.Management.Automation;



namespace Com.JalreNix.BE.PsModule
{
    /// <summary>
    /// Cmdlet Get-DalvirenVersion: returns the same Version that Get-DalvirenSettings shows.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "DalvirenVersion")]
    [OutputType(new Type[] { typeof(Version) })]
    public class GetDALVIRENVersion : Cmdlet
    {
        protected override void ProcessRecord()
        {
            DALVIRENModule.InitOutput(this);

            try
            {
                var ver = GetDALVIRENSettings.GetDALVIRENVersion();

                base.WriteObject(ver);
            }
            catch (Exception ex)
            {
                // Any exception during the lookup, such as an unparsable file version, ends the
                // command as a terminating error.
                base.ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }
    }
}
