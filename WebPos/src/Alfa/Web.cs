// HttpResult / Web.Get: a plain HTTP(S) GET that returns any status and throws on network failure.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Alfa
{
    public class HttpResult
    {
        public int Status;
        public byte[] Body = new byte[0];
        /// <summary>
        /// True for any 2xx status, e.g. 204 with an empty body.
        /// </summary>
        public bool Ok { get { return Status >= 200 && Status < 300; } }
        public string Text { get { return new UTF8Encoding(false).GetString(Body ?? new byte[0]); } }
    }

    public static class Web
    {
        public static HttpResult Get(string url, int timeoutMs)
        {
            // Adds TLS 1.2 to the process-wide protocol set without removing others, so it affects
            // every later request in the process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var rq = (HttpWebRequest)WebRequest.Create(url);
            rq.Method = "GET"; rq.Timeout = timeoutMs; rq.ReadWriteTimeout = timeoutMs;
            rq.UserAgent = "DalnoTec";
            HttpWebResponse rs;
            try { rs = (HttpWebResponse)rq.GetResponse(); }
            catch (WebException ex) when (ex.Response is HttpWebResponse er) { rs = er; }
            using (rs)
            using (var s = rs.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                // A null response stream leaves Body empty.
                if (s != null) s.CopyTo(ms);
                return new HttpResult { Status = (int)rs.StatusCode, Body = ms.ToArray() };
            }
        }
    }
}
