// Stand-in for the realtime-database client: one change under the watched path.
namespace Firebase.Streaming
{
    public enum FirebaseEventType
    {
        InsertOrUpdate,
        Delete
    }

    public class FirebaseEvent<T>
    {
        public string Key { get; private set; }
        public T Object { get; private set; }
        public FirebaseEventType EventType { get; private set; }

        public FirebaseEvent(string key, T obj, FirebaseEventType eventType)
        {
            Key = key;
            Object = obj;
            EventType = eventType;
        }
    }
}
