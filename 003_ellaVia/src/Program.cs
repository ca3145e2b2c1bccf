/*
 * Command-line entry point that turns three arguments (severity, title and message) into a
 * CloudLog and sends it as JSON in a query string to a web service. Main loads Settings first,
 * because SendToCloud reads the dealer key, customer key and first site key from that shared
 * static field. CheckRetMessage parses the service reply into a code and a message, and only the
 * string "ERROR" it returns makes the send count as failed. Progress and failures are written to
 * the local log file.
 */
using epsHelper;
using galbeVex;
using lanmeNex;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;

namespace ellaVia
{
    class Program
    {

        /// <summary>
        /// Trace file sits in a Log folder under the application's base directory.
        /// </summary>
        public static String TrcFile = AppDomain.CurrentDomain.BaseDirectory + @"Log\ellaVia.log";
        public static epsLog.Log log = new epsLog.Log("ellaVia", TrcFile);
        private static Settings settings = null;
        private static string sTitle = "";
        /// <summary>
        /// Shape of the service's JSON reply; Newtonsoft matches the fields by name, and a missing
        /// Code stays 0.
        /// </summary>
        public struct RetMessage
        {
            public string Message;
            public int Code;

            public RetMessage(int code, string message)
            {
                this.Code = code;
                this.Message = message;
            }
        }


        static void Main(string[] args)
        {

            AddToLog("ellaVia called");
            // Fewer than three arguments stops the run before settings are read; arguments beyond
            // the third are ignored.
            if (args == null || args.Length < 3)
            {
                AddToLog("ellaVia called with empty parameters list. Unable to continue.");
                return;
            }
            SettingsDAL settingsDal = new SettingsDAL(log);
            settings = settingsDal.GetSettings();
            // Argument order is severity, title, message.
            string sMySevirity = args[0];
            sTitle = args[1];
            if (SendToCloud(new CloudLog(log, args[2], settings, sMySevirity, sTitle)))
            {
                log.Write(epsLog.Severity.Info, "log message was sent to cloud successfully.");
            }
            else
            {
                log.Write(epsLog.Severity.Error, "Failed to send log message to cloud.");
            }
        }
        /// <summary>
        /// Any exception from the logger is swallowed, so a logging failure never stops the
        /// program.
        /// </summary>
        public static void AddToLog(string sMsg)
        {
            try
            {
                log.Write(sMsg);
            }
            catch { }
        }

        private static bool SendToCloud(CloudLog myMsg)
        {
            string mySiteKey = null;
            try
            {
                JavaScriptSerializer js = new JavaScriptSerializer();
                string cLogJson = js.Serialize(myMsg);
                // With no sites configured the SiteKey parameter is sent empty; otherwise only the
                // first site's key is used.
                if (settings.Sites != null && settings.Sites.Count() > 0)
                {
                    mySiteKey = settings.Sites[0].SiteKey;
                }
                else
                {
                    mySiteKey = "";
                }
                log.Write(epsLog.Severity.Info, "SendToCloud()");
                // The whole entry travels as an escaped JSON value in the Log query parameter of a
                // GET request, the default method of HttpWebRequest.
                HttpWebRequest request = (HttpWebRequest)WebRequest.CreateHttp(Files.FirbaseApiProduction + "ClientLog"
                    + "?DealerKey=" + settings.DealerKey + "&CustomerKey=" + settings.CustomerKey
                    + "&SiteKey=" + mySiteKey + "&Log=" + Uri.EscapeDataString(cLogJson));
                log.Write(epsLog.Severity.Debug, cLogJson);
                request.Credentials = CredentialCache.DefaultCredentials;
                // GetResponse throws on a non-success HTTP status, which lands in the catch below
                // and returns false.
                string retMessage = CheckRetMessage(request.GetResponse());
                System.Threading.Thread.Sleep(200);
                // Only the literal "ERROR" fails the send: a "999" result or any success message
                // counts as sent, while a success message that is itself "ERROR" is also reported
                // as a failure.
                if (retMessage == "ERROR")
                {
                    AddToLog(retMessage + ":" + mySiteKey);
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                AddToLog("Error in sending to web service" + ex.ToString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reads the whole reply body and maps it. Code 200 returns the service's message, 999
        /// returns "999" without logging, and any other code is logged and returns "ERROR". An
        /// unreadable or unparsable body also returns "ERROR". Example: {"Code":404,"Message":"x"}
        /// logs "ERROR-404: x" and returns "ERROR".
        /// </summary>
        public static string CheckRetMessage(WebResponse response)
        {
            try
            {
                using (System.IO.Stream stream = response.GetResponseStream())
                {
                    System.IO.StreamReader sr = new System.IO.StreamReader(stream);
                    RetMessage ret = JsonConvert.DeserializeObject<RetMessage>(sr.ReadToEnd());
                    if (ret.Code != 200)
                    {
                        string sCode = "ERROR";
                        if (ret.Code == 999)
                        {
                            sCode = "999";
                        }
                        else
                        {
                            AddToLog(string.Format("ERROR-{0}: {1}", ret.Code.ToString(), ret.Message));
                        }

                        return sCode;
                    }
                    else
                    {
                        return ret.Message;
                    }
                }
            }
            catch (Exception ex)
            {
                AddToLog("While Parsing Ret Message::" + ex.ToString());
                return "ERROR";
            }

        }
    }
}
