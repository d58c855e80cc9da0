/*
 * Answers one HTTP request in one of four ways: forwarding it to an upstream host, sending a
 * static file with ETag and byte-range support, running a CGI program, or running an executable
 * that exchanges a length-prefixed JSON message. Request is the entry point. It checks for a proxy
 * first, then maps a directory path to a default document, rejects names on the ignore list, and
 * picks a handler from the extension's accept entry. On the CGI path, the proc field is built in
 * ProgramSelector and started in InitProgramObject before CgiResponse uses its streams. Each
 * handler writes status, headers and body to cn.res and cn.ostrm and returns a code.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using Utility;
using System.Dynamic;
using System.Web.Script.Serialization;


namespace Velbezo
{
	/// <summary>
	/// M_GETクラス
	/// </summary>
	class M_GET:IResponse
	{
		/// <summary>
		/// Chunk size in bytes for the copy loops in this class; ModResponse uses its own 1000-byte
		/// buffer instead.
		/// </summary>
		const int buffsize = 1000 * 10;
		/*
		 * private
		 */
		string CGI_TEMP_FILE;
		/// <summary>
		/// Process for the CGI path, carried between methods on this instance: configured in
		/// ProgramSelector, started in InitProgramObject, then read and written by CgiResponse.
		/// </summary>
		ProcessObject proc;
		/// <summary>
		/// Builds CGI-style variables from the request; header keys are matched in lower case, so
		/// the header collection must hold lower-cased names.
		/// </summary>
		Dictionary<string, string> GetEnvironment(UrlInfo cn)
		{
			Dictionary<string, string> env = new Dictionary<string, string>();
			try {

				foreach (string s in cn.header.Keys) {
					switch (s) {
						case "_method":
						env.Add("REQUEST_METHOD", cn.header["_method"]);
							break;
						case "content-length":
						case "content-type":
							// Turns the header name into the CGI variable name, e.g.
							// "content-type" becomes "CONTENT_TYPE".
							env.Add(s.Replace("-", "_").ToUpper(), cn.header[s]);
							break;
						case "accept":
						env.Add("HTTP_ACCEPT", cn.header[s]);
						break;
						case "user-agent":
						env.Add("HTTP_USER_AGENT", cn.header[s]);
						break;
						case "referer":
						env.Add("HTTP_REFERER", cn.header[s]);
						break;
					}
				}
				// Runs after the loop, so HTTP_USER_AGENT has already taken the original value
				// before the header is blanked.
				cn.header["user-agent"] = "";

				// The indexer overwrites any REQUEST_METHOD taken from "_method", so the variable
				// always reflects the actual request method.
				env["REQUEST_METHOD"] = cn.req.HttpMethod;
				env.Add("QUERY_STRING", cn.cgiArg);
				env.Add("HTTP_COOKIE", cn.header["cookie"]);
				env.Add("REMOTE_ADDR", cn.req.RemoteEndPoint.Address.ToString());
				env.Add("HTTPD_DIR", Environment.CurrentDirectory);
				env.Add("if-none-match", cn.header["if-none-match"]);
			} catch (Exception e) {
				// Any exception stops the filling early; entries added before it remain and the
				// dictionary is still returned.
				Console.Error.WriteLine(string.Format("AppResponse: {0}", e.Message));
			}

			// Process environment variables are applied last, so they replace request-derived
			// entries with the same name.
			var vars = Environment.GetEnvironmentVariables();
			foreach (System.Collections.DictionaryEntry v in vars) {
				env[v.Key.ToString()] = v.Value.ToString();
			}

			return env;
		}

		/// <summary>
		/// 入力をメモリストリームに変換
		/// </summary>
		/// <param name="cn"></param>
		/// <returns></returns>
		MemoryStream InputToMemory(UrlInfo cn)
		{
			// Reads at most Content-Length bytes. For 25,000 bytes the loop takes 10000, 10000 and
			// 5000, or more passes if Read returns less. A zero or negative length gives an empty
			// stream.
			long contentLength = cn.req.ContentLength64;
			MemoryStream inmemstream = new MemoryStream();

			byte[] buff =new byte[buffsize];
			long amount=0;

			while (amount < contentLength) {

				int readl = cn.istrm.Read(buff, 0, buff.Length); ;
				if (readl == 0) {
					break;
				}
				inmemstream.Write(buff, 0, readl);
				amount += readl;
			}

			// Rewound so callers read the body from its first byte.
			inmemstream.Position = 0;
			return inmemstream;
		}
		/// <summary>
		/// 拡張子により実行ファイル分岐
		/// </summary>
		/// <param name="cn"></param>
		/// <param name="env"></param>
		/// <returns></returns>
		string ProgramSelector(UrlInfo cn, Dictionary<string,string> env)
		{
			string query = cn.path;
			string arg = "";
			// The program comes from the accept entry; it receives only the requested file's name
			// as its argument and runs in cn.folder.
			FileInfo file = new FileInfo(cn.path);
			proc = new ProcessObject();
			proc.file = cn.accitem.program;
			proc.arg = file.Name;
			proc.path = cn.folder;
			proc.environment = env;
			return string.Format("{0} {1}", query, arg);
		}
		/// <summary>
		/// プログラムオブジェクト初期化
		/// </summary>
		/// <param name="cn"></param>
		/// <returns></returns>
		bool InitProgramObject(UrlInfo cn)
		{
			// Order matters: the environment must exist before ProgramSelector stores it in proc,
			// and proc must be started before CgiResponse touches stdin or stdout.
			Dictionary<string, string> env = GetEnvironment(cn);
			string prg = ProgramSelector(cn, env);
			if (prg == null) {
				return false;
			}
			proc.Start();
			return true;
		}
		/// <summary>
		/// CGI呼び出し
		/// </summary>
		/// <param name="cn"></param>
		/// <returns></returns>
		int CgiResponse(UrlInfo cn)
		{
			try {
				/*
				 * オブジェクト初期化
				 */
				bool result = InitProgramObject(cn);
				if (!result) {
					return 400;
				}
				/*
				 * リクエストの入力をメモリストリームへ変換
				 */
				try {
					// The whole request body is buffered before any of it reaches the program's
					// standard input.
					MemoryStream inmemstream = InputToMemory(cn);
					/*
					 * メモリストリームをプログラムの標準入力へ転記
					 */
					if (inmemstream != null) {
						byte[] buff = new byte[buffsize];
						long amount = 0;
						while (amount < inmemstream.Length) {
							int len = inmemstream.Read(buff, 0, buff.Length);
							proc.stdin.Write(buff, 0, len);
							proc.stdin.Flush();
							amount += len;
						}
						proc.stdin.Flush();
						inmemstream.Close();
					}
				} catch (Exception e) {
					// Failures while feeding input are only logged; the method still goes on to
					// read the program's output.
					if (Core.debug)
						System.Console.WriteLine("CgiRequest()-a:{0}",e.Message);
				}
				// Header fields are read from the start of the program's stdout; a null result
				// ends the request with 403 and no body.
				var fields = Util.GetCgiHeader(this.proc.stdout);
				if (fields == null) {
					cn.res.StatusCode = 403;
					cn.ostrm.Flush();
					return 403;
				}
				foreach (var key in fields) {
					// A value holding several lines becomes several headers with the same name,
					// one per line.
					foreach (string value in key.Value.Split('\n')) {
						cn.res.AppendHeader(key.Key, value);
					}
				}
				byte[] buff1 = new byte[buffsize];
				//
				// プログラムの出力をレスポンスへ送る
				//
				MemoryStream outmemstream = new MemoryStream();
				// The rest of stdout is buffered in full so ContentLength64 can be set before any
				// body byte is written.
				while(true){
					int readl = this.proc.stdout.Read(buff1, 0, buff1.Length);
					if (readl == 0) {
						break;
					}
					outmemstream.Write(buff1, 0, readl);
				}
				cn.res.StatusCode = 200;
				cn.res.ContentLength64 = outmemstream.Length;
				outmemstream.WriteTo(cn.ostrm);
				cn.ostrm.Flush();
				// Waits for exit only after the response is written; the returned value is the
				// program's exit code, not the HTTP status.
				proc.Wait();
				return proc.ExitCode();
			} catch (Exception e) {
				if (Core.debug)
					System.Console.WriteLine("CgiRequest():{0}", e.Message);
				cn.res.StatusCode = 403;
				cn.ostrm.Flush();
				return 403;
			} finally {
				// Runs on every exit path, including the early 400 and 403 returns.
				if (CGI_TEMP_FILE != null)
					System.IO.File.Delete(CGI_TEMP_FILE);
			}
		}
		/*
		 * public
		 */
		/// <summary>
		/// GETリクエスト
		/// </summary>
		/// <param name="cn"></param>
		/// <returns></returns>
		public int Request(UrlInfo cn)
		{
			try {
				// A proxy setting bypasses all file lookup below.
				if (cn.proxy != null) {
					return ProxyResponse(cn);
				}
				// For a directory path, the first default name in the set that exists is appended;
				// if none exists, the path stays a directory.
				if (cn.path.EndsWith(Path.DirectorySeparatorChar.ToString())) {
					//
					// デフォルトファイルのテスト
					//
					HashSet<string> defList=new HashSet<string>(){"index.htm", "index.html","default.htm","construction.htm"};
					foreach (string d in defList) {
						if (File.Exists(cn.path+d)) {
							cn.path = cn.path + d;
							break;
						}
					}
				}
				FileInfo file = new FileInfo(cn.path);
				//
				// アクセス拒否
				// 
				string ext = file.Extension.ToLower();
				foreach (IgnoreItem ignore in Core.systemdata.IgnoreList) {
					// An entry starting with '.' blocks by extension, e.g. ".config" blocks
					// "web.config". Any entry also blocks an exact file name; both comparisons
					// ignore case.
					if ((ignore.filename.ToLower()[0]=='.' && ignore.filename.ToLower()==ext) || ignore.filename.ToLower() == cn.fileName.ToLower()) {
						cn.res.StatusCode = 404;
						cn.ostrm.Flush();
						return 404;
					}
				}

				// Two accept entries with the same extension make SingleOrDefault throw, which the
				// catch turns into 403.
				AcceptItem accitem = Core.systemdata.AcceptList.SingleOrDefault((AcceptItem x) => {
					return x.ext == ext;
				});
				if (accitem == null){
					accitem = new AcceptItem() { ext = ".*", mimetype = "*/*", handler = "File" };
				} 
				cn.MIME = accitem.mimetype;
				cn.accitem = accitem;

				// The handler name is compared case-insensitively; any name other than file, cgi
				// or executable gives 400.
				if (accitem.handler.ToLower() == "file") {
					return FileResponse(cn);
				} else if(accitem.handler.ToLower()== "cgi"){
					return CgiResponse(cn);
				} else if (accitem.handler.ToLower() == "executable") {
					return ModResponse(cn);
				}
				return cn.res.StatusCode = 400;
			}
			catch (Exception e) {
				if(Core.debug)Console.WriteLine(string.Format("Exception:M_GET() {0}", e.Message));
				return cn.res.StatusCode = 403;
			}
		}

		static string MimeType(string extension)
		{
			string mimeType = "";
			switch (extension) {
				case ".txt":
				case ".htm":
				case ".html":
					mimeType = "text/html";
					break;
				case ".css":
					mimeType = "text/css";
					break;
				case ".js":
					mimeType = "text/javascript";
					break;
				case ".png":
					mimeType = "image/png";
					break;
				case ".jpg":
					mimeType = "image/jpg";
					break;
				case ".gif":
					mimeType = "image/gif";
					break;
				case ".wav":
					mimeType = "audio/wav";
					break;
				case ".mp3":
					mimeType = "audio/mp3";
					break;
				case ".mid":
					mimeType = "audio/midi";
					break;
				default:
					mimeType = "*/*";
					break;
			}
			return mimeType;
		}
		/// <summary>
		/// リクエスト応答をファイルで返す
		/// </summary>
		/// <param name="cn"></param>
		/// <returns></returns>
		int FileResponse(UrlInfo cn)
		{
			try {
				// The tag combines the file's last-write time with the server start time, so a
				// restart changes every tag and clients refetch.
				string etag=string.Format("\"{0} {1}\"",File.GetLastWriteTime(cn.path).ToString("s"),Core.serverStarted.ToString("s"));
				if (cn.header["if-none-match"] != null && cn.header["if-none-match"] == etag) {
					cn.res.StatusCode = 304;
					return 304;
				}
				bool IsRange=true;
				string range;
				// Only the first range is handled. "bytes=100-199" gives from 100, to 199, length
				// 100. "bytes=500-" runs to the end of the file. A malformed value makes a split
				// or Parse throw, and the catch returns 400.
				if (IsRange && cn.header.TryGetValue("range",out range)) {
					FileInfo info = new FileInfo(cn.path);
					long from = 0, to = info.Length-1, length = info.Length;
					string[] r = range.Split("=".ToCharArray(),2);
					r = r[1].Split("-".ToCharArray(), 2);
					if (r[0] != "") {
						from = long.Parse(r[0].Trim());
					} 
					if (r[1] != "") {
						to = long.Parse(r[1].Trim());
					} 
					if (r[0] != "") {
						// An end past the file is clamped, e.g. "bytes=900-5000" on a 1000-byte
						// file sends 900-999.
						to = Math.Min(to, info.Length - 1);
						length = to - from + 1;
					} else {
						// Suffix form: "bytes=-300" on a 1000-byte file gives from 700, length
						// 300, to 999; a suffix larger than the file starts at 0.
						from = Math.Max(info.Length - to, 0);
						length = info.Length - from;
						to = info.Length - 1;
					}

					cn.res.StatusCode = 206;
					cn.res.Headers.Add("etag",etag);
					cn.res.Headers.Add("accept-ranges", "bytes");
					cn.res.Headers.Add("content-range",string.Format("bytes {0}-{1}/{2}",from,to,info.Length));
					cn.res.ContentLength64 = length;
					cn.res.ContentType = cn.MIME;
					cn.fileSize = length;

					using (FileStream strm = new FileStream(cn.path, FileMode.Open, FileAccess.Read)) {
						byte[] buff = new byte[buffsize];
						strm.Seek(from, SeekOrigin.Begin);
						while (true) {
							// Each read is capped at the bytes still owed. When length reaches 0,
							// Read is asked for 0 bytes, returns 0, and the loop ends.
							int readl = strm.Read(buff, 0, (int)Math.Min(buff.Length, length));
							if (readl == 0) {
								break;
							}
							cn.ostrm.Write(buff, 0, readl);
							// progress counts bytes actually sent, for whoever watches this
							// connection.
							cn.progress += readl;
							length -= readl;
						}
					}
					cn.ostrm.Flush();

					return 206;

				} else {
					// No Range header: the whole file is sent with status 200.
					FileInfo info = new FileInfo(cn.path);

					cn.res.StatusCode = 200;
					cn.res.Headers.Add("etag",etag);
					cn.res.ContentLength64 = info.Length;
					cn.res.ContentType = cn.MIME;
					cn.res.Headers.Add("last-modified", info.LastWriteTime.ToString("s"));
					cn.fileSize = info.Length;

					using (FileStream strm = new FileStream(cn.path, FileMode.Open, FileAccess.Read)) {
						byte[] buff = new byte[buffsize];
						while (true) {
							int readl = strm.Read(buff, 0, buff.Length);
							if (readl == 0) {
								break;
							}
							cn.ostrm.Write(buff, 0, readl);
							cn.progress += readl;
						}
					}
					cn.ostrm.Flush();

					return 200;
				}
			} catch (Exception e) {
				if(Core.debug)Console.WriteLine(string.Format("Exception:M_GET.FileResponse {0}",e.Message));
				// Any failure, including a missing file or a bad range, ends with 400.
				return cn.res.StatusCode = 400;
			}
		}
		/// <summary>
		/// Same ETag check as FileResponse. It closes the connection after the reply, takes MIME
		/// from the extension table, and flushes after every chunk.
		/// </summary>
		int TextResponse(UrlInfo cn)
		{
			try {
				string etag = string.Format("\"{0} {1}\"", File.GetLastWriteTime(cn.path).ToString("s"), Core.serverStarted.ToString("s"));
				if (cn.header["if-none-match"] != null && cn.header["if-none-match"] == etag) {
					cn.res.StatusCode = 304;
					return 304;
				}
				using (FileStream strm = new FileStream(cn.path, FileMode.Open, FileAccess.Read)) {
					cn.res.KeepAlive = false;
					cn.res.Headers.Add("etag", etag);
					cn.res.Headers.Add("last-modified", File.GetLastWriteTime(cn.path).ToString("s"));
					cn.res.ContentType = MimeType(cn.extension);
					cn.res.ContentLength64 = strm.Length;
					cn.fileSize = strm.Length;

					byte[] buff = new byte[buffsize];

					while (true) {
						int readl = strm.Read(buff, 0, buff.Length);
						if (readl == 0) {
							break;
						}
						cn.ostrm.Write(buff, 0, readl);
						cn.ostrm.Flush();
						cn.progress += readl;
					}
				}
				return 200;
			} catch (Exception e) {
				if (Core.debug) Console.WriteLine(string.Format("Exception:M_GET.TextResponse {0}", e.Message));
				// Returns 403 without setting the response status.
				return 403;
			}
		}
		int ProxyResponse(UrlInfo cn)
		{
			try {
				// The upstream URL is always plain http, built from host, port, and folder joined
				// with url.
				string path = string.Format("http://{0}:{1}{2}", cn.proxy.host, cn.proxy.port, cn.proxy.folder+cn.proxy.url);

				if (Core.debug) Console.WriteLine("proxy: {0} {1}", cn.req.HttpMethod, path);
				WebClient proxy = new WebClient();
				MemoryStream body = new MemoryStream();
				// The request body is buffered even for GET, where it is not sent.
				InputToMemory(cn).WriteTo(body);
				byte[] resbody = new byte[0];
				WebHeaderCollection resheaders = new WebHeaderCollection();
				/*
				 * とりあえず、ステータスコードは正常
				 */
				int res_statuscode=200;
				string res_statusdescription="OK";
				try {
					// GET is fetched with DownloadData; any other method sends the buffered body
					// with UploadData using the same method name.
					if (cn.req.HttpMethod == "GET") {
						resbody = proxy.DownloadData(path);
					} else {
						resbody = proxy.UploadData(new Uri(path), cn.req.HttpMethod, body.ToArray());
					}
					resheaders = proxy.ResponseHeaders;
				} catch (WebException e) {
					//
					// プロトコルエラーはここできます。
					//
					if (e.Status == WebExceptionStatus.ProtocolError) {
						using (var res = (HttpWebResponse)e.Response) {
							Console.WriteLine(res.ResponseUri);
							Console.WriteLine("{0}: {1}", res_statuscode = (int)res.StatusCode, res_statusdescription = res.StatusDescription);
							//
							// エラーの応答もそのまま返す
							//
							resheaders = res.Headers;
							MemoryStream errbody = new MemoryStream();
							res.GetResponseStream().CopyTo(errbody);
							resbody = errbody.ToArray();
						}
					} else {
						Console.WriteLine(e.Message);
						// Other failures, such as connection or name-resolution errors, become 502
						// with an empty body.
						res_statuscode = 502;
						res_statusdescription = "Bad Gateway";
					}
				}
				proxy.Dispose();
				cn.res.StatusCode = res_statuscode;
				cn.res.StatusDescription = res_statusdescription;
				foreach (var key in resheaders.AllKeys) {
					// The upstream Content-Length is skipped because the length is set from the
					// buffered body below.
					if (key.ToLower()== "content-length")
						continue;
					
					cn.res.AppendHeader(key, resheaders[key]);
				}
				cn.res.ContentLength64 = resbody.LongLength;
				// Every proxied reply allows any origin.
				cn.res.AppendHeader("Access-Control-Allow-Origin", "*");
				cn.ostrm.Write(resbody, 0, resbody.Length);
				cn.ostrm.Flush();
				return cn.res.StatusCode;
			} catch (Exception e) {
				if (Core.debug) Console.WriteLine(string.Format("Exception:M_GET.ProxyResponse {0}", e.Message));
				return 403;
			}
		}
		/// <summary>
		/// Modルール呼び出し
		/// </summary>
		/// <param name="cn"></param>
		/// <returns></returns>
		int ModResponse(UrlInfo cn)
		{
			//
			// 次のアクションにパスを受け渡す際に、エンコードを繰り返すためセマフォとなるファイル名に変換
			//
			string temppath = cn.path.Replace(@"\", "_").Replace(":", "_").Replace(".", "_") + "";
			//
			// セッションIDになるべく繰り返しが来ないデータを適用
			//
			string session = cn.guid.ToString();
			// Local variable that hides the proc field; the catch uses it to kill a process that
			// is still running.
			ProcessObject proc=null;
			try {

				//
				// 呼び出し先へ出力する値を適用
				//
				dynamic obj = new ExpandoObject();
				/*
				 * ヘッダ
				 */
				obj.header = cn.header;
				/*
				 * パス（URLではなくファイル名）
				 */
				obj.path = cn.path;
				/*
				 * ルートパス（バーチャルホストのため、Rootを付加する）
				 */
				obj.root = cn.root;
				/*
				 * リクエストのコンテンツ長
				 */
				obj.length =  cn.req.ContentLength64;
				/*
				 * リモートアドレス
				 */
				obj.rmaddr = cn.req.RemoteEndPoint.Address.ToString();
				/*
				 * リモートからの入力
				 */
				MemoryStream instrm = new MemoryStream();
				// Reads the body in 1000-byte chunks until the declared length is reached or the
				// stream ends.
				byte[] inbyte = new byte[1000];
				int amount = 0;
				while (amount < obj.length) {
					int readl = cn.istrm.Read(inbyte, 0, inbyte.Length);
					if (readl == 0) {
						break;
					}
					instrm.Write(inbyte, 0, readl);
					amount += readl;
				}
				// The body travels base64-encoded inside the JSON, so binary input survives the
				// text format.
				obj.body = Convert.ToBase64String(instrm.ToArray());
				byte[] jsonEncode = Encoding.UTF8.GetBytes(JSON.Write(obj));
				proc = new ProcessObject();
				// The argument is the path with '\', ':' and '.' changed to '_', e.g.
				// "C:\www\a.exe" becomes "C__www_a_exe".
				proc.arg = temppath;
				proc.path = cn.folder;
				proc.file = cn.path;
				if (!proc.Start()) {
					throw (new Exception("program launch failed."));
				}
				// Framing: 4 length bytes in the machine's byte order, then the UTF-8 JSON. On
				// little-endian hosts a 300-byte message starts 2C 01 00 00.
				byte[] length = BitConverter.GetBytes(jsonEncode.Length);
				proc.stdin.Write(length, 0, length.Length);
				proc.stdin.Write(jsonEncode, 0, jsonEncode.Length);
				proc.stdin.Flush();

				BinaryReader reader = new BinaryReader(proc.stdout);
				// The reply uses the same framing; a short read leaves too few bytes and makes
				// parsing throw.
				length = reader.ReadBytes(4);
				int len = BitConverter.ToInt32(length, 0);

				byte[] responsedata = reader.ReadBytes(len);
				/*
				 * レスポンスデータのロード
				 */
				obj = JSON.Parse(Encoding.UTF8.GetString(responsedata));
				// The reply must carry an integer "code", used as both status and return value,
				// and a base64 "body".
				int code = obj.code;
				byte[] rbody = Convert.FromBase64String((string)obj.body);

				cn.res.StatusCode = obj.code;
				cn.res.AddHeader("Access-Control-Allow-Origin", "*");
				cn.res.ContentLength64 = rbody.Length;
				instrm = new MemoryStream();
				instrm.Write(rbody, 0, rbody.Length);
				instrm.WriteTo(cn.ostrm);
				cn.ostrm.Flush();
				return code;
			} catch (Exception e) {
				// On any failure the child is killed if it is still running, and the request ends
				// with 400.
				Console.WriteLine("ModResponse:exception:{0}",e.Message);
				if (proc != null) {
					if (!proc.IsStopped) {
						proc.Kill();
					}
				}
				return cn.res.StatusCode = 400;
			}
		}
	}
}
