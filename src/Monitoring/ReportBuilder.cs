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
    /// <summary>
    /// Builds report HTML and JSON from health entries; every literal fragment comes from Labels,
    /// so markup changes belong there.
    /// </summary>
    internal static class ReportBuilder
    {
        /// <summary>
        /// Never throws: a missing license, an unparsable expiry or any exception from loading all
        /// fall back to Labels.b().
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
                    // A license limit of zero or below is treated as the default limit of 5.
                    limit = ((license.GetMaxServers() <= 0) ? 5 : license.GetMaxServers());
                    // Limits of 5 or less show the limit notice instead of an expiry date, even
                    // when an expiry is present.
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
                        // Truncates toward zero, so 36 hours left gives 1 day and an expiry 12
                        // hours ago gives 0, not -1.
                        daysLeft = (int)(expiry - DateTime.UtcNow).TotalDays;
                        // Tone bands are 7 days or fewer, 8 to 14 days, and more than 14 days; a
                        // past expiry falls in the first band.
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
        /// <summary>
        /// lastChecked equal to DateTime.MinValue means no check has run yet and shows the
        /// Labels.EE() text.
        /// </summary>
        public static string BuildHtmlReport(List<HealthEntry> entries, DateTime lastChecked, int refreshInterval)
        {
            string lastCheckedText = ((lastChecked == DateTime.MinValue) ? Labels.EE() : lastChecked.ToString(Labels.aM()));
            // The three counts match kinds exactly, so an entry whose kind matches none of them is
            // counted only in totalCount.
            int primaryCount = entries.Count((HealthEntry entry) => entry.GetKind() == Labels.aU());
            int secondaryCount = entries.Count((HealthEntry entry) => entry.GetKind() == Labels.au());
            int tertiaryCount = entries.Count((HealthEntry entry) => entry.GetKind() == Labels.cV());
            int totalCount = entries.Count;
            // Ranks Labels.cV() entries first, then Labels.au(), then everything else; OrderBy is
            // stable, so equal ranks keep input order.
            List<HealthEntry> sorted = entries.OrderBy(delegate (HealthEntry entry)
            {
                string kind = entry.GetKind();
                string tertiaryKind = Labels.cV();
                int rank;
                if (!(kind == tertiaryKind))
                {
                    if (!(kind == Labels.au()))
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
                // Any kind other than Labels.aU() or Labels.au() gets the Labels.Ee() class,
                // including Labels.cV().
                string kindClass = ((entry.GetKind() == Labels.aU()) ? Labels.EF() : ((entry.GetKind() == Labels.au()) ? Labels.cs() : Labels.Ee()));
                StringBuilder checksHtml = new StringBuilder();
                foreach (CheckResult check in entry.GetChildren())
                {
                    // Unknown severities map to the Labels.cu() class, so only known values reach
                    // the class attribute.
                    string severityClass = ((check.GetSeverity() == Labels.cw()) ? Labels.cw() : ((check.GetSeverity() == Labels.cs()) ? Labels.cs() : ((check.GetSeverity() == Labels.cR()) ? Labels.cR() : Labels.cu())));
                    // The message is not passed through HtmlEncode; these replacements and the two
                    // regex passes are the only processing it gets before insertion.
                    string message = check.GetMessage().Replace(Labels.cz(), Labels.DT()).Replace(Labels.Ef(), Labels.EG()).Replace(Labels.Eg(), Labels.DE()).Replace(Labels.ak(), Labels.cS()).Replace(Labels.EH(), Labels.DN())
                        .Replace(Labels.Eh(), Labels.b())
                        .Replace(Labels.EI(), Labels.b());
                    message = Regex.Replace(message, Labels.Ei(), Labels.EJ());
                    message = Regex.Replace(message, Labels.Ej(), Labels.EJ());
                    // Notes pair with checks by position; a check with no note at its index gets
                    // an empty note. IndexOf returns the first equal item, so duplicate checks
                    // share the first one's note.
                    string note = ((entry.GetNotes().Count > entry.GetChildren().IndexOf(check) && entry.GetNotes().Count > 0) ? entry.GetNotes()[entry.GetChildren().IndexOf(check)] : Labels.b());
                    string noteHtml = (string.IsNullOrEmpty(note) ? Labels.b() : (Labels.EK() + WebUtility.HtmlEncode(note) + Labels.Ek()));
                    checksHtml.Append($"{Labels.EL()}{severityClass}{Labels.El()}{WebUtility.HtmlEncode(check.GetName())}{Labels.EM()}{message}{Labels.Ek()}{noteHtml}{Labels.Ek()}");
                }
                string tagsHtml = ((entry.GetTags().Count <= 0) ? Labels.b() : (Labels.Em() + string.Join(Labels.b(), entry.GetTags().Select((string tag) => Labels.Gf() + WebUtility.HtmlEncode(tag) + Labels.GG())) + Labels.EN()));
                string descriptionHtml = (string.IsNullOrEmpty(entry.Description) ? Labels.b() : (Labels.En() + WebUtility.HtmlEncode(entry.Description) + Labels.Ek()));
                // The whole URL is percent-escaped, so ':' and '/' are encoded as well.
                string urlHtml = (string.IsNullOrEmpty(entry.Url) ? Labels.b() : (Labels.EO() + Uri.EscapeDataString(entry.Url) + Labels.Eo()));
                rows.Append($"{Labels.EP()}{kindClass}{Labels.Ep()}{kindClass}{Labels.EQ()}{entry.GetKind()}{Labels.Eq()}{(string.IsNullOrEmpty(entry.Url) ? Labels.ER() : Labels.Er())}{Labels.ES()}{urlHtml}{Labels.Es()}{WebUtility.HtmlEncode(entry.GetTitle())}{Labels.ET()}{WebUtility.HtmlEncode(entry.GetHost())}{Labels.Ek()}{descriptionHtml}{Labels.Et()}{entry.GetLastChecked().ToString(Labels.aD())}{Labels.EU()}{tagsHtml}{Labels.Eu()}{checksHtml}{Labels.EV()}");
            }
            string extra = Labels.b();
            string tertiarySummary = ((tertiaryCount <= 0) ? Labels.Ev() : $"{Labels.EW()}{tertiaryCount}{Labels.Ew()}{((tertiaryCount > 1) ? Labels.EX() : Labels.b())}{Labels.Ex()}{string.Join(Labels.EY(), sorted.Where((HealthEntry entry) => entry.GetKind() == Labels.cV()).Select((HealthEntry entry) => WebUtility.HtmlEncode(entry.GetTitle())))}{Labels.Ek()}");
            // Loads the license a second time, outside a try, so an exception from LoadLicense
            // propagates from here.
            LicenseInfo license = LicenseManager.LoadLicense();
            // Zero, negative or missing limits become 5, matching the rule in BuildLicenseNotice.
            int limit = ((license?.GetMaxServers() > 0) ? license.GetMaxServers() : 5);
            // The limit notice shows only on the default-sized tier once the entry count reaches
            // the limit; for example, 5 entries with limit 5 show it.
            string limitNotice = ((limit <= 5 && totalCount >= limit) ? $"{Labels.Ey()}{limit}{Labels.EZ()}" : Labels.b());
            // An empty list shows the Labels.Ez() placeholder instead of an empty table.
            string body = ((totalCount == 0) ? Labels.Ez() : rows.ToString());
            return $"{Labels.eA()}{BuildLicenseNotice()}{Labels.ea()}{primaryCount}{Labels.O()}{totalCount}{Labels.eB()}{secondaryCount}{Labels.eb()}{((tertiaryCount > 0) ? Labels.eC() : Labels.b())}{Labels.ec()}{tertiaryCount}{Labels.eD()}{refreshInterval}{Labels.ed()}{extra}{Labels.eE()}{tertiarySummary}{Labels.BP()}{limitNotice}{Labels.ee()}{body}{Labels.eF()}{lastCheckedText}{Labels.ef()}{refreshInterval}{Labels.eG()}{((tertiaryCount > 0) ? Labels.Cs() : Labels.CS())}{Labels.eg()}{((tertiaryCount > 0) ? (Labels.CY() + string.Join(Labels.Bo(), sorted.Where((HealthEntry entry) => entry.GetKind() == Labels.cV()).Select((HealthEntry entry) => WebUtility.HtmlEncode(entry.GetTitle())))) + Labels.CY() : Labels.eH())}{Labels.eh()}{refreshInterval}{Labels.eI()}{refreshInterval}{Labels.ei()}{refreshInterval}{Labels.eJ()}{((tertiaryCount > 0) ? $"{Labels.ej()}{tertiaryCount}{Labels.eK()}" : Labels.b())}{Labels.ek()}";
        }
        /// <summary>
        /// Both objects use camelCase, but properties with an explicit JsonPropertyName keep that
        /// name. SmtpSettings.Pass and the SecuritySettings passwords are written out as they are
        /// stored.
        /// </summary>
        public static string ExportConfigJson(List<SrvConfig> servers, AppSettings settings)
        {
            JsonSerializerOptions options = new JsonSerializerOptions
            {
                WriteIndented = false,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            };
            string value = JsonSerializer.Serialize(servers, options);
            string value2 = JsonSerializer.Serialize(settings, options);
            return Labels.eL() + value + Labels.el() + value2 + Labels.eM();
        }
        /// <summary>
        /// The JSON field names do not follow the counts: "total" counts Labels.aU() entries and
        /// "enabledCount" is the full entry count.
        /// </summary>
        public static string BuildReportJson(List<HealthEntry> entries, DateTime lastChecked)
        {
            var obj = new
            {
                lastChecked = ((lastChecked == DateTime.MinValue) ? null : lastChecked.ToString(Labels.dx())),
                total = entries.Count((HealthEntry entry) => entry.GetKind() == Labels.aU()),
                online = entries.Count((HealthEntry entry) => entry.GetKind() == Labels.au()),
                offline = entries.Count((HealthEntry entry) => entry.GetKind() == Labels.cV()),
                enabledCount = entries.Count,
                servers = entries.Select(delegate (HealthEntry entry)
                {
                    string title = entry.GetTitle();
                    string host = entry.GetHost();
                    string kind = entry.GetKind();
                    DateTime checkedAt = entry.GetLastChecked();
                    return new
                    {
                        name = title,
                        ip = host,
                        status = kind,
                        lastOffline = ((checkedAt != default(DateTime)) ? entry.GetLastChecked().ToString(Labels.dx()) : null),
                        offlineReasons = entry.GetTags(),
                        alerts = entry.GetChildren().Select((CheckResult check) => new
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
