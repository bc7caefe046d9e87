/*
 * Runs a one-shot HttpListener on a free loopback port and checks what
 * HttpData.GetConsoleHandlerHtml sends. The request is a POST to /ConsoleHandler.ashx, and its
 * body gets Operater=Console appended unless an operater pair is already there in any case.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace VALRELIO.Services.AccessGate.Common.Tests
{
    public class HttpDataTests
    {
        internal static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener is stopped at once so the
            // HttpListener below can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Answers one post to the console handler with what it received.
        /// </summary>
        private static string Post(string postData)
        {
            var port = FreePort();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // Serves a single request on a background task and echoes its method, path and
                // body, so the returned text shows exactly what was sent.
                var served = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream))
                        body = reader.ReadToEnd();
                    var answer = Encoding.UTF8.GetBytes(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + body + " 完成");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                });
                var html = HttpData.GetConsoleHandlerHtml("127.0.0.1", port, postData);
                // Bounded at 5 seconds, so a request that never arrives cannot hang the test.
                served.Wait(5000);
                return html;
            }
        }

        [Fact]
        public void ConsoleHandlerGetsThePostWithOperaterConsoleOnce()
        {
            // For a=1, &Operater=Console is appended. For operater=console&a=1 the body is sent
            // unchanged, so the check for an existing pair ignores case.
            Assert.Equal("POST /ConsoleHandler.ashx a=1&Operater=Console 完成", Post("a=1"));
            Assert.Equal("POST /ConsoleHandler.ashx operater=console&a=1 完成", Post("operater=console&a=1"));
        }
    }
}
