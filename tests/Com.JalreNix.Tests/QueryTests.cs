using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.BE.Queries;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.INI;
using JalreNix.Stubs.GraphServer;
using Xunit;

namespace Com.JalreNix.Tests
{
    [Collection("Global")]
    public class QueryTests
    {
        /// <summary>Answers the config interfaces QueryHandler asks for from one entity context and settings.</summary>
        internal class Proxy<T> : DispatchProxy
        {
            public Func<MethodInfo, object[], object> Handler;
            protected override object Invoke(MethodInfo m, object[] a) => Handler(m, a);
            public static T Make(Func<MethodInfo, object[], object> h) { object p = Create<T, Proxy<T>>(); ((Proxy<T>)p).Handler = h; return (T)p; }
        }

        private readonly EntityContext _ctx = new EntityContext(Generated.Register());
        private readonly AppEnv _env;
        private readonly IJobConfig _job;
        private readonly QueryHandler _qh;

        public QueryTests()
        {
            var ini = new INIFile();
            ini.SetString(AppStrings.INI.General.Section, AppStrings.INI.General.RoamingData, Directory.CreateTempSubdirectory("q").FullName);
            _env = new AppEnv(ini);
            Directory.CreateDirectory(_env.GetChoicesPath());
            Directory.CreateDirectory(_env.GetQueryCachePath());
            var local = Proxy<ILocalConfig>.Make((m, a) => m.Name == "get_LocalAppEnv" ? _env : m.Name == "get_LocalINI" ? ini : null);
            _job = Proxy<IJobConfig>.Make((m, a) =>
                m.Name == "GetEntities" ? typeof(EntityContext).GetMethods().First(x => x.Name == "GetEntities" && x.GetParameters().Length == 1).MakeGenericMethod(m.GetGenericArguments()).Invoke(_ctx, new object[] { false })
                : m.Name == "get_MyJobCtx" ? _ctx : m.Name == "get_LocalConfig" ? local : null);
            var cfg = Proxy<IConfigHandler>.Make((m, a) => m.Name == "get_LocalConfig" ? local : m.Name.Contains("ExecutionContext") ? _job : null);
            _qh = new QueryHandler(cfg, null);
        }

        private Task<QueryResult> Get(ISelection q, string filter = "", ActionContext action = null) => _qh.GetQueryDataAsync(new RequestInfo(_job), action, 0, q, filter, null);

        [Fact]
        public async Task ListAndChoiceSelectionsReturnTheirItems()
        {
            var list = _ctx.CreatePublishedEntity<SelectionList>();
            list.DisplayName = "Colors"; list.Keys = "r\ng\nb"; list.Displays = "Red\nGreen\nBlue";
            var r = await Get(list);
            Assert.Equal("r\ng\nb", r.KeySet);
            Assert.Equal("g", (await Get(list, "ree")).KeySet);

            var choice = _ctx.CreatePublishedEntity<SelectionChoice>();
            choice.DisplayName = "Sizes"; choice.ChoiceName = "Shirt Sizes";
            File.WriteAllLines(Path.Combine(_env.GetChoicesPath(), "Shirt_Sizes.txt"), new[] { "S", "M", "", "L" });
            Assert.Equal("S\nM\nL", (await Get(choice)).KeySet);
        }

        [Fact]
        public async Task ACachedQueryIsServedFromTheCacheUntilItIsRefreshed()
        {
            var action = _ctx.CreatePublishedEntity<ActionContext>();
            var cached = _ctx.CreatePublishedEntity<SelectionList>();
            cached.DisplayName = "Cached"; cached.Keys = "k1\nk2"; cached.Displays = "One\nTwo"; cached.CacheIntervalMins = 60;
            _qh.Start(new ServiceWorkerFactory(200), 300);
            for (int i = 0; i < 50 && !cached.RT_Cached; i++) await Task.Delay(100);
            cached.Keys = "k1\nk2\nk3"; cached.Displays = "One\nTwo\nThree";
            Assert.Equal("k1\nk2", (await Get(cached, "", action)).KeySet);
            _qh.NotifyQueryChanged(cached, true);
            for (int i = 0; i < 50 && cached.RT_CacheDirty; i++) await Task.Delay(100);
            Assert.Equal("k1\nk2\nk3", (await Get(cached, "", action)).KeySet);
        }

        private class OddSelection : SelectionList
        {
            public override EntitySchema VirtualSchema => SelectionQuery.Schema;
        }

        [Fact]
        public async Task AQueryOfAnUnknownSchemaFails()
        {
            var r = await Get(new OddSelection { DisplayName = "Odd" });
            Assert.Contains("Unexpected query type", r.ErrorMsg);
        }

        [Fact]
        public async Task ActiveDirectoryGroupMembersAreSelected()
        {
            var dir = _ctx.CreatePublishedEntity<QueryDir>();
            dir.DisplayName = "Sales members"; dir.OptDirDomain = "jalrenix.test";
            dir.OptDirSearch = DirSearchOptions.GroupMembership; dir.ValDirScope = "Sales"; dir.OptDirDisplay = DirDisplayOptions.Name;
            var r = await Get(dir);
            Assert.True(string.IsNullOrEmpty(r.ErrorMsg), r.ErrorMsg);
            Assert.Equal(new[] { "alice smith", "bob jones", "carol white" }, r.DisplaySet.Split('\n').Select(d => d.ToLowerInvariant()).OrderBy(x => x));
        }

        [Fact]
        public async Task AzureAdUsersAndResourceGraphComeFromTheDirectory()
        {
            using (var server = new GraphStandIn(Path.Combine(AppContext.BaseDirectory, "directory.sample.json"), "http://127.0.0.1:5380/"))
            {
                server.Start();
                var target = _ctx.CreatePublishedEntity<TargetO365>();
                target.DisplayName = "tenant"; target.ConnectAzureRM = true; target.TenantID = "t1"; target.ARMAppID = "app1";
                target.ARMUseCert = true; target.ARMThumbprint = "0000"; target.SessionOptionsINI = "[Azure]\nClientSecret=s3cr3t\n";
                var az = _ctx.CreatePublishedEntity<QueryAz>();
                az.DisplayName = "AAD users"; az.MyTargetItem = target;
                az.OptAzSearch = AzSearchOptions.AADUsers; az.OptAzFltProperty = "displayName"; az.OptAzFltValue = "An";
                var r = await Get(az);
                Assert.True(string.IsNullOrEmpty(r.ErrorMsg), r.ErrorMsg);
                Assert.Equal(new[] { "Anna Berg", "Anton Meier" }, r.DisplaySet.Split('\n').OrderBy(x => x));

                var arg = _ctx.CreatePublishedEntity<QueryAz>();
                arg.DisplayName = "VMs"; arg.MyTargetItem = target; arg.OptAzSearch = AzSearchOptions.KQL;
                arg.OptAzSubscriptionID = "11111111-1111-1111-1111-111111111111";
                arg.OptAzFltKusto = "Resources | where type =~ 'Microsoft.Compute/virtualMachines' | project id, name, location | order by name asc";
                arg.OptAzDisplay = AzDisplayOptions.Custom; arg.OptAzCustomDisplay = "[name] ([location])";
                r = await Get(arg);
                Assert.Equal(2, r.Count);
                Assert.StartsWith("vm-app-01 (", r.DisplaySet);
            }
        }
    }
}
