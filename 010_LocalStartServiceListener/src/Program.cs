/*
 * Console program that keeps a restart listener running for the first site in its settings. Main
 * loads the settings and waits until a site name is present, re-running a helper exe that
 * refetches site keys every tenth pass. HttpsListening then reports "Running", subscribes a
 * ListenChanges observer to the site's Firebase path, starts a watchdog thread, and every 30
 * seconds checks for a restart request and makes sure two other listener exes are running. The
 * static state field is shared by these three threads: the observer sets Ready, the watchdog sets
 * RestartListener when the liveness call fails or the state is not Ready, and the main loop then
 * launches the restart exe and returns. AddToLog appends timestamped lines under Log and starts
 * the file again once it passes 10,000,000 bytes.
 */
using System;
using lanmeNex;
using galbeVex;
using System.IO;
using System.Diagnostics;
using System.Threading;

using Firebase;
using System.Net;
using Firebase.Streaming;

using Newtonsoft.Json;

namespace LocalStartServiceListener
{
    class Program
    {
        /// <summary>
        /// Lives in the Log folder that Main creates; if that folder is missing, AddToLog's errors
        /// are swallowed and messages are lost.
        /// </summary>
        static public string TrcFile = AppDomain.CurrentDomain.BaseDirectory + @"Log\LocalStartServiceListener.log";
        static public string sExePath = "";
        public enum State //i use this status to maintain in which step we are(send reuqest,read etc)
        {
            Ready,               //defualt status
            WriteToServer,       //write operation
            ReadFromServer,      //read operation
            RestartListener
        };

        /// <summary>
        /// Reloaded by GetSitekey after the helper exe runs; the readers in this class use only
        /// Sites[0].
        /// </summary>
        static public SettingsDAL settingsDAL = null;
        static public Settings settings = null;

        /// <summary>
        /// Shape of the JSON body that CheckRetMessage deserializes; Code 200 means success and 999
        /// is treated separately.
        /// </summary>
        public struct RetMessage
        {
            public string Message; // {{retMessage.Message}}
            public int Code; //{{retMessage.Code}}
            public RetMessage(int code, string message)
            {
                Code = code; Message = message;
            }
        }

        /// <summary>
        /// Read and written from the main loop, the watchdog thread and the Firebase observer
        /// callbacks.
        /// </summary>
        public static State state;

        static void Main(string[] args)
        {
            state = Program.State.Ready;

            string sCurSite = "";
            int iWaitTime = 0;
            sExePath = AppDomain.CurrentDomain.BaseDirectory;
            string sLgPath = sExePath + @"Log";
            try
            {
                if (!Directory.Exists(sLgPath))
                    Directory.CreateDirectory(sLgPath);
            }
            catch { }

            settingsDAL = new SettingsDAL();
            settings = settingsDAL.GetSettings();

            // If no site name is loaded, the helper is run once before the wait loop starts.
            sCurSite = getSiteName();
            if (sCurSite.Length == 0)
            {
                GetSitekey();
                sCurSite = getSiteName();
            }

            //Wait until we have the site-name (the data was fetch)
            do
            {
                // Each pass re-reads the name and sleeps 10 s only while it is empty; iWaitTime
                // counts passes, so after ten empty passes (about 100 s) the helper runs again and
                // the count resets.
                sCurSite = getSiteName();
                if (sCurSite.Length == 0)
                    System.Threading.Thread.Sleep(10000);
                ++iWaitTime;
                if (iWaitTime >= 10)
                {
                    GetSitekey();
                    iWaitTime = 0;
                }
            }
            while (sCurSite.Length == 0);

            // A blank site key is fetched by the helper program first.
            if (GetSKey(sCurSite) == "")
            {
                // The key returned here is discarded; HttpsListening reads it again itself.
                GetSitekey();
                GetSKey(sCurSite);
            }

            HttpsListening(sCurSite);
        }

        /// <summary>
        /// Returns only after the restart exe is launched or an exception is caught, after which
        /// Main ends.
        /// </summary>
        private static void HttpsListening(string CurSite)
        {
            AddToLog("HttpsListening() : " + CurSite);
            try
            {
                string SitKey = GetSKey(CurSite);
                if (SitKey == "")
                {
                    GetSitekey();
                    SitKey = GetSKey(CurSite);
                }
                // The service is reported as Running before the Firebase subscription is made.
                SetClientServiceSatus(SitKey, "Running");
                SiteListening(SitKey);

                // A thread created this way is a foreground thread, so its endless loop keeps the
                // process alive even after Main returns.
                ServerAliveThread threadObject = new ServerAliveThread(SitKey);
                try
                {
                    Thread newThread = new Thread(new ThreadStart(threadObject.CheckServerAliveThread));
                    newThread.Start();
                }
                catch (Exception ex) { AddToLog(ex.StackTrace); }

                while (true)
                {
                    // Because the sleep comes before the check, a RestartListener set by the
                    // watchdog is acted on within about 30 s.
                    System.Threading.Thread.Sleep(30 * 1000);//Wait 30 Seconds
                    if (state == State.RestartListener)
                    {
                        RestartServiceExe();
                        return;
                    }
                    // checkProc starts the named exe from the base directory when no process with
                    // that name is running.
                    checkProc("LocalPrinterCUpdateListener.exe");
                    checkProc("epsListener.exe");
                }
            }
            catch (Exception ex)
            {
                AddToLog(string.Format("Exception {0} at {1}", ex.Message, ex.StackTrace));
                AddToLog(ex.ToString());
            }
        }
        //--------------------------
        public class ServerAliveThread
        {
            public string sCurSiteKey;
            //--------------------------
            public ServerAliveThread(string CurSiteKey)
            {
                this.sCurSiteKey = CurSiteKey;
            }
            //--------------------------
            public void CheckServerAliveThread()
            {
                // Cycle when checks pass: one liveness call, 2 min sleep, then 10 min sleep, about
                // 12 min per round; a failed call waits 60 s and sets RestartListener; a round
                // that starts in any state other than Ready skips the call.
                while (1 == 1)
                {
                    if (state == State.Ready)
                    {
                        if (CheckClientAlive(sCurSiteKey))
                        {
                            state = State.Ready;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(60 * 1000);//Wait 60 Seconds
                            state = State.RestartListener;
                        }
                    }
                    System.Threading.Thread.Sleep(2 * 60 * 1000);//Wait 2 Minutes
                    // Any state other than Ready two minutes later, including one set by the
                    // failed check above, becomes RestartListener for the main loop.
                    if (state != State.Ready)
                        state = State.RestartListener;

                    System.Threading.Thread.Sleep(10 * 60 * 1000);//Wait 10 Minutes
                }
            }
        }
        //--------------------------
        private static void SiteListening(string siteKey)
        {
            AddToLog("SiteListening(siteKey=" + siteKey + ")");
            try
            {
                if (siteKey.Trim().Length > 0)
                {
                    Firebase.FirebaseClient client = new Firebase.FirebaseClient(epsHelper.Files.Url("https://restart-db.example/"));
                    //Listen to changes in "ClientRestart/Restarter/" + siteKey

                    AddToLog("Listen to Path: " + "ClientRestart/Restarter/" + siteKey);
                    var childN = client.Child("ClientRestart/Restarter/" + siteKey);
                    // Values are typed as string so that ListenChanges can parse booleans and
                    // compare the status text.
                    var o = childN.AsObservable<string>();
                    ListenChanges<string> obs = new ListenChanges<string>();
                    obs.SiteKey = siteKey;
                    // OnNext acts only when TableName is exactly "ClientRestart".
                    obs.TableName = "ClientRestart";
                    o.Subscribe(obs);
                }
                else { AddToLog("Site is null!! Sites in Settings file!"); }
            }
            catch (Exception ex)
            {
                AddToLog(string.Format("Exception {0} at {1}", ex.Message, ex.StackTrace));
                AddToLog(ex.ToString());
            }
        }
        //-----------------------------------
        public static string GetSKey(string site)
        {
            string sKey = settings.Sites[0].SiteKey;
            if (sKey != "")
                return sKey;

            return "";
        }
        //-----------------------------------
        public static string getSiteName()
        {
            AddToLog("getSiteName");
            string sName = "";
            try { sName = settings.Sites[0].Name; }
            catch (Exception ex) { AddToLog("getSiteName: " + ex.StackTrace.ToString()); }
            return sName;
        }
        //-----------------------------------
        public static bool GetSitekey()
        {
            try
            {
                Process theProcess = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "PrinterCountersCommands.exe";
                startInfo.Arguments = "_GetSitesKeys_ \"" + System.Environment.MachineName + "\"";
                AddToLog("_GetSitesKeys_: " + startInfo.FileName + " " + startInfo.Arguments);

                theProcess.StartInfo = startInfo;
                theProcess.Start();
                theProcess.WaitForExit(20 * 1000); // wait 20 seconds on process
                settings = settingsDAL.GetSettings();
                return true;
            }
            catch (Exception ex) { AddToLog("Exception FixSttings: " + ex.Message); return false; }
        }
        //-------------------------------------------
        public static void AddToLog(string sMsg)
        {
            try
            {
                string sLogFormat;
                DateTime sDT = DateTime.Now;
                sLogFormat = string.Format("{0:dd/MM/yyyy HH:mm:ss:fff}", sDT);

                FileStream objFilestream = null;
                StreamWriter objStreamWriter = null;

                try
                {
                    objFilestream = new FileStream(TrcFile, FileMode.Append, FileAccess.Write);
                    objStreamWriter = new StreamWriter((Stream)objFilestream);
                    objStreamWriter.Write(sLogFormat + " ");
                    objStreamWriter.WriteLine(sMsg);
                    objStreamWriter.Flush();
                    // Length is read after the flush, so it includes the line just written.
                    long lLogLength = objFilestream.Length;
                    if (objStreamWriter != null) objStreamWriter.Close();

                    if (lLogLength > 10000000)
                    {
                        if (objFilestream != null) objFilestream.Close();
                        string sLgPath = sExePath + @"Log";
                        if (!Directory.Exists(sLgPath))
                            Directory.CreateDirectory(sLgPath);
                        sLgPath = sExePath + string.Format(@"Log\LocalStartServiceListener_{0}.Log", DateTime.Now.Year + DateTime.Now.Month + DateTime.Now.Day);
                        try
                        {
                            // The oversized log is deleted and CreateLog leaves an empty file in
                            // its place.
                            File.Delete(TrcFile);

                            CreateLog();
                        }
                        catch { }
                    }
                    else { if (objFilestream != null) objFilestream.Close(); }
                }
                catch
                {
                    if (objStreamWriter != null) objStreamWriter.Close();
                    if (objFilestream != null) objFilestream.Close();
                }
            }
            catch { }
        }
        /// <summary>
        /// Opening with OpenOrCreate and closing at once leaves an existing file as it is, or
        /// creates an empty one.
        /// </summary>
        public static void CreateLog()
        {
            FileStream objFilestream = null;
            StreamWriter objStreamWriter = null;
            try
            {
                objFilestream = new FileStream(TrcFile, FileMode.OpenOrCreate, FileAccess.Write);
                objStreamWriter = new StreamWriter((Stream)objFilestream);

                if (objStreamWriter != null) objStreamWriter.Close();
                if (objFilestream != null) objFilestream.Close();
            }
            catch { objStreamWriter?.Close(); objFilestream?.Close(); }
        }
        //---------------------
        public static bool RestartServiceExe()
        {
            try
            {
                Process theProcess = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "LocalPrinterCounterStartService.exe";
                AddToLog("RestartServiceExe: " + startInfo.FileName);

                theProcess.StartInfo = startInfo;
                theProcess.Start();
                theProcess.WaitForExit(5 * 1000);//wait 5 seconds on process
                return true;
            }
            catch (Exception ex) { AddToLog("Exception RestartServiceExe: " + ex.Message); return false; }
        }

        //-----------------------------------
        public static bool CheckClientAlive(string SitKey)
        {
            AddToLog("CheckClientAlive");
            try
            {
                HttpWebRequest request = WebRequest.CreateHttp(epsHelper.Files.Url("https://restart-functions.example/ClientAlive?SiteKey=") + SitKey);
                request.Credentials = System.Net.CredentialCache.DefaultCredentials;
                // Get the response.  
                string sRet = CheckRetMessage(request.GetResponse());

                System.Threading.Thread.Sleep(200);

                if (sRet == "ERROR")
                {
                    AddToLog(sRet + ":" + SitKey);
                    return false;
                }
                return true;
            }
            catch (Exception ex) { AddToLog("Error in sending to web service" + ex.ToString()); return false; }
        }

        //-----------------------------------
        public static bool SetClientServiceSatus(string SitKey, string sStatus)
        {
            AddToLog("SetClientServiceSatus");
            try
            {
                HttpWebRequest request = WebRequest.CreateHttp(epsHelper.Files.Url("https://restart-functions.example/ClientRestart?SiteKey=") + SitKey + "&Status=" + sStatus);
                request.Credentials = System.Net.CredentialCache.DefaultCredentials;
                // Get the response.  
                WebResponse response = request.GetResponse();

                string sRet = CheckRetMessage(response);

                System.Threading.Thread.Sleep(200);

                if (sRet == "ERROR")
                {
                    AddToLog(sRet + ":" + SitKey);
                    return false;
                }
                return true;
            }
            catch (Exception ex) { AddToLog("Error in sending to web service" + ex.ToString()); return false; }
        }

        //-----------------------------------
        public static string CheckRetMessage(WebResponse response)
        {
            try
            {
                using (var responseStream = response.GetResponseStream())
                {
                    var msg = JsonConvert.DeserializeObject<RetMessage>(new StreamReader(responseStream).ReadToEnd());

                    if (msg.Code != 200)
                    {
                        string sError = "ERROR";

                        if (msg.Code == 999)
                            sError = "999";
                        else
                            AddToLog(string.Format("ERROR-{0}: {1}", msg.Code.ToString(), msg.Message));
                        return sError;
                    }
                    return msg.Message;
                }
            }
            catch (Exception ex) { AddToLog("While Parsing Ret Message::" + ex.ToString()); return "ERROR"; }
        }
        //------------------------------------
        public static bool RunProcess(string exeFile, string arg)
        {
            try
            {
                using (Process aProcess = new Process())
                {
                    ProcessStartInfo sInf = new ProcessStartInfo(AppDomain.CurrentDomain.BaseDirectory + exeFile);
                    if (arg.Trim().Length > 0)
                    {
                        sInf.Arguments = arg;
                    }
                    aProcess.StartInfo = sInf;

                    aProcess.Start();

                    return true;
                }
            }
            catch (Exception ex)
            {
                AddToLog(string.Format("Exception {0} at {1}", ex.Message, ex.StackTrace));
                return false;
            }
        }
        //------------------------------------
        public static bool checkProc(string pName)
        {
            try
            {
                string sExe = pName;
                if (pName.ToLower().Contains(".exe"))
                    pName = pName.Substring(0, pName.IndexOf(".exe"));

                Process[] p;

                p = Process.GetProcessesByName(pName);
                if (Process.GetProcessesByName(pName).Length == 0)
                {
                    AddToLog(string.Format("Process {0} is not running, need to run it or restart service", pName));
                    RunProcess(sExe, "");
                    return false;
                }
            }
            catch (Exception ex)
            {
                AddToLog(string.Format("Exception {0} at {1}", ex.Message, ex.StackTrace));
                return true;
            }
            return true;
        }
    }
}
