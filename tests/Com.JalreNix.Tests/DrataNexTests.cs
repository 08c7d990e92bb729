using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Entities.Helper;
using Microsoft.Win32;
using Xunit;

namespace Com.JalreNix.Tests
{
    [Collection("Global")]
    public class DrataNexTests
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("dnx").FullName;

        private int Run(out string output, params string[] args) => Tool.Run("DrataNex", _dir, out output, args);

        private string SaveModel(string name)
        {
            var path = Path.Combine(_dir, name);
            var ctx = ModelTests.NewModel(out _, out _, out _, out _);
            // what AppSystem grants in every configuration it creates or loads
            ConfigHelper.GrantDefaultRoles(ctx);
            ConfigHelper.GrantBuiltInEntities(ctx);
            EntityXMLHandler.SaveEntityXML(ctx, new EntityXMLFileStreamProvider(), path);
            return path;
        }

        [Fact]
        public void NoOrUnknownCommandPrintsUsage()
        {
            Assert.Equal(-1, Run(out var o));
            Assert.Contains("LIC", o);
            Assert.Equal(-1, Run(out _, "NOSUCH"));
        }

        [Fact]
        public void LicSignsAndChkVerifiesOnlyTheSignedText()
        {
            using (var dsa = new DSACryptoServiceProvider(1024))
            {
                File.WriteAllText(Path.Combine(_dir, "priv.key"), Convert.ToBase64String(dsa.ExportCspBlob(true)));
                File.WriteAllText(Path.Combine(_dir, "pub.key"), Convert.ToBase64String(dsa.ExportCspBlob(false)));
            }
            var ini = Path.Combine(_dir, "lic.ini");
            File.WriteAllText(ini, "[License]\nCompany=ACME\n");
            Assert.Equal(-4, Run(out _, "CHK", "-INI", ini, "-KEY", "pub.key"));
            Assert.Equal(0, Run(out var o, "LIC", "-INI", ini, "-KEY", "priv.key"));
            Assert.Equal(0, Run(out o, "CHK", "-INI", ini, "-KEY", "pub.key"));
            Assert.Contains("Signature is valid", o);
            File.WriteAllText(ini, File.ReadAllText(ini).Replace("ACME", "EVIL"));
            Assert.Equal(-4, Run(out _, "CHK", "-INI", ini, "-KEY", "pub.key"));
            Assert.Equal(-2, Run(out _, "CHK", "-INI", "none.ini", "-KEY", "pub.key"));
        }

        [Fact]
        public void ActivateIsRefusedByTheLicenceEngine()
        {
            File.WriteAllText(Path.Combine(_dir, "JalreNix.lic"), "x");
            Assert.Equal(2, Run(out _, "ACTIVATE", "-lic", "JalreNix.lic"));
            Assert.Equal(-1, Run(out _, "ACTIVATE", "-lic", "none.lic"));
        }

        [Fact]
        public void AdminsSetsTheAdministratorClaimAndShrinkKeepsTheConfig()
        {
            var xml = SaveModel("admins.xml");
            Assert.Equal(0, Run(out _, "ADMINS", "-XML", xml, "-SID", "S-1-5-21-1-2-3-512", "-Group", "Domain Admins", "-Scope", "Domain"));
            Assert.Contains("S-1-5-21-1-2-3-512", File.ReadAllText(xml));
            Assert.Contains("<Scope>Domain</Scope>", File.ReadAllText(xml));
            var before = new FileInfo(xml).Length;
            Assert.Equal(0, Run(out _, "SHRINK", "-XML", xml));
            Assert.True(new FileInfo(xml).Length < before);
            var ctx = EntityXMLHandler.LoadEntityXML(new EntityXMLFileStreamProvider(), xml, Generated.Register());
            Assert.NotNull(ctx.GetEntity<RoleAssignment>(WellKnownIDs.ID_ROLEASSIGN_ADMIN));
            Assert.Equal(-2, Run(out _, "ADMINS", "-XML", "none.xml", "-SID", "S-1"));
        }

        [Fact]
        public void ExportThenImportAnActionPack()
        {
            var lib = Directory.CreateDirectory(Path.Combine(_dir, "ScriptMgr", "ActionPack", "Demo")).FullName;
            File.WriteAllText(Path.Combine(lib, "Get-Hello.ps1"), "param([string]$Name = \"World\")\n\"Hello, $Name\"\n");
            var cfg = Path.Combine(_dir, "scrEntities.xml");
            File.WriteAllText(cfg, "<EntityXML><ScriptProxy ID=\"10\"><DisplayName>ActionPack\\Demo\\Get-Hello.ps1</DisplayName><ExtRef>actionpack.demo.get-hello</ExtRef></ScriptProxy>"
                + "<ActionContext ID=\"20\"><DisplayName>Say hello</DisplayName><MyScriptProxy LClass=\"ScriptProxy\">10</MyScriptProxy></ActionContext></EntityXML>");
            using (var k = Registry.CurrentUser.CreateSubKey(@"Software\JalreNix\Service\General"))
            {
                k.SetValue("Config", cfg);
                k.SetValue("ScriptMgr", Path.Combine(_dir, "ScriptMgr"));
            }
            Assert.Equal(0, Run(out var o, "EXPORT", "-ActionPack", "Demo", "-Folder", "out", "-FromActionPack"));
            var pack = Path.Combine(_dir, "out", "Demo", "ActionPack", "Demo", "Demo.dalviren.xml");
            Assert.True(File.Exists(pack), o);
            Assert.True(File.Exists(Path.Combine(_dir, "out", "Demo", "ActionPack", "Demo", "Get-Hello.ps1")), o);
            Assert.Equal(-99, Run(out _, "EXPORT", "-ActionPack", "Demo", "-Folder", "out3", "-ActionIDs", "999"));

            var target = SaveModel("target.xml");
            var saved = File.ReadAllText(target);
            // The export folder is found as the pack too, and -WhatIf leaves the configuration as it was.
            Assert.Equal(0, Run(out o, "IMPORT", "-ActionPack", Path.Combine("out", "Demo"), "-EntityXML", target, "-WhatIf"));
            Assert.Equal(saved, File.ReadAllText(target));
            Assert.Equal(0, Run(out o, "IMPORT", "-ActionPack", pack, "-EntityXML", target));
            Assert.Contains("Say hello", File.ReadAllText(target));
            Assert.Equal(-2, Run(out _, "IMPORT", "-ActionPack", "nowhere"));
        }

        [Fact]
        public void EventLogPerfCountersAndPing()
        {
            Assert.Equal(0, Run(out _, "EVENTLOG", "-install", "-source", "DnxTest"));
            Assert.Equal(0, Run(out _, "EVENTLOG", "-uninstall", "-source", "DnxTest"));
            Assert.Equal(-1, Run(out _, "EVENTLOG", "-install", "-source", ""));
            Assert.Equal(0, Run(out var o, "PM", "-install"));
            Assert.Contains("5 counter categories", o);
            Assert.Equal(0, Run(out _, "PM", "-uninstall"));
            Assert.Equal(0, Run(out _, "WMIPING", "-address", "127.0.0.1"));
            Assert.NotEqual(0, Run(out _, "WMIPING", "-address", "no-such-host.invalid"));
        }
    }
}
