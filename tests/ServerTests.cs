/*
 * Each test builds a TestServer, adds files and entries to its Data, and calls Start, which writes
 * httpd-config.xml and runs a Core. It then sends HTTP requests and checks status codes, headers,
 * bodies and the files on disk. The tests cover static files and ranges, ignore lists, HEAD and
 * OPTIONS, CGI and executable handlers, proxy folders, Basic authentication, WebDAV, the access
 * log, config reload and plugins. Data is read only when the config is written, so changes after
 * Start need WriteConfig, as RewrittenConfigIsReloaded does.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.CSharp;
using Xunit;
using static Velbezo.Tests.TestServer;

namespace Velbezo.Tests
{
    public class ServerTests
    {
        [Fact]
        public void GetServesStaticFiles()
        {
            using (var server = new TestServer())
            {
                server.File("hello.txt", "hello world");
                server.File("digits.txt", "0123456789");
                server.File("index.html", "<p>index</p>");
                server.File("page.odd", "odd");
                // Maps .odd to a handler named Other; the last assertion of this test expects such
                // a file to be answered with 400 Bad Request.
                server.Data.AcceptList.Add(new AcceptItem { ext = ".odd", mimetype = "text/plain", handler = "Other" });
                // Start serializes Data, so the files and the .odd entry added above are all in
                // place when the server first reads its config.
                server.Start();

                var response = server.Send("GET", "/hello.txt");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("hello world", Body(response));
                // The media type comes from the .txt entry that TestServer puts into AcceptList.
                Assert.Equal("text/plain", response.Content.Headers.ContentType.MediaType);

                // A request for the folder itself is answered with its index.html.
                Assert.Equal("<p>index</p>", Body(server.Send("GET", "/")));

                // The ETag of the first answer, sent back in If-None-Match for the unchanged file,
                // gets 304 Not Modified.
                string etag = response.Headers.GetValues("etag").Single();
                Assert.Equal(HttpStatusCode.NotModified, server.Send("GET", "/hello.txt", null, "If-None-Match", etag).StatusCode);

                // HttpClient stops at Content-Length: read the raw answer to the end of the stream.
                string raw = server.Raw("GET /digits.txt HTTP/1.0\r\nHost: 127.0.0.1\r\nRange: bytes=2-4\r\n\r\n");
                // HTTP/1.0 with the sending side closed makes the server end the stream after one
                // answer; the spaces around 206 match only the status code of the status line.
                // bytes=2-4 has an inclusive end, so of "0123456789" it sends indices 2, 3 and 4:
                // "234".
                Assert.Contains(" 206 ", raw.Split('\n')[0]);
                Assert.Equal("234", raw.Substring(raw.IndexOf("\r\n\r\n") + 4));
                // A suffix, an open end and an end past the file each announce the bytes they send.
                foreach (var (range, bytes, sent) in new[] { ("-3", "789", "7-9"), ("8-", "89", "8-9"), ("5-100", "56789", "5-9") })
                {
                    // Traced on the 10 bytes "0123456789": "-3" is the last three bytes, 7-9,
                    // "789"; "8-" runs to the end, 8-9, "89"; "5-100" is cut at the last index,
                    // 5-9, "56789". Content-Range states the range actually sent and the full
                    // length, 10.
                    response = server.Send("GET", "/digits.txt", null, "Range", "bytes=" + range);
                    Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
                    Assert.Equal(bytes, Body(response));
                    Assert.Equal("bytes " + sent + "/10", response.Content.Headers.GetValues("Content-Range").Single());
                }

                // A missing file gets 400 Bad Request here, not 404, and a known extension with an
                // unknown handler gets the same.
                Assert.Equal(HttpStatusCode.BadRequest, server.Send("GET", "/missing.txt").StatusCode);
                Assert.Equal(HttpStatusCode.BadRequest, server.Send("GET", "/page.odd").StatusCode);
            }
        }

        [Fact]
        public void IgnoredNamesAndExtensionsAreNotFound()
        {
            using (var server = new TestServer())
            {
                // ".ini" hides setup.ini by its extension and "secret.txt" hides that one file by
                // its whole name; both exist on disk but answer 404, where a file that does not
                // exist gets 400.
                server.Data.IgnoreList.Add(new IgnoreItem { filename = ".ini" });
                server.Data.IgnoreList.Add(new IgnoreItem { filename = "secret.txt" });
                server.File("setup.ini", "x");
                server.File("secret.txt", "x");
                server.Start();

                Assert.Equal(HttpStatusCode.NotFound, server.Send("GET", "/setup.ini").StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, server.Send("GET", "/secret.txt").StatusCode);
            }
        }

        [Fact]
        public void HeadOptionsAndUnknownMethods()
        {
            using (var server = new TestServer())
            {
                server.File("hello.txt", "hello world!");
                server.Start();

                var response = server.Send("HEAD", "/hello.txt");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // "hello world!" is 12 bytes; HEAD reports that Content-Length with no body.
                Assert.Equal(12, response.Content.Headers.ContentLength);
                // HEAD on a missing file gets 403, unlike GET, which gives 400.
                Assert.Equal(HttpStatusCode.Forbidden, server.Send("HEAD", "/missing.txt").StatusCode);

                response = server.Send("OPTIONS", "/");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // DAV: 1, 2 announces WebDAV compliance classes 1 and 2. HttpClient keeps Allow
                // among the content headers, which is why it is read from Content.Headers.
                Assert.Equal("1, 2", response.Headers.GetValues("DAV").Single());
                Assert.Contains("PROPFIND", response.Content.Headers.Allow);

                // A method the server does not know gets 400 Bad Request.
                Assert.Equal(HttpStatusCode.BadRequest, server.Send("FROB", "/hello.txt").StatusCode);
            }
        }

        [Fact]
        public void CgiGetsTheQueryAndTheBody()
        {
            using (var server = new TestServer())
            {
                // .pl files are run as CGI through the program perl.
                server.Data.AcceptList.Add(new AcceptItem { ext = ".pl", handler = "CGI", program = "perl" });
                // The script reads exactly CONTENT_LENGTH bytes of stdin, and only when that
                // variable is set. It prints its own status line and headers, two of them
                // Set-Cookie, then echoes the method, the query, the body and the client address.
                // The assertions below therefore show what the server put into the CGI environment
                // and stdin.
                server.File("echo.pl",
                    "read(STDIN, $body, $ENV{CONTENT_LENGTH}) if $ENV{CONTENT_LENGTH};\n" +
                    "print \"HTTP/1.1 200 OK\\r\\nContent-Type: text/plain\\r\\nSet-Cookie: a=1\\r\\nSet-Cookie: b=2\\r\\n\\r\\n\";\n" +
                    "print \"$ENV{REQUEST_METHOD} [$ENV{QUERY_STRING}] [$body] $ENV{REMOTE_ADDR}\";\n");
                server.Start();

                var response = server.Send("GET", "/echo.pl?a=1&b=2");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // A GET has no body, so the second brackets stay empty; the query reaches
                // QUERY_STRING without its "?".
                Assert.Equal("GET [a=1&b=2] [] 127.0.0.1", Body(response));
                // Both Set-Cookie lines the script printed arrive as two separate headers, in
                // order, neither merged nor lost.
                Assert.Equal(new[] { "a=1", "b=2" }, response.Headers.GetValues("Set-Cookie"));
                // The three-byte body "x=5" reaches the script's stdin with CONTENT_LENGTH 3.
                Assert.Equal("POST [] [x=5] 127.0.0.1", Body(server.Send("POST", "/echo.pl", "x=5")));

                // Each CGI request has its line in the access log.
                var lines = Enumerable.Range(0, 20).Select(n => "\tGET\t/echo.pl?n=" + n + "\t200\t").ToArray();
                for (int n = 0; n < 20; n++)
                    server.Send("GET", "/echo.pl?n=" + n);
                // Log polls until each expected line is present. The tab after each url keeps
                // "?n=1" from matching the line of "?n=10".
                string text = server.Log(lines);
                Assert.All(lines, line => Assert.Contains(line, text));
            }
        }

        [Fact]
        public void ExecutableAnswersTheJsonItIsGiven()
        {
            using (var server = new TestServer())
            {
                // With no program given, a .run file is started itself, so it needs the shebang
                // line and the execute bit that chmod sets below.
                server.Data.AcceptList.Add(new AcceptItem { ext = ".run", handler = "Executable" });
                // The exchange the script implements: the server writes a 4-byte little-endian
                // length ('V') and then that many bytes of JSON holding header, path and a base64
                // body. The answer uses the same framing with code and a base64 body. Header names
                // arrive lowercased, since "X-Test" is read as 'x-test', and path is the file's
                // full path on disk. "payload" comes back as "yes <path> payload" with code 202,
                // which is Accepted.
                string program = server.File("echo.run",
                    "#!/usr/bin/perl\n" +
                    "use JSON::PP; use MIME::Base64;\n" +
                    "binmode STDIN; binmode STDOUT;\n" +
                    "read(STDIN, $n, 4); read(STDIN, $json, unpack('V', $n));\n" +
                    "$in = decode_json($json);\n" +
                    "$text = \"$in->{header}{'x-test'} $in->{path} \" . decode_base64($in->{body});\n" +
                    "$out = encode_json({ code => 202, body => encode_base64($text, '') });\n" +
                    "print pack('V', length $out), $out;\n");
                // broken.run announces 3 bytes and sends "bad", which is not JSON, flushed at once
                // through $| = 1, then sleeps 5 seconds with its output still open; the server
                // answers it with 400.
                string broken = server.File("broken.run", "#!/usr/bin/perl\n$| = 1; print pack('V', 3), 'bad'; sleep 5;\n");
                Process.Start("chmod", "+x " + program + " " + broken).WaitForExit();
                server.Start();

                var response = server.Send("POST", "/echo.run", "payload", "X-Test", "yes");
                Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
                Assert.Equal("yes " + program + " payload", Body(response));
                // 200000 characters become 266668 in base64 (4 × 66667), far more than one 64 KiB
                // pipe buffer, so the framing has to carry the body whole in both directions.
                string large = new string('x', 200000);
                Assert.Equal("yes " + program + " " + large, Body(server.Send("POST", "/echo.run", large, "X-Test", "yes")));
                Assert.Equal(HttpStatusCode.BadRequest, server.Send("GET", "/broken.run").StatusCode);
            }
        }

        [Fact]
        public void ProxyFolderIsAnsweredUpstream()
        {
            using (var server = new TestServer())
            using (var upstream = new HttpListener())
            {
                // The upstream thread answers exactly three requests, the ones to /api/item.txt,
                // /index.txt and /api/missing.txt, echoing each raw url and giving 404 to urls
                // that contain "missing"; /down goes to another port.
                int upstreamPort = FreePort();
                upstream.Prefixes.Add("http://127.0.0.1:" + upstreamPort + "/");
                upstream.Start();
                new Thread(() =>
                {
                    for (int i = 0; i < 3; i++)
                    {
                        var context = upstream.GetContext();
                        byte[] body = Encoding.UTF8.GetBytes("upstream " + context.Request.RawUrl);
                        if (context.Request.RawUrl.Contains("missing"))
                            context.Response.StatusCode = 404;
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }).Start();
                // The host's root folder is proxied too, and a folder whose upstream does not answer.
                server.Data.FolderList[0].proxy = new ProxyData { enable = true, host = "127.0.0.1", port = upstreamPort.ToString(), folder = "/top" };
                // A proxied folder appends the rest of the path and the query to its upstream
                // folder: /api/item.txt?id=7 becomes /up/item.txt?id=7, and through FolderList[0],
                // the root folder, /index.txt becomes /top/index.txt. The nested initializer
                // without new sets members of the ProxyData that Folder already holds; it does not
                // assign a new object.
                server.Data.FolderList.Add(new Folder
                {
                    enable = true,
                    path = Path.Combine(server.Root, "api"),
                    proxy = { enable = true, host = "127.0.0.1", port = upstreamPort.ToString(), folder = "/up" }
                });
                // FreePort releases its port, so nothing listens there, and a request under /down
                // gets 502 Bad Gateway.
                server.Data.FolderList.Add(new Folder
                {
                    enable = true,
                    path = Path.Combine(server.Root, "down"),
                    proxy = { enable = true, host = "127.0.0.1", port = FreePort().ToString(), folder = "/" }
                });
                server.Start();

                var response = server.Send("GET", "/api/item.txt?id=7");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("upstream /up/item.txt?id=7", Body(response));
                Assert.Equal("upstream /top/index.txt", Body(server.Send("GET", "/index.txt")));

                response = server.Send("GET", "/api/missing.txt");
                // The upstream's 404 and its body are passed through unchanged, not replaced by a
                // local error.
                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                Assert.Equal("upstream /up/missing.txt", Body(response));
                Assert.Equal(HttpStatusCode.BadGateway, server.Send("GET", "/down/item.txt").StatusCode);
            }
        }

        [Fact]
        public void PasswordFolderAsksForBasicCredentials()
        {
            using (var server = new TestServer())
            {
                // password holds a user:password pair, and attr = { "read" } adds to the list the
                // Folder already creates.
                server.Data.FolderList.Add(new Folder { enable = true, path = Path.Combine(server.Root, "private"), password = "user:secret", attr = { "read" } });
                server.File("private/note.txt", "private note");
                server.Start();

                var response = server.Send("GET", "/private/note.txt");
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                // Without credentials the server answers 401 with a Basic challenge.
                Assert.Equal("Basic", response.Headers.WwwAuthenticate.Single().Scheme);

                // Basic credentials are the base64 of "user:secret".
                string credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes("user:secret"));
                response = server.Send("GET", "/private/note.txt", null, "Authorization", "Basic " + credentials);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("private note", Body(response));

                // A wrong password, or credentials of another scheme, are refused, and the server goes on.
                string wrong = Convert.ToBase64String(Encoding.UTF8.GetBytes("user:wrong"));
                // Wrong credentials get 403, not a new 401 challenge, and so does an Authorization
                // header of another scheme. The correct request after them still gets 200, so a
                // refusal leaves nothing behind that blocks later requests.
                Assert.Equal(HttpStatusCode.Forbidden, server.Send("GET", "/private/note.txt", null, "Authorization", "Basic " + wrong).StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, server.Send("GET", "/private/note.txt", null, "Authorization", "Bearer token").StatusCode);
                Assert.Equal(HttpStatusCode.OK, server.Send("GET", "/private/note.txt", null, "Authorization", "Basic " + credentials).StatusCode);
            }
        }

        [Fact]
        public void WebDavReadsAndChangesAFolder()
        {
            using (var server = new TestServer())
            {
                string dav = Path.Combine(server.Root, "dav");
                // Only this folder takes writes and WebDAV methods; the root folder from
                // TestServer has only "read".
                server.Data.FolderList.Add(new Folder { enable = true, path = dav, attr = { "read", "write", "webdav" } });
                server.File("dav/a.txt", "alpha");
                server.File("dav/folder/inner.txt", "inner");
                server.File("plain.txt", "plain");
                // "davx" begins with the same three letters as "dav", to show that a shared name
                // prefix gives no write access.
                server.File("davx/other.txt", "other");
                server.Start();
                // Destination headers below are absolute URLs built on this base.
                string destination = "http://127.0.0.1:" + server.Port;

                // Depth 0 describes only the resource named, so a sibling folder appears nowhere
                // in the answer.
                var response = server.Send("PROPFIND", "/dav/a.txt", null, "Depth", "0");
                Assert.Equal(207, (int)response.StatusCode);
                Assert.Contains("<D:href>/dav/a.txt</D:href>", Body(response));
                Assert.DoesNotContain("/dav/folder", Body(response));
                // Depth 1 on the folder lists its direct children, a file and a subfolder, the
                // subfolder's href without a trailing slash.
                response = server.Send("PROPFIND", "/dav/", null, "Depth", "1");
                Assert.Equal(207, (int)response.StatusCode);
                Assert.Contains("<D:href>/dav/a.txt</D:href>", Body(response));
                Assert.Contains("<D:href>/dav/folder</D:href>", Body(response));
                // PROPFIND outside the WebDAV folder answers 404, the same as a missing file
                // inside it.
                Assert.Equal(HttpStatusCode.NotFound, server.Send("PROPFIND", "/plain.txt", null, "Depth", "0").StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, server.Send("PROPFIND", "/dav/missing.txt", null, "Depth", "0").StatusCode);

                // PUT of a new file answers 201 Created, and the following GET returns the stored
                // bytes.
                Assert.Equal(HttpStatusCode.Created, server.Send("PUT", "/dav/put.txt", "put body").StatusCode);
                Assert.Equal("put body", Body(server.Send("GET", "/dav/put.txt")));
                // PUT into the read-only root answers 403 and leaves plain.txt as it was.
                Assert.Equal(HttpStatusCode.Forbidden, server.Send("PUT", "/plain.txt", "no").StatusCode);
                Assert.Equal("plain", File.ReadAllText(Path.Combine(server.Root, "plain.txt")));
                // A folder whose name only begins like the WebDAV folder's is read-only.
                Assert.Equal(HttpStatusCode.Forbidden, server.Send("PUT", "/davx/other.txt", "no").StatusCode);
                Assert.Equal("other", File.ReadAllText(Path.Combine(server.Root, "davx", "other.txt")));
                // A body cut short leaves the file as it was.
                Assert.Contains(" 403 ", server.Raw("PUT /dav/put.txt HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: 100\r\n\r\nshort").Split('\n')[0]);
                // The request above announces Content-Length 100 but sends 5 bytes before closing.
                // The old content can stay only if put.txt is not replaced before the whole body
                // has arrived.
                Assert.Equal("put body", File.ReadAllText(Path.Combine(dav, "put.txt")));

                // MKCOL creates the folder on disk and answers 201.
                Assert.Equal(HttpStatusCode.Created, server.Send("MKCOL", "/dav/made").StatusCode);
                Assert.True(Directory.Exists(Path.Combine(dav, "made")));

                // Overwrite F still succeeds here because b.txt does not exist yet. The folder
                // copy with Depth infinity and a destination ending in "/" copies folder's
                // contents into folder2.
                Assert.Equal(HttpStatusCode.Created, server.Send("COPY", "/dav/a.txt", null, "Destination", destination + "/dav/b.txt", "Depth", "infinity", "Overwrite", "F").StatusCode);
                Assert.Equal("alpha", File.ReadAllText(Path.Combine(dav, "b.txt")));
                Assert.Equal(HttpStatusCode.Created, server.Send("COPY", "/dav/folder", null, "Destination", destination + "/dav/folder2/", "Depth", "infinity", "Overwrite", "T").StatusCode);
                Assert.Equal("inner", File.ReadAllText(Path.Combine(dav, "folder2", "inner.txt")));
                // Without Depth and Overwrite, a copy overwrites; a read-only folder takes no copy.
                Assert.Equal(HttpStatusCode.Created, server.Send("COPY", "/dav/put.txt", null, "Destination", destination + "/dav/b.txt").StatusCode);
                // put.txt has overwritten the existing b.txt, and the copy with Overwrite T then
                // restores "alpha". A destination in the read-only root gets 403, and no file
                // appears there.
                Assert.Equal("put body", File.ReadAllText(Path.Combine(dav, "b.txt")));
                Assert.Equal(HttpStatusCode.Created, server.Send("COPY", "/dav/a.txt", null, "Destination", destination + "/dav/b.txt", "Overwrite", "T").StatusCode);
                Assert.Equal("alpha", File.ReadAllText(Path.Combine(dav, "b.txt")));
                Assert.Equal(HttpStatusCode.Forbidden, server.Send("COPY", "/dav/a.txt", null, "Destination", destination + "/copy.txt").StatusCode);
                Assert.False(File.Exists(Path.Combine(server.Root, "copy.txt")));

                // The percent-encoded destination "c%20d.txt" is decoded to "c d.txt" on disk, and
                // the source is gone.
                Assert.Equal(HttpStatusCode.Created, server.Send("MOVE", "/dav/b.txt", null, "Destination", destination + "/dav/c%20d.txt").StatusCode);
                Assert.False(File.Exists(Path.Combine(dav, "b.txt")));
                Assert.Equal("alpha", File.ReadAllText(Path.Combine(dav, "c d.txt")));
                // A MOVE out of the WebDAV folder and a MOVE into it from a read-only folder both
                // get 403, and both source files stay.
                Assert.Equal(HttpStatusCode.Forbidden, server.Send("MOVE", "/dav/a.txt", null, "Destination", destination + "/moved.txt").StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, server.Send("MOVE", "/plain.txt", null, "Destination", destination + "/dav/plain.txt").StatusCode);
                Assert.True(File.Exists(Path.Combine(dav, "a.txt")) && File.Exists(Path.Combine(server.Root, "plain.txt")));

                // DELETE answers 204 No Content for a file and for a folder that still holds
                // inner.txt, and a file in a read-only folder is kept with 403.
                Assert.Equal(HttpStatusCode.NoContent, server.Send("DELETE", "/dav/put.txt").StatusCode);
                Assert.False(File.Exists(Path.Combine(dav, "put.txt")));
                Assert.Equal(HttpStatusCode.NoContent, server.Send("DELETE", "/dav/folder2").StatusCode);
                Assert.False(Directory.Exists(Path.Combine(dav, "folder2")));
                Assert.Equal(HttpStatusCode.Forbidden, server.Send("DELETE", "/plain.txt").StatusCode);
                Assert.True(File.Exists(Path.Combine(server.Root, "plain.txt")));

                // Win32LastModifiedTime, in the urn:schemas-microsoft-com: namespace, sets the
                // file's last write time.
                string update = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><D:propertyupdate xmlns:D=\"DAV:\" xmlns:Z=\"urn:schemas-microsoft-com:\">" +
                    "<D:set><D:prop><Z:Win32LastModifiedTime>Wed, 01 Jan 2020 10:20:30 GMT</Z:Win32LastModifiedTime></D:prop></D:set></D:propertyupdate>";
                Assert.Equal(207, (int)server.Send("PROPPATCH", "/dav/a.txt", update).StatusCode);
                // The date is given in GMT and compared in UTC while TestServer runs in
                // Asia/Tokyo, nine hours ahead. Were it taken as local time, the file would show
                // 01:20:30 UTC. PROPFIND then reports the same instant in the same form.
                Assert.Equal(new DateTime(2020, 1, 1, 10, 20, 30), File.GetLastWriteTimeUtc(Path.Combine(dav, "a.txt")));
                Assert.Contains("<D:getlastmodified>Wed, 01 Jan 2020 10:20:30 GMT</D:getlastmodified>", Body(server.Send("PROPFIND", "/dav/a.txt", null, "Depth", "0")));
                // PROPPATCH outside the WebDAV folder gets 403, and plain.txt keeps the write time
                // it got when this test created it.
                Assert.Equal(HttpStatusCode.Forbidden, server.Send("PROPPATCH", "/plain.txt", update).StatusCode);
                Assert.NotEqual(2020, File.GetLastWriteTimeUtc(Path.Combine(server.Root, "plain.txt")).Year);
            }
        }

        [Fact]
        public void AccessLogRecordsEachRequest()
        {
            using (var server = new TestServer())
            {
                server.File("hello.txt", "hello");
                server.Start();
                // Requests that end together each get their line.
                var lines = Enumerable.Range(0, 20).Select(n => "\tGET\t/hello.txt?x=" + n + "\t200\t").ToArray();
                // Each thread sends one request with its own query, x=n, so each line can be told
                // apart; all threads are started before any is joined, so the requests overlap.
                var threads = Enumerable.Range(0, 20).Select(n => new Thread(() => server.Send("GET", "/hello.txt?x=" + n))).ToList();
                threads.ForEach(thread => thread.Start());
                threads.ForEach(thread => thread.Join());

                // Log waits up to five seconds for all 20 lines, since a line is written only
                // after its answer.
                string text = server.Log(lines);
                Assert.All(lines, line => Assert.Contains(line, text));
            }
        }

        [Fact]
        public void RewrittenConfigIsReloaded()
        {
            using (var server = new TestServer())
            {
                server.File("hello.txt", "hello");
                server.Start();

                // The config is rewritten while the server runs, moving the only host to a port
                // nothing used before.
                int port = FreePort();
                server.Data.HostList[0].port = port.ToString();
                server.WriteConfig();

                // Each change event restarts the listener: ask until the new port answers.
                string body = null;
                // Up to 100 tries at 100 ms. A refused connection surfaces as AggregateException
                // because Send blocks on .Result.
                for (int i = 0; i < 100 && body != "hello"; i++)
                {
                    Thread.Sleep(100);
                    try { body = Body(Send(port, "GET", "/hello.txt")); }
                    catch (AggregateException) { }
                }
                Assert.Equal("hello", body);

                // Only the ports of the new config listen, and a try on the old one leaves the new one serving.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", server.Port).Dispose());
                Assert.Equal("hello", Body(Send(port, "GET", "/hello.txt")));
            }
        }

        [Fact]
        public void PluginInTheCurrentFolderAnswersFirst()
        {
            using (var server = new TestServer())
            {
                // The plugin subscribes to onConnect in Load. It throws for /fail, answers /plugin
                // itself by writing to info.ostrm and setting handled, and returns without
                // handling any other url, which the server then serves as usual.
                string source =
                    "public class Plugin {\n" +
                    "  public void Load(Velbezo.ICore core) {\n" +
                    "    core.onConnect += info => {\n" +
                    "      if (info.url == \"/fail\") throw new System.Exception(\"fail\");\n" +
                    "      if (info.url != \"/plugin\") return;\n" +
                    "      byte[] body = System.Text.Encoding.UTF8.GetBytes(\"from plugin\");\n" +
                    "      info.res.ContentLength64 = body.Length;\n" +
                    "      info.ostrm.Write(body, 0, body.Length);\n" +
                    "      info.handled = true;\n" +
                    "    };\n" +
                    "  }\n" +
                    "}\n";
                // plugin.dll is written into server.Dir, the current folder, with a reference to
                // the assembly that defines ICore and to System.dll.
                var options = new CompilerParameters(new[] { typeof(ICore).Assembly.Location, "System.dll" }, Path.Combine(server.Dir, "plugin.dll"));
                var result = new CSharpCodeProvider().CompileAssemblyFromSource(options, source);
                Assert.False(result.Errors.HasErrors);
                // A DLL beside it whose types need an assembly that is not there is passed over.
                string lib = Path.Combine(server.Dir, "lib", "base.dll");
                // base.dll goes into lib/, away from the current folder, while derived.dll, whose
                // Derived extends Base, sits in the current folder beside plugin.dll; the server
                // must still start and load plugin.dll.
                Directory.CreateDirectory(Path.GetDirectoryName(lib));
                Assert.False(new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(new string[0], lib), "public class Base { }").Errors.HasErrors);
                options = new CompilerParameters(new[] { typeof(ICore).Assembly.Location, lib }, Path.Combine(server.Dir, "derived.dll"));
                Assert.False(new CSharpCodeProvider().CompileAssemblyFromSource(options, "public class Derived : Base { public void Load(Velbezo.ICore core) { } }").Errors.HasErrors);
                server.File("hello.txt", "hello");
                server.Start();

                var response = server.Send("GET", "/plugin");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("from plugin", Body(response));
                // A url the plugin leaves alone is served from the files, as without plugins.
                Assert.Equal("hello", Body(server.Send("GET", "/hello.txt")));
                // A handler that fails answers an error.
                Assert.Equal(HttpStatusCode.InternalServerError, server.Send("GET", "/fail").StatusCode);
            }
        }
    }
}
