/*
 * Builds wmi.xml in the application base directory. Q pairs a query text with result objects, O
 * builds one object, and Write or WriteLocal wraps the queries in a Scope and saves them.
 */
using System.Xml.Linq;

namespace DradaFen.Tests
{
    /// <summary>
    /// Writes the wmi.xml that the System.Management stand-in answers from, with the scope paths
    /// and query texts built the way MonitorChecks builds them.
    /// </summary>
    internal static class WmiFile
    {
        public const string Host = "127.0.0.1";

        public static string Query(string className, string where = null)
        {
            return where == null ? Labels.cx() + className : Labels.cx() + className + Labels.cY() + where;
        }

        public static XElement Q(string text, params XElement[] objects)
        {
            return new XElement("Query", new XAttribute("Text", text), objects);
        }

        /// <summary>
        /// Arguments alternate attribute name and value; an odd count throws
        /// IndexOutOfRangeException on the missing value.
        /// </summary>
        public static XElement O(params object[] nameValuePairs)
        {
            var element = new XElement("Object");
            for (int i = 0; i < nameValuePairs.Length; i += 2)
                element.Add(new XAttribute((string)nameValuePairs[i], nameValuePairs[i + 1]));
            return element;
        }

        public static void Write(params XElement[] queries)
        {
            Save(new XElement("Scope", new XAttribute("Path", Labels.CP() + Host + Labels.cX()), queries));
        }

        public static void WriteLocal(params XElement[] queries)
        {
            Save(new XElement("Scope", queries));
        }

        private static void Save(XElement scope)
        {
            // Each call overwrites the whole file, so only the latest Write or WriteLocal queries
            // are present.
            new XDocument(new XElement("Wmi", scope)).Save(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmi.xml"));
        }

        public static XElement Disk(string drive, double freeGb, double totalGb = 100)
        {
            // Gigabytes become bytes at 2^30 each, truncated by the ulong cast: freeGb 20 gives
            // 21474836480.
            return Q(Query(Labels.DA(), Labels.Da() + drive + Labels.DB()),
                O(Labels.Db(), (ulong)(freeGb * 1073741824), Labels.DC(), (ulong)(totalGb * 1073741824)));
        }

        public static XElement Service(string name, string state)
        {
            return Q(Query(Labels.DO(), Labels.Do() + name + Labels.CY()), O(Labels.DP(), state));
        }
    }
}
