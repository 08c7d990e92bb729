using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Com.JalreNix.Tests
{
    /// <summary>The PowerShell module (012) loaded by pwsh ($JALRENIX_PWSH, installed by .ci/run): one test per cmdlet group.</summary>
    [Collection("Global")]
    public class PsModuleTests
    {
        static readonly string Data = Directory.CreateTempSubdirectory("jnps").FullName;
        static readonly int Port;

        static PsModuleTests()
        {
            // Installed as README says (reg, installutil; WelvoRa on a free port), its data folders under a temp
            // ProgramData and a licence file, which the refusing engine rejects.
            using (var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0)) { l.Start(); Port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
            WelvoRaHost.Install(Environment.GetEnvironmentVariable("JALRENIX_STUBS_HOME"), Port, Data);
            foreach (var d in new[] { "Service/Local/Settings", "Service/License" }) Directory.CreateDirectory(Path.Combine(Data, d));
            File.WriteAllText(Path.Combine(Data, "Service/License/JalreNix.lic"), "-");
        }

        /// <summary>Runs the script in pwsh with the module; T { ... } prints output, warnings and errors as lines.</summary>
        static string Pwsh(string script)
        {
            var psd1 = Path.Combine(AppContext.BaseDirectory, "Com.JalreNix.BE.PsModule.psd1");
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("JALRENIX_PWSH") ?? "pwsh") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-Command", "$PSStyle.OutputRendering='PlainText'; Import-Module '" + psd1 + "' -ErrorAction Stop; " +
                "function T([scriptblock]$b) { try { & $b *>&1 | % { if ($_ -is [Management.Automation.ErrorRecord]) { 'ERROR: ' + $_.Exception.Message } else { \"$_\".Trim() } } } catch { 'STOP: ' + $_.Exception.Message } }; " + script })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output + err.Result;
        }

        [Fact]
        public void Settings_SetThenGet()
        {
            var o = Pwsh("T { Set-DalvirenSettings -ScriptLibraryPath /tmp -PSEngines 12 -InstanceName node-t -KeepLogs 9 -ArchiveISECheckIn no }; T { Get-DalvirenSettings };" +
                "T { Set-DalvirenSettings -ScriptLibraryPath /no/such/dir }; T { (Get-DalvirenSettings -AsObject).InstanceName }");
            Assert.Contains("ScriptLibrary folder:     /tmp", o);
            Assert.Contains("JalreNix instance:    node-t", o);
            Assert.Contains("PS execution engines:     12", o);
            Assert.Contains("Hourly logfiles kept:     9", o);
            Assert.Contains("Archive script versions:  disabled", o);
            Assert.Contains("ERROR: Path '/no/such/dir' does not exist.", o);
            Assert.EndsWith("node-t", o.TrimEnd());
        }

        [Fact]
        public void PsModuleList_AddAndRemove()
        {
            var o = Pwsh("T { Set-DalvirenPsModule -Modules ModA, ModB }; T { Add-DalvirenPsModule -Modules ModC, ModB }; T { Remove-DalvirenPsModule -Modules ModB };" +
                "T { Remove-DalvirenPsModule -Modules NoSuch }; 'LIST:' + ((Get-DalvirenPsModule) -join ',');" +
                "'PIPED:' + ((T { 'ModD', 'ModA' | Add-DalvirenPsModule }) -join '|')");
            Assert.Contains("Module 'ModB' is already listed - ignored.", o);
            Assert.Contains("Module 'NoSuch' is not listed - ignored.", o);
            Assert.Contains("LIST:ModA,ModC", o);
            // A later pipeline record that adds nothing keeps the earlier record's change.
            Assert.Matches("PIPED:.*Changes will only take effect after restarting", o);
        }

        [Fact]
        public void CorsOriginList_AddAndRemove()
        {
            var o = Pwsh("T { Set-DalvirenCorsOrigin -Origins https://a.example.org }; T { Add-DalvirenCorsOrigin -Origin https://b.example.org, 'not a uri' }; 'STORED:' + ((Get-DalvirenCorsOrigin) -join ',');" +
                "T { Remove-DalvirenCorsOrigin -Origin https://a.example.org }; 'LIST:' + ((Get-DalvirenCorsOrigin).Trim() -join ',')");
            Assert.Contains("Invalid origin 'not a uri' - ignored.", o);
            Assert.Contains("STORED:https://a.example.org,https://b.example.org", o);
            Assert.Contains("LIST:https://b.example.org", o);
        }

        [Fact]
        public void Connectors_ReadAndLicenceGate()
        {
            var o = Pwsh("T { Get-DalvirenEMailNotificationConnector }; T { Get-DalvirenEMailInboundConnector }; T { Get-DalvirenSqlConnector };" +
                "T { Set-DalvirenEMailNotificationConnector -Host 127.0.0.1 -Port 25 -MailboxAccount jnuser -ClearPassword jnpass -On };" +
                "T { Test-DalvirenEMailInboundConnector -ClearPassword jnpass }; T { Set-DalvirenPasswordServerConnector -Host pws.local -API 'CyberArk AIM API' -On };" +
                "T { Set-DalvirenCyberArkConnector -AppID JN }; T { Set-DalvirenSqlConnector -ConnectionString 'Server=127.0.0.1' -On }; T { (Get-DalvirenPasswordServerConnector -PassThru).PwdAPI }");
            Assert.Contains("Email Notification Connector is OFF.", o);
            Assert.Contains("Email Inbound Connector is OFF.", o);
            Assert.Contains("STOP: Email Notification Connector is not licensed.", o);
            Assert.Contains("STOP: Email Inbound Connector is not licensed.", o);
            Assert.Contains("STOP: Password Server Connector is not licensed.", o);
            Assert.Contains("STOP: The configured Password Server API must be 'CyberArk AIM", o);
            Assert.Contains("is not licensed.", o.Substring(o.IndexOf("must be 'CyberArk AIM")));
            Assert.EndsWith("None", o.TrimEnd());
        }

        [Fact]
        public void Licence_RefusingEngine()
        {
            var file = Path.Combine(Data, "Service/License/JalreNix.lic");
            File.Delete(file);
            var none = Pwsh("T { Get-DalvirenLicense }; T { Initialize-DalvirenLicense -Email a@b.c -Company ACME -ActivationKey ABCD-1234 }");
            File.WriteAllText(file, "-");
            Assert.Contains("License file not found: ", none);
            Assert.DoesNotContain("Object reference", none);
            var o = Pwsh("T { Get-DalvirenLicense }; T { Initialize-DalvirenLicense -Email a@b.c -Company ACME -ActivationKey ABCD-1234 };" +
                "T { Register-DalvirenLicensedUser -ExactLicensedUserString 'DOM\\alice' -Force }; T { Register-DalvirenLicensedUser -ExactLicensedUserString ' ' -Force };" +
                "T { Get-DalvirenLicensedUserEx }");
            Assert.Contains("Offline ID4:", o);
            Assert.Contains("The Evaluation license has not been registered yet.", o);
            Assert.Contains("Ignoring license key 'ABCD-1234' - not a valid serial number.", o);
            Assert.Contains("License validation refused: no LicProtector licence server", o);
            Assert.Contains("ERROR: Invalid user string: ' '.", o);
            Assert.Contains("STOP: Error accessing license: User license list refused", o);
        }

        [Fact]
        public void Service_StartStopThroughStandInScm()
        {
            // JalreNixService is WelvoRa, registered by installutil; it is stopped once it serves.
            var o = Pwsh("foreach ($c in 'Start', 'Get') { T { & \"$c-DalvirenService\" | % { \"$c $($_.Status)\" } } }");
            using (var http = new System.Net.Http.HttpClient())
                for (int i = 0; i < 120; i++)
                    try { http.GetAsync("http://127.0.0.1:" + Port + "/").Result.Dispose(); break; }
                    catch (AggregateException) { System.Threading.Thread.Sleep(500); }
            o += Pwsh("foreach ($c in 'Stop', 'Get') { T { & \"$c-DalvirenService\" | % { \"$c $($_.Status)\" } } }");
            Assert.Contains("Start Running", o);
            Assert.Contains("Get Running", o);
            Assert.Contains("Stop Stopped", o);
            Assert.Contains("Get Stopped", o);
            Assert.DoesNotContain("Time out", o);
        }
    }
}
