/*
 * The listener starts in the constructor, and a background thread accepts clients, serving each
 * one on a background thread of its own. Every DATA block is parsed with MimeKit and added to a
 * shared list under a lock, and Messages hands out a copy of it. Dispose stops the listener, which
 * ends the accept loop through the exception it then raises.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeKit;

namespace DradaFen.Tests
{
    /// <summary>
    /// A small SMTP server for the tests on 127.0.0.1 and a free port: it takes every message,
    /// with no TLS and no login, and keeps it.
    /// </summary>
    internal sealed class SmtpTestServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Port reads the one chosen, which is valid after
        /// Start.
        /// </summary>
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        private readonly List<MimeMessage> messages = new List<MimeMessage>();

        public SmtpTestServer()
        {
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public List<MimeMessage> Messages
        {
            // Returns a snapshot, so a test can enumerate it while later messages are still
            // arriving.
            get { lock (messages) return messages.ToList(); }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    // AcceptTcpClient throws once Stop is called; both catches let the thread end
                    // quietly.
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true })
            {
                // Every command other than EHLO, DATA and QUIT is answered with 250, so MAIL FROM
                // and RCPT TO are accepted whatever they say, and recipients are known only from
                // the message headers.
                writer.WriteLine("220 localhost test SMTP");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string verb = line.Split(' ')[0].ToUpperInvariant();
                    // EHLO advertises only 8BITMIME, so a client sees no STARTTLS or AUTH and
                    // sends in plain text without login.
                    if (verb == "EHLO") writer.Write("250-localhost\r\n250 8BITMIME\r\n");
                    else if (verb == "DATA")
                    {
                        writer.WriteLine("354 end with .");
                        var data = new StringBuilder();
                        // Reads up to the lone dot and removes the leading dot that dot-stuffing
                        // adds, rebuilding the lines with CRLF ends.
                        while ((line = reader.ReadLine()) != null && line != ".")
                            data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                        using (var raw = new MemoryStream(Encoding.UTF8.GetBytes(data.ToString())))
                        {
                            // The collected text is parsed from its UTF-8 bytes into a
                            // MimeMessage.
                            var message = MimeMessage.Load(raw);
                            lock (messages) messages.Add(message);
                        }
                        writer.WriteLine("250 kept");
                    }
                    else if (verb == "QUIT") { writer.WriteLine("221 bye"); return; }
                    else writer.WriteLine("250 ok");
                }
            }
        }

        public void Dispose()
        {
            // Stopping the listener ends the accept loop; connections already being served carry
            // on until their client quits or closes.
            listener.Stop();
        }
    }
}
