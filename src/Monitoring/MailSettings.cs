/*
 * Holds one set of SMTP values, fixed at construction, each returned unchanged by its getter. The
 * tests build one with mode "None", an empty user and an empty password to reach a local server
 * without login.
 */
namespace Monitoring
{
    /// <summary>
    /// The SMTP settings one send uses: mode, server, port, sender, login user and password.
    /// </summary>
    internal class MailSettings
    {
        private readonly string mode;

        private readonly string server;

        private readonly int port;

        private readonly string from;

        private readonly string user;

        private readonly string password;

        /// <summary>
        /// Arguments are stored as given, with no check for null, empty text or a port out of
        /// range.
        /// </summary>
        public MailSettings(string mode, string server, int port, string from, string user, string password)
        {
            this.mode = mode;
            this.server = server;
            this.port = port;
            this.from = from;
            this.user = user;
            this.password = password;
        }

        public string GetMode()
        {
            return mode;
        }

        public string GetServer()
        {
            return server;
        }

        public int GetPort()
        {
            return port;
        }

        public string GetFrom()
        {
            return from;
        }

        public string GetUser()
        {
            return user;
        }

        public string GetPassword()
        {
            return password;
        }
    }
}
