/*
 * Checks directory lookups of group members, including nested ones, and the validation of user
 * passwords against that directory.
 */
using System;
using System.Linq;
using System.Threading;
using Com.JalreNix.Util.DirectoryServices;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Xunit;

namespace Com.JalreNix.Tests
{
    /// <summary>Against the loopback slapd that .ci/ldap-setup.sh starts (JALRENIX_LDAP_SERVER points at it).</summary>
    public class DirectoryTests
    {
        [Fact]
        public void AGroupSelectionReturnsItsUsersIncludingNestedOnes()
        {
            // Binds to the domain with alice's own credentials.
            var domain = ADDomain.GetDomain("jalrenix.test", new CItemSimple("ad", "alice", "Alice#Pass1".StringToSecureString()));
            var flt = ADSearchFilter.CreateFilter(domain, ADCategory.Any, ADCategory.Person, "");
            // Members are keyed by their ADS path so SearchRemote can complete the same set.
            var members = domain.GetGroupPrincipal("Sales").GetMembers(true, x => x.Name, flt, CancellationToken.None).ToDictionary(x => x.AdsPath);
            members = ADHelper.SearchRemote(members, domain, flt, CancellationToken.None);
            Assert.Equal("alice,bob,carol", string.Join(",", members.Values.Select(m => ((IUser)m).SAMAccountName).OrderBy(x => x)));
            var nested = domain.GetGroupPrincipal("Domain Admins").GetMembers(true, x => x.Name, flt, CancellationToken.None);
            Assert.Equal("admin,alice", string.Join(",", nested.Select(m => ((IUser)m).SAMAccountName).OrderBy(x => x)));
        }

        [Fact]
        public void UsersAreValidatedByTheirPassword()
        {
            Assert.True(Services.ValidateUser("alice", "Alice#Pass1", false));
            Assert.False(Services.ValidateUser("alice", "wrong", false));
            // Carol's right password is still expected to be refused.
            Assert.False(Services.ValidateUser("carol", "Carol#Pass1", false));
            // An empty string means the domain user was validated.
            Assert.Equal("", Services.ValidateDomainUser("JALRENIX\\bob", "Bob#Pass1"));
            // On failure the returned text names the reason.
            Assert.Contains("bad password", Services.ValidateDomainUser("bob", "nope", "jalrenix.test", "admin", "Admin#Pass1"));
        }
    }
}
