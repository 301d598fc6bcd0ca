/*
 * The start (plays the site's part and no more): serves the site folder over HTTP on 127.0.0.1.
 * Each request goes to ASP.NET in the site folder's application domain; the user name of an HTTP
 * Basic header becomes the current Sitecore user, and a request without one is anonymous.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Hosting;

namespace Stubs.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = args.SkipWhile(a => a != "--port").Skip(1).Select(int.Parse).DefaultIfEmpty(8427).First();
            var folder = AppDomain.CurrentDomain.BaseDirectory;
            var site = (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/", folder);
            site.Start();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + port + "/");
            while (true)
            {
                var context = listener.GetContext();
                Task.Run(() => Serve(site, context));
            }
        }

        private static void Serve(SiteHost site, HttpListenerContext context)
        {
            try
            {
                byte[] body;
                using (var memory = new MemoryStream()) { context.Request.InputStream.CopyTo(memory); body = memory.ToArray(); }
                string user = null;
                var header = context.Request.Headers["Authorization"];
                if (header != null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                {
                    var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                    user = pair.Split(new[] { ':' }, 2)[0];
                }
                var answer = site.Process(context.Request.HttpMethod, context.Request.Url.AbsolutePath.TrimStart('/'), context.Request.Url.Query.TrimStart('?'), context.Request.ContentType, body, user);
                context.Response.StatusCode = answer.Status;
                context.Response.ContentType = answer.ContentType;
                context.Response.OutputStream.Write(answer.Body, 0, answer.Body.Length);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                context.Response.StatusCode = 500;
            }
            finally { context.Response.Close(); }
        }
    }
}
