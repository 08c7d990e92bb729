/*
 * Queries the local machine's account database through System.DirectoryServices.AccountManagement
 * and reports users, groups and computers as Match values carrying SID, SAM account name and type.
 * Each public query opens its own machine PrincipalContext. Name lookups either use a
 * query-by-example principal with the SAM name set (case-sensitive mode) or fetch every principal
 * of the type and match names in code. List queries filter through PrincipalFilter and sort by SAM
 * account name. GetLocalPrincipalByName and FindLocalPrincipals, given Unknown, recurse with Group
 * and User, never Computer; lookup failures end in null or empty lists, except a missing group in
 * GetLocalMembers, which throws.
 */
using System;
using SRLog = Com.JalreNix.Util.Logging.Log;
using System.DirectoryServices.AccountManagement;
using System.Collections.Generic;
using System.Linq;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Util.Windows
{
    // -------------------------------------------------------------
    // wrapper around windows principals
    // -------------------------------------------------------------
    public static class WinPrincipal
    {
        /// <summary>
        /// Unknown is the default argument of the queries and means no single type; each query
        /// handles it differently, as noted on that method.
        /// </summary>
        public enum PrincipalType
        {
            Unknown = 0,
            User = 1,
            Group = 2,
            Computer = 3
        }

        // -----------------------
        // class Principal match
        // -----------------------
        public class Match : System.IEquatable<Match>, IComparable<Match>
        {
            /// <summary>
            /// None of the three strings is ever null, because both constructors substitute an
            /// empty string; GetHashCode and CompareTo depend on SamAccountName being non-null.
            /// </summary>
            public string SID { get; internal set; }
            public string SamAccountName { get; internal set; }
            public PrincipalType Type { get; internal set; }

            internal Match(String sid, String sam, PrincipalType type)
            {
                SID = sid ?? "";
                SamAccountName = sam ?? "";
                Type = type;
            }

            internal Match(Principal principal)
            {
                SID = principal.Sid != null ? principal.Sid.Value : "";
                SamAccountName = principal.SamAccountName != null ? principal.SamAccountName : "";
                // Type comes from the principal's runtime class, tested in the order group, user,
                // computer; any other class gives Unknown.
                Type = principal is GroupPrincipal ? PrincipalType.Group : principal is UserPrincipal ? PrincipalType.User : principal is ComputerPrincipal ? PrincipalType.Computer : PrincipalType.Unknown;
            }

            public override bool Equals(object obj)
            {
                return this.Equals(obj as Match);
            }

            /// <summary>
            /// Hashes only SamAccountName, consistent with Equals(Match); a user and a group both
            /// named "Sales" are equal and hash alike, so they collapse in hash-based sets.
            /// </summary>
            public override int GetHashCode()
            {
                return SamAccountName.GetHashCode();
            }

            // Default comparer for Match type.
            public int CompareTo(Match other)
            {
                // A non-null match sorts before null, since comparing with null returns -1.
                if (other == null)
                    return -1;

                // Culture-sensitive String.CompareTo; List.Sort in FindLocalPrincipals relies on
                // this order.
                return this.SamAccountName.CompareTo(other.SamAccountName);
            }

            public bool Equals(Match other)
            {
                if (other == null)
                    return false;

                // Ordinal, case-sensitive comparison: "Admin" and "admin" are not equal; SID and
                // Type are ignored.
                return this.SamAccountName == other.SamAccountName;
            }

            // Custom comparer for the Match class
            public class MatchEComparer : IEqualityComparer<Match>
            {
                // Matches are equal if their account names are equal.
                public bool Equals(Match x, Match y)
                {
                    //Check whether the compared objects are null.
                    if (Object.ReferenceEquals(x, null) && Object.ReferenceEquals(y, null))
                        return true;

                    // Exactly one null side gives false; two non-null sides defer to Match.Equals,
                    // the SamAccountName comparison.
                    if (Object.ReferenceEquals(x, null) || Object.ReferenceEquals(y, null))
                        return false;

                    return x.Equals(y);
                }

                public int GetHashCode(Match x)
                {
                    //Check whether the object is null
                    if (Object.ReferenceEquals(x, null)) return 0;

                    // Null hashes to 0; otherwise Match.GetHashCode, so this comparer agrees with
                    // Match's own equality.
                    return x.GetHashCode();
                }
            }

            public class MatchComparer : IComparer<Match>
            {
                public int Compare(Match x, Match y)
                {
                    // A null x returns -1 whatever y is, even when y is null too; a null y with
                    // non-null x reaches CompareTo, which also returns -1.
                    if (x == null)
                        return -1;

                    return x.CompareTo(y);
                }
            }
        }

        // -----------------------
        // class PrincipalFilter as ISearchfilter type
        // -----------------------
        internal class PrincipalFilter : ISearchFilter<Principal>
        {
            protected override String GetStringToSearch(Principal element)
            {
                // Supplies the SAM account name as the text that ISearchFilter.FilterElements
                // matches against, as used by FindLocalPrincipals and GetLocalMembers.
                return element.SamAccountName;
            }
        }

        // -----------------------
        // class MatchFilter as ISearchfilter type
        // -----------------------
        internal class MatchFilter : ISearchFilter<Match>
        {
            // convert Match element to string
            protected override String GetStringToSearch(Match element)
            {
                // Same name source as PrincipalFilter, for lists of Match values.
                return element.SamAccountName;
            }
        }

        // -----------------------
        // static functions 
        // -----------------------
        
        // run query for FindLocalPrincipal 
        private static Principal FindLocalPrincipal(PrincipalType prType, String search, bool ignoreCase = true)
        {
            // Stays null when the type has no query principal, nothing matches or the search
            // throws; GetLocalPrincipalByName turns null into its not-found result.
            Principal princ = null;

            // use a principal context to query local account database
            using (var context = new PrincipalContext(ContextType.Machine))
            {
                Principal p = null;
                switch (prType)
                {
                    case PrincipalType.User: p = new UserPrincipal(context); break;
                    case PrincipalType.Group: p = new GroupPrincipal(context); break;
                    case PrincipalType.Computer: p = new ComputerPrincipal(context); break;

                    // Unknown lands here; the assert is logged, p stays null and the method
                    // returns null. GetLocalPrincipalByName never passes Unknown here.
                    default:
                        SRLog.Util.DbgAssertFormat("Unexpected PrincipalType '{0}' in query for local principal '{1}'", prType, search);
                        break;
                }
                
                if (p != null)
                {
                    if (!ignoreCase)
                    {
                        // Query-by-example: the store matches against this SAM name, and the
                        // shortest name among its results is taken.
                        p.SamAccountName = search;

                        PrincipalSearcher ps = new PrincipalSearcher();
                        ps.QueryFilter = p;
                        try
                        {
                            princ = ps.FindAll().OrderBy(x => x.SamAccountName.Length).FirstOrDefault();
                        }
                        catch (Exception e)
                        {
                            SRLog.Util.ErrorFormat(e, "Local Principal '{0}' not found on '{1}'.", search, Environment.MachineName);
                        }
                    }
                    else
                    {
                        // Case-insensitive path: p has no property set, so every principal of the
                        // type is fetched and the names are matched in code.
                        PrincipalSearcher ps = new PrincipalSearcher(p);
                        try
                        {
                            // Ordering by name length makes each FirstOrDefault below pick the
                            // shortest qualifying name; OrderBy is stable, so equal lengths keep
                            // the searcher's order.
                            IOrderedEnumerable<Principal> matches = ps.FindAll().OrderBy(x => x.SamAccountName.Length);

                            // An exact case-insensitive name wins; only if none exists does the
                            // substring search below run.
                            princ = matches.FirstOrDefault(x => string.Equals(x.SamAccountName, search, StringComparison.OrdinalIgnoreCase));
                            if (princ == null)
                            {
                                // Substring fallback: with groups "WebAdmins" and "Admins" and
                                // search "admin", no exact match exists and "Admins", the shorter
                                // name containing it, is chosen.
                                princ = matches.FirstOrDefault(x => x.SamAccountName.ToUpper().Contains(search.ToUpper()));
                            }
                        }
                        catch (Exception e)
                        {
                            SRLog.Util.ErrorFormat(e, "Local Principal '{0}' not found on '{1}'.", search, Environment.MachineName);
                        }
                    }
                }
            }

            return princ;
        }

        // get principal by SID
        public static String GetPrincipalNameBySID(String sid, PrincipalType prType = PrincipalType.Unknown)
        {
            Principal princ = null;

            // use a principal context to query local account database
            using (var context = new PrincipalContext(ContextType.Machine))
            {
                try
                {
                    // A known type restricts FindByIdentity to that principal class; Unknown
                    // searches across all principal types.
                    switch (prType)
                    {
                        case PrincipalType.User: princ = UserPrincipal.FindByIdentity(context, IdentityType.Sid, sid); break;
                        case PrincipalType.Group: princ = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, sid); break;
                        case PrincipalType.Computer: princ = ComputerPrincipal.FindByIdentity(context, IdentityType.Sid, sid); break;

                        default:
                            princ = Principal.FindByIdentity(context, IdentityType.Sid, sid);
                            break;
                    }
                }
                catch (Exception e)
                {
                    SRLog.Util.ErrorFormat(e, "Local SID '{0}' not found on '{1}'.", sid, Environment.MachineName);
                }
            }

            // Not found and lookup errors both end here and return null, so an error is logged
            // once as error and again as debug.
            if (princ == null)
            {
                SRLog.Util.DebugFormat("Local SID '{0}' not found on '{1}'.", sid, Environment.MachineName);
                return null;
            }

            // Can still be null when the found principal has no SAM account name.
            return princ.SamAccountName;
        }

        // query exact principal by name (exact match is returned) - WC is allowed
        public static Match GetLocalPrincipalByName(String pattern, PrincipalType prType = PrincipalType.Unknown, bool ignoreCase = true)
        {
            Principal princ = null;

            // Group/User case -> try group first, then user
            if (prType == PrincipalType.Unknown)
            {
                // Unknown tries Group, then User, and returns the first hit, so a group wins over
                // a user of the same name; computers are not searched.
                Match cm = GetLocalPrincipalByName(pattern, PrincipalType.Group, ignoreCase);
                if (cm == null)
                {
                    cm = GetLocalPrincipalByName(pattern, PrincipalType.User, ignoreCase);
                }
                return cm;
            }

            // remove all WC occurences
            if (!String.IsNullOrEmpty(pattern))
            {
                // Every '*' is removed, so "*adm*" becomes "adm"; the rest is then matched exactly
                // or, when ignoreCase is true, also as a substring.
                while (pattern.Contains('*'))
                {
                    pattern = pattern.Remove(pattern.IndexOf('*'), 1);
                }
            }

            // A pattern that is null, empty or made only of '*' runs no query and reports not
            // found.
            if (!String.IsNullOrEmpty(pattern))
            {
                princ = FindLocalPrincipal(prType, pattern, ignoreCase);
            }

            // error msg if not found
            if (princ == null)
            {
                SRLog.Util.DebugFormat("Local User '{0}' not found on '{1}'.", pattern, Environment.MachineName);
                return null;
            }

            String sid = "";
            if(princ.Sid != null)
            {
                sid = princ.Sid.Value;
            }
            String sam = "";
            if (princ.SamAccountName != null)
            {
                sam = princ.SamAccountName;
            }
            // Type is the requested prType, not a type detected from princ as in Match(Principal).
            return new Match(sid, sam, prType);
        }

        // query a list of principals by search
        public static IEnumerable<Match> FindLocalPrincipals(PrincipalType prType, String search, bool ignoreCase = true)
        {
            List<Match> results = new List<Match>();

            // Group/User case -> query both
            if (prType == PrincipalType.Unknown)
            {
                // Unknown merges users, then groups, and re-sorts them with Match.CompareTo;
                // computers are not included, and a user and a group sharing a name both stay.
                results.AddRange(FindLocalPrincipals(PrincipalType.User, search, ignoreCase));
                results.AddRange(FindLocalPrincipals(PrincipalType.Group, search, ignoreCase));
                results.Sort();  // sort output by samaccountname
                return results;
            }

            // use a principal context to query local account database
            using (var context = new PrincipalContext(ContextType.Machine))
            {
                Principal p = null;
                switch (prType)
                {
                    case PrincipalType.User: p = new UserPrincipal(context); break;
                    case PrincipalType.Group: p = new GroupPrincipal(context); break;
                    case PrincipalType.Computer: p = new ComputerPrincipal(context); break;

                    default:
                        SRLog.Util.DbgAssertFormat("Unexpected PrincipalType '{0}' in query for local principal '{1}'", prType, search);
                        break;
                }

                if (p != null)
                {
                    // Starts as an empty list, so a failed search still gives an empty result,
                    // never null.
                    IEnumerable<Principal> filteredResults = new List<Principal>();

                    // Each branch calls ToList inside the try, so enumeration errors are caught
                    // here and filteredResults keeps its empty value.
                    try
                    {
                        // Empty or null search lists every principal of the type.
                        if (string.IsNullOrEmpty(search))
                        {
                            PrincipalSearcher ps = new PrincipalSearcher(p);
                            filteredResults = ps.FindAll().OrderBy(x => x.SamAccountName).ToList();
                        }
                        else if (ignoreCase == false)
                        {
                            // Case-sensitive search by query-by-example, with the search text as
                            // SAM name.
                            PrincipalSearcher ps = new PrincipalSearcher();
                            p.SamAccountName = search;
                            ps.QueryFilter = p;
                            filteredResults = ps.FindAll().OrderBy(x => x.SamAccountName).ToList();
                        }
                        else
                        {
                            PrincipalSearcher ps = new PrincipalSearcher(p);

                            PrincipalFilter pf = new PrincipalFilter();
                            // Case-insensitive search fetches all principals of the type and lets
                            // PrincipalFilter select them by SamAccountName with ignoreCase true.
                            filteredResults = pf.FilterElements(ps.FindAll(), search, true).OrderBy(x => x.SamAccountName).ToList();
                        }
                    }
                    catch(Exception e)
                    {
                        SRLog.Util.ErrorFormat(e, "Local Principal search '{0}' on '{1}'", search, Environment.MachineName);
                    }

                    // Match(Principal) records each principal's actual type rather than prType.
                    foreach (Principal s in filteredResults)
                    {
                        results.Add(new Match(s));
                    }
                }
            }
            return results;
        }

        public static IEnumerable<Match> GetLocalMembers(String group, PrincipalType prType = PrincipalType.Unknown, String search = "", bool ignoreCase = true)
        {
            List<Match> results = new List<Match>();

            using (PrincipalContext context = new PrincipalContext(ContextType.Machine))
            {
                // The group is found by any identity form FindByIdentity accepts, not only SAM
                // name; a missing group throws to the caller instead of giving an empty list.
                GroupPrincipal grp = GroupPrincipal.FindByIdentity(context, group);
                if (grp == null)
                {
                    throw new Exception("No such local group: " + group);
                }

                PrincipalFilter pf = new PrincipalFilter();
                // Members are filtered by search on SamAccountName, honouring ignoreCase, and
                // sorted by name before the type check.
                foreach (Principal r in pf.FilterElements(grp.GetMembers(), search, ignoreCase).OrderBy(x => x.SamAccountName))
                {
                    // Unknown keeps every member and Group or User keep only that class; Computer
                    // has no branch here, so it yields an empty list.
                    if (prType == PrincipalType.Unknown || (prType == PrincipalType.Group && r is GroupPrincipal) || (prType == PrincipalType.User && r is UserPrincipal))
                    {
                        results.Add(new Match(r));
                    }
                }
            }

            return results;
        }
    }
}
