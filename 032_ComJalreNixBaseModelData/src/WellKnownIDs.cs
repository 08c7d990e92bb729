/*
 * Fixed negative entity IDs for built-in targets, roles, the administrator assignment, system tags
 * and connectors, with helpers that fetch each by ID from an EntityContext and predicates that
 * classify RoleAssignment objects. The same number is reused across entity kinds: -1 is the local
 * host target, the admin role, the admin assignment, the DEV tag and the SQL connector. An ID
 * therefore identifies an item only together with the type passed to GetEntity.
 */
using Com.JalreNix.Util.Entities.Framework;

namespace Com.JalreNix.Base.ModelData
{
    public static class WellKnownIDs
    {
        /// <summary>
        /// These are static readonly rather than const, so they cannot serve as case labels or
        /// attribute arguments.
        /// </summary>
        public static readonly int NullID = 0;

        public static readonly int ID_TARGETITEM_LOCALHOST = -1;
        public static readonly int ID_TARGETITEM_LOCALEXECUTION = -2;
        public static readonly int ID_TARGETITEM_AZUREHOME = -3;

        /// <summary>
        /// Same value as NullID (0).
        /// </summary>
        public static readonly int ID_USERCREDENTIALS_CURRENTUSER = 0;

        /// <summary>
        /// Each getter passes a fixed ID and entity type to ctx.GetEntity and returns whatever that
        /// call yields.
        /// </summary>
        public static TargetItem GetLocalExecutionTarget(EntityContext ctx)
        {
            return ctx.GetEntity<TargetItem>(ID_TARGETITEM_LOCALEXECUTION);
        }

        public static TargetItem GetLocalHostTarget(EntityContext ctx)
        {
            return ctx.GetEntity<TargetItem>(ID_TARGETITEM_LOCALHOST);
        }

        /// <summary>
        /// Reads the -3 item as TargetO365 rather than TargetItem.
        /// </summary>
        public static TargetO365 GetAzureHomeTarget(EntityContext ctx)
        {
            return ctx.GetEntity<TargetO365>(ID_TARGETITEM_AZUREHOME);
        }

        /* -- Role GUIDs -------------------------------------------------------------------- */

        public static readonly int ID_ROLE_ADMIN = -1;
        public static readonly int ID_ROLE_OPERATOR = -2;
        public static readonly int ID_ROLE_TEAM = -3;
        public static readonly int ID_ROLE_ENDUSER = -4;
        
        /// <summary>
        /// Role IDs -1 to -4, each read as a Role entity.
        /// </summary>
        public static Role GetADMINRole(EntityContext ctx) { return ctx.GetEntity<Role>(ID_ROLE_ADMIN); }
        public static Role GetOPERATORRole(EntityContext ctx) { return ctx.GetEntity<Role>(ID_ROLE_OPERATOR); }
        public static Role GetTEAMRole(EntityContext ctx) { return ctx.GetEntity<Role>(ID_ROLE_TEAM); }
        public static Role GetENDUSERRole(EntityContext ctx) { return ctx.GetEntity<Role>(ID_ROLE_ENDUSER); }

        public static readonly int ID_ROLEASSIGN_ADMIN = -1;

        /// <summary>
        /// Looks up the role assignment with ID -1, which is a different record from the admin role
        /// even though both use -1.
        /// </summary>
        public static RoleAssignment GetADMINAccount(EntityContext ctx) { return ctx.GetEntity<RoleAssignment>(ID_ROLEASSIGN_ADMIN); }
        /// <summary>
        /// Matches only the single assignment whose own ID is -1, while the IsAn/IsA checks below
        /// match any assignment by its Role_ID. All of them return false for null.
        /// </summary>
        public static bool IsTheADMINAccount(RoleAssignment account) { return account != null && account.ID == ID_ROLEASSIGN_ADMIN; }
        public static bool IsAnADMINAccount(RoleAssignment account) { return account != null && account.Role_ID == ID_ROLE_ADMIN; }
        public static bool IsAnOPERATORAccount(RoleAssignment account) { return account != null && account.Role_ID == ID_ROLE_OPERATOR; }
        public static bool IsATEAMAccount(RoleAssignment account) { return account != null && account.Role_ID == ID_ROLE_TEAM; }
        /// <summary>
        /// Declared with this, so it can also be called as account.IsAnENDUSERAccount(), and it
        /// still returns false on a null account.
        /// </summary>
        public static bool IsAnENDUSERAccount(this RoleAssignment account) { return account != null && account.Role_ID == ID_ROLE_ENDUSER; }

        /* -- "System" Tags ----------------------------------------------------------------- */

        public static readonly int ID_TAG_DEV = -1;
        public static readonly int ID_TAG_LIB = -2;
        public static readonly int ID_TAG_UPLOAD = -3;
        public static readonly int ID_TAG_QUERY = -4;

        /// <summary>
        /// System tags -1 to -4, each read as a TagItem.
        /// </summary>
        public static TagItem GetDEVTag(EntityContext ctx) { return ctx.GetEntity<TagItem>(ID_TAG_DEV); }
        public static TagItem GetLIBTag(EntityContext ctx) { return ctx.GetEntity<TagItem>(ID_TAG_LIB); }
        public static TagItem GetUPLOADTag(EntityContext ctx) { return ctx.GetEntity<TagItem>(ID_TAG_UPLOAD); }
        public static TagItem GetQRYTag(EntityContext ctx) { return ctx.GetEntity<TagItem>(ID_TAG_QUERY); }

        /* -- Connect Connectors by ID ------------------------------------------------------ */

        public static readonly int ID_CONNECT_SQL = -1;
        public static readonly int ID_CONNECT_WSELF = -2;
        public static readonly int ID_CONNECT_VC = -3;
        public static readonly int ID_CONNECT_EOUT = -4;
        public static readonly int ID_CONNECT_EIN = -5;
        public static readonly int ID_CONNECT_PWD = -6;
        public static readonly int ID_CONNECT_AHT = -7;

        /// <summary>
        /// Each connector kind has its own ID from -1 to -7 and is read with its own entity type.
        /// </summary>
        public static SQLConnect GetSQLConnector(EntityContext ctx) { return ctx.GetEntity<SQLConnect>(ID_CONNECT_SQL); }
        public static WebSvcConnect GetWebSelfConnector(EntityContext ctx) { return ctx.GetEntity<WebSvcConnect>(ID_CONNECT_WSELF); }
        public static VCConnect GetVCConnector(EntityContext ctx) { return ctx.GetEntity<VCConnect>(ID_CONNECT_VC); }
        public static EmailOutConnect GetEmailOutConnector(EntityContext ctx) { return ctx.GetEntity<EmailOutConnect>(ID_CONNECT_EOUT); }
        public static EmailInConnect GetEmailInConnector(EntityContext ctx) { return ctx.GetEntity<EmailInConnect>(ID_CONNECT_EIN); }
        public static PwdConnect GetPwdConnector(EntityContext ctx) { return ctx.GetEntity<PwdConnect>(ID_CONNECT_PWD); }
        public static AzureHomeConnect GetAHTConnector(EntityContext ctx) { return ctx.GetEntity<AzureHomeConnect>(ID_CONNECT_AHT); }
    }
}
