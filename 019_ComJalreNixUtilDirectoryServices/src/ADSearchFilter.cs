using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Com.JalreNix.Util.DirectoryServices
{
    /// <summary>
    /// Filter of a directory selection: the kind of objects searched for, the kind of elements kept
    /// and the user's filter text (with * as wildcard; without one the text may occur anywhere).
    /// LdapFilter asks the directory for all three; IsMatch tests an object found another way (group
    /// members, reports) for the element kind and the text.
    /// </summary>
    public class ADSearchFilter
    {
        /// <summary>
        /// The filter that matches every object.
        /// </summary>
        internal const string LDAP_ALL = "(objectClass=*)";

        private readonly Regex _TextPattern;

        private ADSearchFilter(ADDomain domain, ADCategory searchCategory, ADCategory elementCategory, string text)
        {
            Domain = domain;
            SearchCategory = searchCategory;
            ElementCategory = elementCategory;
            Text = string.IsNullOrWhiteSpace(text) || text.Trim() == "*" ? null : text.Trim();

            string textFilter = null;
            if (Text != null)
            {
                // Each piece between wildcards is escaped; without a wildcard the text is a substring.
                string value = string.Join("*", Text.Split('*').Select(part => ADObject.EscapeLdapString(part)));
                if (!Text.Contains('*'))
                {
                    value = "*" + value + "*";
                }
                textFilter = string.Format("(|(name={0})(sAMAccountName={0})(displayName={0}))", value);

                string pattern = Regex.Escape(Text).Replace(@"\*", ".*");
                _TextPattern = new Regex(Text.Contains('*') ? "^" + pattern + "$" : pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            string[] parts = new[] { CategoryFilter(searchCategory), CategoryFilter(elementCategory), textFilter }.Where(x => x != null).Distinct().ToArray();
            LdapFilter = parts.Length == 0 ? LDAP_ALL : parts.Length == 1 ? parts[0] : "(&" + string.Concat(parts) + ")";
        }

        /// <summary>
        /// The domain searched.
        /// </summary>
        public ADDomain Domain { get; private set; }

        /// <summary>
        /// The kind of objects searched for (Any for all).
        /// </summary>
        public ADCategory SearchCategory { get; private set; }

        /// <summary>
        /// The kind of elements kept (Any for all).
        /// </summary>
        public ADCategory ElementCategory { get; private set; }

        /// <summary>
        /// The filter text, null when it matches everything.
        /// </summary>
        public string Text { get; private set; }

        /// <summary>
        /// The LDAP filter for a directory search.
        /// </summary>
        public string LdapFilter { get; private set; }

        /// <summary>
        /// Creates the filter of a selection.
        /// </summary>
        /// <param name="domain">The domain searched.</param>
        /// <param name="searchCategory">The kind of objects searched for.</param>
        /// <param name="elementCategory">The kind of elements kept.</param>
        /// <param name="filter">The filter text of the user, may be empty.</param>
        public static ADSearchFilter CreateFilter(ADDomain domain, ADCategory searchCategory, ADCategory elementCategory, string filter)
        {
            return new ADSearchFilter(domain, searchCategory, elementCategory, filter);
        }

        /// <summary>
        /// True if the object is of the element kind and the text matches.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <param name="value">The string the text is matched against; the object's name if null.</param>
        public bool IsMatch(ADObject obj, string value = null)
        {
            if (obj == null || !IsCategory(obj, ElementCategory))
            {
                return false;
            }
            return _TextPattern == null || _TextPattern.IsMatch(value ?? obj.Name ?? string.Empty);
        }

        private static bool IsCategory(ADObject obj, ADCategory category)
        {
            switch (category)
            {
                case ADCategory.Any:
                    return true;
                case ADCategory.DL:
                    // Distribution groups lack the Security flag of groupType.
                    return obj.Category == ADCategory.Group && obj.IsADObject
                        && (unchecked((uint)Convert.ToInt32(obj.GetProperty(ADObject.AD_PROP_GROUP_TYPE) ?? 0)) & (uint)ADS_GroupType.Security) == 0;
                default:
                    return obj.Category == category;
            }
        }

        private static string CategoryFilter(ADCategory category)
        {
            switch (category)
            {
                case ADCategory.Person:
                    return "(&(objectCategory=person)(objectClass=user))";
                case ADCategory.Group:
                    return "(objectCategory=group)";
                case ADCategory.DL:
                    return string.Format("(&(objectCategory=group)(!(groupType:1.2.840.113556.1.4.803:={0})))", (uint)ADS_GroupType.Security);
                case ADCategory.Computer:
                    return "(objectCategory=computer)";
                case ADCategory.OrganizationalUnit:
                    return "(objectCategory=organizationalUnit)";
                case ADCategory.Printer:
                    return "(objectCategory=printQueue)";
                case ADCategory.Container:
                    return "(objectCategory=container)";
                case ADCategory.ForeignSecurityPrincipal:
                    return "(objectCategory=foreignSecurityPrincipal)";
                default:
                    return null;
            }
        }
    }
}
