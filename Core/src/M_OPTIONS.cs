/*
 * Answers an OPTIONS request by filling cn.res headers with a 200 status, the DAV levels and the
 * allowed methods, then flushing the output. Any exception is logged when Core.debug is set and
 * gives status 500.
 */
namespace Velbezo
{
    using System;

    internal class M_OPTIONS : IResponse
    {
        public int Request(UrlInfo cn)
        {
            try {
                var hdr = cn.res.Headers;
                hdr["response"] = "HTTP/1.1 200 OK";
                hdr["Date"] = DateTime.UtcNow.ToString("R");
                hdr["Connection"] = "close";
                hdr["DAV"] = "1, 2";
                hdr["Allow"] = "OPTIONS, TRACE, GET, HEAD, POST, PROPFIND";
                hdr["HeaderEnd"] = "CRLF";
                cn.res.AddHeader("Access-Control-Allow-Origin", "*");

                cn.ostrm.Flush();
                return 200;
            }
            catch (Exception e) {
                if (Core.debug) Console.WriteLine("OPTIONS:{0}", e.Message);
                // The assignment records 500 on the response and also returns it.
                return cn.res.StatusCode = 500;
            }
        }
    }
}
