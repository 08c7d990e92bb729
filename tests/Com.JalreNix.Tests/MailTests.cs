using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Com.JalreNix.Base.ModelData;
using Com.JalreNix.Base.Services;
using Com.JalreNix.BE.EMail;
using Com.JalreNix.Util.DotNet;
using Com.JalreNix.Util.DotNet.Crypto;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using Xunit;

namespace Com.JalreNix.Tests
{
    /// <summary>Against the loopback mail servers that .ci/mail-setup.sh starts (user jnuser/jnpass).</summary>
    [Collection("Mail")]
    public class MailTests
    {
        const string Host = "127.0.0.1", User = "jnuser", Pwd = "jnpass", To = "jnuser@localhost";

        private class Services : IEmailInServices
        {
            public readonly List<string> Calls = new List<string>();
            public int CanEnqueueJob() => 1;
            public bool IsEngineGreen() => true;
            public IJobConfig GetJobExecutionContext() => null;
            public bool MaybeValidActionName(IJobConfig c, string n) => true;
            public JobControl RunJob(RequestInfo r, string action, ActionParams p, string reason)
            {
                lock (Calls) Calls.Add($"{action}|{reason}|{string.Join(",", p.ParamNames.Zip(p.Values, (n, v) => n + "=" + v))}");
                return new JobControl();
            }
        }

        static CredBucket Cred(string pw = Pwd) => new CredBucket(new CItemSimple("jn", User, pw.StringToSecureString()));
        static EmailOutConnect Out(int port = 25) => new EmailOutConnect { Host = Host, Port = port, CredUser = User, Active = true, Sender = "srx@jalrenix.test", Timeout = 10 };
        static EmailInConnect In(string folder = "SRIn", int port = 143) => new EmailInConnect { Host = Host, Port = port, CredUser = User, Active = true, InFolder = folder, DoneFolder = "SRDone", InMarker = "SRX:", Timeout = 10, RT_LicCount = 1 };

        static ImapClient Imap()
        {
            var c = new ImapClient();
            c.Connect(Host, 143, MailKit.Security.SecureSocketOptions.None);
            c.Authenticate(User, Pwd);
            return c;
        }
        static IMailFolder Folder(ImapClient c, string n) => n == "INBOX" ? c.Inbox : c.Inbox.GetSubfolder(n);
        static int Count(string folder, string subject)
        {
            using (var c = Imap())
            {
                var f = Folder(c, folder);
                f.Open(FolderAccess.ReadOnly);
                return f.Search(SearchQuery.SubjectContains(subject).And(SearchQuery.NotDeleted)).Count;
            }
        }
        static void Put(string subject, string body)
        {
            using (var c = Imap())
            {
                var m = new MimeMessage();
                m.From.Add(new MailboxAddress("Requester", "boss@jalrenix.test"));
                m.To.Add(new MailboxAddress("", To));
                m.Subject = subject;
                m.Body = new TextPart("plain") { Text = body };
                Folder(c, "SRIn").Append(m);
            }
        }
        static bool WaitFor(Func<bool> cond, int seconds = 20)
        {
            for (int i = 0; i < seconds * 5; i++) { if (cond()) return true; Thread.Sleep(200); }
            return false;
        }

        [Fact]
        public void FactoriesTestTheServersAndFailOnAClosedPort()
        {
            Assert.Equal("", new SmtpClientFactory(null).Test(Out(), Cred()));
            Assert.ThrowsAny<Exception>(() => new SmtpClientFactory(null).Test(Out(2), Cred()));
            Assert.Equal("", new ImapClientFactory(null).Test(In(), Cred()));
            Assert.Contains("In", new ImapClientFactory(null).Test(In("Nope"), Cred()));
            Assert.ThrowsAny<Exception>(() => new ImapClientFactory(null).Test(In("SRIn", 2), Cred()));
        }

        [Fact]
        public void EachNotifierDeliversAFinishedJobsNotification()
        {
            var job = new JobControl { DisplayName = "Reset-Password", Owner = "boss@jalrenix.test", OutResultMessage = "done", StartUTC = DateTime.UtcNow };
            var wf = new ServiceWorkerFactory(500);
            var subject = "Job done " + Guid.NewGuid().ToString("N");
            var mk = new EmailNotifierMailKit(Out(), Cred(), null, CancellationToken.None).Start(wf, 500, 2);
            var dn = new EmailNotifierDotNet(Out(), Cred(), null, CancellationToken.None).Start(wf, 500, 2);
            Assert.True(mk.Notify(new[] { To }, subject + " MK", job, true, "<p>report</p>"));
            Assert.True(dn.Notify(new[] { To }, subject + " DN", job, true, "<p>report</p>"));
            Assert.False(mk.Notify(new[] { "nobody" }, "x", "body"));
            Assert.True(dn.Notify(new[] { To }, subject + " ALT", "report", "<p>report</p>"));
            Assert.True(WaitFor(() => Count("INBOX", subject + " MK") == 1 && Count("INBOX", subject + " DN") == 1 && Count("INBOX", subject + " ALT") == 1));
            using (var c = Imap())
            {
                c.Inbox.Open(FolderAccess.ReadOnly);
                // text and HTML as alternatives: the last, preferred one is the HTML
                var alt = (Multipart)c.Inbox.GetMessage(c.Inbox.Search(SearchQuery.SubjectContains(subject + " ALT")).Single()).Body;
                Assert.Equal("html", alt.Last().ContentType.MediaSubtype);
            }
            mk.Close(); dn.Close();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CommandMailsReachRunJobAndMoveToDone(bool idle)
        {
            var tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            var svc = new Services();
            var eic = In();
            eic.IdleMinutes = idle ? 1 : 0;
            var wf = new ServiceWorkerFactory(500);
            EmailListener l = idle ? new ImapIdleListener(new ImapClientFactory(null), eic, Cred(), null, wf, 300, 1000, 2)
                                   : new EmailListener(new ImapClientFactory(null), eic, Cred(), null, wf, 300, 1000, 2);
            l.Start(svc, CancellationToken.None);
            if (idle)
                Thread.Sleep(3000); // the IDLE listener waits on an empty folder first
            try
            {
                Put("SRX: cmd " + tag, "srxaction=Reset-Password\nsrxreason=ticket " + tag + "\nUser=alice\n$Force=true\n");
                Put("srx:   sec " + tag, "[job]\nsrxaction=Sectioned\nsrxreason=r" + tag + "\nA=1\n");
                Put("Hello " + tag, "srxaction=Other\n");
                Assert.True(WaitFor(() => svc.Calls.Count(c => c.Contains(tag)) >= 2));
                Assert.Contains("Reset-Password|ticket " + tag + "|User=alice,Force=true", svc.Calls);
                Assert.Contains("Sectioned|r" + tag + "|A=1", svc.Calls);
                Assert.True(WaitFor(() => Count("SRDone", tag) == 2));
                Assert.Equal(1, Count("SRIn", "Hello " + tag));
            }
            finally
            {
                l.StartClosing(); l.Close(); l.Dispose();
            }
        }
    }
}
