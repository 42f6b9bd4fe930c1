/*
 * Runs HtmlWebPage against local servers and checks what it sent by reading back the page text.
 * Serve starts an HttpListener whose Echo handler writes out the method, path, user agent, Cookie
 * and Referer headers, content type, length and body. Truncate uses a raw socket to send a body
 * shorter than its declared length, then reports whether the client dropped the connection after
 * the failed read. Cookies builds a one-cookie collection for the host a test requests.
 */
namespace MyHtml.Tests
{
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;
    using Xunit;

    public class HtmlWebPageTests
    {
        // /r sets a=1 and redirects to /page; any other path sets b=2 and echoes the request.
        private static string Echo(HttpListenerRequest req, HttpListenerResponse resp)
        {
            // The cookie rides on the redirect response, so the getCookies test can tell whether
            // cookies from both hops were gathered.
            if (req.Url.AbsolutePath == "/r")
            {
                resp.AppendHeader("Set-Cookie", "a=1");
                resp.Redirect("/page");
                return "";
            }
            resp.AppendHeader("Set-Cookie", "b=2");
            // The body is read as UTF-8, so a posted "q=é" counts as 4 bytes: one each for q and
            // =, and two for é.
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            return req.HttpMethod + " " + req.Url.AbsolutePath + " " + req.UserAgent + "\n"
                + "Cookie: " + req.Headers["Cookie"] + "\n"
                + "Referer: " + req.Headers["Referer"] + "\n"
                + req.ContentType + " " + req.ContentLength64 + "\n" + body;
        }

        // Serves Echo for host on a free port for the rest of the test run.
        private static string Serve(string host)
        {
            // Binding port 0 lets the OS pick a free port, and stopping the probe frees that port
            // for the HttpListener.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            HttpListener listener = new HttpListener();
            // With host "+" the listener accepts any Host header, which the proxy test needs
            // because its requests name proxied.invalid.
            listener.Prefixes.Add("http://" + host + ":" + port + "/");
            listener.Start();
            // The loop is never awaited or stopped, so the listener keeps answering until the test
            // process ends.
            Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext ctx = await listener.GetContextAsync();
                    byte[] body = Encoding.UTF8.GetBytes(Echo(ctx.Request, ctx.Response));
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
            // The loopback URL is returned even when host is "+", so it can also serve as a proxy
            // address.
            return "http://127.0.0.1:" + port + "/";
        }

        // Answers one request with a body cut short, then tells whether the client closes the
        // connection within five seconds.
        private static Task<bool> Truncate(out string url)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint) listener.LocalEndpoint).Port + "/page";
            return Task.Run(() =>
            {
                using Socket client = listener.AcceptSocket();
                listener.Stop();
                client.ReceiveTimeout = 5000;
                byte[] buf = new byte[4096];
                client.Receive(buf);
                // Content-Length claims 100 bytes but only 3 follow, so the client's body read
                // hits end of stream early.
                client.Send(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\nabc"));
                // Shutting down the send side tells the client no more bytes will come, so it does
                // not wait for the rest of the body.
                client.Shutdown(SocketShutdown.Send);
                // Receive returns 0 once the client closes, giving true. If the client holds the
                // connection past ReceiveTimeout, Receive throws and the result is false.
                try { while (client.Receive(buf) > 0) {} return true; }
                catch (SocketException) { return false; }
            });
        }

        private static CookieCollection Cookies(string domain)
        {
            CookieCollection cookies = new CookieCollection();
            // The cookie's domain matches the host the test requests, so the client is expected to
            // send it as "s=9".
            cookies.Add(new Cookie("s", "9", "/", domain));
            return cookies;
        }

        [Fact]
        public void GetWebPageFollowsRedirectWithUserAgent()
        {
            string body = new HtmlWebPage(Serve("127.0.0.1") + "r").getWebPage();
            Assert.StartsWith("GET /page Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US;", body);
        }

        [Fact]
        public void GetWebPageSendsCookies()
        {
            string body = new HtmlWebPage(Serve("127.0.0.1") + "page").getWebPage(Cookies("127.0.0.1"));
            Assert.Contains("Cookie: s=9\n", body);
        }

        [Fact]
        public void GetCookiesCollectsRedirectAndFinalCookies()
        {
            CookieCollection cookies = new HtmlWebPage(Serve("127.0.0.1") + "r").getCookies();
            Assert.Equal("1", cookies["a"].Value);
            Assert.Equal("2", cookies["b"].Value);
        }

        [Fact]
        public void PostSendsFormRefererAndCookiesAndKeepsNewCookies()
        {
            // given keeps the original reference, so Assert.Same can confirm that post adds new
            // cookies into the passed collection instead of replacing it.
            CookieCollection cookies = Cookies("127.0.0.1"), given = cookies;
            string body = new HtmlWebPage(Serve("127.0.0.1") + "page").post("q=é", "http://ref/", ref cookies);
            Assert.StartsWith("POST /page", body);
            Assert.Contains("\nCookie: s=9\nReferer: http://ref/\napplication/x-www-form-urlencoded 4\nq=é", body);
            Assert.Same(given, cookies);
            Assert.Equal("2", cookies["b"].Value);
        }

        [Fact]
        public void PostWithoutRefererOrCookiesSendsNeitherAndCreatesCollection()
        {
            CookieCollection cookies = null;
            string body = new HtmlWebPage(Serve("127.0.0.1") + "page").post("q=1", "", ref cookies);
            // A header the client omits comes back empty, because Echo concatenates the null
            // header value.
            Assert.Contains("\nCookie: \nReferer: \n", body);
            Assert.Equal("2", cookies["b"].Value);
        }

        [Fact]
        public void ProxyOverloadsGoThroughProxy()
        {
            // The .invalid host cannot resolve, so a reply from Echo shows the request went
            // through the proxy.
            WebProxy proxy = new WebProxy(Serve("+"));
            HtmlWebPage page = new HtmlWebPage("http://proxied.invalid/page");
            Assert.StartsWith("GET /page", page.getWebPage(proxy));
            Assert.Contains("Cookie: s=9\n", page.getWebPage(Cookies("proxied.invalid"), proxy));
            Assert.Equal("2", page.getCookies(proxy)["b"].Value);
            CookieCollection cookies = Cookies("proxied.invalid");
            Assert.Contains("Cookie: s=9\nReferer: http://ref/\napplication/x-www-form-urlencoded 3\nq=1",
                page.post("q=1", "http://ref/", ref cookies, proxy));
            Assert.Equal("2", cookies["b"].Value);
        }

        [Fact]
        public void FailedBodyReadClosesConnection()
        {
            Task<bool> closed = Truncate(out string url);
            Assert.ThrowsAny<IOException>(() => new HtmlWebPage(url).getWebPage());
            // Result blocks until the socket task ends, at most about five seconds after its last
            // Receive.
            Assert.True(closed.Result);
            closed = Truncate(out url);
            CookieCollection cookies = null;
            Assert.ThrowsAny<IOException>(() => new HtmlWebPage(url).post("q=1", "", ref cookies));
            Assert.True(closed.Result);
        }
    }
}
