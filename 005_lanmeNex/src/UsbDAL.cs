/*
 * Lists the USB hubs reported by WMI's Win32_USBHub class as USBInfo objects, each carrying
 * selected fields plus every property as a "Name: value" line.
 */
using galbeVex;
using System.Collections.Generic;
using System.Management;

namespace lanmeNex
{
    public class UsbDAL
    {
        public List<USBInfo> GetUsbDevices()
        {
            List<USBInfo> ret = new List<USBInfo>();

            ManagementObjectCollection collection;

            // The searcher is disposed right after Get; the returned collection is enumerated
            // afterwards and disposed at the end.
            using (var searcher = new ManagementObjectSearcher(@"Select * From Win32_USBHub"))
                collection = searcher.Get();

            foreach (var device in collection)
            {
                string name = (string)device.GetPropertyValue("Name");
                string hexDeviceID = (string)device.GetPropertyValue("DeviceID");
                string decDeviceID = (string)device.GetPropertyValue("DeviceID");
                string pnpDeviceID = (string)device.GetPropertyValue("PNPDeviceID");
                string description = (string)device.GetPropertyValue("Description");

                USBInfo usbInfo = new USBInfo(name, hexDeviceID, decDeviceID, pnpDeviceID, description);

                foreach (var property in device.Properties)
                {
                    string propertyName = property.Name;
                    // Null property values become the text NULL, so every property yields one
                    // line.
                    string propertyValue = (device.GetPropertyValue(property.Name) != null ? device.GetPropertyValue(property.Name).ToString() : "NULL");
                    string propertyText = string.Format("{0}: {1}", propertyName, propertyValue);
                    usbInfo.Properties.Add(propertyText);
                }

                ret.Add(usbInfo);
                // Each device object is disposed once its data are copied into usbInfo.
                device.Dispose();
            }

            collection.Dispose();

            return ret;

        }
    }
}
