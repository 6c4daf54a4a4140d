/*
 * Sets up HTTP.sys for the web dashboard. TrySetupHttps finds or creates the program's certificate
 * in the machine's personal store and binds it to a port, while SetupHttp only reserves the plain
 * HTTP URL. All store access goes through OpenStore, and the program's certificates are recognised
 * only by the FriendlyName value that AddCertificate sets before adding, so certificates added any
 * other way are invisible to lookup, removal and export. Binding runs netsh in a fixed order:
 * delete any old sslcert, add the new one, and reserve the https URL only if the add succeeded.
 * GetCertificateInfo and ExportCertificate log store errors and swallow them, whereas the setup,
 * import and reset paths let them throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Monitoring
{
    /// <summary>
    /// The dashboard's certificate: the program's own self-signed certificate in LocalMachine\My,
    /// known by its friendly name, bound to the web port for HTTP.sys with netsh. Where netsh
    /// can't run, setup fails and the caller serves plain HTTP.
    /// </summary>
    internal static class CertificateManager
    {
        /// <summary>
        /// Every lookup filters the store on this exact friendly name, so changing it leaves
        /// certificates that are already installed unfound.
        /// </summary>
        private const string FriendlyName = "DradaFen";

        /// <summary>
        /// Passed as the appid of every sslcert binding that netsh adds.
        /// </summary>
        private const string AppId = "{5c3d8d0e-6f3a-4a51-9d8e-2b7f1c0a4e91}";

        /// <summary>
        /// Given to netsh as the sddl of each URL reservation.
        /// </summary>
        private const string EveryoneSddl = "D:(A;;GX;;;WD)";

        /// <summary>
        /// Reuses the first certificate with the friendly name, so repeated starts don't pile up
        /// new certificates; a store that can't be opened for writing throws rather than returning
        /// false.
        /// </summary>
        public static bool TrySetupHttps(int port)
        {
            X509Certificate2 certificate;
            using (X509Store store = OpenStore(OpenFlags.ReadWrite))
            {
                // Only the first match is used; if several exist, the order in which the store
                // enumerates them decides which one.
                certificate = FindCertificate(store);
                if (certificate == null)
                {
                    // The store stays open while the new certificate is created, so the
                    // certificate is added in the same session.
                    certificate = CreateCertificate();
                    AddCertificate(store, certificate);
                }
            }
            // Binding runs after the store is closed; the certificate object still carries the
            // thumbprint that netsh needs.
            return Bind(certificate, port);
        }

        public static void SetupHttp(int port)
        {
            // No certificate is involved here; only the URL reservation is replaced.
            ReserveUrl("http://+:" + port + "/");
        }

        /// <summary>
        /// Returns empty strings and false both when no certificate is found and when the store
        /// can't be read. The expiry is NotAfter written as four-digit year, month and day joined
        /// by hyphens.
        /// </summary>
        public static (string subject, string thumbprint, string expires, bool installed) GetCertificateInfo()
        {
            try
            {
                using X509Store store = OpenStore(OpenFlags.ReadOnly);
                X509Certificate2 certificate = FindCertificate(store);
                if (certificate != null)
                {
                    return (certificate.Subject, certificate.Thumbprint, certificate.NotAfter.ToString("yyyy-MM-dd"), true);
                }
            }
            catch (Exception ex)
            {
                Logger.LogPrimary("[cert] " + ex.Message);
            }
            return ("", "", "", false);
        }

        public static byte[] ExportCertificate()
        {
            try
            {
                using X509Store store = OpenStore(OpenFlags.ReadOnly);
                // Exports only the public certificate (X509ContentType.Cert) and never the private
                // key; returns null when none is found.
                return FindCertificate(store)?.Export(X509ContentType.Cert);
            }
            catch (Exception ex)
            {
                Logger.LogPrimary("[cert] " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Replaces the program's certificate with the one in the PFX and binds it; a PFX that
        /// can't be read throws.
        /// </summary>
        public static bool ImportCertificate(byte[] pfx, string password, int port)
        {
            // The PFX is loaded before the store is touched, so an unreadable file or a wrong
            // password throws and leaves the current certificate in place. The key flags match
            // CreateCertificate's, so the private key persists in the machine key set.
            X509Certificate2 certificate = new X509Certificate2(pfx, password,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
            using (X509Store store = OpenStore(OpenFlags.ReadWrite))
            {
                // Every certificate with the friendly name is removed first, so FindCertificate
                // can only return the imported one afterwards.
                RemoveCertificates(store);
                AddCertificate(store, certificate);
            }
            // Unlike TrySetupHttps, the store has already changed when Bind runs, so a false
            // result leaves the imported certificate installed but unbound.
            return Bind(certificate, port);
        }

        /// <summary>
        /// Removes only the program's certificates and leaves netsh bindings and URL reservations
        /// as they are; the next TrySetupHttps then creates a fresh certificate.
        /// </summary>
        public static void ResetCertificate()
        {
            using X509Store store = OpenStore(OpenFlags.ReadWrite);
            RemoveCertificates(store);
        }

        /// <summary>
        /// The caller owns the returned store and must dispose it; opening it ReadWrite needs
        /// rights to the LocalMachine store.
        /// </summary>
        private static X509Store OpenStore(OpenFlags flags)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(flags);
            return store;
        }

        private static List<X509Certificate2> OwnCertificates(X509Store store)
        {
            // Matches on the friendly name alone; ToList takes a copy, so RemoveCertificates can
            // remove entries while it iterates.
            return store.Certificates.Cast<X509Certificate2>().Where(c => c.FriendlyName == FriendlyName).ToList();
        }

        private static X509Certificate2 FindCertificate(X509Store store)
        {
            return OwnCertificates(store).FirstOrDefault();
        }

        private static void AddCertificate(X509Store store, X509Certificate2 certificate)
        {
            // Setting the friendly name before Add is what lets OwnCertificates find this
            // certificate later.
            certificate.FriendlyName = FriendlyName;
            store.Add(certificate);
        }

        private static void RemoveCertificates(X509Store store)
        {
            foreach (X509Certificate2 certificate in OwnCertificates(store))
            {
                store.Remove(certificate);
            }
        }

        /// <summary>
        /// Builds a self-signed certificate with a 2048-bit RSA key and a SHA-256 signature. Its
        /// subject is CN= plus the machine name, and its alternative DNS names are localhost and
        /// the machine name. It is valid from one day before now until five years ahead, so a
        /// client whose clock runs up to a day behind still sees it as valid.
        /// </summary>
        private static X509Certificate2 CreateCertificate()
        {
            using RSA rsa = RSA.Create(2048);
            CertificateRequest request = new CertificateRequest("CN=" + Environment.MachineName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddDnsName(Environment.MachineName);
            request.CertificateExtensions.Add(names.Build());
            // The false argument marks the key usage extension as non-critical.
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
            // Exported and read back so that the private key is kept in the machine's key set.
            return new X509Certificate2(created.Export(X509ContentType.Pfx), (string)null,
                X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        }

        /// <summary>
        /// Binds the certificate to the port; true only when netsh added the binding.
        /// </summary>
        private static bool Bind(X509Certificate2 certificate, int port)
        {
            // Any binding already on the port is deleted first so the add doesn't meet it; the
            // result of the delete is ignored, so a port with no binding is fine.
            Netsh("http delete sslcert ipport=0.0.0.0:" + port);
            bool bound = Netsh("http add sslcert ipport=0.0.0.0:" + port + " certhash=" + certificate.Thumbprint + " appid=" + AppId) == 0;
            if (bound)
            {
                // The https reservation is made only once the certificate is bound.
                ReserveUrl("https://+:" + port + "/");
            }
            return bound;
        }

        private static void ReserveUrl(string prefix)
        {
            // Deleting and then adding replaces any earlier reservation for the same prefix;
            // neither exit code is read, so this method reports nothing back.
            Netsh("http delete urlacl url=" + prefix);
            Netsh("http add urlacl url=" + prefix + " sddl=" + EveryoneSddl);
        }

        /// <summary>
        /// Runs netsh and returns its exit code, or -1 when it can't be run.
        /// </summary>
        private static int Netsh(string arguments)
        {
            // Any exception from starting or reading the process is logged together with its
            // arguments and becomes -1.
            try
            {
                using Process process = Process.Start(new ProcessStartInfo("netsh", arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                });
                // Output is read to its end before waiting, so netsh can't block on a full output
                // pipe; the text is then discarded.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
            catch (Exception ex)
            {
                Logger.LogPrimary("[cert] netsh " + arguments + ": " + ex.Message);
                return -1;
            }
        }
    }
}
