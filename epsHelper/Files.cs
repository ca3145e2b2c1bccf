using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace epsHelper
{
    /// <summary>
    /// Paths of the data files, logs and programs, all in the programs' own folder, and the cloud
    /// addresses.
    /// </summary>
    public class Files
    {
        public enum FilePermission { Read, Write }

        // A host may give its folder without the closing separator.
        static string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;

        public static string DbSettings = BaseDirectory + "Settings.json";
        public static string DbPrinters = BaseDirectory + "Printers.db";
        public static string DbPrintersKept = BaseDirectory + "PrintersKept.db";
        public static string LogListener = BaseDirectory + @"Log\epsListener.log";
        public static string LogSender = BaseDirectory + @"Log\epsSender.log";
        public static string ExeListener = BaseDirectory + "epsListener.exe";
        public static string ExePrnInfo = BaseDirectory + "epsPrnInfo.exe";
        public static string ExeSender = BaseDirectory + "epsSender.exe";

        public static string FirbaseApiProduction => Url("https://functions.example/");
        public static string FirbaseApiTesting => Url("https://functions-test.example/");
        public static string FirebaseDbProduction => Url("https://sample-project.firebaseio.example/");

        /// <summary>
        /// The address with its scheme and host replaced by PRINTER_COUNTERS_SERVER when that is
        /// set; path and query stay.
        /// </summary>
        public static string Url(string address)
        {
            string server = Environment.GetEnvironmentVariable("PRINTER_COUNTERS_SERVER");
            if (String.IsNullOrEmpty(server))
                return address;
            int path = address.IndexOf('/', address.IndexOf("://") + 3);
            return server.TrimEnd('/') + (path < 0 ? "/" : address.Substring(path));
        }

        /// <summary>
        /// Starts &lt;BaseDirectory&gt;&lt;name&gt;.exe without waiting for it; args may be null.
        /// </summary>
        public static void Run(string name, string args)
        {
            Process.Start(new ProcessStartInfo(BaseDirectory + name + ".exe", args ?? ""));
        }

        /// <summary>
        /// Takes the lock, trying up to retry times 250 ms each; false when it was not had.
        /// </summary>
        public static bool LockFile(ReaderWriterLockSlim readWriteLock, FilePermission permission, int retry)
        {
            for (int i = 0; i < retry; i++)
            {
                if (permission == FilePermission.Write ? readWriteLock.TryEnterWriteLock(250) : readWriteLock.TryEnterReadLock(250))
                    return true;
            }
            return false;
        }

        public static void UnLockFile(ReaderWriterLockSlim readWriteLock, FilePermission permission)
        {
            if (permission == FilePermission.Write)
                readWriteLock.ExitWriteLock();
            else
                readWriteLock.ExitReadLock();
        }
    }
}
