/*
 * Fills in the dealer, customer and site keys of a Settings object by calling a remote HTTP
 * service. Both constructors pick the testing or production base URL from Settings.IsTest. Request
 * builds a GET query for a named method from the current settings, sends it, and turns the JSON
 * reply into a ServerMessage. ValidSettings chains these requests in a fixed order, because each
 * query needs the key returned by the one before it, and it throws on any failure.
 */
using System;
using System.IO;
using System.Net;
using epsLog;
using galbeVex;
using System.Web.Script.Serialization;
using epsHelper;

namespace lanmeNex
{
    /// <summary>
    /// Carries a reply's status and payload, and the JSON serializer fills the public fields by
    /// name. Code 200 means success, and ValidSettings treats 999 as "not found, create it".
    /// Request uses -1 for local failures and puts the error text in Message.
    /// </summary>
    public struct ServerMessage
    {
        public string Message;
        public int Code;

        public ServerMessage(int code, string message)
        {
            this.Code = code;
            this.Message = message;
        }
    }

    public class ServerDAL
    {
        /// <summary>
        /// Shared by every Request call: settings supplies the query values, and serverURL is the
        /// base that the query string is appended to.
        /// </summary>
        Log log;
        Settings settings;

        string serverURL;

        /// <summary>
        /// Loads settings itself. If none are returned, settings stays null and serverURL stays
        /// unset, so a later Request returns code -1.
        /// </summary>
        public ServerDAL(Log mlog)
        {
            this.log = mlog;

            // Get collected settings form database 
            settings = new SettingsDAL(log).GetSettings(true);

            if (settings != null)
            {
                if (settings.IsTest)
                    serverURL = Files.FirbaseApiTesting;
                else
                    serverURL = Files.FirbaseApiProduction;
            }
        }

        public ServerDAL(Log mlog, Settings mSettings)
        {
            this.log = mlog;

            settings = mSettings;
            // Production is the default, so serverURL is set even when mSettings is null.
            serverURL = Files.FirbaseApiProduction;

            if (settings != null)
            {
                if (settings.IsTest)
                    serverURL = Files.FirbaseApiTesting;
                else
                    serverURL = Files.FirbaseApiProduction;
            }
        }

        /// <summary>
        /// Reads and updates the settings field, not mSettings, and returns that same object. Order
        /// matters: DealerKey must be stored before GetCustomerKey, and CustomerKey before
        /// GetSiteKey, because Request builds each query from those fields.
        /// </summary>
        public Settings ValidSettings(Settings mSettings)
        {
            ServerMessage key;
            key = Request("GetDealerKey");
            if (key.Code != 200)
            {
                // Any non-200 reply becomes an exception. This includes -1 from a failed request:
                // Code -1 with Message "timeout" gives "ERROR -1: timeout".
                throw new Exception(string.Format("ERROR {0}: {1}", key.Code.ToString(), key.Message));
            }

            settings.DealerKey = key.Message;

            key = Request("GetCustomerKey");
            // 999 means the customer is unknown, so it is created and the key from the create
            // reply is used. Any other non-200 code throws.
            if (key.Code == 999)
            {
                key = Request("CreateCustomer");
                if (key.Code != 200)
                {
                    throw new Exception(string.Format("ERROR {0}: {1}", key.Code.ToString(), key.Message));
                }
                else
                {
                    settings.CustomerKey = key.Message;
                }
            }
            else if (key.Code != 200)
            {
                throw new Exception(string.Format("ERROR {0}: {1}", key.Code.ToString(), key.Message));
            }
            else
            {
                settings.CustomerKey = key.Message;
            }

            key = Request("GetSiteKey");
            // The site follows the same lookup-or-create rule. Only Sites[0] is used, so Settings
            // must hold at least one site.
            if (key.Code == 999)
            {
                key = Request("CreateSite");
                if (key.Code != 200)
                {
                    throw new Exception(string.Format("ERROR {0}: {1}", key.Code.ToString(), key.Message));
                }
                else
                {
                    settings.Sites[0].SiteKey = key.Message;
                }
            }                
            else if (key.Code != 200)
            {
                throw new Exception(string.Format("ERROR {0}: {1}", key.Code.ToString(), key.Message));
            }
            else
            {
                settings.Sites[0].SiteKey = key.Message;
            }

            return settings;
        }

        /// <summary>
        /// Exceptions raised in the try block, including network errors and a non-success HTTP
        /// status thrown by GetResponse, are logged and returned as Code -1 with the exception
        /// message.
        /// </summary>
        public ServerMessage Request(string methodName)
        {
            try
            {
                log.Write(Severity.Success, "ServerDAL().Request(" + methodName + ")");

                string requestParams = "";
                string requestUrl = "";

                switch (methodName)
                {
                    // TestConnection sends the same query as GetDealerKey. A method name not
                    // listed here leaves requestParams empty.
                    case "TestConnection":
                        requestParams = "GetDealerKey?UID=" + settings.AuthKey;
                        break;
                    case "GetDealerKey":
                        requestParams = "GetDealerKey?UID=" + settings.AuthKey;
                        break;
                    case "GetCustomerKey":
                        requestParams = "GetCustomerKey?DealerKey=" + settings.DealerKey + "&CustomerName=" + WebUtility.UrlEncode(settings.CustomerName);
                        break;
                    case "CreateCustomer":
                        requestParams = "CreateCustomer?DealerKey=" + settings.DealerKey + "&CustomerName=" + WebUtility.UrlEncode(settings.CustomerName);
                        break;
                    case "GetSiteKey":
                        requestParams = "GetSiteKey?DealerKey=" + settings.DealerKey + "&CustomerKey=" + settings.CustomerKey + "&SiteName=" + WebUtility.UrlEncode(settings.Sites[0].Name);
                        break;
                    case "CreateSite":
                        requestParams = "CreateSite?DealerKey=" + settings.DealerKey + "&CustomerKey=" + settings.CustomerKey + "&SiteName=" + WebUtility.UrlEncode(settings.Sites[0].Name);
                        break;
                }

                // Only the part before '?' is logged, which keeps query values such as AuthKey out
                // of the log.
                log.Write(Severity.Success, "requestParams = " + requestParams.Split('?')[0]);

                log.Write(Severity.Info, "serverURL = " + serverURL);
                requestUrl = serverURL + requestParams;
                log.Write(Severity.Info, "requestUrl = " + requestUrl.Split('?')[0]);

                // This is false only when serverURL and requestParams are both empty. An unknown
                // method with a base URL set still sends a request to that bare URL.
                if (requestUrl.Length > 0)
                {
                    // Create a request using the URL
                    log.Write(Severity.Info, "WebRequest.Create(requestUrl)");
                    WebRequest request = WebRequest.Create(requestUrl);

                    log.Write(Severity.Info, "request.GetResponse()");
                    using (WebResponse response = request.GetResponse())
                    {
                        log.Write(Severity.Info, "StreamReader(response.GetResponseStream())");
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            // The cast assumes an HTTP response. Any other response type throws
                            // and is reported as Code -1.
                            log.Write(Severity.Info, "StatusDescription = " + ((HttpWebResponse)response).StatusDescription);
                            log.Write(Severity.Success, "Server response status: " + ((HttpWebResponse)response).StatusDescription);

                            // Get the response.
                            string serverResponse = reader.ReadToEnd();
                            log.Write(Severity.Info, "serverResponse length = " + serverResponse.Length);

                            // Close the response.
                            reader.Close();

                            // Parse server response
                            var serializer = new JavaScriptSerializer();
                            log.Write(Severity.Info, "Deserialize<ServerMessage>(serverResponse)");
                            // A body such as {"Code":200,"Message":"abc"} yields
                            // ServerMessage(200, "abc"). Fields missing from the JSON keep their
                            // defaults, 0 and null.
                            return serializer.Deserialize<ServerMessage>(serverResponse);
                        }
                    }
                }
                else
                {
                    log.Write(Severity.Error, "requestUrl.Length = 0");
                    return new ServerMessage(-1, "Unknow Request !!");
                }

            }
            catch (Exception e)
            {
                log.Write(e);
                return new ServerMessage(-1, e.Message);
            }
        }
    }
}
