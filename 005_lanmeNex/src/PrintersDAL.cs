/*
 * Keeps printer settings as an encrypted JSON array in a main file, with a second file holding the
 * previous copy. SavePrinters serializes, encrypts and overwrites the main file while holding the
 * write side of the static lock. GetPrinters and GetPrintersKept check the file exists, pass the
 * same lock to zalvatiaFiles.LockFile for reading, then decrypt and deserialize, answering null on
 * any failure. KeepPrinters moves the main file to the kept path and DelPrintersKept removes the
 * kept file. Because the lock is static, every instance in the process shares it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.IO;
using System.Web.Script;
using System.Web.Script.Serialization;
using entPrintersBL = galbeVex;
using zalvatiaFiles = epsHelper.Files;
using secure = epsHelper.Secure;

namespace lanmeNex
{
    public class PrintersDAL : INotifyPropertyChanged
    {
        /// <summary>
        /// Set once by the constructor and used by every method; a null log would fail in the
        /// constructor's first Write.
        /// </summary>
        epsLog.Log log;
        /// <summary>
        /// Shared by all instances: SavePrinters enters its write side directly, while both readers
        /// reach it through zalvatiaFiles.LockFile and UnLockFile.
        /// </summary>
        static ReaderWriterLockSlim readWriteLock = new System.Threading.ReaderWriterLockSlim();

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private string notify;
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged;
        /// nothing in this class assigns it.
        /// </summary>
        public string Notify
        {
            get { return notify; }
            set
            {
                notify = value;
                OnPropertyChanged("Notify");
            }
        }
        public PrintersDAL(epsLog.Log log)
        {
            this.log = log;
            
            log.Write(epsLog.Severity.Debug, "PrintersDAL(Log log) ... ");
        }

        /// <summary>
        /// Save printers to the encrypted file
        /// </summary>
        /// <param name="printers"></param>
        /// <param name="retry"></param>
        /// <returns></returns>
        public bool SavePrinters(entPrintersBL.Printer[] printers, int retry)
        {
            // The retry count is the total number of attempts: with retry = 3, each failure
            // decrements it to 2, then 1, sleeping 250 ms between tries, and the third failure
            // returns false. Any value of 1 or less allows a single attempt.
            int WaitingTime = 250; 
            try
            {
                log.Write(epsLog.Severity.Verbose, "SavePrinters(printers) [retry=" + retry.ToString() + "]");
                
                String printersJson = "";
                String passStr;
                try
                {
                    log.Write(epsLog.Severity.Debug, "Serialize(printers)");
                    
                    JavaScriptSerializer better = new JavaScriptSerializer();
                    printersJson = better.Serialize(printers);

                    // An empty or whitespace result counts as a failure; the throw is caught by
                    // the catch just below, so serialization problems return false at once and are
                    // never retried.
                    if ((printersJson == null) || String.IsNullOrWhiteSpace(printersJson))
                    {
                        log.Write(epsLog.Severity.Debug, "printersJson is NULL");
                        throw new InvalidOperationException("Printers[] Invalid Json format.");
                    }
                }
                catch (Exception exJson)
                {
                    log.Write(exJson);
                    return false;
                }

                // Encryption happens before taking the lock so the lock covers only the file
                // write; an exception here is caught by the outer handler and does trigger a
                // retry.
                passStr = secure.EncryptString(printersJson);

                // Need a lock to avoid race condition
                readWriteLock.EnterWriteLock();
                try
                {
                    // StreamWriter opened on a path creates the file or truncates an existing one,
                    // so the previous contents are fully replaced.
                    using (StreamWriter outputFile = new StreamWriter(zalvatiaFiles.DbPrinters))
                    {
                        outputFile.Write(passStr);
                    }
                    log.Write(epsLog.Severity.Info, "Printers saved successfully");
                    // The finally below releases the write lock before this value reaches the
                    // caller.
                    return true;
                }
                finally
                {
                    // Ensure that the lock is released.
                    readWriteLock.ExitWriteLock();
                }
            }
            catch (Exception ex)
            {
                // Write or encryption failures land here; each recursive call passes the
                // decremented count, which bounds the recursion depth to the original retry value.
                --retry;
                if (retry > 0)
                {
                    Thread.Sleep(WaitingTime);
                    log.Write(epsLog.Severity.Info, "Retry SavePrinters(printers) ...");
                    return SavePrinters(printers, retry);
                }
                else
                {
                    // Only the exception from the last attempt is logged; those from earlier
                    // attempts are dropped.
                    log.Write(ex);
                    return false;
                }
            }
        }
        /// <summary>
        /// Delete previous printer file Dependency
        /// </summary>
        public void DelPrintersKept()
        {
            // A missing file is not an error; any deletion failure is logged as a warning without
            // the exception text and never reaches the caller.
            try
            {
                if (File.Exists(zalvatiaFiles.DbPrintersKept))
                {
                    File.Delete(zalvatiaFiles.DbPrintersKept);
                }
            }
            catch
            {
                log.Write(epsLog.Severity.Warning, "Unable to delete existing file " + zalvatiaFiles.DbPrintersKept);
            }
        }
        /// <summary>
        /// Save current printer file as a previous printer file Dependency
        /// </summary>
        public void KeepPrinters()
        {
            // The existing kept file is deleted first because File.Move throws when the
            // destination already exists. If the main file is missing, Move throws after that
            // deletion, so both files end up gone and only a warning is logged.
            try
            {
                if (File.Exists(zalvatiaFiles.DbPrintersKept))
                {
                    File.Delete(zalvatiaFiles.DbPrintersKept);
                }
                // After the move the main path is empty, so GetPrinters returns null until
                // SavePrinters writes again. Neither this method nor DelPrintersKept takes
                // readWriteLock.
                File.Move(zalvatiaFiles.DbPrinters, zalvatiaFiles.DbPrintersKept);
            }
            catch (Exception ex)
            {
                log.Write(epsLog.Severity.Warning, "Unable to keep " + zalvatiaFiles.DbPrinters + " as " + zalvatiaFiles.DbPrintersKept + ": " + ex.Message);
            }
        }
        
        /// <summary>
        /// Get printers settings from the encrypted file
        /// </summary>
        public entPrintersBL.Printer[] GetPrinters()
        {
            // Passed to LockFile as the number of tries for the read lock.
            int MaxTentatives = 3;

            log.Write(epsLog.Severity.Debug, "Call PrintersDAL.GetPrinters()");
            // The existence check runs before locking, so a missing file returns null without
            // touching the lock.
            if (!File.Exists(zalvatiaFiles.DbPrinters))
            {
                log.Write(epsLog.Severity.Debug, "[" + zalvatiaFiles.DbPrinters + "] Does not exist!");
                return null;
            }
            else
            {
                // Null is returned for a missing file, a lock not obtained, an empty file, or a
                // decryption or deserialization error, so callers cannot tell these cases apart.
                try
                {
                   // Read access lets several readers proceed together but waits while
                   // SavePrinters holds the write side.
                   bool readed = zalvatiaFiles.LockFile(readWriteLock, zalvatiaFiles.FilePermission.Read, MaxTentatives);
                    if (readed)
                    {
                        try
                        {
                            // Arrêt nécessaire pour exclure la possibilité d'accès simultané
                            String passStr = "";
                            using (StreamReader inputFile = new StreamReader(zalvatiaFiles.DbPrinters))
                            {
                                passStr = inputFile.ReadToEnd();
                            }

                            // A blank file is turned into an exception so that it follows the same
                            // path as corrupt content: unlock in the finally, then log and return
                            // null in the outer catch.
                            if ((passStr == null) || String.IsNullOrWhiteSpace(passStr))
                            {
                                log.Write(epsLog.Severity.Debug, "printersJson is NULL");
                                throw new InvalidOperationException("Printer[] Invalid Json format.");
                            }

                            String printersJson = secure.DecryptString(passStr);

                            JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                            entPrintersBL.Printer[] printerJsonList = jsonSerializer.Deserialize<entPrintersBL.Printer[]>(printersJson);
                            log.Write(epsLog.Severity.Debug, "Printers was successfully deserialize");
                            return printerJsonList;
                        }
                        finally
                        {
                            // Runs only when LockFile succeeded, so every unlock matches a
                            // successful lock, including when decryption or deserialization
                            // throws.
                            zalvatiaFiles.UnLockFile(readWriteLock, zalvatiaFiles.FilePermission.Read);
                        }
                    }
                    else
                    {
                        log.Write(epsLog.Severity.Info, "Unable to read file [" + zalvatiaFiles.DbPrinters + "]");
                    }
                   // Reached only when the read lock could not be obtained.
                   return null;
                  
                }
                catch(Exception ex)
                {
                    log.Write(ex);
                    return null;
                }
            }
        }
        /// <summary>
        /// Get printers kept settings from the encrypted file
        /// </summary>
        /// <returns>The previous printers</returns>
        public entPrintersBL.Printer[] GetPrintersKept()
        {

            // Mirrors GetPrinters against the kept file; it uses the same shared lock, so reading
            // the kept file also waits on saves of the main file.
            int MaxTentatives = 3;
            
            log.Write(epsLog.Severity.Debug, "Call PrintersDAL.GetPrintersKept()");
            if (!File.Exists(zalvatiaFiles.DbPrintersKept))
            {
                log.Write(epsLog.Severity.Debug, "[" + zalvatiaFiles.DbPrintersKept + "] Does not exist!");
                return null;
            }
            else
            {
                try
                {
                    bool readed = zalvatiaFiles.LockFile(readWriteLock, zalvatiaFiles.FilePermission.Read, MaxTentatives);
                    if (readed)
                    {
                        try
                        {
                            // Arrêt nécessaire pour exclure la possibilité d'accès simultané
                            String passStr = "";
                            using (StreamReader inputFile = new StreamReader(zalvatiaFiles.DbPrintersKept))
                            {
                                passStr = inputFile.ReadToEnd();
                            }

                            // As in GetPrinters, blank content is thrown so it is unlocked and
                            // logged before null is returned.
                            if ((passStr == null) || String.IsNullOrWhiteSpace(passStr))
                            {
                                log.Write(epsLog.Severity.Debug, "printersJson is NULL");
                                throw new InvalidOperationException("Printer[] Invalid Json format.");
                            }

                            String printersJson = secure.DecryptString(passStr);

                            JavaScriptSerializer jsonSerializer = new JavaScriptSerializer();
                            entPrintersBL.Printer[] printerJsonList = jsonSerializer.Deserialize<entPrintersBL.Printer[]>(printersJson);
                            log.Write(epsLog.Severity.Debug, "Printers was successfully deserialize");
                            return printerJsonList;
                        }
                        finally
                        {
                            // Releases the read lock on every path after a successful LockFile,
                            // including the return above and any exception.
                            zalvatiaFiles.UnLockFile(readWriteLock, zalvatiaFiles.FilePermission.Read);
                        }
                    }
                    else
                    {
                        log.Write(epsLog.Severity.Info, "Unable to read file [" + zalvatiaFiles.DbPrintersKept + "]");
                    }
                    // Reached only when the read lock on the kept file could not be obtained
                    // within MaxTentatives tries.
                    return null;

                }
                catch (Exception ex)
                {
                    log.Write(ex);
                    return null;
                }
            }
        }
    }
}
