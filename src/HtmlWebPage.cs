/*
 * Wraps HttpWebRequest to fetch pages, collect cookies and submit URL-encoded forms, each call
 * building and sending one new request. GET-style methods (page text and cookie collection) target
 * url, while post targets postUrl, so a form can be sent somewhere other than the page that was
 * read. No cookies are kept between calls: each request gets a fresh CookieContainer, so session
 * state travels only through the CookieCollection values that callers pass back in. Every
 * operation has an overload that also takes a WebProxy.
 */
namespace MyHtml
{
    using System;
    using System.Net;
    using System.IO;
    using System.Text;

    public class HtmlWebPage
    {
        /// <summary>
        /// Address used by the getWebPage and getCookies methods.
        /// </summary>
        private string url;
        /// <summary>
        /// Address used only by the post methods; it is kept apart from url so the form target can
        /// be set on its own.
        /// </summary>
        private string postUrl;

        /// <summary>
        /// Both addresses stay null, so URL (or postURL for posting) must be set before any
        /// request, because WebRequest.Create throws on a null address.
        /// </summary>
        public HtmlWebPage()
        {
            url = null;
            postUrl = null;
        }

        /// <summary>
        /// Starts with the form target equal to the page address; setting URL later does not update
        /// postURL.
        /// </summary>
        public HtmlWebPage(string url)
        {
            this.url = url;
            this.postUrl = url;
        }

        public string URL
        {
            set {url = value;}
            get {return url;}
        }

        public string postURL
        {
            set {postUrl = value;}
            get {return postUrl;}
        }

        /// <summary>
        /// Follows redirects and returns the body of the final response as a string; cookies set
        /// along the redirect chain live only in this call's container and are then dropped.
        /// </summary>
        public string getWebPage()
        {
            HttpWebRequest req = (HttpWebRequest) WebRequest.Create (url);
            req.AllowAutoRedirect = true;
            req.CookieContainer = new CookieContainer();
            req.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.9.0.13) Gecko/2009080717 Firefox/3.0.13";
            using HttpWebResponse resp = (HttpWebResponse) req.GetResponse();
            // StreamReader decodes the body as UTF-8 unless a byte order mark says otherwise; the
            // charset header is not consulted.
            StreamReader sr = new StreamReader (resp.GetResponseStream());
            string outStr = sr.ReadToEnd();
            sr.Close();
            resp.Close();
            return outStr;
        }

        /// <summary>
        /// Same as getWebPage() but routes the request through the given proxy.
        /// </summary>
        public string getWebPage(WebProxy proxy)
        {
            HttpWebRequest req = (HttpWebRequest) WebRequest.Create (url);
            req.Proxy = proxy;
            req.AllowAutoRedirect = true;
            req.CookieContainer = new CookieContainer();
            req.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.9.0.13) Gecko/2009080717 Firefox/3.0.13";
            using HttpWebResponse resp = (HttpWebResponse) req.GetResponse();
            StreamReader sr = new StreamReader (resp.GetResponseStream());
            string outStr = sr.ReadToEnd();
            sr.Close();
            resp.Close();
            return outStr;
        }

        /// <summary>
        /// Sends the given cookies with the request; they are copied into a new container, so
        /// cookies the server sets in reply are not returned to the caller.
        /// </summary>
        public string getWebPage(CookieCollection cookies)
        {
            HttpWebRequest req = (HttpWebRequest) WebRequest.Create (url);
            req.AllowAutoRedirect = true;
            req.CookieContainer = new CookieContainer();
            req.CookieContainer.Add(cookies);
            req.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.9.0.13) Gecko/2009080717 Firefox/3.0.13";
            using HttpWebResponse resp = (HttpWebResponse) req.GetResponse();
            StreamReader sr = new StreamReader (resp.GetResponseStream());
            string outStr = sr.ReadToEnd();
            sr.Close();
            resp.Close();
            return outStr;
        }

        /// <summary>
        /// Combines the cookie and proxy variants.
        /// </summary>
        public string getWebPage(CookieCollection cookies, WebProxy proxy)
        {
            HttpWebRequest req = (HttpWebRequest) WebRequest.Create (url);
            req.Proxy = proxy;
            req.AllowAutoRedirect = true;
            req.CookieContainer = new CookieContainer();
            req.CookieContainer.Add(cookies);
            req.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.9.0.13) Gecko/2009080717 Firefox/3.0.13";
            using HttpWebResponse resp = (HttpWebResponse) req.GetResponse();
            StreamReader sr = new StreamReader (resp.GetResponseStream());
            string outStr = sr.ReadToEnd();
            sr.Close();
            resp.Close();
            return outStr;
        }

        /// <summary>
        /// Issues a GET only to gather cookies; the body is never read.
        /// </summary>
        public CookieCollection getCookies()
        {
            CookieCollection cookies = new CookieCollection();
            HttpWebRequest req = (HttpWebRequest) WebRequest.Create (url);
            req.AllowAutoRedirect = true;
            req.CookieContainer = new CookieContainer();
            req.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.9.0.13) Gecko/2009080717 Firefox/3.0.13";
            HttpWebResponse resp = (HttpWebResponse) req.GetResponse();
            // RequestUri is the address the request was created with, not the post-redirect one,
            // so this picks up container cookies matching the starting URL, and resp.Cookies then
            // adds those from the final response.
            cookies.Add(req.CookieContainer.GetCookies(req.RequestUri));
            cookies.Add(resp.Cookies);
            resp.Close();
            return cookies;
        }
        
        /// <summary>
        /// Proxy variant of getCookies().
        /// </summary>
        public CookieCollection getCookies(WebProxy proxy)
        {
            CookieCollection cookies = new CookieCollection();
            HttpWebRequest req = (HttpWebRequest) WebRequest.Create (url);
            req.Proxy = proxy;
            req.AllowAutoRedirect = true;
            req.CookieContainer = new CookieContainer();
            req.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.9.0.13) Gecko/2009080717 Firefox/3.0.13";
            HttpWebResponse resp = (HttpWebResponse) req.GetResponse();
            cookies.Add(req.CookieContainer.GetCookies(req.RequestUri));
            cookies.Add(resp.Cookies);
            resp.Close();
            return cookies;
        }

        /// <summary>
        /// Sends postData as a form body and merges the cookies from the exchange into the caller's
        /// collection through the ref parameter.
        /// </summary>
        public string post (string postData, string referer, ref CookieCollection cookies)
        {
            HttpWebRequest req = (HttpWebRequest) WebRequest.Create (postUrl);
            req.AllowAutoRedirect = true;
            req.CookieContainer = new CookieContainer();
            req.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.9.0.13) Gecko/2009080717 Firefox/3.0.13";
            // The Referer header is left off entirely when referer is null or empty.
            if (!String.IsNullOrEmpty(referer))
                req.Referer = referer;
            if (cookies != null)
                req.CookieContainer.Add(cookies);
            // ContentLength must be the byte count, not the string length: "a=é" has 3 characters
            // but 4 UTF-8 bytes.
            byte[] postArray = Encoding.UTF8.GetBytes(postData);
            req.Method = "POST";
            // Method and ContentLength have to be set before GetRequestStream, and the body
            // written before GetResponse sends the request.
            req.ContentLength = postArray.Length;
            req.ContentType = "application/x-www-form-urlencoded";
            using Stream postStream = req.GetRequestStream();
            postStream.Write(postArray, 0, postArray.Length);
            using HttpWebResponse resp = (HttpWebResponse) req.GetResponse();
            // A null cookies argument is replaced by a new collection, so the caller always gets a
            // non-null collection back.
            if (cookies == null)
                cookies = new CookieCollection();
            cookies.Add(req.CookieContainer.GetCookies(req.RequestUri));
            cookies.Add(resp.Cookies);
            StreamReader sr = new StreamReader (resp.GetResponseStream());
            string outStr = sr.ReadToEnd();
            sr.Close();
            resp.Close();
            postStream.Close();
            return outStr;
        }

        /// <summary>
        /// Proxy variant of post with the same ref cookie handling.
        /// </summary>
        public string post (string postData, string referer, ref CookieCollection cookies, WebProxy proxy)
        {
            HttpWebRequest req = (HttpWebRequest) WebRequest.Create (postUrl);
            req.Proxy = proxy;
            req.AllowAutoRedirect = true;
            req.CookieContainer = new CookieContainer();
            req.UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.9.0.13) Gecko/2009080717 Firefox/3.0.13";
            if (!String.IsNullOrEmpty(referer))
                req.Referer = referer;
            if (cookies != null)
                req.CookieContainer.Add(cookies);
            byte[] postArray = Encoding.UTF8.GetBytes(postData);
            req.Method = "POST";
            req.ContentLength = postArray.Length;
            req.ContentType = "application/x-www-form-urlencoded";
            using Stream postStream = req.GetRequestStream();
            postStream.Write(postArray, 0, postArray.Length);
            using HttpWebResponse resp = (HttpWebResponse) req.GetResponse();
            if (cookies == null)
                cookies = new CookieCollection();
            cookies.Add(req.CookieContainer.GetCookies(req.RequestUri));
            cookies.Add(resp.Cookies);
            StreamReader sr = new StreamReader (resp.GetResponseStream());
            string outStr = sr.ReadToEnd();
            sr.Close();
            resp.Close();
            postStream.Close();
            return outStr;
        }
    }
}
