/*
 * Describes one monitored server and its monitors in the JSON shape used for configuration. Each
 * JsonPropertyName fixes its key, so the key does not depend on the serializer's naming policy. A
 * server owns a list of MonCfg entries and its own list of alert addresses. Thresholds and
 * intervals are kept as strings and are not parsed here.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DradaFen
{
    internal class MonCfg
    {
        [JsonPropertyName("monitorInterval")]
        public string? MonitorInterval
        {
            get;
            set;
        }

        /// <summary>
        /// Type defaults to Labels.cG(). The nullable fields below stay null when their key is
        /// absent from the JSON.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type
        {
            get;
            set;
        } = Labels.cG();


        [JsonPropertyName("drive")]
        public string? Drive
        {
            get;
            set;
        }

        [JsonPropertyName("threshGB")]
        public string? ThreshGB
        {
            get;
            set;
        }

        [JsonPropertyName("threshPct")]
        public string? ThreshPct
        {
            get;
            set;
        }

        [JsonPropertyName("serviceName")]
        public string? ServiceName
        {
            get;
            set;
        }

        [JsonPropertyName("processName")]
        public string? ProcessName
        {
            get;
            set;
        }
    }

    internal class SrvConfig
    {
        [JsonPropertyName("name")]
        public string Name
        {
            get;
            set;
        } = Labels.b();


        [JsonPropertyName("ip")]
        public string IP
        {
            get;
            set;
        } = Labels.b();


        /// <summary>
        /// Enabled defaults to true, so a server read from JSON without an enabled key is on.
        /// EmailEnabled defaults to false.
        /// </summary>
        [JsonPropertyName("enabled")]
        public bool Enabled
        {
            get;
            set;
        } = true;


        [JsonPropertyName("emailEnabled")]
        public bool EmailEnabled
        {
            get;
            set;
        }

        [JsonPropertyName("alertInterval")]
        public string? AlertInterval
        {
            get;
            set;
        }

        [JsonPropertyName("icon")]
        public string? Icon
        {
            get;
            set;
        }

        [JsonPropertyName("monitors")]
        public List<MonCfg> Monitors
        {
            get;
            set;
        } = new List<MonCfg>();


        [JsonPropertyName("emails")]
        public List<string> Emails
        {
            get;
            set;
        } = new List<string>();

    }
}
