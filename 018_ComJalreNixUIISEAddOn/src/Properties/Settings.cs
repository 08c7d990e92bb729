namespace Com.JalreNix.UI.ISEAddOn.Properties
{
    /// <summary>
    /// The add-on's settings (user scope, kept by the .NET settings provider in the user's
    /// user.config). BackendURI is the service's OData root and must end with '/': the
    /// REST calls append entity set and action paths such as "PSScript(42)/Default.GetScriptContent".
    /// </summary>
    internal sealed partial class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default { get { return defaultInstance; } }

        /// <summary>
        /// Default: the service on this machine at its default port (AppStrings.DefaultIPPort)
        /// and OData route (AppStrings.ODataRoute).
        /// </summary>
        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("http://localhost:8091/JalreNix/")]
        public string BackendURI
        {
            get { return (string)this["BackendURI"]; }
            set { this["BackendURI"] = value; }
        }
    }
}
