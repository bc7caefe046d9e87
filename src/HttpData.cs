/*
 * Sends form data to a web console's handler as an HTTP POST and returns the response.
 * GetConsoleHandlerHtml adds the Operater field and a default port, then builds the handler URL.
 * The public GetHtml encodes the string into bytes, and GetHtmlByBytes posts them, with an
 * optional cookie, and collects the reply through ReadFully. The private GetHtml then decodes that
 * reply as UTF-8.
 */
using System;
using System.IO;

namespace VALRELIO.Services.AccessGate.Common
{
    public static class HttpData
    {
        public static string GetConsoleHandlerHtml(string ip, int? port, string postData)
        {
            // postData must not be null, because IndexOf on null throws. The match ignores case,
            // so an existing "operater=console" is not added again; "id=5" becomes
            // "id=5&Operater=Console".
            if (postData.IndexOf("Operater=Console", StringComparison.InvariantCultureIgnoreCase) < 0)
                postData += "&Operater=Console";

            if (!port.HasValue || port.Value == 0)
                port = 80;

            return GetHtml(string.Format("http://{0}:{1}/ConsoleHandler.ashx", ip, port), postData);
        }

        public static string GetHtml(string url, string postData, string server = null, string cookie = null)
        {
            // Encoding.Default is the system code page on .NET Framework but UTF-8 on .NET Core,
            // while the reply is always decoded as UTF-8.
            byte[] byteRequest = System.Text.Encoding.Default.GetBytes(postData);
            return GetHtml(url, byteRequest, server, cookie);
        }

        static string GetHtml(string url, byte[] byteRequest, string server = null, string cookie = null)
        {
            string html;
            using (Stream strm = new MemoryStream(GetHtmlByBytes(url, byteRequest, server, cookie)))
            {
                StreamReader sr = new StreamReader(strm, System.Text.Encoding.UTF8);
                html = sr.ReadToEnd();
                sr.Close();
            }

            return html;
        }

        public static byte[] GetHtmlByBytes(string url, byte[] byteRequest, string server = null, string cookie = null)
        {
            var httpRequest = (System.Net.HttpWebRequest) System.Net.WebRequest.Create(url);
            // A cookie is attached only when both server and cookie are given. server must be an
            // absolute URI, and the container sends the cookie only if url's host matches it.
            if (!string.IsNullOrEmpty(server) && !string.IsNullOrEmpty(cookie))
            {
                var cookieCon = new System.Net.CookieContainer();
                cookieCon.SetCookies(new Uri(server), cookie);
                httpRequest.CookieContainer = cookieCon;
            }

            httpRequest.ContentType = "application/x-www-form-urlencoded";
            httpRequest.Accept = "image/gif, image/x-xbitmap, image/jpeg, image/pjpeg, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, application/x-ms-application, application/x-ms-xbap, application/vnd.ms-xpsdocument, application/xaml+xml, application/x-shockwave-flash, */*";
            httpRequest.Referer = "http://console.example/ConsoleHandler.ashx";
            httpRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; Maxthon; .NET CLR 1.1.4322)";
            httpRequest.Method = "Post";
            // The request throws if the bytes written differ from this length.
            httpRequest.ContentLength = byteRequest.Length;

            using (var postStream = httpRequest.GetRequestStream())
                postStream.Write(byteRequest, 0, byteRequest.Length);

            // An error status, such as 404 or 500, throws WebException here instead of returning a
            // body.
            var httpResponse = (System.Net.HttpWebResponse)httpRequest.GetResponse();
            byte[] bytes;
            using (var stream = httpResponse.GetResponseStream())
                bytes = ReadFully(stream);

            return bytes;
        }

        private static byte[] ReadFully(Stream stream)
        {
            var buffer = new byte[128];
            using (var ms = new MemoryStream())
            {
                while (true)
                {
                    // Read may return fewer than 128 bytes, so only read bytes are copied; 0 marks
                    // the end of the stream.
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                        return ms.ToArray();
                    ms.Write(buffer, 0, read);
                }
            }
        }
    }
}
