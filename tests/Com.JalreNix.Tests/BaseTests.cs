using System;
using System.IO;
using System.Threading;
using Com.JalreNix.Base.Settings;
using Com.JalreNix.Base.Startup;
using Com.JalreNix.Util.INI;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.PowerShell;
using Com.JalreNix.Util.Util;
using Xunit;

namespace Com.JalreNix.Tests
{
    [Collection("Global")]
    public class BaseTests
    {
        [Fact]
        public void IniParsesSectionsCommentsAndCaseAndSerializes()
        {
            var ini = INIFile.CreateFromString("# comment\n[Main]\nName = Value\nCount=42\nFlag=true\n[other]\nx=1\n");
            Assert.Equal("Value", ini.GetString("main", "NAME", ""));
            Assert.Equal(42, ini.GetLong("Main", "Count", 0));
            Assert.True(ini.GetBool("Main", "Flag"));
            Assert.False(ini.ExistKey("Main", "# comment"));
            var again = INIFile.CreateFromString(ini.SerializeContents());
            Assert.Equal("1", again.GetString("Other", "x", ""));
        }

        [Fact]
        public void IniXmlRoundTripsThroughXml()
        {
            var ini = new INIXml("report");
            ini.SetLong("job", "results", 3);
            ini.SetString("out", "outentry", "a < b & c");
            var back = INIXml.CreateFromString(ini.ToString(), "");
            Assert.StartsWith("<INIXml>", ini.ToString());
            Assert.Equal(3, back.GetLong("job", "results", -1));
            Assert.Equal("a < b & c", back.GetString("out", "outentry", ""));
        }

        [Fact]
        public void FileLoggerWritesWhereAppEnvSays()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var ini = INIFile.CreateFromString($"[General]\nLog={dir}\n[Logging]\nLogger=1\n");
            var env = new AppEnv(ini);
            LogMgr.Instance.InitializeLogging(env, ini);
            Log.DALVIREN.Info("hello from the test");
            Log.InitializeLogging(null);
            var file = Path.Combine(dir, AppStrings.LogFileTpl);
            Assert.Contains("hello from the test", File.ReadAllText(file));
        }

        [Fact]
        public void ScriptParserReadsParametersDefaultsAndHelp()
        {
            var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "t.ps1");
            File.WriteAllText(file, "<#\n.SYNOPSIS\nDoes things\n.PARAMETER Name\nThe name\n#>\nparam(\n[Parameter(Mandatory=$true)][string]$Name,\n[Parameter(Mandatory)][string]$Tag,\n[int]$Count = 5\n)\n\"$Name $Count\"\n");
            var res = new PSScriptParser().AnalyzeScriptFile(file);
            Assert.Equal("Does things", res.Synopsis.Trim());
            Assert.True(res.Parameters["Name"].Mandatory);
            Assert.True(res.Parameters["Tag"].Mandatory);
            Assert.Equal("The name", res.Parameters["Name"].Description.Trim());
            Assert.Equal("5", res.Parameters["Count"].DefaultValue);
        }

        [Fact]
        public void WorkerFactoryRunsPeriodicTaskUntilCancelled()
        {
            int runs = 0;
            using (var wf = new WorkerFactory(50))
            {
                wf.StartNewPeriodic((t, d) => Interlocked.Increment(ref runs), "test", 20);
                Thread.Sleep(500);
                wf.CancelAll();
                var after = runs;
                Thread.Sleep(200);
                Assert.True(after >= 2);
                Assert.InRange(runs, after, after + 1);
            }
        }
    }
}
