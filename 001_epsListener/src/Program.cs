/*
 * Starts the listener process. It first makes sure that only one instance runs, then loads
 * settings, and then either idles forever in e-mail mode or subscribes a ListenChanges<bool>
 * observer to RefreshPrinter/SiteKey for each configured site and keeps the process alive. All
 * subscriptions share one static FirebaseClient and one static Log. Exceptions at each level are
 * logged and reported by SendErrorToCloud, which waits for ellaVia.exe to finish.
 */
using epsHelper;
using epsLog;
using galbeVex;
using lanmeNex;
using Firebase;
using Firebase.Query;
using Firebase.Streaming;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace epsListener
{
    class Program
    {
        /// <summary>
        /// The mutex is held in a static field so its handle stays open, and a second start keeps
        /// finding it, for the life of the process.
        /// </summary>
        static Mutex mutex = null;
        /// <summary>
        /// appName is a const, so using it here before its declaration is fine, because constants
        /// are not part of field initialization order.
        /// </summary>
        static Log log = new Log(appName, Files.LogListener);

        const string appName = "epsListener";
        /// <summary>
        /// One client is shared by every subscription made in this class.
        /// </summary>
        public static FirebaseClient client = new FirebaseClient(Files.FirebaseDbProduction);
        static Settings settings;

        static void Main(string[] args)
        {
            // If another process already holds the named mutex, Exist ends this one before any
            // settings are read.
            if (!CanRunApp())
                Exist();

            log.WriteBold("Main Started");

            try
            {
                SettingsDAL settingsDal = new SettingsDAL(log);
                settings = settingsDal.GetSettings();
                if (settings != null)
                {
                    // E-mail mode takes precedence. Settings without EmailSettings, or with
                    // UseEmail false, go to HTTPS listening.
                    if (settings.EmailSettings != null && settings.EmailSettings.UseEmail)
                        EmailListening();
                    else
                    {
                        HttpsListening();
                    }
                }
                else
                {
                    log.Write(Severity.Error, "Settings is Null");
                }
            }
            catch (Exception ex)
            {
                string error = String.Format("Exception {0} at {1}", ex.Message, ex.StackTrace);
                log.Write(Severity.Error, error);

                SendErrorToCloud(error);
            }
        }
        /// <summary>
        /// Records this listener's last run through SettingsDAL with Files.ExeListener and
        /// Arguments.Listener. A false result is logged as an error, and exceptions are also
        /// reported through SendErrorToCloud.
        /// </summary>
        static void UpdateLastRun()
        {
            try
            {
                SettingsDAL settingsDal = new SettingsDAL(log);
                if (settingsDal.UpdateLastRun(Files.ExeListener, Arguments.Listener))
                    log.Write(Severity.Debug, "UpdateLastRun() was updated successfuly.");
                else
                    log.Write(Severity.Error, "Failed to update UpdateLastRun()! (1)");
            }
            catch (Exception ex)
            {
                string error = String.Format("Exception {0} at {1}", ex.Message, ex.StackTrace);
                log.Write(Severity.Error, error);

                SendErrorToCloud(error);
            }
        }

        private static void EmailListening()
        {
            log.Write(Severity.Debug, "EmailListening()");

            // min is one hour in milliseconds (60,000 × 60 = 3,600,000), so each sleep lasts 12
            // hours, or 43,200,000 ms, which still fits in an int.
            int min = (60 * 1000) * 60;
            while (true)
            {
                Thread.Sleep(min * 12);
            }
        }
        private static void HttpsListening()
        {
            log.Write(Severity.Debug, "HttpsListening()");

            try
            {
                // A null or empty site list logs an error and returns, and Main then ends.
                if (settings.Sites != null && settings.Sites.Count() > 0)
                {
                    foreach (Site site in settings.Sites)
                    {
                        // SiteListening catches its own exceptions, so one failing site does not
                        // stop the rest from being subscribed.
                        SiteListening(site);
                    }
                    // This loop keeps Main from returning after the subscriptions are made. Once
                    // it is reached, HttpsListening never returns.
                    while (true)
                    {
                        Thread.Sleep(1000);
                    }
                }
                else
                    log.Write(Severity.Error, "Missing Sites in Settings file!");
            }
            catch (Exception ex)
            {
                string error = String.Format("Exception {0} at {1}", ex.Message, ex.StackTrace);
                log.Write(Severity.Error, error);

                SendErrorToCloud(error);
            }
        }
        private static void SiteListening(Site site)
        {
            log.Write(Severity.Debug, "SiteListening()");

            try
            {
                if (site != null)
                {
                    // bool matches what OnNext_RefreshPrinter reads, since it takes values only
                    // when T is bool.
                    ListenChanges<bool> observer = new ListenChanges<bool>();

                    observer.log = log;
                    log.Write(Severity.Info, "Listen to Path: RefreshPrinter/" + site.SiteKey);
                    var observable = client.Child("RefreshPrinter/" + site.SiteKey).AsObservable<bool>();
                    observer.SiteKey = site.SiteKey;
                    // TableName must be RefreshPrinter so that OnNext routes events to
                    // OnNext_RefreshPrinter. It is set before Subscribe so the first event already
                    // sees it.
                    observer.TableName = "RefreshPrinter";
                    observable.Subscribe(observer);
                }
                else
                {
                    log.Write(Severity.Warning, "Site is null!! Sites in Settings file!");
                }
            }
            catch (Exception ex)
            {
                string error = String.Format("Exception {0} at {1}", ex.Message, ex.StackTrace);
                log.Write(Severity.Error, error);

                SendErrorToCloud(error);
            }
        }
        /// <summary>
        /// Follows the same pattern for UpdateClient/customerKey with string values, routed through
        /// TableName to OnNext_UpdateClient. An empty key only logs a warning.
        /// </summary>
        private static void CustomerListening(string customerKey)
        {
            log.Write(Severity.Debug, "CustomerListening()");

            try
            {
                if (!String.IsNullOrEmpty(customerKey))
                {
                    ListenChanges<string> observer = new ListenChanges<string>();

                    observer.log = log;
                    log.Write(Severity.Info, "Listen to Path: UpdateClient/" + customerKey);
                    var observable = client.Child("UpdateClient/" + customerKey).AsObservable<string>();
                    observer.CustomerKey = customerKey;
                    observer.TableName = "UpdateClient";
                    observable.Subscribe(observer);
                }
                else
                {
                    log.Write(Severity.Warning, "CustomerKey is null!! CustomerKey in Settings file!");
                }
            }
            catch (Exception ex)
            {
                string error = String.Format("Exception {0} at {1}", ex.Message, ex.StackTrace);
                log.Write(Severity.Error, error);

                SendErrorToCloud(error);
            }
        }
        static bool CanRunApp()
        {
            try
            {
                bool stopThread = true;
                // The out value is true only when this call created the named mutex. A false value
                // means another process already has it.
                mutex = new Mutex(true, appName, out stopThread);

                // Return FALSE if stopThread availabe
                if (stopThread == false)
                {
                    log.Write(Severity.Warning, appName+" is already running! Exiting the application.");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure to create the mutex counts as not allowed to run, so Main exits.
                string error = String.Format("Exception {0} at {1}", ex.Message, ex.StackTrace);
                log.Write(error);
                return false;
            }
        }
        static void Exist()
        {
            try
            {
                log.Write(Severity.Warning, appName + " Exist() ...");
                Thread.Sleep(250);
                // Exits with Environment.ExitCode, which is 0 unless it has been set elsewhere.
                System.Environment.Exit(System.Environment.ExitCode);
            }
            catch (Exception ex)
            {
                // If Exit throws, the message goes only to the console, and control returns to
                // Main, which carries on.
                log.WriteConsole(Severity.Error, ex.Message);
            }
        }
        /// <summary>
        /// Blocks until ellaVia.exe exits; a null error is sent as empty text.
        /// </summary>
        static void SendErrorToCloud(string error)
        {
            using (var proc = new Process())
            {
                ProcessStartInfo info = proc.StartInfo;
                info.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ellaVia.exe");
                info.WindowStyle = ProcessWindowStyle.Hidden;
                // Apostrophes replace quotes and trailing backslashes are dropped, so the text
                // stays one quoted argument. The result looks like Error epsListener "Error:
                // text".
                info.Arguments = String.Format("Error {0} \"Error: {1}\"",appName, (error ?? "").Replace("\"", "'").TrimEnd('\\'));
                proc.Start();
                proc.WaitForExit();
            }
        }
    }
}
