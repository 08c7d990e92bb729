/*
 * Bundles the strings that differ between program flavours: product, service and event log names,
 * the registry key and its 32-bit flag, and the product and license folders. Each internal factory
 * returns a new instance built from AppStrings constants, and AppStrings keeps one of them in its
 * Variant field. Every setter except ProductName's is private, so once a factory returns, only
 * ProductName can still change, and only from inside the assembly.
 */
namespace Com.JalreNix.Base.Settings
{
    /// <summary>
    /// Representation of replacement primitives for <see cref="AppStrings"/>, for OEM license or the two intended service flavours. 
    /// </summary>
    public class VarStrings
    {
        /// <summary>
        /// <para>Used in general for all places that normally read the due constant <see cref="AppStrings.ProductName"/>.</para>
        /// <para>For OEM this primitive can be switched at any time.</para>
        /// </summary>
        public string ProductName { get; internal set; }

        public string ServiceName { get; private set; }

        public string Registry { get; private set; }          // For Service Apps only

        public bool Registry32 { get; private set; }          // For Service Apps only

        public string ProductDir { get; private set; }
        
        public string EventlogSource { get; private set; }

        public string LicenseDir { get; private set; }

        /// <summary>
        /// ServiceName and ProductDir get the same text as ProductName. Registry, EventlogSource
        /// and LicenseDir are empty strings, not null.
        /// </summary>
        internal static VarStrings AsDefaults()
        {
            return new VarStrings()
            {
                ProductName = AppStrings.ProductName_SUA,
                ServiceName = AppStrings.ProductName_SUA,
                Registry = string.Empty,
                Registry32 = false,
                ProductDir = AppStrings.ProductName_SUA,
                EventlogSource = string.Empty,
                LicenseDir = string.Empty
            };
        }

        /// <summary>
        /// Starts from AsDefaults and replaces two fields; the private setters are writable here
        /// because this code is inside the class.
        /// </summary>
        internal static VarStrings AsAdminTeamEditionApp()
        {
            var vv = AsDefaults();
            vv.ProductName = AppStrings.ProductName_Admin;
            vv.ProductDir = AppStrings.ProductDir_Admin;
            return vv;
        }

        internal static VarStrings AsOperatorTeamEditionApp()
        {
            var vv = AsDefaults();
            vv.ProductName = AppStrings.ProductName_Operator;
            vv.ProductDir = AppStrings.ProductDir_Operator;
            return vv;
        }

        /// <summary>
        /// Built from scratch rather than from AsDefaults, so each of the seven fields is set
        /// explicitly.
        /// </summary>
        internal static VarStrings AsServiceApp()
        {
            return new VarStrings()
            {
                ProductName = AppStrings.ProductName_SVC,
                ServiceName = AppStrings.ServiceName_SVC,
                Registry = AppStrings.Registry_SVC,
                Registry32 = AppStrings.Registry_SVC32,
                ProductDir = AppStrings.ProductDir_SVC,
                EventlogSource = AppStrings.EventlogSource,
                LicenseDir = AppStrings.DefaultLicenseDir
            };
        }

        /// <summary>
        /// Differs from AsServiceApp only in product name, service name and event log source.
        /// </summary>
        internal static VarStrings AsNetworkServiceApp()
        {
            return new VarStrings()
            {
                ProductName = AppStrings.NW_ProductName,
                ServiceName = AppStrings.NW_ServiceName,
                Registry = AppStrings.Registry_SVC,
                Registry32 = AppStrings.Registry_SVC32,
                ProductDir = AppStrings.ProductDir_SVC,
                EventlogSource = AppStrings.NW_EventlogSource,
                LicenseDir = AppStrings.DefaultLicenseDir
            };
        }
    }

}
