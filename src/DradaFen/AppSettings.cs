/*
 * Plain settings containers for default alert addresses, access security and SMTP delivery, all
 * nested under AppSettings. An initializer creates every nested object and list, so a new
 * AppSettings has no null Security, Smtp or list members. ReportBuilder.ExportConfigJson
 * serializes an instance with camelCase names.
 */
using System.Collections.Generic;

namespace DradaFen
{
    internal class SecuritySettings
    {
        /// <summary>
        /// Defaults to false. AllowedIPs keeps its entries whether or not this flag is set.
        /// </summary>
        public bool WhitelistEnabled
        {
            get;
            set;
        }

        public string DashUsername
        {
            get;
            set;
        } = Labels.b();


        public string DashPassword
        {
            get;
            set;
        } = Labels.b();


        public string SettingsUsername
        {
            get;
            set;
        } = Labels.b();


        public string SettingsPassword
        {
            get;
            set;
        } = Labels.b();


        public List<string> AllowedIPs
        {
            get;
            set;
        } = new List<string>();

    }

    internal class SmtpSettings
    {
        public string Server
        {
            get;
            set;
        } = Labels.b();


        /// <summary>
        /// Defaults to 25, and Mode defaults to Labels.h(). Nothing checks the port's range.
        /// </summary>
        public int Port
        {
            get;
            set;
        } = 25;


        public string Mode
        {
            get;
            set;
        } = Labels.h();


        public string From
        {
            get;
            set;
        } = Labels.b();


        public string User
        {
            get;
            set;
        } = Labels.b();


        public string Pass
        {
            get;
            set;
        } = Labels.b();

    }

    internal class AppSettings
    {
        public List<string> DefaultEmails
        {
            get;
            set;
        } = new List<string>();


        public SecuritySettings Security
        {
            get;
            set;
        } = new SecuritySettings();


        public SmtpSettings Smtp
        {
            get;
            set;
        } = new SmtpSettings();

    }
}
