/*
 * Persists the program's settings as JSON in the file DbSettings and keeps each scheduler task's
 * last-run time in the local-machine registry. GetSettings and Save share one static
 * ReaderWriterLockSlim, so all instances in the process coordinate file access: reads take the
 * read side and Save takes the write side. When the file is missing, Init builds defaults, seeds
 * the registry with a time twelve hours back for each task, and saves. UpdateLastRun, GetSite and
 * GetAllSites each reread the whole file through GetSettings. Last-run times are written only to
 * the registry and are merged back only by GetSettings(true).
 */
using epsHelper;
using epsLog;
using galbeVex;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using static epsHelper.Files;

namespace lanmeNex
{
    public class SettingsDAL
    {

        //Read Write lock on the settings file
        static ReaderWriterLockSlim readWriteLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Shared by every method below for debug, info and error entries.
        /// </summary>
        private Log log;

        //constractor
        public SettingsDAL()
        {
            // This constructor only creates its own log and does not create the settings file;
            // GetSettings runs Init itself when the file is missing.
            this.log = new Log("lanmeNex", "lanmeNex.txt");
        }

        //constractor
        public SettingsDAL(Log mlog)
        {
            this.log = mlog;
            // Creating the defaults at construction means later reads normally find the file;
            // GetSettings repeats the same check before each read.
            if (!File.Exists(DbSettings))
            {
                log.Write(Severity.Warning, DbSettings + " does not exists.");
                Init();
            }
            else
            {
                log.Write(Severity.Info, DbSettings + " exists.");
            }
        }

        #region Init
        /// <summary>
        /// Initiate the Settings file with default values
        /// </summary>
        public void Init()
        {
            try
            {
                log.Write(Severity.Info, "SettingsDAL().Init()");
                // Checked again so that a direct call never overwrites an existing file; defaults
                // are written only when no file is present.
                if (!File.Exists(DbSettings))
                {
                    log.Write(Severity.Debug, "[" + DbSettings + "] Does not exits!");
                    log.Write(Severity.Debug, "Creating [" + DbSettings + "] ...");
                    Settings settings = new Settings();
                    // InitRegistry receives the task list as left by settings.Init, so the
                    // registry is seeded before sites and email are filled in and the whole object
                    // is saved once.
                    settings.Init();
                    InitRegistry(settings.SchedulerTasks);
                    settings.Sites = InitSites();
                    settings.EmailSettings = InitEmail();
                    // When the save fails before the file is created, the next GetSettings call
                    // finds no file and runs Init again.
                    if (!Save(settings))
                    {
                        log.Write(Severity.Error, "SettingsDAL().Save() was failed!");
                    }
                    else
                    {
                        log.Write(Severity.Info, "Settings saved successfully.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from InitRegistry's registry writes, is logged and
                // swallowed, so callers get no signal that the file was not created.
                log.Write(ex);
            }
        }

        // Init Site
        private Site[] InitSites()
        {
            try
            {
                log.Write(Severity.Info, "SettingsDAL().InitSites()");

                //Default Site
                Site[] location = new Site[] { new Site() };
                // The default site is named after the machine and covers one range built from the
                // machine's IP address; its SiteKey is empty, so GetSite("") returns it.
                location[0].Name = MachineDAL.MachineName;
                location[0].RangesList.Add(new Range(MachineDAL.IpAddress));
                location[0].Community = "Public";
                location[0].SiteKey = "";

                return location;
            }
            catch (Exception ex)
            {
                log.Write(ex);
                // Null here leaves settings.Sites null in the saved defaults.
                return null;
            }
        }

        // Init Email
        private Email InitEmail()
        {
            try
            {
                log.Write(Severity.Info, "SettingsDAL().InitEmail()");
                Email email = new Email();
                email.Init();
                return email;
            }
            catch (Exception ex)
            {
                log.Write(ex);
                // Null here leaves EmailSettings null in the saved defaults.
                return null;
            }
        }

        #endregion Init

        /// <summary>
        /// Stamps the current time as LastRun on each scheduler task whose ExePath equals
        /// processExe ignoring case, and writes it to the registry through SaveRegistry; the
        /// settings file itself is not rewritten. Because ret is overwritten for each match, the
        /// result is SaveRegistry's outcome for the last matching task, and false when no task
        /// matches.
        /// </summary>
        public bool UpdateLastRun(string processExe, Arguments args)
        {
            log.Write(Severity.Debug, "Call SettingsDAL.UpdateLastRun(processExe)");
            log.Write(Severity.Debug, "processExe = " + processExe);
            // Taken once, before the loop, so every matching task receives the same timestamp.
            string lastRun = DateTime.Now.ToString(Validator.DateTimeDigitFormat);
            log.Write(Severity.Debug, "lastRun = " + lastRun);

            try
            {
                Settings settings = GetSettings();
                if (settings != null)
                {
                    if (settings.SchedulerTasks != null && settings.SchedulerTasks.Count() > 0)
                    {
                        bool ret = false;
                        for (int i = 0; i < settings.SchedulerTasks.Length; i++)
                        {
                            log.Write(Severity.Debug, "Checking: task.ExePath = " + settings.SchedulerTasks[i].ExePath);
                            // Both sides are upper-cased, so C:\App.exe matches c:\APP.EXE; a null
                            // ExePath or processExe throws here and the catch returns false.
                            if (settings.SchedulerTasks[i].ExePath.ToUpper() == processExe.ToUpper())
                            {
                                if (args != Arguments.NULL)
                                {
                                    // The ?. makes a task with null Arguments compare as null,
                                    // which never equals the upper-cased text of args.
                                    if (settings.SchedulerTasks[i].Arguments?.ToUpper() == args.ToString().ToUpper())
                                    {
                                        settings.SchedulerTasks[i].LastRun = lastRun;
                                    }
                                }
                                else
                                {
                                    // With no argument given, tasks whose Arguments are null,
                                    // empty or the text NULL in any case count as argument-free.
                                    if (String.IsNullOrEmpty(settings.SchedulerTasks[i].Arguments) || settings.SchedulerTasks[i].Arguments.ToUpper() == "NULL" || settings.SchedulerTasks[i].Arguments == "")
                                    {
                                        settings.SchedulerTasks[i].LastRun = lastRun;
                                    }
                                }
                                settings.SchedulerTasks[i].LastRun = lastRun;

                                // Tasks sharing an ExePath share one registry value, so the last
                                // one written wins.
                                ret = SaveRegistry(settings.SchedulerTasks[i]);
                            }
                            else
                            {
                                log.Write(Severity.Debug, "task.ExePath and processExe are different: " + settings.SchedulerTasks[i].ExePath + " " + processExe);
                            }
                        }
                        return ret;
                    }
                    else
                    {
                        log.Write(Severity.Error, "Settings.SchedulerTasks[] is Empty!");
                        return false;
                    }
                }
                else
                {
                    log.Write(Severity.Error, "Failed to load Settings!");
                    return false;
                }
            }
            catch (Exception ex)
            {
                log.Write(ex);
                return false;
            }
        }

        #region Save
        /// <summary>
        /// Save the Settings to the settings file
        /// </summary>
        public bool Save(Settings settings)
        {
            try
            {
                log.Write(Severity.Debug, "Serialize(settings)");

                JavaScriptSerializer serializer = new JavaScriptSerializer();

                //Serialize settings to settingsJson
                string settingsJson = serializer.Serialize(settings);
                // An empty serialization is thrown into the catch below, which logs it and returns
                // false.
                if (String.IsNullOrEmpty(settingsJson) || String.IsNullOrWhiteSpace(settingsJson))
                {
                    log.Write(Severity.Debug, "sitesJson is NULL");
                    throw new InvalidOperationException("Settings Invalid Json format.");
                }

                //try to set ReadWrite lock on the file
                if (!LockFile(readWriteLock, FilePermission.Write, 3))
                {
                    // When the write lock cannot be taken, nothing is written and the caller gets
                    // false.
                    log.Write(Severity.Warning, "Unable to read file [" + DbSettings + "]");
                    return false;

                }
                try
                {
                    // false opens the file for overwrite, so the previous JSON is replaced
                    // entirely rather than appended to.
                    using (StreamWriter sw = new StreamWriter(DbSettings, false))
                    {
                        sw.Write(settingsJson);
                    }
                    log.Write(Severity.Info, "Settings saved successfully.");
                    return true;
                }
                finally
                {
                    // Released in finally so a failed write does not leave the shared lock held
                    // and block later reads and saves.
                    UnLockFile(readWriteLock, FilePermission.Write);
                }
            }
            catch (Exception ex)
            {
                log.Write(ex);
                return false;
            }
        }
        #endregion Save

        #region GetSettings
        /// <summary>
        /// Get the Settings from the settings file
        /// </summary>
        public Settings GetSettings()
        {
            // Plain reads keep LastRun as stored in the JSON; only the overload with true replaces
            // it from the registry.
            return GetSettings(false);
        }

        /// <summary>
        /// Get the Settings from the settings file
        /// </summary>
        /// <param name="loadFromRegistery">load the "Last Run" values from the registry</param>
        public Settings GetSettings(bool loadFromRegistery)
        {
            log.Write(Severity.Debug, String.Format("Call SettingsDAL.Get() use registry is {0}", loadFromRegistery));
            // Init runs before the read lock is taken, because Init may call Save, which needs the
            // write side of the same lock.
            if (!File.Exists(DbSettings))
            {
                Init();
            }
            try
            {

                if (!LockFile(readWriteLock, FilePermission.Read, 3))
                {
                    log.Write(Severity.Warning, "Unable to read file [" + DbSettings + "]");
                    // Returning null on lock failure is the same signal callers get for a missing
                    // or unreadable file.
                    return null;

                }

                try
                {
                    //Read settings from DbSettings to settingsJson
                    string settingsJson = "";
                    using (StreamReader sr = new StreamReader(DbSettings))
                    {
                        settingsJson = sr.ReadToEnd();
                    }
                    // An empty or whitespace-only file throws into the outer catch, so GetSettings
                    // returns null rather than a default object.
                    if (String.IsNullOrEmpty(settingsJson) || String.IsNullOrWhiteSpace(settingsJson))
                    {
                        log.Write(Severity.Debug, "settingsJson is NULL");
                        throw new InvalidOperationException("Settings Invalid Json format.");
                    }

                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    Settings settings = serializer.Deserialize<Settings>(settingsJson);
                    // A null result is only logged; the next dereference below throws and the
                    // outer catch then returns null.
                    if (settings == null)
                    {
                        log.Write(Severity.Error, "Deserialize failed");
                    }
                    else
                    {
                        log.Write(Severity.Debug, "Settings was successfully deserialize");
                    }
                    if (loadFromRegistery)
                    {
                        // Replaces each task's LastRun with the registry value, or with null when
                        // the registry key is absent.
                        settings.SchedulerTasks = GetRegistryLastRun(settings.SchedulerTasks);
                    }
                    // The first site's name is replaced by the current machine name when it is
                    // empty or equals one specific literal; the change applies only to the
                    // returned object and is not saved back. A null or empty Sites array throws
                    // here and leads to a null result.
                    if (settings.Sites[0].Name.Length == 0 || settings.Sites[0].Name.Equals("dev-laptop.example"))
                    {
                        settings.Sites[0].Name = System.Environment.MachineName.Trim();
                        log.Write(Severity.Info, "Site name was corrected");
                    }
                    return settings;
                }
                finally
                {
                    // The finally releases the read lock before the outer catch runs, so an
                    // exception from reading or parsing does not leave it held.
                    UnLockFile(readWriteLock, FilePermission.Read);
                }
            }
            catch (Exception ex)
            {
                log.Write(ex);
                return null;
            }
        }
        #endregion GetSettings

        #region GetSite(siteKey)
        /// <summary>
        /// Get a Site by SiteKey from the settings file
        /// </summary>
        /// <param name="siteKey"></param>
        /// <returns></returns>
        public Site GetSite(string siteKey)
        {
            try
            {
                log.Write(Severity.Debug, "SettingsDAL().GetSite(siteKey)");
                log.Write(Severity.Debug, "siteKey = " + siteKey);
                // Each call rereads and parses the whole file.
                Settings settings = GetSettings();
                if (settings != null && settings.Sites != null && settings.Sites.Count() > 0)
                {
                    // The match is exact and case-sensitive; with no match FirstOrDefault gives
                    // null, and with duplicate keys the first site in array order.
                    return settings.Sites.Where(s => s.SiteKey == siteKey).FirstOrDefault();
                }
                else
                {
                    log.Write(Severity.Error, "Settings / Sites data are missing!!");
                    return null;
                }
            }
            catch (Exception ex)
            {
                log.Write(ex);
                return null;
            }
        }
        #endregion GetSite


        #region GetAllSites
        /// <summary>
        /// Get AllSites as an Array from the settings file
        /// </summary>
        public Site[] GetAllSites()
        {
            try
            {
                log.Write(Severity.Debug, "SettingsDAL().GetAllSites()");

                Settings settings = GetSettings();
                if (settings != null && settings.Sites != null && settings.Sites.Count() > 0)
                {
                    // The array is the one just deserialized, so changes to it are not persisted
                    // unless passed back to Save inside a Settings object.
                    return settings.Sites;
                }
                else
                {
                    log.Write(Severity.Error, "Settings / Sites data are missing!!");
                    return null;
                }
            }
            catch (Exception ex)
            {
                log.Write(ex);
                return null;
            }
        }
        #endregion GetAllSites

        #region Registry

        /// <summary>
        /// InitRegistry loacl registry for all apps with 12 or hours ago to be bullet proof
        /// </summary>
        /// <param name="schedulerTasks"></param>
        public void InitRegistry(Scheduler[] schedulerTasks)
        {
            log.Write(Severity.Info, "SettingsDAL().InitRegistry() ... Started");
            string lastRun;

            RegistryKey key;

            // Twelve hours before now: a call at 14:00 seeds a value meaning 02:00 the same day,
            // formatted with Validator.DateTimeDigitFormat.
            lastRun = DateTime.Now.AddHours(-12).ToString(Validator.DateTimeDigitFormat);
            // CreateSubKey opens the key or creates it. This method has no try/catch, so a
            // registry error such as missing write access to HKLM propagates to the caller; in
            // Init it is caught and logged.
            key = Registry.LocalMachine.CreateSubKey(@"Software\Fendalin\LocalPrinterCounters");
            log.Write(Severity.Info, "Registry.LocalMachine.CreateSubKey: " + key.Name);
            //Add task with exist DT

            foreach (Scheduler task in schedulerTasks)
            {
                // Values are named by ExePath, so duplicate paths overwrite one another and
                // existing values are reset to the seeded time.
                key.SetValue(task.ExePath, lastRun);
                log.Write(Severity.Debug, "key.SetValue(" + task.ExePath + " , " + lastRun + ")");
            }
            key.Close();

            log.Write(Severity.Info, "SettingsDAL().InitRegistry() ... Finished");
        }
        /// <summary>
        /// Get the "Last Run" DateTime from Registry
        /// </summary>
        /// <param name="schedulerTasks"></param>
        /// <returns></returns>
        public Scheduler[] GetRegistryLastRun(Scheduler[] schedulerTasks)
        {
            log.Write(Severity.Info, "SettingsDAL().GetRegistryLastRun(Scheduler[] schedulerTasks)");

            for (int i = 0; i < schedulerTasks.Length; i++)
            {
                // A 32-bit process reads the 32-bit view path, which is where its SaveRegistry
                // writes; a 64-bit process reads the native path it writes.
                schedulerTasks[i].LastRun = GetRegistryLastRun(schedulerTasks[i].ExePath, !Environment.Is64BitProcess);
            }

            // The same array is returned after its elements are updated in place; a null array
            // throws to the caller.
            return schedulerTasks;
        }

        /// <summary>
        /// Get the "Last Run" DateTime from Registry
        /// </summary>
        /// <param name="ExePath"></param>
        /// <param name="isWin32"></param>
        /// <returns></returns>
        public string GetRegistryLastRun(string ExePath, bool isWin32)
        {
            log.Write(Severity.Debug, "SettingsDAL().GetRegistryLastRun(" + ExePath + ")");
            // isWin32 selects the WOW6432Node path explicitly; the plain path is read through the
            // process's own registry view.
            string path = "Software\\Fendalin\\LocalPrinterCounters";
            if (isWin32)
            {
                path = "Software\\WOW6432Node\\Fendalin\\LocalPrinterCounters";
            }
            log.Write(Severity.Debug, "path = " + path);

            string regValue;
            RegistryKey regKey;
            //default
            regValue = DateTime.Now.AddHours(-12).ToString(Validator.DateTimeDigitFormat);
            //Open registry
            regKey = Registry.LocalMachine.OpenSubKey(path);
            // The default set above survives a missing value: GetValue returns null, ToString
            // throws, and the catch seeds both paths through InitDefaultRegistry while regValue
            // keeps now minus twelve hours.
            if (regKey != null)
            {
                try
                {
                    //Get registry value
                    regValue = regKey.GetValue(ExePath).ToString();
                }
                catch (Exception ex)
                {
                    // Reseeding writes the default into both paths, so the next read finds a value
                    // whichever path it uses.
                    if (InitDefaultRegistry(ExePath))
                    {
                        log.Write(Severity.Info, "SettingsDAL().GetRegistryLastRun() : regKey is set to default !!");
                    }
                    else
                    {
                        log.Write(Severity.Error, "SettingsDAL().GetRegistryLastRun() : regKey.GetValue() is failed!!");
                        log.Write(ex);
                    }
                }
                // Closed after the catch as well, because the try covers only the read.
                regKey.Close();
            }
            else
            {
                log.Write(Severity.Error, "SettingsDAL().GetRegistryLastRun() : regKey is NULL !!");
                // A missing key yields null rather than the default, so callers see no LastRun at
                // all for this task.
                regValue = null;
            }
            return regValue;
        }

        /// <summary>
        /// Init default registry value for given ExePath
        /// </summary>
        /// <param name="ExePath"></param>
        /// <returns></returns>
        public Boolean InitDefaultRegistry(string ExePath)
        {
            try
            {
                log.Write(Severity.Info, "SettingsDAL().InitDefaultRegistry() ... Started");
                string lastRun;
                RegistryKey key;

                // Same twelve-hour-back default as InitRegistry, but for one ExePath and written
                // to both the plain and the WOW6432Node path.
                lastRun = DateTime.Now.AddHours(-12).ToString(Validator.DateTimeDigitFormat);
                key = Registry.LocalMachine.CreateSubKey("Software\\Fendalin\\LocalPrinterCounters");
                log.Write(Severity.Info, "Registry.LocalMachine.CreateSubKey: " + key.Name);

                //Add task with exist DT
                key.SetValue(ExePath, lastRun);
                log.Write(Severity.Debug, "key.SetValue(" + ExePath + " , " + lastRun + ")");
                key.Close();

                key = Registry.LocalMachine.CreateSubKey("Software\\WOW6432Node\\Fendalin\\LocalPrinterCounters");
                log.Write(Severity.Info, "Registry.LocalMachine.CreateSubKey: " + key.Name);

                //Add task with exist DT
                key.SetValue(ExePath, lastRun);
                log.Write(Severity.Debug, "key.SetValue(" + ExePath + " , " + lastRun + ")");
                key.Close();

                log.Write(Severity.Info, "SettingsDAL().InitDefaultRegistry() ... Finished");
                return true;
            }
            catch (Exception ex)
            {
                log.Write(Severity.Error, "SettingsDAL().InitDefaultRegistry() Error: " + ex.Message);
                log.Write(ex);
                // Any registry failure returns false, and GetRegistryLastRun then logs its own
                // read error.
                return false;
            }
        }

        /// <summary>
        /// Set the "Last Run" DateTime in Registry
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        public Boolean SaveRegistry(Scheduler task)
        {
            try
            {
                log.Write(Severity.Debug, "SaveRegistry(task)");

                JavaScriptSerializer serializer = new JavaScriptSerializer();

                // Each precondition throws into the catch below, so a null task or an empty
                // ExePath or LastRun only yields false and a log entry.
                if (task == null)
                {
                    log.Write(Severity.Debug, "SaveRegistry(task) Error: task is NULL");
                    throw new InvalidOperationException("SaveRegistry(task) Error: task is NULL");
                }

                if (String.IsNullOrEmpty(task.ExePath) || String.IsNullOrWhiteSpace(task.ExePath))
                {
                    log.Write(Severity.Debug, "SaveRegistry(task) Error: task.ExePath is NULL");
                    throw new InvalidOperationException("SaveRegistry(task) Error: task.ExePath is NULL");
                }

                if (String.IsNullOrEmpty(task.LastRun) || String.IsNullOrWhiteSpace(task.LastRun))
                {
                    log.Write(Severity.Debug, "SaveRegistry(task) Error: task.LastRun is NULL");
                    throw new InvalidOperationException("SaveRegistry(task) Error: task.LastRun is NULL");
                }


                RegistryKey key;

                // Written only to the plain path; GetRegistryLastRun(Scheduler[]) reads it there,
                // or under WOW6432Node, which for a 32-bit process is the same location.
                key = Registry.LocalMachine.CreateSubKey("Software\\Fendalin\\LocalPrinterCounters");
                // Overwrites any previous value stored under this ExePath.
                key.SetValue(task.ExePath, task.LastRun);
                key.Close();

                log.Write(Severity.Info, "SaveRegistry(task) saved successfully.");
                return true;
            }
            catch (Exception ex)
            {
                log.Write(ex);
                return false;
            }
        }
        #endregion Registry
    }
}
