/*
 * Runs a console listener that waits for remote update commands for one site. Startup runs in a
 * fixed order: create the log folder, run the version-check helpers, load settings, and resolve
 * the site name and key. When the key is missing, a helper is asked to fetch keys and the settings
 * are reloaded. The program then sends a read signal, subscribes ListenChanges to
 * "UpdateClient/<siteKey>", and starts ServerAliveThread. Coordination runs only through the
 * static state field: the listener and the thread set it, and the main loop polls it every six
 * seconds and exits the process on RestartListener. Most work is done by launching executables
 * from the program's base directory.
 */
using Firebase;
using Firebase.Query;
using Firebase.Streaming;
using lanmeNex;
using galbeVex;
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Management;

namespace LocalPrinterCUpdateListener
{
    using System;

    class Program
    {

        /// <summary>
        /// The path is built by plain concatenation, so it relies on BaseDirectory ending with a
        /// separator.
        /// </summary>
        public static string TrcFile = (AppDomain.CurrentDomain.BaseDirectory) + @"Log\LocalPrinterCUpdateListener.log";

        public static string sExePath = "";


        public static lanmeNex.SettingsDAL settingsDAL = null;
        public static galbeVex.Settings settings = null;


        /// <summary>
        /// Written by the Firebase callbacks, ServerAliveThread and Main. RestartListener is the
        /// only value that ends the process.
        /// </summary>
        public static State state;
        public enum State
        {
            Ready
            , WriteToServer
            , ReadFromServer
            , RestartListener
        }

        static void Main(string[] args)
        {
            sExePath = AppDomain.CurrentDomain.BaseDirectory;
            // The folder must exist before AddToLog can write, because AddToLog swallows its own
            // failures and would silently log nothing.
            string logPath = sExePath + "Log";
            try
            {

                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.StackTrace);
            }


            state = Program.State.Ready;

            // Blocks for up to 80 seconds in total (10 + 60 + 10) while the three helpers run.
            LocalPCCheckNewVersion();

            settingsDAL = new SettingsDAL();
            settings = settingsDAL.GetSettings();

            ReadCLocalCounters();

            string CurSite = "";

            int iSleep = 0;

            CurSite = getSiteName();
            if (CurSite.Length == 0)
            {
                GetSitekey();
                CurSite = getSiteName();
            }

            // Each pass re-reads the name and sleeps 10 s only while it is empty. Every tenth pass
            // asks the helper for keys again, so with no site configured that happens roughly
            // every 100 s plus the helper's 20 s wait.
            do
            {
                CurSite = getSiteName();
                if (CurSite.Length == 0)
                {
                    Thread.Sleep(10000);
                }
                ++iSleep;
                if (iSleep >= 10)
                {
                    GetSitekey();
                    iSleep = 0;
                }
            }
            while (CurSite.Length == 0);
            String SiteKey = GetSKey(CurSite);
            // The keys are fetched only once more here; if the key is still empty, startup
            // continues with "".
            if (SiteKey == "")
            {
                GetSitekey();
                SiteKey = GetSKey(CurSite);

            }

            if (!ReadSignal("ReadSignal",SiteKey))
                AddToLog("Failed to set ReadSignal.");

            // Doesn't return normally: it loops until state becomes RestartListener and then calls
            // Environment.Exit.
            HttpsListening(CurSite);
        }

        /// <summary>
        /// Uses only the first site's key and does not read the site argument. An empty key is
        /// returned as "", which makes the callers fetch the keys.
        /// </summary>
        public static String GetSKey(String site) {
            String s = settings.Sites[0].SiteKey;
            if (s != "")
                return s;
            else
                return "";

        }
        /// <summary>
        /// Arguments are "_READ_SIGNAL_ &lt;signal&gt; &lt;siteKey&gt;", each quoted. The result is
        /// true as soon as the process starts; the helper's exit code is never checked.
        /// </summary>
        public static Boolean ReadSignal(String _arg_,String _siteKey_)
        {
            try
            {
                Process proc = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = (AppDomain.CurrentDomain.BaseDirectory) + "PrinterCountersCommands.exe";
                startInfo.Arguments = "_READ_SIGNAL_ " + QuoteArgument(_arg_) + " "+QuoteArgument(_siteKey_) ;
                AddToLog(startInfo.FileName);
                AddToLog(startInfo.Arguments);
                proc.StartInfo = startInfo;
                proc.Start();
                return true;
            }
            catch (Exception e)
            {
                AddToLog("Failed To Run Proc To ReadSignal!::" + e.ToString());
                return false;
            }
        }
        /// <summary>
        /// A blank arg leaves Arguments unset, and a non-blank one is passed exactly as given,
        /// without quoting.
        /// </summary>
        private static Boolean RunCommand(String exe, String arg)
        {
            try
            {
                Process proc = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = (AppDomain.CurrentDomain.BaseDirectory) + exe;
                if (arg.Trim().Length > 0)
                    startInfo.Arguments = arg;
                AddToLog(startInfo.FileName);
                AddToLog(startInfo.Arguments);
                proc.StartInfo = startInfo;
                proc.Start();
                return true;
            }
            catch (Exception e)
            {
                AddToLog(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Quotes one argument by the Windows command-line rules, where backslashes are doubled
        /// only before a quote or the closing quote. Example: a\"b becomes "a\\\"b" (one backslash
        /// before the quote becomes three), and c:\dir\ becomes "c:\dir\\".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Null or empty comes back unquoted, so the concatenated command line gains nothing
            // for it and the helper sees one argument fewer.
            if (string.IsNullOrEmpty(value))
                return value;
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                    sb.Append('\\', backslashes * 2 + 1);
                else
                    sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(ch);
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Returns "" whenever reading the first site's name throws, for example when there are no
        /// sites, and Main treats "" as "not configured yet".
        /// </summary>
        public static string getSiteName()
        {
            AddToLog("getSiteName");

            string siteName = "";

            try
            {
                siteName = settings.Sites[0].Name;

            }
            catch (Exception e)
            {

                AddToLog("getSiteName: " + e.StackTrace.ToString());
            }
            return siteName;
        }
        /// <summary>
        /// Queries WMI's Win32_Process for this process id. The result is null when there is no
        /// match or no command line, and SingleOrDefault throws if more than one row comes back.
        /// </summary>
        public static string GetCommandLine(Process process)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + process.Id))
            using (ManagementObjectCollection objects = searcher.Get())
            {
                return objects.Cast<ManagementBaseObject>().SingleOrDefault()?["CommandLine"]?.ToString();
            }
        }

        /// <summary>
        /// Arguments are the version first and then the site key, each quoted. ListenChanges calls
        /// it as (SiteKey, value), so the parameters are swapped into that order here.
        /// </summary>
        public static Boolean Update2NewVersion(String siteKey, String VersionKey)
        {
            try
            {
                Process proc = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = (AppDomain.CurrentDomain.BaseDirectory) + "PrinterCountersCommands.exe";
                startInfo.Arguments = "_UPDATE_VERSION_ " + QuoteArgument(VersionKey) + " "+ QuoteArgument(siteKey);
                AddToLog(startInfo.FileName);
                AddToLog(startInfo.Arguments);
                proc.StartInfo = startInfo;
                proc.Start();
                return true;
            }
            catch (Exception e)
            {
                AddToLog("Failed To Run Proc To UPDATE New Version!::" + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Starts the counter reader with no arguments and doesn't wait for it.
        /// </summary>
        public static Boolean ReadCLocalCounters()
        {
            try
            {
                Process proc = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = (AppDomain.CurrentDomain.BaseDirectory) + "epsPrnInfo.exe";
                proc.StartInfo = startInfo;
                proc.Start();
                return true;
            }
            catch (Exception e)
            {
                AddToLog("Failed To Run ReadCLocalounters:" + e.ToString());
                return false;
            }
        }



        /// <summary>
        /// Each call opens the log in append mode, writes a timestamp to the millisecond followed
        /// by the message, and echoes the message to the console. All exceptions are swallowed, so
        /// logging never throws into callers.
        /// </summary>
        public static void AddToLog(String sMsg)
        {

            try
            {
                string DateNow;
                DateTime d = DateTime.Now;
                DateNow = string.Format("{0:dd/MM/yyyy HH:mm:ss:fff}", d);

                FileStream fs = null;
                StreamWriter w = null;
                try
                {

                    fs = new FileStream(TrcFile, FileMode.Append, FileAccess.Write);
                    w = new StreamWriter(fs);
                    w.Write(DateNow + " ");
                    w.WriteLine(sMsg);
                    Console.WriteLine(sMsg);
                    w.Flush();
                    // Read after Flush, so the length includes the line just written.
                    long logLength = fs.Length;
                    if (w != null)
                    {
                        w.Close();
                    }

                    // Past 10,000,000 bytes the log is deleted and recreated empty, and no earlier
                    // content is kept.
                    if (logLength > 10000000)
                    {
                        if (fs != null)
                            fs.Close();
                        String logPath = sExePath + "Log";
                        if (!Directory.Exists(logPath))
                        {
                            Directory.CreateDirectory(logPath);
                        }
                        logPath = sExePath + string.Format(@"Log\LocalPrinterCUpdateListener_{0}.Log", (DateTime.Now.Year + DateTime.Now.Month + DateTime.Now.Day));
                        try
                        {
                            File.Delete(TrcFile);
                            CreateLog();

                        }
                        catch { }
                    }
                    else
                    {
                        if (fs != null)
                            fs.Close();
                    }
                }
                catch
                {
                    if (w != null)
                    {
                        w.Close();
                    }
                    if (fs != null)
                        fs.Close();

                }

            }
            catch { }
        }

        /// <summary>
        /// OpenOrCreate followed by immediate closes leaves an empty log file when none exists and
        /// leaves an existing file unchanged.
        /// </summary>
        public static void CreateLog()
        {
            FileStream Fs = null;
            StreamWriter w = null;
            try
            {
                Fs = new FileStream(TrcFile, FileMode.OpenOrCreate, FileAccess.Write);
                w = new StreamWriter(Fs);
                if (w != null)
                    w.Close();
                if (Fs != null)
                    Fs.Close();
            }
            catch
            {
                w.Close();
                Fs.Close();
            }
        }

        /// <summary>
        /// Runs three helpers in sequence, each in its own try so a failure in one doesn't skip the
        /// rest. WaitForExit returns at its timeout without killing the process, so a slow helper
        /// keeps running alongside the next step.
        /// </summary>
        private static void LocalPCCheckNewVersion()
        {
            try
            {
                Process proc = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = (AppDomain.CurrentDomain.BaseDirectory) + "PrinterCountersCommands.exe";
                startInfo.Arguments = "_SEND_DETAILS_";
                AddToLog(startInfo.FileName);
                AddToLog(startInfo.Arguments);
                proc.StartInfo = startInfo;
                proc.Start();
                proc.WaitForExit(10000);
            }
            catch (Exception e)
            {
                AddToLog("Exception LocalPCCheckNewVersion: " + e.Message);
            }

            try
            {
                Process proc = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo = new ProcessStartInfo();
                startInfo.FileName = (AppDomain.CurrentDomain.BaseDirectory) + "PrinterCountersCommands.exe";
                startInfo.Arguments = "_LocalPCCheckNewVersion_";
                AddToLog(startInfo.FileName);
                AddToLog(startInfo.Arguments);
                proc.StartInfo = startInfo;
                proc.Start();
                proc.WaitForExit(60000);

            }
            catch (Exception e)
            {
                AddToLog("Exception LocalPCCheckNewVersion: " + e.Message);
            }

            try
            {
                Process proc = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = (AppDomain.CurrentDomain.BaseDirectory) + "LocalPCCheckNewVersion.exe";
                AddToLog("LocalPCCheckNewVersion: " + startInfo.FileName);
                proc.StartInfo = startInfo;

                proc.Start();

                proc.WaitForExit(10000);
            }
            catch (Exception e)
            {
                AddToLog("Exception LocalPCCheckNewVersion: " + e.Message);
            }
        }


        /// <summary>
        /// Passes the machine name in plain double quotes rather than through QuoteArgument. The
        /// settings are reloaded after at most 20 s whether or not the helper has finished, and the
        /// result is true whenever the process started. The using block disposes only the Process
        /// object.
        /// </summary>
        public static Boolean GetSitekey()
        {
            try
            {
                using (Process proc = new Process())
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = (AppDomain.CurrentDomain.BaseDirectory) + "PrinterCountersCommands.exe";
                    startInfo.Arguments = "_GetSitesKeys_ " + '"' + Environment.MachineName + '"';
                    AddToLog("_GetSitesKeys_: " + startInfo.FileName + " " + startInfo.Arguments);
                    proc.StartInfo = startInfo;

                    proc.Start();
                    proc.WaitForExit(20000);
                    settings = settingsDAL.GetSettings();
                    return true;
                }
            }
            catch (Exception e)
            {
                AddToLog("Exception FixSttings: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Subscribes the listener, starts the server-alive thread, and then polls state every six
        /// seconds. Environment.Exit(0) ends the whole process, so the return after it is never
        /// reached.
        /// </summary>
        private static void HttpsListening(String CurSite)
        {
            AddToLog("HttpsListening() : " + CurSite);
            try
            {
                String SiteKey = GetSKey(CurSite);
                if (SiteKey == "")
                {
                    GetSitekey();
                    SiteKey = GetSKey(CurSite);

                }

                SiteListening(SiteKey);
                ServerAliveThread ts_ = new ServerAliveThread(SiteKey);
                try
                {
                    Thread ServerAliveThread = new Thread(new ThreadStart(ts_.CheckServerAliveThread));
                    ServerAliveThread.Start();
                }
                catch (Exception e)
                {
                    AddToLog(e.StackTrace);
                }

                int loop = 0;
                while (true)
                {
                    System.Threading.Thread.Sleep(6000);
                    if (state == State.RestartListener)
                    {
                        Environment.Exit(0);
                        return;
                    }
                    loop++;
                }


            }
            catch (Exception e)
            {
                AddToLog(e.ToString());
            }
        }

        private static void SiteListening(String siteKey)
        {

            AddToLog("SiteListening(siteKey=" + siteKey + ")");
            try
            {
                // With a blank key nothing is subscribed, so no Firebase events arrive; only
                // ServerAliveThread can still change state.
                if (siteKey.Trim().Length > 0)
                {
                    var firebase = new FirebaseClient(epsHelper.Files.Url("https://sample-project.firebaseio.example/"), null);
                    var ListenerUpdateClient = new ListenChanges<String>();
                    FirebaseQuery FQuery = firebase.Child("UpdateClient/" + siteKey);
                    AddToLog("Listen to Path: UpdateClient/" + siteKey);

                    var observable_tickets = FQuery.AsObservable<String>();
                    ListenerUpdateClient.SiteKey = siteKey;
                    ListenerUpdateClient.TableName = "UpdateClient";
                    // subscribe to the observable to actually listen to the events
                    observable_tickets.Subscribe(ListenerUpdateClient);
                    return;
                }
                AddToLog("Site is null!! Sites in Settings file!");

            }
            catch (Exception e)
            {
                AddToLog(e.ToString());
            }
        }


        /// <summary>
        /// Turns the JSON reply {Code, Message} into one string. Code 200 returns Message, 999
        /// returns "999" without logging, and any other code is logged and returns "ERROR". A read
        /// or parse failure also gives "ERROR".
        /// </summary>
        public static String CheckRetMessage(WebResponse response)
        {
            try
            {
                using (Stream dataStream = response.GetResponseStream())
                {
                    // Open the stream using a StreamReader for easy access.
                    StreamReader reader = new StreamReader(dataStream);
                    // Read the content.
                    string responseFromServer = reader.ReadToEnd();
                    RetMessage ret = Newtonsoft.Json.JsonConvert.DeserializeObject<RetMessage>(responseFromServer);
                    if (ret.Code != 200)
                    {
                        String res = "ERROR";
                        if (ret.Code == 999)
                            res = "999";
                        else
                            AddToLog(String.Format("ERROR-{0}: {1}", ret.Code.ToString(), ret.Message));
                        return res;
                    }
                    return ret.Message;
                }
            }
            catch (Exception ex)
            {
                AddToLog("While Parsing Ret Message::" + ex.ToString());
                return "ERROR";
            }

        }


        public static Boolean CheckUncekckServerAlive(String SitKey, String CheckServer)
        {
            AddToLog("CheckUncekckServerAlive");
            try
            {
                // The URL is the base address, then the endpoint name ("CheckServerAlive" or
                // "UncheckServerAlive"), then "?SiteKey=" and the key. An HTTP error status makes
                // GetResponse throw, which gives false below.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(epsHelper.Files.Url("https://us-central1-sample-project.cloudfunctions.example/") + CheckServer + "?SiteKey=" + SitKey);
                req.Credentials = CredentialCache.DefaultCredentials;
                var T = CheckRetMessage(req.GetResponse());
                System.Threading.Thread.Sleep(200);
                // Only "ERROR" counts as failure, so a 999 reply is reported as success.
                if (T == "ERROR")
                {
                    AddToLog(T + ":" + SitKey);
                    return false;
                }

            }
            catch (Exception e)
            {
                AddToLog("Error in sending to web service" + e.ToString());
                return false;
            }
            return true;
        }


        /// <summary>
        /// Checks every cycle whether the server can reach this client. Starting from Ready, a
        /// successful CheckServerAlive call sets WriteToServer and waits 120 s. If a Firebase
        /// insert or update set Ready in that window, the cycle passes and the thread sleeps 5
        /// hours. Otherwise it sets RestartListener and the main loop exits. A failed call waits 60
        /// s and then requests the restart.
        /// </summary>
        public class ServerAliveThread
        {
            public String sCurSiteKey;
            public ServerAliveThread(String CurSiteKey)
            {
                sCurSiteKey = CurSiteKey;
            }

            public void CheckServerAliveThread()
            {
                while (true)
                {
                    if (state == State.Ready)
                    {
                        if (CheckUncekckServerAlive(sCurSiteKey, "CheckServerAlive"))
                        {
                            state = State.WriteToServer;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(60000);
                            state = State.RestartListener;

                        }
                    }
                    System.Threading.Thread.Sleep(120000);
                    // Any insert or update event resets Ready (see ListenChanges), not only the
                    // ServerAlive reply.
                    if (state != State.Ready)
                    {
                        state = State.RestartListener;

                    }
                    // 1000 * 60 * 60 * 5 = 18,000,000 ms, or 5 hours, which fits in an int.
                    System.Threading.Thread.Sleep(1000 * 60 * 60 * 5);
                }
            }

        }
        /// <summary>
        /// The shape CheckRetMessage deserializes the JSON reply into; Newtonsoft fills Message and
        /// Code by name.
        /// </summary>
        public struct RetMessage
        {
            public String Message;
            public int Code;

            public RetMessage(int code, string message)
            {
                this.Code = code;
                this.Message = message;
            }
        }

    }
}
