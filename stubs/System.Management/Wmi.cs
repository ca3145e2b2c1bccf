// Plain stand-in for WMI (System.Management): reads the few WMI classes the programs ask for
// from this machine, used only where the build is not on Windows. Unknown classes give nothing.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    static class Wmi
    {
        // SELECT <columns> FROM <class> [WHERE ProcessId = <n>]
        static readonly Regex QueryPattern = new Regex(
            @"^\s*SELECT\s+.+?\s+FROM\s+(?<class>\w+)(\s+WHERE\s+ProcessId\s*=\s*'?(?<pid>\d+)'?)?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        internal static IEnumerable<ManagementBaseObject> Query(string query)
        {
            Match m = QueryPattern.Match(query ?? "");
            if (!m.Success)
                throw new ArgumentException("Query not understood by this stand-in: " + query, nameof(query));
            int? pid = m.Groups["pid"].Success ? int.Parse(m.Groups["pid"].Value) : (int?)null;
            return Instances(m.Groups["class"].Value, pid);
        }

        /// <param name="processId">Only for Win32_Process: the one process wanted, or null for all.</param>
        internal static IEnumerable<ManagementBaseObject> Instances(string className, int? processId)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_networkadapterconfiguration": return NetworkAdapters();
                case "win32_process": return Processes(processId);
                case "win32_usbhub": return UsbDevices();
                default: return Enumerable.Empty<ManagementBaseObject>();
            }
        }

        static ManagementObject Object(params (string name, object value)[] properties) =>
            new ManagementObject(properties.Select(p => new PropertyData(p.name, p.value)));

        // One per network interface, loopback left out as Windows lists none.
        static IEnumerable<ManagementBaseObject> NetworkAdapters()
        {
            var list = new List<ManagementBaseObject>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                IPInterfaceProperties ip = nic.GetIPProperties();
                // IPv4 first, then IPv6, as Windows lists them.
                var unicast = ip.UnicastAddresses
                    .OrderBy(a => a.Address.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).ToList();
                var gateways = ip.GatewayAddresses.Select(g => g.Address)
                    .OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).ToList();
                bool hasIPv4 = unicast.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                byte[] mac = nic.GetPhysicalAddress().GetAddressBytes();

                list.Add(Object(
                    ("ipEnabled", hasIPv4 && nic.OperationalStatus == OperationalStatus.Up),
                    ("Caption", nic.Description),
                    ("ServiceName", nic.Name),
                    ("MACAddress", mac.Length == 0 ? null : string.Join(":", mac.Select(b => b.ToString("X2")))),
                    ("IPAddress", ArrayOrNull(unicast.Select(a => a.Address.ToString().Split('%')[0]))), // no zone, as WMI
                    ("IPSubnet", ArrayOrNull(unicast.Select(Subnet))),
                    ("DefaultIPGateway", ArrayOrNull(gateways.Select(a => a.ToString())))));
            }
            return list;
        }

        // The IPv4 mask; Mono gives no IPv6 prefix length.
        static string Subnet(UnicastIPAddressInformation a) =>
            a.Address.AddressFamily == AddressFamily.InterNetwork ? a.IPv4Mask?.ToString() : null;

        // WMI gives null, not an empty array, when there is nothing to list.
        static string[] ArrayOrNull(IEnumerable<string> items)
        {
            string[] array = items.ToArray();
            return array.Length == 0 ? null : array;
        }

        // From /proc/<id>/cmdline; a process that doesn't exist, or no ProcessId, gives no object.
        static IEnumerable<ManagementBaseObject> Processes(int? processId)
        {
            string file = "/proc/" + processId + "/cmdline";
            if (!processId.HasValue || !File.Exists(file))
                return Enumerable.Empty<ManagementBaseObject>();
            string commandLine = Encoding.UTF8.GetString(File.ReadAllBytes(file)).Replace('\0', ' ').TrimEnd(' ');
            return new[] { Object(("ProcessId", (uint)processId.Value), ("CommandLine", commandLine)) };
        }

        // One per folder with an idVendor file under USB_DEVICES_DIR (default /sys/bus/usb/devices).
        static IEnumerable<ManagementBaseObject> UsbDevices()
        {
            string root = Environment.GetEnvironmentVariable("USB_DEVICES_DIR");
            if (string.IsNullOrEmpty(root))
                root = "/sys/bus/usb/devices";
            var list = new List<ManagementBaseObject>();
            if (!Directory.Exists(root))
                return list;
            foreach (string dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
            {
                string vendor = ReadLine(dir, "idVendor");
                if (vendor == null)
                    continue;
                string product = ReadLine(dir, "product");
                string manufacturer = ReadLine(dir, "manufacturer");
                string name = product ?? "USB Device";
                string id = "USB\\VID_" + vendor.ToUpperInvariant() + "&PID_" + (ReadLine(dir, "idProduct") ?? "").ToUpperInvariant()
                    + "\\" + (ReadLine(dir, "serial") ?? Path.GetFileName(dir));
                list.Add(Object(
                    ("Name", name),
                    ("DeviceID", id),
                    ("PNPDeviceID", id),
                    ("Description", manufacturer != null && product != null ? manufacturer + " " + product : name)));
            }
            return list;
        }

        // The file's text trimmed, or null when it is missing, unreadable or empty.
        static string ReadLine(string dir, string file)
        {
            try
            {
                string text = File.ReadAllText(Path.Combine(dir, file)).Trim();
                return text.Length == 0 ? null : text;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
