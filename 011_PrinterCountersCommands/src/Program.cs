/*
 * Command-line maintenance tool for the local printer counters install: Main creates the Log
 * folder and loads settings through lanmeNex.SettingsDAL, then runs the action matching its
 * keyword argument. The actions report machine details to the server, capture an auth key from a
 * running msiexec command line, start, stop or restart the Windows service, swap in a renamed
 * checker executable, refresh site keys, send a read signal, or download, hash-check and hand off
 * a new version to the updater. The static fields settings, settingsDAL, ServerURL and sExePath
 * are filled in Main before any action, and the action methods read them. Server calls are GET
 * requests whose JSON replies are parsed by CheckRetMessage or CheckRetVersionMessage. Errors are
 * written through AddToLog rather than thrown to the caller.
 */
using PrinterCountersCommands;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.ServiceProcess;
using System.Net.Mail;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;

namespace PrinterCountersCommands
{
    
    /// <summary>
    /// All members are static. The fields below start empty or null and are only filled at the top
    /// of Main, so an action method called before that setup finds settings null.
    /// </summary>
    class Program
    {
        //log file
        public static string TrcFile = AppDomain.CurrentDomain.BaseDirectory + @"Log\PrinterCountersCommands.log";
        /// <summary>
        /// Set in Main to the application base directory, which ends with a directory separator, so
        /// file names are appended directly, as in sExePath + "Log".
        /// </summary>
        public static string sExePath = "";

        /// <summary>
        /// Endpoint names such as "SetClientInfo?..." are concatenated straight onto this value, so
        /// it has to keep its trailing slash.
        /// </summary>
        public static string ServerURL = "https://printer-counters.example/";

        /// <summary>
        /// Windows service controlled by the start, restart and uninstall keywords and stopped by
        /// InstallNewVersion before the updater runs.
        /// </summary>
        public static string ServiceName = "Printer Counters Local";
        /// <summary>
        /// GetAuthKeyFromMsiexec and GetSitesKeys change the settings object and then write it back
        /// through this instance.
        /// </summary>
        public static lanmeNex.SettingsDAL settingsDAL = null;
        public static galbeVex.Settings settings = null;


        static void Main(string[] args)
        {
            // The default address is replaced by whatever epsHelper.Files.Url returns for it,
            // before any request is built.
            ServerURL = epsHelper.Files.Url("https://printer-counters.example/");
            sExePath = AppDomain.CurrentDomain.BaseDirectory;

            // The folder must exist before the first AddToLog call: AddToLog opens TrcFile for
            // append and swallows every error, so without the folder log lines would simply be
            // lost.
            string progPathDir = sExePath + "Log";
            try
            {
                if (!Directory.Exists(progPathDir))
                    Directory.CreateDirectory(progPathDir);
            }
            catch (Exception exp)
            {
                // Only the console is available here, because the log folder itself could not be
                // created.
                Console.WriteLine(exp.StackTrace);
            }
            // Settings are loaded before the keyword dispatch because every action below reads
            // them.
            settingsDAL = new lanmeNex.SettingsDAL();
            settings = settingsDAL.GetSettings();

            // Every branch checks the argument count and upper-cases the first argument, so
            // keywords are case-insensitive. The keywords are all distinct, so at most one branch
            // runs.
            if (args.Length == 1 && args[0].ToUpper() == "_SEND_DETAILS_")
            {
                GetSystemInfo();
            }

            // Reads the auth key from a running msiexec command line and saves it into the
            // settings.
            if (args.Length == 1 && args[0].ToUpper() == "_GET_AUTH_KEY_")
            {
                GetAuthKeyFromMsiexec();
            }



            if (args.Length == 1 && args[0].ToUpper() == "_STARTSERVICE_")
            {
                StartService();

            }

            //stop and then start the service
            if (args.Length == 1 && args[0].ToUpper() == "_RESTARTSERVICE_")
            {
                // StopService waits up to 50 seconds for the stop, and then StartService waits up
                // to 100 seconds for the start.
                StopService(ServiceName);
                StartService();
            }

            if (args.Length == 1 && args[0].ToUpper() == "_UNINSTALL_LOCAL_PRINTER_COUNTERS_")
            {
                // The uninstall report is sent before the service is stopped. The bool returned by
                // Uninstall is not checked.
                Uninstall();
                StopService(ServiceName);
            }

            if (args.Length == 1 && args[0].ToUpper() == "_UNINSTALL_OLD_LOCAL_PRINTER_COUNTERS_")
            {
                // Removes an older service: it is stopped by name, then its executable is started
                // from a fixed path with "-u".
                StopService("epsService");
                run2(@"C:\Fendalin\PrinterCounters\epsService.exe", "-u");
            }
            if (args.Length == 1 && args[0].ToUpper() == "_GSI_")
            {
                // Reports the machine details, ends the listener process, then makes sure the
                // service is running.
                GetSystemInfo();
                KillProc("LocalPrinterCUpdateListener");
                StartService();
            }

            //update name of the new checkversion to old name
            if (args.Length == 1 && args[0].ToUpper() == "_LocalPCCheckNewVersion_".ToUpper())
            {
                // Replaces LocalPCCheckNewVersion.exe in the base directory with the _NEWVER copy.
                // Any running process with the target name is ended first, so the file can be
                // deleted.
                ChangeFileName("LocalPCCheckNewVersion_NEWVER.exe", "LocalPCCheckNewVersion.exe");
            }


            // Expects two arguments: the keyword and the site name that GetSitesKeys stores into
            // the first site.
            if (args.Length == 2 && args[0].ToUpper() == "_GetSitesKeys_".ToUpper())
            {
                AddToLog("Input is:_GetSitesKeys_");
                GetSitesKeys(args[1]);
            }

            //Set signal from readsite EXE, to remove NewVerAlert vissible sign
            //args = _READ_SIGNAL_ ReadSignal siteKey
            if (args.Length == 3 && args[0].ToUpper() == "_READ_SIGNAL_")
            {
                // Unlike the keyword, this second argument is compared case-sensitively. The third
                // argument is used as the site key.
                if (args[1] == "ReadSignal")
                    SetReadSignal("", args[2]);
            }


            //args = _UPDATE_VERSION_ key site
            if (args.Length == 3 && args[0].ToUpper() == "_UPDATE_VERSION_" && args[1].Trim() != "")
            {
                // getUpdateInfo returns "FALSE", "999" or "url name" joined by a space. "999"
                // contains no space, so when no update is available the code lands in the failure
                // branch below as well.
                string url_and_name = getUpdateInfo(args[1].Trim(), args[2].Trim());
                if (url_and_name == "FALSE" || url_and_name.IndexOf(" ") < 0)
                {
                    //Update failed
                    AddToLog("Faile to get update info");
                }
                else
                {
                    string url;
                    string name;
                    url = url_and_name.Substring(0, url_and_name.IndexOf(" "));
                    name = url_and_name.Substring(url_and_name.IndexOf(" ") + 1);

                    // downloadUrlAndUpdate validates the name, downloads the file into Versions,
                    // checks its MD5 against the name and, on a match, starts the updater.
                    if (downloadUrlAndUpdate(url, name))
                        AddToLog("Success Downloading New Version");
                    else
                        AddToLog("Failed Downloading New Version");
                }
            }


        }

        /// <summary>
        /// Scans running msiexec processes for one whose command line contains
        /// "localprintercounters@" in any case, and stops at the first match. The key is the text
        /// between the first two "@" after the last backslash. For example,
        /// "...\LocalPrinterCounters@K1@.msi" gives "K1". If there is no backslash, LastIndexOf
        /// returns -1 and the whole line is kept. If there is no second "@", Substring throws and
        /// the catch logs it.
        /// </summary>
        private static void GetAuthKeyFromMsiexec()
        {
            try
            {
                Process[] processes = Process.GetProcessesByName("msiexec");
                foreach (Process process in processes)
                {
                    // Returns null when the query finds no row, for example if the process ended
                    // after being listed, so it is checked with IsNullOrEmpty.
                    string processCMD = GetCommandLine(process);

                    string key = "";
                    if (!string.IsNullOrEmpty(processCMD) && processCMD.ToLower().Contains("localprintercounters@"))
                    {
                        processCMD = processCMD.Substring(processCMD.LastIndexOf(@"\")+1);
                        key = processCMD.Substring(processCMD.IndexOf("@") + 1);
                        key = key.Substring(0, key.IndexOf("@"));
                        Console.WriteLine(process.Id + ": " + process.ProcessName);
                        Console.WriteLine("CMD = " + processCMD);
                        Program.AddToLog($"Aurh key from msi name is: {key}");
                        // The key is saved together with a fixed customer name, in a single Save.
                        settings.AuthKey = key;
                        settings.CustomerName = "Customer 1";
                        settingsDAL.Save(settings);
                        break;
                    }

                }

            }
            catch (Exception ex)
            {
                // Only the stack trace is logged, not the exception message.
                AddToLog("GetAuthKeyFromMsiexec " + ex.StackTrace.ToString());
            }



        }
        /// <summary>
        /// Reads one process's command line through the WMI Win32_Process class. SingleOrDefault
        /// plus the null-conditional operators turn a missing row or a missing property into null.
        /// </summary>
        public static string GetCommandLine(Process process)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + process.Id))
            using (ManagementObjectCollection objects = searcher.Get())
            {
                return objects.Cast<ManagementBaseObject>().SingleOrDefault()? ["CommandLine"]?.ToString();
            }
        }

        /// <summary>
        /// SendUninstallSystemInfo catches its own request errors, so this returns false only when
        /// collecting the details throws, for example in the WMI adapter query.
        /// </summary>
        private static bool Uninstall()
        {
            try
            {
                GetUninstallSystemInfo();
                return true;
            }
            catch (Exception ex)
            {
                AddToLog("Failed To Log In!, " + ex.ToString());
                return false;
            }

        }

        /// <summary>
        /// Collects the same details as GetSystemInfo, but sends them to the uninstall endpoint.
        /// Nothing is sent when no IP-enabled adapter is found.
        /// </summary>
        private static void GetUninstallSystemInfo()
        {
            Program.UninstallSystemInfo INF;
            INF = new Program.UninstallSystemInfo();

            AddToLog("Getting SystemInfo....");

            INF.ComputerName = Environment.MachineName.Trim();
            var IPs = ListIP();
            if (IPs.Count == 0)
                return;
            // The loop with break takes the first address that ListIP returns.
            foreach (var ip in IPs)
            {
                INF.IPAddress = (string)ip;
                break;
            }
            INF.PCUserName = System.Security.Principal.WindowsIdentity.GetCurrent().Name.Trim();
            INF.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            INF.WindowsVersion = Environment.OSVersion.ToString();
            INF.IsUSB = true;

            string exePath = Assembly.GetExecutingAssembly().Location;
            INF.PrinterCounterVersion = "Local " + FileVersionInfo.GetVersionInfo(exePath).ProductVersion;

            SendUninstallSystemInfo(INF);
        }

        /// <summary>
        /// Returns true at once if the service is already running. Otherwise it starts the service
        /// and waits. WaitForStatus throws when the wait times out, and an unknown service name
        /// throws when Status is read; the catch turns both into false.
        /// </summary>
        private static bool StartService()
        {
            try
            {
                ServiceController sc = new ServiceController(ServiceName);

                if (sc.Status == ServiceControllerStatus.Running)
                {
                    AddToLog("Service Running::ServiceName");
                    return true;
                }

                sc.Start();

                // TimeSpan(hours, minutes, seconds), so this is a 100-second wait.
                TimeSpan timeout = new TimeSpan(0, 0, 100);
                sc.WaitForStatus(ServiceControllerStatus.Running, timeout);

                if (sc.Status == ServiceControllerStatus.Running)
                {
                    AddToLog("Service Running::PrinterCounters");
                    return true;
                }
                else
                {
                    AddToLog("Service not Running after timeout ::PrinterCounters");
                    return false;
                }

            }
            catch (Exception exp)
            {
                AddToLog("Error at StartService::" + exp.ToString());
                return false;
            }
        }

        /// <summary>
        /// Queries every Win32_NetworkAdapterConfiguration instance and keeps the adapters whose
        /// ipEnabled flag is true, printing each one's caption, service name and MAC address to the
        /// console.
        /// </summary>
        public static ArrayList ListIP()
        {
            //taking account of all NetworkAdapters
            ManagementClass mgmt = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection adapters = mgmt.GetInstances();
            ArrayList list = new ArrayList();

            foreach (ManagementObject adapter in adapters)
            {
                if ((bool)adapter["ipEnabled"])
                {
                    Console.WriteLine(adapter["Caption"]?.ToString() + "," + adapter["ServiceName"]?.ToString() + "," + adapter["MACAddress"]?.ToString());
                    String[] addresses = (String[])adapter["IPAddress"];
                    String[] subnets = (String[])adapter["IPSubnet"];
                    String[] gateways = (String[])adapter["DefaultIPGateway"];
                    // Only the first entry of each adapter's IPAddress array goes into the list,
                    // so the list has one address per enabled adapter.
                    list.Add(addresses[0]);
                }
            }
            return list;
        }

        /// <summary>
        /// Json.NET serializes the public fields under their own names, and that JSON goes into the
        /// ClientInfo query parameter of SetClientInfo.
        /// </summary>
        public struct SystemInfo
        {
            public string ComputerName;
            public string User;
            public string IPAddress;
            public string PCUserName;
            public string PrinterCounterVersion;
            public string WindowsVersion;
            public string Time;
            public Boolean IsUSB;

            public SystemInfo(string computerName, string user, string iPAddress, string pcUserName, string printerCounterVersion, string windowsVersion, string time, Boolean isUSB)
            {
                this.ComputerName = computerName;
                this.User = user;
                this.IPAddress = iPAddress;
                this.PCUserName = pcUserName;
                this.PrinterCounterVersion = printerCounterVersion;
                this.WindowsVersion = windowsVersion;
                this.Time = time;
                this.IsUSB = isUSB;
            }


        }

        /// <summary>
        /// Same field layout as SystemInfo; it is serialized into the ClientUninstall parameter of
        /// SetClientUninstall.
        /// </summary>
        public struct UninstallSystemInfo
        {
            public string ComputerName;
            public string User;
            public string IPAddress;
            public string PCUserName;
            public string PrinterCounterVersion;
            public string WindowsVersion;
            public string Time;
            public Boolean IsUSB;

            public UninstallSystemInfo(string computerName, string user, string iPAddress, string pcUserName, string printerCounterVersion, string windowsVersion, string time, Boolean isUSB)
            {
                this.ComputerName = computerName;
                this.User = user;
                this.IPAddress = iPAddress;
                this.PCUserName = pcUserName;
                this.PrinterCounterVersion = printerCounterVersion;
                this.WindowsVersion = windowsVersion;
                this.Time = time;
                this.IsUSB = isUSB;
            }


        }
        /// <summary>
        /// curSite is passed through to SendSystemInfo. Main calls this without it, so the first
        /// configured site name is used for the log.
        /// </summary>
        public static void GetSystemInfo(string curSite = null)
        {
            Program.SystemInfo INF;
            INF = new Program.SystemInfo();

            INF.ComputerName = Environment.MachineName.Trim();
            var IPs = ListIP();
            if (IPs.Count == 0)
                return;
            foreach (var ip in IPs)
            {
                INF.IPAddress = (string)ip;
                break;
            }
            INF.PCUserName = System.Security.Principal.WindowsIdentity.GetCurrent().Name.Trim();
            INF.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            INF.IsUSB = true;
            INF.WindowsVersion = Environment.OSVersion.ToString();

            string exePath = Assembly.GetExecutingAssembly().Location;
            INF.PrinterCounterVersion = "Local " + FileVersionInfo.GetVersionInfo(exePath).ProductVersion;
            SendSystemInfo(INF, curSite);
        }

        /// <summary>
        /// Only the first configured site is used. With no sites, an empty SiteKey is sent.
        /// </summary>
        public static void SendUninstallSystemInfo(Program.UninstallSystemInfo INF)
        {
            string CustomerKey = settings.CustomerKey;
            string DealerKey = settings.DealerKey;
            string siteName = "";
            string siteKey = "";
            if (settings.Sites.Length > 0)
            {
                if (siteName == "") siteName = settings.Sites[0].Name;
                AddToLog("siteName=" + siteName);

                siteKey = settings.Sites[0].SiteKey;
            }

            try
            {
                string jString = JsonConvert.SerializeObject(INF);
                AddToLog("SystemInfo is: " + jString);


                // The serialized JSON is appended to the query string as-is, together with the
                // dealer, customer and site keys taken from settings.
                HttpWebRequest wr = (HttpWebRequest)WebRequest.CreateHttp(ServerURL + "SetClientUninstall?DealerKey=" + DealerKey + "&CustomerKey=" + CustomerKey + "&SiteKey=" + siteKey + "&ClientUninstall=" + jString);
                wr.Credentials = CredentialCache.DefaultCredentials;

                // Get the response.
                WebResponse resp = wr.GetResponse();

                // CheckRetMessage logs the reply, and the result is not acted on further.
                Program.RetMessage retMess = CheckRetMessage(resp);
                bool error = retMess.Message == "ERROR";
            }
            catch (Exception exp2)
            {
                AddToLog("Error in sending to web service" + exp2.ToString());
            }
        }
        /// <summary>
        /// The site key sent is always that of the first configured site. CurSite only changes the
        /// site name written to the log.
        /// </summary>
        public static void SendSystemInfo(Program.SystemInfo INF, string CurSite = null)
        {
            string CustomerKey = settings.CustomerKey;
            string DealerKey = settings.DealerKey;
            string siteKey = "";
            if (settings.Sites.Length > 0)
            {
                if (CurSite == null)
                    CurSite = settings.Sites[0].Name;

                AddToLog("siteName=" + CurSite);

                siteKey = settings.Sites[0].SiteKey;
            }

            try
            {
                string jString = JsonConvert.SerializeObject(INF);

                // Same request pattern as the uninstall report, but sent to SetClientInfo and
                // without setting Credentials.
                HttpWebRequest wr = (HttpWebRequest)WebRequest.CreateHttp(ServerURL + "SetClientInfo?DealerKey=" + DealerKey + "&CustomerKey=" + CustomerKey + "&SiteKey=" + siteKey + "&ClientInfo=" + jString);

                // Get the original response.
                WebResponse resp = wr.GetResponse();

                Program.RetMessage retMess = CheckRetMessage(resp);
                bool error = retMess.Message == "ERROR";
            }
            catch (Exception exp2)
            {
                AddToLog("Error in sending to web service " + exp2.ToString());
            }
        }

        /// <summary>
        /// Both names are resolved against sExePath. Nothing happens unless the source exists. The
        /// steps are: end any process using the target name, delete the target, copy the source
        /// over it, then delete the source. An exception at any step stops the remaining steps and
        /// is logged.
        /// </summary>
        private static void ChangeFileName(string srcFileName, string destFileName)
        {
            string srcPath = String.Format("{0}{1}", sExePath, srcFileName);
            string destPath = String.Format("{0}{1}", sExePath, destFileName);

            try
            {
                if (File.Exists(srcPath))
                {
                    // KillProc strips ".exe" itself, so the file name can be passed directly.
                    KillProc(destFileName);
                    // File.Delete does not throw when the target is absent, so a first-time rename
                    // also works.
                    File.Delete(destPath);

                    File.Copy(srcPath, destPath, true);

                    File.Delete(srcPath);

                }
            }
            catch (Exception ex)
            {
                Program.AddToLog(ex.StackTrace);

            }

        }


        /// <summary>
        /// Returns true only if, after the kill attempts, no process with the name is left. This
        /// includes the case where none was running to begin with.
        /// </summary>
        public static bool KillProc(string pName)
        {
            try
            {
                Program.AddToLog("Trying to stop Process " + pName);

                // Process names are looked up without the extension. For example,
                // "LocalPCCheckNewVersion.exe" becomes "LocalPCCheckNewVersion".
                if (pName.ToLower().Contains(".exe"))
                    pName = pName.Substring(0, pName.IndexOf(".exe"));
                foreach (var process in Process.GetProcessesByName(pName))
                {
                    AddToLog(pName);
                    // Each match is killed and waited on for up to 3 seconds, and taskkill /F is
                    // also launched for the same image name. run does not wait for taskkill, so
                    // the check below may run before taskkill finishes.
                    process.Kill();
                    process.WaitForExit(3000);
                    // Path.Combine returns the second path when it is rooted, so run keeps this
                    // full system path instead of the base directory.
                    run(Path.Combine(Environment.SystemDirectory, "taskkill.exe"), "/F /IM " + pName + ".exe");
                }
                if (Process.GetProcessesByName(pName).Length == 0)
                {
                    AddToLog("Process " + pName + " Was ended");
                    return true;
                }

                else
                {
                    AddToLog("unable to end process: " + pName);
                    return false;
                }
                
            }
            catch (Exception exp)
            {
                AddToLog("Error at KillProc::" + exp.ToString());
                return false;
            }

        }

        /// <summary>
        /// A relative exe is resolved against the base directory; an absolute one is kept. The
        /// process is started without waiting, so true only means it was launched.
        /// </summary>
        private static bool run(string exe, string arg)
        {
            try
            {
                Process prc = new Process();
                ProcessStartInfo princStartInfo = new ProcessStartInfo();
                princStartInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
                // Empty or whitespace arguments leave Arguments unset, while null makes Trim throw
                // and the catch returns false.
                if (arg.Trim().Length > 0)
                {
                    princStartInfo.Arguments = arg;
                }
                AddToLog(princStartInfo.FileName);
                AddToLog(princStartInfo.Arguments);

                prc.StartInfo = princStartInfo;
                prc.Start();
                return true;
            }
            catch (Exception exp)
            {
                AddToLog(exp.Message);
                return false;
            }
        }

        /// <summary>
        /// Same as run, except the path is used exactly as given, without combining it with the
        /// base directory.
        /// </summary>
        private static bool run2(string exePath, string arg)
        {
            try
            {
                Process prc = new Process();
                ProcessStartInfo princStartInfo = new ProcessStartInfo();
                princStartInfo.FileName = exePath;
                if (arg.Trim().Length > 0)
                {
                    princStartInfo.Arguments = arg;
                }
                AddToLog(princStartInfo.FileName);
                AddToLog(princStartInfo.Arguments);

                prc.StartInfo = princStartInfo;
                prc.Start();
                return true;
            }
            catch (Exception exp)
            {
                AddToLog(exp.Message);
                return false;
            }
        }

        public static void GetSitesKeys(string siteName)
        {
            try
            {
                // Throws when settings has no sites. The catch then logs only the message, and
                // nothing is saved.
                settings.Sites[0].Name = siteName;
                // Whatever ValidSettings returns replaces the shared settings object and is the
                // copy that gets saved.
                settings = new lanmeNex.ServerDAL(new epsLog.Log("PrinterCountersCommands"), settings).ValidSettings(settings);
                settingsDAL.Save(settings);
            }
            catch (Exception ex)
            {
                AddToLog("GetSitesKeys " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a SetSignal request with the dealer and customer keys from settings, the given
        /// site key and the local time. Returns false when the reply is marked ERROR or the request
        /// throws, and true otherwise.
        /// </summary>
        public static bool SetReadSignal(string cus = "", string CurSiteKey = "")
        {
            try
            {

                string logTime = "";

                logTime  = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                HttpWebRequest wr = (HttpWebRequest)WebRequest.CreateHttp(ServerURL + "SetSignal?DealerKey=" + settings.DealerKey + "&CustomerKey=" + settings.CustomerKey + "&SiteKey=" + CurSiteKey + "&Logged=" + logTime);
                wr.Credentials = CredentialCache.DefaultCredentials;

                // Get the original response.
                WebResponse resp = wr.GetResponse();

                
                // Optional: write the response to Console.Out.
                Console.WriteLine(((HttpWebResponse)resp).StatusDescription);

                if (CheckRetMessage(resp).Message == "ERROR")
                    return false;
            }
            catch (Exception exp2)
            {
                AddToLog("Error in sending to web service" + exp2.ToString());
                return false;
            }

            return true;
        }


        /// <summary>
        /// With upload false, the reply body is read from the response stream. With upload true,
        /// the caller's res string is parsed instead and the stream is ignored. A reply whose Code
        /// is not 200 comes back with Message set to exactly "ERROR", which is what callers test
        /// for.
        /// </summary>
        public static Program.RetMessage CheckRetMessage(WebResponse response, bool upload = false, String res = "")
        {

            try
            {
                // Get the stream containing content returned by the server.
                using (Stream dataStream = response.GetResponseStream())
                {
                    // Open the stream using a StreamReader for easy access.
                    String json = "";
                    if (!upload)
                    {
                        StreamReader reader = new StreamReader(dataStream);
                        // Read the content.
                        json = reader.ReadToEnd();
                    }
                    else
                    {
                        json = res;
                    }
                    // The raw reply is logged before it is parsed, so the server's own text is
                    // kept even when Message is overwritten below.
                    AddToLog(json);
                    Program.RetMessage retMess = JsonConvert.DeserializeObject<Program.RetMessage>(json);
                    AddToLog(retMess.Code.ToString() + ": " + retMess.Message);

                    if (retMess.Code != 200)
                    {
                        // The server's message is replaced here, which is why the next log line
                        // shows "ERROR" rather than the server text.
                        retMess.Message = "ERROR";
                        AddToLog("ERROR-" + retMess.Code.ToString() + ": " + retMess.Message);
                    }
                    return retMess;
                }
            }
            catch (Exception exp)
            {
                AddToLog("While Parsing Ret Message::" + exp.ToString());
                // Any read or parse failure gives code -200 and a message that begins with
                // "ERROR,".
                return new Program.RetMessage(-200, "ERROR, Fail in catch while parsing Ret Message");
            }

        }

        /// <summary>
        /// Server reply shape: Json.NET fills Code and Message from the JSON properties with
        /// matching names.
        /// </summary>
        public struct RetMessage
        {
            public string Message;
            public int Code;

            public RetMessage(int code, string message)
            {
                Code = code;
                Message = message;
            }
        }



        /// <summary>
        /// An empty siteKey falls back to the first configured site's key. If that is still empty,
        /// "FALSE" is returned without a request. Otherwise the reply of CheckRetVersionMessage is
        /// returned, with "ERROR" mapped to "FALSE" and "999" passed through.
        /// </summary>
        public static string getUpdateInfo(string VersionKey, string siteKey)
        {
            if (siteKey == "")
            {
                if (settings.Sites.Length > 0)
                {
                    siteKey = settings.Sites[0].SiteKey;
                }

                if (siteKey == "")
                {
                    AddToLog("The siteKey is Empty");
                    return "FALSE";
                }
            }


            try
            {
                HttpWebRequest wr = (HttpWebRequest)WebRequest.CreateHttp(ServerURL + "DownloadClientVersion?VersionKey=" + VersionKey + "&SiteKey=" + siteKey);
                wr.Credentials = CredentialCache.DefaultCredentials;

                // Get the original response.
                WebResponse resp = wr.GetResponse();

                
                // Optional: write the response to Console.Out.
                Console.WriteLine(((HttpWebResponse)resp).StatusDescription);

                string linkAndname = CheckRetVersionMessage(resp);
                if (linkAndname == "ERROR")
                {
                    return "FALSE";
                }
                return linkAndname;

            }
            catch (Exception exp2)
            {
                AddToLog("Error in sending to web service" + exp2.ToString());
                return "FALSE";
            }
        }


        /// <summary>
        /// Returns true once the hash matches and InstallNewVersion has been called.
        /// InstallNewVersion catches its own errors, so a failure to launch the updater still
        /// yields true. On a hash mismatch the downloaded file stays in Versions and false is
        /// returned.
        /// </summary>
        public static bool downloadUrlAndUpdate(string url, string name)
        {
            try
            {
                // The name from the server becomes part of a local path, so it is checked before
                // anything is deleted or written.
                if (!IsPlainVersionFileName(name))
                {
                    AddToLog("Invalid version file name: " + name);
                    return false;
                }

                using (WebClient webClient = new WebClient())
                {

                    if (!System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "Versions"))
                        System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "Versions");


                    // A file with the same name is removed together with the folder named after it
                    // without its last extension. For example, "App.1f2e.zip" also removes
                    // Versions\App.1f2e.
                    if (System.IO.File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"Versions\" + name))
                    {
                        System.IO.File.Delete(AppDomain.CurrentDomain.BaseDirectory + @"Versions\" + name);

                        if (System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + @"Versions\" + name.Substring(0, name.LastIndexOf("."))))
                        {
                            System.IO.Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + @"Versions\" + name.Substring(0, name.LastIndexOf(".")), true);
                        }
                    }

                    webClient.DownloadFile(url, AppDomain.CurrentDomain.BaseDirectory + @"Versions\" + name);

                }


                // The hash expected for the file is read from its own name; see CheckSum.
                if (CheckSum(AppDomain.CurrentDomain.BaseDirectory + @"Versions\" + name, name))
                {
                    InstallNewVersion(name);
                    return true;
                }
                else
                {
                    return false;

                }

            }
            catch (Exception exp23)
            {
                AddToLog("Error in downloading to new version::" + exp23.ToString());
                return false;
            }
        }


        /// <summary>
        /// Rejects null or empty names, names with invalid file-name characters (which include
        /// directory separators), and any name that Path.GetFileName would change. It then requires
        /// the resolved path to lie strictly inside Versions. For example, ".." resolves to the
        /// base directory, which fails the prefix test.
        /// </summary>
        private static bool IsPlainVersionFileName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name != Path.GetFileName(name))
                return false;
            // A trailing separator is added so that a sibling such as "Versions2" cannot pass the
            // StartsWith test.
            string versionsDir = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "Versions").TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(versionsDir, name));
            // The length test rejects a name like "." that resolves to the Versions folder itself.
            return fullPath.StartsWith(versionsDir, StringComparison.OrdinalIgnoreCase) && fullPath.Length > versionsDir.Length;
        }

        /// <summary>
        /// Compares the file's MD5, written as 32 lowercase hex digits with no dashes, against the
        /// last dot-separated part of the name before its extension. The comparison is
        /// case-sensitive, so the hash in the name must be lowercase.
        /// </summary>
        public static bool CheckSum(String file, String fName)
        {
            String key2;
            using (var md5 = MD5.Create())
            {

                using (var stream = File.OpenRead(file))
                {
                    key2 = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLower();
                }
            }
            // For example, "App.0a1b...ff.zip" becomes "App.0a1b...ff" and then "0a1b...ff". A
            // name with one dot such as "abc.zip" compares "abc". A name with no dot throws, and
            // the exception reaches the caller's catch.
            fName = fName.Substring(0, fName.LastIndexOf("."));
            fName = fName.Substring(fName.LastIndexOf(".") + 1);
            if (fName == key2)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Mirrors StartService, with a 50-second wait. Returns true right away if the service is
        /// already stopped, and false on timeout or on an unknown service name.
        /// </summary>
        private static bool StopService(string srvName)
        {
            try
            {
                AddToLog("StopService::" + srvName);

                ServiceController sc = new ServiceController(srvName);

                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    AddToLog("Service stopped::" + srvName);
                    return true;
                }

                sc.Stop();

                TimeSpan timeout = new TimeSpan(0, 0, 50);
                sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    AddToLog("Service stopped::" + srvName);
                    return true;
                }
                else
                {
                    AddToLog("Service not stooped after timeout ::" + srvName);
                    return false;
                }

            }
            catch (Exception exp)
            {
                AddToLog("Error at StopService::" + exp.ToString());
                return false;
            }
        }

        public static void InstallNewVersion(string fName)
        {
            try
            {
                // StopService's result is not checked, so the updater is launched even when the
                // service did not stop in time.
                StopService(ServiceName);

                Process prc = new Process();
                ProcessStartInfo princStartInfo = new ProcessStartInfo();
                princStartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "LocalPrinterCountersUpdater.exe";
                // The updater gets only the downloaded file name and is started without waiting,
                // so this method returns while the update is still running.
                princStartInfo.Arguments = fName;
                prc.StartInfo = princStartInfo;
                prc.Start();
            }
            catch (Exception ex)
            {
                AddToLog("failed to run updater : " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Parses a reply of the form {Code, Message:{Date, DownloadUrl, Name, TimeStamp}}. Code
        /// 200 returns "DownloadUrl Name", code 999 returns "999", any other code returns "ERROR"
        /// and is logged, and a read or parse failure also returns "ERROR".
        /// </summary>
        public static string CheckRetVersionMessage(WebResponse response)
        {

            try
            {
                // Get the stream containing content returned by the server.
                using (Stream dataStream = response.GetResponseStream())
                {
                    // Open the stream using a StreamReader for easy access.
                    StreamReader reader = new StreamReader(dataStream);
                    // Read the content.
                    String json = reader.ReadToEnd();
                    Program.RetVersoinMessage retMess = JsonConvert.DeserializeObject<Program.RetVersoinMessage>(json);
                    string dl = retMess.Message.DownloadUrl;
                    string nm = retMess.Message.Name;
                    if (retMess.Code != 200)
                    {
                        string strMessage = "ERROR";
                        if (retMess.Code == 999)
                        {
                            strMessage = "999";//no update available
                        }
                        else
                            AddToLog("ERROR-" + retMess.Code.ToString() + ": " + retMess.Message);
                        // Cleanup the streams and the response.
                        reader.Close();
                        return strMessage;
                    }
                    // Cleanup the streams and the response.
                    reader.Close();
                    return dl + " " + nm;
                }
            }
            catch (Exception exp)
            {
                AddToLog("While Parsing Ret Message::" + exp.ToString());
                return "ERROR";
            }

        }


        /// <summary>
        /// Nested Message object of a version reply; only DownloadUrl and Name are read from it.
        /// </summary>
        public struct Version
        {
            public string Date;
            public string DownloadUrl;
            public string Name;
            public string TimeStamp;

            public Version(string date, string downloadUrl, string name, string timeStamp)
            {
                Date = date;
                DownloadUrl = downloadUrl;
                Name = name;
                TimeStamp = timeStamp;
            }
        }

        /// <summary>
        /// Version reply wrapper: unlike RetMessage, its Message holds a Version object rather than
        /// a string.
        /// </summary>
        public struct RetVersoinMessage
        {
            public Program.Version Message;
            public int Code;

            public RetVersoinMessage(int code, Program.Version message)
            {
                Code = code;
                Message = message;
            }
        }

        /// <summary>
        /// Writes to the log file.
        /// </summary>
        /// <param name="sMsg">the msg to write to the log file</param>
        public static void AddToLog(string sMsg)
        {
            // The outer catch makes logging silent, so AddToLog never throws into its callers.
            try
            {
                string strDate;
                DateTime dtNow = System.DateTime.Now;
                // Each line starts with day/month/year time and milliseconds, for example
                // "05/03/2024 14:07:09:123".
                strDate = String.Format("{0:dd/MM/yyyy HH:mm:ss:fff}", dtNow);

                //Write the data to the file
                FileStream fs = null;
                StreamWriter m_streamWriter = null;
                try
                {
                    // Append mode creates the file if it is missing, but the Log folder must
                    // already exist.
                    fs = new FileStream(TrcFile, FileMode.Append, FileAccess.Write);
                    m_streamWriter = new StreamWriter(fs);
                    m_streamWriter.Write(strDate + " ");
                    m_streamWriter.WriteLine(sMsg);
                    // The writer is closed before the size check so its buffered text is flushed
                    // and counted.
                    if (m_streamWriter != null)
                        m_streamWriter.Close();
                    // Once the file is over 10,000,000 bytes, it is deleted and recreated empty,
                    // so all earlier log lines are dropped.
                    if (new FileInfo(TrcFile).Length > 10000000)
                    {
                        if (fs != null)
                            fs.Close();
                        string path = sExePath + @"Log";
                        if (!System.IO.Directory.Exists(path))
                            System.IO.Directory.CreateDirectory(path);
                        path = sExePath + String.Format(@"Log\PrinterCountersCommands_{0}.Log", DateTime.Now.Year + DateTime.Now.Month + DateTime.Now.Day);

                        try
                        {
                            File.Delete(TrcFile);

                            // CreateLog leaves an empty file in place, ready for the next append.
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
                    // On a write failure both objects are closed, if they were created, and the
                    // message is lost.
                    if (m_streamWriter != null)
                        m_streamWriter.Close();
                    if (fs != null)
                        fs.Close();
                }
            }
            catch { }
        }




        /// <summary>
        /// Opening with OpenOrCreate and closing at once creates an empty file when none exists and
        /// leaves an existing file unchanged.
        /// </summary>
        public static void CreateLog()
        {
            FileStream fs = null;
            StreamWriter sw = null;
            try
            {
                fs = new FileStream(TrcFile, FileMode.OpenOrCreate, FileAccess.Write);
                sw = new StreamWriter(fs);
                if (sw != null)
                    sw.Close();
                if (fs != null)
                    fs.Close();
            }
            catch
            {
                sw.Close();
                fs.Close();
            }
        }
    }
}
