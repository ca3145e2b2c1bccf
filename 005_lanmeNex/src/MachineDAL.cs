/*
 * Reports facts about the local machine through three static properties: its trimmed host name, a
 * hardware address chosen from the network adapters, and the first IPv4 address that the host name
 * resolves to. Each property is computed afresh on every read, and none depends on another.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using epsLog;
using galbeVex;

namespace lanmeNex
{
    public class MachineDAL
    {
        public static String MachineName
        {
            get
            {
                try
                {
                    return Environment.MachineName.Trim();
                }
                catch (Exception e)
                {
                    // This failure is written to the console rather than to the log, and the
                    // property yields null.
                    Console.WriteLine("Get MachineName Error : " + e.Message);
                    return null;
                }
            }
        }

        public static String MacAddress
        {
            get
            {
                string retVal = "";
                NetworkInterface[] nic = NetworkInterface.GetAllNetworkInterfaces();

                // Adapters that are up are tried first. The first one whose physical address
                // prints as a non-blank string wins, and blank ones are skipped.
                foreach (NetworkInterface adapter in nic)
                {
                    if (adapter.OperationalStatus == OperationalStatus.Up)
                    {
                        retVal = adapter.GetPhysicalAddress().ToString();

                        if (!String.IsNullOrEmpty(retVal) && !String.IsNullOrWhiteSpace(retVal))
                            break;
                    }
                }

                // All adapters are scanned regardless of status only when no up adapter had an
                // address. If none has one, the empty string is returned.
                if (String.IsNullOrEmpty(retVal) || String.IsNullOrWhiteSpace(retVal))
                {
                    foreach (NetworkInterface adapter in nic)
                    {
                        retVal = adapter.GetPhysicalAddress().ToString();

                        if (!String.IsNullOrEmpty(retVal) && !String.IsNullOrWhiteSpace(retVal))
                            break;
                    }
                }

                return retVal;
            }
        }

        public static String IpAddress
        {
            get
            {
                // Resolves this machine's own name through DNS and returns the first IPv4 address
                // in list order. IPv6 entries are skipped, and an empty string means none was
                // found.
                IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());

                foreach (IPAddress ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }

                return "";
            }
        }
    }
}
