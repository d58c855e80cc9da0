/*
 * Runs an HTTP server on HttpListener that reads hosts and folders from an XML configuration file.
 * Start only sets up a file watcher and then touches the file, and the resulting change event
 * stops the listener, reloads the configuration and starts it again. The listener thread accepts
 * each connection and hands it to a new thread running RequestProc. RequestProc resolves the host
 * entry and root folder, then calls the onConnect handlers in subscription order until one sets
 * handled. The static systemdata and apps lists are shared by every request thread and replaced on
 * each reload.
 */
using System.IO;
using System.Net;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Velbezo
{
    public class Core : ICore
    {
        public static DateTime serverStarted = DateTime.Now;
        /// <summary>
        /// Loop flag read by ListenerProc: ListenerStart clears it before starting the accept
        /// thread, and ListenerStop sets it after the listener is stopped.
        /// </summary>
        public static bool fend = false;
        public static bool debug = false;
        /// <summary>
        /// Child processes by key; ListenerStop kills each entry that is non-null and still
        /// running, and disposes its etc.mmf.
        /// </summary>
        public static Dictionary<string, ProcessObject> mods = new Dictionary<string, ProcessObject>();
        const string filename_config = "httpd-config.xml";

        public static Core Instance;
        public static List<Folder> apps;
        public static SystemData systemdata;
        Thread listenerThread;
        System.IO.FileSystemWatcher fsw;
        HttpListener listener = new HttpListener();
        AssemblyLoader asmloader = new AssemblyLoader();
        /// <summary>
        /// One-permit semaphore so that each request's buffered log block reaches the console whole
        /// rather than interleaved with other request threads.
        /// </summary>
        SemaphoreSlim smph = new SemaphoreSlim(1);
        /// <summary>
        /// Serializes appends to the daily log file across request threads.
        /// </summary>
        object logLock = new object();

        public event ConnectEventHandler onConnect;

        public Core()
        {
            // プラグインのロード
            asmloader.LoadAssembly(this);
            // Response is subscribed after LoadAssembly(this) runs, so any handler added during
            // that call comes earlier in the invocation list and can claim a request first.
            onConnect += new ConnectEventHandler(Response);
        }

        // Application.Config
        public void LoadConfig0()
        {
            // The file is read here as a bare List<Folder>, and a prefix is added for every folder
            // whose attr set contains "root".
            apps = Serializer.Deserialize<List<Folder>>(filename_config);

            // HttpListenerにプレフィックスを登録する
            foreach (var item in apps)
            {
                if (item.attr.Contains("root"))
                {
                    listener.Prefixes.Add(string.Format("http://{0}:{1}/", item.host, item.port) + (!string.IsNullOrEmpty(item.alias) ? item.alias : ""));
                }
            }

            // プレフィックスのリストを出力する
            foreach (string prefix in listener.Prefixes)
            {
                Console.WriteLine(prefix);
            }
        }

        // Application.Config
        public void LoadConfig()
        {
            // Deserialize returns a new, empty SystemData if the file is missing or not valid XML,
            // which leaves no prefixes to register.
            systemdata = Serializer.Deserialize<SystemData>(filename_config);
            apps = systemdata.FolderList;

            // HttpListenerにプレフィックスを登録する
            listener.Prefixes.Clear();
            foreach (HostInfo item in systemdata.HostList)
            {
                if (item.enable)
                {
                    listener.Prefixes.Add(string.Format("http://{0}:{1}/", item.host, item.port) + (!string.IsNullOrEmpty(item.folder) ? item.folder : ""));
                }
            }
            // プレフィックスのリストを出力する
            foreach (string prefix in listener.Prefixes)
            {
                Console.WriteLine(prefix);
            }
        }

        /// <summary>
        /// Creates an empty configuration file if none exists, so that both the watcher and the
        /// SetLastWriteTime touch have a file to act on.
        /// </summary>
        void ConfigWatcher()
        {
            // Windows Service(Daemon) as Serviceの実行中にファイルの更新があった場合のイベント
            if (!File.Exists(filename_config))
                File.Create(filename_config).Dispose();
            fsw = new System.IO.FileSystemWatcher(".", filename_config);
            fsw.Changed += new System.IO.FileSystemEventHandler(
                delegate(object obj, System.IO.FileSystemEventArgs e)
                {
                    if (e.ChangeType == System.IO.WatcherChangeTypes.Changed)
                    {
                        // Locking the listener serializes this restart with Stop and with repeated
                        // Changed events; the prefixes are changed only while the listener is
                        // stopped.
                        lock (listener)
                        {
                            ListenerStop();
                            LoadConfig();
                            ListenerStart();
                        }
                    }
                }
            );
            fsw.EnableRaisingEvents = true;

            // Windows Service(Daemon) Startup時のみのトリガーを作成する
            DateTime dt = DateTime.Now;
            // Touching the file raises the Changed event above, which performs the first
            // LoadConfig and ListenerStart, because Start does not start the listener itself.
            System.IO.File.SetLastWriteTime(filename_config, dt);
        }

        /// <summary>
        /// Appends one tab-separated line per request, with the columns time, elapsed, method,
        /// request, status, realm, address and host name; status and realm are written in the
        /// reverse of their parameter order.
        /// </summary>
        void WriteLog(string elapse, string rmaddr, string method, string request, string realm, string status)
        {
            // 取得時間
            DateTime dt = DateTime.Now;
            string now = dt.ToString("s");

            // Hostname取得
            string hstnm;
            // A reverse DNS lookup of the remote address; if it fails, the error is printed and
            // the host name is logged as "Unknown".
            try { hstnm = System.Net.Dns.Resolve(rmaddr).HostName; }
            catch (Exception ex)
            {
                Console.WriteLine("WriteLog:{0}", ex.Message);
                hstnm = "Unknown";
            }

            System.IO.Directory.CreateDirectory("./log");
            // 日付のログファイルを作っていく
            lock (logLock)
                using (StreamWriter wrt = new StreamWriter(new FileStream("./log/" + System.DateTime.Now.ToString("yyMMdd") + ".log", FileMode.Append, FileAccess.Write, FileShare.Read)))
                    wrt.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}", now, elapse, method, request, status, realm, rmaddr, hstnm);
        }

        public void Start()
        {
            ConfigWatcher();
        }

        public void Stop()
        {
            lock (listener)
                ListenerStop();
        }

        public void ListenerStart()
        {
            // The selector is called by HttpListener for each request before it reaches
            // ListenerProc. fend is reset before the new accept thread starts, otherwise its loop
            // would exit at once after a restart.
            listener.AuthenticationSchemeSelectorDelegate = Realm;
            fend = false;
            listener.Start();
            listenerThread = new Thread(new ThreadStart(ListenerProc));
            listenerThread.Start();
        }

        //　リクエスト受付前にBasic認証の可否を判断する
        static AuthenticationSchemes Realm(HttpListenerRequest req)
        {
            // A host entry matches when its port equals the local port and the Host header
            // contains its host, so "localhost:8080" matches host "localhost" with port "8080".
            // The wildcard "*" entry is tried second. SingleOrDefault throws if more than one
            // entry matches.
            HostInfo hostinfo = systemdata.HostList.SingleOrDefault(x => (int.Parse(x.port) == req.LocalEndPoint.Port && req.UserHostName.Contains(x.host)));
            if (hostinfo == null)
            {
                hostinfo = systemdata.HostList.SingleOrDefault(x => (int.Parse(x.port) == req.LocalEndPoint.Port && x.host == "*"));
            }
            // The host's path must equal the path of exactly one configured folder, because Single
            // throws otherwise.
            Folder folder = systemdata.FolderList.Single(x => (x.path == hostinfo.path));
            string root = folder.path.TrimEnd(Path.DirectorySeparatorChar);
            // Splits at the first '?' only; the query is dropped, so "/a/b.html?x=1" yields url
            // "/a/b.html" and path root + "\a\b.html" on Windows.
            string[] url_Query = req.RawUrl.Split(@"?".ToCharArray(), 2);
            string url = url_Query[0];
            string path = root + url.Replace('/', Path.DirectorySeparatorChar);
            // ルートフォルダの外を指すパスは受け付けない
            if (!Path.GetFullPath(path).StartsWith(root + Path.DirectorySeparatorChar))
                return AuthenticationSchemes.None;
            FileInfo fi = new FileInfo(path);
            string folderpath = fi.DirectoryName;

            // Returns every configured folder containing the requested file's directory, shortest
            // path first, so Last() is the deepest folder and its password governs the request.
            var inherit_folder = Folder.InheritFolder(apps, folderpath + Path.DirectorySeparatorChar);
            Folder folder2 = inherit_folder.Last();
            // An empty password on the deepest folder means no authentication is required.
            if (string.IsNullOrEmpty(folder2.password))
                return AuthenticationSchemes.Anonymous;

            string[] Authorization = new string[] { "", "" };
            if (req.Headers["Authorization"] != null)
            {
                // The header is split on spaces and element 1, the part after the scheme name, is
                // decoded. A failed Base64 decode or a missing second element is caught and
                // answered with None.
                Authorization = req.Headers["Authorization"].Split(@" ".ToCharArray());
                string plaintext;
                try { plaintext = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Authorization[1])); }
                catch (Exception) { return AuthenticationSchemes.None; }
                // For Basic this decoded text is "user:password", so the whole string is compared
                // and the stored password must be in the same form.
                return plaintext == folder2.password ? AuthenticationSchemes.Basic : AuthenticationSchemes.None;
            }
            // No Authorization header yet, so Basic is returned and HttpListener challenges the
            // client.
            return AuthenticationSchemes.Basic;
        }

        public void ListenerStop()
        {
            // Stopping the listener first makes the blocked GetContext throw, which ends
            // ListenerProc; the child processes are killed after that.
            listener.Stop();

            foreach (ProcessObject mod in mods.Values)
            {
                if (mod != null && !mod.IsStopped)
                {
                    mod.Kill();
                    mod.etc.mmf.Dispose();
                }
            }
            fend = true;
        }

        void ListenerProc()
        {
            try
            {
                // ポート待受開始
                while (!fend)
                {
                    // リクエスト受付前にBasic認証の可否を判断する
                    HttpListenerContext context = listener.GetContext();
                    // Each context gets its own thread, so a slow request does not hold up
                    // accepting the next one.
                    new Thread(arg => RequestProc((HttpListenerContext)arg)).Start(context);
                }
            }
            catch (Exception ex)
            {
                // The exception that listener.Stop causes in GetContext ends up here, which is how
                // the accept loop finishes.
                Console.WriteLine("ListenerProc():{0}", ex.Message);
            }
        }

        /// <summary>
        /// Buffers a log block in memory: the time, the remote endpoint, the method, the raw URL,
        /// the request headers with Authorization masked, then the status and response headers. The
        /// block is printed after the response is closed.
        /// </summary>
        void RequestProc(HttpListenerContext c)
        {
            Console.WriteLine("{0} {1} {2}", c.Request.RemoteEndPoint.ToString(), c.Request.HttpMethod, c.Request.RawUrl);
            c.Response.Headers["Server"] = "Velbezo/10.0";
            try
            {
                // アクセスログを記録するストリーム
                MemoryStream ms = new MemoryStream();
                StreamWriter stream = new StreamWriter(ms);
                stream.WriteLine(DateTime.Now.ToString("s"));
                stream.WriteLine(c.Request.RemoteEndPoint.ToString());

                // 引数の初期化
                UrlInfo info = new UrlInfo();
                info.startTime = DateTime.Now;
                info.core = this;
                info.context = c;
                info.req = c.Request;
                info.res = c.Response;
                info.istrm = c.Request.InputStream;
                info.ostrm = c.Response.OutputStream;
                info.host = c.Request.UserHostName;

                // Resolves the host and folder the same way Realm does, so the root used here
                // matches the one Realm checked.
                HostInfo hostinfo = systemdata.HostList.SingleOrDefault(x => (int.Parse(x.port) == info.req.LocalEndPoint.Port && info.req.UserHostName.Contains(x.host)));
                if (hostinfo == null)
                {
                    hostinfo = systemdata.HostList.SingleOrDefault(x => (int.Parse(x.port) == info.req.LocalEndPoint.Port && x.host == "*"));
                }
                Folder folder = systemdata.FolderList.Single(x => (x.path == hostinfo.path));

                // The trailing separator is trimmed because url starts with '/', so the
                // concatenation gets a single separator.
                info.root = folder.path.TrimEnd(Path.DirectorySeparatorChar);
                // ?以降のCGI引数は直接扱えない（ファイル名に"?"が使用可能のため）
                string[] url_Query = info.req.RawUrl.Split(@"?".ToCharArray(), 2);
                info.url = url_Query[0];
                info.path = info.root + info.url.Replace('/', Path.DirectorySeparatorChar);
                // Realmが拒否したリクエスト(ルートフォルダの外を含む。MonoのHttpListenerはNoneでも通す)は扱わない
                if (Realm(c.Request) == AuthenticationSchemes.None)
                    throw new UnauthorizedAccessException(info.url);
                // cgiArg is null without a '?', but "/x?" splits into "/x" and "", so it becomes
                // an empty string.
                info.cgiArg = url_Query.Length == 2 ? url_Query[1] : null;
                FileInfo fi = new FileInfo(info.path);
                info.fileName = fi.Name;
                // The extension is lowercased, so ".HTML" becomes ".html".
                info.extension = fi.Extension.ToLower();
                info.folder = fi.DirectoryName;
                var inherit_folder = Folder.InheritFolder(apps, info.folder + Path.DirectorySeparatorChar);
                // Only the deepest matching folder's attributes and proxy settings are used.
                info.attr = inherit_folder.Last().attr;
                if (inherit_folder.Last().proxy.enable)
                {
                    ProxyData proxy = inherit_folder.Last().proxy;
                    info.proxy = new ProxyInfo();
                    info.proxy.host = proxy.host;
                    info.proxy.port = proxy.port;
                    info.proxy.folder = proxy.folder;
                    // The deepest folder's path has the shallowest folder's path removed and
                    // becomes a URL fragment. When the two are the same folder the result is empty
                    // and the raw URL is forwarded unchanged; otherwise every occurrence of that
                    // fragment is removed from the raw URL.
                    string realFolder = inherit_folder.Last().path.Replace(inherit_folder.First().path, "").TrimEnd(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
                    info.proxy.url = realFolder == "" ? c.Request.RawUrl : c.Request.RawUrl.Replace(realFolder, "");
                }
                info.res.SendChunked = false;
                // Responses are sent without chunked encoding and the connection is closed after
                // each request.
                info.res.KeepAlive = false;

                // request headers
                stream.WriteLine(c.Request.HttpMethod);
                stream.WriteLine(c.Request.RawUrl); // may include CGI args
                foreach (var item in c.Request.Headers.AllKeys)
                {
                    // Header names are stored lowercased, so handlers look them up in lower case.
                    info.header[item.ToLower()] = c.Request.Headers[item];
                    stream.WriteLine("{0}: {1}", item, string.Equals(item, "Authorization", StringComparison.OrdinalIgnoreCase) ? "***" : c.Request.Headers[item]);
                }
                stream.WriteLine();

                string remoteaddr = c.Request.RemoteEndPoint.Address.ToString();
                // プラグイン挿入列の一番手をコールする
                foreach (var action in onConnect.GetInvocationList())
                {
                    // Invoked through reflection in subscription order; an exception thrown inside
                    // a handler therefore reaches the catch below wrapped in a
                    // TargetInvocationException, which yields 500 rather than 403.
                    action.Method.Invoke(action.Target, new object[] { info });
                    if (info.handled)
                        break;
                }
                // Closing the output stream sends the response, so the status code read for the
                // log afterwards is final.
                info.ostrm.Flush();
                info.ostrm.Close();

                // logger
                var elapse = DateTime.Now - info.startTime;
                // The elapsed time is logged as TimeSpan text, for example "00:00:00.0150000", and
                // the realm column is always empty here.
                WriteLog(elapse.ToString(), remoteaddr, c.Request.HttpMethod, c.Request.RawUrl, "", c.Response.StatusCode.ToString());

                // response headers
                stream.WriteLine(c.Response.StatusCode);
                foreach (var item in c.Response.Headers.AllKeys)
                {
                    stream.WriteLine("{0}: {1}", item, c.Response.Headers[item]);
                }
                stream.WriteLine();
                smph.Wait();

                // ログを出力
                stream.Flush();
                ms.Position = 0;
                using (StreamReader rdr = new StreamReader(ms)) Console.WriteLine(rdr.ReadToEnd());

                smph.Release();
            }
            catch (Exception ex)
            {
                // An UnauthorizedAccessException, which is thrown when Realm returns None, becomes
                // 403 and any other exception becomes 500. If the response can no longer be
                // changed or closed, the connection is aborted.
                if (debug) Console.WriteLine("RequestProc:{0} [{1}]", ex.Message, c.Request.RawUrl);
                // 応答を返せる間はエラーを返して閉じる
                try
                {
                    c.Response.StatusCode = ex is UnauthorizedAccessException ? 403 : 500;
                    c.Response.Close();
                }
                catch (Exception) { c.Response.Abort(); }
            }
        }

        /// <summary>
        /// Picks a handler by HTTP method, with GET and POST sharing M_GET. An unknown method sets
        /// 400 and leaves handled false, so any handler subscribed after this one still runs.
        /// </summary>
        private void Response(UrlInfo info)
        {
            IResponse res = null;
            switch (info.req.HttpMethod)
            {
                case "GET":
                case "POST":
                    res = new M_GET();
                    break;
                case "HEAD":
                    res = new M_HEAD();
                    break;
                case "OPTIONS":
                    res = new M_OPTIONS();
                    break;
                case "PROPFIND":
                    res = new M_PROPFIND();
                    break;
                case "PROPPATCH":
                    res = new M_PROPPATCH();
                    break;
                case "COPY":
                    res = new M_COPY();
                    break;
                case "DELETE":
                    res = new M_DELETE();
                    break;
                case "MOVE":
                    res = new M_MOVE();
                    break;
                case "MKCOL":
                    res = new M_MKCOL();
                    break;
                case "PUT":
                    res = new M_PUT();
                    break;
                default:
                    info.res.StatusCode = 400;
                    break;
            }
            if (res != null)
            {
                info.handled = true;
                res.Request(info);
            }
        }
    }
}
