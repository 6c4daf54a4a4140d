/*
 * Runs health checks for one configured server and folds them into a HealthEntry. Each monitor is
 * identified by a key built from the server key, the monitor type and its target, and that key
 * indexes the shared result cache and the caller's last-run times. CheckService decides which
 * monitors are due from each monitor's interval, while CheckServiceCached runs only the keys it is
 * handed; both reuse cached results for the rest. Reachability is probed once per call and passed
 * to every check, and the disk, memory, CPU, service and process checks query the remote host over
 * WMI.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Net.NetworkInformation;
using System.Management;
using System.Text.Json;
using DradaFen;

namespace Monitoring
{
    internal static class MonitorChecks
    {
        /// <summary>
        /// Resolved host names per cache key, each stored with the time it was fetched; entries two
        /// hours old or more are looked up again. All access goes through hostNameLock.
        /// </summary>
        private static readonly Dictionary<string, (string name, DateTime cachedAt)> hostNameCache = new Dictionary<string, (string name, DateTime cachedAt)>();
        private static readonly object hostNameLock = new object();
        private static readonly string[] intervalNames = new[] { Labels.cL(), Labels.cM(), Labels.cl(), Labels.cn(), Labels.cN(), Labels.cm(), Labels.cO(), Labels.co() };

        /// <summary>
        /// Maps an interval label to seconds: the eight Labels values give 1, 30, 60, 300, 900,
        /// 1800, 3600 and 28800, and any other value falls back to 60.
        /// </summary>
        private static int ParseInterval(string interval)
        {
            return interval switch
            {
                var x when x == Labels.cL() => 1,
                var x when x == Labels.cM() => 30,
                var x when x == Labels.cl() => 60,
                var x when x == Labels.cn() => 300,
                var x when x == Labels.cN() => 900,
                var x when x == Labels.cm() => 1800,
                var x when x == Labels.cO() => 3600,
                var x when x == Labels.co() => 28800,
                _ => 60
            };
        }

        /// <summary>
        /// Builds a HealthEntry for one server, running only the monitors whose interval has
        /// elapsed and reusing resultCache for the others. This method reads lastRunTimes but does
        /// not write it; instead it reports the keys it ran through refreshedKeys on the entry.
        /// </summary>
        public static HealthEntry CheckService(SrvConfig config, string serverKey, ConcurrentDictionary<string, CheckResult> resultCache, Dictionary<string, DateTime> lastRunTimes, DateTime now)
        {
            // Reachability is decided once up front and every check receives it, so an unreachable
            // host produces results without any WMI query.
            bool reachable = IsReachable(config.IP);
            string hostName = Labels.b();
            if (reachable)
            {
                string cacheKey = serverKey + Labels.cP();
                // The cache is checked and filled under one lock, so the DNS lookup also runs
                // inside it and holds the lock for its duration.
                lock (hostNameLock)
                {
                    if (hostNameCache.TryGetValue(cacheKey, out var cached) && (now - cached.cachedAt).TotalHours < 2)
                    {
                        hostName = cached.name;
                    }
                    else
                    {
                        try
                        {
                            // Keeps only the part before the first dot, e.g. db01.example.local
                            // becomes db01. A failed lookup caches Labels.b(), so it is not
                            // retried for two hours.
                            hostName = System.Net.Dns.GetHostEntry(config.IP).HostName.Split('.')[0];
                        }
                        catch { hostName = Labels.b(); }
                        hostNameCache[cacheKey] = (hostName, now);
                    }
                }
            }

            List<CheckResult> checks = new List<CheckResult>();
            List<string> problems = new List<string>();
            List<string> refreshedKeys = new List<string>();
            bool hasWarning = false;

            foreach (var monitor in config.Monitors)
            {
                // The target separates several monitors of the same type on one server, such as
                // two drives. This switch is repeated in the loop below and in CheckServiceCached,
                // and all copies must stay identical or the keys will stop matching.
                string target = monitor.Type switch
                {
                    var z when z == Labels.cp() => monitor.Drive ?? Labels.b(),
                    var z when z == Labels.cQ() => monitor.ServiceName ?? Labels.b(),
                    var z when z == Labels.cq() => monitor.ProcessName ?? Labels.b(),
                    _ => Labels.b()
                };
                string monitorKey = serverKey + Labels.bA() + monitor.Type + Labels.bA() + target;
                int intervalSeconds = ParseInterval(monitor.MonitorInterval);
                // A monitor is skipped while its last run is younger than its interval. With a
                // 300-second interval and a last run 200 seconds ago, 200 < 300, so the cached
                // result is reused. A skipped monitor with nothing cached is left out of checks
                // entirely.
                if (lastRunTimes.TryGetValue(monitorKey, out var lastRun) && (now - lastRun).TotalSeconds < intervalSeconds)
                {
                    if (resultCache.TryGetValue(monitorKey, out var previous))
                    {
                        checks.Add(previous);
                        // Cached results do not refill problems on their own, so the problem text
                        // is rebuilt here for Labels.cR() results, joined with Labels.cS() when
                        // the name ends with Labels.n() and with Labels.cr() otherwise.
                        if (previous.GetSeverity() == Labels.cR())
                        {
                            problems.Add(previous.GetName().EndsWith(Labels.n()) ? previous.GetName() + Labels.cS() + previous.GetMessage() : previous.GetName() + Labels.cr() + previous.GetMessage());
                        }
                        if (previous.GetSeverity() == Labels.cs())
                        {
                            hasWarning = true;
                        }
                    }
                    continue;
                }

                // Only keys that actually ran in this pass are listed as refreshed.
                refreshedKeys.Add(monitorKey);
                // Each check appends its own problem lines. The disk, memory and CPU checks may
                // also raise hasWarning through the ref argument. An unknown type becomes a result
                // carrying Labels.cU() and Labels.cu().
                CheckResult result = monitor.Type switch
                {
                    var z when z == Labels.cG() => CheckPing(reachable, problems),
                    var z when z == Labels.cp() => CheckDisk(config.IP, reachable, monitor, ref hasWarning, problems),
                    var z when z == Labels.cT() => CheckMemory(config.IP, reachable, monitor, ref hasWarning, problems),
                    var z when z == Labels.ct() => CheckCpu(config.IP, reachable, monitor, ref hasWarning, problems),
                    var z when z == Labels.cQ() => CheckWindowsService(config.IP, reachable, monitor, problems),
                    var z when z == Labels.cq() => CheckProcess(config.IP, reachable, monitor, problems),
                    _ => new CheckResult(monitor.Type, Labels.cU(), Labels.cu())
                };
                resultCache[monitorKey] = result;
                checks.Add(result);
            }

            // Severity order: any Labels.cR() check gives Labels.cV(); otherwise a raised
            // hasWarning gives Labels.au(); otherwise the status is Labels.aU().
            string status = checks.Any(d => d.GetSeverity() == Labels.cR()) ? Labels.cV() : hasWarning ? Labels.au() : Labels.aU();

            List<string> criticalKeys = new List<string>();
            // This second pass reads each monitor's current cached result, fresh or reused, and
            // collects the keys whose severity is Labels.cR().
            foreach (var monitor in config.Monitors)
            {
                string target = monitor.Type switch
                {
                    var z when z == Labels.cp() => monitor.Drive ?? Labels.b(),
                    var z when z == Labels.cQ() => monitor.ServiceName ?? Labels.b(),
                    var z when z == Labels.cq() => monitor.ProcessName ?? Labels.b(),
                    _ => Labels.b()
                };
                string monitorKey = serverKey + Labels.bA() + monitor.Type + Labels.bA() + target;
                if (resultCache.TryGetValue(monitorKey, out var cachedResult) && cachedResult.GetSeverity() == Labels.cR())
                {
                    criticalKeys.Add(monitorKey);
                }
            }

            HealthEntry entry = new HealthEntry();
            entry.SetTitle(config.Name);
            entry.SetHost(config.IP);
            entry.Icon = config.Icon;
            entry.HostName = hostName;
            entry.SetLastChecked(now);
            entry.SetStatus(status);
            entry.SetChecks(checks);
            entry.SetProblems(problems);
            entry.SetEmailEnabled(config.EmailEnabled);
            entry.SetEmails(config.Emails);
            entry.AlertInterval = config.AlertInterval;
            entry.SetServerKey(serverKey);
            entry.SetRefreshedKeys(refreshedKeys);
            entry.SetCriticalKeys(criticalKeys);
            // Intervals are listed in monitor order, with a missing interval shown as Labels.b().
            entry.SetIntervals(config.Monitors.Select(d => d.MonitorInterval ?? Labels.b()).ToList());
            return entry;
        }

        // Check host reachability via ICMP with retry
        private static bool IsReachable(string address)
        {
            try
            {
                using var ping = new Ping();
                // Tries twice with a 1500 ms timeout and a 2-second pause in between, so an
                // unreachable host costs about five seconds. Any exception from Ping counts as
                // unreachable.
                if (ping.Send(address, 1500).Status == IPStatus.Success) return true;
                Thread.Sleep(2000);
                return ping.Send(address, 1500).Status == IPStatus.Success;
            }
            catch { return false; }
        }

        // Build the ping result from the reachability of the host
        private static CheckResult CheckPing(bool reachable, List<string> problems)
        {
            if (!reachable) problems.Add(Labels.cv());
            return new CheckResult(Labels.cG(), reachable ? Labels.cW() : Labels.Ci(), reachable ? Labels.cw() : Labels.cR());
        }

        private static string EscapeWql(string? value)
        {
            // Prepares a value for a quoted WQL literal, with null becoming empty. Backslashes are
            // doubled before quotes are escaped; in the reverse order, the backslash just added in
            // front of each quote would be doubled too.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
        }

        // Runs a WMI query on the remote host and returns the result collection
        private static ManagementObjectCollection QueryWmi(string address, string className, string? where = null)
        {
            ManagementScope scope = new ManagementScope(Labels.CP() + address + Labels.cX());
            // Connecting explicitly makes connection failures throw here, into the calling check's
            // catch.
            scope.Connect();
            // Without a where clause, every instance of the class is returned.
            string query = where == null ? Labels.cx() + className : Labels.cx() + className + Labels.cY() + where;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, new ObjectQuery(query));
            return searcher.Get();
        }

        private static CheckResult CheckDisk(string address, bool reachable, MonCfg monitor, ref bool hasWarning, List<string> problems)
        {
            // The WQL filter uses the drive with Labels.n() removed, defaulting to Labels.cy()
            // when no drive is set, while the displayed name keeps the configured value unchanged.
            string drive = (monitor.Drive ?? Labels.cy()).Replace(Labels.n(), Labels.b());
            string name = Labels.cZ() + monitor.Drive;
            if (!reachable) return new CheckResult(name, Labels.cz(), Labels.cu());
            try
            {
                var disks = QueryWmi(address, Labels.DA(), Labels.Da() + EscapeWql(drive) + Labels.DB());
                foreach (ManagementObject disk in disks)
                {
                    // Raw values are divided by 1073741824 (2^30) and rounded to one decimal
                    // before any comparison.
                    double freeGb = Math.Round(Convert.ToDouble(disk[Labels.Db()]) / 1073741824.0, 1);
                    double totalGb = Math.Round(Convert.ToDouble(disk[Labels.DC()]) / 1073741824.0, 1);
                    // The percentage comes from the rounded sizes: total 100.0 and free 12.5 give
                    // 87.5, which Math.Round turns into 88.
                    int usedPercent = (int)Math.Round(((totalGb - freeGb) / totalGb) * 100);
                    int threshold = int.TryParse(monitor.ThreshGB, out int parsed) ? parsed : 15;
                    // The threshold is free space, not a percentage, and defaults to 15 when
                    // ThreshGB does not parse. Below the threshold is Labels.cR(), and below 1.5
                    // times it is Labels.cs(). With the default, 12 free is Labels.cR(), 20 is
                    // Labels.cs() because 20 < 22.5, and 30 is Labels.cw().
                    string state = freeGb < threshold ? Labels.cR() : freeGb < threshold * 1.5 ? Labels.cs() : Labels.cw();
                    if (state == Labels.cs()) hasWarning = true;
                    if (state == Labels.cR()) problems.Add(Labels.cZ() + monitor.Drive + Labels.cS() + freeGb + Labels.Dc() + threshold + Labels.DD());
                    // Only the first returned disk is evaluated; this return ends the loop.
                    return new CheckResult(name, $"{usedPercent}{Labels.Dd()}{freeGb}{Labels.O()}{totalGb}{Labels.DE()}", state);
                }
                // Reached only when the query matches no disk; this case adds no problem line.
                return new CheckResult(name, Labels.De(), Labels.cR());
            }
            catch
            {
                // Any failure, including connection and conversion errors, adds a problem line and
                // reports Labels.cR().
                problems.Add(Labels.cZ() + monitor.Drive + Labels.DF());
                return new CheckResult(name, Labels.Df(), Labels.cR());
            }
        }

        private static CheckResult CheckMemory(string address, bool reachable, MonCfg monitor, ref bool hasWarning, List<string> problems)
        {
            if (!reachable) return new CheckResult(Labels.DG(), Labels.cz(), Labels.cu());
            try
            {
                var systems = QueryWmi(address, Labels.Dg(), null);
                foreach (ManagementObject system in systems)
                {
                    // Both values are divided by 1024 and rounded to whole numbers. The display
                    // divides used and total by 1024 again, to one decimal.
                    double totalMb = Math.Round(Convert.ToDouble(system[Labels.DH()]) / 1024.0, 0);
                    double freeMb = Math.Round(Convert.ToDouble(system[Labels.Dh()]) / 1024.0, 0);
                    int usedPercent = (int)Math.Round(((totalMb - freeMb) / totalMb) * 100);
                    int threshold = int.TryParse(monitor.ThreshPct, out int parsed) ? parsed : 85;
                    // Memory uses a percentage threshold, defaulting to 85 when ThreshPct does not
                    // parse, and the warning band starts 10 points lower. With 85, 80% used is
                    // Labels.cs() and 85% is Labels.cR().
                    string state = usedPercent >= threshold ? Labels.cR() : usedPercent >= threshold - 10 ? Labels.cs() : Labels.cw();
                    if (state == Labels.cs()) hasWarning = true;
                    if (state == Labels.cR()) problems.Add(Labels.DI() + usedPercent + Labels.Di() + threshold + Labels.DJ());
                    return new CheckResult(Labels.DG(), $"{usedPercent}{Labels.Dd()}{Math.Round((totalMb - freeMb) / 1024.0, 1)}{Labels.O()}{Math.Round(totalMb / 1024.0, 1)}{Labels.DE()}", state);
                }
                return new CheckResult(Labels.DG(), Labels.Dj(), Labels.cR());
            }
            catch
            {
                // A failure here returns Labels.cR() without adding a problem line.
                return new CheckResult(Labels.DG(), Labels.Df(), Labels.cR());
            }
        }

        private static CheckResult CheckCpu(string address, bool reachable, MonCfg monitor, ref bool hasWarning, List<string> problems)
        {
            if (!reachable) return new CheckResult(Labels.DK(), Labels.cz(), Labels.cu());
            try
            {
                int firstLoad = 0, secondLoad = 0;
                // Takes two samples one second apart. Each loop keeps the last row returned, so
                // when several rows match only the final one counts.
                foreach (ManagementBaseObject cpu in QueryWmi(address, Labels.Dk(), Labels.DL())) firstLoad = (int)Convert.ToUInt64(cpu[Labels.Dl()]);
                Thread.Sleep(1000);
                foreach (ManagementBaseObject cpu in QueryWmi(address, Labels.Dk(), Labels.DL())) secondLoad = (int)Convert.ToUInt64(cpu[Labels.Dl()]);
                int peak = Math.Max(firstLoad, secondLoad);
                int threshold = int.TryParse(monitor.ThreshPct, out int parsed) ? parsed : 85;
                // Labels.cR() needs both samples at or above the threshold, so one high sample
                // alone cannot trigger it. The warning band starts 15 below the threshold and uses
                // the higher sample: with 85, samples 90 and 60 give a peak of 90, and 90 ≥ 70
                // gives Labels.cs().
                string state = firstLoad >= threshold && secondLoad >= threshold ? Labels.cR() : peak >= threshold - 15 ? Labels.cs() : Labels.cw();
                if (state == Labels.cs()) hasWarning = true;
                if (state == Labels.cR()) problems.Add(Labels.DM() + peak + Labels.Dm() + threshold + Labels.DJ());
                return new CheckResult(Labels.DK(), $"{peak}{Labels.DN()}", state);
            }
            catch
            {
                return new CheckResult(Labels.DK(), Labels.Df(), Labels.cR());
            }
        }

        private static CheckResult CheckWindowsService(string address, bool reachable, MonCfg monitor, List<string> problems)
        {
            string name = Labels.Dn() + monitor.ServiceName;
            if (!reachable) return new CheckResult(name, Labels.cz(), Labels.cu());
            try
            {
                var services = QueryWmi(address, Labels.DO(), Labels.Do() + EscapeWql(monitor.ServiceName) + Labels.CY());
                foreach (ManagementBaseObject service in services)
                {
                    // Only the first matching service is examined. A missing state shows as
                    // Labels.Dp(), and any state other than Labels.DQ() is Labels.cR() with a
                    // problem line.
                    string state = service[Labels.DP()]?.ToString() ?? Labels.Dp();
                    if (state != Labels.DQ()) problems.Add(Labels.Dq() + monitor.ServiceName + Labels.DR() + state);
                    return new CheckResult(name, state, state == Labels.DQ() ? Labels.cw() : Labels.cR());
                }
                // Reached only when the query returns no matching service.
                problems.Add(Labels.Dq() + monitor.ServiceName + Labels.Dr());
                return new CheckResult(name, Labels.DS(), Labels.cR());
            }
            catch
            {
                return new CheckResult(name, Labels.Df(), Labels.cR());
            }
        }

        private static CheckResult CheckProcess(string address, bool reachable, MonCfg monitor, List<string> problems)
        {
            string name = Labels.Ds() + monitor.ProcessName;
            if (!reachable) return new CheckResult(name, Labels.DT(), Labels.cu());
            try
            {
                var processes = QueryWmi(address, Labels.Dt(), Labels.Do() + EscapeWql(monitor.ProcessName) + Labels.CY());
                int processCount = 0, hungCount = 0;
                foreach (ManagementObject process in processes)
                {
                    processCount++;
                    uint processId = (uint)process[Labels.DU()];
                    // Each matching process triggers another WMI query for its threads, so the
                    // cost grows with the number of instances.
                    var threads = QueryWmi(address, Labels.Du(), Labels.DV() + processId + Labels.CY());
                    int threadCount = 0, waitingCount = 0;
                    foreach (ManagementObject thread in threads)
                    {
                        threadCount++;
                        // A thread is counted only when both properties equal 5, and a null
                        // property is read as 0, so it never matches. The cast unboxes, so a
                        // non-uint value throws and sends the whole check into the catch.
                        if ((uint)(thread[Labels.Dv()] ?? 0u) == 5u && (uint)(thread[Labels.DW()] ?? 0u) == 5u) waitingCount++;
                    }
                    // A process adds to hungCount only when it has threads and every one of them
                    // matched; a process with no returned threads is not counted.
                    if (threadCount > 0 && waitingCount == threadCount) hungCount++;
                }
                // Outcomes in order: no process found is Labels.cR(); all counted in hungCount is
                // Labels.cR(); some counted is Labels.cs() with counts, e.g. 1 of 3; none counted
                // is Labels.cw().
                if (processCount == 0)
                {
                    problems.Add(Labels.Dw() + monitor.ProcessName + Labels.DX());
                    return new CheckResult(name, Labels.Dx(), Labels.cR());
                }
                if (hungCount == processCount)
                {
                    problems.Add(Labels.Dw() + monitor.ProcessName + Labels.DY());
                    return new CheckResult(name, Labels.Dy(), Labels.cR());
                }
                if (hungCount > 0)
                {
                    problems.Add(Labels.Dw() + monitor.ProcessName + Labels.DR() + hungCount + Labels.O() + processCount + Labels.DZ());
                    return new CheckResult(name, Labels.Dz() + processCount + Labels.ak() + hungCount + Labels.dA(), Labels.cs());
                }
                return new CheckResult(name, Labels.Dz() + processCount, Labels.cw());
            }
            catch
            {
                return new CheckResult(name, Labels.Df(), Labels.cR());
            }
        }

        /// <summary>
        /// Variant for a caller that has already chosen the due monitors: keys in dueKeys run, and
        /// the rest reuse resultCache. Unlike CheckService, it does no host-name lookup and adds no
        /// problem lines for cached results. It also passes dueKeys through as the refreshed keys
        /// and leaves Icon, HostName and the intervals unset.
        /// </summary>
        public static HealthEntry CheckServiceCached(SrvConfig config, string serverKey, List<string> dueKeys, ConcurrentDictionary<string, CheckResult> resultCache, Dictionary<string, DateTime> lastRunTimes, DateTime now)
        {
            // The host is pinged on every call, even when no monitor is due.
            bool reachable = IsReachable(config.IP);

            List<CheckResult> checks = new List<CheckResult>();
            List<string> problems = new List<string>();
            List<string> criticalKeys = new List<string>();
            bool hasWarning = false;

            foreach (var monitor in config.Monitors)
            {
                string target = monitor.Type switch
                {
                    var w when w == Labels.cp() => monitor.Drive ?? Labels.b(),
                    var w when w == Labels.cQ() => monitor.ServiceName ?? Labels.b(),
                    var w when w == Labels.cq() => monitor.ProcessName ?? Labels.b(),
                    _ => Labels.b()
                };
                string monitorKey = serverKey + Labels.bA() + monitor.Type + Labels.bA() + target;
                // dueKeys is a list, so each Contains call is a linear scan.
                if (!dueKeys.Contains(monitorKey))
                {
                    if (resultCache.TryGetValue(monitorKey, out var previous))
                    {
                        checks.Add(previous);
                        if (previous.GetSeverity() == Labels.cR()) criticalKeys.Add(monitorKey);
                    }
                    continue;
                }

                CheckResult result = monitor.Type switch
                {
                    var aa when aa == Labels.cG() => CheckPing(reachable, problems),
                    var aa when aa == Labels.cp() => CheckDisk(config.IP, reachable, monitor, ref hasWarning, problems),
                    var aa when aa == Labels.cT() => CheckMemory(config.IP, reachable, monitor, ref hasWarning, problems),
                    var aa when aa == Labels.ct() => CheckCpu(config.IP, reachable, monitor, ref hasWarning, problems),
                    var aa when aa == Labels.cQ() => CheckWindowsService(config.IP, reachable, monitor, problems),
                    var aa when aa == Labels.cq() => CheckProcess(config.IP, reachable, monitor, problems),
                    _ => new CheckResult(monitor.Type, Labels.cU(), Labels.cu())
                };
                resultCache[monitorKey] = result;
                checks.Add(result);
                // Critical keys are gathered in this same loop, from fresh and cached results
                // alike.
                if (result.GetSeverity() == Labels.cR()) criticalKeys.Add(monitorKey);
            }

            bool hasCritical = checks.Any(d => d.GetSeverity() == Labels.cR());
            string status = hasCritical ? Labels.cV() : hasWarning ? Labels.au() : Labels.aU();

            HealthEntry entry = new HealthEntry();
            entry.SetTitle(config.Name);
            entry.SetHost(config.IP);
            entry.SetLastChecked(now);
            entry.SetStatus(status);
            entry.SetChecks(checks);
            entry.SetProblems(problems);
            entry.SetEmailEnabled(config.EmailEnabled);
            entry.SetEmails(config.Emails);
            entry.AlertInterval = config.AlertInterval;
            entry.SetServerKey(serverKey);
            entry.SetRefreshedKeys(dueKeys);
            entry.SetCriticalKeys(criticalKeys);
            return entry;
        }
    }
}
