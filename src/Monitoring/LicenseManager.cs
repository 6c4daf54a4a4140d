/*
 * Verifies and manages a signed license stored as a text file under the roaming application-data
 * folder. A hardware id is built from two WMI queries and hashed with SHA-256. License text is
 * checked against an RSA public key whose DER form is walked by hand with BlobReader, ReadByte and
 * ReadLength. ParseLicense is the one gate that LoadLicense, ActivateLicense, StartTrial and
 * RequestLicenseInfo all pass raw text through, and it returns null on any failure. Activation and
 * the server check post a fresh GUID and accept a reply only if it echoes that GUID; the raw reply
 * is then saved, so every later load verifies the signature again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Monitoring
{
    // ==================== 许可证验证模块 ====================

    internal static class LicenseManager
    {
        /// <summary>
        /// Cursor over a DER byte array; it is passed by ref so each read advances the caller's
        /// Position.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct BlobReader
        {
            public byte[] Data;

            public int Position;
        }

        /// <summary>
        /// Recomputed on every access; the folder name Labels.e() is also the value a license's B()
        /// must match.
        /// </summary>
        private static string LicenseFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Labels.e(), Labels.F());

        private static byte ReadByte(ref BlobReader reader)
        {
            // Used only to step past tag bytes, whose values are never checked; reading past the
            // end throws, and ParseLicense turns that into null.
            return reader.Data[reader.Position++];
        }

        private static int ReadLength(ref BlobReader reader)
        {
            int num = reader.Data[reader.Position++];
            if (num < 128)
            {
                return num;
            }

            // Long form: the low seven bits count the big-endian length bytes that follow, e.g.
            // 0x82 0x01 0x0F means 2 bytes and a length of 0x010F = 271.
            int num2 = num & 0x7F;
            int num3 = 0;
            for (int i = 0; i < num2; i++)
            {
                num3 = (num3 << 8) | reader.Data[reader.Position++];
            }

            return num3;
        }

        // 公钥
        private static readonly string PublicKeyPem = Labels.Gd();

        /// <summary>
        /// 计算硬件标识
        /// </summary>
        public static string ComputeHardwareId()
        {
            // Parts follow WMI enumeration order, so the id stays the same only while both queries
            // return the same items in the same order.
            List<string> parts = new List<string>();
            try
            {
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(Labels.fb());
                foreach (ManagementObject item in searcher.Get())
                {
                    parts.Add(Labels.fC() + item[Labels.fc()]?.ToString());
                }
            }
            catch
            {
                // A failing query adds one fallback part after any parts it had already added, so
                // an id is still produced.
                parts.Add(Labels.fD());
            }

            try
            {
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher(Labels.fd());
                foreach (ManagementObject item in searcher.Get())
                {
                    parts.Add(Labels.fE() + item[Labels.fe()]?.ToString());
                }
            }
            catch
            {
                parts.Add(Labels.fF());
            }

            // CheckLicenseStatus and ActivateLicense compare this lowercase string with the
            // license's a() using exact, case-sensitive equality.
            return BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(string.Join(Labels.ff(), parts)))).Replace(Labels.fG(), Labels.b()).ToLower();
        }

        private static RSACryptoServiceProvider CreatePublicKey()
        {
            // After the replacements the text must be valid Base64, or FromBase64String throws and
            // ParseLicense returns null.
            byte[] array = Convert.FromBase64String(PublicKeyPem.Replace(Labels.cS(), Labels.b()).Replace(Labels.CR(), Labels.b()).Replace(Labels.y(), Labels.b()));
            BlobReader reader = new BlobReader
            {
                Data = array,
                Position = 0
            };
            // Expects a SubjectPublicKeyInfo layout in fixed order: outer SEQUENCE, then the
            // algorithm SEQUENCE, whose content is skipped whole by its length.
            ReadByte(ref reader);
            ReadLength(ref reader);
            ReadByte(ref reader);
            int num = ReadLength(ref reader);
            reader.Position += num;
            // BIT STRING header, then its unused-bits byte, skipped by the bare Position++.
            ReadByte(ref reader);
            ReadLength(ref reader);
            reader.Position++;
            ReadByte(ref reader);
            ReadLength(ref reader);
            ReadByte(ref reader);
            int num2 = ReadLength(ref reader);
            // DER pads a positive INTEGER whose top bit is set with a leading 0x00, and
            // RSAParameters wants unsigned bytes, so 257 encoded bytes become a 256-byte modulus.
            if (reader.Data[reader.Position] == 0)
            {
                reader.Position++;
                num2--;
            }

            byte[] modulus = reader.Data.Skip(reader.Position).Take(num2).ToArray();
            reader.Position += num2;
            ReadByte(ref reader);
            int num3 = ReadLength(ref reader);
            byte[] exponent = reader.Data.Skip(reader.Position).Take(num3).ToArray();
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(new RSAParameters
            {
                Modulus = modulus,
                Exponent = exponent
            });
            return rsa;
        }

        /// <summary>
        /// 解析签名后的消息
        /// </summary>
        public static LicenseInfo ParseLicense(string message)
        {
            try
            {
                // A non-null result under Labels.fg() replaces the whole message after the
                // substitutions, so a wrapped reply and a bare one take the same path.
                string text = LicenseTextParser.A(message, Labels.fg());
                if (text != null)
                {
                    message = text.Replace(Labels.CQ(), Labels.Cp()).Replace(Labels.CP(), Labels.Co());
                }

                string text2 = LicenseTextParser.A(message);
                if (text2 != null)
                {
                    text2 = text2.Replace(Labels.CQ(), Labels.Cp()).Replace(Labels.CP(), Labels.Co());
                }

                // Both the signed body and the Base64 signature are required; if either is
                // missing, null is returned before any key is built.
                string value = LicenseTextParser.A(message, Labels.fH());
                if (text2 == null || value == null)
                {
                    return null;
                }

                byte[] signature = Convert.FromBase64String(value);
                byte[] bytes = Encoding.UTF8.GetBytes(text2);
                // The signature covers the UTF-8 bytes of text2 as substituted above, so changing
                // those substitutions changes the bytes that must verify.
                if (!CreatePublicKey().VerifyData(bytes, CryptoConfig.MapNameToOID(Labels.fh()), signature))
                {
                    return null;
                }

                // The substitutions run again in reverse order, and fields are read only from this
                // verified text, never from the outer message.
                text2 = text2.Replace(Labels.CP(), Labels.Co()).Replace(Labels.CQ(), Labels.Cp());
                LicenseInfo license = new LicenseInfo();
                license.A(LicenseTextParser.A(text2, Labels.fI()));
                license.a(LicenseTextParser.A(text2, Labels.fi()));
                license.B(LicenseTextParser.A(text2, Labels.fJ()));
                license.b(LicenseTextParser.A(text2, Labels.fj()));
                license.C(LicenseTextParser.A(text2, Labels.fK()));
                license.c(LicenseTextParser.A(text2, Labels.fk()));
                license.D(LicenseTextParser.A(text2, Labels.fL()));
                license.A(LicenseTextParser.a(text2, Labels.fl()));
                // A null from LicenseTextParser.B falls back to 5.
                license.A(LicenseTextParser.B(text2, Labels.fM()) ?? 5);
                return license;
            }
            catch
            {
                // Bad Base64, a malformed key and a bad signature all end as null.
                return null;
            }
        }

        /// <summary>
        /// 保存许可证
        /// </summary>
        public static void SaveLicense(string content)
        {
            string directoryName = Path.GetDirectoryName(LicenseFilePath);
            if (!Directory.Exists(directoryName))
            {
                Directory.CreateDirectory(directoryName);
            }

            // Content is stored exactly as received; ComputeLicenseFileHash later hashes these
            // bytes, including any preamble that Encoding.UTF8 writes.
            File.WriteAllText(LicenseFilePath, content, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// 读取本地许可证
        /// </summary>
        public static LicenseInfo LoadLicense()
        {
            try
            {
                // A missing, unreadable or unverifiable file all give null, so callers cannot tell
                // them apart.
                return File.Exists(LicenseFilePath) ? ParseLicense(File.ReadAllText(LicenseFilePath)) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 获取许可证文件哈希
        /// </summary>
        private static string ComputeLicenseFileHash()
        {
            try
            {
                byte[] value = File.ReadAllBytes(LicenseFilePath);
                return BitConverter.ToString(SHA256.Create().ComputeHash(value)).Replace(Labels.fG(), Labels.b()).ToLower();
            }
            catch
            {
                // StartTrial sends this value unchanged when the file cannot be read.
                return Labels.b();
            }
        }

        /// <summary>
        /// 发送POST请求
        /// </summary>
        private static string PostJson(string url, string body)
        {
            using WebClient webClient = new WebClient();
            webClient.Headers[HttpRequestHeader.ContentType] = Labels.fm();
            // UploadString throws WebException on a failed connection or an error status, which
            // StartTrial inspects.
            return webClient.UploadString(url, body);
        }

        /// <summary>
        /// 本地验证许可证
        /// </summary>
        public static (bool IsValid, string Message) CheckLicenseStatus()
        {
            // The first failing check returns: license loads and verifies, B() matches Labels.e()
            // ignoring case, a() matches this machine, D() parses, and the date is not yet past.
            LicenseInfo license = LoadLicense();
            if (license == null)
            {
                return (IsValid: false, Labels.fN());
            }

            if (!string.Equals(license.B(), Labels.e(), StringComparison.OrdinalIgnoreCase))
            {
                return (IsValid: false, Labels.fn());
            }

            if (license.a() != ComputeHardwareId())
            {
                return (IsValid: false, Labels.fO());
            }

            if (!DateTime.TryParse(license.D(), out var result))
            {
                return (IsValid: false, Labels.fo());
            }

            DateTime utcNow = DateTime.UtcNow;
            if (utcNow > result)
            {
                return (IsValid: false, Labels.fP());
            }

            // The cast truncates, so 3.9 days gives 3 and the short-notice message, while 4.2
            // gives 4 and Labels.fR(); with num 2 the message inserts 5 and then 2.
            int num = (int)(result - utcNow).TotalDays;
            if (num <= 3)
            {
                return (IsValid: true, $"{Labels.fp()}{7 - num}{Labels.fQ()}{num}{Labels.fq()}");
            }

            return (IsValid: true, Labels.fR());
        }

        /// <summary>
        /// 激活License
        /// </summary>
        public static (bool Success, string Message) ActivateLicense(string licenseKey)
        {
            string value = ComputeHardwareId();
            string text = Guid.NewGuid().ToString(Labels.fr());
            // The key is upper-cased outside the try, so a null licenseKey throws to the caller
            // instead of returning a result.
            string payload = LicenseTextParser.A(new Dictionary<string, string>
            {
                { Labels.fI(), licenseKey.ToUpper() },
                { Labels.fi(), value },
                { Labels.fS(), Environment.MachineName },
                { Labels.fk(), text }
            });
            try
            {
                string response = PostJson(Labels.fs(), payload);
                LicenseInfo license = ParseLicense(response);
                if (license == null)
                {
                    return (Success: false, Labels.fT());
                }

                // The reply must echo this request's GUID, so a signed reply from an earlier
                // request is rejected.
                if (license.c() != text)
                {
                    return (Success: false, Labels.ft());
                }

                if (license.a() != value)
                {
                    return (Success: false, Labels.fU());
                }

                if (!string.Equals(license.B(), Labels.e(), StringComparison.OrdinalIgnoreCase))
                {
                    return (Success: false, Labels.fn());
                }

                // The raw response is saved, not the extracted fields, so LoadLicense checks the
                // signature again on every read.
                SaveLicense(response);
                return (Success: true, Labels.fu() + license.b());
            }
            catch (Exception ex)
            {
                // Both the outer and the inner message are searched; Labels.fV() is tested before
                // Labels.fW(), and anything else gets Labels.fX().
                if (ex.Message.Contains(Labels.fV()) || ex.InnerException?.Message.Contains(Labels.fV()) == true)
                {
                    return (Success: false, Labels.fv());
                }

                if (ex.Message.Contains(Labels.fW()) || ex.InnerException?.Message.Contains(Labels.fW()) == true)
                {
                    return (Success: false, Labels.fw());
                }

                return (Success: false, Labels.fX());
            }
        }

        /// <summary>
        /// 验证License
        /// </summary>
        public static (bool IsValid, string Message) StartTrial(string licenseKey)
        {
            string value = ComputeHardwareId();
            string text = Guid.NewGuid().ToString(Labels.fr());
            string payload = LicenseTextParser.A(new Dictionary<string, string>
            {
                { Labels.fI(), licenseKey.ToUpper() },
                { Labels.fi(), value },
                { Labels.fx(), ComputeLicenseFileHash() },
                { Labels.fk(), text }
            });
            try
            {
                string text2 = PostJson(Labels.fY(), payload);
                LicenseInfo license = ParseLicense(text2);
                // The reply is saved only when it verifies and echoes this call's GUID.
                if (license != null && license.c() == text)
                {
                    SaveLicense(text2);
                    return (IsValid: true, Labels.fZ());
                }

                return (IsValid: false, Labels.fy());
            }
            catch (WebException ex)
            {
                // With no response attached the status is null, so only an explicit 403 refuses;
                // any other WebException returns true with Labels.DT().
                int? num = (int?)((HttpWebResponse)ex.Response)?.StatusCode;
                if (num == 403)
                {
                    return (IsValid: false, Labels.fz());
                }

                return (IsValid: true, Labels.DT());
            }
        }

        /// <summary>
        /// 综合验证（先本地，本地失败再联网）
        /// </summary>
        public static (bool IsValid, string Message) ValidateLicense(string licenseKey)
        {
            // The network is contacted only when the local check fails.
            if (!CheckLicenseStatus().IsValid)
            {
                var (isValid, message) = StartTrial(licenseKey);
                // Labels.DT() marks StartTrial's WebException path, which becomes a failure here
                // even though its flag is true.
                if (message == Labels.DT())
                {
                    return (IsValid: false, Labels.GA());
                }

                if (!isValid)
                {
                    return (IsValid: isValid, message);
                }
            }

            // The license is reloaded because StartTrial may have just saved a new file; this
            // check reads the date in b(), not the D() date used by CheckLicenseStatus.
            LicenseInfo license = LoadLicense();
            if (license != null)
            {
                if (!DateTime.TryParse(license.b(), out var result))
                {
                    return (IsValid: false, Labels.Ga());
                }

                // For example, 10.5 days ahead truncates to 10 and gives the countdown message,
                // and 20 days gives Labels.Gc(); if no license loads, these checks are skipped.
                int num = (int)(result - DateTime.UtcNow).TotalDays;
                if (num < 0)
                {
                    return (IsValid: false, Labels.GB());
                }

                if (num <= 14)
                {
                    return (IsValid: true, $"{Labels.Gb()}{num}{Labels.GC()}");
                }
            }

            return (IsValid: true, Labels.Gc());
        }

        /// <summary>
        /// 试用授权
        /// </summary>
        public static (bool Success, LicenseInfo License, string Message) RequestLicenseInfo()
        {
            string value = ComputeHardwareId();
            string text = Guid.NewGuid().ToString(Labels.fr());
            string payload = LicenseTextParser.A(new Dictionary<string, string>
            {
                { Labels.fi(), value },
                { Labels.fS(), Environment.MachineName },
                { Labels.fk(), text },
                { Labels.fJ(), Labels.e() }
            });
            // This call is outside any try, so network errors reach the caller; nothing is saved
            // here.
            string text2 = PostJson(Labels.GD(), payload);
            string text3 = LicenseTextParser.A(text2, Labels.fg());
            if (text3 != null)
            {
                text3 = text3.Replace(Labels.CQ(), Labels.Cp()).Replace(Labels.CP(), Labels.Co());
            }

            // The unwrapped text, or the raw reply, is also returned as the message.
            LicenseInfo l = ParseLicense(text3 ?? text2);
            return (Success: l != null, l, text3 ?? text2);
        }
    }
}
