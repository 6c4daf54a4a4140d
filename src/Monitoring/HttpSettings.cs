namespace Monitoring
{
    /// <summary>
    /// HTTPS is enabled by default, on port 8080; SetPort accepts any int without checking
    /// its range.
    /// </summary>
    internal class HttpSettings
    {
        private int port = 8080;

        private bool httpsEnabled = true;

        public int GetPort()
        {
            return port;
        }

        public void SetPort(int value)
        {
            port = value;
        }

        public bool GetHttpsEnabled()
        {
            return httpsEnabled;
        }

        public void SetHttpsEnabled(bool value)
        {
            httpsEnabled = value;
        }
    }
}
