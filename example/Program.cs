namespace MyHtml.Example
{
    using System;
    using System.Net;

    /// <summary>
    /// Usage: URL [FORMDATA]. Prints the page, its cookies, and with FORMDATA the post's answer
    /// and the cookies held after it, one name=value a line.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            HtmlWebPage page = new HtmlWebPage(args[0]);
            Console.WriteLine(page.getWebPage());
            CookieCollection cookies = page.getCookies();
            Print(cookies);
            if (args.Length > 1)
            {
                Console.WriteLine(page.post(args[1], args[0], ref cookies));
                Print(cookies);
            }
        }

        private static void Print(CookieCollection cookies)
        {
            foreach (Cookie cookie in cookies)
                Console.WriteLine(cookie.Name + "=" + cookie.Value);
        }
    }
}
