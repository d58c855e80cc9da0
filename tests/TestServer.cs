using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The server keeps static state and reads the current folder: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velbezo.Tests
{
    // A temporary current folder with an httpd-config.xml, served as Service.OnStart does.
    public sealed class TestServer : IDisposable
    {
        public readonly string Dir;
        public readonly string Root;
        public readonly int Port;
        /// <summary>
        /// The config the tests edit; the server sees it only when WriteConfig or Start writes it.
        /// </summary>
        public readonly SystemData Data = new SystemData();
        /// <summary>
        /// Captured at construction so Dispose can restore the process-wide current folder and TZ
        /// after the test.
        /// </summary>
        readonly string previousDir = Environment.CurrentDirectory;
        readonly string previousZone = Environment.GetEnvironmentVariable("TZ");
        Core core;

        public TestServer()
        {
            // The "N" format gives 32 hex digits without dashes, so each test gets its own folder.
            Dir = Path.Combine(Path.GetTempPath(), "velbezo-" + Guid.NewGuid().ToString("N"));
            Root = Path.Combine(Dir, "www");
            Directory.CreateDirectory(Root);
            Port = FreePort();
            // This root folder is FolderList[0], which tests change in place, for example to proxy
            // it.
            Data.FolderList.Add(new Folder { enable = true, path = Root, attr = { "root", "read" } });
            Data.HostList.Add(new HostInfo { enable = true, host = "127.0.0.1", port = Port.ToString(), path = Root });
            Data.AcceptList.Add(new AcceptItem { ext = ".txt", mimetype = "text/plain", handler = "File" });
            // The config, the plugins and the log folder are all found relative to the current
            // folder, which is process-wide.
            Environment.CurrentDirectory = Dir;
            // The server runs in a zone other than UTC.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            // Without clearing the cache, TimeZoneInfo.Local would keep the zone read before TZ
            // changed.
            TimeZoneInfo.ClearCachedData();
        }

        public void Start()
        {
            WriteConfig();
            // WaitFor returns once the port accepts a connection, so requests sent right after
            // Start do not meet a closed port.
            core = Core.Instance = new Core();
            core.Start();
            WaitFor(Port);
        }

        public void WriteConfig()
        {
            // A reload may be reading the file at this moment: try again.
            for (int i = 0; ; i++)
            {
                // Tries 0 to 19 sleep 100 ms and try again; at i = 20 the filter is false and the
                // IOException propagates, after about two seconds.
                try { Serializer.Serialize<SystemData>("httpd-config.xml", Data); return; }
                catch (IOException) when (i < 20) { Thread.Sleep(100); }
            }
        }

        public string File(string relative, string text)
        {
            // relative may contain folders, as in "dav/folder/inner.txt", which are created first.
            // The full path is returned for chmod and for assertions on paths.
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        public HttpResponseMessage Send(string method, string url, string body = null, params string[] headers)
        {
            return Send(Port, method, url, body, headers);
        }

        public static HttpResponseMessage Send(int port, string method, string url, string body = null, params string[] headers)
        {
            // UseProxy = false keeps a system proxy out of loopback requests, and without
            // redirects a 3xx answer reaches the test as it is.
            var client = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false });
            var request = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:" + port + url);
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8);
            // headers holds name, value pairs, so "Depth", "0" is read at i = 0 and 1. Without
            // validation, values such as "Bearer token" go out as written.
            for (int i = 0; i < headers.Length; i += 2)
                request.Headers.TryAddWithoutValidation(headers[i], headers[i + 1]);
            // Blocking on .Result wraps a failure in AggregateException, which
            // RewrittenConfigIsReloaded catches while it waits.
            var response = client.SendAsync(request).Result;
            // Buffering reads the whole body now, so Body can read it later from memory.
            response.Content.LoadIntoBufferAsync().Wait();
            return response;
        }

        // The raw answer, read to the end of the stream, to a request whose sending side is then closed.
        public string Raw(string request)
        {
            using (var client = new TcpClient("127.0.0.1", Port))
            {
                byte[] bytes = Encoding.ASCII.GetBytes(request);
                client.GetStream().Write(bytes, 0, bytes.Length);
                // Closing the sending side tells the server the request is over. This is what cuts
                // the short PUT body, and ReadToEnd ends only when the server closes.
                client.Client.Shutdown(SocketShutdown.Send);
                return new StreamReader(client.GetStream()).ReadToEnd();
            }
        }

        // The access log, once it holds all the lines or after five seconds: a line is written after the answer has gone out.
        public string Log(string[] lines)
        {
            // The file is named by the local date with two-digit year, month and day, in the zone
            // the constructor set.
            string log = Path.Combine(Dir, "log", DateTime.Now.ToString("yyMMdd") + ".log");
            string text = "";
            // Up to 50 polls at 100 ms, the five seconds promised above, ending early once every
            // line is contained.
            for (int i = 0; i < 50 && !lines.All(text.Contains); i++)
            {
                Thread.Sleep(100);
                if (System.IO.File.Exists(log))
                    text = System.IO.File.ReadAllText(log);
            }
            return text;
        }

        public static string Body(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port, which is released again so that the
            // server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitFor(int port)
        {
            // Tries to connect up to 100 times, 100 ms apart, about ten seconds, then throws.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("nothing answers on port " + port);
        }

        public void Dispose()
        {
            // core stays null when Start was never called, as in ProgramTests, which only write
            // the config.
            if (core != null)
                core.Stop();
            Environment.CurrentDirectory = previousDir;
            Environment.SetEnvironmentVariable("TZ", previousZone);
            TimeZoneInfo.ClearCachedData();
            // An IOException is ignored, so a file still in use does not fail the test; the folder
            // may then be left behind.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
