/*
 * Applies a pending update to the files in this program's own folder. Main looks for files whose
 * names contain "_NEWVER". If any exist, CopyNewFiles stops the "Printer Counters Local" Windows
 * service and kills the related processes. It then backs up each current file, copies the new
 * version over it and restarts the service. Finally Main starts PrinterCountersCommands.exe with
 * the argument "_GSI_". Every step writes to a log file in the Log subfolder, which AddToLog
 * truncates once it passes about 10 MB.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Diagnostics;


namespace LocalPCCheckNewVersion
{
    class Program
    {
        /// <summary>
        /// Base folder used by AddToLog when it recreates the Log folder. Main fills it; until then
        /// it is empty.
        /// </summary>
        public static string sExePath = "";
        /// <summary>
        /// Full path of the log file, built from the program's base folder when the class is first
        /// used. BaseDirectory normally ends with a separator, so "Log\..." is simply appended.
        /// </summary>
        public static string TrcFile = AppDomain.CurrentDomain.BaseDirectory + @"Log\LocalPCCheckNewVersion.Log";
        /// <summary>
        /// Name of the Windows service that is stopped before files are replaced and started again
        /// afterwards.
        /// </summary>
        private static string sServName = @"Printer Counters Local";
        /// <summary>
        /// Run after an update. RunProcess resolves it against the program folder, and it is also
        /// one of the names KillAllProcRunningonPrinterCounters terminates.
        /// </summary>
        private static string runOnceExe = @"PrinterCountersCommands.exe";

        /// <summary>
        /// Creates the Log folder first so that later AddToLog calls have somewhere to write. A
        /// failure there goes only to the console, because the log itself may be unusable. Any
        /// other exception is caught and logged, so the program always ends normally.
        /// </summary>
        static void Main(string[] args)
        {
            sExePath = AppDomain.CurrentDomain.BaseDirectory;
            try
            {
                sExePath = AppDomain.CurrentDomain.BaseDirectory;
                string sLogFolder = sExePath + "Log";
                try
                {
                    if (!Directory.Exists(sLogFolder))
                        Directory.CreateDirectory(sLogFolder);
                    AddToLog(@"******************************** LocalPCCheckNewVersion Started **************************");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.StackTrace);
                }

                // The same folder is both source and destination, so an update is applied in
                // place. The command program runs only when at least one pending file was found.
                if (CheckNewFiles(sExePath, "_NEWVER"))
                {
                    CopyNewFiles(sExePath, sExePath, "_NEWVER");                       
                    RunProcess(runOnceExe, "_GSI_");
                }
            }
            catch (Exception exepV)
            {
                AddToLog("Exception LocalPCCheckNewVersion" + exepV.ToString());
            }



        }

        /// <summary>
        /// Returns true as soon as the search yields a first match, so the loop body runs at most
        /// once. Any I/O error, such as a missing folder, is swallowed and reported as false,
        /// meaning "no update".
        /// </summary>
        public static bool CheckNewFiles(string sCurPath, string sExtention)
        {
            try
            {
                string[] sD;
                // The pattern "*_NEWVER.*" only matches names where the marker is followed by a
                // dot and an extension, for example "app_NEWVER.exe".
                sD = System.IO.Directory.GetFiles(sCurPath, "*" + sExtention + ".*", System.IO.SearchOption.TopDirectoryOnly);
                for (int iSrc = 0; iSrc < sD.Length; iSrc++)
                {
                    return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Builds the list of pending files and stops everything that might hold them open. For
        /// each file it backs up the current version, copies the new one over it and deletes the
        /// source. StartService sits after the outer try/catch, so the service is restarted even
        /// when listing or copying fails. Main does not use the return value.
        /// </summary>
        public static bool CopyNewFiles(string sSrcPath, string sDestPath, string sExtention)
        {


            List<VerFile> lstVerFiles = new List<VerFile>();
            // A trailing backslash is added so that plain concatenation forms valid paths. This
            // index check sits outside the try, so an empty destination would throw up to Main's
            // handler.
            if (sDestPath[sDestPath.Length - 1] != '\\')
                sDestPath += @"\";
            try
            {
                VerFile oVerFile;
                //list all
                foreach (string sFName in System.IO.Directory.GetFiles(sSrcPath, "*" + sExtention + ".*", System.IO.SearchOption.TopDirectoryOnly))
                {
                    oVerFile = new VerFile();
                    string sFNameExt = Path.GetFileName(sFName);
                    // Target name is the part before the marker plus the last extension.
                    // "app_NEWVER.exe" gives the extension ".exe", the marker found at index 3
                    // gives "app", and the result is "app.exe". The marker search ignores case
                    // through ToUpper.
                    string sExtSrc = sFName.Substring(sFName.LastIndexOf('.'));
                    string sFNameOnly = sFNameExt.Substring(0, sFNameExt.ToUpper().LastIndexOf(sExtention.ToUpper()));
                    string sDestFileName = sFNameOnly + sExtSrc;
                    oVerFile.SrcFName = sFNameExt;
                    oVerFile.SrcFile = sFName;
                    oVerFile.DestFName = sDestFileName;
                    oVerFile.DestFile = sDestPath + sDestFileName;
                    lstVerFiles.Add(oVerFile);
                }


                // The service is stopped before any copying, since its processes could keep the
                // target files locked.
                StopService();
                
                for (int i = 0; i < lstVerFiles.Count; i++)
                {
                    // Each target executable is killed by its destination name. For a DLL or data
                    // file no process matches, and KillProc only logs that.
                    KillProc(lstVerFiles[i].DestFName);
                }

                KillAllProcRunningonPrinterCounters();


                //Copy to backup
                string sBackPath = sDestPath + @"backup-oldfiles\";
                if (!System.IO.Directory.Exists(sBackPath))
                {
                    System.IO.Directory.CreateDirectory(sBackPath);
                }
                string stoFolder = "";
                // Each file gets its own try blocks, so one failing file does not stop the others.
                // Its backup and replacement are attempted independently.
                for (int i = 0; i < lstVerFiles.Count; i++)
                {
                    try
                    {
                        // Killed again immediately before copying, in case the process restarted
                        // after the first pass.
                        KillProc(lstVerFiles[i].DestFName);
                        try
                        {
                            stoFolder = sBackPath + lstVerFiles[i].DestFName;
                            // The backup overwrites any earlier copy in backup-oldfiles, so only
                            // the most recent previous version is kept. A brand-new file has
                            // nothing to back up.
                            if (System.IO.File.Exists(lstVerFiles[i].DestFile))
                                System.IO.File.Copy(lstVerFiles[i].DestFile, stoFolder, true);
                        }
                        catch (Exception exp)
                        {
                            AddToLog("backupfiles" + exp.ToString());
                        }
                        try
                        {
                            // The running updater cannot overwrite its own executable, so its new
                            // version is skipped. Its _NEWVER file is therefore neither copied nor
                            // deleted.
                            if (lstVerFiles[i].DestFName.ToUpper() != @"LocalPCCheckNewVersion.exe".ToUpper())
                            {

                                System.IO.File.Copy(lstVerFiles[i].SrcFile, lstVerFiles[i].DestFile, true);
                                try
                                {
                                    // The source is deleted only after a successful copy. That
                                    // removes the marker file, so the next run does not reapply
                                    // the same update.
                                    File.Delete(lstVerFiles[i].SrcFile);
                                }
                                catch (Exception ex)
                                {
                                    AddToLog("unable to delete file: " + ex.ToString());
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            AddToLog(ex.ToString());
                        }
                    }
                    catch (Exception exp)
                    {
                        AddToLog(exp.ToString());
                    }
                }
            }
            catch (Exception exp)
            {
                AddToLog("Exception CopyNewFiles: " + exp.ToString());
            }
            StartService();
            return false;
        }


        /// <summary>
        /// Appends one timestamped line to TrcFile. The timestamp has day/month/year and hours,
        /// minutes, seconds and milliseconds. Every exception is swallowed, so logging never breaks
        /// the caller.
        /// </summary>
        public static void AddToLog(string sMsg)
        {

            try
            {
                string sFileTime;
                DateTime myDateTime = DateTime.Now;

                sFileTime = string.Format("{0:dd/MM/yyyy HH:mm:ss:fff}", myDateTime);

                FileStream trFileStream = null;
                StreamWriter trStreamWriter = null;
                try
                {
                    trFileStream = new FileStream(TrcFile, FileMode.Append, FileAccess.Write);
                    trStreamWriter = new StreamWriter(trFileStream);
                    trStreamWriter.Write(sFileTime + " ");
                    trStreamWriter.WriteLine(sMsg);
                    trStreamWriter.Flush();
                    // Length is read after Flush, so it includes the line just written.
                    long lLogLength = trFileStream.Length;

                    if (trStreamWriter != null)
                        trStreamWriter.Close();

                    // Past 10,000,000 bytes the file is deleted and recreated empty. The entry
                    // just written is lost along with the older ones.
                    if (lLogLength > 10000000) //10MB
                    {
                        if (trFileStream != null)
                            trFileStream.Close();

                        string sLogFolder = sExePath + "Log";
                        if (!Directory.Exists(sLogFolder))
                            Directory.CreateDirectory(sLogFolder);

                        try
                        {
                            File.Delete(TrcFile);
                            CreateLog();
                        }
                        catch { }
                    }
                    else
                    {
                        if (trFileStream != null)
                            trFileStream.Close();
                    }
                }
                catch
                {
                    if (trStreamWriter != null)
                        trStreamWriter.Close();

                    if (trFileStream != null)
                        trFileStream.Close();

                }

            }
            catch { }
        }

        /// <summary>
        /// Recreates TrcFile as an empty file after AddToLog deletes it, by opening and closing it
        /// immediately.
        /// </summary>
        public static void CreateLog()
        {
            FileStream objFileStream = null;
            StreamWriter objStreamWriter = null;
            try
            {
                objFileStream = new FileStream(TrcFile, FileMode.OpenOrCreate, FileAccess.Write);
                objStreamWriter = new StreamWriter(objFileStream);
                if (objStreamWriter != null)
                    objStreamWriter.Close();
                if (objFileStream != null)
                    objFileStream.Close();
            }
            catch
            {
                objStreamWriter.Close();
                objFileStream.Close();
            }
        }

        /// <summary>
        /// Tries an orderly stop first. If the service is not reported stopped, it falls back to
        /// killing the known processes and returns that result. ServiceController.WaitForStatus
        /// throws on timeout, so a 50-second timeout also reaches the catch and its kill fallback.
        /// </summary>
        private static bool StopService()
        {
            ServiceController ctl = null;


            try
            {
                AddToLog("StopService::" + sServName);
                ctl = new ServiceController(sServName);
                if (ctl.Status == ServiceControllerStatus.Stopped)
                {
                    AddToLog("Service stopped::" + sServName);
                    return true;
                }
                else
                {
                    ctl.Stop();
                    TimeSpan oTimeOut = new TimeSpan(0, 0, 50);
                    ctl.WaitForStatus(ServiceControllerStatus.Stopped, oTimeOut);
                    if (ctl.Status == ServiceControllerStatus.Stopped)
                    {
                        AddToLog("Service stopped::" + sServName);
                        return true;
                    }
                    else
                    {
                        AddToLog("Service not stopped after timeout ::" + sServName);

                        return KillAllProcRunningonPrinterCounters();
                    }

                }

            }
            catch (Exception exp1)
            {
                AddToLog("Error at StopService::" + exp1.ToString());
                return KillAllProcRunningonPrinterCounters();
            }


        }

        /// <summary>
        /// Starts the service unless it is already running and waits up to 100 seconds. A timeout
        /// throws inside WaitForStatus, and that path, like any other failure, is logged and
        /// returns false.
        /// </summary>
        private static bool StartService()
        {
            ServiceController ctl = null;
            try
            {
                ctl = new ServiceController(sServName);
                if (ctl.Status == ServiceControllerStatus.Running)
                {
                    AddToLog("Service Running::" + sServName);
                    return true;
                }
                else
                {
                    ctl.Start();
                    TimeSpan oTimeOut = new TimeSpan(0, 0, 100);
                    ctl.WaitForStatus(ServiceControllerStatus.Running, oTimeOut);
                    if (ctl.Status == ServiceControllerStatus.Running)
                    {
                        AddToLog("Service Running::" + sServName);
                        return true;
                    }
                    else
                    {
                        AddToLog("Service not Running after timeout ::" + sServName);

                        return false;
                    }

                }
            }
            catch (Exception exp1)
            {
                AddToLog("Error at StartService::" + exp1.ToString());
                return false;
            }

        }

        /// <summary>
        /// Every name is attempted even after an earlier failure. The result is true only if all
        /// twelve processes are gone at the end.
        /// </summary>
        private static bool KillAllProcRunningonPrinterCounters()
        {
            bool res = true;
            if (KillProc(@"epsListener.exe") == false)
                res = false;
            if (KillProc(@"epsPrnInfo.exe") == false)
                res = false;
            if (KillProc(@"epsSender.exe") == false)
                res = false;
            if (KillProc(@"epsTasks.exe") == false)
                res = false;
            if (KillProc(@"epsUpdater.exe") == false)
                res = false;
            if (KillProc(@"epsUsbPrnInfo.exe") == false)
                res = false;
            if (KillProc(@"LocalPrinterCounters.exe") == false)
                res = false;
            if (KillProc(@"LocalPrinterCountersUpdater.exe") == false)
                res = false;
            if (KillProc(@"LocalPrinterCUpdateListener.exe") == false)
                res = false;
            if (KillProc(@"PrinterCountersCommands.exe") == false)
                res = false;
            if (KillProc(@"LocalStartServiceListener.exe") == false)
                res = false;
            if (KillProc(@"LocalPrinterCounterStartService.exe") == false)
                res = false;


            return res;
        }

        /// <summary>
        /// Returns true when no process with this name remains, and true at once for the updater
        /// itself so it never kills itself. The name is matched as "epsSender" for "epsSender.exe",
        /// because GetProcessesByName expects no extension.
        /// </summary>
        public static bool KillProc(string pName)
        {
            try
            {
                if (pName.ToUpper() == @"LocalPCCheckNewVersion.exe".ToUpper())
                    return true;
                AddToLog("Trying to stop Process " + pName);

                if (pName.ToLower().Contains(".exe"))
                {
                    // Cuts at the first ".exe" found, ignoring case, which also removes anything
                    // after it.
                    pName = pName.Substring(0, pName.ToLower().IndexOf(".exe"));
                }
                foreach (Process proc in Process.GetProcessesByName(pName))
                {
                    AddToLog("Stop process" + pName);
                    proc.Kill();
                    proc.WaitForExit(3000);

                    // taskkill is started from the system folder. A failed start is only logged.
                    RunProcess(Path.Combine(Environment.SystemDirectory, "taskkill.exe"), "/F /IM " + pName + ".exe");
                }

                // The check runs once each killed process has exited or 3 seconds have passed.
                if (Process.GetProcessesByName(pName).Length == 0)
                {
                    AddToLog(@"Process " + pName + " Was ended");
                    return true;
                }
                else
                {
                    AddToLog(@"unable to end process: " + pName);
                    return false;
                }
            }
            catch (Exception exp1)
            {
                // On an exception the forced taskkill is tried once more before false is returned.
                RunProcess(Path.Combine(Environment.SystemDirectory, "taskkill.exe"), "/F /IM " + pName + ".exe");
                AddToLog("Error at KillProc::" + exp1.ToString());
                return false;
            }


        }


        /// <summary>
        /// Starts the program and waits at most 3 seconds. It returns true even if the program is
        /// still running, because only a failure to start gives false, and that failure is logged
        /// by its message.
        /// </summary>
        public static bool RunProcess(string exeFile, string arg)
        {
            try
            {

                System.Diagnostics.Process proc = new System.Diagnostics.Process();
                // A relative exeFile is resolved against this program's folder. Arguments are set
                // only when arg is non-blank.
                ProcessStartInfo objStartInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, exeFile));
                if (arg.Trim().Length > 0)
                    objStartInfo.Arguments = arg;
                AddToLog(objStartInfo.FileName);
                AddToLog(objStartInfo.Arguments);
                proc.StartInfo = objStartInfo;
                proc.Start();
                proc.WaitForExit(3000);
                return true;
            }


            catch (Exception ex)
            {
                AddToLog(ex.Message);
                return false;
            }
        }



    }

    /// <summary>
    /// Holds the paths computed for one pending file: the source path and name with the marker, and
    /// the target path and name without it.
    /// </summary>
    class VerFile
    {
        string srcFile = "";
        string destFile = "";
        string srcFName = "";
        string destFName = "";

        public VerFile()
        {

        }
        public string SrcFile
        {
            get
            {
                return srcFile;
            }
            set
            {
                srcFile = value;
            }
        }

        public string DestFile
        {
            get
            {
                return destFile;
            }
            set
            {
                destFile = value;
            }
        }
        public string SrcFName
        {
            get
            {
                return srcFName;
            }
            set
            {
                srcFName = value;
            }
        }
        public string DestFName
        {
            get
            {
                return destFName;
            }
            set
            {
                destFName = value;
            }
        }
    }
}
