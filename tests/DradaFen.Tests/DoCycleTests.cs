/*
 * Drives Startup.DoCycle through reflection against files in a fresh folder, a local SMTP server
 * and WMI data written by WmiFile. The cache, check states and last-run times are kept across
 * calls, as a running program would keep them. The tests check that a failure is held back for a
 * cycle before a DOWN mail, that an UP mail follows recovery, that disabled mail or missing
 * addresses send nothing, the limit on servers without a licence, and that MarkChanged reruns
 * monitors that are not yet due.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Monitoring;
using Xunit;
using static DradaFen.Tests.WmiFile;

namespace DradaFen.Tests
{
    /// <summary>
    /// Each test gets a new instance, so every field here, the SMTP server included, is fresh for
    /// each test; Dispose stops the server.
    /// </summary>
    public class DoCycleTests : IDisposable
    {
        private readonly string dir = TestFiles.NewFolder();
        private readonly ResultCache stats = new ResultCache();
        private readonly ConcurrentDictionary<string, CheckResult> checkStates = new ConcurrentDictionary<string, CheckResult>();
        private readonly Dictionary<string, DateTime> lastRun = new Dictionary<string, DateTime>();
        private readonly SmtpTestServer smtp = new SmtpTestServer();

        private string ServersPath => Path.Combine(dir, "AIT_Srv.json");
        private string AlertsPath => Path.Combine(dir, "AIT_Alerts.json");

        private MailSettings Mail => new MailSettings("None", "127.0.0.1", smtp.Port, "monitor@test.example", "", "");

        /// <summary>
        /// DoCycle is static and not public, so it is reached through reflection; the arguments
        /// must follow its parameter order, and any exception it throws arrives wrapped in
        /// TargetInvocationException.
        /// </summary>
        private void Cycle()
        {
            typeof(Startup).GetMethod("DoCycle", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { ServersPath, AlertsPath, Mail, stats, checkStates, lastRun });
        }

        /// <summary>
        /// Every server built here watches the Spooler service on Host, has mail turned on and uses
        /// a half-hour alert interval; interval is passed to MonitorInterval as given, null
        /// included.
        /// </summary>
        private static SrvConfig Server(string name, string interval, params string[] emails)
        {
            var server = new SrvConfig { Name = name, IP = Host, EmailEnabled = true, AlertInterval = "every_30_minutes" };
            server.Monitors.Add(new MonCfg { Type = Labels.cQ(), ServiceName = "Spooler", MonitorInterval = interval });
            server.Emails.AddRange(emails);
            return server;
        }

        /// <summary>
        /// Looks up a pending entry under the server name, an underscore and Host, the same key the
        /// alert file uses.
        /// </summary>
        private bool Pending(string name) => stats.Lookup(name + "_" + Host).exists;

        [Fact]
        public void FailingServerGetsOneAlertThenOneRecoveryMail()
        {
            var alerted = Server("alerted", Labels.cL(), "ops@test.example", "dba@test.example");
            var quiet = Server("quiet", Labels.cL(), "quiet@test.example");
            ConfigSerializer.SaveServers(ServersPath, new[] { alerted, quiet });
            // quiet was alerted five minutes ago, inside its half-hour interval.
            ConfigSerializer.SaveTimestamps(AlertsPath, new Dictionary<string, DateTime> { { "quiet_" + Host, DateTime.Now.AddMinutes(-5) } });
            Write(Service("Spooler", "Stopped"));

            // In the first cycle both servers fail and are recorded as pending, but no mail is
            // sent yet.
            Cycle();
            Assert.True(Pending("alerted"));
            Assert.True(Pending("quiet"));
            Assert.Empty(smtp.Messages);

            // Waits more than a minute so the next cycle sees the failure as older than that; only
            // alerted is mailed, and quiet gets nothing.
            Thread.Sleep(61000);
            Cycle();
            var down = Assert.Single(smtp.Messages);
            Assert.Equal("[AITM/DOWN] alerted - " + Labels.cV(), down.Subject);
            // The single mail goes to both of alerted's addresses, in the order they were listed.
            Assert.Equal(new[] { "ops@test.example", "dba@test.example" }, down.To.Mailboxes.Select(m => m.Address));
            Assert.Contains("<li>" + Labels.Dq() + "Spooler" + Labels.DR() + "Stopped</li>", down.HtmlBody);
            // The alert time is saved for alerted under its name_Host key.
            Assert.True(ConfigSerializer.LoadTimestamps(AlertsPath).ContainsKey("alerted_" + Host));

            // The service is set to running and two cycles run about a second apart. Among the
            // mails after the DOWN one, exactly one must go to ops and be the UP mail; the saved
            // alert time must also be gone.
            Write(Service("Spooler", Labels.DQ()));
            Thread.Sleep(1100);
            Cycle();
            Thread.Sleep(1100);
            Cycle();
            var up = smtp.Messages.Skip(1).Where(m => m.To.Mailboxes.Any(a => a.Address == "ops@test.example"));
            Assert.Equal("[AITM/UP] alerted - recovered", Assert.Single(up).Subject);
            Assert.False(ConfigSerializer.LoadTimestamps(AlertsPath).ContainsKey("alerted_" + Host));
            Assert.Equal(Labels.aU(), stats.GetResults().First(e => e.GetTitle() == "alerted").GetStatus());
        }

        [Fact]
        public void NoAlertWithoutMailOrAddresses()
        {
            // Mail is disabled here, and the interval is null.
            var disabled = Server("disabled", null, "ops@test.example");
            disabled.EmailEnabled = false;
            ConfigSerializer.SaveServers(ServersPath, new[] { disabled, Server("noaddress", null) });
            Write(Service("Spooler", "Stopped"));

            Cycle();

            // Both servers still get the Labels.cV() status even though neither becomes pending.
            Assert.Equal(2, stats.GetResults().Count(e => e.GetStatus() == Labels.cV()));
            Assert.False(Pending("disabled"));
            Assert.False(Pending("noaddress"));
        }

        [Fact]
        public void WithoutLicenceOnlyFirstFiveServersAreChecked()
        {
            // Seven servers, with s2 disabled. The expected s1, s3, s4 and s5 show that the limit
            // counts the first five configured servers, the disabled one among them, so s6 and s7
            // are never checked.
            var servers = Enumerable.Range(1, 7).Select(i => new SrvConfig { Name = "s" + i, IP = Host, Monitors = { new MonCfg { Type = Labels.cG() } } }).ToList();
            servers[1].Enabled = false;
            ConfigSerializer.SaveServers(ServersPath, servers);

            Cycle();

            Assert.Equal(new[] { "s1", "s3", "s4", "s5" }, stats.GetResults().Select(e => e.GetTitle()).OrderBy(n => n));
        }

        [Fact]
        public void MarkChangedRerunsMonitorsNotYetDue()
        {
            // With an hourly monitor, the second cycle doesn't recheck, so the stale failure
            // remains although the service now runs.
            ConfigSerializer.SaveServers(ServersPath, new[] { Server("hourly", Labels.cO()) });
            Write(Service("Spooler", "Stopped"));
            Cycle();
            Write(Service("Spooler", Labels.DQ()));
            Cycle();
            Assert.Equal(Labels.cV(), stats.GetResults().Single().GetStatus());

            // After MarkChanged, the next cycle rechecks despite the interval, and the status
            // becomes Labels.aU().
            stats.MarkChanged();
            Cycle();
            Assert.Equal(Labels.aU(), stats.GetResults().Single().GetStatus());
        }

        [Fact]
        public void MalformedAddressFailsAndLogs()
        {
            // Points the logger at the test folder so that weblog.log can be read back.
            Logger.InitializePaths(dir);

            // One malformed address fails the whole send: nothing reaches the server and the log
            // gains Labels.da(). A list holding only a good address then goes through.
            Assert.False(EmailSender.SendMail(Mail, new List<string> { "ops@test.example", "not an address" }, "subject", "<p>body</p>"));

            Assert.Contains(Labels.da(), File.ReadAllText(Path.Combine(dir, "weblog.log")));
            Assert.Empty(smtp.Messages);
            Assert.True(EmailSender.SendMail(Mail, new List<string> { "ops@test.example" }, "subject", "<p>body</p>"));
            Assert.Single(smtp.Messages);
        }

        public void Dispose()
        {
            smtp.Dispose();
        }
    }
}
