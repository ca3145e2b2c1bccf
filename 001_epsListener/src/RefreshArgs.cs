/*
 * Event data pairing a site key with a printer MAC address.
 */
namespace epsListener
{
    using System;
    public class RefreshArgs : EventArgs
    {
        public string SiteKey { get; set; }
        public string MacAddress { get; set; }
    }
}
