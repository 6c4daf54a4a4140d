/*
 * Holds the latest health picture of one monitored server: title, host, status, check results,
 * problem texts, alert email settings, a set of keys, per-check intervals and an icon. Every
 * member is a plain get or set with no validation or copying. List getters hand back the entry's
 * own list, so adding to a returned list changes the entry, and list setters store the caller's
 * list as is. ReportBuilder reads status, checks, intervals, problems, host name and icon to
 * render HTML rows and JSON.
 */
using System;
using System.Collections.Generic;

namespace Monitoring
{
    internal class HealthEntry
    {
        private string title = Labels.b();


        private string host = Labels.b();


        /// <summary>
        /// HostName, AlertInterval and Icon default to null, unlike the string fields, which default to
        /// Labels.b(). Callers check them with IsNullOrEmpty.
        /// </summary>
        private string hostName;



        /// <summary>
        /// Stays at default(DateTime) until SetLastChecked runs. In that case BuildReportJson
        /// writes lastOffline as null for this entry.
        /// </summary>
        private DateTime lastChecked;

        /// <summary>
        /// A new entry starts with the Labels.cV() status, so it is counted and sorted with that
        /// group until SetStatus changes it.
        /// </summary>
        private string status = Labels.cV();


        /// <summary>
        /// Checks are rendered in list order, and each check's position selects its interval from
        /// intervals.
        /// </summary>
        private List<CheckResult> checks = new List<CheckResult>();


        /// <summary>
        /// Each problem string is HTML-encoded into its own list item. An empty list renders no
        /// problem block.
        /// </summary>
        private List<string> problems = new List<string>();


        private bool emailEnabled;

        private List<string> emails = new List<string>();


        private string alertInterval;

        private string serverKey = Labels.b();


        private List<string> refreshedKeys = new List<string>();


        private List<string> criticalKeys = new List<string>();


        /// <summary>
        /// Intervals are read by index alongside checks, so keep both lists in the same order.
        /// </summary>
        private List<string> intervals = new List<string>();


        /// <summary>
        /// A non-empty icon is URI-escaped into the report row and switches the row's icon variant.
        /// </summary>
        private string icon;

        public string GetTitle()
        {
            return title;
        }

        public void SetTitle(string value)
        {
            title = value;
        }

        public string GetHost()
        {
            return host;
        }

        public void SetHost(string value)
        {
            host = value;
        }

        public string HostName
        {
            get
            {
                return hostName;
            }
            set
            {
                hostName = value;
            }
        }
        public DateTime GetLastChecked()
        {
            return lastChecked;
        }

        public void SetLastChecked(DateTime value)
        {
            lastChecked = value;
        }

        public string GetStatus()
        {
            return status;
        }

        /// <summary>
        /// Status is compared by exact string equality against Labels values for counting, sorting
        /// and CSS class. Any other value ranks after Labels.au() and gets the Labels.Ee() class.
        /// </summary>
        public void SetStatus(string value)
        {
            status = value;
        }

        public List<CheckResult> GetChecks()
        {
            return checks;
        }

        /// <summary>
        /// Replacing checks leaves intervals untouched, so set both together or intervals will pair
        /// by index with the wrong checks.
        /// </summary>
        public void SetChecks(List<CheckResult> value)
        {
            checks = value;
        }

        public List<string> GetProblems()
        {
            return problems;
        }

        public void SetProblems(List<string> value)
        {
            problems = value;
        }

        public bool GetEmailEnabled()
        {
            return emailEnabled;
        }

        public void SetEmailEnabled(bool value)
        {
            emailEnabled = value;
        }

        public List<string> GetEmails()
        {
            return emails;
        }

        public void SetEmails(List<string> value)
        {
            emails = value;
        }

        public string AlertInterval
        {
            get
            {
                return alertInterval;
            }
            set
            {
                alertInterval = value;
            }
        }
        public string GetServerKey()
        {
            return serverKey;
        }

        public void SetServerKey(string value)
        {
            serverKey = value;
        }

        public List<string> GetRefreshedKeys()
        {
            return refreshedKeys;
        }

        public void SetRefreshedKeys(List<string> value)
        {
            refreshedKeys = value;
        }

        public List<string> GetCriticalKeys()
        {
            return criticalKeys;
        }

        public void SetCriticalKeys(List<string> value)
        {
            criticalKeys = value;
        }

        public List<string> GetIntervals()
        {
            return intervals;
        }

        public void SetIntervals(List<string> value)
        {
            intervals = value;
        }

        public string Icon
        {
            get
            {
                return icon;
            }
            set
            {
                icon = value;
            }
        }
    }
}
