using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Threading;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.BE.DataMgr.SqlCe;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.INI;
using Xunit;

namespace Com.JalreNix.Tests
{
    [Collection("Global")]
    public class ReportDbTests
    {
        private class Cfg : ICfgContext, IReportContext
        {
            public EntityContext MyJobCtx { get; set; }
            public EntityContext ReportCtx { get; set; }
            public IEnumerable<T> GetEntities<T>() where T : BaseEntity => MyJobCtx.GetEntities<T>();
            public T GetEntity<T>(long id) where T : BaseEntity => MyJobCtx.GetEntity<T>(id);
            public T CreatePrivateEntity<T>() where T : BaseEntity => MyJobCtx.CreatePrivateEntity<T>();
            public int DeleteEntity(BaseEntity e) => MyJobCtx.DeleteEntity(e);
            public IEnumerable<T> GetLinkedLocalInstances<T>(IEnumerable<T> e) where T : IConnectSettings => e;
            public T GetLinkedLocalInstance<T>(T e) where T : IConnectSettings => e;
        }

        private readonly string _repos = Directory.CreateTempSubdirectory("repos").FullName;
        private readonly Cfg _cfg = new Cfg { MyJobCtx = new EntityContext(Generated.Register()), ReportCtx = new EntityContext(Generated.Register()) };

        private ActionReportMgr NewMgr()
        {
            var ini = new INIFile();
            ini.SetString(AppStrings.INI.General.Section, AppStrings.INI.General.Repos, _repos);
            return new ActionReportMgr(new AppEnv(ini), null, null) { ReportContext = _cfg };
        }

        private JobControl Job(string name, DateTime? changed = null)
        {
            var jc = _cfg.ReportCtx.CreatePublishedEntity<JobControl>();
            jc.DisplayName = name; jc.InParams = "-x 1"; jc.InTarget = "srv1"; jc.InUser = "alice"; jc.Owner = "alice";
            jc.StartUTC = DateTime.UtcNow; jc.OutReportString = "report of " + name; jc.ExecutionSource = ExecutionSource.exsAppAdmin;
            if (changed != null) BaseEntity.__SetFrmwkProp(jc, nameof(jc.LastChanged), changed.Value);
            return jc;
        }

        [Fact]
        public void ReportsAreStoredListedAndPrunedByAge()
        {
            using (var m = NewMgr())
            {
                Assert.True(m.InitAsync().Result);
                Assert.Equal(AppStrings.DBVersion, m.GetVersion());
                var jobs = Enumerable.Range(1, 3).Select(i => Job("job" + i)).ToList();
                Assert.True(m.Add(jobs, _cfg));
                Assert.True(m.Add(Job("old", DateTime.UtcNow.AddDays(-400)), _cfg));
                Assert.Equal(4, m.GetEntriesHeader(CancellationToken.None).Count());
                Assert.Equal("job2", m.GetEntryById(jobs[1].RT_DBID).DisplayName);
                var probe = _cfg.ReportCtx.CreatePrivateEntity<JobControl>();
                probe.RT_DBID = jobs[0].RT_DBID;
                Assert.True(m.FillEntryDetails(probe));
                Assert.Equal("report of job1", probe.OutReportString);
                m.Cleanup(_cfg, CancellationToken.None, true);
                Assert.Equal(new[] { "job1", "job2", "job3" }, m.GetEntriesHeader(CancellationToken.None).Select(j => j.DisplayName));
                Assert.True(m.Remove(jobs[2].RT_DBID));
                Assert.Equal(2, m.GetEntriesHeader(CancellationToken.None).Count());
            }
        }

        [Fact]
        public void ADamagedDatabaseIsKeptAsBackupAndRecreated()
        {
            var file = Path.Combine(_repos, AppStrings.ReportDBFile);
            File.WriteAllBytes(file, Enumerable.Range(0, 16384).Select(i => (byte)(i * 31 + 7)).ToArray());
            using (var m = NewMgr())
            {
                Assert.True(m.InitAsync().Result);
                Assert.Single(Directory.GetFiles(_repos, "ActionReportDB_*.sdf"));
                Assert.Equal(AppStrings.DBVersion, m.GetVersion());
                Assert.True(m.Add(Job("after-repair"), _cfg));
            }
        }

        [Fact]
        public void LicenseesAreAddedEnabledDisabledAndCounted()
        {
            NewMgr().Dispose(); // as in the service, the report manager sets EF's configuration first
            var item = new CItemSimple("lic", "svc", "s3cret".StringToSecureString());
            using (var l = new LicenseeMgr(_repos, "EndUserLicensees.sdf", item, 10, null))
            {
                Assert.True(l.Reset(item));
                Assert.Equal(1, l.AddItem("alice@example.com"));
                Assert.Equal(1, l.AddItem("bob"));
                Assert.True(l.CheckRegistry("ALICE@example.com"));
                Assert.False(l.CheckRegistry("dave"));
                Assert.True(l.DisableItem("alice@example.com"));
                Assert.False(l.DisableItem("alice@example.com"));
                Assert.Equal(1, l.GetRegisteredCount());
                Assert.Equal(2, l.GetTotalCount());
                Assert.True(l.EnableItem("alice@example.com") && l.DisableItem("alice@example.com") && l.EnableItem("alice@example.com"));
                Assert.True(l.DisableItem("alice@example.com"));
                Assert.False(l.EnableItem("alice@example.com")); // the third re-enable is refused
            }
            using (var l = new LicenseeMgr(_repos, "EndUserLicensees.sdf", new CItemSimple("lic", "svc", "wrong".StringToSecureString()), 10))
                Assert.Equal(-1, l.GetTotalCount());
        }
    }
}
