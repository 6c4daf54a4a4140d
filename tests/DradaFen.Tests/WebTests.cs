/*
 * Drives the web server end to end: each test writes settings or server files, fills the shared
 * ResultCache, then checks status codes, HTML, JSON, CSV and the files on disk. Settings and
 * servers live in the host's own folder. The logo, options, assets and wmi.xml live in the shared
 * application base directory, so tests that touch them delete them afterwards.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using Monitoring;
using Xunit;

namespace DradaFen.Tests
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own WebHost, port and empty
    /// folder.
    /// </summary>
    public class WebTests : IDisposable
    {
        private readonly WebHost web = new WebHost();

        private static string BaseFile(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

        /// <summary>
        /// The single disk check gets severity Labels.cw() only when status equals Labels.aU(),
        /// otherwise Labels.cR(); the status API test relies on this for its first alert.
        /// </summary>
        private static HealthEntry Entry(string title, string host, string status, params string[] problems)
        {
            var entry = new HealthEntry();
            entry.SetTitle(title);
            entry.SetHost(host);
            entry.SetStatus(status);
            entry.SetProblems(problems.ToList());
            entry.SetChecks(new List<CheckResult> { new CheckResult("disk C", "12 free", status == Labels.aU() ? Labels.cw() : Labels.cR()) });
            return entry;
        }

        /// <summary>
        /// Starts from a default AppSettings each time, so every call replaces the whole file and
        /// drops whatever an earlier call set.
        /// </summary>
        private void SaveSettings(Action<AppSettings> change)
        {
            var settings = new AppSettings();
            change(settings);
            ConfigSerializer.SaveAppSettings(web.SettingsPath, settings);
        }

        [Fact]
        public void DashboardShowsServersAndCounts()
        {
            // Requested before any Update, so the dashboard must render while the cache holds no
            // results.
            string empty = web.Text(web.Send("GET", "/"));
            Assert.Contains(Labels.Ez(), empty);

            // The angle brackets and ampersand in the first title test HTML encoding: the page
            // must hold the escaped form and never the raw one.
            web.Stats.Update(new List<HealthEntry>
            {
                Entry("Web <1> & co", "10.0.0.5", Labels.cV(), "disk low"),
                Entry("Mail", "mail.test", Labels.au()),
                Entry("Files", "files.test", Labels.aU()),
            }, DateTime.Now);
            var response = web.Send("GET", "/");
            string html = web.Text(response);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("Web &lt;1&gt; &amp; co", html);
            Assert.DoesNotContain("Web <1>", html);
            Assert.Contains("10.0.0.5", html);
            Assert.Contains("disk low", html);
            // Exact concatenation of the counts 1, 3 and 1 with label fragments, all from the
            // three entries above; any change to those fragments or their spacing fails here.
            Assert.Contains(Labels.ea() + 1 + Labels.O() + 3 + Labels.eB() + 1 + Labels.eb(), html);
            Assert.DoesNotContain(Labels.Ey(), html);

            // Five entries, all Labels.aU(): only now must Labels.Ey() appear, followed by the
            // count 5.
            web.Stats.Update(Enumerable.Range(1, 5).Select(i => Entry("s" + i, "h" + i, Labels.aU())).ToList(), DateTime.Now);
            Assert.Contains(Labels.Ey() + 5 + Labels.EZ(), web.Text(web.Send("GET", "/")));
        }

        [Fact]
        public void StatusApiReportsCountsAndServers()
        {
            // One Labels.cV() entry with a problem and one Labels.aU() entry give total 1, offline
            // 1 and enabledCount 2, so total and enabledCount are counted differently.
            web.Stats.Update(new List<HealthEntry> { Entry("Web", "10.0.0.5", Labels.cV(), "disk low"), Entry("Mail", "mail.test", Labels.aU()) }, DateTime.Now);
            using var doc = JsonDocument.Parse(web.Text(web.Send("GET", "/api/status")));
            var root = doc.RootElement;
            Assert.Equal(1, root.GetProperty("total").GetInt32());
            Assert.Equal(1, root.GetProperty("offline").GetInt32());
            Assert.Equal(2, root.GetProperty("enabledCount").GetInt32());
            // servers[0] is the first entry passed to Update; its problem text appears as
            // offlineReasons and its disk check as an alert.
            var first = root.GetProperty("servers")[0];
            Assert.Equal("Web", first.GetProperty("name").GetString());
            Assert.Equal(Labels.cV(), first.GetProperty("status").GetString());
            Assert.Equal("disk low", first.GetProperty("offlineReasons")[0].GetString());
            Assert.Equal(Labels.cR(), first.GetProperty("alerts")[0].GetProperty("severity").GetString());
        }

        /// <summary>
        /// Snake_case keys, as posted to the save route. web1 sets every field, including an empty
        /// email and monitors that each carry different fields; web2 gives only name and ip, so the
        /// defaults can be checked.
        /// </summary>
        private const string ServersJson = @"[{""name"":""web1"",""ip"":""10.0.0.7"",""enabled"":false,""email_enabled"":true,""alert_interval"":""every_hour"",""icon"":""web.png"",
            ""monitors"":[{""type"":""disk"",""monitor_interval"":""m5"",""drive"":""D"",""threshold_gb"":""20""},{""type"":""svc"",""service_name"":""Spooler""},{""type"":""proc"",""process_name"":""app.exe"",""threshold_pct"":""90""}],
            ""emails"":[""ops@test.example"",""""]},{""name"":""web2"",""ip"":""10.0.0.8""}]";

        [Fact]
        public void SettingsPageNeedsItsOwnLogin()
        {
            // Posted before any settings login exists, so it is accepted, and web1 shows up on the
            // page below.
            web.Send("POST", "/api/setsav", ServersJson);
            // The settings file is written after the host started, so the login checks below hold
            // only if the server reads it per request.
            SaveSettings(s => { s.Security.SettingsUsername = "boss"; s.Security.SettingsPassword = "pw"; s.Smtp.Server = "smtp.test"; });

            Assert.Equal(HttpStatusCode.Unauthorized, web.Send("GET", "/settings").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, web.Send("GET", "/settings", user: "boss:wrong").StatusCode);
            var response = web.Send("GET", "/settings", user: "boss:pw");
            string page = web.Text(response);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The page embeds servers and settings as camelCase JSON: the posted service_name
            // comes back as serviceName.
            Assert.Contains("\"name\":\"web1\"", page);
            Assert.Contains("\"serviceName\":\"Spooler\"", page);
            Assert.Contains("\"server\":\"smtp.test\"", page);

            // A refused save must not write the file, so the stored SMTP server still reads back.
            Assert.Equal(HttpStatusCode.Unauthorized, web.Send("POST", "/api/setcfg", "{}").StatusCode);
            Assert.Equal("smtp.test", ConfigSerializer.LoadAppSettings(web.SettingsPath).Smtp.Server);
            Assert.Equal(HttpStatusCode.Unauthorized, web.Send("DELETE", "/assets/x.png").StatusCode);
            // With a string body the fourth argument is the user; an empty array empties the
            // servers file.
            Assert.Equal(HttpStatusCode.OK, web.Send("POST", "/api/setsav", "[]", "boss:pw").StatusCode);
            Assert.Empty(ConfigSerializer.LoadServers(web.ServersPath));
        }

        [Fact]
        public void SaveServersThenReadBack()
        {
            Assert.Equal(HttpStatusCode.OK, web.Send("POST", "/api/setsav", ServersJson).StatusCode);

            var servers = ConfigSerializer.LoadServers(web.ServersPath);
            Assert.Equal(new[] { "web1", "web2" }, servers.Select(s => s.Name));
            var web1 = servers[0];
            Assert.Equal("10.0.0.7", web1.IP);
            Assert.False(web1.Enabled);
            Assert.True(web1.EmailEnabled);
            Assert.Equal("every_hour", web1.AlertInterval);
            Assert.Equal("web.png", web1.Icon);
            // The empty email string is dropped on save.
            Assert.Equal(new[] { "ops@test.example" }, web1.Emails);
            Assert.Equal(new[] { "disk", "svc", "proc" }, web1.Monitors.Select(m => m.Type));
            Assert.Equal(("m5", "D", "20"), (web1.Monitors[0].MonitorInterval, web1.Monitors[0].Drive, web1.Monitors[0].ThreshGB));
            Assert.Equal("Spooler", web1.Monitors[1].ServiceName);
            Assert.Equal(("app.exe", "90"), (web1.Monitors[2].ProcessName, web1.Monitors[2].ThreshPct));
            // web2 posted no flags or interval, so these are the web API defaults: enabled, email
            // off, every_30_minutes.
            Assert.True(servers[1].Enabled);
            Assert.False(servers[1].EmailEnabled);
            Assert.Equal("every_30_minutes", servers[1].AlertInterval);

            var csv = web.Send("GET", "/api/export");
            // The body starts with a UTF-8 byte order mark and uses CRLF breaks. A trailing CRLF
            // would add an empty fourth element under StringSplitOptions.None, so three lines
            // means a header, two rows and no final break.
            string[] lines = web.Text(csv).TrimStart('\uFEFF').Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal("text/csv; charset=utf-8", csv.Content.Headers.ContentType.ToString());
            Assert.Equal(3, lines.Length);
            // Types, intervals and targets are joined with semicolons in monitor order. A monitor
            // without monitor_interval shows default, and a disk target is drive:threshold. The
            // process threshold 90 is not exported.
            Assert.Equal("web1,10.0.0.7,False,True,disk;svc;proc,m5;default;default,D:20;Spooler;app.exe,ops@test.example,every_hour,web.png", lines[1]);
        }

        [Fact]
        public void SaveAppSettingsThenReadBack()
        {
            string body = @"{""defaultEmails"":[""all@test.example""],""smtp"":{""server"":""smtp.test"",""port"":587,""mode"":""None"",""from"":""mon@test.example"",""user"":""u"",""pass"":""p""},
                ""security"":{""whitelistEnabled"":false,""dashUsername"":""admin"",""dashPassword"":"""",""settingsUsername"":""boss"",""settingsPassword"":""pw"",""allowedIPs"":[""10.0.0.0/8""]}}";
            // The fresh folder holds no settings file, so no settings login is set and the save
            // passes without credentials.
            Assert.Equal(HttpStatusCode.OK, web.Send("POST", "/api/setcfg", body).StatusCode);

            var settings = ConfigSerializer.LoadAppSettings(web.SettingsPath);
            Assert.Equal(new[] { "all@test.example" }, settings.DefaultEmails);
            Assert.Equal(("smtp.test", 587, "None", "mon@test.example", "u", "p"), (settings.Smtp.Server, settings.Smtp.Port, settings.Smtp.Mode, settings.Smtp.From, settings.Smtp.User, settings.Smtp.Pass));
            Assert.Equal(("boss", "pw", false), (settings.Security.SettingsUsername, settings.Security.SettingsPassword, settings.Security.WhitelistEnabled));
            Assert.Equal(new[] { "10.0.0.0/8" }, settings.Security.AllowedIPs);
        }

        [Fact]
        public void IconsAndLogoAreStoredServedAndRemoved()
        {
            // logo.png sits in the shared base directory, so it is removed first to make the 404
            // certain.
            File.Delete(BaseFile("logo.png"));
            Assert.Equal(HttpStatusCode.NotFound, web.Send("GET", "/api/logo").StatusCode);

            // The name comes from X-File-Name; its space is replaced, so the stored and returned
            // name is my_icon.gif.
            Assert.Contains("\"file\":\"my_icon.gif\"", web.Text(web.Send("POST", "/api/icons", new byte[] { 1, 2, 3 }, "my icon.gif")));
            Assert.Contains("\"my_icon.gif\"", web.Text(web.Send("GET", "/api/icons")));
            var icon = web.Send("GET", "/assets/my_icon.gif");
            Assert.Equal("image/gif", icon.Content.Headers.ContentType.MediaType);
            Assert.Equal(new byte[] { 1, 2, 3 }, web.Bytes(icon));
            // The %2f keeps the slash inside one path segment; the server must answer 404 rather
            // than serve a file from above the assets folder.
            Assert.Equal(HttpStatusCode.NotFound, web.Send("GET", "/assets/..%2fwmi.xml").StatusCode);
            // A delete aimed above the assets folder must leave the executable in place; its
            // status code is not checked.
            web.Send("DELETE", "/assets/..%2fDradaFen.exe");
            Assert.True(File.Exists(BaseFile("DradaFen.exe")));
            web.Send("DELETE", "/assets/my_icon.gif");
            Assert.False(File.Exists(Path.Combine(BaseFile("assets"), "my_icon.gif")));
            Assert.Equal(HttpStatusCode.NotFound, web.Send("GET", "/assets/my_icon.gif").StatusCode);

            // The logo upload has no file name header. It reads back byte for byte and is deleted
            // at the end because the base directory is shared.
            web.Send("POST", "/api/logo", new byte[] { 9, 8, 7 });
            Assert.Equal(new byte[] { 9, 8, 7 }, web.Bytes(web.Send("GET", "/api/logo")));
            File.Delete(BaseFile("logo.png"));
        }

        [Fact]
        public void CertificateRoutesReportTheMissingHost()
        {
            var options = new HttpSettings();
            options.SetPort(8443);
            // The route reads the port from AIT_Options.json in the base directory, so the file is
            // written before the request.
            ConfigSerializer.SaveServerSettings(BaseFile("AIT_Options.json"), options);
            // The expected installed flag comes from CertificateManager itself, so the test holds
            // whether or not a certificate is present; download is only checked when none is.
            var (_, _, _, installed) = CertificateManager.GetCertificateInfo();
            using (var doc = JsonDocument.Parse(web.Text(web.Send("GET", "/api/cert"))))
            {
                Assert.Equal(installed, doc.RootElement.GetProperty("installed").GetBoolean());
                Assert.Equal(8443, doc.RootElement.GetProperty("port").GetInt32());
                Assert.True(doc.RootElement.GetProperty("https").GetBoolean());
            }
            if (!installed) Assert.Equal(HttpStatusCode.NotFound, web.Send("GET", "/api/cert/download").StatusCode);

            // A body that is not PFX data makes the upload fail with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, web.Send("POST", "/api/cert/upload", "not a pfx").StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, web.Send("POST", "/api/cert/regenerate", "").StatusCode);
            File.Delete(BaseFile("AIT_Options.json"));
        }

        [Fact]
        public void HttpsChoiceIsWrittenToOptions()
        {
            // The finally removes the shared options file even when an assertion fails, so later
            // tests never read port 9443.
            try
            {
                Assert.Equal(HttpStatusCode.OK, web.Send("POST", "/api/https", "{\"port\":9443,\"https\":false}").StatusCode);
                var options = ConfigSerializer.LoadServerSettings(BaseFile("AIT_Options.json"));
                Assert.Equal((9443, false), (options.GetPort(), options.GetHttpsEnabled()));
            }
            finally { File.Delete(BaseFile("AIT_Options.json")); }
        }

        [Fact]
        public void SmtpTestSendsToLocalServer()
        {
            using var smtp = new SmtpTestServer();
            SaveSettings(s => { s.Smtp.Server = "127.0.0.1"; s.Smtp.Port = smtp.Port; s.Smtp.Mode = "None"; s.Smtp.From = "mon@test.example"; });

            var response = web.Send("POST", "/api/smtp/test", "{\"to\":\"ops@test.example\"}");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Exactly one message arrives, addressed to the single recipient from the request
            // body.
            Assert.Equal("ops@test.example", Assert.Single(smtp.Messages).To.Mailboxes.Single().Address);

            // An empty recipient gives 500 with ok false and an error text, and no second message
            // reaches the test server.
            response = web.Send("POST", "/api/smtp/test", "{\"to\":\"\"}");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            using var doc = JsonDocument.Parse(web.Text(response));
            Assert.False(doc.RootElement.GetProperty("ok").GetBoolean());
            Assert.Equal("לא הוזנה כתובת מייל", doc.RootElement.GetProperty("msg").GetString());
            Assert.Single(smtp.Messages);
        }

        [Fact]
        public void LicenceActivationIsRefused()
        {
            // The stored key is read before and after: a refused activation must leave it
            // unchanged, and no license loads afterwards.
            string before = LicenseKeyStore.Read(@"Software\DradaFen");
            var response = web.Send("POST", "/api/license/activate", "{\"key\":\"abcd-1234\"}");
            using var doc = JsonDocument.Parse(web.Text(response));
            Assert.NotEqual(HttpStatusCode.OK, response.StatusCode);
            Assert.False(doc.RootElement.GetProperty("ok").GetBoolean());
            Assert.Equal(before, LicenseKeyStore.Read(@"Software\DradaFen"));
            Assert.Null(LicenseManager.LoadLicense());
        }

        [Fact]
        public void RefreshFaviconAndUnknownPaths()
        {
            Assert.Equal(HttpStatusCode.OK, web.Send("POST", "/api/refresh", "").StatusCode);
            // The refresh request must set the changed flag that TakeChanged reports.
            Assert.True(web.Stats.TakeChanged());
            var favicon = web.Send("GET", "/favicon.ico");
            Assert.Equal((HttpStatusCode.OK, "image/x-icon"), (favicon.StatusCode, favicon.Content.Headers.ContentType.MediaType));
            Assert.Equal(HttpStatusCode.NotFound, web.Send("GET", "/nothing/here").StatusCode);
        }

        [Fact]
        public void DashboardLoginAndWhitelist()
        {
            // With a dashboard login set, the HTML page and the API both require it, and a wrong
            // password gets 401.
            SaveSettings(s => { s.Security.DashUsername = "admin"; s.Security.DashPassword = "secret"; });
            Assert.Equal(HttpStatusCode.Unauthorized, web.Send("GET", "/").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, web.Send("GET", "/api/status", user: "admin:nope").StatusCode);
            Assert.Equal(HttpStatusCode.OK, web.Send("GET", "/api/status", user: "admin:secret").StatusCode);

            // SaveSettings starts from defaults, so the dashboard login is gone here; the loopback
            // client is outside the only rule and gets 403.
            SaveSettings(s => { s.Security.WhitelistEnabled = true; s.Security.AllowedIPs.Add("10.0.0.0/8"); });
            Assert.Equal(HttpStatusCode.Forbidden, web.Send("GET", "/").StatusCode);
            // The rule list is rebuilt and now holds an exact match for the loopback client, so
            // the page opens.
            SaveSettings(s => { s.Security.WhitelistEnabled = true; s.Security.AllowedIPs.AddRange(new[] { "10.0.0.0/8", "127.0.0.1" }); });
            Assert.Equal(HttpStatusCode.OK, web.Send("GET", "/").StatusCode);
        }

        [Fact]
        public void IpMatchesRules()
        {
            var ipMatches = typeof(Startup).GetMethod("IpMatches", BindingFlags.NonPublic | BindingFlags.Static);
            bool Matches(string ip, string pattern) => (bool)ipMatches.Invoke(null, new object[] { ip, pattern });
            Assert.True(Matches("10.0.0.5", "10.0.0.5"));
            // A rule without a slash is compared as a whole address, so an address that merely
            // begins with the same text fails.
            Assert.False(Matches("10.0.0.50", "10.0.0.5"));
            Assert.True(Matches("10.20.30.40", "10.0.0.0/8"));
            // A /23 rule keeps the top 23 bits: third octets 4 (00000100) and 5 (00000101) share
            // the seven bits 0000010, while 6 (00000110) does not.
            Assert.True(Matches("172.16.5.1", "172.16.4.0/23"));
            Assert.False(Matches("172.16.6.1", "172.16.4.0/23"));
            // A /0 prefix compares no bits, so any IPv4 address matches; an IPv6 address and an
            // unparsable rule both give false without throwing.
            Assert.True(Matches("8.8.8.8", "0.0.0.0/0"));
            Assert.False(Matches("::1", "10.0.0.0/8"));
            Assert.False(Matches("10.0.0.1", "bad/8"));
        }

        [Fact]
        public void ConfigFilesRoundTrip()
        {
            string servers = Path.Combine(web.Dir, "servers.xml");
            var server = new SrvConfig { Name = "a", IP = "1.2.3.4", Enabled = false, Monitors = { new MonCfg { Type = "disk", Drive = "C" } }, Emails = { "x@test.example", "" } };
            ConfigSerializer.SaveServers(servers, new[] { server });
            var loaded = ConfigSerializer.LoadServers(servers).Single();
            // Unset values read back as defaults: EmailEnabled false, AlertInterval "5" (unlike
            // every_30_minutes through the web API) and no icon; the empty email is dropped.
            Assert.Equal(("a", "1.2.3.4", false, false, "5", null), (loaded.Name, loaded.IP, loaded.Enabled, loaded.EmailEnabled, loaded.AlertInterval, loaded.Icon));
            Assert.Equal(("disk", "C", null), (loaded.Monitors[0].Type, loaded.Monitors[0].Drive, loaded.Monitors[0].ThreshGB));
            Assert.Equal(new[] { "x@test.example" }, loaded.Emails);
            // A file that cannot be parsed loads as an empty list instead of throwing.
            File.WriteAllText(servers, "<broken");
            Assert.Empty(ConfigSerializer.LoadServers(servers));

            string settingsPath = Path.Combine(web.Dir, "settings.xml");
            var settings = new AppSettings();
            settings.Security.WhitelistEnabled = true;
            settings.Security.AllowedIPs.Add("10.1.1.1");
            settings.Smtp.Port = 2525;
            ConfigSerializer.SaveAppSettings(settingsPath, settings);
            var back = ConfigSerializer.LoadAppSettings(settingsPath);
            Assert.Equal((true, "10.1.1.1", 2525), (back.Security.WhitelistEnabled, back.Security.AllowedIPs.Single(), back.Smtp.Port));
            // A missing settings file loads defaults, where the SMTP port is 25.
            Assert.Equal(25, ConfigSerializer.LoadAppSettings(Path.Combine(web.Dir, "none.xml")).Smtp.Port);

            string options = Path.Combine(web.Dir, "options.xml");
            var http = new HttpSettings();
            http.SetPort(8443);
            http.SetHttpsEnabled(false);
            ConfigSerializer.SaveServerSettings(options, http);
            var loadedOptions = ConfigSerializer.LoadServerSettings(options);
            Assert.Equal((8443, false), (loadedOptions.GetPort(), loadedOptions.GetHttpsEnabled()));

            string alerts = Path.Combine(web.Dir, "alerts.xml");
            var utc = new DateTime(2026, 3, 1, 10, 30, 15, DateTimeKind.Utc);
            var local = new DateTime(2026, 3, 2, 8, 0, 0, DateTimeKind.Local);
            // One UTC and one local value check that each keeps its DateTimeKind as well as its
            // ticks.
            ConfigSerializer.SaveTimestamps(alerts, new Dictionary<string, DateTime> { { "u", utc }, { "l", local } });
            var times = ConfigSerializer.LoadTimestamps(alerts);
            Assert.Equal((utc, DateTimeKind.Utc), (times["u"], times["u"].Kind));
            Assert.Equal((local, DateTimeKind.Local), (times["l"], times["l"].Kind));
        }

        /// <summary>
        /// Runs after each test and stops that test's listener and client.
        /// </summary>
        public void Dispose()
        {
            web.Dispose();
        }
    }
}
