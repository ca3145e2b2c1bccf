/*
 * Runs as a single-instance console job that uploads printer data, either by email or as a
 * multipart JSON post to a cloud endpoint picked from test or production settings. Main first
 * claims a named mutex and loads settings. With the arguments SendProgress and a MAC it sends a
 * progress request for that one printer. With no arguments it sends the kept printers and then the
 * current printers, recording the last run after each success. The static log, settings and
 * serverURL are shared by all methods, so Main must set settings and serverURL before SendToServer
 * runs, and every path ends through Exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Threading;

using System.IO;
using System.Net;


using System.Net.Mail;

using epsLog;
using epsHelper;
using galbeVex;
using lanmeNex;

using System.Web.Script.Serialization;

namespace epsSender
{
    class Program
    {
        /// <summary>
        /// Result of an upload. SendToCloud treats Code 200 as success, and SendToServer builds
        /// Code -1 with the exception text when the request itself fails.
        /// </summary>
        public struct ServerMessage
        {
            public string Message;
            public int Code;

            public ServerMessage(int code, string message)
            {
                Code = code;
                Message = message;
            }

        }

        private const string appName = "epsSender";

        /// <summary>
        /// Held in a static field so the named mutex claimed in CanRunApp stays referenced for the
        /// life of the process.
        /// </summary>
        static Mutex mutex = null;
        static Log log = new Log(
            appName,
            Files.LogSender
            );

        static Settings settings;

        /// <summary>
        /// Base address set in Main from IsTest; SendToServer appends the endpoint name to it.
        /// </summary>
        static string serverURL;

        static void Main(string[] args)
        {
            // A second instance stops here, since Exist terminates the process.
            if(CanRunApp() == false)
            {
                Exist();
            }

            log.AppStart();

            PrintersDAL printersDAL = new PrintersDAL(log);

            try
            {
                settings = new SettingsDAL(log).GetSettings();

                if(settings != null)
                {

                    // The loaded IsDebug value applies only to messages written from this point
                    // on.
                    log.IsDebug = settings.IsDebug;

                    if (settings.IsTest)
                        serverURL = Files.FirbaseApiTesting;
                    else
                        serverURL = Files.FirbaseApiProduction;

                    // Only the exact form SendProgress <MAC> does any work. One argument, or two
                    // arguments with another first value, does nothing and falls through to Exist.
                    if (args != null && args.Length >= 1)
                    {
                        if(args.Length == 2)
                        {
                            // The comparison ignores case through ToUpper, so sendprogress and
                            // SENDPROGRESS both match.
                            if(args[0].ToUpper() == Arguments.SendProgress.ToString().ToUpper())
                            {

                                var printerMAC = args[1];

                                log.Write(Severity.DEBUG, "SendProgress(" + printerMAC +")");

                                SendProgress(printerMAC);

                                Exist();
                            }

                        }

                    }
                    else
                    {
                        // Printers kept from an earlier run are sent first, before the current
                        // printers further down.
                        var printersKept = printersDAL.GetPrintersKept();

                        if (printersKept != null && printersKept.Count() > 0)
                        {
                            // Email wins over the cloud when EmailSettings exists and UseEmail is
                            // true. The email path attaches the Files.DbPrinters file, not the
                            // printersKept array.
                            if (settings.EmailSettings != null && settings.EmailSettings.UseEmail == true)
                            {
                                if (SendToEmail(settings.EmailSettings))
                                {
                                    log.Write(Severity.DEBUG, "printers was sent to email successfuly.");
                                    UpdateLastRun();
                                }
                                else
                                {
                                    log.Write(Severity.ERROR, "Failed to send printers to email! File is kept for future sending");

                                    // Called only when sending the kept printers fails; the log
                                    // message pairs it with keeping the data for a later send.
                                    printersDAL.KeepPrinters();

                                }
                            }
                            else
                            {
                                if (SendToCloud(printersKept, false))
                                {
                                    log.Write(Severity.DEBUG, "printers was sent to cloud successfuly.");
                                    UpdateLastRun();
                                }
                                else
                                {
                                    log.Write(Severity.ERROR, "Failed to send printers to cloud! File is kept for future sending");

                                    printersDAL.KeepPrinters();

                                }
                            }
                        }
                        else
                        {
                            log.Write(Severity.INFO, "printers data not found!");
                        }


                        // Current printers are sent even if the kept send above failed, and a
                        // failure here does not call KeepPrinters.
                        Printer[] printers = printersDAL.GetPrinters();
                        if (printers != null && printers.Count() > 0)
                        {
                            if (settings.EmailSettings != null && settings.EmailSettings.UseEmail == true)
                            {
                                if (SendToEmail(settings.EmailSettings))
                                {
                                    log.Write(Severity.DEBUG, "printers was sent to email successfuly.");
                                    // UpdateLastRun can run twice in one execution, once per
                                    // successful send.
                                    UpdateLastRun();
                                }
                                else
                                {
                                    log.Write(Severity.ERROR, "Failed to send printers to email!");
                                }
                            }
                            else
                            {
                                if (SendToCloud(printers, false))
                                {
                                    log.Write(Severity.DEBUG, "printers was sent to cloud successfuly.");
                                    UpdateLastRun();
                                }
                                else
                                {
                                    log.Write(Severity.ERROR, "Failed to send printers to cloud!");
                                }
                            }
                        }
                        else
                        {
                            log.Write(Severity.INFO, "printers data not found!");
                        }
                    }

                }
                else
                {
                    log.Write(Severity.ERROR, "Failed to load Settings!");
                }

            
            }
            catch (Exception err)
            {
                // Any exception from loading settings or from the sends is logged, and the process
                // still ends through Exist.
                log.Write(err);
            }

            Exist();

        }

        static void  SendProgress(string printerMAC)
        {
            try
            {
                log.Write(Severity.DEBUG, "SendProgress(" + printerMAC + ")");

                log.Write(Severity.DEBUG, "SetPrinterProgress(" + printerMAC + ") ... ");


                // The MAC address is joined unencoded onto the query string of a GET request.
                WebRequest request = HttpWebRequest.Create(Files.Url("https://functions.example/RefreshPrinterStarted?MacAddress=") + printerMAC);
                // GetResponse throws on an error HTTP status, and the catch below only logs it.
                WebResponse response = request.GetResponse();
                using (Stream dataStream = response.GetResponseStream())
                {
                    // Open the stream using a StreamReader for easy access.
                    StreamReader reader = new StreamReader(dataStream);
                    // Read the content.
                    string responseFromServer = reader.ReadToEnd();
                    // Display the content.
                    Console.WriteLine(responseFromServer);
                }
                // Close the response.
                response.Close();

            }
            catch (Exception err)
            {
                log.Write(err);
            }
        }

        static void SendNotification(Arguments args)
        {
            switch (args)
            {
                case Arguments.Register:
                case Arguments.Unregister:
                    break;
            }
        }


        /// <summary>
        /// Mails the Files.DbPrinters file to every non-empty address in To. Returns true only when
        /// Send completes without an exception.
        /// </summary>
        static bool SendToEmail(Email emailSettings)
        {

            try
            {
                string subject = "UploadPrinters Log";

                string body = subject;



                using (MailMessage message = new MailMessage())
                {
                    foreach (string email in emailSettings.To)
                    {
                        if (!string.IsNullOrEmpty(email))
                            message.To.Add(email);
                    }

                    message.From = new MailAddress(emailSettings.From);

                    message.Subject = subject;

                    message.Body = body;

                    // The attachment belongs to the message and is disposed with it when the using
                    // block ends.
                    Attachment data = new Attachment(Files.DbPrinters);

                    message.Attachments.Add(data);

                    SmtpClient smtp;

                    // A Port of 0 or less leaves the SmtpClient on its default port.
                    if (emailSettings.Port > 0)
                    {
                        smtp = new SmtpClient(emailSettings.SMTPServer, Convert.ToInt32(emailSettings.Port));

                    }
                    else
                    {
                        smtp = new SmtpClient(emailSettings.SMTPServer);

                    }

                    // Credentials are set only when both trimmed values are non-empty. A null
                    // Username or Password throws here, and the catch reports the send as failed.
                    if (emailSettings.Username.Trim().Length > 0 && emailSettings.Password.Trim().Length > 0)
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new NetworkCredential(
                            emailSettings.Username.Trim(),
                            emailSettings.Password.Trim()
                        );
                    }

                    smtp.EnableSsl = emailSettings.EnableSSL;

                    // The using block disposes the client once Send returns or throws.
                    using (smtp)
                        smtp.Send(message);

                    log.Write(Severity.DEBUG, "SendToEmail() was sent successfuly.");

                    return true;
                }


            }
            catch (Exception err)
            {
                log.Write(err);

                return false;
            }
        }



        /// <summary>
        /// Serializes the printers to JSON and wraps it as a UTF-8 file part with name, format and
        /// method fields. Returns true only when the server reply carries Code 200. The method
        /// field is Refresh when isRefresh is true and Log otherwise; Main always passes false.
        /// </summary>
        static bool SendToCloud(Printer[] printers, bool isRefresh)
        {
            bool success = false;

            try
            {

                log.Write(Severity.DEBUG, "SendToCloud()");

                JavaScriptSerializer js = new JavaScriptSerializer();

                string json = js.Serialize(printers);


                log.Write(Severity.TRACE, json);

                UTF8Encoding enc = new UTF8Encoding();

                byte[] data = enc.GetBytes(json);



                Dictionary<string, object> parameters = new Dictionary<string, object>();

                parameters.Add("filename", "Printers.json");
                parameters.Add("fileformat", "json");
                if (isRefresh)
                    parameters.Add("method", "Refresh");
                else
                    parameters.Add("method", "Log");

                parameters.Add("file", new FileParameters(data, "export.json", "application/json;charset=utf-8"));

                ServerMessage result = SendToServer(parameters);

                // Code comes from the parsed response body, not the HTTP status. A local failure
                // in SendToServer arrives as -1 and is logged as ERROR -1: followed by the
                // exception message.
                if (result.Code != 200)
                {
                    log.Write(Severity.ERROR, string.Format("ERROR {0}: {1}", result.Code.ToString(), result.Message));
                }
                else
                {
                    success = true;
                    log.Write(Severity.DEBUG, "SendToCloud() Success.");
                }
            }
            catch (Exception err)
            {
                log.Write(err);
            }
            return success;
        }





        /// <summary>
        /// Posts the parameters as multipart form data to serverURL plus UploadPrinters and parses
        /// the response body as JSON into a ServerMessage. The name is appended directly, so
        /// serverURL must already end with any separator the endpoint needs.
        /// </summary>
        public static ServerMessage SendToServer(Dictionary<string, object> postParameters)
        {
            try
            {
                log.Write(Severity.DEBUG, "SendToServer()");

                string requestUrl = serverURL + "UploadPrinters";

                string formDataName = "PrinterCounters";



                log.Write(Severity.DEBUG, "requestUrl: " + requestUrl);

                using (WebResponse webResponse = FormUpload.MultipartFormDataPost(requestUrl, formDataName, postParameters))
                using (StreamReader stream = new StreamReader(webResponse.GetResponseStream()))
                {
                    Console.WriteLine(((HttpWebResponse)webResponse).StatusDescription);

                    log.Write(Severity.DEBUG, "Server response status: " + ((HttpWebResponse)webResponse).StatusDescription);


                    string content = stream.ReadToEnd();


                    log.Write(Severity.DEBUG, "Response: " + content);

                    stream.Close();

                    webResponse.Close();

                    JavaScriptSerializer jss = new JavaScriptSerializer();

                    // A body that is not valid JSON throws here and comes back through the catch
                    // as Code -1.
                    return jss.Deserialize<ServerMessage>(content);
                }

            }
            catch (Exception err)
            {
                log.Write(err);

                return new ServerMessage(-1, err.Message);
            }

        }



        /// <summary>
        /// Records a completed run through SettingsDAL for ExeSender with UpdateSender. Failures
        /// are only logged, so a failed update never turns a finished send into an error.
        /// </summary>
        static void UpdateLastRun()
        {
            try
            {
                if (new SettingsDAL(log).UpdateLastRun(Files.ExeSender, Arguments.UpdateSender) == true)
                {
                    log.Write(Severity.DEBUG, "UpdateLastRun() was updated successfuly.");
                }
                else
                {
                    log.Write(Severity.ERROR, "Failed to update UpdateLastRun()!");
                }
            }
            catch (Exception err)
            {
                log.Write(err);
            }
        }


        /// <summary>
        /// Creates a named system mutex owned by this thread. If the mutex already exists, another
        /// epsSender holds it and false is returned. Any exception also returns false, which makes
        /// Main exit.
        /// </summary>
        static bool CanRunApp()
        {
            try
            {
                bool newMutexCreated;

                mutex = new Mutex(true, appName, out newMutexCreated);

                if (newMutexCreated == false)
                {
                    Console.WriteLine("epsSender is already running! Exiting the application.");
                    return false;
                }

                return true;
            }
            catch (Exception err)
            {
                Console.WriteLine(err.Message);

                return false;
            }
        }



        /// <summary>
        /// Ends the log, pauses 250 ms, then terminates with the current Environment.ExitCode,
        /// which defaults to 0. If anything here throws, the error goes to the console and control
        /// returns to the caller.
        /// </summary>
        static void Exist()
        {
            try
            {
                log.AppEnd();
                Thread.Sleep(250);
                Environment.Exit(Environment.ExitCode);
            }
            catch (Exception err)
            {
                log.WriteConsole(Severity.ERROR, err.Message);
            }

        }
    }
}
