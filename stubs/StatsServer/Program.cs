// Stand-in for the cloud's install-stats endpoint (Strings.ChannelsUrl + /stats/installstats):
// listens on 127.0.0.1, answers every POST with 200 and appends the request's path and form
// fields, still form-encoded, as one line to a file.
// Usage: StatsServer.exe <port> <file>
using System;
using System.IO;
using System.Net;
using System.Text;

namespace StatsServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string prefix = string.Format("http://127.0.0.1:{0}/", args[0]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("listening on " + prefix);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                {
                    body = reader.ReadToEnd();
                }
                File.AppendAllText(args[1], context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + body + "\n");
                byte[] answer = Encoding.UTF8.GetBytes("OK");
                context.Response.StatusCode = 200;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
