// Stand-in for the realtime-database client (no package for it is served here): it reads the
// database's REST event stream and hands each change to the subscribed observer.
using Firebase.Query;

namespace Firebase
{
    public class FirebaseOptions
    {
    }

    public class FirebaseClient
    {
        readonly string baseUrl;

        public FirebaseClient(string baseUrl) : this(baseUrl, null)
        {
        }

        public FirebaseClient(string baseUrl, FirebaseOptions options)
        {
            this.baseUrl = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
        }

        public FirebaseQuery Child(string path)
        {
            return new FirebaseQuery(baseUrl + path.Trim('/'));
        }
    }
}
