// Plain stand-in for the printer-counters back end (its cloud functions, realtime database and
// version downloads), which commands the client machines. It runs on loopback only.
// This file holds the realtime database: a JSON tree in memory, REST reads and writes, and
// event streams that are told about every write that touches their path.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    class Database
    {
        class EventStream
        {
            public string[] Path;
            public HttpListenerResponse Response;
        }

        // One lock guards the tree and the stream list, so every stream sees writes in order.
        readonly object gate = new object();
        readonly List<EventStream> streams = new List<EventStream>();
        JObject root = new JObject();

        /// <summary>
        /// Only GET, PUT and DELETE are served, and query parameters are ignored. Firebase's REST
        /// API also accepts POST, which pushes a child under a generated key, and PATCH, which
        /// updates several children; both get 405 here.
        /// </summary>
        public void Handle(HttpListenerContext context, string path)
        {
            HttpListenerRequest request = context.Request;
            string[] segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (request.HttpMethod == "GET" && (request.Headers["Accept"] ?? "").Contains("text/event-stream"))
            {
                OpenStream(context.Response, segments);
            }
            else if (request.HttpMethod == "GET")
            {
                Program.SendJson(context.Response, 200, Read(segments));
            }
            else if (request.HttpMethod == "PUT" || request.HttpMethod == "DELETE")
            {
                JToken value = null;
                if (request.HttpMethod == "PUT")
                {
                    try { value = JToken.Parse(Encoding.UTF8.GetString(Program.ReadBody(request))); }
                    catch (JsonException err)
                    {
                        Program.SendJson(context.Response, 400, new JObject { ["error"] = "Invalid JSON: " + err.Message });
                        return;
                    }
                }
                Write(segments, value);
                Program.SendJson(context.Response, 200, Read(segments));
            }
            else
            {
                Program.SendJson(context.Response, 405, new JObject { ["error"] = "Method not allowed" });
            }
        }

        public JToken Read(string[] path)
        {
            lock (gate)
            {
                JToken node = root;
                foreach (string segment in path)
                {
                    node = (node as JObject)?[segment];
                    if (node == null)
                        return null;
                }
                return node.DeepClone();
            }
        }

        // Sets the value at path (null or a JSON null deletes it) and tells the open streams.
        public void Write(string[] path, JToken value)
        {
            if (value != null && value.Type == JTokenType.Null)
                value = null;
            lock (gate)
            {
                if (path.Length == 0)
                {
                    root = value as JObject ?? new JObject();
                }
                else
                {
                    JObject node = root;
                    foreach (string segment in path.Take(path.Length - 1))
                    {
                        if (!(node[segment] is JObject child))
                        {
                            if (value == null)
                                break;
                            node[segment] = child = new JObject();
                        }
                        node = child;
                    }
                    string last = path[path.Length - 1];
                    // Deleting leaves any parents that become empty, and a PUT of {} stores an
                    // empty object, whereas Firebase keeps no empty nodes.
                    if (value == null)
                        node.Remove(last);
                    else
                        node[last] = value.DeepClone();
                }
                Notify(path);
            }
        }

        /// <summary>
        /// The stream carries only put events and never the keep-alive events Firebase sends on
        /// idle streams.
        /// </summary>
        void OpenStream(HttpListenerResponse response, string[] path)
        {
            response.StatusCode = 200;
            response.ContentType = "text/event-stream";
            response.SendChunked = true;
            response.Headers["Cache-Control"] = "no-cache";
            var stream = new EventStream { Path = path, Response = response };
            lock (gate)
            {
                if (Send(stream, "/", Read(path)))
                    streams.Add(stream);
            }
            // The response stays open; later writes reach it through Notify.
        }

        void Notify(string[] written)
        {
            foreach (EventStream stream in streams.ToList())
            {
                bool ok = true;
                if (StartsWith(written, stream.Path))
                    ok = Send(stream, "/" + string.Join("/", written.Skip(stream.Path.Length)), Read(written));
                else if (StartsWith(stream.Path, written))
                    ok = Send(stream, "/", Read(stream.Path));
                if (!ok)
                    streams.Remove(stream);
            }
        }

        static bool StartsWith(string[] path, string[] prefix)
        {
            return path.Length >= prefix.Length && prefix.SequenceEqual(path.Take(prefix.Length));
        }

        static bool Send(EventStream stream, string path, JToken data)
        {
            var put = new JObject { ["path"] = path, ["data"] = data ?? JValue.CreateNull() };
            byte[] bytes = Encoding.UTF8.GetBytes("event: put\ndata: " + put.ToString(Formatting.None) + "\n\n");
            try
            {
                stream.Response.OutputStream.Write(bytes, 0, bytes.Length);
                stream.Response.OutputStream.Flush();
                return true;
            }
            catch (Exception)
            {
                try { stream.Response.Abort(); } catch { }
                return false;
            }
        }
    }
}
