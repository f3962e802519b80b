// Stand-in for the licence server, which can't be had: it listens on 127.0.0.1 and refuses
// every request with 403 and a JSON error {"Code": ..., "Message": ...}.
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace LicenseServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8099;
            using (var listener = Start(port))
            {
                Console.WriteLine($"Licence server stand-in refusing on http://127.0.0.1:{port}/ (Enter stops it)");
                Console.ReadLine();
            }
        }

        /// <summary>Starts refusing on http://127.0.0.1:{port}/; disposing the listener stops it.</summary>
        public static HttpListener Start(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch { return; }
                    var body = Encoding.UTF8.GetBytes("{\"Code\":\"LicenseRefused\",\"Message\":\"The licence server refuses " + context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + "\"}");
                    context.Response.StatusCode = 403;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }
    }
}
