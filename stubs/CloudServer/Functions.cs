// Plain stand-in for the printer-counters back end (its cloud functions, realtime database and
// version downloads), which commands the client machines. It runs on loopback only.
// This file holds the cloud functions and the version downloads.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CloudServer
{
    class Functions
    {
        readonly Database database;
        readonly ConcurrentDictionary<string, string> customers = new ConcurrentDictionary<string, string>();
        readonly ConcurrentDictionary<string, string> sites = new ConcurrentDictionary<string, string>();
        readonly ConcurrentDictionary<string, byte[]> versions = new ConcurrentDictionary<string, byte[]>();

        public Functions(Database database)
        {
            this.database = database;
        }

        public void Handle(HttpListenerContext context, string path)
        {
            HttpListenerRequest request = context.Request;
            string[] segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string name = segments.Length > 0 ? segments[segments.Length - 1] : "";

            if (name == "UploadPrinters")
            {
                JObject answer = UploadPrinters(request);
                Program.Print(request.HttpMethod + " " + path + " printers=" + (answer.Value<int>("Code") == 200 ? answer.Value<string>("Message") : "none"));
                Program.SendJson(context.Response, 200, answer);
                return;
            }

            Program.Print(request.HttpMethod + " " + Uri.UnescapeDataString(request.RawUrl));
            if (segments.Length >= 2 && segments[segments.Length - 2] == "Versions")
            {
                if (versions.TryGetValue(name, out byte[] package))
                    Program.Send(context.Response, 200, "application/octet-stream", package);
                else
                    Program.SendJson(context.Response, 404, Program.Answer(404, "No such version file: " + name));
                return;
            }

            // Results travel in the body's Code with HTTP 200; only an unknown function is an HTTP 404.
            JObject result = Call(name, request.QueryString);
            if (result == null)
                Program.SendJson(context.Response, 404, Program.Answer(404, "Unknown function: " + name));
            else
                Program.SendJson(context.Response, 200, result);
        }

        JObject Call(string name, System.Collections.Specialized.NameValueCollection query)
        {
            string Arg(string key) => query[key] ?? "";
            string dealer = Arg("DealerKey"), customer = Arg("CustomerKey"), siteKey = Arg("SiteKey");
            switch (name)
            {
                case "GetDealerKey":
                    return Arg("UID") == "" ? Program.Answer(404, "No dealer for an empty UID") : Program.Answer(200, "DK-" + Arg("UID"));
                case "GetCustomerKey":
                    return Lookup(customers, dealer + "\n" + Arg("CustomerName"), "No such customer");
                case "CreateCustomer":
                    return Program.Answer(200, customers.GetOrAdd(dealer + "\n" + Arg("CustomerName"), k => "CK-" + Hash(k)));
                case "GetSiteKey":
                    return Lookup(sites, dealer + "\n" + customer + "\n" + Arg("SiteName"), "No such site");
                case "CreateSite":
                    return Program.Answer(200, sites.GetOrAdd(dealer + "\n" + customer + "\n" + Arg("SiteName"), k => "SK-" + Hash(k)));
                case "ClientLog":
                case "SetClientInfo":
                case "SetClientUninstall":
                case "SetSignal":
                case "RefreshPrinterStarted":
                case "ClientAlive":
                    return Program.Answer(200, "OK");
                case "DownloadClientVersion":
                    return Arg("VersionKey") == "" ? Program.Answer(999, "No VersionKey given") : MakeVersion(Arg("VersionKey"));
                case "ClientRestart":
                    database.Write(new[] { "ClientRestart", "Restarter", siteKey, "Status" }, Arg("Status"));
                    return Program.Answer(200, "OK");
                case "CheckServerAlive":
                case "UncheckServerAlive":
                    database.Write(new[] { "UpdateClient", siteKey, "ServerAlive" }, name == "CheckServerAlive" ? "true" : "false");
                    return Program.Answer(200, "OK");
                default:
                    return null;
            }
        }

        static JObject Lookup(ConcurrentDictionary<string, string> keys, string id, string notFound)
        {
            return keys.TryGetValue(id, out string key) ? Program.Answer(200, key) : Program.Answer(999, notFound);
        }

        static string Hash(string text)
        {
            return Md5Hex(Encoding.UTF8.GetBytes(text)).Substring(0, 10);
        }

        static string Md5Hex(byte[] bytes)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }

        JObject MakeVersion(string versionKey)
        {
            byte[] package = Encoding.UTF8.GetBytes("LocalPrinterCounters package " + versionKey);
            string safeKey = Regex.Replace(versionKey, "[^A-Za-z0-9._-]", "_");
            string name = "LocalPrinterCounters_" + safeKey + "." + Md5Hex(package) + ".zip";
            versions[name] = package;
            return Program.Answer(200, new JObject
            {
                ["Date"] = DateTime.Now.ToString("yyyy-MM-dd"),
                ["DownloadUrl"] = "http://127.0.0.1:" + Program.Port + "/Versions/" + name,
                ["Name"] = name,
                ["TimeStamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
            });
        }

        // Finds the multipart part that carries a filename and reads it as a JSON array of printers.
        static JObject UploadPrinters(HttpListenerRequest request)
        {
            Match boundary = Regex.Match(request.ContentType ?? "", "boundary=\"?([^\";]+)\"?");
            if (!boundary.Success)
                return Program.Answer(400, "Expected multipart/form-data");
            // Latin-1 keeps every byte as one char, so the file bytes survive the string split.
            Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
            string body = latin1.GetString(Program.ReadBody(request));
            foreach (string part in body.Split(new[] { "--" + boundary.Groups[1].Value }, StringSplitOptions.None))
            {
                int split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (split < 0 || !part.Substring(0, split).Contains("filename="))
                    continue;
                string content = part.Substring(split + 4);
                if (content.EndsWith("\r\n"))
                    content = content.Substring(0, content.Length - 2);
                try
                {
                    JArray printers = JArray.Parse(Encoding.UTF8.GetString(latin1.GetBytes(content)));
                    return Program.Answer(200, printers.Count.ToString());
                }
                catch (Exception err)
                {
                    return Program.Answer(400, "The uploaded file is not a JSON array: " + err.Message);
                }
            }
            return Program.Answer(400, "No file part in the upload");
        }
    }
}
