/*
 * Reads and writes HTTP-style headers on raw streams, and holds small helpers used around request
 * handling. The GetHeader variants put the request line under "request" and each "name: value"
 * line, with its name lower-cased, into a NullDictionary. They then call GetRequestData to split
 * the request line into _method, _url, _arg and _host, and the variants that read a body copy up
 * to content-length bytes into istrm. GetCgiHeader parses a program's response header the same
 * way, while MakeHeader and PrintHtml write a status line and pairs back out. The three GetHeader
 * variants and GetCgiHeader return null on any exception.
 */
namespace Velbezo
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;

    using Utility;

    public static class Util
    {
        /// <summary>
        /// Reads the header one byte at a time, so no body bytes are consumed before content-length
        /// is known. CR is dropped and LF ends a line. Reading stops at the first empty line, at
        /// end of stream, or after 50 lines.
        /// </summary>
        public static NullDictionary<string, string> GetHeader2(Stream strm, out MemoryStream istrm) {
            bool request = true;
            istrm = new MemoryStream();
            NullDictionary<string, string> hdr = new NullDictionary<string, string>();
            try {
                int httplines;
                for(httplines = 0; httplines < 50; ++httplines) {
                    byte[] rdata = new byte[4096];
                    string s = "";
                    int len = 0;
                    while(len < rdata.Length) {
                        int ch = strm.ReadByte();
                        if(ch == -1) break;
                        else if(ch == '\r') continue;
                        else if(ch == '\n') break;
                        else rdata[len++] = (byte)ch;
                    }
                    // A line that reaches 4096 bytes fills rdata, and the whole header is then
                    // rejected with null.
                    if(len >= rdata.Length) {
                        return null;
                    }
                    s = Encoding.UTF8.GetString(rdata, 0, len);
                    if(s == "") break;
                    // The first line is the request line, such as "GET /a HTTP/1.1". Later lines
                    // are split at the first colon only, so "host: localhost:8080" keeps the port
                    // in the value.
                    if(request && httplines == 0) {
                        hdr["request"] = s;
                    }
                    else {
                        string[] data = s.Split(":".ToCharArray(), 2);
                        data[0] = data[0].Trim().ToLower();
                        // data[0] case insensitive
                        if(data.Length > 1) {
                            data[1] = data[1].Trim();
                            // Add throws on a repeated header name, and the catch turns that into
                            // a null result. Lines without a colon are skipped.
                            hdr.Add(data[0], data[1]);
                        }
                    }
                }
                if(request != true) return hdr;
                GetRequestData(hdr, hdr["request"]);

                int rlen = 0;
                // content-length is parsed again on each pass. A missing header counts as 0, a
                // non-number throws and ends in null, and reading stops early if the stream ends.
                while(rlen < int.Parse(hdr["content-length"] ?? "0")) {
                    byte[] rdata = new byte[10000];
                    int len = strm.Read(rdata, 0, rdata.Length);
                    if(len == 0) break;
                    istrm.Write(rdata, 0, len);
                    rlen += len;
                }
                // Rewound so the caller reads the body from its start.
                istrm.Position = 0;
            }
            catch(IOException) { return null; }
            catch(Exception) { return null; }
            return hdr;
        }

        /// <summary>
        /// Reads whole chunks instead of single bytes. It keeps reading while a chunk fills the
        /// 10000-byte buffer or the buffered text has no blank line yet, and it stops when Read
        /// returns 0.
        /// </summary>
        public static NullDictionary<string, string> GetHeader(NetworkStream strm, out MemoryStream istrm) {
            MemoryStream ms = new MemoryStream();
            try {
                int len;
                do {
                    byte[] rdata = new byte[10000];
                    len = strm.Read(rdata, 0, rdata.Length);
                    ms.Write(rdata, 0, len);
                } while( len >= 10000 || (len > 0 && Encoding.UTF8.GetString(ms.ToArray()).IndexOf("\r\n\r\n") < 0));

                ms.Position = 0;
                byte[] hdata = new byte[ms.Length];
                ms.Read(hdata, 0, hdata.Length);
                string s = Encoding.UTF8.GetString(hdata);
                // Without a blank line pos is -1, so Substring throws and the catch returns null
                // with istrm null.
                int pos = s.IndexOf("\r\n\r\n");
                string hdr = s.Substring(0, pos);
                // Uses a byte count, not a character count, so multibyte header text still lands
                // the position on the first body byte. A 30-byte header gives position 34, just
                // past the four bytes of CRLF CRLF.
                int clen = Encoding.UTF8.GetByteCount(hdr);
                ms.Position = clen + 4;
                hdr = hdr.Replace("\r", "")
                  .Replace("\n\n", "");
                string[] rarr = hdr.Split('\n');
                NullDictionary<string, string> d = new NullDictionary<string, string>();
                for(int i = 0; i < rarr.Length; ++i) {
                    if(i == 0)
                        d["request"] = rarr[i];
                    else
                    {
                        string[] data = rarr[i].Split(":".ToCharArray(), 2);
                        data[0] = data[0].Trim().ToLower();  // data[0] case insensitive
                        if( data.Length > 1 ) {
                            data[1] = data[1].Trim();
                            d.Add(data[0], data[1]);
                        }
                    }
                }
                // istrm is the buffered data, positioned at the body. It holds only the bytes that
                // arrived with the header reads, because content-length is not consulted here.
                istrm = ms;
                GetRequestData(d, d["request"]);
                return d;
            }
            catch {
                istrm = null;
                return null;
            }
        }

        /// <summary>
        /// Uses the same byte-by-byte parse as GetHeader2, but lines have no length cap, since tmp
        /// grows, and up to 200 lines are read.
        /// </summary>
        public static NullDictionary<string, string> GetHeader0(NetworkStream strm, out MemoryStream istrm) {
            NullDictionary<string, string> hdr = new NullDictionary<string, string>();
            MemoryStream tmp = new MemoryStream();
            istrm = new MemoryStream();
            try {
                int httplines;
                for(httplines = 0; httplines < 200; ++httplines) {
                    string s = "";
                    bool flag = false;
                    while(flag != true) {
                        int tch = strm.ReadByte();
                        if(tch == -1) break;
                        else if(tch == '\r') continue;
                        else if(tch == '\n') break;
                        else tmp.WriteByte((byte)tch);
                    }
                    // GetBuffer avoids a copy, and tmp.Length limits decoding to the bytes
                    // written, since the buffer can be larger.
                    s = Encoding.UTF8.GetString(tmp.GetBuffer(), 0, (int)tmp.Length);
                    if(s == "") break;
                    // Cleared after each line so the next line starts empty.
                    tmp.SetLength(0);
                    if(httplines == 0) {
                        hdr["request"] = s;
                    }
                    else
                    {
                        string[] data = s.Split(":".ToCharArray(), 2);
                        data[0] = data[0].Trim().ToLower();
                        // data[0] case insensitive
                        if(data.Length > 1) {
                            data[1] = data[1].Trim();
                            hdr.Add(data[0], data[1]);
                        }
                    }
                }
                GetRequestData(hdr, hdr["request"]);

                int rlen = 0;
                while(rlen < int.Parse(hdr["content-length"] ?? "0")) {
                    byte[] rdata = new byte[10000];
                    int len = strm.Read(rdata, 0, rdata.Length);
                    if(len == 0) break;
                    istrm.Write(rdata, 0, len);
                    rlen += len;
                }
                istrm.Position = 0;
            }
            catch(IOException) { return null; }
            catch(Exception) { return null; }
            return hdr;
        }

        /// <summary>
        /// Parses a program's response header, with its first line stored under "response". The
        /// stream is left at the start of the body, which is not read.
        /// </summary>
        public static NullDictionary<string, string> GetCgiHeader(Stream strm) {
            NullDictionary<string, string> hdr = new NullDictionary<string, string>();
            MemoryStream tmp = new MemoryStream();
            try {
                int httplines;
                for(httplines = 0; httplines < 50; ++httplines) {
                    string s = "";
                    while(true) {
                        int tch = strm.ReadByte();
                        if(tch == -1) break;
                        else if(tch == '\r') continue;
                        else if(tch == '\n') break;
                        else tmp.WriteByte((byte)tch);
                    }
                    s = Encoding.UTF8.GetString(tmp.GetBuffer(), 0, (int)tmp.Length);
                    if(s == "") break;
                    tmp.SetLength(0);
                    if(httplines == 0) {
                        hdr["response"] = s;
                    }
                    else
                    {
                        string[] data = s.Split(":".ToCharArray(), 2);
                        data[0] = data[0].Trim().ToLower();
                        // data[0] case insensitive
                        if(data.Length > 1) {
                            data[1] = data[1].Trim();
                            // a repeated header (set-cookie) keeps each value, one a line
                            hdr[data[0]] = hdr.ContainsKey(data[0]) ? hdr[data[0]] + "\n" + data[1] : data[1];
                        }
                    }
                }
                return hdr;
            }
            catch(IOException) { return null; }
            catch(Exception) { return null; }
        }

        /// <summary>
        /// Splits the request line with a regex of word, space, token, space, token. "GET /a?x=1
        /// HTTP/1.1" gives _method GET, _url /a and _arg x=1, and a line that does not match leaves
        /// empty strings.
        /// </summary>
        public static void GetRequestData(Dictionary<string, string> hdr, string req)
        {
            if(string.IsNullOrEmpty(req)) return;
            Regex reg = new Regex(@"(\w+)\s(\S*)\s(\S*)");
            Match match = reg.Match(hdr["request"]);
            hdr["_method"] = match.Groups[1].ToString();
            hdr["_url"] = match.Groups[2].ToString();
            string[] urls = hdr["_url"].Split("?".ToCharArray(), 2);
            if(urls.Length == 2) {
                hdr["_url"] = urls[0];
                hdr["_arg"] = urls[1];
            }
            // An HTTP/1.0 request may have no host header, so _host starts as "*". A host header
            // then wins without its port, so "localhost:8080" gives "localhost".
            if(match.Groups[3].ToString() == "HTTP/1.0") {
                hdr["_host"] = "*";
            }
            string host;
            if(hdr.TryGetValue("host", out host)) {
                string[] s2 = host.Split(':');
                hdr["_host"] = s2[0];
            }
        }
        /// <summary>
        /// Parses a query string, so "a=1&amp;b&amp;c=x%20y" gives a "1", b "" and c "x y". Names
        /// and values are URL-decoded, and a repeated name keeps the last value.
        /// </summary>
        public static NullDictionary<string, string> GetHttpArgs(string argstr)
        {
            string[] urlargsarray = argstr.Split(new char[1] {'&'});
            NullDictionary<string, string> hdr = new NullDictionary<string, string>();
            foreach(string ss in urlargsarray) {
                string[] st = ss.Split(new char[1] {'='}, 2);
                hdr[HttpUtility.UrlDecode(st[0])] = st.Length > 1 ? HttpUtility.UrlDecode(st[1]) : "";
            }
            return hdr;
        }

        /// <summary>
        /// Writes the "response" entry first, then every other pair as "name: value" with CRLF,
        /// then a blank line that ends the header. Pairs with empty values are skipped, and the
        /// rest come out in dictionary enumeration order.
        /// </summary>
        public static byte[] MakeHeader(Dictionary<string, string> hdr)
        {
            StringBuilder hdrs = new StringBuilder();
            hdrs.AppendLine(hdr["response"]);
            foreach(KeyValuePair<string, string> pair in hdr) {
                if(pair.Key == "response") continue;
                if(pair.Value == "") continue;
                hdrs.AppendFormat("{0}: {1}\r\n", pair.Key, pair.Value);
            }
            hdrs.AppendLine();
            return Encoding.UTF8.GetBytes(hdrs.ToString());
        }

        // The full path of a WebDAV destination, when it stays inside the root in a folder that allows writing; else null
        public static string WritableDestination(UrlInfo cn, string newpath)
        {
            // GetFullPath resolves ".." segments, so the prefix test rejects paths that climb out
            // of root.
            string dest = Path.GetFullPath(cn.root + newpath);
            if(!dest.StartsWith(cn.root + Path.DirectorySeparatorChar)) return null;
            // Only the last entry that InheritFolder returns for the destination's folder is
            // checked for "write" in its attr.
            if(!Folder.InheritFolder(Core.apps, new FileInfo(dest).DirectoryName + Path.DirectorySeparatorChar).Last().attr.Contains("write")) return null;
            return dest;
        }

        /// <summary>
        /// Returns null for a missing key, where a plain Dictionary indexer would throw.
        /// </summary>
        public static string GetValue(string s, Dictionary<string, string> hdr)
        {
            string result;
            if( ! hdr.TryGetValue(s, out result)) return null;
            return result;
        }

        /// <summary>
        /// Writes two lower-case hex digits per byte, so {0x0a, 0xff} gives "0aff" and empty input
        /// gives "".
        /// </summary>
        public static string HexToString(byte[] buff)
        {
            string str = "";
            foreach(byte b in buff) {
                str += b.ToString("x2");
            }
            return str;
        }

        /// <summary>
        /// Overwrites any cache-control and content-type already in hdr, writes the header, then
        /// writes the UTF-8 body if there is one. Any write error is ignored.
        /// </summary>
        public static void PrintHtml(Stream stream, Dictionary<string, string> hdr, string body)
        {
            try {
                hdr["cache-control"] = "no-cache";
                hdr["content-type"] = "text/html; charset=utf-8";
                byte[] hdrb = MakeHeader(hdr);
                MemoryStream ms = new MemoryStream(hdrb);
                ms.WriteTo(stream);
                if(body != null) {
                    byte[] bodyb = Encoding.UTF8.GetBytes(body);
                    stream.Write(bodyb, 0, bodyb.Length);
                }
                stream.Flush();
            }
            catch(Exception) {}
        }
        /// <summary>
        /// Sends a page whose header holds only the given status line plus the two fields that
        /// PrintHtml adds.
        /// </summary>
        public static void PrintHtml(Stream stream, string response, string body)
        {
            var hdr = new Dictionary<string, string>();
            hdr["response"] = response;
            PrintHtml(stream, hdr, body);
        }
    }
}
