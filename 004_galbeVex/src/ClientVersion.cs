/*
 * Holds a client release: its date, download URL, name and timestamp, all as strings set together
 * by the constructor or changed later through the setters.
 */
namespace galbeVex
{
    public class ClientVersion
    {
        public string Date { get; set; }
        public string DownloadUrl { get; set; }
        public string Name { get; set; }
        public string TimeStamp { get; set; }

        public ClientVersion(string date, string downloadUrl, string name, string timeStamp)
        {
            Date = date;
            DownloadUrl = downloadUrl;
            Name = name;
            TimeStamp = timeStamp;
        }
    }
}
