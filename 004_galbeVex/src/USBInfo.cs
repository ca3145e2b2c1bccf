using System.Collections.Generic;

namespace galbeVex
{
    /// <summary>
    /// One USB device as WMI lists it, with every property as "Name: Value" text.
    /// </summary>
    public class USBInfo
    {
        public string Name { get; set; }
        public string HexDeviceID { get; set; }
        public string DecDeviceID { get; set; }
        public string PnpDeviceID { get; set; }
        public string Description { get; set; }
        public List<string> Properties { get; set; }

        public USBInfo(string name, string hexDeviceID, string decDeviceID, string pnpDeviceID, string description)
        {
            Name = name;
            HexDeviceID = hexDeviceID;
            DecDeviceID = decDeviceID;
            PnpDeviceID = pnpDeviceID;
            Description = description;
            Properties = new List<string>();
        }
    }
}
