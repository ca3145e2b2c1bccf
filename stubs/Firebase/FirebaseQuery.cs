// Stand-in for the realtime-database client: a path in the database.
using System;
using Firebase.Streaming;

namespace Firebase.Query
{
    public class FirebaseQuery
    {
        public string Url { get; private set; }

        public FirebaseQuery(string url)
        {
            Url = url;
        }

        /// <summary>
        /// Each subscription opens its own event stream on this path.
        /// </summary>
        public IObservable<FirebaseEvent<T>> AsObservable<T>()
        {
            return new FirebaseSubscription<T>(Url + ".json");
        }
    }
}
