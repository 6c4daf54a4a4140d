/*
 * Renders the dashboard as one HTML string, builds a compact JSON status feed and exports the
 * configuration as JSON, all assembled from Labels fragments. BuildHtmlReport counts entries by
 * status and orders them Labels.cV() first, then Labels.au(), then the rest. It then emits one row
 * per entry with that entry's checks, problems and intervals. BuildLicenseNotice and the
 * server-limit notice each call LicenseManager.LoadLicense, so one HTML report reads the license
 * twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DradaFen;

namespace Monitoring
{
    internal static class ReportBuilder
    {
        /// <summary>
        /// Returns Labels.b() when there is no license, when the expiry cannot be parsed, or when
        /// anything throws. A max-server value of zero or less counts as 5, and any limit of 5 or
        /// under yields the limit notice instead of an expiry date.
        /// </summary>
        private static string BuildLicenseNotice()
        {
            LicenseInfo license;
            int limit, daysLeft;
            DateTime expiry;
            string tone, result;
            try
            {
                license = LicenseManager.LoadLicense();
                if (license == null)
                {
                    result = Labels.b();
                }
                else
                {
                    limit = ((license.GetMaxServers() <= 0) ? 5 : license.GetMaxServers());
                    if (limit <= 5)
                    {
                        result = string.Concat(Labels.dz(), limit, Labels.EA());
                    }
                    else if (!DateTime.TryParse(license.b(), out expiry))
                    {
                        result = Labels.b();
                    }
                    else
                    {
                        // The cast truncates toward zero. An expiry 10.6 days ahead gives 10 and
                        // picks Labels.EB(), and one 3 days ahead picks Labels.Eb(). A past expiry
                        // gives zero or a negative number, which also falls in the 7-or-less tone.
                        daysLeft = (int)(expiry - DateTime.UtcNow).TotalDays;
                        tone = ((daysLeft <= 7) ? Labels.Eb() : ((daysLeft <= 14) ? Labels.EB() : Labels.Ea()));
                        result = Labels.EC() + tone + Labels.Ec() + expiry.ToString(Labels.ED()) + Labels.ak() + daysLeft + Labels.Ed();
                    }
                }
            }
            catch
            {
                result = Labels.b();
            }
            return result;
        }
        public static string BuildHtmlReport(List<HealthEntry> entries, DateTime lastChecked, int refreshInterval)
        {
            string lastCheckedText = ((lastChecked == DateTime.MinValue) ? Labels.EE() : lastChecked.ToString(Labels.aM()));
            // The three counts match statuses exactly, so an entry whose status matches none of them is
            // counted only in totalCount.
            int okCount = entries.Count((HealthEntry entry) => entry.GetStatus() == Labels.aU());
            int warningCount = entries.Count((HealthEntry entry) => entry.GetStatus() == Labels.au());
            int criticalCount = entries.Count((HealthEntry entry) => entry.GetStatus() == Labels.cV());
            int totalCount = entries.Count;
            // OrderBy is a stable sort, so entries of equal rank keep their input order. Rank 0 is
            // Labels.cV(), 1 is Labels.au(), and every other status, Labels.aU() included, is 2.
            List<HealthEntry> sorted = entries.OrderBy(delegate (HealthEntry entry)
            {
                string status = entry.GetStatus();
                int rank;
                if (status != Labels.cV())
                {
                    if (status != Labels.au())
                    {
                        rank = 2;
                    }
                    else
                    {
                        rank = 1;
                    }
                }
                else
                {
                    rank = 0;
                }
                return rank;
            }).ToList();
            StringBuilder rows = new StringBuilder();
            foreach (HealthEntry entry in sorted)
            {
                // Any status other than Labels.aU() or Labels.au() gets the Labels.Ee() class,
                // including Labels.cV().
                string statusClass = ((entry.GetStatus() == Labels.aU()) ? Labels.EF() : ((entry.GetStatus() == Labels.au()) ? Labels.cs() : Labels.Ee()));
                StringBuilder checksHtml = new StringBuilder();
                foreach (CheckResult check in entry.GetChecks())
                {
                    // Only Labels.cw(), Labels.cs() and Labels.cR() pass through as CSS classes.
                    // Any other severity, null included, becomes Labels.cu().
                    string severityClass = ((check.GetSeverity() == Labels.cw()) ? Labels.cw() : ((check.GetSeverity() == Labels.cs()) ? Labels.cs() : ((check.GetSeverity() == Labels.cR()) ? Labels.cR() : Labels.cu())));
                    // Unlike the check name, the message goes through this Replace chain and the
                    // two regex substitutions below. Each step sees the previous step's output, so
                    // reordering them can change the result.
                    string message = check.GetMessage().Replace(Labels.cz(), Labels.DT()).Replace(Labels.Ef(), Labels.EG()).Replace(Labels.Eg(), Labels.DE()).Replace(Labels.ak(), Labels.cS()).Replace(Labels.EH(), Labels.DN())
                        .Replace(Labels.Eh(), Labels.b())
                        .Replace(Labels.EI(), Labels.b());
                    message = Regex.Replace(message, Labels.Ei(), Labels.EJ());
                    message = Regex.Replace(message, Labels.Ej(), Labels.EJ());
                    // Intervals pair with checks by position; a check with no interval at its index gets
                    // an empty one. IndexOf returns the first equal item, so duplicate checks
                    // share the first one's interval.
                    string interval = ((entry.GetIntervals().Count > entry.GetChecks().IndexOf(check) && entry.GetIntervals().Count > 0) ? entry.GetIntervals()[entry.GetChecks().IndexOf(check)] : Labels.b());
                    string intervalHtml = (string.IsNullOrEmpty(interval) ? Labels.b() : (Labels.EK() + WebUtility.HtmlEncode(interval) + Labels.Ek()));
                    checksHtml.Append($"{Labels.EL()}{severityClass}{Labels.El()}{WebUtility.HtmlEncode(check.GetName())}{Labels.EM()}{message}{Labels.Ek()}{intervalHtml}{Labels.Ek()}");
                }
                // Problems become a wrapped list of encoded items only when there is at least one.
                // An empty list adds Labels.b().
                string problemsHtml = ((entry.GetProblems().Count <= 0) ? Labels.b() : (Labels.Em() + string.Join(Labels.b(), entry.GetProblems().Select((string problem) => Labels.Gf() + WebUtility.HtmlEncode(problem) + Labels.GG())) + Labels.EN()));
                string hostNameHtml = (string.IsNullOrEmpty(entry.HostName) ? Labels.b() : (Labels.En() + WebUtility.HtmlEncode(entry.HostName) + Labels.Ek()));
                // The icon is URI-escaped rather than HTML-encoded. Whether it is empty also picks
                // Labels.ER() or Labels.Er() in the row below.
                string iconHtml = (string.IsNullOrEmpty(entry.Icon) ? Labels.b() : (Labels.EO() + Uri.EscapeDataString(entry.Icon) + Labels.Eo()));
                rows.Append($"{Labels.EP()}{statusClass}{Labels.Ep()}{statusClass}{Labels.EQ()}{entry.GetStatus()}{Labels.Eq()}{(string.IsNullOrEmpty(entry.Icon) ? Labels.ER() : Labels.Er())}{Labels.ES()}{iconHtml}{Labels.Es()}{WebUtility.HtmlEncode(entry.GetTitle())}{Labels.ET()}{WebUtility.HtmlEncode(entry.GetHost())}{Labels.Ek()}{hostNameHtml}{Labels.Et()}{entry.GetLastChecked().ToString(Labels.aD())}{Labels.EU()}{problemsHtml}{Labels.Eu()}{checksHtml}{Labels.EV()}");
            }
            // extra is never reassigned, so Labels.b() always fills its slot in the page.
            string extra = Labels.b();
            // With criticalCount 1 the plural suffix Labels.EX() is left off, and with 2 or more
            // it is added. Titles come from sorted, where all Labels.cV() entries share rank 0 and
            // so keep their input order.
            string criticalSummary = ((criticalCount <= 0) ? Labels.Ev() : $"{Labels.EW()}{criticalCount}{Labels.Ew()}{((criticalCount > 1) ? Labels.EX() : Labels.b())}{Labels.Ex()}{string.Join(Labels.EY(), sorted.Where((HealthEntry entry) => entry.GetStatus() == Labels.cV()).Select((HealthEntry entry) => WebUtility.HtmlEncode(entry.GetTitle())))}{Labels.Ek()}");
            // A null license makes the lifted comparison false, so the limit falls back to 5, the
            // same as a max of zero or less. With limit 5, the notice shows at 5 or more entries
            // but not at 4, and limits above 5 never show it.
            LicenseInfo license = LicenseManager.LoadLicense();
            int limit = ((license?.GetMaxServers() > 0) ? license.GetMaxServers() : 5);
            string limitNotice = ((limit <= 5 && totalCount >= limit) ? $"{Labels.Ey()}{limit}{Labels.EZ()}" : Labels.b());
            // An empty entry list shows Labels.Ez() in place of rows.
            string body = ((totalCount == 0) ? Labels.Ez() : rows.ToString());
            // refreshInterval is written into the page five times. The critical title list here is
            // joined with Labels.Bo() and wrapped in Labels.CY(), separately from
            // criticalSummary's Labels.EY() join.
            return $"{Labels.eA()}{BuildLicenseNotice()}{Labels.ea()}{okCount}{Labels.O()}{totalCount}{Labels.eB()}{warningCount}{Labels.eb()}{((criticalCount > 0) ? Labels.eC() : Labels.b())}{Labels.ec()}{criticalCount}{Labels.eD()}{refreshInterval}{Labels.ed()}{extra}{Labels.eE()}{criticalSummary}{Labels.BP()}{limitNotice}{Labels.ee()}{body}{Labels.eF()}{lastCheckedText}{Labels.ef()}{refreshInterval}{Labels.eG()}{((criticalCount > 0) ? Labels.Cs() : Labels.CS())}{Labels.eg()}{((criticalCount > 0) ? (Labels.CY() + string.Join(Labels.Bo(), sorted.Where((HealthEntry entry) => entry.GetStatus() == Labels.cV()).Select((HealthEntry entry) => WebUtility.HtmlEncode(entry.GetTitle())))) + Labels.CY() : Labels.eH())}{Labels.eh()}{refreshInterval}{Labels.eI()}{refreshInterval}{Labels.ei()}{refreshInterval}{Labels.eJ()}{((criticalCount > 0) ? $"{Labels.ej()}{criticalCount}{Labels.eK()}" : Labels.b())}{Labels.ek()}";
        }
        /// <summary>
        /// Serializes servers and settings separately as compact camelCase JSON and joins them
        /// between three Labels fragments. JsonPropertyName attributes on SrvConfig and MonCfg take
        /// precedence over the naming policy, while AppSettings property names are camel-cased.
        /// </summary>
        public static string ExportConfigJson(List<SrvConfig> servers, AppSettings settings)
        {
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                WriteIndented = false,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            string serversJson = JsonSerializer.Serialize(servers, options);
            string settingsJson = JsonSerializer.Serialize(settings, options);
            return Labels.eL() + serversJson + Labels.el() + settingsJson + Labels.eM();
        }
        /// <summary>
        /// Serializes an anonymous object with default options, so property names appear exactly as
        /// written. total, online and offline count the statuses Labels.aU(), Labels.au() and
        /// Labels.cV() respectively, and enabledCount is the full list length.
        /// </summary>
        public static string BuildReportJson(List<HealthEntry> entries, DateTime lastChecked)
        {
            var obj = new
            {
                lastChecked = ((lastChecked == DateTime.MinValue) ? null : lastChecked.ToString(Labels.dx())),
                total = entries.Count((HealthEntry entry) => entry.GetStatus() == Labels.aU()),
                online = entries.Count((HealthEntry entry) => entry.GetStatus() == Labels.au()),
                offline = entries.Count((HealthEntry entry) => entry.GetStatus() == Labels.cV()),
                enabledCount = entries.Count,
                servers = entries.Select(delegate (HealthEntry entry)
                {
                    return new
                    {
                        name = entry.GetTitle(),
                        ip = entry.GetHost(),
                        status = entry.GetStatus(),
                        lastOffline = ((entry.GetLastChecked() != default(DateTime)) ? entry.GetLastChecked().ToString(Labels.dx()) : null),
                        offlineReasons = entry.GetProblems(),
                        alerts = entry.GetChecks().Select((CheckResult check) => new
                        {
                            monitor = check.GetName(),
                            message = check.GetMessage(),
                            severity = check.GetSeverity()
                        })
                    };
                })
            };
            return JsonSerializer.Serialize(obj);
        }
    }
}
