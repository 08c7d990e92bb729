/*
 * Runs the RalroTro program as a child process on a job request built here, then checks what it
 * leaves in report.log in its working folder. Request turns an SRXRequest, with its script path,
 * timeout, local target and parameters, into XML. Script writes the PowerShell script next to the
 * working folder, and Report reads report.log as INI-style XML. Each test instance gets its own
 * temporary working folder through _engine, so one test never sees another test's report.log or
 * cancel.xml.
 */
using System;
using System.Diagnostics;
using System.IO;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.INI;
using Xunit;

namespace Com.JalreNix.Tests
{
    public class RalroTroTests
    {
        /// <summary>
        /// Creates the folder &lt;temp&gt;/rt.../Engines/1 when the test instance is built; every
        /// RalroTro run in this class uses it as its working folder.
        /// </summary>
        private readonly string _engine = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory("rt").FullName, "Engines", "1")).FullName;

        /// <summary>
        /// The parameters are created in the same entity context as the request, so the XML that
        /// SaveEntities writes from that context carries them along with the request.
        /// </summary>
        internal static string Request(string script, long timeoutSec = 300, params (string name, ParamType type, string value)[] args)
        {
            var ctx = new EntityContext(Generated.Register(true));
            var req = ctx.CreatePublishedEntity<SRXRequest>();
            req.jobID = 4711; req.jobTitle = "Try job"; req.DisplayName = "Try job";
            req.pldSRXPayload = script; req.pldSRXPayloadKind = PayloadKind.PowerShellFile; req.srxSRXTimeoutSec = timeoutSec;
            var tgt = ctx.CreatePublishedEntity<Target>();
            tgt.DisplayName = "Local"; tgt.ComputerName = ".";
            req.MyEffectiveTarget = tgt;
            foreach (var a in args)
            {
                var prm = ctx.CreatePublishedEntity<SRXParam>();
                prm.DisplayName = prm.prmName = a.name; prm.prmType = a.type; prm.prmValue = a.value;
            }
            var sw = new StringWriter();
            new SerializerXML("request").SaveEntities(ctx, sw, writePublishedOnly: false);
            return sw.ToString();
        }

        private string Script(string text)
        {
            // The '..' places job.ps1 in the Engines folder, one level above the working folder,
            // and GetFullPath resolves it so the request holds an absolute path.
            var path = Path.Combine(_engine, "..", "job.ps1");
            File.WriteAllText(path, text);
            return Path.GetFullPath(path);
        }

        private INIXml Report() => INIXml.CreateFromString(File.ReadAllText(Path.Combine(_engine, "report.log")), "");

        [Fact]
        public void RunsAJobFromStdinAndReportsOutputAndResult()
        {
            var script = Script("param([string]$Name, [int]$Count)\n\"Hello $Name $($Count * 2)\"\n$SRXEnv.ResultMessage = \"done $Name\"\n");
            // Count is passed as 21 and the script doubles it, so its output line should read
            // "Hello World 42".
            var req = Request(script, 300, ("Name", ParamType.ptString, "World"), ("Count", ParamType.ptNumber, "21"));
            Assert.Equal(0, Tool.RunWithInput("RalroTro", _engine, req, out var o, "STD"));
            var rep = Report();
            Assert.Equal(0, rep.GetLong("job", "errors", -1));
            Assert.Equal("done World", rep.GetString("job", "message", ""));
            Assert.Contains("Hello World 42", File.ReadAllText(Path.Combine(_engine, "report.log")));
        }

        [Fact]
        public void AThrowingScriptAndAMissingScriptAreReportedAsErrors()
        {
            // Here the request is given as a file argument, req.xml in the working folder, instead
            // of on standard input.
            File.WriteAllText(Path.Combine(_engine, "req.xml"), Request(Script("throw 'bad thing'\n")));
            Tool.Run("RalroTro", _engine, out _, "req.xml");
            Assert.Contains("bad thing", File.ReadAllText(Path.Combine(_engine, "report.log")));
            Assert.Equal(1, Report().GetLong("job", "errors", 0));

            // A script path that does not exist is counted in the total section as a main error.
            Tool.RunWithInput("RalroTro", _engine, Request("/no/such/script.ps1"), out _, "STD");
            Assert.Equal(1, Report().GetLong("total", "mainerror", 0));
        }

        [Fact]
        public void BadRequestAndNoArgumentsFail()
        {
            // Without arguments the program must end with an exit code whose low byte is 255,
            // which Tool's sbyte cast returns as -1.
            Assert.Equal(-1, Tool.Run("RalroTro", _engine, out var usage));
            // A request cut off in the middle of the XML must give a non-zero exit code.
            Assert.NotEqual(0, Tool.RunWithInput("RalroTro", _engine, "<EntityXML><SRXRequest", out _, "STD"));
            Assert.Equal(1, Report().GetLong("total", "mainerror", 0));
        }

        [Fact]
        public void CancelXmlStopsARunningJob()
        {
            var req = Request(Script("Start-Sleep -Seconds 60\n'never'\n"));
            var watch = Stopwatch.StartNew();
            var run = System.Threading.Tasks.Task.Run(() => Tool.RunWithInput("RalroTro", _engine, req, out _, "STD"));
            // The four-second pause lets the job reach its 60-second sleep before cancel.xml
            // appears in the working folder.
            System.Threading.Thread.Sleep(4000);
            File.WriteAllText(Path.Combine(_engine, "cancel.xml"), "<cancel/>");
            run.Wait(TimeSpan.FromSeconds(50));
            // Finishing in under 50 seconds shows that the sleep was cut short by the cancel file
            // rather than run to its end.
            Assert.True(run.IsCompleted && watch.Elapsed < TimeSpan.FromSeconds(50));
            Assert.Equal(1, Report().GetLong("job", "errors", 0));
            Assert.DoesNotContain("never", File.ReadAllText(Path.Combine(_engine, "report.log")));
        }
    }
}
