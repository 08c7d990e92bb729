using System.Collections.Generic;
using System.Linq;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.DirectoryServices;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;

namespace Com.JalreNix.OData.BLServices
{
    public partial class BLLayer
    {
        /// <summary>
        /// A new private entity of the schema named type, which must derive from baseschema and be
        /// creatable; null for any other name. The caller fills it in and publishes it.
        /// </summary>
        private EntityType _GetEntityTemplate<EntityType>(EntityContext ctx, string type, EntitySchema baseschema) where EntityType : BaseEntity
        {
            if (string.IsNullOrEmpty(type) || !ctx.HasRegisteredSchema(type))
                return null;
            EntitySchema schema = ctx.GetRegisteredSchema(type);
            if (schema.Abstract || !baseschema.IsDerivedSchema(schema))
            {
                Log.DALVIREN.WarnFormat("No template of type '{0}' for {1}.", type, baseschema.ClassName);
                return null;
            }
            return ctx.CreatePrivateEntity(schema) as EntityType;
        }

        /// <summary>
        /// Active Directory claims for the search string: the matching groups of the given domain (the
        /// current domain when empty), or, when no group matches, the matching users. Returns an error
        /// text, or null.
        /// </summary>
        string _FillADClaim(List<RoleClaim> results, string searchString, string searchDomain)
        {
            ADDomain domain = string.IsNullOrEmpty(searchDomain) ? ADDomain.GetCurrentDomain() : ADDomain.GetDomain(searchDomain);
            if (domain == null)
                return string.Format("Domain '{0}' not found.", searchDomain);
            foreach (IGroup group in domain.FindGroups(searchString, ADSearchScope.SubTree, MaxQueryCount).Values)
                AddGroupClaim(results, group);
            if (results.Count == 0)
                foreach (IUser user in domain.FindUsers(searchString, ADSearchScope.SubTree, MaxQueryCount).Values)
                    AddUserClaim(results, user);
            return null;
        }
    }
}
