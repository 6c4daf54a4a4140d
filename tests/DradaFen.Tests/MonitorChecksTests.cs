/*
 * Runs MonitorChecks.CheckService on one monitor at a time against WMI answers written by
 * WmiFile's helpers, checking severities, statuses and problem texts. The expected texts are
 * Labels calls joined to the values written here, so only those values fix the numbers. The disk
 * tests cover thresholds and a missing drive, memory and CPU cover percentages and the two CPU
 * samples, and service and process cover stopped, missing and hung states. The rest cover ping
 * failure, absent WMI data, cached results for monitors that aren't due, and a hardware id built
 * from local data.
 */
using System.Collections.Concurrent;
using Monitoring;
using Xunit;
using static DradaFen.Tests.WmiFile;

namespace DradaFen.Tests
{
    public class MonitorChecksTests
    {
        /// <summary>
        /// Wraps one monitor in a server named srv and checks it with an empty cache and no
        /// last-run times, so every monitor is due; the key passed is srv_ plus the host.
        /// </summary>
        private static HealthEntry Run(MonCfg monitor, string host = Host)
        {
            var server = new SrvConfig { Name = "srv", IP = host, Monitors = { monitor } };
            return MonitorChecks.CheckService(server, "srv_" + host, new ConcurrentDictionary<string, CheckResult>(), new Dictionary<string, DateTime>(), DateTime.Now);
        }

        /// <summary>
        /// Single throws unless the entry holds exactly one check.
        /// </summary>
        private static string Severity(HealthEntry entry) => entry.GetChecks().Single().GetSeverity();

        [Fact]
        public void DiskFreeSpaceAgainstThreshold()
        {
            var disk = new MonCfg { Type = Labels.cp(), Drive = "C" };
            // With 10 GB free against the default threshold of 15 that the expected text shows,
            // the check is critical and gives one problem.
            Write(Disk("C", 10));
            var entry = Run(disk);
            Assert.Equal(Labels.cV(), entry.GetStatus());
            Assert.Equal(Labels.cR(), Severity(entry));
            Assert.Equal(new[] { Labels.cZ() + "C" + Labels.cS() + 10 + Labels.Dc() + 15 + Labels.DD() }, entry.GetProblems());

            // 20 GB gives the status Labels.au() with no problems, and 23 GB gives Labels.aU():
            // two different non-critical levels above the threshold.
            Write(Disk("C", 20));
            entry = Run(disk);
            Assert.Equal(Labels.au(), entry.GetStatus());
            Assert.Empty(entry.GetProblems());

            Write(Disk("C", 23));
            Assert.Equal(Labels.aU(), Run(disk).GetStatus());

            // Raising the threshold to 30 makes 23 GB critical.
            disk.ThreshGB = "30";
            Assert.Equal(Labels.cR(), Severity(Run(disk)));

            // When the data holds only a D drive, the C monitor is critical with the message
            // Labels.De().
            Write(Disk("D", 50));
            entry = Run(disk);
            Assert.Equal(Labels.cR(), Severity(entry));
            Assert.Equal(Labels.De(), entry.GetChecks()[0].GetMessage());
        }

        [Fact]
        public void MemoryUsedPercentAgainstThreshold()
        {
            var memory = new MonCfg { Type = Labels.cT() };
            // Each pair sets free memory against a fixed total of 10000: 1000 free is 90% used,
            // 2000 is 80% and 2600 is 74%, giving three different severities, and only the first
            // adds a problem.
            foreach (var (freeKb, severity) in new[] { (1000, Labels.cR()), (2000, Labels.cs()), (2600, Labels.cw()) })
            {
                Write(Q(Query(Labels.Dg()), O(Labels.DH(), 10000, Labels.Dh(), freeKb)));
                var entry = Run(memory);
                Assert.Equal(severity, Severity(entry));
                Assert.Equal(severity == Labels.cR() ? 1 : 0, entry.GetProblems().Count);
            }
            // With a threshold of 95, the same 90% used is no longer critical but Labels.cs().
            memory.ThreshPct = "95";
            Write(Q(Query(Labels.Dg()), O(Labels.DH(), 10000, Labels.Dh(), 1000)));
            Assert.Equal(Labels.cs(), Severity(Run(memory)));
        }

        /// <summary>
        /// Writes a single CPU load figure as the answer to the query built from Labels.Dk() and
        /// Labels.DL().
        /// </summary>
        private static void WriteCpu(int load) => Write(Q(Query(Labels.Dk(), Labels.DL()), O(Labels.Dl(), load)));

        [Fact]
        public async Task CpuCriticalOnlyWhenBothSamplesHigh()
        {
            var cpu = new MonCfg { Type = Labels.ct() };
            // 95 in both samples is critical.
            WriteCpu(95);
            Assert.Equal(Labels.cR(), Severity(Run(cpu)));

            // The second sample is read a second after the first: change the figure in between.
            var check = Task.Run(() => Run(cpu));
            // The check runs on another thread, and 500 ms later the figure drops to 10. With one
            // high sample the severity is Labels.cs(), and the message keeps the first sample, 95.
            Thread.Sleep(500);
            WriteCpu(10);
            var entry = await check;
            Assert.Equal(Labels.cs(), Severity(entry));
            Assert.Equal("95" + Labels.DN(), entry.GetChecks()[0].GetMessage());

            // With 10 in both samples the severity is Labels.cw().
            Assert.Equal(Labels.cw(), Severity(Run(cpu)));
        }

        [Fact]
        public void ServiceRunningStoppedOrMissing()
        {
            var service = new MonCfg { Type = Labels.cQ(), ServiceName = "Spooler" };
            // Stopped and absent services are both critical, but each gives its own problem text.
            Write(Service("Spooler", Labels.DQ()));
            var entry = Run(service);
            Assert.Equal(Labels.aU(), entry.GetStatus());

            Write(Service("Spooler", "Stopped"));
            entry = Run(service);
            Assert.Equal(Labels.cR(), Severity(entry));
            Assert.Equal(new[] { Labels.Dq() + "Spooler" + Labels.DR() + "Stopped" }, entry.GetProblems());

            Write(Service("Other", Labels.DQ()));
            entry = Run(service);
            Assert.Equal(Labels.cR(), Severity(entry));
            Assert.Equal(new[] { Labels.Dq() + "Spooler" + Labels.Dr() }, entry.GetProblems());
        }

        /// <summary>
        /// Builds the thread rows for one process: a true value writes 5 for both Labels.Dv() and
        /// Labels.DW(), a false one writes 2 and 0. The query carries the process id between
        /// Labels.DV() and Labels.CY().
        /// </summary>
        private static System.Xml.Linq.XElement Threads(uint processId, params bool[] waiting) =>
            Q(Query(Labels.Du(), Labels.DV() + processId + Labels.CY()),
              waiting.Select(w => O(Labels.Dv(), w ? 5 : 2, Labels.DW(), w ? 5 : 0)).ToArray());

        [Fact]
        public void ProcessMissingHungOrRunning()
        {
            var process = new MonCfg { Type = Labels.cq(), ProcessName = "app.exe" };
            // Two processes named app.exe, with ids 10 and 20.
            var processes = Q(Query(Labels.Dt(), Labels.Do() + "app.exe" + Labels.CY()), O(Labels.DU(), 10), O(Labels.DU(), 20));

            // With no WMI rows at all, the process is missing and critical.
            Write();
            var entry = Run(process);
            Assert.Equal(Labels.cR(), Severity(entry));
            Assert.Equal(new[] { Labels.Dw() + "app.exe" + Labels.DX() }, entry.GetProblems());

            // When every thread of both processes is waiting, the result is the critical hung
            // problem text.
            Write(processes, Threads(10, true, true), Threads(20, true));
            entry = Run(process);
            Assert.Equal(Labels.cR(), Severity(entry));
            Assert.Equal(new[] { Labels.Dw() + "app.exe" + Labels.DY() }, entry.GetProblems());

            // If only one process has all its threads waiting, the severity drops to Labels.cs();
            // if neither does, it is Labels.cw().
            Write(processes, Threads(10, true, true), Threads(20, true, false));
            Assert.Equal(Labels.cs(), Severity(Run(process)));

            Write(processes, Threads(10, false), Threads(20, true, false));
            Assert.Equal(Labels.cw(), Severity(Run(process)));
        }

        [Fact]
        public void HostThatDoesNotAnswerPingIsDown()
        {
            // The host name ends in .invalid, a reserved name that never resolves, so ping fails.
            // The disk data is healthy, yet the disk check gets Labels.cu() with message
            // Labels.cz(), and the only problem is Labels.cv().
            Write(Disk("C", 90));
            var server = new SrvConfig
            {
                Name = "gone", IP = "nohost.invalid",
                Monitors = { new MonCfg { Type = Labels.cG() }, new MonCfg { Type = Labels.cp(), Drive = "C" } }
            };
            var entry = MonitorChecks.CheckService(server, "gone", new ConcurrentDictionary<string, CheckResult>(), new Dictionary<string, DateTime>(), DateTime.Now);
            Assert.Equal(Labels.cV(), entry.GetStatus());
            Assert.Equal(new[] { Labels.cR(), Labels.cu() }, entry.GetChecks().Select(c => c.GetSeverity()));
            Assert.Equal(Labels.cz(), entry.GetChecks()[1].GetMessage());
            Assert.Equal(new[] { Labels.cv() }, entry.GetProblems());
        }

        [Fact]
        public void UnreachableWmiIsCritical()
        {
            // With wmi.xml deleted from the base folder there is no WMI data, and both the disk
            // and the service checks become critical.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi.xml"));
            var entry = Run(new MonCfg { Type = Labels.cp(), Drive = "C" });
            Assert.Equal(Labels.cR(), Severity(entry));
            Assert.Equal(new[] { Labels.cZ() + "C" + Labels.DF() }, entry.GetProblems());
            Assert.Equal(Labels.cR(), Severity(Run(new MonCfg { Type = Labels.cQ(), ServiceName = "Spooler" })));
        }

        [Fact]
        public void MonitorNotDueKeepsCachedResultUntilRechecked()
        {
            var hourly = new MonCfg { Type = Labels.cQ(), ServiceName = "Spooler", MonitorInterval = Labels.cO() };
            var disk = new MonCfg { Type = Labels.cp(), Drive = "C", MonitorInterval = Labels.cO() };
            var server = new SrvConfig { Name = "srv", IP = Host, Monitors = { hourly, disk } };
            var cache = new ConcurrentDictionary<string, CheckResult>();
            var lastRun = new Dictionary<string, DateTime>();
            // Both monitors are hourly; lastRun is filled from the refreshed keys by hand, the
            // step a cycle would otherwise do.
            var start = DateTime.Now;

            Write(Service("Spooler", "Stopped"), Disk("C", 5));
            var first = MonitorChecks.CheckService(server, "srv", cache, lastRun, start);
            foreach (var key in first.GetRefreshedKeys()) lastRun[key] = start;
            Assert.Equal(2, first.GetCriticalKeys().Count);

            Write(Service("Spooler", Labels.DQ()), Disk("C", 90));
            // Ten minutes later neither monitor is due: the cached critical results stand though
            // the data now looks healthy, and no key is refreshed.
            var cached = MonitorChecks.CheckService(server, "srv", cache, lastRun, start.AddMinutes(10));
            Assert.Equal(Labels.cV(), cached.GetStatus());
            Assert.Empty(cached.GetRefreshedKeys());
            Assert.Contains(Labels.Dn() + "Spooler" + Labels.cr() + "Stopped", cached.GetProblems());

            string serviceKey = first.GetCriticalKeys().Single(k => k.EndsWith("Spooler"));
            // CheckServiceCached reruns only the listed key. The service now runs while the disk
            // stays critical from the cache, yet the entry lists no problems and the service key
            // leaves the critical keys.
            var rechecked = MonitorChecks.CheckServiceCached(server, "srv", new List<string> { serviceKey }, cache, lastRun, start.AddMinutes(10));
            Assert.Equal(Labels.DQ(), rechecked.GetChecks()[0].GetMessage());
            Assert.Equal(Labels.cR(), rechecked.GetChecks()[1].GetSeverity());
            Assert.Equal(Labels.cV(), rechecked.GetStatus());
            Assert.Empty(rechecked.GetProblems());
            Assert.Equal(first.GetCriticalKeys().Where(k => k != serviceKey), rechecked.GetCriticalKeys());

            // Two hours later both monitors are due and rerun, and the status becomes Labels.aU().
            var due = MonitorChecks.CheckService(server, "srv", cache, lastRun, start.AddHours(2));
            Assert.Equal(Labels.aU(), due.GetStatus());
        }

        [Fact]
        public void HardwareIdComesFromLocalData()
        {
            // The same data gives the same id, and a different CPU value changes it; with no data
            // at all, a fallback id is still returned, non-empty and different from the first.
            WriteLocal(Q(Labels.fb(), O(Labels.fc(), "CPU-1")), Q(Labels.fd(), O(Labels.fe(), "BOARD-1")));
            string id = LicenseManager.ComputeHardwareId();
            Assert.Equal(id, LicenseManager.ComputeHardwareId());
            WriteLocal(Q(Labels.fb(), O(Labels.fc(), "CPU-2")), Q(Labels.fd(), O(Labels.fe(), "BOARD-1")));
            Assert.NotEqual(id, LicenseManager.ComputeHardwareId());

            Write();
            string fallback = LicenseManager.ComputeHardwareId();
            Assert.False(string.IsNullOrEmpty(fallback));
            Assert.NotEqual(id, fallback);
        }
    }
}
