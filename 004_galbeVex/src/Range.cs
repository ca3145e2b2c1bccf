/*
 * Holds an IPv4 address range as a pair of strings.
 */
namespace galbeVex
{
    public class Range
    {
        public string FromIP { get; set; }
        public string ToIP { get; set; }

        public Range()
        {
            FromIP = "";
            ToIP = "";
        }

        public Range(string currentIP)
        {
            var firstDotPos = currentIP.LastIndexOf('.');
            FromIP = currentIP.Substring(0, firstDotPos) + ".1";
            ToIP = currentIP.Substring(0, firstDotPos) + ".254";
        }
        public Range(string fromIP, string toIP)
        {
            FromIP = fromIP;
            ToIP = toIP;
        }
    }
}
