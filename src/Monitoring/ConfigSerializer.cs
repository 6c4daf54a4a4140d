/*
 * Reads and writes the program's XML configuration files: a server list with each server's
 * monitors and extra email addresses, application settings with security and SMTP sections, the
 * web interface port and flag, and a name-to-timestamp map. Each Load method starts from a fresh
 * default object and returns it unchanged when the file is absent. When an attribute is missing,
 * that field falls back to its default. The Save methods rebuild the whole document from the
 * objects and overwrite the file. Each Load and Save pair uses the same element and attribute
 * names, so values saved by one are read back by the other.
 */
using System.Xml.Linq;
using DradaFen;

namespace Monitoring;

internal static class ConfigSerializer
{
    /// <summary>
    /// Builds one SrvConfig per Server element under the root. If loading or parsing throws, the
    /// failure is logged and the servers added before the error are still returned, so a caller can
    /// get a partial list.
    /// </summary>
    public static List<SrvConfig> LoadServers(string path)
    {
        var result = new List<SrvConfig>();
        if (!File.Exists(path)) return result;
        try
        {
            var doc = XDocument.Load(path);
            foreach (var xs in doc.Root!.Elements("Server"))
            {
                var monNode = xs.Element("Monitors");
                // A Server without a Monitors element gets an empty list rather than null. A
                // Monitor without a Type is treated as Ping, and every other attribute stays null
                // when absent so SaveServers can omit it again.
                var monitors = monNode?.Elements("Monitor")
                    .Select(x => new MonCfg
                    {
                        Type = (string?)x.Attribute("Type") ?? "Ping",
                        MonitorInterval = (string?)x.Attribute("MonitorInterval"),
                        Drive = (string?)x.Attribute("Drive"),
                        ThreshGB = (string?)x.Attribute("ThreshGB"),
                        ThreshPct = (string?)x.Attribute("ThreshPct"),
                        ServiceName = (string?)x.Attribute("ServiceName"),
                        ProcessName = (string?)x.Attribute("ProcessName"),
                    }).ToList()
                    ?? System.Linq.Enumerable.Empty<MonCfg>().ToList();

                var emailsNode = xs.Element("Emails");
                var extraEmails = emailsNode?.Elements("Email")
                    .Select(x => x.Value.Trim())
                    .Where(x => x.Length > 0)
                    .ToList()
                    ?? new List<string>();

                // Enabled and EmailEnabled default oppositely: a server is enabled unless the
                // attribute is N in any case, while email is on only for Y. So a missing attribute
                // gives Enabled true and EmailEnabled false.
                result.Add(new SrvConfig
                {
                    Name          = (string?)xs.Attribute("Name")          ?? "",
                    IP            = (string?)xs.Attribute("IP")            ?? "",
                    Enabled       = !string.Equals((string?)xs.Attribute("Enabled"),      "N", StringComparison.OrdinalIgnoreCase),
                    EmailEnabled  =  string.Equals((string?)xs.Attribute("EmailEnabled"), "Y", StringComparison.OrdinalIgnoreCase),
                    AlertInterval = (string?)xs.Attribute("AlertInterval"),
                    Icon          = (string?)xs.Attribute("Icon"),
                    Monitors      = monitors,
                    Emails        = extraEmails
                });
            }
        }
        catch (Exception ex) { Logger.LogPrimary("[CFG] Load failed: " + ex.Message); }
        return result;
    }

    public static void SaveServers(string path, IEnumerable<SrvConfig> servers)
    {
        var root = new XElement("Servers");
        foreach (var s in servers)
        {
            // A null AlertInterval is written as 5, so after a save and reload it comes back as
            // the string 5 instead of null.
            var xs = new XElement("Server",
                new XAttribute("Name",          s.Name),
                new XAttribute("IP",            s.IP),
                new XAttribute("Enabled",       s.Enabled ? "Y" : "N"),
                new XAttribute("EmailEnabled",  s.EmailEnabled ? "Y" : "N"),
                new XAttribute("AlertInterval", s.AlertInterval ?? "5"));
            // Icon is written only when non-empty, so an empty Icon reloads as null.
            if (!string.IsNullOrEmpty(s.Icon)) xs.Add(new XAttribute("Icon", s.Icon));

            var monsEl = new XElement("Monitors");
            foreach (var m in s.Monitors)
            {
                // Optional monitor attributes are written only when non-null, matching the nulls
                // LoadServers produces for absent ones.
                var mon = new XElement("Monitor", new XAttribute("Type", m.Type));
                if (m.MonitorInterval != null) mon.Add(new XAttribute("MonitorInterval", m.MonitorInterval));
                if (m.Drive           != null) mon.Add(new XAttribute("Drive",           m.Drive));
                if (m.ThreshGB        != null) mon.Add(new XAttribute("ThreshGB",        m.ThreshGB));
                if (m.ThreshPct       != null) mon.Add(new XAttribute("ThreshPct",       m.ThreshPct));
                if (m.ServiceName     != null) mon.Add(new XAttribute("ServiceName",     m.ServiceName));
                if (m.ProcessName     != null) mon.Add(new XAttribute("ProcessName",     m.ProcessName));
                monsEl.Add(mon);
            }
            xs.Add(monsEl);

            var emailsEl = new XElement("Emails");
            // Empty addresses are dropped here as on load, but they are not trimmed here;
            // LoadServers trims them when they are read back.
            foreach (var email in s.Emails.Where(x => x.Length > 0))
                emailsEl.Add(new XElement("Email", email));
            xs.Add(emailsEl);

            root.Add(xs);
        }
        // append: false truncates any existing file, and this encoder writes a UTF-8 byte order
        // mark ahead of the XML declaration.
        using var w = new StreamWriter(path, append: false, encoding: new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        new XDocument(new XDeclaration("1.0", "utf-8", null), root).Save(w);
    }

    /// <summary>
    /// Security and Smtp are read only if their elements exist; otherwise the values set by the
    /// AppSettings constructor stay in place. Errors are logged and the partly filled object is
    /// returned.
    /// </summary>
    public static AppSettings LoadAppSettings(string path)
    {
        var s = new AppSettings();
        if (!File.Exists(path)) return s;
        try
        {
            var root = XDocument.Load(path).Root!;

            // Default notification emails
            s.DefaultEmails = root.Element("DefaultEmails")?.Elements("Email")
                .Select(x => x.Value.Trim()).Where(x => x.Length > 0).ToList() ?? new();

            var sec = root.Element("Security");
            if (sec != null)
            {
                s.Security.DashUsername     = (string?)sec.Attribute("DashUser")          ?? "admin";
                s.Security.DashPassword     = (string?)sec.Attribute("DashPass")          ?? "";
                // The settings login first looks for SettingsUser and SettingsPass, then for plain
                // User and Pass attributes, then falls back to empty. SaveAppSettings writes only
                // the SettingsUser and SettingsPass names.
                s.Security.SettingsUsername = (string?)sec.Attribute("SettingsUser")      ?? (string?)sec.Attribute("User") ?? "";
                s.Security.SettingsPassword = (string?)sec.Attribute("SettingsPass")      ?? (string?)sec.Attribute("Pass") ?? "";
                s.Security.WhitelistEnabled = string.Equals((string?)sec.Attribute("WhitelistEnabled"), "Y", StringComparison.OrdinalIgnoreCase);
                s.Security.AllowedIPs = sec.Element("AllowedIPs")?.Elements("IP")
                    .Select(x => x.Value.Trim()).Where(x => x.Length > 0).ToList() ?? new();
            }

            var smtp = root.Element("Smtp");
            if (smtp != null)
            {
                s.Smtp.Server = (string?)smtp.Attribute("Server") ?? "";
                // A missing or non-numeric Port falls back to 25, e.g. Port="abc" gives 25.
                s.Smtp.Port   = int.TryParse((string?)smtp.Attribute("Port"), out int p) ? p : 25;
                s.Smtp.Mode   = (string?)smtp.Attribute("Mode") ?? "None";
                s.Smtp.From   = (string?)smtp.Attribute("From") ?? "";
                s.Smtp.User   = (string?)smtp.Attribute("User") ?? "";
                s.Smtp.Pass   = (string?)smtp.Attribute("Pass") ?? "";
            }
        }
        catch (Exception ex) { Logger.LogPrimary("[CFG] LoadSettings failed: " + ex.Message); }
        return s;
    }

    public static void SaveAppSettings(string path, AppSettings s)
    {
        var defEls = new XElement("DefaultEmails");
        foreach (var em in s.DefaultEmails) defEls.Add(new XElement("Email", em));

        // Every attribute is written even when empty. WhitelistEnabled is written as Y or N to
        // match the case-insensitive Y check on load.
        var secEl = new XElement("Security",
            new XAttribute("DashUser",         s.Security.DashUsername),
            new XAttribute("DashPass",         s.Security.DashPassword),
            new XAttribute("SettingsUser",     s.Security.SettingsUsername),
            new XAttribute("SettingsPass",     s.Security.SettingsPassword),
            new XAttribute("WhitelistEnabled", s.Security.WhitelistEnabled ? "Y" : "N"),
            new XElement("AllowedIPs", s.Security.AllowedIPs.Select(ip => new XElement("IP", ip))));

        var smtpEl = new XElement("Smtp",
            new XAttribute("Server", s.Smtp.Server),
            new XAttribute("Port",   s.Smtp.Port),
            new XAttribute("Mode",   s.Smtp.Mode),
            new XAttribute("From",   s.Smtp.From),
            new XAttribute("User",   s.Smtp.User),
            new XAttribute("Pass",   s.Smtp.Pass));

        using var w = new StreamWriter(path, append: false, encoding: new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        new XDocument(new XDeclaration("1.0", "utf-8", null),
            new XElement("Settings", defEls, secEl, smtpEl)).Save(w);
    }

    /// <summary>
    /// Maps each S element's N attribute to the DateTime in its B attribute. Elements missing
    /// either attribute, or with an unparsable date, are skipped, and a repeated name keeps the
    /// last value. Any load error returns whatever was read so far, with nothing logged.
    /// </summary>
    public static Dictionary<string, DateTime> LoadTimestamps(string path)
    {
        var result = new Dictionary<string, DateTime>();
        if (!File.Exists(path)) return result;
        try
        {
            var doc = XDocument.Load(path);
            foreach (var el in doc.Root!.Elements("S"))
            {
                var name = (string?)el.Attribute("N");
                var state = (string?)el.Attribute("B");
                // RoundtripKind keeps the Kind recorded by the O format that SaveTimestamps
                // writes, so a UTC value is read back as UTC rather than converted to local time.
                if (name != null && state != null && DateTime.TryParse(state, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out DateTime dt))
                    result[name] = dt;
            }
        }
        catch { }
        return result;
    }

    public static HttpSettings LoadServerSettings(string path)
    {
        var cfg = new HttpSettings();
        if (!File.Exists(path)) return cfg;
        try
        {
            var root = XDocument.Load(path).Root!;
            // Port defaults to 8080 when the attribute is missing or not an integer.
            cfg.SetPort(int.TryParse((string?)root.Attribute("Port"), out int p) ? p : 8080);
            // HTTPS is the default; only an explicit "N" in ListenAll turns it off.
            cfg.SetHttpsEnabled(!string.Equals((string?)root.Attribute("ListenAll"), "N", StringComparison.OrdinalIgnoreCase));
        }
        catch { }
        return cfg;
    }

    public static void SaveServerSettings(string path, HttpSettings cfg)
    {
        var doc = new XDocument(
            new XDeclaration("1.0", "utf-8", null),
            new XElement("WebInterface",
                new XAttribute("Port",      cfg.GetPort()),
                new XAttribute("ListenAll", cfg.GetHttpsEnabled() ? "Y" : "N"))
        );
        // Saved with XDocument.Save on a path, unlike the server and app settings files, which go
        // through a StreamWriter with an explicit UTF-8 encoding.
        doc.Save(path);
    }

    public static void SaveTimestamps(string path, Dictionary<string, DateTime> states)
    {
        var root = new XElement("States");
        foreach (var kv in states)
            root.Add(new XElement("S", new XAttribute("N", kv.Key), new XAttribute("B", kv.Value.ToString("O"))));
        var doc = new XDocument(new XDeclaration("1.0", "utf-8", null), root);
        doc.Save(path);
    }
}
