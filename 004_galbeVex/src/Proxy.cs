/*
 * Holds proxy settings: either disabled, or enabled with an address and port.
 */
namespace galbeVex
{
    public class Proxy
    {
        public bool UseProxy { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }

        public Proxy() { }
        /// <summary>
        /// When useProxy is false, the given address and port are ignored, and Address "" and Port
        /// -1 are stored.
        /// </summary>
        public Proxy(bool useProxy, string address, int port)
        {
            UseProxy = useProxy;
            if (UseProxy)
            {
                Address = address;
                Port = port;
            }
            else
            {
                Address = "";
                Port = -1;
            }
        }

        /// <summary>
        /// Sets the same disabled state as the constructor with useProxy false.
        /// </summary>
        public void Init()
        {
            UseProxy = false;
            Address = "";
            Port = -1;
        }
    }
}
