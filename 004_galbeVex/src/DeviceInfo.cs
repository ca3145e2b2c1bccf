/*
 * Builds device details from "Key=Value" text entries and shows the device as its manufacturer and
 * serial.
 */
using System.Collections.Generic;

namespace galbeVex
{
    public class DeviceInfo
    {
        public string IPAddress { get; set; }
        public string Manufacturer { get; set; }
        public string ModelName { get; set; }
        public string Serial { get; set; }
        public string Community { get; set; }
        public string HostName { get; set; }

        public DeviceInfo() { }
        /// <summary>
        /// Each entry is split on '='. Known keys fill the matching property and unknown keys are
        /// ignored. A repeated key keeps its last value, and text after a second '=' is dropped, so
        /// "Serial=A=B" stores "A". An entry without '=' throws IndexOutOfRangeException at
        /// item[1], and a null list throws as well.
        /// </summary>
        public DeviceInfo(List<string> infoList)
        {
            foreach (string info in infoList)
            {
                string[] item = info.Split('=');

                switch (item[0].ToString())
                {
                    case "IPAddress":
                        IPAddress = item[1].ToString();
                        break;
                    case "Manufacturer":
                        Manufacturer = item[1].ToString();
                        break;
                    case "ModelName":
                        ModelName = item[1].ToString();
                        break;
                    case "Serial":
                        Serial = item[1].ToString();
                        break;
                    case "Community":
                        Community = item[1].ToString();
                        break;
                    case "HostName":
                        HostName = item[1].ToString();
                        break;
                }
            }
        }

        /// <summary>
        /// Manufacturer "X" and Serial "42" give "X 42"; a null part shows as empty text around the
        /// space.
        /// </summary>
        public override string ToString()
        {
            return Manufacturer + " " + Serial;
        }
    }
}
