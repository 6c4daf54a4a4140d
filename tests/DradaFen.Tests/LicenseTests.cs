/*
 * Covers a missing licence file, refusal of a message signed by an unknown key, the JSON readers
 * and the body rebuild, and log trimming at startup.
 */
using System.Security.Cryptography;
using System.Text;
using Monitoring;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DradaFen.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void NoLicenseFileIsInvalid()
        {
            // Relies on the machine having no licence file at the path built from Labels.e() and
            // Labels.F() under ApplicationData; the test fails outright if one exists.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Labels.e(), Labels.F());
            Assert.False(File.Exists(file));
            Assert.False(LicenseManager.CheckLicenseStatus().IsValid);
            Assert.Null(LicenseManager.LoadLicense());
        }

        [Fact]
        public void MessageSignedByAnotherKeyIsRefused()
        {
            // body is compact, with its members in order, so it equals what A(message) rebuilds
            // after dropping the Labels.fH() member; it is signed with a freshly generated RSA
            // key, so ParseLicense must return null.
            string body = "{\"" + Labels.fI() + "\":\"KEY-1\",\"" + Labels.fJ() + "\":\"" + Labels.e() + "\",\"" + Labels.fM() + "\":50}";
            using RSA rsa = RSA.Create();
            byte[] signature = rsa.SignData(Encoding.UTF8.GetBytes(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Adds the signature member by swapping the closing brace for a comma, the member and
            // a new brace.
            string message = body.TrimEnd('}') + ",\"" + Labels.fH() + "\":\"" + Convert.ToBase64String(signature) + "\"}";

            Assert.Equal(body, LicenseTextParser.A(message));
            Assert.Null(LicenseManager.ParseLicense(message));
        }

        [Fact]
        public void ParserReadsMembersAndBuildsPayload()
        {
            // One object holds each kind the readers tell apart: a string, true, false, an integer
            // and a number written as a string.
            string json = "{\"key\":\"K+1\",\"on\":true,\"off\":false,\"max\":12,\"text\":\"7\",\"" + Labels.fH() + "\":\"c2ln\"}";
            Assert.Equal("K+1", LicenseTextParser.A(json, "key"));
            Assert.Null(LicenseTextParser.A(json, "missing"));
            Assert.Null(LicenseTextParser.A(json, "max"));
            Assert.True(LicenseTextParser.a(json, "on"));
            Assert.False(LicenseTextParser.a(json, "off"));
            Assert.False(LicenseTextParser.a(json, "missing"));
            Assert.Equal(12, LicenseTextParser.B(json, "max"));
            Assert.Null(LicenseTextParser.B(json, "missing"));
            Assert.Null(LicenseTextParser.B(json, "text"));
            // The rebuilt text keeps member order and the plain + and drops only the Labels.fH()
            // member.
            Assert.Equal("{\"key\":\"K+1\",\"on\":true,\"off\":false,\"max\":12,\"text\":\"7\"}", LicenseTextParser.A(json));
            Assert.Null(LicenseTextParser.A("not json"));
            Assert.Null(LicenseTextParser.A("not json", "key"));

            // Round-trips a payload that includes a quote through the serializer and the string
            // reader.
            string payload = LicenseTextParser.A(new Dictionary<string, string> { { "a", "1" }, { "b", "x\"y" } });
            Assert.Equal("1", LicenseTextParser.A(payload, "a"));
            Assert.Equal("x\"y", LicenseTextParser.A(payload, "b"));
        }

        [Fact]
        public void LogOverFiveMebibytesKeepsLastFiveHundredLines()
        {
            string dir = TestFiles.NewFolder();
            string log = Path.Combine(dir, "monitor.log");
            File.WriteAllLines(log, Enumerable.Range(0, 60000).Select(i => i + new string('x', 90)));
            File.WriteAllText(Path.Combine(dir, "weblog.log"), "short\n");

            Logger.InitializePaths(dir);

            string[] lines = File.ReadAllLines(log);
            Assert.Equal(500, lines.Length);
            Assert.StartsWith("59500x", lines[0]);
            Assert.StartsWith("59999x", lines[499]);
            Assert.Equal("short", File.ReadAllText(Path.Combine(dir, "weblog.log")).Trim());
        }
    }
}
