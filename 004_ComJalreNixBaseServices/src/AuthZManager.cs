/*
 * Builds a case-insensitive, two-level index from claim type and claim value to the role
 * assignments carrying that claim, and answers lookups against it. The constructor fills the index
 * once. It walks each assignment's claims, skips disabled ones and those with an empty type or
 * value, and files the rest through _GrantType and _AddClaim. GetRoles trims its two inputs and
 * returns the stored list, or null when either level has no entry.
 */
namespace Com.JalreNix.Base.Services {
    using System.Collections.Generic;
    using Com.JalreNix.Base.ModelData;

    public class AuthZManager {

        /// <summary>
        /// Outer key is the claim type and inner key the claim value, both compared
        /// invariant-culture ignore-case, so "Group" and "group" share one bucket.
        /// </summary>
        Dictionary<string, Dictionary<string, List<RoleAssignment>>> _T
                        = new Dictionary<string, Dictionary<string, List<RoleAssignment>>>
                                (System.StringComparer.InvariantCultureIgnoreCase);

        public AuthZManager(IEnumerable<RoleAssignment> assms) {
            _Initialize(assms);
        }

        public List<RoleAssignment> GetRoles(string type, string value) {
            string ptype = type.Trim(), pvalue = value.Trim();

            if ( !_T.ContainsKey(ptype) )
                return null;
            var dic = _T[ptype];

            if ( !dic.ContainsKey(pvalue) )
                return null;
            return dic[pvalue];
        }

        int _Initialize(IEnumerable<RoleAssignment> assms) {
            int count = 0;
            foreach ( var assm in assms ) {
                foreach ( var claim in assm.MyRoleClaims ) {
                    var type = claim.ClaimType;
                    var value = claim.ClaimValue;
                    if ( !claim.Disabled && ! string.IsNullOrEmpty(type) && ! string.IsNullOrEmpty(value) ) {
                        _AddClaim(type, value, assm);
                        count++;
                    }
                }
            }
            return count;
        }

        void _AddClaim(string type, string value, RoleAssignment assm) {
            var dic = _GrantType(type);
            if (!dic.ContainsKey(value))
                dic[value] = new List<RoleAssignment>();
            // Contains keeps the list free of repeats, so an assignment holding the same type and
            // value twice is listed once.
            if ( !dic[value].Contains(assm) )
                dic[value].Add(assm);
        }

        Dictionary<string, List<RoleAssignment>> _GrantType(string type) {
            if ( !_T.ContainsKey(type) )
                _T[type] = new Dictionary<string, List<RoleAssignment>>
                                    (System.StringComparer.InvariantCultureIgnoreCase);
            return _T[type];
        }
    }

} // eof
