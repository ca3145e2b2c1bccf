// Stand-in for the realtime-database client: reads the REST event stream
// (GET <path>.json, Accept: text/event-stream) on a background thread.
using System;
using System.IO;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Firebase.Streaming
{
    class FirebaseSubscription<T> : IObservable<FirebaseEvent<T>>
    {
        readonly string url;

        public FirebaseSubscription(string url)
        {
            this.url = url;
        }

        public IDisposable Subscribe(IObserver<FirebaseEvent<T>> observer)
        {
            var stream = new Stream(url, observer);
            new Thread(stream.Read) { IsBackground = true }.Start();
            return stream;
        }

        class Stream : IDisposable
        {
            readonly string url;
            readonly IObserver<FirebaseEvent<T>> observer;
            WebResponse response;
            bool disposed;

            public Stream(string url, IObserver<FirebaseEvent<T>> observer)
            {
                this.url = url;
                this.observer = observer;
            }

            public void Read()
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Accept = "text/event-stream";
                    request.Timeout = Timeout.Infinite;
                    request.ReadWriteTimeout = Timeout.Infinite;
                    response = request.GetResponse();
                    using (var reader = new StreamReader(response.GetResponseStream()))
                    {
                        string eventName = null, data = null, line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (line.StartsWith("event:"))
                                eventName = line.Substring(6).Trim();
                            else if (line.StartsWith("data:"))
                                data = line.Substring(5).Trim();
                            else if (line.Length == 0 && eventName != null)
                            {
                                Dispatch(eventName, data);
                                eventName = data = null;
                            }
                        }
                    }
                    // The stub never reconnects: the end of the stream or an error reaches the
                    // observer once and reading stops. The library instead reports the error and
                    // opens the stream again.
                    if (!disposed)
                        observer.OnCompleted();
                }
                catch (Exception e)
                {
                    if (!disposed)
                        observer.OnError(e);
                }
            }

            void Dispatch(string eventName, string data)
            {
                if (eventName == "keep-alive")
                    return;
                // Events such as cancel or auth_revoked throw here and end the subscription.
                if (eventName != "put" && eventName != "patch")
                    throw new WebException("Event stream ended: " + eventName + " " + data);

                JObject message = JObject.Parse(data);
                string path = ((string)message["path"] ?? "/").Trim('/');
                JToken value = message["data"];
                if (path.Length > 0 && eventName == "put")
                    Send(path, value);
                else if (value is JObject children)
                {
                    foreach (var child in children.Properties())
                        Send(path.Length > 0 ? path + "/" + child.Name : child.Name, child.Value);
                }
            }

            void Send(string key, JToken value)
            {
                if (value == null || value.Type == JTokenType.Null)
                    observer.OnNext(new FirebaseEvent<T>(key, default(T), FirebaseEventType.Delete));
                else
                    observer.OnNext(new FirebaseEvent<T>(key, value.ToObject<T>(), FirebaseEventType.InsertOrUpdate));
            }

            public void Dispose()
            {
                disposed = true;
                if (response != null)
                    response.Close();
            }
        }
    }
}
