namespace Monitoring
{
    /// <summary>
    /// HTTP serving is enabled by default on port 8080; SetPort accepts any int without checking
    /// its range.
    /// </summary>
    internal class HttpSettings
    {
        private int port = 8080;

        private bool enabled = true;

        public int GetPort()
        {
            return port;
        }

        public void SetPort(int value)
        {
            port = value;
        }

        public bool GetEnabled()
        {
            return enabled;
        }

        public void SetEnabled(bool value)
        {
            enabled = value;
        }
    }
}
