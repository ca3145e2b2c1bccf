/*
 * Builds a printer record from discovery output and exports it as text or JSON. The main
 * constructor reads "key=value" strings from two lists: the info list fills identity fields, the
 * results list fills model, page count and status, and Settings supplies the account keys. Each
 * constructor that takes a Log calls InitPrinter, which stamps the creation time and turns null
 * string properties into empty strings. IsValidPrinter then fills fallback values in place and
 * reports the first missing key. CopyObject, ToString and ToJson copy or dump the public
 * properties.
 */
using epsLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace galbeVex
{
    public class Printer : EventArgs
    {
        #region Objects

        /// <summary>
        /// Set only by the constructors that take a Log. IsValidPrinter and the main constructor
        /// write to it.
        /// </summary>
        Log log;

        #endregion

        #region Network Data

        /// <summary>
        /// Filled from Settings.AuthKey by the main constructor, and the first value IsValidPrinter
        /// checks.
        /// </summary>
        public string UID { get; set; }
        public string MacAddress { get; set; }
        public string IPAddress { get; set; }
        public bool IsUSB { get; set; }
        /// <summary>
        /// Set by InitPrinter from the local clock when the object is built; LoggedInt holds the
        /// same moment in the compact format.
        /// </summary>
        public string Logged { get; set; }
        public string LoggedInt { get; set; }
        /// <summary>
        /// The main constructor builds this from the info list as the Manufacturer value, a space,
        /// then ModelName.
        /// </summary>
        public string PrinterName { get; set; }
        public string ModelName { get; set; }
        public string PrinterSerial { get; set; }
        public string HostName { get; set; }
        public string PrinterLocation { get; set; }
        public string Location { get; set; }
        public string Community { get; set; }
        public string Contact { get; set; }
        public string ClientNum { get; set; }
        
        #endregion

        #region Printer Data

        /// <summary>
        /// -1 when the main constructor gets no results list; 0 when the reported value is not an
        /// integer (see GetPageCount).
        /// </summary>
        public int PageCount { get; set; }

        public int A3Black { get; set; }
        public int A3Color { get; set; }
        public int A4Black { get; set; }
        public int A4Color { get; set; }
        public int Copy { get; set; }
        public int Duplex { get; set; }
        public int Fax { get; set; }
        public int Scan { get; set; }

        public string BlackTonerLeft { get; set; }
        public string MagentaTonerLeft { get; set; }
        public string YellowTonerLeft { get; set; }
        public string CyanTonerLeft { get; set; }

        public string Status { get; set; }
        public string ErrorString { get; set; }

        /// <summary>
        /// Set to "Ready" by the address constructor and the main constructor.
        /// </summary>
        public string IsRefresh { get; set; }
        public string DealerKey { get; set; }
        public string CustomerKey { get; set; }
        public string SiteKey { get; set; }

        #endregion

        #region System Data

        public bool IsSend { get; set; }
        /// <summary>
        /// The only public property that CopyObject does not copy.
        /// </summary>
        public bool IsSelected { get; set; }

        /// <summary>
        /// Logged uses the first format and LoggedInt the second, which has no separators and stops
        /// at minutes.
        /// </summary>
        private string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        private string DateTimeIntFormat = "yyyyMMddHHmm";

        #endregion

        #region Construtors
        
        /// <summary>
        /// Leaves log unset and skips InitPrinter, so string properties stay null. IsValidPrinter
        /// throws NullReferenceException at its first log call on such an instance.
        /// </summary>
        public Printer()
        {
        }

        public Printer(Log mLog)
        {
            log = mLog;
            InitPrinter();
        }

        /// <summary>
        /// The MAC is normalised by FormatMAC before InitPrinter runs, so the null-to-empty pass
        /// keeps it.
        /// </summary>
        public Printer(Log mLog, string ipAddress, string macAddress)
        {
            log = mLog;
            IPAddress = ipAddress;
            MacAddress = FormatMAC(macAddress);
            IsRefresh = "Ready";
            InitPrinter();
        }

        /// <summary>
        /// Order matters. InitPrinter runs before the identity fields are blanked and refilled.
        /// PrinterName is composed right after the info list, before the results list can change
        /// ModelName. The settings keys are set last.
        /// </summary>
        public Printer(Log mLog, string macAddress, List<string> infoList, List<string> resultsList, Settings settings, PrinterType printerType)
        {
            log = mLog;

            log.Write(Severity.Trace, "Received printer type: " + printerType.ToString());
            
            if (macAddress != null)
            { MacAddress = FormatMAC(macAddress.ToString()); }
            else
            { MacAddress = ""; }
            // IsUSB later lets IsValidPrinter accept a missing IPAddress.
            IsUSB = (printerType == PrinterType.USB);

            IsRefresh = "Ready";

            InitPrinter();

            // Blanked so that an info-list value replaces one of these only when that value is
            // present.
            IPAddress = "";
            PrinterName = "";
            ModelName = "";
            PrinterSerial = "";
            Community = "";
            HostName = "";
            
            if (infoList != null)
            {
                foreach (string info in infoList)
                {
                    try
                    {
                        // An entry must be non-blank and contain '='. Split keeps only the text
                        // between the first and second '=', so "Community=a=b" yields "a".
                        if (!string.IsNullOrEmpty(info) && !string.IsNullOrWhiteSpace(info) && info.Contains("="))
                        {
                            string key = info.Split('=')[0];
                            string value = info.Split('=')[1];

                            // A blank key or value is skipped and leaves the "" set above.
                            if (!string.IsNullOrEmpty(key) && !string.IsNullOrWhiteSpace(key) && !string.IsNullOrEmpty(value) && !string.IsNullOrWhiteSpace(value))
                            {
                                // Both sides pass through ClearChars, so "Serial=AB/12" stores
                                // "AB12".
                                key = ClearChars(key, ",/\\~@$'\"");
                                value = ClearChars(value, ",/\\~@$'\"");

                                switch (key)
                                {
                                    case "IPAddress":
                                        IPAddress = value;
                                        break;
                                    case "Manufacturer":
                                        PrinterName = value;
                                        break;
                                    case "ModelName":
                                        ModelName = value;
                                        break;
                                    case "Serial":
                                        // The first non-empty Serial wins; any later Serial entry
                                        // is ignored.
                                        if (string.IsNullOrEmpty(PrinterSerial))
                                            PrinterSerial = value;
                                        break;
                                    case "Community":
                                        Community = value;
                                        break;
                                    case "HostName":
                                        HostName = value;
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing entry is logged through a LogItem tagged with the current
                        // ModelName, and the loop moves on to the next entry.
                        LogItem logItem = new LogItem(ModelName, Severity.Error, ex.Message);
                        logItem.WriteLine();
                    }
                }
            }

            // Composed from the info-list ModelName. If neither Manufacturer nor ModelName was
            // read, PrinterName becomes a single space.
            PrinterName = PrinterName + " " + ModelName;

            if (resultsList != null)
            {
                foreach (string result in resultsList)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(result) && !string.IsNullOrWhiteSpace(result))
                        {
                            // Splits at the first '=' only, so the value keeps any later '='
                            // signs: "Status=online=true||display=Ready" gives key "Status" and
                            // value "online=true||display=Ready".
                            int pos = result.IndexOf('=');
                            int len = result.Length;

                            if (pos >= 0)
                            {
                                string key = result.Substring(0, pos);
                                string value = result.Substring(pos + 1, len - pos - 1);

                                // Quotes and the ClearChars set, which includes '$', are removed.
                                // '|' and '=' are kept, and GetStatus and GetMessage rely on them.
                                key = key.Replace("\"", "");
                                value = value.Replace("\"", "");
                                key = ClearChars(key, ",/\\~@$'\"");
                                value = ClearChars(value, ",/\\~@$'\"");

                                if (!string.IsNullOrEmpty(key) && !string.IsNullOrWhiteSpace(key) && !string.IsNullOrEmpty(value) && !string.IsNullOrWhiteSpace(value))
                                {
                                    switch (key)
                                    {
                                        // A ModelName here replaces the info-list one, but
                                        // PrinterName has already been built from the earlier
                                        // value.
                                        case "ModelName":
                                            ModelName = value;
                                            break;
                                        case "PageCount":
                                            PageCount = GetPageCount(value);
                                            break;
                                        case "Status":
                                            // The same raw value feeds both GetStatus and
                                            // GetMessage.
                                            Status = GetStatus(value);
                                            ErrorString = GetMessage(value);
                                            break;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the exception message is written, and parsing continues with the
                        // next entry.
                        log.WriteConsole(Severity.Error, ex.Message);
                    }
                }
            }
            else
            {
                // With no results list, model, serial and status are cleared and PageCount is set
                // to -1. This also discards any Serial and ModelName read from the info list.
                ModelName = "";
                PageCount = -1;
                Status = "";
                ErrorString = "";
                PrinterSerial = "";
            }

            if (settings != null)
            {
                UID = settings.AuthKey;
                DealerKey = settings.DealerKey;
                CustomerKey = settings.CustomerKey;
                // Only the first site's key is used. A null or empty Sites array gives "", which
                // IsValidPrinter rejects.
                if (settings.Sites != null && settings.Sites.Count() > 0)
                    SiteKey = settings.Sites[0].SiteKey;
                else
                    SiteKey = "";
            }
            else
            {
                UID = "";
                DealerKey = "";
                CustomerKey = "";
                SiteKey = "";
            }
        }
        #endregion

        /// <summary>
        /// Removes ':', '-', spaces and commas, then rewrites each run of twelve characters as six
        /// dash-joined pairs and upper-cases the result, e.g. "00:1a:2b:3c:4d:5e" becomes
        /// "00-1A-2B-3C-4D-5E". Input shorter than twelve characters is only stripped and
        /// upper-cased, and blank input returns "".
        /// </summary>
        private string FormatMAC(string mac)
        {
            if (string.IsNullOrEmpty(mac) || string.IsNullOrWhiteSpace(mac))
            { return ""; }
            mac = mac.Replace(":", "").Replace("-", "").Replace(" ", "").Replace(",", "");
            var r = new Regex("(.{2})(.{2})(.{2})(.{2})(.{2})(.{2})");
            var macReply = r.Replace(mac, "$1-$2-$3-$4-$5-$6").ToUpper();
            return macReply;
        }

        /// <summary>
        /// Replaces each listed character with '#' and then removes every '#', so a '#' already in
        /// the text is dropped too: ClearChars("a,b#c", ",") returns "abc". Null or empty text
        /// returns "".
        /// </summary>
        private string ClearChars(string txt, string strChars)
        {
            if (!string.IsNullOrEmpty(txt))
            {
                foreach (char c in strChars.ToCharArray())
                    txt = txt.Replace(c, '#');

                txt = txt.Replace("#", "");
                return txt;
            }
            return "";
        }

        /// <summary>
        /// Stamps Logged and LoggedInt with the current local time in the two formats, the same
        /// stamping InitPrinter does itself.
        /// </summary>
        private void InitDateTime()
        {
            DateTime dt = DateTime.Now;
            Logged = dt.ToString(DateTimeFormat);
            LoggedInt = dt.ToString(DateTimeIntFormat);
        }

        /// <summary>
        /// Stamps the creation time, then walks every public property by reflection. A string
        /// property that is null becomes "", so later concatenation and output see empty text
        /// instead of null.
        /// </summary>
        private void InitPrinter()
        {
            DateTime dt = DateTime.Now;
            Logged = dt.ToString(DateTimeFormat);
            LoggedInt = dt.ToString(DateTimeIntFormat);
            
            PropertyInfo[] propertyInfos = this.GetType().GetProperties();

            foreach (PropertyInfo prop in propertyInfos)
            {
                Type type = prop.GetType();
                object value = prop.GetValue(this, null);

                if (prop.PropertyType == typeof(string))
                {
                    string newValue = (value == null) ? "" : value.ToString();
                    prop.SetValue(this, newValue, null);
                }
                else if (prop.PropertyType == typeof(int))
                {
                    int newValue = (value == null) ? -1 : (int)value;
                }
                else if (prop.PropertyType == typeof(bool))
                {
                    bool newValue = (value == null) ? false : (bool)value;
                }
            }
        }

        /// <summary>
        /// TryParse sets 0 on failure, so "12a" or a number too large for int yields 0 rather than
        /// an exception.
        /// </summary>
        private int GetPageCount(string value)
        {
            int numericValue = 0;
            bool isNumeric = int.TryParse(value, out numericValue);
            return numericValue;
        }

        /// <summary>
        /// For a "||"-separated value, looks for a part that contains "online" in any case and an
        /// '='. A value of "true" gives "Online" and any other value gives "Sleep", and the last
        /// such part wins. If no part matches, the text is returned with each "||" turned into '$'.
        /// Without "||" the text is returned unchanged.
        /// </summary>
        private string GetStatus(string value)
        {
            string status = "";

            if (value.Contains("||"))
            {
                value = value.Replace("||", "$");
                string[] items = value.Split('$');
                foreach (string item in items)
                {
                    if (item.ToUpper().Contains("ONLINE") && item.ToUpper().Contains("="))
                    {
                        status = (item.Split('=')[1].ToUpper() == "TRUE") ? "Online" : "Sleep";
                    }
                }

                if (status == "")
                {
                    status = value;
                }
            }
            else
            {
                status = value;
            }

            return status;
        }

        /// <summary>
        /// Like GetStatus but looks for a "display" part and returns its value, so
        /// "online=true||display=Ready" gives "Ready". Text after a second '=' in that part is
        /// dropped.
        /// </summary>
        private string GetMessage(string value)
        {
            string msg = "";

            if (value.Contains("||"))
            {
                value = value.Replace("||", "$");
                string[] items = value.Split('$');
                foreach (string item in items)
                {
                    if (item.ToUpper().Contains("DISPLAY") && item.ToUpper().Contains("="))
                    {
                        msg = item.Split('=')[1];
                    }
                }

                if (msg == "")
                {
                    msg = value;
                }
            }
            else
            {
                msg = value;
            }

            return msg;
        }

        /// <summary>
        /// Copies every public property from printer except IsSelected, while this instance keeps
        /// its own log reference. A null printer throws at the first read.
        /// </summary>
        public void CopyObject(Printer printer)
        {
            UID = printer.UID;
            MacAddress = printer.MacAddress;
            IPAddress = printer.IPAddress;
            IsUSB = printer.IsUSB;
            Logged = printer.Logged;
            LoggedInt = printer.LoggedInt;
            PrinterName = printer.PrinterName;
            ModelName = printer.ModelName;
            PrinterSerial = printer.PrinterSerial;
            HostName = printer.HostName;
            PrinterLocation = printer.PrinterLocation;
            Location = printer.Location;
            Community = printer.Community;
            Contact = printer.Contact;
            ClientNum = printer.ClientNum;
            PageCount = printer.PageCount;
            A3Black = printer.A3Black;
            A3Color = printer.A3Color;
            A4Black = printer.A4Black;
            A4Color = printer.A4Color;
            Copy = printer.Copy;
            Duplex = printer.Duplex;
            Fax = printer.Fax;
            Scan = printer.Scan;
            BlackTonerLeft = printer.BlackTonerLeft;
            MagentaTonerLeft = printer.MagentaTonerLeft;
            YellowTonerLeft = printer.YellowTonerLeft;
            CyanTonerLeft = printer.CyanTonerLeft;
            Status = printer.Status;
            ErrorString = printer.ErrorString;
            IsRefresh = printer.IsRefresh;
            DealerKey = printer.DealerKey;
            CustomerKey = printer.CustomerKey;
            SiteKey = printer.SiteKey;
            IsSend = printer.IsSend;
        }

        public string IsValidPrinter()
        {
            log.Write(Severity.Trace, "IsValidPrinter called");

            if (string.IsNullOrEmpty(UID))
            { return "Missing UID"; }
            if (string.IsNullOrEmpty(DealerKey))
            { return "Missing DealerKey"; }
            if (string.IsNullOrEmpty(CustomerKey))
            { return "Missing CustomerKey"; }
            if (string.IsNullOrEmpty(SiteKey))
            { return "Missing SiteKey"; }
            // This fails only when both serial and MAC are empty; otherwise one copies the other,
            // so the MAC check below cannot fail.
            if (string.IsNullOrEmpty(PrinterSerial))
            {
                if (!string.IsNullOrEmpty(MacAddress))
                    PrinterSerial = MacAddress;
                else
                { return "Missing PrinterSerial"; }
            }
            if (string.IsNullOrEmpty(MacAddress))
            {
                log.Write(Severity.Trace, "Checking IsUSB: " + IsUSB.ToString());
                if (!string.IsNullOrEmpty(PrinterSerial))
                    MacAddress = PrinterSerial;
                else
                { return "Missing MacAddress"; }
            }
            if (string.IsNullOrEmpty(IPAddress))
            {
                if (IsUSB)
                { IPAddress = "127.0.0.1"; }
                else
                { return "Missing IPAddress"; }
            }

            return "OK";
        }

        /// <summary>
        /// Lists each public property as "Name: value" on its own line, writing "NA" for nulls, in
        /// the order reflection returns the properties.
        /// </summary>
        public override string ToString()
        {
            PropertyInfo[] printerInfos = this.GetType().GetProperties();
            StringBuilder sb = new StringBuilder();

            foreach (PropertyInfo printerInfo in printerInfos)
            {
                object infoValue = printerInfo.GetValue(this, null) ?? "NA";
                sb.AppendLine(printerInfo.Name + ": " + infoValue.ToString());
            }

            return sb.ToString();

        }

        /// <summary>
        /// JavaScriptSerializer writes only public members, so the private log field and the format
        /// strings are left out.
        /// </summary>
        public string ToJson()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            var jsonData = serializer.Serialize(this);
            return jsonData;
        }
    }
}
