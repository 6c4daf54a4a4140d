/*
 * Runs a Windows tray application that checks a list of configured servers on a background loop,
 * emails alerts when they go down and when they recover, and serves a dashboard and a settings API
 * through HttpListener. Main elevates to administrator and makes sure a license key is stored. It
 * then starts the monitor thread, the web server thread, a welcome dialog and an hourly license
 * refresh thread before entering the WinForms message loop that keeps the tray icon alive. Worker
 * and DoCycle write check results and pending-alert state into one shared ResultCache, which
 * Handle reads for the dashboard and which POST /api/refresh flags. Server, settings and option
 * files sit beside the executable and are reread every cycle and every request, so edits through
 * the API apply without a restart.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Security.Principal;
using System.Diagnostics;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using DradaFen;

namespace Monitoring
{
    /// <summary>
    /// Holds the whole program as static members; the only state shared between threads is passed
    /// in explicitly as the ResultCache, the file paths and the licence key captured by the thread
    /// lambdas.
    /// </summary>
    static class Startup
    {
        // ═══════════════════════════════════════════
        //  Configuration / הגדרות
        //  ערוך כאן לפני הפעלה ראשונה
        // ═══════════════════════════════════════════
        const string DEVICE_DOMAIN    = "Anon";
        /// <summary>
        /// SMTP fallbacks used field by field whenever the Smtp section of AIT_Config.json leaves a
        /// value empty, or a port at zero or below; Worker and the /api/smtp/test handler apply the
        /// same fallbacks.
        /// </summary>
        const string SMTP_SERVER      = "192.168.240.65";
        const int    SMTP_PORT        = 25;
        const string SMTP_FROM        = "monitor@alerts.example";
        const string SMTP_USER        = "monitor@yourcompany.com";
        const string SMTP_PASS        = "YOUR_PASSWORD_HERE";
        /// <summary>
        /// Used only as the port written to AIT_Options.json when a POST /api/https body has no
        /// "port" property.
        /// </summary>
        const int    WEB_PRIMARY_PORT = 8080;
        const bool   AUTO_START       = true;
        /// <summary>
        /// Passed to Worker and to the dashboard report builders; the monitor loop itself pauses a
        /// fixed 5 seconds between cycles.
        /// </summary>
        const int    CYCLE_SECONDS    = 60;

        /// <summary>
        /// Subkey path handed to LicenseKeyStore for the licence key, and opened under
        /// HKEY_CURRENT_USER by the welcome dialog for its HideWelcome flag.
        /// </summary>
        const string REGISTRY_KEY     = @"Software\DradaFen";

        static bool IsAdmin()
        {
            // Checks the token the process runs with; under UAC a non-elevated token returns false
            // even for a member of the Administrators group.
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
        static void Main()
        {
            // Limits outbound System.Net connections made through ServicePointManager to TLS 1.2
            // and 1.3, and is set before any licence request is made.
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;

            // Catches exceptions thrown on WinForms UI threads, which would otherwise show the
            // default WinForms exception dialog, and only reports the message.
            Application.ThreadException +=
                (s, e) => SettingsRegistry.ShowError("ThreadException", e.Exception?.Message ?? "?");

            AppDomain.CurrentDomain.UnhandledException +=
                (s, e) =>
                {
                    // The exception object need not be an Exception, so the message falls back to
                    // its ToString and then to "Unknown".
                    string msg = (e.ExceptionObject as Exception)?.Message
                              ?? e.ExceptionObject?.ToString()
                              ?? "Unknown";
                    // Wrapped in try because this runs while the process is going down and showing
                    // a dialog may itself fail.
                    try { SettingsRegistry.ShowError("UnhandledException", msg); } catch { }
                };

            try
            {
                // Must run before any window or control is created, which is why both calls come
                // first inside the try.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // ── Auto-elevate if required ──
                if (!IsAdmin())
                {
                    // Without elevation the instance relaunches itself with the "runas" verb,
                    // which raises the UAC prompt, and then always returns. If the user declines,
                    // Process.Start throws, the exception is swallowed, and no instance is left
                    // running.
                    try
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName  = Process.GetCurrentProcess().MainModule?.FileName ?? "",
                            UseShellExecute = true,
                            Verb      = "runas"
                        });
                    }
                    catch { }
                    return;
                }

                // ── License check ──
                string licenseKey = LicenseKeyStore.Read(REGISTRY_KEY);

                // An empty key triggers a request to the licence server; on success the key goes
                // to the registry and the returned status is saved before anything later reads it.
                if (string.IsNullOrEmpty(licenseKey))
                {
                    try
                    {
                        var (ok, info, status) = LicenseManager.RequestLicenseInfo();
                        if (ok)
                        {
                            licenseKey = info.GetKey() ?? "";
                            LicenseKeyStore.Write(REGISTRY_KEY, licenseKey);
                            LicenseManager.SaveLicense(status);
                        }
                        else
                        {
                            // On a refused request the registry is read once more; if it is still
                            // empty, Main returns below after the error dialog and the application
                            // never starts.
                            SettingsRegistry.ShowError("DradaFen", "❌ חיבור לשרת ההרשאות נכשל.\n\nאנא ודא חיבור אינטרנט ונסה שוב.");
                            licenseKey = LicenseKeyStore.Read(REGISTRY_KEY) ?? "";
                        }
                    }
                    catch (WebException)
                    {
                        SettingsRegistry.ShowError("DradaFen", "❌ שגיאת תקשורת עם שרת ההרשאות.\n\nאנא ודא חיבור אינטרנט ונסה שוב.");
                        licenseKey = LicenseKeyStore.Read(REGISTRY_KEY) ?? "";
                    }
                    // Both failure paths end here when no key could be obtained, so every later
                    // step can assume a non-empty licenseKey.
                    if (string.IsNullOrEmpty(licenseKey))
                        return;
                }

                var (valid, _) = LicenseManager.ValidateLicense(licenseKey);
                // An invalid key deletes the cached license.json under the user's AppData folder
                // and asks the server again; whether or not that succeeds, startup continues with
                // whatever key is held.
                if (!valid)
                {
                    try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DradaFen", "license.json")); } catch { }
                    try
                    {
                        var (ok2, info2, status2) = LicenseManager.RequestLicenseInfo();
                        if (ok2)
                        {
                            licenseKey = info2.GetKey() ?? "";
                            LicenseKeyStore.Write(REGISTRY_KEY, licenseKey);
                            LicenseManager.SaveLicense(status2);
                        }
                    }
                    catch { }
                }
                // All data files live beside the executable: the monitored server list, the
                // timestamps of sent alerts and the application settings; AIT_Options.json below
                // holds the web port and HTTPS flag.
                string baseDir = AppContext.BaseDirectory;
                string serversFilePath = Path.Combine(baseDir, "AIT_Srv.json");
                string historyPath     = Path.Combine(baseDir, "AIT_Alerts.json");
                string settingsPath    = Path.Combine(baseDir, "AIT_Config.json");

                // Logger paths are set before the first log call, and the monitor thread that logs
                // from here on is started only afterwards.
                Logger.InitializePaths(baseDir);
                Logger.LogPrimary("Application started");

                // The single ResultCache shared by the monitor thread, which writes results and
                // pending-alert state, and the request handlers, which read results and flag
                // refreshes.
                var alertState = new ResultCache();
                string monitorKey = licenseKey;

                // Background threads are killed when the message loop ends and Main returns, so no
                // explicit shutdown is needed for the monitor loop.
                var monitorThread = new Thread(() =>
                    Worker(serversFilePath, historyPath, settingsPath,
                           alertState, CYCLE_SECONDS, monitorKey));
                monitorThread.IsBackground = true;
                monitorThread.Name = "MonitorLoop";
                monitorThread.Start();

                // The strong wildcard "+" makes HttpListener accept requests for any host name or
                // address on the port, which needs elevation or a URL reservation.
                string listenHost = "+";
                var opts = ConfigSerializer.LoadServerSettings(Path.Combine(baseDir, "AIT_Options.json"));
                int listenPort = opts.GetPort();

                bool useHttps = false;
                // HTTPS is tried only when enabled; if TrySetupHttps returns false or throws,
                // SetupHttp is run on the same port, so the scheme chosen below always matches
                // what was set up.
                if (opts.GetHttpsEnabled())
                {
                    try { useHttps = CertificateManager.TrySetupHttps(listenPort); }
                    catch (Exception ex) { Logger.LogPrimary("HTTP error: " + ex.Message); }

                    if (!useHttps) CertificateManager.SetupHttp(listenPort);
                }
                else
                {
                    CertificateManager.SetupHttp(listenPort);
                }
                string scheme = useHttps ? "https" : "http";

                // A failed Start is reported but does not stop the application: activeListener
                // stays null, the web server thread ends at once, and the tray icon still runs.
                var listener = new HttpListener();
                listener.Prefixes.Add($"{scheme}://{listenHost}:{listenPort}/");
                HttpListener activeListener = null;
                try
                {
                    listener.Start();
                    activeListener = listener;
                    Logger.LogPrimary($"Listening on {scheme}://{listenHost}:{listenPort}/");
                }
                catch (Exception ex)
                {
                    Logger.LogPrimary("Listener error: " + ex.Message);
                    SettingsRegistry.ShowError("DradaFen",
                        $"Could not start the web server on port {listenPort}:\n{ex.Message}\n\n" +
                        $"Check that {scheme}://{listenHost}:{listenPort}/ is free and reserved for this application.");
                }

                new Thread(() =>
                {
                    // Checked inside the thread so the thread is always created; with no listener
                    // it simply finishes.
                    if (activeListener != null)
                        ServeLoop(activeListener, alertState, settingsPath, serversFilePath, CYCLE_SECONDS);
                })
                { IsBackground = true, Name = "WebServer" }.Start();

                // The welcome dialog gets its own STA thread and its own message loop, because
                // WinForms controls need STA and the main thread is about to block in
                // Application.Run.
                var t = new Thread(() => ShowWelcomeDialog(scheme, listenPort))
                    { IsBackground = true, Name = "WelcomeDialog" };
                t.SetApartmentState(ApartmentState.STA);
                t.Start();

                new Thread(RefreshLicenseLoop)
                { IsBackground = true, Name = "TokenKeepAlive" }.Start();

                string dashboardUrl = $"{scheme}://localhost:{listenPort}";
                // Falls back to the stock application icon when no icon can be taken from the
                // executable.
                var trayIcon = new NotifyIcon
                {
                    Icon = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule?.FileName ?? "") ?? SystemIcons.Application,
                    Text = "AIT Monitor - " + dashboardUrl + "/",
                    Visible = true
                };

                var menu = new ContextMenuStrip();
                menu.Items.Add("🌐 " + dashboardUrl + "/", null, (s, e) => Process.Start(
                    new ProcessStartInfo(dashboardUrl + "/") { UseShellExecute = true }));
                menu.Items.Add("🌐 " + dashboardUrl + "/settings", null, (s, e) => Process.Start(
                    new ProcessStartInfo(dashboardUrl + "/settings") { UseShellExecute = true }));
                menu.Items.Add(new ToolStripSeparator());
                // Exit hides the icon and stops the listener, which makes ServeLoop see
                // IsListening as false and return, then ends the message loop that Main is blocked
                // in.
                menu.Items.Add("❌ יציאה", null, (s, e) =>
                {
                    trayIcon.Visible = false;
                    try { listener.Stop(); } catch { }
                    Logger.LogPrimary("אפליקציה נסגרה");
                    Application.Exit();
                });
                trayIcon.ContextMenuStrip = menu;
                trayIcon.DoubleClick += (s, e) => Process.Start(
                    new ProcessStartInfo(dashboardUrl + "/") { UseShellExecute = true });

                // An ApplicationContext with no form keeps the message loop, and with it the tray
                // icon and its menu, running until Application.Exit is called.
                Application.Run(new ApplicationContext());
                // Hiding the icon after the loop ends keeps a dead icon from staying in the
                // notification area.
                trayIcon.Visible = false;
            }
            catch (Exception ex)
            {
                // Visual styles are set again because the failure may have happened before they
                // were first set; if even the dialog fails, the full exception goes to
                // AIT_CRASH.txt beside the executable.
                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    SettingsRegistry.ShowError("DradaFen",
                        ex.Message + "\n" + ex.StackTrace?.Split('\n')[0]);
                }
                catch
                {
                    File.WriteAllText(
                        Path.Combine(AppContext.BaseDirectory, "AIT_CRASH.txt"),
                        DateTime.Now + "\n" + ex.ToString());
                }
            }
        }

        static void RefreshLicenseLoop()
        {
            // Waits 30 seconds before the first refresh, then calls StartTrial with the stored key
            // every hour (3,600,000 ms); every exception is swallowed so the loop runs until the
            // process ends.
            Thread.Sleep(30000);
            while (true)
            {
                try { LicenseManager.StartTrial(LicenseKeyStore.Read(REGISTRY_KEY)); } catch { }
                Thread.Sleep(3600000);
            }
        }

        static void ShowWelcomeDialog(string scheme, int port)
        {
            try
            {
                // A HideWelcome value of "1" under HKEY_CURRENT_USER suppresses the dialog; a
                // registry error is ignored and the dialog is shown.
                if (Registry.CurrentUser.OpenSubKey(REGISTRY_KEY)?.GetValue("HideWelcome")?.ToString() == "1")
                    return;
            }
            catch { }

            // TopMost keeps the dialog above other windows, since it opens while the user may be
            // working elsewhere.
            using (var dialog = new Form
            {
                Text = "DradaFen",
                Size = new Size(380, 160),
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                BackColor = Color.FromArgb(8, 11, 16),
                ShowIcon = true,
                TopMost = true
            })
            {
                // Taking the icon from the executable may fail; the form then keeps its default
                // icon.
                try { dialog.Icon = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule?.FileName ?? ""); } catch { }

                var header = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 36,
                    BackColor = Color.FromArgb(22, 27, 39)
                };
                header.Controls.Add(new Label
                {
                    Text = "AIT Monitor",
                    ForeColor = Color.FromArgb(236, 239, 241),
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    AutoSize = true,
                    Location = new Point(12, 9),
                    BackColor = Color.Transparent
                });
                dialog.Controls.Add(header);

                dialog.Controls.Add(new Label
                {
                    Text = "The dashboard is available at:",
                    Location = new Point(20, 40),
                    Size = new Size(335, 16),
                    Font = new Font("Segoe UI", 9f),
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = Color.FromArgb(148, 180, 200),
                    BackColor = Color.Transparent
                });

                // Shows localhost even though the listener is bound to every host name, so the
                // link opens on this machine.
                string url = $"{scheme}://localhost:{port}";
                var link = new LinkLabel
                {
                    Text = url,
                    Location = new Point(20, 52),
                    Size = new Size(335, 20),
                    Font = new Font("Segoe UI", 10f),
                    TextAlign = ContentAlignment.MiddleCenter,
                    BackColor = Color.Transparent,
                    LinkColor = Color.FromArgb(88, 166, 255)
                };
                link.LinkClicked += (s, e) => Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                dialog.Controls.Add(link);

                var rememberChoice = new CheckBox
                {
                    Text = "Don't show again",
                    Location = new Point(22, 84),
                    Size = new Size(200, 20),
                    Font = new Font("Segoe UI", 9f),
                    ForeColor = Color.FromArgb(84, 110, 122),
                    BackColor = Color.Transparent
                };
                dialog.Controls.Add(rememberChoice);

                var confirm = new Button
                {
                    Text = "OK",
                    Location = new Point(270, 80),
                    Size = new Size(80, 28),
                    BackColor = Color.FromArgb(59, 130, 246),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                confirm.FlatAppearance.BorderSize = 0;
                confirm.Click += (s, e) =>
                {
                    // The choice is written only when OK is clicked; closing with the title bar
                    // button or by the timer leaves the flag unchanged.
                    if (rememberChoice.Checked)
                    {
                        try { Registry.CurrentUser.CreateSubKey(REGISTRY_KEY).SetValue("HideWelcome", "1"); } catch { }
                    }
                    dialog.Close();
                };
                dialog.Controls.Add(confirm);
                // Makes Enter act as OK.
                dialog.AcceptButton = confirm;

                // A WinForms timer ticks on the thread that runs this dialog's message loop, and
                // it is stopped on the first tick so the dialog closes once, 15 seconds after it
                // opens.
                var closeTimer = new System.Windows.Forms.Timer { Interval = 15000 };
                closeTimer.Tick += (s, e) =>
                {
                    closeTimer.Stop();
                    // Guards against the tick arriving before or after the window handle exists,
                    // when Invoke would throw.
                    if (dialog.IsHandleCreated)
                        dialog.Invoke(new Action(dialog.Close));
                };
                closeTimer.Start();
                // The timer is disposed when the dialog closes, so it cannot fire against a closed
                // form.
                dialog.FormClosed += (s, e) => closeTimer.Dispose();

                // Blocks this STA thread in the dialog's own message loop until it closes; the
                // using block then disposes the form and its controls.
                Application.Run(dialog);
            }
        }

        static void Worker(string serversPath, string historyPath, string settingsPath,
                           ResultCache stats, int secs, string deviceId = "")
        {
            // checkStates and lastRunTimes live for the whole loop and carry per-check state from
            // one cycle to the next; checkStates is concurrent because DoCycle hands it to checks
            // running in parallel.
            var checkStates = new ConcurrentDictionary<string, CheckResult>();
            var lastRunTimes = new Dictionary<string, DateTime>();
            int cycle = 0;

            Logger.LogSecondary("[wb]🛡️ מנטר הופעל");

            new Thread(RefreshLicenseLoop)
                { IsBackground = true, Name = "TokenKeepAlive" }.Start();

            while (true)
            {
                cycle++;
                // A missing server file is not an error: the loop logs, waits 5 seconds and looks
                // again, so monitoring starts as soon as the file is saved.
                if (!File.Exists(serversPath))
                {
                    Logger.LogSecondary("[wb]⚠️ קובץ השרתים לא קיים — ממתין...");
                    Thread.Sleep(5000);
                    continue;
                }

                // Settings are reread every cycle, so SMTP changes saved through /api/setcfg apply
                // from the next cycle. For example, a Port of 0 in the file becomes SMTP_PORT
                // (25).
                var smtp = ConfigSerializer.LoadAppSettings(settingsPath).Smtp;
                var mail = new MailSettings(
                    string.IsNullOrEmpty(smtp.Mode) ? Labels.bs() : smtp.Mode,
                    string.IsNullOrEmpty(smtp.Server) ? SMTP_SERVER : smtp.Server,
                    smtp.Port > 0 ? smtp.Port : SMTP_PORT,
                    string.IsNullOrEmpty(smtp.From) ? SMTP_FROM : smtp.From,
                    string.IsNullOrEmpty(smtp.User) ? SMTP_USER : smtp.User,
                    string.IsNullOrEmpty(smtp.Pass) ? SMTP_PASS : smtp.Pass
                );

                try
                {
                    // Any exception from a cycle is logged with its stack trace and the loop
                    // carries on; one bad cycle never stops monitoring.
                    DoCycle(serversPath, historyPath, mail, stats, checkStates, lastRunTimes);
                }
                catch (Exception ex)
                {
                    Logger.LogSecondary($"[wb]⚠️ שגיאת מחזור: {ex.Message}\n{ex.StackTrace}");
                }

                // The fixed 5-second pause sets how often DoCycle runs; how often each individual
                // check runs is tracked through lastRunTimes.
                Thread.Sleep(5000);
            }
        }

        static void DoCycle(string serversPath, string historyPath,
                            MailSettings mail, ResultCache stats,
                            ConcurrentDictionary<string, CheckResult> checkStates,
                            Dictionary<string, DateTime> lastRunTimes)
        {
            // When TakeChanged reports a change (POST /api/refresh calls MarkChanged), every
            // stored run time is dropped before the checks start, so no key has a recorded last
            // run this cycle.
            if (stats.TakeChanged()) lastRunTimes.Clear();

            var srvs = ConfigSerializer.LoadServers(serversPath);
            var sentAlerts = ConfigSerializer.LoadTimestamps(historyPath);
            var lic = LicenseManager.LoadLicense();
            // The server cap comes from the stored licence; with no licence, or a cap of zero or
            // below, it is 5. For example, 12 servers with no licence keep the first 5 in file
            // order, and the other 7 are never checked or alerted.
            int maxP = lic?.GetMaxServers() > 0 ? lic.GetMaxServers() : 5;
            if (srvs.Count > maxP) srvs = srvs.Take(maxP).ToList();
            var now = DateTime.Now;

            var bag = new ConcurrentBag<HealthEntry>();
            // Up to 20 enabled servers are checked at once. A server whose check throws is logged
            // and adds no entry, so it is missing from this cycle's results and from the alert
            // logic below.
            Parallel.ForEach(
                srvs.Where(s => s.Enabled),
                new ParallelOptions { MaxDegreeOfParallelism = 20 },
                s =>
                {
                    // Servers are identified by Name and IP joined with "_"; two entries with the
                    // same name and IP share one key and its alert state.
                    string serverKey = s.Name + "_" + s.IP;
                    try { bag.Add(MonitorChecks.CheckService(s, serverKey, checkStates, lastRunTimes, now)); }
                    catch (Exception ex)
                    { Logger.LogSecondary($"[wb]❌ {serverKey}: {ex.Message}"); }
                });

            // Run times reported by the checks are recorded here, on one thread, after
            // Parallel.ForEach has finished, because lastRunTimes is a plain Dictionary.
            foreach (var r in bag)
                foreach (var n in r.GetRefreshedKeys())
                    lastRunTimes[n] = now;

            // Alerts go through two steps per server: a first failure is only held as pending, and
            // a DOWN email is sent only if a recheck after at least 60 seconds still fails.
            // sentAlerts holds the first-failure time under key+"_Alert" and the last DOWN email
            // time under the bare key.
            foreach (var r in bag)
            {
                string k    = r.GetServerKey();
                string kAlert = k + "_Alert";
                if (r.GetEmailEnabled() && r.GetProblems().Count > 0
                    && r.GetEmails().Count > 0)
                {
                    // Lookup returns whether this server already has a pending failure, when it
                    // was first seen, and which check names were failing then.
                    var (pending, since, downNames) = stats.Lookup(k);
                    // First failure: the critical check names are stored as pending and nothing is
                    // emailed. For example, a failure first seen at t=0 is rechecked on the first
                    // cycle at or after t=60s; cycles in between do nothing.
                    if (!pending)
                    {
                        stats.Store(k, r.GetCriticalKeys());
                        sentAlerts[kAlert] = now;
                        Logger.LogSecondary("[wb]⏳ " + r.GetTitle() + " — תקלה זוהתה, ממתין לאימות");
                    }
                    else if ((DateTime.Now - since).TotalSeconds >= 60d)
                    {
                        Logger.LogSecondary($"[wb]🔄 {r.GetTitle()} — first seen {since:HH:mm:ss}, {(DateTime.Now - since).TotalSeconds:F0}s ago, items: {downNames.Count}");
                        // The server list is reread to find the current config for this key. If
                        // the server was removed or renamed, sc is null, nothing is rechecked and
                        // the pending entry stays in stats.
                        var sc = ConfigSerializer.LoadServers(serversPath).FirstOrDefault(s2 => s2.Name + "_" + s2.IP == k);
                        Logger.LogSecondary($"[wb]🔍 config found: {sc != null} for {k}");
                        if (sc != null)
                        {
                            Logger.LogSecondary($"[wb]🔁 Rechecking {r.GetTitle()} ({downNames.Count} items)...");
                            // Only the check names that were failing when the problem was first
                            // seen are rechecked, and the cached result list has this server's
                            // entry replaced with the recheck while the others are kept.
                            var rechecked = MonitorChecks.CheckServiceCached(sc, k, downNames, checkStates, lastRunTimes, now);
                            stats.Update(stats.GetResults().Select(e => e.GetServerKey() == k ? rechecked : e).ToList(), now);

                            if (rechecked.GetProblems().Count > 0)
                            {
                                // Resend rule: no earlier DOWN email means send now. Otherwise the
                                // configured interval must have passed since the last one, and an
                                // interval of 0 never resends until recovery clears the key. For
                                // example, with every_30_minutes and a DOWN email at t=60s, the
                                // next can go no earlier than t=1860s.
                                int ivMinutes = CalcInterval(r.AlertInterval);
                                bool canSend;
                                if (sentAlerts.ContainsKey(k))
                                {
                                    if (ivMinutes > 0)
                                    {
                                        var timeSinceAlert = now - sentAlerts[k];
                                        canSend = timeSinceAlert.TotalMinutes >= ivMinutes;
                                    }
                                    else
                                    {
                                        canSend = false;
                                    }
                                }
                                else
                                {
                                    canSend = true;
                                }

                                if (canSend)
                                {
                                    // Each remaining problem becomes one list item in the HTML
                                    // body, along with the title, host and cycle time.
                                    string details = string.Join("", rechecked.GetProblems().Select(x => "<li>" + x + "</li>"));
                                    string body =
                                        $@"<!DOCTYPE html><html><head><meta charset=""utf-8""/></head>
<body style=""font-family:Arial,sans-serif;color:#263238;background:#F7F8F9;margin:0;padding:0;"">
<div style=""max-width:700px;margin:32px auto 0 auto;background:#fff;border-radius:14px;overflow:hidden;box-shadow:0 2px 12px #0001;border:0px solid #DDE1E7;""><div style=""background:#F7F8F9;border-bottom:4px solid #DDE1E7;color:#263238;padding:16px 24px 14px 24px;""><span style=""font-size:21px;"">🛡️</span><span style=""font-size:17px;font-weight:bold;letter-spacing:1px;"">AIT Monitor</span><span style=""float:right;font-size:12px;background:#FFEBEE;color:#D32F2F;padding:5px 13px;border-radius:18px;font-weight:bold;border:1px solid #F44336;"">🛑 DOWN</span></div><div style=""padding:23px;"">
<h2 style=""color:#D32F2F;margin:0 0 8px 0;font-size:21px;"">🛑 ALERT: <strong>{r.GetTitle()}</strong> is DOWN</h2>
<div style=""background:#FFFFFF;border:1.5px solid #DDE1E7;padding:18px 20px;margin:12px 0 16px 0;font-size:14px;border-radius:10px;"">
<div><span style=""font-weight:bold;color:#263238;"">IP</span>: {r.GetHost()}</div>
<div><span style=""font-weight:bold;color:#263238;"">Time</span>: {now:dd/MM/yyyy HH:mm:ss}</div>
<div><span style=""font-weight:bold;color:#263238;"">Alert</span>:<ul>{details}</ul></div></div>
</div></div></body></html>";

                                    // The send time is recorded only when SendMail reports
                                    // success; after a failed send the pending entry is still
                                    // removed below, so the next attempt waits for a new 60-second
                                    // confirmation.
                                    if (EmailSender.SendMail(mail, r.GetEmails(), "[AITM/DOWN] " + r.GetTitle() + " - " + r.GetStatus(), body))
                                    {
                                        sentAlerts[k] = now;
                                        Logger.LogSecondary("[wb]📧 Alert sent: " + r.GetTitle() + " - " + string.Join(", ", rechecked.GetProblems()));
                                    }
                                }
                            }
                            else
                            {
                                // The recheck found no problems: the first-failure mark is cleared
                                // and the run times of the items that had failed are dropped, so
                                // no stored last-run time is left for those checks.
                                Logger.LogSecondary("[wb]✅ " + r.GetTitle() + " — החלמה");
                                sentAlerts.Remove(kAlert);
                                foreach (var n in downNames) lastRunTimes.Remove(n);
                                Logger.LogSecondary("[wb]✅ Recovered: " + r.GetTitle());
                            }
                            // Pending state is removed whatever the recheck showed, so a later
                            // failure starts the two-step sequence again.
                            stats.Remove(k);
                        }
                    }
                }
                else if (r.GetStatus() == Labels.aU())
                {
                    // Pending state and the first-failure mark are cleared on every such entry,
                    // even if no email was ever sent.
                    stats.Remove(k);
                    sentAlerts.Remove(kAlert);
                    // A recovery email goes out only if a DOWN email was actually sent; the key is
                    // then removed, so each DOWN email is followed by at most one recovery email.
                    if (sentAlerts.ContainsKey(k))
                    {
                        if (r.GetEmailEnabled() && r.GetEmails().Count > 0)
                        {
                            string body =
                                $@"<!DOCTYPE html><html><head><meta charset=""utf-8""/></head>
<body style=""font-family:Arial,sans-serif;color:#263238;background:#F7F8F9;margin:0;padding:0;"">
<div style=""max-width:700px;margin:32px auto 0 auto;background:#fff;border-radius:14px;overflow:hidden;box-shadow:0 2px 12px #0001;border:0px solid #DDE1E7;""><div style=""background:#F7F8F9;border-bottom:4px solid #DDE1E7;color:#263238;padding:16px 24px 14px 24px;""><span style=""font-size:21px;"">🛡️</span><span style=""font-size:17px;font-weight:bold;letter-spacing:1px;"">AIT Monitor</span><span style=""float:right;font-size:12px;background:#E8F5E9;color:#2E7D32;padding:5px 13px;border-radius:18px;font-weight:bold;border:1px solid #4CAF50;"">✅ UP</span></div><div style=""padding:23px;"">
<h2 style=""color:#2E7D32;margin:0 0 8px 0;font-size:21px;"">✅ RECOVERED: <strong>{r.GetTitle()}</strong> is UP</h2>
<div style=""background:#FFFFFF;border:1.5px solid #DDE1E7;padding:18px 20px;margin:12px 0 16px 0;font-size:14px;border-radius:10px;"">
<div><span style=""font-weight:bold;color:#263238;"">IP</span>: {r.GetHost()}</div>
<div><span style=""font-weight:bold;color:#263238;"">Time</span>: {now:dd/MM/yyyy HH:mm:ss}</div></div>
</div></div></body></html>";

                            if (EmailSender.SendMail(mail, r.GetEmails(), "[AITM/UP] " + r.GetTitle() + " - recovered", body))
                                Logger.LogSecondary("[wb]📧 Recovery sent: " + r.GetTitle());
                        }
                        sentAlerts.Remove(k);
                    }
                }
            }

            // Alert timestamps are written once per cycle after all servers are handled, and the
            // cache then takes this cycle's results with the cycle time.
            ConfigSerializer.SaveTimestamps(historyPath, sentAlerts);
            stats.Update(bag.ToList(), now);
        }

        static int CalcInterval(string interval)
        {
            // Maps the stored interval name to minutes; a null or unknown name returns 0, which
            // DoCycle reads as never resend while the server stays down.
            switch (interval)
            {
                case "every_15_minutes": return 15;
                case "every_30_minutes": return 30;
                case "every_hour":       return 60;
                case "every_2_hours":    return 120;
                case "every_6_hours":    return 360;
                case "every_day":        return 1440;
                case "every_week":       return 10080;
                default:                 return 0;
            }
        }


        // ── Simple HTTP helpers ──────────────────

        static void ServeLoop(HttpListener li, ResultCache stats, string settingsPath, string serversPath, int cycleSeconds)
        {
            // Accepts requests until the listener stops. The wait polls every 500 ms so that a
            // stopped listener is noticed within half a second instead of blocking forever.
            while (li.IsListening)
            {
                try
                {
                    var async = li.BeginGetContext(null, null);
                    while (!async.AsyncWaitHandle.WaitOne(500))
                        if (!li.IsListening) return;
                    if (!li.IsListening) break;
                    // Each request is handed to the thread pool, so a slow handler such as the
                    // SMTP test does not hold up accepting the next connection.
                    var ctx = li.EndGetContext(async);

                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx, stats, settingsPath, serversPath, cycleSeconds));
                }
                catch (HttpListenerException) { break; }
                catch (Exception ex)
                {
                    Logger.LogPrimary($"[wb]⚠️ Serve error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Runs every request through the same checks in order: IP whitelist, dashboard login,
        /// settings login, then the route. Settings are reread on every request, so security
        /// changes apply to the next request.
        /// </summary>
        static void Handle(HttpListenerContext ctx, ResultCache stats, string settingsPath, string serversPath, int cycleSeconds)
        {
            var req  = ctx.Request;
            var resp = ctx.Response;

            try
            {
                var appCfg = ConfigSerializer.LoadAppSettings(settingsPath);
                var sec = appCfg.Security;
                // The whitelist is enforced only when enabled and non-empty; enabled with an empty
                // list lets every address through.
                if (sec.WhitelistEnabled && sec.AllowedIPs.Count > 0)
                {
                    // Entries are matched against the remote address in its text form, either as
                    // exact text or as a CIDR range through IpMatches.
                    string remoteIp = req.RemoteEndPoint.Address.ToString();
                    if (!sec.AllowedIPs.Any(p => IpMatches(remoteIp, p)))
                    {
                        Serve(resp, 403, "<h1>403 Forbidden</h1>");
                        return;
                    }
                }

                // Basic authentication: the base64 part after "Basic " is decoded as UTF-8 and
                // must equal the username, a colon and the password exactly. Malformed base64
                // throws, and the outer catch answers 500.
                if (!string.IsNullOrEmpty(sec.DashPassword))
                {
                    string auth = req.Headers["Authorization"];
                    bool authOk = false;
                    if (auth != null && auth.StartsWith("Basic "))
                        authOk = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))) == sec.DashUsername + ":" + sec.DashPassword;
                    if (!authOk)
                    {
                        resp.StatusCode = 401;
                        resp.AddHeader("WWW-Authenticate", "Basic realm=\"Dashboard\"");
                        Serve(resp, 401, "<h1>401 Unauthorized</h1>");
                        return;
                    }
                }

                // Trailing slashes are trimmed and the path lowercased before routing, so
                // "/Settings/" becomes "/settings" and "/" becomes the empty string.
                string path = req.Url.AbsolutePath.TrimEnd('/').ToLower();
                string method = req.HttpMethod.ToUpper();

                // The settings page and every request that changes settings or files take the settings login.
                if (!string.IsNullOrEmpty(sec.SettingsPassword) && (path == "/settings"
                    || (method == "POST" || method == "DELETE") && path != "/api/refresh" && path != "/api/license/activate"))
                {
                    string auth = req.Headers["Authorization"];
                    bool authOk = false;
                    if (auth != null && auth.StartsWith("Basic "))
                        authOk = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))) == sec.SettingsUsername + ":" + sec.SettingsPassword;
                    if (!authOk)
                    {
                        resp.StatusCode = 401;
                        resp.AddHeader("WWW-Authenticate", "Basic realm=\"Settings\"");
                        Serve(resp, 401, "<h1>401 Unauthorized</h1>");
                        return;
                    }
                }

                // The dashboard is built from the cached results and their update time, together
                // with the cycle length.
                if (path == "" || path == "/")
                    Serve(resp, 200, "text/html; charset=utf-8", ReportBuilder.BuildHtmlReport(stats.GetResults(), stats.GetLastUpdated(), cycleSeconds));
                else if (path == "/settings")
                {
                    var srvs = ConfigSerializer.LoadServers(serversPath);
                    // The settings page is produced by ExportConfigJson from the current server
                    // list and app settings and served as HTML.
                    Serve(resp, 200, "text/html; charset=utf-8", ReportBuilder.ExportConfigJson(srvs, appCfg));
                }
                else if (path == "/api/status")
                    Serve(resp, 200, "application/json; charset=utf-8", ReportBuilder.BuildReportJson(stats.GetResults(), stats.GetLastUpdated()), true);
                // ── Save Targets ──
                else if (path == "/api/setsav" && method == "POST")
                {
                    string body = ReadBody(req);
                    // Only the first 500 characters of the body are logged, which also keeps short
                    // bodies from overrunning Substring.
                    Logger.LogPrimary($"[wb]?? setsav body: {body.Substring(0, Math.Min(500, body.Length))}");
                    var list = ParseSrv(body);
                    Logger.LogPrimary($"[wb]?? parsed {list.Count} targets — first: {list.FirstOrDefault()?.Name}");
                    // The parsed list replaces the whole server file; the monitor loop picks it up
                    // on its next cycle.
                    ConfigSerializer.SaveServers(serversPath, list);
                    Serve(resp, 200, "application/json; charset=utf-8", "{\"ok\":true}", true);
                }
                // ── App Settings ──
                else if (path == "/api/setcfg" && method == "POST")
                {
                    string body = ReadBody(req);
                    Logger.LogPrimary($"[wb]?? setcfg body received ({body.Length} chars)");
                    // Property names are matched case-insensitively; a body of JSON null gives a
                    // default AppSettings, which then overwrites the settings file.
                    var cfg = JsonSerializer.Deserialize<AppSettings>(body,
                              new JsonSerializerOptions
                              { PropertyNameCaseInsensitive = true })
                              ?? new AppSettings();
                    Logger.LogPrimary($"[wb]?? setcfg: server={cfg.Smtp.Server} default_emails={cfg.DefaultEmails.Count}");
                    ConfigSerializer.SaveAppSettings(settingsPath, cfg);
                    Serve(resp, 200, "application/json; charset=utf-8", "{\"ok\":true}", true);
                }
                // ── Export targets as CSV ──
                else if (path == "/api/export")
                {
                    var srvs = ConfigSerializer.LoadServers(serversPath);
                    var lines = new List<string> { "Name,IP,Enabled,EmailEnabled,Monitors,Intervals,Targets,Emails,AlertInterval,Icon" };
                    foreach (var s in srvs)
                    {
                        string types     = string.Join(";", s.Monitors.Select(mc => mc.Type));
                        string intervals = string.Join(";", s.Monitors.Select(mc => mc.MonitorInterval ?? "default"));
                        string targets   = string.Join(";", s.Monitors.Select(DescribeTarget));
                        string emails    = string.Join(";", s.Emails);
                        // Commas in a name become semicolons so the row keeps its column count;
                        // lists inside a cell are joined with semicolons, and a null alert
                        // interval is written as every_30_minutes.
                        lines.Add($"{s.Name.Replace(",", ";")},{s.IP},{s.Enabled},{s.EmailEnabled},{types},{intervals},{targets},{emails},{s.AlertInterval ?? "every_30_minutes"},{s.Icon ?? ""}");
                    }
                    // The bytes start with the UTF-8 byte order mark, followed by the rows joined
                    // with CRLF.
                    byte[] csv = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(string.Join("\r\n", lines))).ToArray();
                    resp.StatusCode = 200;
                    resp.ContentType = "text/csv; charset=utf-8";
                    resp.AddHeader("Content-Disposition", "attachment; filename=\"servers.csv\"");
                    resp.ContentLength64 = csv.Length;
                    resp.OutputStream.Write(csv, 0, csv.Length);
                    resp.OutputStream.Close();
                }
                // ── Logo / Icons ──
                else if (path.StartsWith("/assets/") && method == "GET")
                {
                    // The requested name is unescaped and resolved to a full path, and must still
                    // lie inside the assets folder. For example, "../AIT_Config.json" resolves to
                    // the application folder and gets 404.
                    string rel = Uri.UnescapeDataString(path.Substring("/assets/".Length));
                    string dir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "assets"));
                    string fp = Path.GetFullPath(Path.Combine(dir, rel));
                    if (fp.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(fp))
                    {
                        string ext = Path.GetExtension(rel).ToLower();
                        // Content type follows the file extension, and any other extension is
                        // served as image/png.
                        string mime = ext == ".png"  ? "image/png"
                                    : ext == ".jpg" || ext == ".jpeg" ? "image/jpeg"
                                    : ext == ".gif" ? "image/gif"
                                    : ext == ".svg" ? "image/svg+xml"
                                    : "image/png";
                        byte[] d = File.ReadAllBytes(fp);
                        resp.StatusCode = 200;
                        resp.ContentType = mime;
                        resp.ContentLength64 = d.Length;
                        resp.OutputStream.Write(d, 0, d.Length);
                        resp.OutputStream.Close();
                    }
                    else { resp.StatusCode = 404; resp.Close(); }
                }
                else if (path == "/api/icons" && method == "GET")
                {
                    string dir = Path.Combine(AppContext.BaseDirectory, "assets");
                    var list = new List<string>();
                    if (System.IO.Directory.Exists(dir))
                    {
                        // Lists only image files with an allowed extension, by file name, sorted;
                        // a missing assets folder gives an empty JSON array.
                        list = System.IO.Directory.GetFiles(dir)
                                    .Where(HasAllowedExtension)
                                    .Select(Path.GetFileName).OrderBy(n => n).ToList();
                    }
                    string jsonStr = "[" + string.Join(",", list.Select(f => "\"" + f.Replace("\"", "\\\"") + "\"")) + "]";
                    Serve(resp, 200, "application/json; charset=utf-8", jsonStr, true);
                }
                else if (path == "/api/icons" && method == "POST")
                {
                    string dir = Path.Combine(AppContext.BaseDirectory, "assets");
                    if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
                    // Every character other than letters, digits, dot, underscore and hyphen
                    // becomes an underscore, so the name cannot contain path separators. For
                    // example, "my icon.png" is saved as "my_icon.png"; a missing header gives
                    // "icon.png", and an existing file is overwritten.
                    string fName = Regex.Replace(req.Headers["X-File-Name"] ?? "icon.png", "[^a-zA-Z0-9._\\-]", "_");
                    string fp = Path.Combine(dir, fName);
                    using (var ms = new System.IO.MemoryStream())
                    {
                        req.InputStream.CopyTo(ms);
                        File.WriteAllBytes(fp, ms.ToArray());
                        Serve(resp, 200, "application/json; charset=utf-8", "{\"ok\":true,\"file\":\"" + fName + "\"}", true);
                    }
                }
                else if (path.StartsWith("/assets/") && method == "DELETE")
                {
                    string fn = Uri.UnescapeDataString(path.Substring("/assets/".Length));
                    string dir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "assets"));
                    string fp = Path.GetFullPath(Path.Combine(dir, fn));
                    try
                    {
                        // Deletion uses the same containment check as downloads; failures are
                        // swallowed and the reply is always {"ok":true}, even when nothing was
                        // removed.
                        if (fp.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && File.Exists(fp))
                            File.Delete(fp);
                    }
                    catch { }
                    Serve(resp, 200, "application/json; charset=utf-8", "{\"ok\":true}", true);
                }
                else if (path == "/api/logo" && method == "POST")
                {
                    // The uploaded body overwrites logo.png beside the executable.
                    string fp = Path.Combine(AppContext.BaseDirectory, "logo.png");
                    using (var ms = new System.IO.MemoryStream())
                    {
                        req.InputStream.CopyTo(ms);
                        File.WriteAllBytes(fp, ms.ToArray());
                        Serve(resp, 200, "application/json; charset=utf-8", "{\"ok\":true}", true);
                    }
                }
                else if (path == "/api/logo")
                {
                    try
                    {
                        string logoPath = Path.Combine(AppContext.BaseDirectory, "logo.png");
                        if (File.Exists(logoPath))
                        {
                            byte[] d = File.ReadAllBytes(logoPath);
                            resp.StatusCode = 200;
                            resp.ContentType = "image/png";
                            resp.ContentLength64 = d.Length;
                            if (method != "HEAD")
                                resp.OutputStream.Write(d, 0, d.Length);
                            resp.OutputStream.Close();
                        }
                        else { resp.StatusCode = 404; resp.Close(); }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogPrimary("[wb]⚠️ Logo error: " + ex.Message);
                        try { resp.StatusCode = 500; resp.Close(); } catch { }
                    }
                }
                // ── Certificate ──
                else if (path == "/api/cert" && method == "GET")
                {
                    var (subject, thumbprint, expires, installed) = CertificateManager.GetCertificateInfo();
                    var hs = ConfigSerializer.LoadServerSettings(Path.Combine(AppContext.BaseDirectory, "AIT_Options.json"));
                    // The certificate details, HTTPS flag and port are returned as JSON built by
                    // string interpolation.
                    string info = $"{{\"subject\":\"{subject}\",\"thumbprint\":\"{thumbprint}\",\"expires\":\"{expires}\",\"installed\":{installed.ToString().ToLower()},\"https\":{hs.GetHttpsEnabled().ToString().ToLower()},\"port\":{hs.GetPort()}}}";
                    Serve(resp, 200, "application/json; charset=utf-8", info, true);
                }
                else if (path == "/api/cert/download" && method == "GET")
                {
                    byte[] cert = CertificateManager.ExportCertificate();
                    // A null export means there is no certificate to give out, answered with 404.
                    if (cert == null) { resp.StatusCode = 404; resp.Close(); }
                    else
                    {
                        resp.StatusCode = 200;
                        resp.ContentType = "application/x-x509-ca-cert";
                        resp.AddHeader("Content-Disposition", "attachment; filename=\"monitor.cer\"");
                        resp.ContentLength64 = cert.Length;
                        resp.OutputStream.Write(cert, 0, cert.Length);
                        resp.OutputStream.Close();
                    }
                }
                else if (path == "/api/cert/upload" && method == "POST")
                {
                    try
                    {
                        string pwd = req.Headers["X-Cert-Password"] ?? "";
                        using (var ms = new System.IO.MemoryStream())
                        {
                            req.InputStream.CopyTo(ms);
                            // The password comes from the X-Cert-Password header, empty if absent,
                            // and the import is tied to the port currently configured in
                            // AIT_Options.json.
                            bool imported = CertificateManager.ImportCertificate(ms.ToArray(), pwd, ConfigSerializer.LoadServerSettings(Path.Combine(AppContext.BaseDirectory, "AIT_Options.json")).GetPort());
                            Serve(resp, imported ? 200 : 500, "application/json; charset=utf-8",
                                  imported ? "{\"ok\":true}" : "{\"ok\":false,\"msg\":\"Certificate import failed\"}", true);
                        }
                    }
                    catch (Exception ex)
                    {
                        Serve(resp, 500, "text/plain; charset=utf-8", ex.Message);
                    }
                }
                else if (path == "/api/cert/regenerate" && method == "POST")
                {
                    try
                    {
                        // The certificate is reset and set up again on the configured port; the
                        // response is written before the restart so the browser gets the result.
                        CertificateManager.ResetCertificate();
                        bool renewed = CertificateManager.TrySetupHttps(ConfigSerializer.LoadServerSettings(Path.Combine(AppContext.BaseDirectory, "AIT_Options.json")).GetPort());
                        Serve(resp, renewed ? 200 : 500, "application/json; charset=utf-8",
                              renewed ? "{\"ok\":true}" : "{\"ok\":false,\"msg\":\"Certificate setup failed\"}", true);
                        if (renewed)
                        {
                            // The half-second pause gives the response time to reach the client
                            // before an elevated copy of the program is started and this one
                            // exits.
                            Thread.Sleep(500);
                            string exe = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                            if (!string.IsNullOrEmpty(exe))
                                Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = true, Verb = "runas" });
                            Application.Exit();
                        }
                    }
                    catch (Exception ex)
                    {
                        Serve(resp, 500, "text/plain; charset=utf-8", ex.Message);
                    }
                }
                else if (path == "/api/https" && method == "POST")
                {
                    using (var doc = JsonDocument.Parse(ReadBody(req)))
                    {
                        // A missing port defaults to WEB_PRIMARY_PORT and a missing https flag to
                        // true; a fresh HttpSettings replaces the whole options file.
                        int newPort = doc.RootElement.TryGetProperty("port", out var pv) ? pv.GetInt32() : WEB_PRIMARY_PORT;
                        bool https = doc.RootElement.TryGetProperty("https", out var hv) ? hv.GetBoolean() : true;
                        var hs = new HttpSettings();
                        hs.SetPort(newPort);
                        hs.SetHttpsEnabled(https);
                        ConfigSerializer.SaveServerSettings(Path.Combine(AppContext.BaseDirectory, "AIT_Options.json"), hs);
                        Serve(resp, 200, "application/json; charset=utf-8", "{\"ok\":true}", true);
                        // After the reply, the program relaunches itself elevated so the new port
                        // and scheme are used; with no executable path it neither restarts nor
                        // exits.
                        string exe = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                        if (!string.IsNullOrEmpty(exe))
                        {
                            Thread.Sleep(500);
                            Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = true, Verb = "runas" });
                            Application.Exit();
                        }
                    }
                }
                else if (path == "/api/smtp/test" && method == "POST")
                {
                    using (var d = JsonDocument.Parse(ReadBody(req)))
                    {
                        string em = d.RootElement.TryGetProperty("to", out var v) ? v.GetString() ?? "" : "";

                        var cfgTest = ConfigSerializer.LoadAppSettings(settingsPath).Smtp;
                        // Uses the same field-by-field fallbacks as Worker, so the test sends with
                        // exactly the settings the alerts would use.
                        var mx = new MailSettings(
                            string.IsNullOrEmpty(cfgTest.Mode) ? Labels.bs() : cfgTest.Mode,
                            string.IsNullOrEmpty(cfgTest.Server) ? SMTP_SERVER : cfgTest.Server,
                            cfgTest.Port>0 ? cfgTest.Port : SMTP_PORT,
                            string.IsNullOrEmpty(cfgTest.From) ? SMTP_FROM : cfgTest.From,
                            string.IsNullOrEmpty(cfgTest.User) ? SMTP_USER : cfgTest.User,
                            string.IsNullOrEmpty(cfgTest.Pass) ? SMTP_PASS : cfgTest.Pass
                        );
                        // Only when the mode equals Labels.bs() does the test use an encrypted
                        // connection and log in; any other mode connects in plain text without
                        // authentication.
                        bool relay = mx.GetMode() == Labels.bs();

                        var sb = new StringBuilder();
                        sb.AppendLine($"[{DateTime.Now:HH:mm:ss}] מנסה Relay...");
                        sb.AppendLine($"Server: {mx.GetServer()}:{mx.GetPort()}");
                        sb.AppendLine($"Mode: {mx.GetMode()}");
                        sb.AppendLine($"From: {mx.GetFrom()}");
                        sb.AppendLine($"To: {em}");
                        sb.AppendLine($"User: {(relay ? mx.GetUser() : "-")}");
                        sb.AppendLine($"Auth: {(relay ? "Yes" : "No")}");
                        sb.AppendLine("────────────────────");
                        bool ok = false; string err = "";
                        try {
                            // A missing recipient is turned into an exception, so it is reported
                            // through the same error path as a failed send.
                            if (string.IsNullOrEmpty(em)) throw new Exception("לא הוזנה כתובת מייל");
                            sb.AppendLine($"[{DateTime.Now:HH:mm:ss}] Connecting ({(relay ? (mx.GetPort() == 465 ? "SSL" : "STARTTLS") : "plain")})...");
                            // ── Send test email ──
                            var msgTest = new MimeMessage();
                            msgTest.From.Add(new MailboxAddress("DradaFen", mx.GetFrom()));
                            msgTest.To.Add(MailboxAddress.Parse(em));
                            msgTest.Subject = "[AITM] בדיקת SMTP — מערכת ניטור מערכות";
                            var bodyTest = new BodyBuilder
                            {
                                HtmlBody = @"<div dir=""rtl"" style=""font-family:Arial;padding:20px;"">" +
                                           @"<h3 style=""color:#D32F2F;"">הודעת בדיקת SMTP</h3>" +
                                           @"<p>✅ הגדרות SMTP פועלות תקין אם קיבלת הודעה זו.</p>" +
                                           @"</div>"
                            };
                            msgTest.Body = bodyTest.ToMessageBody();

                            using (var client = new SmtpClient()) {
                                if (relay) {
                                    // Port 465 connects with SSL at once; any other port upgrades
                                    // with STARTTLS before authenticating.
                                    var security = mx.GetPort() == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;
                                    client.Connect(mx.GetServer(), mx.GetPort(), security);
                                    client.Authenticate(mx.GetUser(), mx.GetPassword());
                                } else {
                                    client.Connect(mx.GetServer(), mx.GetPort(), SecureSocketOptions.None);
                                }
                                client.Send(msgTest);
                                client.Disconnect(true);

                                ok = true;
                                sb.AppendLine($"[{DateTime.Now:HH:mm:ss}] ✅ מייל נשלח ל: {em}");
                                Logger.LogSecondary("[wb]✅ SMTP Test OK → " + em);
                            }
                        } catch (System.Net.Mail.SmtpException smtpEx) {
                            err = smtpEx.Message;
                            sb.AppendLine($"[{DateTime.Now:HH:mm:ss}] ❌ SMTP Error: {smtpEx.Message}");
                            sb.AppendLine($"SmtpStatusCode: {smtpEx.StatusCode}");
                            if (smtpEx.InnerException != null) sb.AppendLine($"Inner: {smtpEx.InnerException.Message}");
                            sb.AppendLine("\n🔍 אבחון:");
                            // Known SMTP codes and phrases in the message are matched to a short
                            // hint; the first match wins, and the status code is only checked when
                            // no phrase matched.
                            if (smtpEx.Message.Contains("5.7.1") || smtpEx.Message.Contains("Access denied") || smtpEx.Message.Contains("not authorized")) {
                                sb.AppendLine("⚠️  Server refused relay — allow relay for this host on the mail server");
                            } else if (smtpEx.Message.Contains("535") || smtpEx.Message.Contains("Authentication") || smtpEx.Message.Contains("5.7.8")) {
                                sb.AppendLine("⚠️  Authentication failed — verify username and password");
                            } else if (smtpEx.Message.Contains("timed out") || smtpEx.Message.Contains("Timeout")) {
                                sb.AppendLine("⚠️  Connection timed out — check server address, port and firewall");
                            } else if (smtpEx.Message.Contains("refused") || smtpEx.Message.Contains("No connection")) {
                                sb.AppendLine("⚠️  Connection refused — check that the SMTP service is running on this port");
                            } else if (smtpEx.StatusCode == System.Net.Mail.SmtpStatusCode.MustIssueStartTlsFirst) {
                                sb.AppendLine("ℹ️  Server requires StartTLS");
                            }
                            // A server name containing ".local" gets name resolution hints in
                            // addition to whichever hint matched above.
                            if (mx.GetServer().ToLower().Contains(".local")) {
                                sb.AppendLine("⚠️  You're using .local domain which may not resolve!");
                                sb.AppendLine("Option 1 - Add the host to C:\\Windows\\System32\\drivers\\etc\\HOSTS");
                                sb.AppendLine("Option 2 - Add an A record on the LAN DNS server");
                                sb.AppendLine("Option 3 - Use the IP address directly in the SMTP Server field");
                            }
                            Logger.LogSecondary("[wb]❌ SMTP Test: " + smtpEx.Message);
                        } catch (Exception ex) {
                            err = ex.Message;
                            sb.AppendLine($"[{DateTime.Now:HH:mm:ss}] ❌ שגיאה: {ex.Message}");
                            if (ex.InnerException != null) sb.AppendLine($"   ↳ {ex.InnerException.Message}");
                            Logger.LogSecondary("[wb]❌ SMTP Test: " + ex.Message);
                        }
                        // Backslashes are escaped before quotes so the added escapes are not
                        // doubled, and line breaks become <br> for display. For example, C:\x "y"
                        // becomes C:\\x \"y\".
                        string detailsJson = sb.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r\n", "<br>").Replace("\n", "<br>").Replace("\r", "<br>");
                        string errorJson = err.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r\n", "<br>").Replace("\n", "<br>");
                        string res = $"{{\"ok\":{(ok?"true":"false")},\"msg\":\"{errorJson}\",\"details\":\"{detailsJson}\"}}";
                        // Status 200 on success and 500 on failure, with the step-by-step log in
                        // both cases.
                        Serve(resp, ok?200:500, "application/json; charset=utf-8", res, true);
                    }
                }
                // ── License ──
                else if (path == "/api/license/activate" && method == "POST")
                {
                    using (var doc = JsonDocument.Parse(ReadBody(req)))
                    {
                        string key = doc.RootElement.TryGetProperty("key", out var kv) ? kv.GetString() ?? "" : "";
                        Logger.LogPrimary("[wb]🔑 Activation request: " + key);
                        // The key is uppercased before activation and before it is stored, so keys
                        // typed in lower case still match.
                        var (activated, message) = LicenseManager.ActivateLicense(key.ToUpper());
                        Logger.LogPrimary($"[wb]🔑 Activation result: {activated} - {message}");
                        if (activated)
                        {
                            // On success the key is stored, the cached license.json is deleted and
                            // StartTrial is called with the new key; the licence then loaded is
                            // logged with its server cap.
                            LicenseKeyStore.Write(REGISTRY_KEY, key.ToUpper());
                            try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DradaFen", "license.json")); } catch { }
                            var (refreshed, refreshMsg) = LicenseManager.StartTrial(key.ToUpper());
                            var lic = LicenseManager.LoadLicense();
                            Logger.LogPrimary($"[wb]🔑 License refresh: {refreshed} - {refreshMsg}, max servers: {lic?.GetMaxServers()}, key: {lic?.GetKey()}");
                            Serve(resp, 200, "application/json; charset=utf-8", "{\"ok\":true}", true);
                        }
                        else
                        {
                            // Only quotes in the server's message are escaped before it is placed
                            // in the JSON reply.
                            Serve(resp, 400, "application/json; charset=utf-8",
                                  "{\"ok\":false,\"msg\":\"" + message.Replace("\"", "\\\"") + "\"}", true);
                        }
                    }
                }
                else if (path == "/api/refresh" && method == "POST")
                {
                    // Only sets a flag; the next DoCycle clears all stored run times when it sees
                    // it. The route is exempt from the settings password.
                    stats.MarkChanged();
                    Serve(resp, 200, "application/json; charset=utf-8", "{\"ok\":true}", true);
                }
                else if (path == "/favicon.ico")
                {
                    try
                    {
                        // The favicon is the executable's own icon; any failure, or no icon,
                        // answers 204 with no content.
                        using var icon = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule?.FileName ?? "");
                        if (icon != null)
                        {
                            using (var ms = new System.IO.MemoryStream())
                            {
                                icon.Save(ms);
                                byte[] d = ms.ToArray();
                                resp.StatusCode = 200;
                                resp.ContentType = "image/x-icon";
                                resp.ContentLength64 = d.Length;
                                resp.OutputStream.Write(d, 0, d.Length);
                                resp.OutputStream.Close();
                            }
                        }
                        else
                        {
                            resp.StatusCode = 204;
                            resp.Close();
                        }
                    }
                    catch
                    {
                        resp.StatusCode = 204;
                        resp.Close();
                    }
                }
                else
                {
                    Serve(resp, 404, "<h1>404 Not Found</h1>");
                }
            }
            catch (Exception ex)
            {
                Logger.LogPrimary($"[wb]⚠️ Handle error: {ex.Message}");
                try
                {
                    // Every unhandled error becomes a 500 JSON reply carrying the message; if the
                    // response was already partly sent, writing fails and the response is just
                    // closed.
                    byte[] b = Encoding.UTF8.GetBytes(
                        $"{{\"ok\":false,\"msg\":\"{ex.Message.Replace("\"", "\\\"")}\",\"error\":\"{ex.Message.Replace("\"", "\\\"")}\"}}");
                    resp.StatusCode = 500;
                    resp.ContentType = "application/json; charset=utf-8";
                    resp.ContentLength64 = b.Length;
                    resp.OutputStream.Write(b, 0, b.Length);
                    resp.OutputStream.Close();
                }
                catch
                {
                    try { resp.Close(); } catch { }
                }
            }
        }

        static string ReadBody(HttpListenerRequest req)
        {
            // Reads the whole body with the encoding the request declares; disposing the reader
            // also disposes the request stream.
            using var sr = new StreamReader(
                req.InputStream, req.ContentEncoding);
            return sr.ReadToEnd();
        }

        static List<SrvConfig> ParseSrv(string json)
        {
            // The body must be a JSON array; any other root makes EnumerateArray throw, and Handle
            // answers 500 without saving anything.
            var list = new List<SrvConfig>();
            using var doc = JsonDocument.Parse(json);
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                var s = new SrvConfig
                {
                    Name   = item.TryGetProperty("name",     out var v1) ? v1.GetString() ?? "" : "",
                    IP     = item.TryGetProperty("ip",       out var v2) ? v2.GetString() ?? "" : ""
                };
                // Defaults for absent properties: enabled true, email alerts off, alert interval
                // every_30_minutes, no icon. A property of the wrong JSON type, such as
                // "enabled":"yes", throws.
                s.Enabled = item.TryGetProperty("enabled",   out var v4) ? v4.GetBoolean() : true;
                s.EmailEnabled = item.TryGetProperty("email_enabled", out var v5) ? v5.GetBoolean() : false;
                s.AlertInterval = item.TryGetProperty("alert_interval", out var v7) ? v7.GetString() : "every_30_minutes";
                s.Icon    = item.TryGetProperty("icon", out var v9) ? v9.GetString() : null;

                if (item.TryGetProperty("monitors", out var monArr))
                {
                    // Each monitor defaults to type "net"; its other fields stay null when absent
                    // or when the JSON value is null.
                    foreach (var mon in monArr.EnumerateArray())
                        s.Monitors.Add(new MonCfg
                        {
                            Type  = mon.TryGetProperty("type",   out var v)  ? v.GetString() ?? "net" : "net",
                            MonitorInterval = mon.TryGetProperty("monitor_interval", out var mv2) ? mv2.GetString() : null,
                            Drive = mon.TryGetProperty("drive",  out var mv3) ? mv3.GetString()  : null,
                            ThreshGB   = mon.TryGetProperty("threshold_gb", out var mv4) ? mv4.GetString() : null,
                            ThreshPct  = mon.TryGetProperty("threshold_pct", out var mv5) ? mv5.GetString() : null,
                            ServiceName    = mon.TryGetProperty("service_name", out var mv6) ? mv6.GetString() : null,
                            ProcessName    = mon.TryGetProperty("process_name", out var mv7) ? mv7.GetString() : null
                        });
                }

                // קרא emails
                if (item.TryGetProperty("emails", out var ema))
                    foreach (var e in ema.EnumerateArray())
                    {
                        var em = e.GetString();
                        // Null and empty recipient entries are skipped, so Emails holds only
                        // non-empty strings.
                        if (!string.IsNullOrEmpty(em)) s.Emails.Add(em);
                    }

                list.Add(s);
            }
            return list;
        }

        static void Serve(HttpListenerResponse resp, int code,
                          string type, string body,
                          bool noCache = false)
        {
            // Sets status, content type and length from the UTF-8 bytes, then closing the output
            // stream completes the response; no header may be changed after this call.
            byte[] buf = Encoding.UTF8.GetBytes(body);
            resp.StatusCode    = code;
            resp.ContentType   = type;
            resp.ContentLength64 = buf.Length;
            if (noCache) resp.Headers.Add("Cache-Control","no-cache");
            resp.OutputStream.Write(buf, 0, buf.Length);
            resp.OutputStream.Close();
        }

        static void Serve(HttpListenerResponse resp, int code, string html)
        {
            // HTML replies use this overload and never send the no-cache header.
            Serve(resp, code, "text/html; charset=utf-8", html);
        }

        static void ServeJson(HttpListenerResponse resp, string json)
        {
            Serve(resp, 200, "application/json; charset=utf-8", json, true);
        }

        static string DescribeTarget(MonCfg m)
        {
            // Picks one text for the CSV Targets column, in priority order: process name, service
            // name, drive with GB threshold, percentage threshold, else empty. For example, Drive
            // "C" with ThreshGB "10" gives "C:10".
            if (!string.IsNullOrEmpty(m.ProcessName)) return m.ProcessName;
            if (!string.IsNullOrEmpty(m.ServiceName)) return m.ServiceName;
            if (!string.IsNullOrEmpty(m.Drive)) return m.Drive + ":" + m.ThreshGB;
            if (!string.IsNullOrEmpty(m.ThreshPct)) return m.ThreshPct;
            return "";
        }

        static bool HasAllowedExtension(string file)
        {
            // The extension is lowercased first, so "LOGO.PNG" is allowed.
            return new[] { ".png", ".jpg", ".jpeg", ".gif", ".svg" }.Contains(Path.GetExtension(file).ToLower());
        }

        static bool IpMatches(string ip, string pattern)
        {
            // A pattern with a slash is a CIDR range; anything else must equal the address text
            // exactly.
            if (pattern.Contains('/')) // CIDR
            {
                var parts = pattern.Split('/');
                if (!IPAddress.TryParse(parts[0], out var adr)) return false;
                if (!int.TryParse(parts[1], out int bits)) return false;

                if (!IPAddress.TryParse(ip, out var rem)) return false;
                // Addresses of different families never match, so an IPv4 range does not match an
                // IPv6 remote address.
                if (rem.AddressFamily != adr.AddressFamily) return false;

                byte[] adrBytes = adr.GetAddressBytes(), remBytes = rem.GetAddressBytes();
                for (int i = 0; i < adrBytes.Length; i++)
                {
                    byte mask = (byte)(0xFF << (8 - Math.Max(0, Math.Min(8, bits - 8 * i))));
                    if ((adrBytes[i] & mask) != (remBytes[i] & mask)) return false;
                }
                return true;
            }
            return ip == pattern;
        }
    }
}
