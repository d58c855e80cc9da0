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
                hdr["Date"] = DateTime.Now.ToString("R");
                hdr["Connection"] = "Velbezo/9.0";
                hdr["DAV"] = "1, 2";
                hdr["Allow"] = "OPTIONS, TRACE, GET, HEAD, POST, PROPFIND";
                hdr["HeaderEnd"] = "CRLF";
                cn.res.AddHeader("Access-Control-Allow-Origin", "*");

                cn.ostrm.Flush();
                return 200;
            }
            catch (Exception) {
                return 403;
            }
        }
    }
}
