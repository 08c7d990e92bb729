using System;
using System.Diagnostics;
using System.Linq;
using System.Security;
using System.Text;
using Com.JalreNix.Base.WinPerfMon;
using Com.JalreNix.Util.DotNet.Crypto;
using Com.JalreNix.Util.Windows;
using Com.JalreNix.Util.Windows.Crypto;
using Microsoft.Win32;
using Xunit;

namespace Com.JalreNix.Tests
{
    [Collection("Global")]
    public class WindowsTests
    {
        private class Writer : EventlogWriter
        {
            public Writer(string src) : base(src, false) { }
            public void Info(string m) => WriteEventLogInfo((uint)EventIDs.IST_StartupCommand_1, "{0} started", m);
        }

        [Fact]
        public void IniRegistryWritesAndReadsThroughTheRegistry()
        {
            using (Registry.CurrentUser.CreateSubKey(@"Software\JalreNixT\General")) { }
            var ini = new INIRegistry(INIRegistry.RegistryHive.CurrentUser, @"Software\JalreNixT", false);
            Assert.True(ini.SetString("General", "Name", "abc") && ini.SetLong("General", "Count", 7));
            var again = new INIRegistry(INIRegistry.RegistryHive.CurrentUser, @"Software\JalreNixT", false);
            Assert.Equal("abc", again.GetString("General", "Name", ""));
            Assert.Equal(7, again.GetLong("General", "Count", 0));
            Assert.False(ini.SetString("Missing", "x", "y"));
            Assert.True(ini.RemoveValue("General", "Name") && !again.ExistKey("General", "Name"));
        }

        [Fact]
        public void PerfMonCountersOpenIncrementAndReset()
        {
            Assert.Equal(5, PMInstaller.Install());
            Assert.True(PerfMon.OpenCounters() > 0);
            var c = PerfMon.SCRStatus.ActionsCount;
            c.Reset();
            c.Inc(); c.Inc(5);
            Assert.Equal(6f, c.GetValue());
            c.Reset();
            Assert.Equal(0f, c.GetValue());
            // a counter with a base closed and opened again counts on
            var p = PerfMon.SCRScripting.ScriptQueryInteractivePerc;
            p.Close();
            Assert.Equal(2, p.Open());
            p.Inc(true);
            Assert.Equal(5, PMInstaller.Uninstall());
        }

        [Fact]
        public void ConvertDPProtectsAndUnprotects()
        {
            var prot = ConvertDP.PutPDString("p@ss word", "ctx".StringToSecureString(), ConvertDP.DPScope.CURRENT_LOCAL_USER);
            Assert.DoesNotContain("p@ss", Encoding.UTF8.GetString(Convert.FromBase64String(prot)));
            Assert.Equal("p@ss word", ConvertDP.GetPDClearString(prot, "ctx".StringToSecureString(), ConvertDP.DPScope.Default));
            Assert.Equal("", ConvertDP.GetPDClearString(prot, "other".StringToSecureString(), ConvertDP.DPScope.Default));
        }

        [Fact]
        public void EventlogWriterRegistersASourceAndWritesAnEntry()
        {
            EventlogWriter.UnregisterEventSource("JalreNixT");
            Assert.True(EventlogWriter.RegisterEventSource("JalreNixT"));
            using (var w = new Writer("JalreNixT")) w.Info("svc");
            var last = new EventLog("Application").Entries.Cast<EventLogEntry>().Last();
            Assert.Equal("svc started", last.Message);
            Assert.True(EventlogWriter.UnregisterEventSource("JalreNixT"));
            Assert.False(EventlogWriter.UnregisterEventSource("JalreNixT"));
        }
    }
}
