using System;
using System.Collections.Generic;

namespace Monitoring
{
    /// <summary>
    /// Holds one server's report state. The list setters store the caller's list by reference, so
    /// later changes to that list show in the entry.
    /// </summary>
    internal class HealthEntry
    {
        private string title = Labels.b();


        private string host = Labels.b();


        /// <summary>
        /// Description, Owner and Url default to null, unlike the string fields, which default to
        /// Labels.b(). Callers check them with IsNullOrEmpty.
        /// </summary>
        private string description;



        private DateTime lastChecked;

        /// <summary>
        /// A new entry starts with the Labels.cV() kind, so it is counted and sorted with that
        /// group until SetKind changes it.
        /// </summary>
        private string kind = Labels.cV();


        private List<CheckResult> children = new List<CheckResult>();


        private List<string> tags = new List<string>();


        private bool isEnabled;

        private List<string> aliases = new List<string>();


        private string owner;

        private string detail = Labels.b();


        private List<string> warnings = new List<string>();


        private List<string> errors = new List<string>();


        /// <summary>
        /// Notes are read by index alongside children, so keep both lists in the same order.
        /// </summary>
        private List<string> notes = new List<string>();


        private string url;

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

        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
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

        public string GetKind()
        {
            return kind;
        }

        public void SetKind(string value)
        {
            kind = value;
        }

        public List<CheckResult> GetChildren()
        {
            return children;
        }

        public void SetChildren(List<CheckResult> value)
        {
            children = value;
        }

        public List<string> GetTags()
        {
            return tags;
        }

        public void SetTags(List<string> value)
        {
            tags = value;
        }

        public bool GetIsEnabled()
        {
            return isEnabled;
        }

        public void SetIsEnabled(bool value)
        {
            isEnabled = value;
        }

        public List<string> GetAliases()
        {
            return aliases;
        }

        public void SetAliases(List<string> value)
        {
            aliases = value;
        }

        public string Owner
        {
            get
            {
                return owner;
            }
            set
            {
                owner = value;
            }
        }
        public string GetDetail()
        {
            return detail;
        }

        public void SetDetail(string value)
        {
            detail = value;
        }

        public List<string> GetWarnings()
        {
            return warnings;
        }

        public void SetWarnings(List<string> value)
        {
            warnings = value;
        }

        public List<string> GetErrors()
        {
            return errors;
        }

        public void SetErrors(List<string> value)
        {
            errors = value;
        }

        public List<string> GetNotes()
        {
            return notes;
        }

        public void SetNotes(List<string> value)
        {
            notes = value;
        }

        public string Url
        {
            get
            {
                return url;
            }
            set
            {
                url = value;
            }
        }
    }
}
