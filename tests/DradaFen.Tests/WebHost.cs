/*
 * Hosts the server's request loop on a live listener for tests. The constructor starts the
 * listener and the loop, Send issues blocking requests through Client, and Dispose stops both
 * ends.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Monitoring;

namespace DradaFen.Tests
{
    /// <summary>
    /// Serves Startup.ServeLoop on an HttpListener at 127.0.0.1 and a free port, as Main does,
    /// with the settings and servers files in a folder of the test's own.
    /// </summary>
    internal sealed class WebHost : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public readonly string Dir = TestFiles.NewFolder();

        public readonly ResultCache Stats = new ResultCache();

        public readonly HttpClient Client = new HttpClient();

        public string SettingsPath => Path.Combine(Dir, "AIT_Config.json");

        public string ServersPath => Path.Combine(Dir, "AIT_Srv.json");

        public WebHost()
        {
            // Binding port 0 lets the OS pick a free port, and the probe is stopped at once so the
            // listener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Client.BaseAddress = new Uri("http://127.0.0.1:" + port + "/");
            // ServeLoop is private, so reflection finds it; if its name changes, GetMethod returns
            // null and Invoke throws on the thread.
            var serveLoop = typeof(Startup).GetMethod("ServeLoop", BindingFlags.NonPublic | BindingFlags.Static);
            // IsBackground keeps the loop thread from holding the test process open after the run.
            new Thread(() => serveLoop.Invoke(null, new object[] { listener, Stats, SettingsPath, ServersPath, 60 })) { IsBackground = true }.Start();
        }

        /// <summary>
        /// A string body selects this overload. Here user is a name:password pair sent as Basic
        /// credentials, so Send(method, path, body, "name:pw") authenticates rather than naming a
        /// file.
        /// </summary>
        public HttpResponseMessage Send(string method, string path, string body = null, string user = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), path);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8);
            if (user != null) request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user)));
            return Client.SendAsync(request).Result;
        }

        public HttpResponseMessage Send(string method, string path, byte[] body, string fileName = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), path) { Content = new ByteArrayContent(body) };
            // The byte overload sends raw content, with the upload's file name in X-File-Name when
            // one is given.
            if (fileName != null) request.Headers.Add("X-File-Name", fileName);
            return Client.SendAsync(request).Result;
        }

        public string Text(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        public byte[] Bytes(HttpResponseMessage response) => response.Content.ReadAsByteArrayAsync().Result;

        public void Dispose()
        {
            listener.Stop();
            Client.Dispose();
        }
    }
}
