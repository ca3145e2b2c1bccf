// Plain stand-in for the printer-counters back end (its cloud functions, realtime database and
// version downloads), which commands the client machines. It runs on loopback only.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    static class Program
    {
        public static int Port = 8090;
        static readonly object printLock = new object();

        static int Main(string[] args)
        {
            if (args.Length > 0 && !int.TryParse(args[0], out Port))
            {
                Console.Error.WriteLine("usage: CloudServer.exe [port]");
                return 2;
            }
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            Print("Listening on http://127.0.0.1:" + Port + "/");

            var database = new Database();
            var functions = new Functions(database);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                new Thread(() => Handle(context, database, functions)) { IsBackground = true }.Start();
            }
        }

        public static void Print(string line)
        {
            lock (printLock) Console.WriteLine(line);
        }

        static void Handle(HttpListenerContext context, Database database, Functions functions)
        {
            HttpListenerRequest request = context.Request;
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            try
            {
                if (path.EndsWith(".json", StringComparison.Ordinal))
                {
                    Print(request.HttpMethod + " " + Uri.UnescapeDataString(request.RawUrl));
                    database.Handle(context, path.Substring(0, path.Length - ".json".Length));
                }
                else
                {
                    functions.Handle(context, path);
                }
            }
            catch (Exception err)
            {
                Print("error handling " + path + ": " + err.Message);
                try { SendJson(context.Response, 500, Answer(500, err.Message)); } catch { }
            }
        }

        public static JObject Answer(int code, object message)
        {
            return new JObject { ["Code"] = code, ["Message"] = message == null ? null : JToken.FromObject(message) };
        }

        public static void SendJson(HttpListenerResponse response, int status, JToken body)
        {
            string text = body == null ? "null" : body.ToString(Formatting.None);
            Send(response, status, "application/json", Encoding.UTF8.GetBytes(text));
        }

        public static void Send(HttpListenerResponse response, int status, string contentType, byte[] bytes)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        public static byte[] ReadBody(HttpListenerRequest request)
        {
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}
