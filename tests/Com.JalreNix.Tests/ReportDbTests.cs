/*
 * Tests the report database manager on SQL Server Compact files in a temporary repository for each
 * test. The tests cover storing, reading, pruning and removing job reports, rebuilding a damaged
 * file, migrating a schema version 5 database, copying each added report to an external SQL Server
 * database, and keeping licensees in a separate database. NewMgr points an ActionReportMgr at the
 * repository through an INI setting and passes the Cfg object as its report context. Job creates
 * report entities in Cfg's ReportCtx. Every test waits for InitAsync to succeed before it adds or
 * reads entries.
 */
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
    /// <summary>
    /// xUnit never runs test classes of the same collection, here "Global", in parallel, so these
    /// tests do not overlap with other classes in that collection.
    /// </summary>
    [Collection("Global")]
    public class ReportDbTests
    {
        /// <summary>
        /// A minimal context for the manager. Entity lookup, creation and deletion all go to
        /// MyJobCtx, and both linked-instance methods return their argument unchanged.
        /// </summary>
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

        /// <summary>
        /// Each test instance gets a new temporary repository, so the database files of one test
        /// never mix with those of another.
        /// </summary>
        private readonly string _repos = Directory.CreateTempSubdirectory("repos").FullName;
        private readonly Cfg _cfg = new Cfg { MyJobCtx = new EntityContext(Generated.Register()), ReportCtx = new EntityContext(Generated.Register()) };

        private ActionReportMgr NewMgr()
        {
            var ini = new INIFile();
            // The repository path goes into the General section of the INI that AppEnv wraps. The
            // tests below find the manager's database files in that folder.
            ini.SetString(AppStrings.INI.General.Section, AppStrings.INI.General.Repos, _repos);
            return new ActionReportMgr(new AppEnv(ini), null, null) { ReportContext = _cfg };
        }

        private JobControl Job(string name, DateTime? changed = null)
        {
            // Reports are published entities of ReportCtx. Their text fields are filled so that
            // header reads and detail reads have values to compare.
            var jc = _cfg.ReportCtx.CreatePublishedEntity<JobControl>();
            jc.DisplayName = name; jc.InParams = "-x 1"; jc.InTarget = "srv1"; jc.InUser = "alice"; jc.Owner = "alice";
            jc.StartUTC = DateTime.UtcNow; jc.OutReportString = "report of " + name; jc.ExecutionSource = ExecutionSource.exsAppAdmin;
            // LastChanged is a framework property, so it is set through __SetFrmwkProp and not by
            // plain assignment. Setting it to an older date makes the report old enough for
            // Cleanup.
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
                // Three reports are added as one list and one report dated 400 days back is added
                // alone, which makes four headers in all.
                Assert.True(m.Add(jobs, _cfg));
                Assert.True(m.Add(Job("old", DateTime.UtcNow.AddDays(-400)), _cfg));
                Assert.Equal(4, m.GetEntriesHeader(CancellationToken.None).Count());
                Assert.Equal("job2", m.GetEntryById(jobs[1].RT_DBID).DisplayName);
                // The probe carries only the database id. FillEntryDetails loads the stored
                // details, such as OutReportString, into it.
                var probe = _cfg.ReportCtx.CreatePrivateEntity<JobControl>();
                probe.RT_DBID = jobs[0].RT_DBID;
                Assert.True(m.FillEntryDetails(probe));
                Assert.Equal("report of job1", probe.OutReportString);
                // Cleanup with true removes the report that is 400 days old and keeps the three
                // new ones, still in the order they were added.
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
            // Overwrites the database path with 16384 bytes of a fixed pattern before the manager
            // opens it.
            File.WriteAllBytes(file, Enumerable.Range(0, 16384).Select(i => (byte)(i * 31 + 7)).ToArray());
            using (var m = NewMgr())
            {
                Assert.True(m.InitAsync().Result);
                // The file that could not be used is kept under an ActionReportDB_*.sdf name, and
                // a new database is created at the current version.
                Assert.Single(Directory.GetFiles(_repos, "ActionReportDB_*.sdf"));
                Assert.Equal(AppStrings.DBVersion, m.GetVersion());
                Assert.True(m.Add(Job("after-repair"), _cfg));
            }
        }

        [Fact]
        public void AnOlderDatabaseIsMigratedToTheCurrentVersion()
        {
            // Reads the manager's private static database password by reflection, so the test can
            // build a database the manager is able to open.
            var pwd = (string)typeof(ActionReportMgr).GetField("_dBPwd", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            // The connection string uses that password, turns encryption on and sets the size
            // limit to 4091 MB.
            var cs = new SqlCeConnectionStringBuilder { DataSource = Path.Combine(_repos, AppStrings.ReportDBFile), Password = pwd, Encrypt = true, MaxDatabaseSize = 4091 }.ConnectionString;
            new SqlCeEngine(cs).CreateDatabase();
            using (var c = new SqlCeConnection(cs))
            {
                c.Open();
                // Creates by hand the two tables of a schema version 5 database.
                new SqlCeCommand("CREATE TABLE [BaseEntities_AppConfig] ([Id] bigint IDENTITY (1,1) NOT NULL, [CfgType] nvarchar(100) NOT NULL, [CfgValue1] nvarchar(100) NULL, [CfgValue2] bigint NULL, [LastChanged] datetime NOT NULL, [Created] datetime NOT NULL, [DisplayName] nvarchar(100) NOT NULL, [Comment] nchar(100) NULL)", c).ExecuteNonQuery();
                new SqlCeCommand("CREATE TABLE [BaseEntities_JobControl] ([Id] bigint IDENTITY(1,1) NOT NULL, [IsError] bit NOT NULL, [StartUTC] datetime NOT NULL, [InParams] nvarchar(4000) NOT NULL, [InTarget] nvarchar(4000) NOT NULL, [InUser] nvarchar(4000) NOT NULL, [MyContext_Id] bigint NOT NULL, [MyUsedTarget_Id] bigint NULL, [MyUsedUserCredentials_Id] bigint NULL, [DisplayName] nvarchar(256) NULL, [Comment] nvarchar(256) NULL, [Created] datetime NULL, [LastChanged] datetime NULL, [OutRuntime] int NOT NULL, [OutNumErrors] bigint NOT NULL, [OutReportString] ntext NOT NULL, [OutSerializedPSObjects] nvarchar(4000) NULL, [TagNames] nvarchar(4000) NULL, [OutMetaReport] ntext NULL, [MyScriptProxy_Id] bigint NOT NULL, [Owner] nvarchar(256) NOT NULL, [OutResultMessage] nvarchar(4000) NULL, [RunFlags] int NULL, [Reason] nvarchar(4000) NULL, [AsyncExec] bit NULL, [OutErrorString] nvarchar(4000) NULL, [SRInstance] nvarchar(256) NULL, [SourceIP] nvarchar(256) NULL)", c).ExecuteNonQuery();
                // SchemaVersion and SchemaVersionMin are both stored as '5', and GetVersion then
                // reports 5.
                foreach (var t in new[] { "SchemaVersion", "SchemaVersionMin" })
                {
                    var cmd = new SqlCeCommand("INSERT INTO BaseEntities_AppConfig (CfgType, CfgValue1, LastChanged, Created, DisplayName) VALUES (@t, '5', @d, @d, @t)", c);
                    cmd.Parameters.Add("@t", t); cmd.Parameters.Add("@d", new DateTime(2018, 1, 1));
                    cmd.ExecuteNonQuery();
                }
                // A single report row, named v5job, must still be there after the migration.
                new SqlCeCommand("INSERT INTO BaseEntities_JobControl (IsError, StartUTC, InParams, InTarget, InUser, MyContext_Id, OutRuntime, OutNumErrors, OutReportString, MyScriptProxy_Id, Owner, DisplayName) VALUES (0, @d, N'', N'', N'', 0, 1, 0, N'old', 0, N'bob', N'v5job')", c) { Parameters = { new SqlCeParameter("@d", DateTime.UtcNow) } }.ExecuteNonQuery();
            }
            using (var m = NewMgr())
            {
                Assert.True(m.InitAsync().Result);
                Assert.Equal(5, m.GetVersion());
                // UpdateSchema brings the database to the current version and keeps the old file
                // as ActionReportDB_005.sdf, named after the version it had.
                Assert.True(m.UpdateSchema(_cfg, AppStrings.DBVersion, "JalreNix", new Version(3, 1, 0, 7)));
                Assert.Equal(AppStrings.DBVersion, m.GetVersion());
                Assert.True(File.Exists(Path.Combine(_repos, "ActionReportDB_005.sdf")));
                Assert.Equal("v5job", m.GetEntriesHeader(CancellationToken.None).Single().DisplayName);
                Assert.True(m.Add(Job("after-update"), _cfg));
            }
        }

        [Fact]
        public void EachAddedReportIsExportedToTheExternalDatabase()
        {
            // A new Guid in the data source name means each run addresses a server name that no
            // other run uses.
            var scs = "Data Source=dbhost" + Guid.NewGuid().ToString("N") + ";Initial Catalog=JalreNixReports;User ID=sa;Password=pw";
            // The Entity Framework connection string joins the model metadata from embedded
            // resources with the SqlClient provider connection string.
            var meta = new System.Data.Entity.Core.EntityClient.EntityConnectionStringBuilder { Metadata = "res://*/ActionReportModel.csdl|res://*/Com.JalreNix.BE.DataMgr.Base.ActionReportModel.SqlClient.ssdl|res://*/ActionReportModel.msl", Provider = "System.Data.SqlClient", ProviderConnectionString = scs }.ConnectionString;
            using (var m = NewMgr())
            {
                Assert.True(m.InitAsync().Result);
                using (var ctx = new Com.JalreNix.BE.DataMgr.SqlClient.ActionReportSqlClientEntities(new System.Data.Entity.Core.EntityClient.EntityConnection(meta), true))
                {
                    ctx.Database.Create(); // as the administrator sets up the external database, with its version row
                    ctx.BaseEntities_AppConfigSet.Add(new Com.JalreNix.BE.DataMgr.Base.BaseEntities_AppConfig { CfgType = "SchemaVersion", CfgValue1 = AppStrings.DBVersion.ToString(), DisplayName = "SchemaVersion", Created = DateTime.UtcNow, LastChanged = DateTime.UtcNow });
                    ctx.SaveChanges();
                }
                var ev = new ServiceEventLogger("JalreNixTest");
                // The external manager receives reports through an ExportQueue, so rows can appear
                // in the external table only some time after Add has returned.
                var ext = new Com.JalreNix.BE.DataMgr.SqlClient.SqlClientActionReportMgr(ev, scs, null, AppStrings.DBVersion, new ExportQueue<JobControl>(ev, new MyQueueElementFactory()));
                Assert.True(ext.Init());
                // From here on, each report that Add stores is also handed to the external
                // manager.
                m.SetAuditDBOption(ext);
                var jobs = Enumerable.Range(1, 3).Select(i => Job("exp" + i)).ToList();
                Assert.True(m.Add(jobs, _cfg));
                List<string> names = null;
                // Checks every 200 ms, at most 50 times (about 10 seconds), until the external
                // table holds three rows.
                for (int i = 0; i < 50 && (names == null || names.Count < 3); i++)
                {
                    Thread.Sleep(200);
                    using (var ctx = new Com.JalreNix.BE.DataMgr.SqlClient.ActionReportSqlClientEntities(new System.Data.Entity.Core.EntityClient.EntityConnection(meta), true))
                        names = ctx.BaseEntities_JobControlSet.OrderBy(r => r.Id).Select(r => r.DisplayName).ToList();
                }
                // Read in Id order, the exported rows must be in the same order as the added
                // reports.
                Assert.Equal(new[] { "exp1", "exp2", "exp3" }, names);
            }
        }

        [Fact]
        public void LicenseesAreAddedEnabledDisabledAndCounted()
        {
            NewMgr().Dispose(); // as in the service, the report manager sets EF's configuration first
            var item = new CItemSimple("lic", "svc", "s3cret".StringToSecureString());
            // The CItemSimple carries the credentials the licensee database is opened with. A
            // manager built with a different password gets -1 from GetTotalCount further down.
            using (var l = new LicenseeMgr(_repos, "EndUserLicensees.sdf", item, 10, null))
            {
                Assert.True(l.Reset(item));
                // AddItem returns 1 for each new licensee.
                Assert.Equal(1, l.AddItem("alice@example.com"));
                Assert.Equal(1, l.AddItem("bob"));
                // The lookup ignores letter case: the upper-case form of a stored entry is found,
                // but a name never added is not.
                Assert.True(l.CheckRegistry("ALICE@example.com"));
                Assert.False(l.CheckRegistry("dave"));
                Assert.True(l.DisableItem("alice@example.com"));
                // Disabling an entry that is already disabled returns false.
                Assert.False(l.DisableItem("alice@example.com"));
                // A disabled licensee no longer counts as registered but still counts in the
                // total, so the counts are 1 and 2.
                Assert.Equal(1, l.GetRegisteredCount());
                Assert.Equal(2, l.GetTotalCount());
                // On the same licensee, enable, disable and enable all succeed one after the
                // other.
                Assert.True(l.EnableItem("alice@example.com") && l.DisableItem("alice@example.com") && l.EnableItem("alice@example.com"));
                Assert.True(l.DisableItem("alice@example.com"));
                Assert.False(l.EnableItem("alice@example.com")); // the third re-enable is refused
            }
            // With the wrong password, GetTotalCount returns -1 instead of a count.
            using (var l = new LicenseeMgr(_repos, "EndUserLicensees.sdf", new CItemSimple("lic", "svc", "wrong".StringToSecureString()), 10))
                Assert.Equal(-1, l.GetTotalCount());
        }
    }
}
