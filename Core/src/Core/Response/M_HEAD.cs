/*
 * Answers HEAD by setting the status to 200 and the content length to the file's size without
 * writing a body. A missing file, or any exception while doing so, gives 403.
 */
using System.Net;
using System.IO;

namespace Velbezo
{
	class M_HEAD : IResponse
	{
		public int Request(UrlInfo cn)
		{
			try
			{
				// ソースが無いのは403にする
				FileInfo fi = new FileInfo(cn.path);
				if (!fi.Exists)
				{
					cn.res.StatusCode = 403;
					return 403;
				}
				WebHeaderCollection whc = cn.res.Headers;
				whc["response"] = "HTTP/1.1 200 OK";
				cn.res.ContentLength64 = fi.Length;
				cn.res.StatusCode = 200;
			}
			// HttpListenerExceptionをとる（　The specified network name is no longer available 等）
			catch (System.Exception)
			{
				cn.res.StatusCode = 403;
				cn.ostrm.Flush();
				return 403;
			}
			return 200;
		}
	};
}
