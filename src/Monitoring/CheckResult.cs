namespace Monitoring
{
    /// <summary>
    /// The outcome of one monitor: its name, the message shown for it and its severity.
    /// </summary>
    internal class CheckResult
    {
        private readonly string name;

        private readonly string message;

        private readonly string severity;

        public CheckResult(string name, string message, string severity)
        {
            this.name = name;
            this.message = message;
            this.severity = severity;
        }

        public string GetName()
        {
            return name;
        }

        public string GetMessage()
        {
            return message;
        }

        public string GetSeverity()
        {
            return severity;
        }
    }
}
