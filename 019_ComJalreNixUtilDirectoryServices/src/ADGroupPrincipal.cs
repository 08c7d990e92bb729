using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading;

namespace Com.JalreNix.Util.DirectoryServices.AD
{
    /// <summary>
    /// A group of a domain as AccountManagement finds it, with its members as ADObjects of that domain.
    /// </summary>
    public class ADGroupPrincipal : IDisposable
    {
        private readonly ADDomain _Domain;
        private readonly GroupPrincipal _Group;

        internal ADGroupPrincipal(ADDomain domain, GroupPrincipal group)
        {
            _Domain = domain;
            _Group = group;
        }

        /// <summary>
        /// The name of the group.
        /// </summary>
        public string Name { get { return _Group.Name; } }

        /// <summary>
        /// The sAMAccountName of the group.
        /// </summary>
        public string SAMAccountName { get { return _Group.SamAccountName; } }

        /// <summary>
        /// The security principals among the members (recursive: the users and computers of nested
        /// groups instead of the groups) that the filter matches, its text tested on what select gives.
        /// </summary>
        public IEnumerable<ADObject> GetMembers(bool recursive, Func<ADObject, string> select, ADSearchFilter filter, CancellationToken cancelToken)
        {
            foreach (Principal member in _Group.GetMembers(recursive))
            {
                cancelToken.ThrowIfCancellationRequested();
                var entry = member.GetUnderlyingObject() as DirectoryEntry;
                if (entry == null)
                {
                    continue;
                }
                var obj = _Domain.GetDomainElement(entry.Path);
                if (obj != null && (filter == null || filter.IsMatch(obj, select != null ? select(obj) : null)))
                {
                    yield return obj;
                }
            }
        }

        /// <summary>
        /// The direct members that are no security principals (e.g. contacts), by sAMAccountName or,
        /// lacking one, by name.
        /// </summary>
        public IEnumerable<string> GetNonSecurityMemberSAMAccountnames()
        {
            var principals = new HashSet<string>(_Group.GetMembers(false).Select(p => p.DistinguishedName), StringComparer.OrdinalIgnoreCase);
            var group = _Domain.GetDomainElement(_Group.DistinguishedName);
            var members = group == null ? null : group.ReadAttribute(ADObject.AD_PROP_MEMBER);
            var dns = members is object[] ? ((object[])members).Cast<string>() : members is string ? new[] { (string)members } : new string[0];
            foreach (var dn in dns.Where(dn => !principals.Contains(dn)))
            {
                var obj = _Domain.GetDomainElement(dn);
                if (obj != null)
                {
                    var sam = obj as ISAMAccount;
                    yield return sam != null && !string.IsNullOrEmpty(sam.SAMAccountName) ? sam.SAMAccountName : obj.Name;
                }
            }
        }

        public void Dispose()
        {
            _Group.Context.Dispose();
            _Group.Dispose();
        }
    }
}
