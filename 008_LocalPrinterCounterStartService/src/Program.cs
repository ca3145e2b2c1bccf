/*
 * Stops a Windows service named by sServName, force-terminates a fixed set of related executables,
 * then starts the service again, logging each step to a file in the Log folder beside the
 * executable. Main runs these steps in that order and ignores their results, so a failed stop
 * still proceeds to the kill and the start. StopService falls back to the process kill when the
 * stop fails. KillProc uses both Process.Kill and taskkill, the latter run through RunProcess.
 * Every step writes through AddToLog, which appends a timestamped line and empties the log once it
 * passes about 10 MB.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Diagnostics;


namespace LocalPrinterCounterStartService
{
    class Program
    {
        /// <summary>
        /// Service name passed to ServiceController by both StopService and StartService.
        /// </summary>
        static string sServName = "Printer Counters Local";
        /// <summary>
        /// Set at type initialization from the base directory. Main must create the Log folder
        /// before the first AddToLog, since FileMode.Append does not create missing directories.
        /// </summary>
        public static string TrcFile = AppDomain.CurrentDomain.BaseDirectory + "Log\\LocalPrinterCounterStartService.log";
        /// <summary>
        /// Stays empty until Main runs. AddToLog uses it to rebuild the Log folder path.
        /// </summary>
        public static string sExePath = "";
        static void Main(string[] args)
        {
            sExePath = AppDomain.CurrentDomain.BaseDirectory;
            string sFolderPath = sExePath + "Log";
            // Any failure creating the folder or writing the first line is swallowed, and the
            // restart sequence still runs.
            try
            {
                if (!System.IO.Directory.Exists(sFolderPath))
                {
                    System.IO.Directory.CreateDirectory(sFolderPath);
                }
                AddToLog("******************************** PrinterCounterStartService Started **************************");
            }
                
            catch { sServName = "Printer Counters Local"; }
            // The kill runs even after a successful stop, so helper processes that outlive the
            // service are ended before the restart. Return values are not checked.
            AddToLog("Calling StopService");
            StopService();
            AddToLog("Calling KillAllProc");
            KillAllProcRunningonPrinterCounters();
            AddToLog("Calling StartService");
            StartService();
        }
        /// <summary>
        /// Returns true when the service is or becomes stopped. Otherwise the result comes from
        /// killing the related processes.
        /// </summary>
        private static bool StopService()
        {
            try
            {
                ServiceController sc = new ServiceController(sServName);
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    Console.WriteLine("Service is already stopped:: " + sServName);
                    AddToLog("Service is already stopped:: " + sServName);
                    return true;
                }
                sc.Stop();
                // Arguments are hours, minutes and seconds, so this is a 50 second wait.
                TimeSpan timeout = new TimeSpan(0,0,50);
                // If the wait runs out, WaitForStatus throws a TimeoutException, which the catch
                // below handles with the same process-kill fallback.
                sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                if (sc.Status == ServiceControllerStatus.Stopped)
                {
                    Console.WriteLine("Service is stopped:: " + sServName);
                    AddToLog("Service is stopped:: " + sServName);
                    return true;
                }
                else
                {
                    Console.WriteLine("Service was not stooped after timeout :: " + sServName);
                    AddToLog("Service was not stooped after timeout :: " + sServName);
                    return KillAllProcRunningonPrinterCounters();
                }

            }
            catch (Exception ex)
            {
                // Reached on a missing service, insufficient rights or the wait timeout.
                Console.WriteLine("Error at StopService::" + ex.ToString());
                AddToLog("Error at StopService::" + ex.ToString());
                return KillAllProcRunningonPrinterCounters();
            }
        }
        /// <summary>
        /// Returns true only if the service is running at the end. Failures are logged and reported
        /// as false, with no retry.
        /// </summary>
        private static bool StartService()
        {
            try
            {
                ServiceController sc = new ServiceController(sServName);
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    Console.WriteLine("Service is already Running:: " + sServName);
                    AddToLog("Service is already Running:: " + sServName);
                    return true;
                }
                sc.Start();
                // Seconds above 59 are normalized, so 100 seconds is 1 minute 40 seconds.
                TimeSpan timeout = new TimeSpan(0, 0, 100);
                sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    Console.WriteLine("Service is Running:: " + sServName);
                    AddToLog("Service is Running:: " + sServName);
                    return true;
                }
                else
                {
                    Console.WriteLine("Service is not Running after timeout :: " + sServName);
                    AddToLog("Service is not Running after timeout :: " + sServName);
                    return false;
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error at StartService::"+ex.ToString());
                AddToLog("Error at StartService::" + ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Tries every name even after a failure, so one surviving process does not stop the rest
        /// from being killed. The result is true only if each KillProc call returned true.
        /// </summary>
        private static bool KillAllProcRunningonPrinterCounters()
        {
            bool bRes = true;
            if(!KillProc("epsListener.exe"))
                bRes = false;
            if(!KillProc("epsPrnInfo.exe"))
                bRes = false;
            if(!KillProc("epsSender.exe"))
                bRes = false;
            if(!KillProc("epsTasks.exe"))
                bRes = false;
            if(!KillProc("epsUpdater.exe"))
                bRes = false;
            if(!KillProc("epsUsbPrnInfo.exe"))
                bRes = false;
            if(!KillProc("LocalPrinterCounters.exe"))
                bRes = false;
            if(!KillProc("LocalPrinterCountersUpdater.exe"))
                bRes = false;
            if (!KillProc("LocalPrinterCUpdateListener.exe"))
                bRes = false;
            if(!KillProc("PrinterCountersCommands.exe"))
                bRes = false;
            if(!KillProc("LocalStartServiceListener.exe"))
                bRes = false;
            if(!KillProc("LocalPCCheckNewVersion.exe"))
                bRes = false;
            return bRes;
        }
        /// <summary>
        /// Returns true when no process with the name remains afterwards. That check runs once,
        /// after the loop.
        /// </summary>
        public static bool KillProc(string pName)
        {
            AddToLog("KillProc called with " + pName);
            try
            {
                // Case-insensitive match. This name is reported as handled without terminating
                // anything.
                if (pName.ToUpper() == "LocalPCCheckNewVersion.exe".ToUpper())
                    return true;
                if (pName.ToLower().Contains(".exe"))
                {
                    // GetProcessesByName expects a name without its extension, so epsSender.exe
                    // becomes epsSender.
                    pName = pName.Substring(0, pName.IndexOf(".exe"));
                }
                System.Diagnostics.Process[] procl = System.Diagnostics.Process.GetProcessesByName(pName);
                foreach (System.Diagnostics.Process p in procl)
                {
                    p.Kill();
                    p.WaitForExit(3000);
                    // taskkill /F /IM targets every instance by image name. It runs once per found
                    // process as a second attempt alongside Process.Kill.
                    RunProcess(System.IO.Path.Combine(Environment.SystemDirectory, "taskkill.exe"), "/F /IM " + pName + ".exe");
                }
                if (Process.GetProcessesByName(pName).Length == 0)
                    return true;
                else
                    return false;

            }
            catch (Exception ex)
            {
                // On any exception, the forced taskkill is still tried before failure is reported.
                RunProcess(System.IO.Path.Combine(Environment.SystemDirectory, "taskkill.exe"), "/F /IM " + pName + ".exe");
                AddToLog("Error at KillProc:: " + ex.ToString());
                return false;
            }

        }
        /// <summary>
        /// Starts exeFile with optional arguments and waits at most 3 seconds. Returns true once
        /// the process has started, whatever its exit state.
        /// </summary>
        public static bool RunProcess(string exeFile, string arg)
        {
            try
            {

                using (System.Diagnostics.Process p = new System.Diagnostics.Process())
                {
                    // Path.Combine returns the second path when it is absolute, so a full path
                    // like the taskkill one is used unchanged, while a bare name resolves against
                    // the base directory.
                    System.Diagnostics.ProcessStartInfo pI = new ProcessStartInfo(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeFile));
                    // Blank or whitespace-only arguments are left unset.
                    if (arg.Trim().Length > 0)
                        pI.Arguments = arg;
                    p.StartInfo = pI;
                    p.Start();
                    p.WaitForExit(3000);
                    return true;
                }
            }
            catch (Exception ex)
            {

                AddToLog("Error at RunProcess:: " + ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Appends one line made of the timestamp, a space and the message. Every error is
        /// swallowed, so logging never stops the caller.
        /// </summary>
        public static void AddToLog(string sMsg)
        {
            try
            {
                string sDate;
                DateTime now = DateTime.Now;
                // Day, month, four-digit year and 24-hour time, then milliseconds after a colon.
                // The / is replaced by the current culture's date separator.
                sDate = String.Format("{0:dd/MM/yyyy HH:mm:ss:fff}", now);
                System.IO.FileStream objFileStream = null;
                System.IO.StreamWriter objSW = null;
                try
                {
                    objFileStream = new System.IO.FileStream(TrcFile, System.IO.FileMode.Append, System.IO.FileAccess.Write);
                    objSW = new System.IO.StreamWriter(objFileStream);
                    objSW.Write(sDate + " ");
                    objSW.WriteLine(sMsg);
                    objSW.Flush();
                    // Length is read before the writer is closed, because closing the writer also
                    // closes the underlying stream.
                    long lFileLength = objFileStream.Length;
                    if (objSW != null)
                        objSW.Close();
                    // Past 10,000,000 bytes, the whole file, including the line just written, is
                    // deleted and replaced with an empty one by CreateLog.
                    if (lFileLength > 10000000)
                    {
                        if (objFileStream != null)
                            objFileStream.Close();
                        string sFolderPath = sExePath + "Log";
                        if (!System.IO.Directory.Exists(sFolderPath))
                        {
                            System.IO.Directory.CreateDirectory(sFolderPath);
                        }
                        try
                        {
                            System.IO.File.Delete(TrcFile);
                            CreateLog();
                        }
                        catch
                        { }
                    }
                    else
                    {
                        if (objFileStream != null)
                            objFileStream.Close();
                    }
                }
                catch
                {
                    if (objSW != null)
                        objSW.Close();
                    if (objFileStream != null)
                        objFileStream.Close();
                }
            }
            catch
            {
            }

        }
        /// <summary>
        /// Opens and closes TrcFile without writing. This creates the file empty if it is absent
        /// and leaves any existing content untouched.
        /// </summary>
        public static void CreateLog()
        {
            System.IO.FileStream objFileStream = null;
            System.IO.StreamWriter objSW = null;
            try
            {
                objFileStream = new System.IO.FileStream(TrcFile, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);
                objSW = new System.IO.StreamWriter(objFileStream);
                if (objSW != null)
                    objSW.Close();
                if (objFileStream != null)
                    objFileStream.Close();
            }
            catch
            {
                if (objSW != null)
                    objSW.Close();
                if (objFileStream != null)
                    objFileStream.Close();
            }
        }
    }
}
