using System;
using System.Management.Automation;


using Com.JalreNix.Base.Settings;
using Com.JalreNix.Base.Services;



namespace Com.JalreNix.BE.PsModule
{
    /// <summary>
    /// Cmdlet Get-DalvirenUri: writes the service OData URI and, when configured, the STS URI as a
    /// second object.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "DalvirenUri")]
    [OutputType(new Type[] { typeof(Uri) })]
    public class GetASRURI : Cmdlet
    {


        [Parameter(HelpMessage = "HTTPS: The exact host name, as specified in the certificate.")]
        public string CertHost { get; set; }


        protected override void ProcessRecord()
        {
            DALVIRENModule.InitOutput(this);

            try
            {
                // An empty or whitespace-only CertHost ends up empty after Trim and falls back to
                // the configured UI host.
                string host = "";

                if (!string.IsNullOrEmpty(CertHost))
                    host = CertHost.Trim();

                // If we dont have this, we assume we are on the same machine as the service:
                if (string.IsNullOrEmpty(host))
                    host = DALVIRENModule.GetAppEnv().UIHost();  // Dependent on the service host setting!
                else
                    WriteVerbose("Using exact host name '" + host + "'...");


                // With HTTPS the host must match the certificate name, which is why -CertHost
                // overrides the configured host.
                var uri = ConfigHelper.GetServiceODataUri(DALVIRENModule.GetAppEnv(), host);

                WriteObject(uri);

                // Sometimes we dont have this, or the user needs only the service Uri:

                var stss = ConfigHelper.GetSTSODataUri(DALVIRENModule.GetAppEnv().GetSTSOptions(), host);

                if (stss != null)
                    WriteObject(stss);
            }
            catch (Exception ex)
            {
                // Any failure ends the whole pipeline, not only the current record.
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }
    }
}
