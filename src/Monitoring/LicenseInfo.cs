/*
 * Holds one licence message's values in private fields, set through one-letter setters; the
 * overloads of A are told apart by argument type (string key, bool flag, int server limit). A
 * setter and a getter that share a letter address the same field, so b(string) and b() both use
 * the expiry.
 */
namespace Monitoring
{
    /// <summary>
    /// The fields of a verified licence message, as LicenseManager.ParseLicense fills them.
    /// </summary>
    internal class LicenseInfo
    {
        private string key;

        private string hardwareId;

        private string product;

        private string expiry;

        private string holder;

        private string nonce;

        private string tokenExpiry;

        private bool flag;

        private int maxServers;

        /// <summary>
        /// A(string) stores the key that GetKey returns; nothing is checked, so null or empty text
        /// is kept as given.
        /// </summary>
        public void A(string value)
        {
            key = value;
        }

        public void a(string value)
        {
            hardwareId = value;
        }

        public void B(string value)
        {
            product = value;
        }

        public void b(string value)
        {
            expiry = value;
        }

        public void C(string value)
        {
            holder = value;
        }

        public void c(string value)
        {
            nonce = value;
        }

        public void D(string value)
        {
            tokenExpiry = value;
        }

        public void A(bool value)
        {
            flag = value;
        }

        /// <summary>
        /// A(int) sets the value that GetMaxServers returns, with no range check; a negative or
        /// zero limit is stored unchanged.
        /// </summary>
        public void A(int value)
        {
            maxServers = value;
        }

        public string GetKey()
        {
            return key;
        }

        public string a()
        {
            return hardwareId;
        }

        public string B()
        {
            return product;
        }

        public string b()
        {
            return expiry;
        }

        public string c()
        {
            return nonce;
        }

        public string D()
        {
            return tokenExpiry;
        }

        public int GetMaxServers()
        {
            return maxServers;
        }
    }
}
