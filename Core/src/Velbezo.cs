/*
 * Serves WebDAV requests against the local file system. Each M_ class implements
 * IResponse.Request: it reads the request state from a UrlInfo, acts on cn.path, sets
 * cn.res.StatusCode and returns the same code. Most handlers first look for a permission tag such
 * as "webdav" or "write" in cn.attr. PROPFIND and PROPPATCH build DAV: multistatus XML with LINQ
 * to XML in a MemoryStream and write the bytes to cn.ostrm. MKCOL, DELETE, MOVE, COPY and PUT
 * change files and only flush the stream. The Utility namespace wraps a JavaScriptSerializer whose
 * registered converter turns JSON objects into ExpandoObject trees.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Linq;

using Microsoft.VisualBasic.FileIO;

using FileAttributes = System.IO.FileAttributes;

#endregion

namespace Velbezo
{
    /// <summary>
    /// Answers PROPFIND with a 207 multistatus listing. At depth 0 it lists the target alone; at
    /// any other depth it lists cn.folder and that folder's direct entries.
    /// </summary>
    internal class M_PROPFIND : IResponse
    {
        public int Request(UrlInfo cn)
        {
            // Without the "webdav" tag the resource is reported as not found. The assignment sets
            // the status and returns it in one expression.
            if(!cn.attr.Contains("webdav"))
            {
                cn.res.StatusDescription = "Object Not Found";
                return cn.res.StatusCode = 404;
            }

            WebHeaderCollection resp = cn.res.Headers;
            string conlen;
            byte[] receivedBytes = null;
            int clen;

            // The body is read into a buffer sized by Content-Length, but its contents do not
            // shape the response; only the Depth header chooses what is listed. One Read may
            // return fewer bytes than asked, and clen then holds the count actually read. A
            // non-numeric length or a read error is caught here and logged only when Core.debug is
            // set, so the listing still goes ahead.
            try
            {
                if (cn.header.TryGetValue("content-length", out conlen))
                {
                    clen = int.Parse(conlen);
                    if (clen != 0)
                    {
                        receivedBytes = new byte[clen];
                        clen = cn.istrm.Read(receivedBytes, 0, receivedBytes.Length);
                        Encoding.UTF8.GetString(receivedBytes);
                    } 
                }
            }
            catch (Exception e)
            {
                if (Core.debug) Console.WriteLine("PROPFIND:{0}", e.Message);
            }


            try
            {
                // "0" gives 0, "1" gives 1, and any other value such as "infinity" gives -1.
                // CreateXml0 treats every non-zero depth alike and lists one level without
                // recursing. A missing Depth header means 0.
                int depth = 0;
                if (cn.header.TryGetValue("depth", out conlen))
                {
                    switch (conlen.ToLower())
                    {
                        case "0":
                            depth = 0;
                            break;
                        case "1":
                            depth = 1;
                            break;
                        default:
                            depth = -1;
                            break;
                    }
                }
                else
                {
                    depth = 0;
                }

                // Either branch builds the body with CreateXml0 and the same depth, so the
                // user-agent does not change the output.
                string val = Util.GetValue("user-agent", cn.header);

                byte[] responseXml;

                if (val != null && val.StartsWith("Microsoft-WebDAV"))
                {
                    responseXml = CreateXml0(cn, depth);

                }
                else
                {
                    // Other Clients
                    responseXml = CreateXml0(cn, depth);
                }

                // CreateXml0 returns null when the target is missing or the XML could not be
                // built. The status line is then handed to Util.PrintHtml with the output stream,
                // and the stream is closed before returning 404.
                if (responseXml == null)
                {
                    cn.res.StatusCode = 404;
                    Util.PrintHtml(cn.ostrm, "HTTP/1.1 404 Object Not Found", null);


                    cn.ostrm.Close();

                    return 404;
                }

                

                // Date uses the RFC 1123 "R" pattern. DAV "1, 2" advertises WebDAV class 1 and 2
                // support, and content-location echoes the request URL.
                resp["date"] = DateTime.UtcNow.ToString("R");
                resp["Request"] = "close";

                resp["DAV"] = "1, 2";
                resp["content-location"] = cn.url;
                resp["headerend"] = "CRLF";

                cn.res.ContentType = "text/xml";

                // The body is fully built in memory, so its exact byte count is known and is set
                // before any byte goes out.
                cn.res.ContentLength64 = responseXml.Length;

                cn.res.StatusCode = 207;

                // The whole XML is copied to the output stream in one call. The stream stays open
                // for the caller.
                MemoryStream ms = new MemoryStream(responseXml);
                ms.WriteTo(cn.ostrm);
                return 207;
            }
            catch (Exception e)
            {
                // Any later failure, such as a write error, is answered 404 with no body.
                if (Core.debug) Console.WriteLine("PROPFIND:{0}", e.Message);
                cn.res.StatusCode = 404;
                cn.ostrm.Flush();
                return 404;
            }
        }
        /// <summary>
        /// When a contains b, b's length is cut from the front of a; otherwise a is returned
        /// unchanged. Example: a = "C:\share\docs\a.txt" and b = "C:\share" give "\docs\a.txt",
        /// which CreateXml0 turns into "/docs/a.txt". When a equals b the result is "", which is
        /// sent as "/".
        /// </summary>
        private static string RemoveFirst(string a, string b)
        {
            return (a.IndexOf(b) == -1 ? a : a.Remove(0, b.Length));
        }

        /// <summary>
        /// Builds the multistatus body as UTF-8 bytes: an XML declaration line followed by one
        /// D:response per listed entry, each holding a single propstat with a status and
        /// properties. It returns null when the target check fails, when depth 0 finds unreadable
        /// attributes, or when any step throws; Request maps null to 404. The XML is also echoed to
        /// the console.
        /// </summary>
        private byte[] CreateXml0(UrlInfo cn, int depth)
        {
  
            try
            {
                
                var ms = new MemoryStream();
                var w = new StreamWriter(ms);
                w.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");

                FileInfo target = new FileInfo(cn.path);

                // FileInfo reports Exists as false for a folder, so the Directory bit lets folders
                // through. A path that is not found reads its attributes as -1, which has every
                // bit set including Directory; the depth 0 branch below compares against -1
                // explicitly.
                if (!target.Exists && (target.Attributes & System.IO.FileAttributes.Directory) != System.IO.FileAttributes.Directory)
                {
                    return null;
                }

                // Every element uses the DAV: namespace, bound once to the prefix D by the xmlns
                // attribute on the root.
                XNamespace D = "DAV:";

                List<System.IO.FileSystemInfo> ls = new List<System.IO.FileSystemInfo>();
                // At non-zero depth the list is cn.folder itself followed by its direct files and
                // subfolders. cn.folder, not cn.path, is what gets listed here.
                if (depth != 0)
                {
                    ls.Add(new DirectoryInfo(cn.folder));
                    ls.AddRange(new DirectoryInfo(cn.folder).GetFileSystemInfos());
                }
                else
                {
                    FileInfo file = new FileInfo(cn.path);
                    // FileInfo reports attributes as -1 when the path is not found, so a missing
                    // target at depth 0 returns null and becomes a 404.
                    if (file.Attributes == (System.IO.FileAttributes)(-1)) return null;
                    ls.Add(file);
                }

              
                // Each entry is paired with its href: the full path with cn.root removed and
                // backslashes turned into slashes. The root itself becomes "" and is written as
                // "/".
                XElement xml = null;
                {

                    // An entry gets 200 when it exists as a file or has the Directory bit and its
                    // attributes are not -1; otherwise it gets 403. Because && binds tighter than
                    // ||, the collection resourcetype goes to existing folders and to the root
                    // href even without the Directory test. A null resourcetype is skipped by
                    // XElement. Folders report length 0, and files are read again through a new
                    // FileInfo for their size. Creation time uses the sortable "s" pattern plus Z,
                    // while the other two times use RFC 1123.
                    xml = new XElement(D + "multistatus",
                        new XAttribute(XNamespace.Xmlns + "D", "DAV:"),
                        ls.Select(fi => new { fi, href = RemoveFirst(fi.FullName, cn.root).Replace('\\', '/') }).Select(a =>
                        
                        new XElement(D + "response",
                            new XElement(D + "href", a.href== ""? "/": a.href),
                            new XElement(D + "propstat",
                                new XElement(D + "status",
                                    (
                                        ((a.fi.Exists || (a.fi.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                                         && a.fi.Attributes != (System.IO.FileAttributes)(-1))
                                            ? "HTTP/1.1 200 OK"
                                            : "HTTP/1.1 403 Object Forbidden")),
                                new XElement(D + "prop",
                                    (a.fi.Exists &&
                                        ((a.fi.Attributes & System.IO.FileAttributes.Directory) ==
                                        System.IO.FileAttributes.Directory) || a.href== "")
                                        ? new XElement(D + "resourcetype",
                                            new XElement(D + "collection"))
                                        : null,
                                    new XElement(D + "realpath", a.fi.FullName),
                                    new XElement(D + "ishidden",
                                        ((a.fi.Attributes & System.IO.FileAttributes.Hidden) ==
                                        System.IO.FileAttributes.Hidden ? "1" : "0")),
                                    new XElement(D + "getcontentlength",
                                        ((a.fi.Attributes & System.IO.FileAttributes.Directory) ==
                                        System.IO.FileAttributes.Directory
                                            ? "0"
                                            : new FileInfo(a.fi.FullName).Length.ToString())),
                                    new XElement(D + "creationdate", a.fi.CreationTimeUtc.ToString("s") + "Z"),
                                    new XElement(D + "getlastmodified", a.fi.LastWriteTimeUtc.ToString("r")),
                                    new XElement(D + "lastaccessed", a.fi.LastAccessTimeUtc.ToString("r"))))))
                        );
                }
                w.WriteLine(xml);

                // StreamWriter buffers its output, so Flush must come before ms.ToArray or the
                // bytes would be short or missing.
                w.Flush();
                // The full listing, including each entry's server path in realpath, goes to the
                // console on every call, not only in debug mode.
                Console.WriteLine(xml);
                return ms.ToArray();
            }

            catch (Exception e)
            {
                // Any I/O or access error while reading entries is logged and turned into null,
                // which Request answers with 404.
                Console.WriteLine("PROPFIND.CreateXml:{0}", e.Message);
                return null;
            }
        }


        /// <summary>
        /// Builds exactly the same multistatus body as CreateXml0, step for step, with the same
        /// null results.
        /// </summary>
        private byte[] CreateXml1(UrlInfo cn, int depth)
        {

            try
            {

                var ms = new MemoryStream();
                var w = new StreamWriter(ms);
                w.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");

                FileInfo target = new FileInfo(cn.path);

                if (!target.Exists && (target.Attributes & System.IO.FileAttributes.Directory) != System.IO.FileAttributes.Directory)
                {
                    return null;
                }

                XNamespace D = "DAV:";

                List<System.IO.FileSystemInfo> ls = new List<System.IO.FileSystemInfo>();
                if (depth != 0)
                {
                    ls.Add(new DirectoryInfo(cn.folder));
                    ls.AddRange(new DirectoryInfo(cn.folder).GetFileSystemInfos());
                }
                else
                {
                    FileInfo file = new FileInfo(cn.path);
                    if (file.Attributes == (System.IO.FileAttributes)(-1)) return null;
                    ls.Add(file);
                }


                XElement xml = null;
                {

                    xml = new XElement(D + "multistatus",
                        new XAttribute(XNamespace.Xmlns + "D", "DAV:"),
                        ls.Select(fi => new { fi, href = RemoveFirst(fi.FullName, cn.root).Replace('\\', '/') }).Select(a =>

                        new XElement(D + "response",
                            new XElement(D + "href", a.href == "" ? "/" : a.href),
                            new XElement(D + "propstat",
                                new XElement(D + "status",
                                    (
                                        ((a.fi.Exists || (a.fi.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                                         && a.fi.Attributes != (System.IO.FileAttributes)(-1))
                                            ? "HTTP/1.1 200 OK"
                                            : "HTTP/1.1 403 Object Forbidden")),
                                new XElement(D + "prop",
                                    (a.fi.Exists &&
                                        ((a.fi.Attributes & System.IO.FileAttributes.Directory) ==
                                        System.IO.FileAttributes.Directory) || a.href == "")
                                        ? new XElement(D + "resourcetype",
                                            new XElement(D + "collection"))
                                        : null,
                                    new XElement(D + "realpath", a.fi.FullName),
                                    new XElement(D + "ishidden",
                                        ((a.fi.Attributes & System.IO.FileAttributes.Hidden) ==
                                        System.IO.FileAttributes.Hidden ? "1" : "0")),
                                    new XElement(D + "getcontentlength",
                                        ((a.fi.Attributes & System.IO.FileAttributes.Directory) ==
                                        System.IO.FileAttributes.Directory
                                            ? "0"
                                            : new FileInfo(a.fi.FullName).Length.ToString())),
                                    new XElement(D + "creationdate", a.fi.CreationTimeUtc.ToString("s") + "Z"),
                                    new XElement(D + "getlastmodified", a.fi.LastWriteTimeUtc.ToString("r")),
                                    new XElement(D + "lastaccessed", a.fi.LastAccessTimeUtc.ToString("r"))))))
                        );
                }
                w.WriteLine(xml);

                w.Flush();
                Console.WriteLine(xml);
                return ms.ToArray();
            }

            catch (Exception e)
            {
                Console.WriteLine("PROPFIND.CreateXml:{0}", e.Message);
                return null;
            }
        }


    }

    /// <summary>
    /// Applies Windows file times and attributes from a PROPPATCH body to cn.path, then answers 207
    /// with one 200 propstat for the target.
    /// </summary>
    internal class M_PROPPATCH : IResponse
    {
        public int Request(UrlInfo cn)
        {
            try
            {
                if (!cn.attr.Contains("write"))
                {
                    return cn.res.StatusCode = 403;
                }

                String[] nmsp;
                // A body that fails to parse, or a value that fails to convert, makes ReadXml
                // return false and the request a 400. Properties applied before the failure stay
                // changed.
                if (!ReadXml(cn, out nmsp))
                {
                    return cn.res.StatusCode = 400;
                }

                // If CreateXml returns null, the Length access throws and the catch answers 404.
                byte[] responseXml = CreateXml(cn, nmsp);
                cn.res.ContentType = "text/xml";


                cn.res.ContentLength64 = responseXml.Length;

                cn.res.StatusCode = 207;
                // Unlike PROPFIND, this handler writes, flushes and closes the output stream
                // itself.
                cn.ostrm.Write(responseXml, 0, responseXml.Length);
                cn.ostrm.Flush();
                cn.ostrm.Close();
                return 207;
            }
            catch (Exception)
            {
                cn.res.StatusCode = 404;
                cn.ostrm.Flush();
                return 404;
            }
        }

        /// <summary>
        /// Reads the body with an XmlReader and keeps, in current, the local name open at each
        /// depth, so a property is recognised by its path propertyupdate/set/prop/name. Attribute
        /// values of the root propertyupdate element go into nmsp. Each recognised Win32 property
        /// is applied to cn.path as soon as it is read. Returns true once the whole body has been
        /// read, and false on any exception.
        /// </summary>
        private bool ReadXml(UrlInfo cn, out String[] nmsp)
        {
            nmsp = null;
            try
            {
                // ContentLength64 is -1 when no length was sent. ReadBytes throws on a negative
                // count, so a missing length makes ReadXml return false.
                int length = (int)cn.req.ContentLength64;

                MemoryStream ms = new MemoryStream();
                byte[] receivedBytes = new BinaryReader(cn.istrm).ReadBytes(length);
                ms.Write(receivedBytes, 0, receivedBytes.Length);

                // The bytes are copied into a seekable MemoryStream and rewound so the reader
                // starts at the first byte.
                ms.Seek(0, SeekOrigin.Begin);

                XmlReaderSettings settings = new XmlReaderSettings { IgnoreWhitespace = true };


                XmlReader reader = XmlReader.Create(ms, settings);

                // One slot per depth: a node deeper than index 9 throws and the body is rejected.
                // Text nodes also write their empty local name at their own depth, but that depth
                // is below the ancestors being tested.
                string[] current = new string[10];
                while (reader.Read())
                {
                    String str = reader.LocalName;
                    current[reader.Depth] = str;
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        // Only the document element is checked. GetAttribute(i) returns attribute
                        // values, not names, in reading order, so nmsp holds values such as
                        // namespace URIs.
                        if (reader.Depth == 0 && current[0].ToLower() == "propertyupdate")
                        {
                            int c = reader.AttributeCount;
                            String[] nmsp2 = new string[c];
                            for (int i = 0; i < c; i++)
                            {
                                nmsp2[i] = reader.GetAttribute(i);
                            }
                            nmsp = nmsp2;
                        }


                        // Depth 3 under set/prop is a property element. set and prop match in any
                        // case, but the property names below are compared case-sensitively.
                        // Elements under remove are not matched.
                        if (reader.Depth == 3 && current[1].ToLower() == "set" && current[2].ToLower() == "prop")
                        {

                            FileInfo fi = new FileInfo(cn.path);

                            switch (str)
                            {
                                    //Windows
                                case "Win32CreationTime":
                                    // ReadString returns the element's text. "r" is the RFC 1123
                                    // pattern, and the parsed value is stored as UTC.
                                    DateTime dt = DateTime.ParseExact(reader.ReadString(), "r", System.Globalization.CultureInfo.CurrentCulture);
                                    fi.CreationTimeUtc = dt;

                                    break;
                                case "Win32LastModifiedTime":
                                    fi.LastWriteTimeUtc = DateTime.ParseExact(reader.ReadString(), "r", System.Globalization.CultureInfo.CurrentCulture);
                                    break;

                                case "Win32LastAccessTime":
                                    fi.LastAccessTimeUtc = DateTime.ParseExact(reader.ReadString(), "r", System.Globalization.CultureInfo.CurrentCulture);
                                    break;
                                case "Win32FileAttributes":
                                    // The value is read as hex. "00000021" gives 0x21, which is
                                    // ReadOnly (0x1) plus Archive (0x20), and it is written
                                    // straight to the file's attributes.
                                    int attr = (int.Parse(reader.ReadString(), System.Globalization.NumberStyles.HexNumber));
                                    fi.Attributes = (System.IO.FileAttributes)attr;
                                    break;
                            }

                        }

                    }
                }
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }


        /// <summary>
        /// Builds a multistatus with one response for cn.url and an empty prop, reporting 200 for
        /// the whole patch. On failure it returns null.
        /// </summary>
        private byte[] CreateXml(UrlInfo cn, String[] nmsp)
        {
            try
            {
                FileInfo fiTop = new FileInfo(cn.path);


                var ms = new MemoryStream();
                var w = new StreamWriter(ms);
                w.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");

                XNamespace D = "DAV:";

                // A folder href gets a trailing slash: cn.url "/docs" becomes "/docs/". A url that
                // already ends in "/" would double it, and the "//" replace turns that back into a
                // single "/".
                XElement xml = new XElement(D + "multistatus",
                    new XAttribute(XNamespace.Xmlns + "D", "DAV:"),
                    new XElement(D + "response",
                        new XElement(D + "href",
                            ((fiTop.Attributes & System.IO.FileAttributes.Directory) != 0
                                ? (cn.url + "/").Replace("//", "/")
                                : cn.url)),
                        new XElement(D + "propstat",
                            new XElement(D + "status", "HTTP/1.1 200 OK"),
                            new XElement(D + "prop"
                                )))
                    );
                w.WriteLine(xml);

                // Flush moves the buffered StreamWriter text into ms before ToArray copies it.
                w.Flush();

                return ms.ToArray();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }


    
    /// <summary>
    /// Creates the folder at cn.path, along with any missing parents, and answers 201.
    /// CreateDirectory raises no error when the folder already exists, so a repeated MKCOL also
    /// gets 201. Any failure is logged and answered 403.
    /// </summary>
    internal class M_MKCOL : IResponse
    {
        public int Request(UrlInfo cn)
        {
            try
            {
                if (!cn.attr.Contains("write"))
                {
                    return cn.res.StatusCode = 403;
                }

                System.IO.Directory.CreateDirectory(cn.path);

                cn.res.StatusCode = 201;
                cn.ostrm.Flush();
                return 201;
            }
            catch (Exception ex)
            {
                cn.res.StatusCode = 403;
                cn.ostrm.Flush();

                Console.WriteLine("MKCOL: {0}", ex.Message);
                return 403;
            }
        }
    }


    /// <summary>
    /// Sends the target to the recycle bin through the VisualBasic FileSystem helpers, with
    /// separate calls for files and folders. A missing path fails in one of these calls or in the
    /// final throw, and is logged and answered 403.
    /// </summary>
    internal class M_DELETE : IResponse
    {
        public int Request(UrlInfo cn)
        {
            try
            {
                if (!cn.attr.Contains("write"))
                {
                    return cn.res.StatusCode = 403;
                }

                FileInfo fi = new FileInfo(cn.path);
                // Exists is false for folders, so folders fall through to the Directory bit test.
                if (fi.Exists)
                {
                    // UIOption.OnlyErrorDialogs lets the shell show an error dialog on the server
                    // if the delete fails.
                    FileSystem.DeleteFile(cn.path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                    cn.res.StatusCode = 204;
                    cn.ostrm.Flush();
                    return 204;
                }
                else if ((fi.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                {
                    FileSystem.DeleteDirectory(cn.path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);

                    cn.res.StatusCode = 204;
                    cn.ostrm.Flush();
                    return 204;
                }
                else
                {
                    throw new Exception();
                }
            }
            catch (Exception ex)
            {
                cn.res.StatusCode = 403;
                cn.ostrm.Flush();

                Console.WriteLine("DELETE: {0}", ex.Message);
                return 403;
            }
        }
    }
    /// <summary>
    /// Moves cn.path to the path named by the Destination header, mapped to a local path by
    /// Util.WritableDestination, and answers 201.
    /// </summary>
    internal class M_MOVE : IResponse
    {
        public int Request(UrlInfo cn)
        {
            try
            {
                string destination = HttpUtility.UrlDecode(Util.GetValue("destination", cn.header));

                string[] ss = destination.Split(new[] {'/'});

                string newpath = "/" + String.Join("/", ss, 3, ss.Length - 3);
                Console.WriteLine("Move:{0}", newpath);
                string dest = Util.WritableDestination(cn, newpath);
                // A null mapped destination, or a source without the write tag, gives 403.
                if (!cn.attr.Contains("write") || dest == null)
                {
                    return cn.res.StatusCode = 403;
                }
                FileInfo fi = new FileInfo(cn.path);
                // Files move with FileInfo.MoveTo, which throws when dest already exists, and that
                // is answered 403. Anything else is treated as a folder: trailing separators are
                // trimmed from both paths before Directory.Move.
                if (fi.Exists)
                {
                    fi.MoveTo(dest);
                    cn.res.StatusCode = 201;
                    cn.ostrm.Flush();
                }
                else
                {
                    string sp = cn.path.TrimEnd(Path.DirectorySeparatorChar);
                    System.IO.Directory.Move(sp, dest.TrimEnd(Path.DirectorySeparatorChar));

                    cn.res.StatusCode = 201;
                    cn.ostrm.Flush();
                }
                return 201;
            }
            catch (Exception ex)
            {
                cn.res.StatusCode = 403;
                cn.ostrm.Flush();
                 Console.WriteLine(@"MOVE: {0}", ex.Message);
                return 403;
            }
        }
    }


    /// <summary>
    /// Copies cn.path to the Destination header's path, mapped the same way as in MOVE, follows the
    /// Overwrite header, and answers 201. Any failure is answered 403.
    /// </summary>
    internal class M_COPY : IResponse
    {
        public int Request(UrlInfo cn)
        {
            try
            {
                // This handler reads the header from the listener request rather than from
                // cn.header.
                string destination = HttpUtility.UrlDecode(cn.req.Headers["destination"]);
 
                Console.WriteLine("COPY:{0}", destination);
                string[] ss = destination.Split(new[] { '/' });

                string newpath = "/" + String.Join("/", ss, 3, ss.Length - 3);
                Console.WriteLine("Copy:{0}", newpath);
                bool overwrite=false;
                // An absent header counts as "T". Only "T" or "t" turns overwrite on, so "F" makes
                // the copy fail when dest exists, and that is answered 403.
                if ((cn.req.Headers["overwrite"] ?? "T").ToLower()=="t")
                {
                    overwrite = true;
                }
                string dest = Util.WritableDestination(cn, newpath);
                if (dest == null)
                {
                    return cn.res.StatusCode = 403;
                }

                FileInfo fi = new FileInfo(cn.path);
                // Folders are found by the Directory bit, since FileInfo.Exists is false for them.
                // A missing source fails in either copy call.
                if ((fi.Attributes & System.IO.FileAttributes.Directory) == System.IO.FileAttributes.Directory)
                {

                        string sp = cn.path.TrimEnd(Path.DirectorySeparatorChar);
                        // CopyDirectory copies the whole tree. With overwrite on, existing files
                        // under dest are replaced.
                        FileSystem.CopyDirectory(sp, dest.TrimEnd(Path.DirectorySeparatorChar),overwrite);
                }
                else
                {
                    FileSystem.CopyFile(cn.path, dest, overwrite);                        
                }
                cn.res.StatusCode = 201;
                cn.ostrm.Flush();
                return 201;
            }
            catch (Exception)
            {
                cn.res.StatusCode = 403;
                cn.ostrm.Flush();
                return 403;
            }
        }
    }

    /// <summary>
    /// Stores the request body at cn.path by streaming it first into a temporary .davtmp file and
    /// then replacing the target with it.
    /// </summary>
    internal class M_PUT : IResponse
    {
        public int Request(UrlInfo cn)
        {
            try
            {
                if (!cn.attr.Contains("write"))
                {
                    return cn.res.StatusCode = 403;
                }


                string path = cn.path;
                byte[] receivedBytes = null;
                long clen;
                // content-length must be present and numeric. Without it, long.Parse throws and
                // the request is answered 403, so bodies sent with no length are refused. A
                // negative length gets 400.
                clen = long.Parse(cn.req.Headers["content-length"]);


                if (clen >= 0)
                {
                    // The temporary name is a fresh GUID, relative to the process's current folder
                    // rather than beside the target.
                    string tp = Guid.NewGuid() + ".davtmp";

                    const int bufsize = 10000;
                    receivedBytes = new byte[bufsize];
                    using (FileStream fs = new FileStream(tp, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        Int64 read = 0;
                        // Each pass asks for the bytes still owed or one buffer, whichever is
                        // smaller. Example: with clen 25000 the reads are 10000, 10000 and 5000,
                        // and read then reaches clen. A zero length skips the loop and leaves an
                        // empty temp file. A Read that returns 0 ends the loop early.
                        while (clen != 0)
                        {
                            int clen2 = (int)(Math.Min(clen - read, receivedBytes.Length));
                            int rl = cn.istrm.Read(receivedBytes, 0, clen2);
                            if (rl <= 0) break;
                            read += rl;
                            fs.Write(receivedBytes, 0, rl);
                            if (read >= clen) break;
                        }
                    }
                    // A body cut short leaves the old file as it was
                    if (new FileInfo(tp).Length < clen)
                    {
                        // The partial temp file is removed before the EndOfStreamException is
                        // answered 403.
                        System.IO.File.Delete(tp);
                        throw new EndOfStreamException();
                    }
                    // File.Move fails when the target exists, so the old file is deleted first;
                    // between the two calls no file exists at path. File.Delete does nothing on an
                    // absent path, so new files are created the same way.
                    System.IO.File.Delete(path);
                    System.IO.File.Move(tp, path);
                }
                else
                {
                    cn.res.StatusCode = 400;
                    cn.ostrm.Flush();
                    return 400;
                }

                cn.res.StatusCode = 201;
                cn.ostrm.Flush();
                return 201;
            }
            catch (Exception)
            {
                // Parse, I/O and permission failures, including a short body, are all answered
                // 403.
                cn.res.StatusCode = 403;
                cn.ostrm.Flush();

                return 403;
            }
        }
    }


    #region UrlInfo

    /// <summary>
    /// Per-request state passed to every handler: the HttpListener context, request and response,
    /// the input and output streams, the parsed headers, the resolved local paths and the
    /// permission tags.
    /// </summary>
    public class UrlInfo
    {
        public ICore core = null;
        public bool handled = false;
        public HttpListenerContext context;
        public HttpListenerRequest req;
        public HttpListenerResponse res;
        public Stream istrm, ostrm;
        public string host;

        public string url;
        /// <summary>
        /// path is the local file-system path the handlers act on.
        /// </summary>
        public string path;
        /// <summary>
        /// Each UrlInfo gets its own random Guid when it is created.
        /// </summary>
        public Guid guid = Guid.NewGuid();
        /// <summary>
        /// Handlers look up lower-case names here, such as "content-length", "depth" and
        /// "destination".
        /// </summary>
        public Utility.NullDictionary<string, string> header = new Utility.NullDictionary<string, string>();
        public string extension;
        /// <summary>
        /// PROPFIND removes root from the front of each full path to build its hrefs.
        /// </summary>
        public string root;
        /// <summary>
        /// PROPFIND lists this folder when the depth is not 0.
        /// </summary>
        public string folder;
        public string fileName;
        public string cgiArg;
        /// <summary>
        /// Permission tags: PROPFIND needs "webdav", and PROPPATCH, MKCOL, DELETE, MOVE and PUT
        /// need "write".
        /// </summary>
        public HashSet<string> attr;
        public DateTime startTime;
        public long fileSize;
        public long progress;
        public ProxyInfo proxy=null;
        public string MIME;

        public AcceptItem accitem;

    }

    #endregion

    #region ProxyInfo

    public class ProxyInfo
    {
        public string host;
        public string port;
        public string folder;
        public string url;
    }
    #endregion
}


namespace Utility
{
    using System.Dynamic;
    using System.Web.Script.Serialization;

    /// <summary>
    /// Wraps one shared JavaScriptSerializer, set up in the static constructor with
    /// ExpandoJsonConverter, so Parse yields ExpandoObject trees and Write serialises them.
    /// </summary>
    public class JSON
    {
        static JavaScriptSerializer exp;

        static JSON()
        {
            exp = new JavaScriptSerializer();
            exp.RegisterConverters(new JavaScriptConverter[1] { new ExpandoJsonConverter() });
        }

        /// <summary>
        /// The top-level JSON object passes through the converter's Deserialize, which builds the
        /// nested expandos and lists.
        /// </summary>
        public static ExpandoObject Parse(string input)
        {
            var dict = exp.Deserialize<ExpandoObject>(input);
            return dict;
        }

        /// <summary>
        /// For an ExpandoObject argument the serializer uses the converter's Serialize, which
        /// copies its members into a plain dictionary.
        /// </summary>
        public static string Write(dynamic obj)
        {
            return exp.Serialize(obj);
        }
    }


    public class ExpandoJsonConverter : JavaScriptConverter
    {
        /// <summary>
        /// Rebuilds deserialised values recursively. A dictionary becomes an ExpandoObject and a
        /// list becomes a List; when every value is a string the strings are copied straight in,
        /// otherwise each value is converted again. Example: {"a":"1","b":["x","y"]} gives an
        /// expando whose a is "1" and whose b is a List&lt;string&gt; holding x and y. An empty
        /// dictionary or list counts as all strings. Numbers, booleans and null are returned
        /// unchanged.
        /// </summary>
        private static object Expando(object obj)
        {
            if (obj is IDictionary<string, object>)
            {
                bool issame = true;

                foreach (var o in (obj as IDictionary<string, object>).Values)
                {
                    if (!(o is string)) issame = false;
                }

                if (issame)
                {
                    IDictionary<string, object> expando1 = new ExpandoObject();
                    foreach (var o in obj as IDictionary<string, object>)
                    {
                        expando1.Add(o.Key, o.Value as string);
                    }
                    return expando1;
                }
                IDictionary<string, object> expando = new ExpandoObject();

                foreach (var o in obj as IDictionary<string, object>)
                {
                    expando.Add(o.Key, Expando(o.Value));
                }
                return expando;
            }
            if (obj is System.Collections.IList)
            {
                bool issame = true;
                foreach (var o in obj as System.Collections.IList)
                {
                    if (!(o is string)) issame = false;
                }
                if (issame)
                {
                    var list = new List<string>();
                    foreach (var o in obj as System.Collections.IList)
                    {
                        list.Add(o as string);

                    }
                    return list;
                }
                var list1 = new List<object>();
                foreach (var o in obj as System.Collections.IList)
                {
                    list1.Add(Expando(o));

                }
                return list1;
            }
            if (obj is string)
                return (string)obj;

            return obj;
        }

        /// <summary>
        /// Whatever type is requested, the dictionary handed in is converted with Expando.
        /// </summary>
        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer)
        {
            return Expando(dictionary);
        }

        /// <summary>
        /// Copies obj's public instance fields, not its properties, into a new ExpandoObject keyed
        /// by field name.
        /// </summary>
        private static ExpandoObject ToExpando(object obj)
        {
            var T = obj.GetType();
            var fields = T.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            IDictionary<string, object> dict = new ExpandoObject();
            foreach (var field in fields)
                dict[field.Name] = field.GetValue(obj);

            return dict as ExpandoObject;
        }

        /// <summary>
        /// Copies each key and value of the expando into a plain Dictionary, which the serializer
        /// writes as a JSON object.
        /// </summary>
        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer)
        {
            var dict = new Dictionary<string, object>();

            var o = obj as IDictionary<string, object>;
            foreach(var p in o)
            {
                dict.Add(p.Key,p.Value);
            }

            return dict;
        }

        /// <summary>
        /// Only ExpandoObject is listed, so the serializer calls this converter for that type
        /// alone.
        /// </summary>
        public override IEnumerable<Type> SupportedTypes
        {
            get
            {
                return new System.Collections.ObjectModel.ReadOnlyCollection<Type>(new Type[] { typeof(ExpandoObject) });


            }
        }
    }
}
