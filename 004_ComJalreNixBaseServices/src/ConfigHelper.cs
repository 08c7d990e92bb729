/*
 * Creates and refreshes the built-in configuration entities in an EntityContext: roles and their
 * rights, the admin role assignment, tags, targets, connectors and app configs for product name
 * and version. Most Grant and Setup methods fetch or create an entity by a well-known ID through
 * __GrantEntity. Some then overwrite its fields on every run, while others fill defaults only when
 * the out flag reports a new entity. Other helpers create the XML entity handler, check the
 * product name and version stamps, verify configuration links, keep a last-known-good copy of the
 * config file, and build the service base URIs from AppEnv settings.
 */
namespace Com.JalreNix.Base.Services {
    using Com.JalreNix.Base.ModelData;
    using Com.JalreNix.Base.Settings;
    using Com.JalreNix.Util.DotNet;
    using Com.JalreNix.Util.Entities.Framework;
    using Com.JalreNix.Util.Entities.Helper;
    using Com.JalreNix.Util.Logging;
    using Com.JalreNix.Util.Util;
    using Com.JalreNix.Util.Windows;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public class ConfigHelper {

        #region Make sure roles, connectors, targets etc are in place

        // on first init, ensure that built-in roles exist
        public static bool GrantDefaultRoles(EntityContext ctx) {
            // The four flags come from __GrantEntity; the method returns true if any of them is
            // set.
            bool bl1, bl2, bl3, bl4;

            // Administrator Role
            SetAdminRoleRights(ctx.__GrantEntity<Role>(WellKnownIDs.ID_ROLE_ADMIN, out bl1),
                                        AppStrings.RBAC.ROLE_ADMIN_DISPLAYNAME);

            // Operator Role
            SetOperatorRoleRights(ctx.__GrantEntity<Role>(WellKnownIDs.ID_ROLE_OPERATOR, out bl2),
                                        AppStrings.RBAC.ROLE_OPERATOR_DISPLAYNAME);

            // Team Role (cannot re-configure, just admin and warning)
            var r3 = ctx.__GrantEntity<Role>(WellKnownIDs.ID_ROLE_TEAM, out bl3);
            // The three editor rights are cleared after SetAdminRoleRights because it sets every
            // right to true. Reversing the order would leave this role with full admin rights.
            SetAdminRoleRights(r3, AppStrings.RBAC.ROLE_TEAM_DISPLAYNAME);
            r3.LicEditor = false;
            r3.RoleEditor = false;
            r3.TagEditor = false;

            // End User Role (cannot re-configure, just operator)
            SetOperatorRoleRights(ctx.__GrantEntity<Role>(WellKnownIDs.ID_ROLE_ENDUSER, out bl4),
                                        AppStrings.RBAC.ROLE_ENDUSER_DISPLAYNAME);

            // The non-short-circuit | changes nothing here, because each flag was already assigned
            // above. Every role's rights and display name are rewritten on each call, whatever the
            // flags say.
            return bl1 | bl2 | bl3 | bl4;
        }

        // on first init, ensure the built-in admin account, system tags, local execution target and global settings exist
        public static void GrantBuiltInEntities(EntityContext ctx) {
            bool n;
            // The assignment and its Windows-group claim are built only when the out flag reports
            // a new entity. An existing assignment keeps whatever role and claims it already has.
            var admins = ctx.__GrantEntity<RoleAssignment>(WellKnownIDs.ID_ROLEASSIGN_ADMIN, out n);
            if ( n ) {
                // the local Windows administrators; DrataNex ADMINS replaces this claim by the admins group
                admins.DisplayName = "Administrators";
                admins.SetRole(WellKnownIDs.GetADMINRole(ctx));
                var claim = ctx.CreatePublishedEntity<RoleClaim>();
                claim.DisplayName = AppStrings.WINROLECLAIM_DISPLAYNAME;
                claim.ClaimType = AppStrings.RBAC.CLAIMTYPE_WINGROUP;
                claim.ClaimValue = AppStrings.RBAC.CLAIMVALUE_WINADMINS;
                claim.MyRoleAssignment = admins;
            }

            _GrantTag(ctx, WellKnownIDs.ID_TAG_DEV, AppStrings.DEV_TAG_DISPLAYNAME);
            _GrantTag(ctx, WellKnownIDs.ID_TAG_LIB, AppStrings.LIB_TAG_DISPLAYNAME);
            _GrantTag(ctx, WellKnownIDs.ID_TAG_UPLOAD, AppStrings.UPLOAD_TAG_DISPLAYNAME);
            _GrantTag(ctx, WellKnownIDs.ID_TAG_QUERY, AppStrings.QUERY_TAG_DISPLAYNAME);

            // The display name and "." as computer name are written only when the target is new,
            // so later edits to an existing local target survive.
            var local = ctx.__GrantEntity<Target>(WellKnownIDs.ID_TARGETITEM_LOCALEXECUTION, out n);
            if ( n ) {
                local.DisplayName = AppStrings.LOCAL_TARGET_DISPLAYNAME;
                local.ComputerName = ".";
            }

            // singleton
            if ( ! ctx.GetEntities<GlobalSettings>().Any() )
                ctx.CreatePublishedEntity<GlobalSettings>().DisplayName = "GlobalSettings";
        }

        /// <summary>
        /// A tag's display name is set only when it is new, so a renamed built-in tag keeps its
        /// name on later runs.
        /// </summary>
        static void _GrantTag(EntityContext ctx, int id, string displayname) {
            bool n;
            var tag = ctx.__GrantEntity<TagItem>(id, out n);
            if ( n )
                tag.DisplayName = displayname;
        }

        /// <summary>
        /// Every right starts out cleared by ResetRoleRights and is then turned on, so the outcome
        /// does not depend on what the stored role had before.
        /// </summary>
        static void SetAdminRoleRights(Role role, string displayname) {
            ResetRoleRights(role, displayname);
            // have all overwrite rights
            role.ActionEditor = true;
            role.ActionOperator = true;
            role.CredsEditor = true;
            role.LicEditor = true;
            role.RoleEditor = true;
            role.ScriptEditor = true;
            role.TagEditor = true;
            role.TargetEditor = true;
            role.ConnectEditor = true;
            role.SelectionEditor = true;
        }

        /// <summary>
        /// After the reset, ActionOperator is the only right left on.
        /// </summary>
        static void SetOperatorRoleRights(Role role, string displayname) {
            ResetRoleRights(role, displayname);
            // have operator right only 
            role.ActionOperator = true;
        }

        /// <summary>
        /// The loop clears every bool-typed data property in the Role schema, not just the ten
        /// named rights. Anything enabled later has to be set after this call.
        /// </summary>
        static void ResetRoleRights(Role role, string displayname) {
            // reset display - will be overridden by language change
            role.DisplayName = displayname;
            // disable all rights
            foreach (var dp in Role.Schema.DataProperties) {
                if ( dp.ClrType == typeof(bool) )
                    dp.SetData(role, false);
            }
        }

        /// <summary>
        /// Right names are added in a fixed order, and "Everyone" is always added last. For
        /// example, an operator role gives ["ActionOperator", "Everyone"]. A role with no rights
        /// still gives ["Everyone"].
        /// </summary>
        public static string[] GetRoleStrings(Role role) {
            List<string> names = new List<string>();
            if ( role.ActionEditor )
                names.Add("ActionEditor");
            if ( role.ActionOperator )
                names.Add("ActionOperator");
            if ( role.CredsEditor )
                names.Add("CredsEditor");
            if ( role.LicEditor )
                names.Add("LicEditor");
            if ( role.RoleEditor )
                names.Add("RoleEditor");
            if ( role.ScriptEditor )
                names.Add("ScriptEditor");
            if ( role.TagEditor )
                names.Add("TagEditor");
            if ( role.TargetEditor )
                names.Add("TargetEditor");
            if ( role.ConnectEditor )
                names.Add("ConnectEditor");
            if ( role.SelectionEditor )
                names.Add("SelectionEditor");

            names.Add("Everyone");

            return names.ToArray();
        }

        // on first init, ensure that Service itself can be invoked locally
        public static void SetupBuiltInConnectorInstances(AppEnv appenv, EntityContext ctx) {
            // web-self connector
            bool isNew1;
            // The display name and source IP are written on every call, whether or not the
            // connector is new.
            var wselfConnect = ctx.__GrantEntity<WebSvcConnect>(WellKnownIDs.ID_CONNECT_WSELF, out isNew1);
            wselfConnect.DisplayName = AppStrings.WebSvcConnectorSelf;
            wselfConnect.SourceIP = AppStrings.WebSvcConnectorSelfIP;
        }

        // targets - VC
        public static void SetupBuiltInVCConnector(AppEnv appenv, EntityContext ctx) {

            bool isNew0;
            var vcConnect = ctx.__GrantEntity<VCConnect>(WellKnownIDs.ID_CONNECT_VC, out isNew0);
            vcConnect.DisplayName = AppStrings.VCConnector;

            // Both values are rewritten on every call from AppEnv, and import modules are joined
            // with commas. For example, modules A and B give "A,B". Active is forced to true,
            // which overrides any stored deactivation.
            vcConnect.ScriptLibraryFolder = appenv.GetScriptMgrFolder();
            vcConnect.LIST_ImportModules = string.Join(",", appenv.GetImportModules());
            vcConnect.Active = true;

        }

        // targets - AHT
        public static void SetupBuiltInAzureHomeConnector(AppEnv appenv, EntityContext ctx) {
            var ahtConnect = ctx.__GrantEntity<AzureHomeConnect>(WellKnownIDs.ID_CONNECT_AHT, out var isNew);

            ahtConnect.DisplayName = AppStrings.AHTConnector;

            // The same four INI values are read again in SetupBuiltInAzureHomeTenant.
            var ini = appenv.INI;

            // INI settings that should exist in case the ini has been modified
            bool useSTS = ini.GetString(AppStrings.INI.STS.Section,
                                        AppStrings.INI.STS.AuthMode, 
                                        AppStrings.RBAC.AuthModeOFF).Trim().Equals(AppStrings.RBAC.AuthModeMSAL, StringComparison.OrdinalIgnoreCase);
            // useSTS is true only when the trimmed AuthMode value equals the MSAL mode, ignoring
            // case. A missing key falls back to the OFF mode and gives false.
            string appid = ini.GetString(AppStrings.INI.STS.Section,
                                         AppStrings.INI.STS.AADAudience, string.Empty).Trim();
            string tenantid = ini.GetString(AppStrings.INI.STS.Section,
                                            AppStrings.INI.STS.AADTenant, string.Empty).Trim();
            string thumbprint = ini.GetString(AppStrings.INI.STS.Section,
                                              AppStrings.INI.STS.AADThumbprint, string.Empty).Trim();

            // Active follows the INI auth mode on every call.
            ahtConnect.Active = useSTS;
            // Credentials are copied only when MSAL mode is on and both the app ID and the
            // thumbprint are non-empty. The tenant ID may be empty. Otherwise the previously
            // stored values are left as they are.
            if (useSTS && !string.IsNullOrEmpty(appid) && !string.IsNullOrEmpty(thumbprint) ) {
                ahtConnect.ApplicationID = appid;
                ahtConnect.TenantID = tenantid;
                ahtConnect.CertThumbprint = thumbprint;
            }
        }

        // targets - AHT Tenant
        public static void SetupBuiltInAzureHomeTenant(AppEnv appenv, EntityContext ctx) {
            // The fields below are reset on every call, so the tenant target always starts from a
            // direct connection with no owner, no via-target and no certificate data.
            var ahtTarget = ctx.__GrantEntity<TargetO365>(WellKnownIDs.ID_TARGETITEM_AZUREHOME, out var isNew);
            ahtTarget.DisplayName = AppStrings.AZUREHOME_TARGET_DISPLAYNAME;
            ahtTarget.ConnectAzureRM = true;
            ahtTarget.AzureModeAz = true;
            ahtTarget.ServicePrincipal = false;

            // no stale data - no global target - no cred tenant - direct connect
            ahtTarget.ARMUseCert = false;
            ahtTarget.TenantID = "";
            ahtTarget.ARMAppID = "";
            ahtTarget.ARMThumbprint = "";
            ahtTarget.ARMModule = "";
            // Passing null as owner and NullID as via-target detaches this target from any owner
            // or intermediate target that may have been stored.
            ahtTarget.SetMyOwner(null);
            ahtTarget.MyViaTarget_ID = WellKnownIDs.NullID;
            ahtTarget.SessionOptionsINI = "";

            // The same INI values as in SetupBuiltInAzureHomeConnector are read here.
            var ini = appenv.INI;
            bool useSTS = ini.GetString(AppStrings.INI.STS.Section,
                                        AppStrings.INI.STS.AuthMode,
                                        AppStrings.RBAC.AuthModeOFF).Trim().Equals(AppStrings.RBAC.AuthModeMSAL, StringComparison.OrdinalIgnoreCase);
            string appid = ini.GetString(AppStrings.INI.STS.Section,
                                         AppStrings.INI.STS.AADAudience, string.Empty).Trim();
            string tenantid = ini.GetString(AppStrings.INI.STS.Section,
                                            AppStrings.INI.STS.AADTenant, string.Empty).Trim();
            string thumbprint = ini.GetString(AppStrings.INI.STS.Section,
                                              AppStrings.INI.STS.AADThumbprint, string.Empty).Trim();
            // Unlike the connector, this check ignores useSTS. A non-empty app ID and thumbprint
            // turn on certificate-based service principal login even when the auth mode is OFF.
            if (!string.IsNullOrEmpty(appid) && !string.IsNullOrEmpty(thumbprint)) {
                ahtTarget.ServicePrincipal = true;
                ahtTarget.ARMAppID = appid;
                ahtTarget.TenantID = tenantid;
                ahtTarget.ARMUseCert = true;
                ahtTarget.ARMThumbprint = thumbprint;
            }
        }

        public static void SetupBuiltInConnectors_Addon(AppEnv appenv, EntityContext ctx) {
            bool n;

            // Only the display name is written for the SQL connector, on every call.
            var sqlConnect = ctx.__GrantEntity<SQLConnect>(WellKnownIDs.ID_CONNECT_SQL, out n );
            sqlConnect.DisplayName = AppStrings.SQLConnector;

            // n is reset before each grant so that each connector's flag reflects only its own
            // call.
            n = false;
            var eoutCon = ctx.__GrantEntity<EmailOutConnect>(WellKnownIDs.ID_CONNECT_EOUT, out n);

            // The display name is refreshed on every call. The port, TLS, timeout and sender
            // defaults are written only for a new connector, which starts out inactive.
            if ( eoutCon != null ) {
                eoutCon.DisplayName = AppStrings.EOutConnector;
                // reset - setup just to be in state
                if ( n ) {
                    eoutCon.Active = false;
                    eoutCon.Host = "";
                    eoutCon.Port = 587;
                    eoutCon.UseTLS = true;
                    eoutCon.Timeout = 100;
                    eoutCon.UseCredAsSender = true;
                    eoutCon.Sender = "";
                    eoutCon.CredUser = "";
                    eoutCon.Anonymous = true;
                }
            }

            n = false;
            var einCon = ctx.__GrantEntity<EmailInConnect>(WellKnownIDs.ID_CONNECT_EIN, out n);

            // As above, the IMAP defaults for port 993, SSL, folders and idle minutes are applied
            // only when the connector is new, and it starts out inactive.
            if ( einCon != null ) {
                einCon.DisplayName = AppStrings.EInConnector;
                // reset - setup just to be in state
                if ( n ) {
                    einCon.Active = false;
                    einCon.Port = 993;
                    einCon.UseSSL = true;
                    einCon.Timeout = 100;
                    einCon.DoneFolder = AppStrings.IMAPDoneStringDefault;
                    einCon.InFolder = AppStrings.IMAPInStringDefault;
                    einCon.IdleMinutes = AppStrings.IMAPIdleDefault;
                }
            }
            n = false;
            var pwdCon = ctx.__GrantEntity<PwdConnect>(WellKnownIDs.ID_CONNECT_PWD, out n);

            // A new password connector starts out inactive, with no server API selected, port 0
            // and an empty status text. Only the display name is refreshed on later runs.
            if ( pwdCon != null ) {
                pwdCon.DisplayName = AppStrings.PasswordConnector;
                // reset - setup just to be in state
                if ( n ) {
                    pwdCon.Active = false;
                    pwdCon.Host = "";
                    pwdCon.Port = 0;
                    pwdCon.UseSSL = true;
                    pwdCon.Timeout = 100;
                    pwdCon.CredUser = "";
                    pwdCon.PwdAPI = PwdServer.None;
                    pwdCon.RT_StatusInfo = "";
                }
            }
        }

        #endregion

        #region helpers - entity management

        // startup init
        public static EntityXMLHandler CreateHandlerAndLoadConfig(AppEnv env, ISchemaRegistry model, string entityXMLFile, string secFileOption = "") {
            // In config mode the XML is loaded right away and passed in as data, and the
            // secondary-file option is an empty string. Otherwise the model-based constructor is
            // used, with the caller's secFileOption.
            if ( AppEnv.ConfigMode ) {
                var streamProvider = new EntityXMLFileStreamProvider();
                var data = EntityXMLHandler.LoadEntityXML(streamProvider, entityXMLFile, model);
                return new EntityXMLHandler(data, streamProvider, entityXMLFile, WinHelper.GetVersion(true), "");
            }
            else {
                return new EntityXMLHandler(model, new EntityXMLFileStreamProvider(), entityXMLFile, secFileOption, WinHelper.GetVersion(true));
            }
        }

        // this must be compatible with customer data
        public static void CheckHandlerProduct(EntityContext ctx, string entityXMLFile, string checkedproductname, string productname_alt = null) {

            // check product name - must exist, may be legacy private
            var cfg = AppConfigHelper.ReadProductNameCfg(ctx);
            // A missing product-name config is fatal and throws ArgumentException.
            if ( cfg == null )
                throw new ArgumentException("FATAL: EntityXML product name missing: " + entityXMLFile);

            var pn = cfg.CfgValue1;
            // If the stored name matches the alternate name, it is rewritten to the checked name
            // and accepted. For example, with alt "Old" and stored "Old", the stored value becomes
            // checkedproductname.
            if ( ! string.IsNullOrEmpty(productname_alt) && productname_alt.Equals(pn)) {
                cfg.CfgValue1 = checkedproductname;
                return;
            }

            // The comparison is an exact, case-sensitive string match. Any other stored name
            // throws.
            if ( ! checkedproductname.Equals( pn) )
                throw new ArgumentException(string.Format("FATAL: Invalid EntityXML file - wrong product ('{0}', '{1}', {2})", checkedproductname, pn, entityXMLFile));

        }

        // only used in case of a fresh entityxml (config or backup)
        public static EntityXMLHandler CreateHandlerAndNewConfig(EntityContext ctx, string entityXMLFile, System.Version productversion) {
            var streamProvider = new EntityXMLFileStreamProvider();
            // This constructor takes an existing context instead of loading from the file.
            return new EntityXMLHandler(ctx, streamProvider, entityXMLFile, productversion);
        }

        public static bool VersionStamp(EntityContext ctx, string productname, System.Version productversion) {
            // A null version or one with major 0 turns version stamping off. The method logs a
            // warning and returns false without touching the context.
            if (productversion == null || productversion.Major == 0)
                {
                Log.DALVIREN.WarnFormat("[{0} v{1}] Version checks disabled.", productname, productversion);
                return false;
                }

            // always make sure this exists
            AppConfigHelper.GrantInitialProductVersion(ctx, productversion, productname);

            // A null current-version entry is treated as a fresh file, and the method returns
            // false.
            var curr = AppConfigHelper.GrantCurrentVersion(ctx, productversion, productname);
            if ( curr == null ) // fresh file
                return false;

            // Returns true when CompareVersion finds the stored current version differs from
            // productversion, and false when they are equal.
            return 0 != AppConfigHelper.CompareVersion(curr, productversion);
        }

        public static void GrantDefaultAppConfigs(EntityContext ctx, string company, string checkedproductname, string displayproductname, int schemaMajor, int schemaMinor) {
            // default cfgs
            if ( AppConfigHelper.ReadSchemaVersionCfg(ctx) == null ) {
                // The schema version config is created only once, with the company as its display
                // name and schemaMajor.schemaMinor as its value. Later schema changes go through
                // WriteSchemaUpdate.
                var c = ctx.CreatePrivateEntity<AppConfig>();
                c.CfgType = AppConfigHelper.APPCFG_TYPE_SCHEMAVERSION;
                c.DisplayName = company;
                c.WriteAsVersion(new System.Version(schemaMajor, schemaMinor));
                c.Publish();
            }

            var cp = AppConfigHelper.ReadProductNameCfg(ctx);
            // The product-name config is created if it is missing. Its display name and CfgValue1
            // are then overwritten on every call, including right after Publish.
            if ( cp == null ) {
                cp = ctx.CreatePrivateEntity<AppConfig>();
                cp.CfgType = AppConfigHelper.APPCFG_TYPE_PRODUCTNAME;
                cp.Publish();
            }
            cp.DisplayName = displayproductname;
            cp.CfgValue1 = checkedproductname;
        }

        // get the product display name from entity context
        public static string GetProductDisplayName(IEntitiesHandler handler) {
            return AppConfigHelper.ReadProductDisplayName(handler.GetCtx());
        }

        public static string FixProductDisplayName(EntityContext ctx, string from, string to) {
            // With no product-name config, the method returns "to" and changes nothing.
            var productNameCfg = AppConfigHelper.ReadProductNameCfg(ctx);
            if ( productNameCfg == null )
                return to;
            // The stored name is replaced only if it is empty or equals "from". For example, from
            // "A" and to "B": a stored "A" becomes "B", while a stored "C" stays and "C" is
            // returned.
            if ( string.IsNullOrEmpty(productNameCfg.DisplayName) || productNameCfg.DisplayName.Equals(from) )
                productNameCfg.DisplayName = to;
            return productNameCfg.DisplayName;
        }

        // legacy - use direct call if (.NET) compatible
        public static System.Version WriteSchemaUpdate(EntityXMLHandler handler, string productname, System.Version productversion, System.Version fromVer, System.Version toVer) {
            // The update record is added to the context before the handler is marked, and the
            // return value is whatever SetSchemaUpdated returns.
            AppConfigHelper.AddSchemaUpdate(handler.GetCtx(), productname, productversion, fromVer, toVer);
            return handler.SetSchemaUpdated(toVer);
        }

        public static int FilterConfig(EntityContext ctx) {
            // rt is used only for the elapsed time in the warning.
            var rt = new ASRuntime();

            // first: verify local pointers
            int nc = ctx.VerifyNavLPointers();

            // only MN entities for now
            var schemata = ctx.GetRegisteredSchemata(). Where(schema => schema.IsMNEntityType()).ToList();
            // Counts from NavL pointer checks and from each MN entity schema are added together
            // into nc.
            foreach ( var schema in schemata )
                nc += ctx.VerifyMNEntities(schema);

            if ( nc > 0 )
                Log.DALVIREN.WarnFormat("Startup Config Health Check: Found {0} invalid NavL / MN entries. ({1})", nc, rt.Elapsed);

            // The return value is the total number of invalid entries found. Zero means the check
            // found nothing.
            return nc;
        }


        public static void BackupConfig(IEntitiesHandler handler, string entityXML, string entityXMLBackup) {
            // When the config was loaded from the secondary (.pre) copy, only the primary is saved
            // back. Skipping _MakeBackup keeps the last-known-good copy from being overwritten by
            // the repaired file.
            if ( handler.IsLoadedFromSecondary ) {
                // we have loaded from .pre (and now wrote to entityXML with passcode cleaning' to repair primary)
                // do not overwrite last known good!

                Log.DALVIREN.InfoFormat("Info: Repairing primary config {0}", entityXML);
                // save primary back
                handler.SaveChanges(true);
                return;
            }

            //  here, primary is loaded - keep same code as before...
            _MakeBackup(entityXML, entityXMLBackup);
        }

        /// <summary>
        /// This keeps up to two generations: "to" holds the last-known-good copy and "to.pre" the
        /// one before it. It returns true only when a new copy was made.
        /// </summary>
        private static bool _MakeBackup(string from, string to) {

            string bak = ".pre";

            try {
                var fic = new System.IO.FileInfo(from);
                var flast = new System.IO.FileInfo(to);
                var fpre = new System.IO.FileInfo(to + bak);

                // A missing file counts as length 0. Only file lengths are compared, not contents.
                long secCount = fic.Exists ? fic.Length : 0;
                long lastCount = flast.Exists ? flast.Length : 0;

                // we do NOT back up if old folder is 0
                // we do NOT back up if there is nothing changed (no purge side effect)
                if ( secCount != 0 && secCount != lastCount ) {
                    Log.DALVIREN.InfoFormat("Creating last-known-good config '{0}'...", to);
                    // The old .pre is deleted first because FileInfo.MoveTo throws if the
                    // destination already exists.
                    if ( fpre.Exists ) 
                        fpre.Delete();
                    if ( flast.Exists )
                        flast.MoveTo(to + bak);
                    fic.CopyTo(to, true);
                    return true;
                }
            }
            catch ( Exception ex ) {
                // Any IO error is logged as a warning and the method returns false, so startup
                // continues without a backup.
                Log.DALVIREN.WarnFormat(ex, "Error creating last-known-good config '{0}'", to);
            }
            return false;
        }

        #endregion  

        #region service helpers

        public static UriBuilder GetServiceBase(AppEnv env, string localhost, bool forServer = false) {
            // SSL choice and port come from AppEnv. Only a server caller (forServer) checks
            // whether the port is free.
            var ssl = env.UseSSL();
            var port = env.GetIPPort();
            if ( forServer && (! NetworkInfo.IsTcpPortAvailable(port) ) ) {
                Log.DALVIREN.DebugFormat("IP port {0} not available.", port);
                // if in use, pick another one
                var nextport = NetworkInfo.GetAvailableTcpPort(port + 1);
                if ( env.SetIPPort(nextport) )
                    Log.DALVIREN.InfoFormat("Set new IP Port: {0}", nextport);
                port = nextport;
            }
            
            // The scheme is https when SSL is enabled, otherwise http.
            var bu = new UriBuilder((ssl) ? "https" : "http", localhost, port);
            return bu;
        }
        public static Uri GetServiceBaseURI(AppEnv env, bool forServer = false) {
            // The host comes from ServerHost, unlike GetServiceODataUri, which uses UIHost.
            string localhost = env.ServerHost();
            var bu = GetServiceBase(env, localhost, forServer);
            return bu.Uri;
        }

        // to avoid intercepting messages to .../odata, always use 'here'
        public static Uri GetServiceODataUri(AppEnv env, string hostname = null) {
            // A non-empty hostname overrides UIHost. GetServiceBase is called without forServer,
            // so this path never reassigns the port.
            string localhost = (! string.IsNullOrEmpty(hostname)) ? hostname : env.UIHost();
            var bu = GetServiceBase(env, localhost);
            bu.Path = AppStrings.ODataRoute;
            return bu.Uri;
        }

        public static Uri GetSTSODataUri(STSOptions opt, string localhost) {

            // Returns null when STS is disabled. Otherwise it uses https unless ForceHttp is set,
            // with the STS local port and the OData route as path.
            if (opt.STSEnable) {
                var bu = new UriBuilder((opt.ForceHttp) ? "http" : "https", localhost, opt.LocalPort, AppStrings.ODataRoute);
                return bu.Uri;
            }

            return null;
        }

        #endregion

    }
}
