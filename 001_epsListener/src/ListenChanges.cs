/*
 * Turns Firebase streaming events for one watched table into log entries and, for some events,
 * into runs of helper programs. OnNext picks a handler by TableName. RefreshPrinter events with a
 * true value start epsSender and then epsPrnInfo. UpdateClient and ClientRestart events whose key
 * is VersionKey start epsUpdater with the value as argument. TableName, log and the key properties
 * are read on every event, so they must be set before the observer is subscribed. Values from
 * events pass through QuoteArgument before going on a command line, and stream errors go to the
 * log and to ellaVia.exe.
 */
using epsHelper;
using epsLog;
using galbeVex;
using lanmeNex;
using Firebase;
using Firebase.Streaming;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace epsListener
{
    /// <summary>
    /// The observable pushes events through the IObserver methods. T is the value type at the
    /// watched path, and the handlers read values only when T is bool for RefreshPrinter or string
    /// for the other tables.
    /// </summary>
    public class ListenChanges<T> : IObserver<FirebaseEvent<T>>
    {
        /// <summary>
        /// This field is static, so one dictionary is shared by every instance of the same closed
        /// type. ListenChanges&lt;bool&gt; and ListenChanges&lt;string&gt; each get their own.
        /// </summary>
        private static  Dictionary<string, bool> MACS = new Dictionary<string, bool>();

        public Log log { get; set; }
        public string SiteKey { get; set; }
        public string CustomerKey { get; set; }
        /// <summary>
        /// This name selects the handler in OnNext. A name missing from that switch means events
        /// write only the two key log lines.
        /// </summary>
        public string TableName { get; set; }
        /// <summary>
        /// Setting this replaces the shared dictionary for all instances of this closed type, not
        /// just for this one.
        /// </summary>
        public Dictionary<string, bool> MacAddresses
        {
            set
            {
                MACS = value;
            }
            get
            {
                return MACS;
            }
        }

        /// <summary>
        /// Runs when the stream ends and only writes a log line, so nothing here subscribes again.
        /// </summary>
        public void OnCompleted()
        {
            log.Write(Severity.Info, "ListenChanges Completed.");
        }

        /// <summary>
        /// Logs locally, then reports through ellaVia.exe and blocks until that process
        /// exits, so a hung logger stalls this callback.
        /// </summary>
        public void OnError(Exception error)
        {
            log.Write(Severity.Error, "ListenChanges Error:");
            log.Write(error);

            using (var proc = new Process())
            {
                ProcessStartInfo info = proc.StartInfo;
                info.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ellaVia.exe");
                info.WindowStyle = ProcessWindowStyle.Hidden;
                // Double quotes in the error text become apostrophes, and trailing backslashes are
                // trimmed, because a backslash just before the closing quote would escape it and
                // split the argument.
                info.Arguments = String.Format("Error epsListener \"Error: {0}\"", Convert.ToString(error).Replace("\"", "'").TrimEnd('\\'));
                proc.Start();
                proc.WaitForExit();
            }
        }

        /// <summary>
        /// Both keys are logged on every event, but each subscription in Program sets only one of
        /// them, so the other one prints as empty.
        /// </summary>
        public void OnNext(FirebaseEvent<T> obj)
        {
            log.Write(Severity.Info, "OnNext >> CustomerKey = " + this.CustomerKey);
            log.Write(Severity.Info, "OnNext >> SiteKey = " + this.SiteKey);

            switch (TableName)
            {
                case "RefreshPrinter":
                    OnNext_RefreshPrinter(obj);
                    break;
                case "UpdateClient":
                    OnNext_UpdateClient(obj);
                    break;
                // Both table names go to the same handler.
                case "ClientRestart":
                case "ClientRestarterTbl":
                    OnNext_ClientRestart(obj);
                    break;
            }
        }
        private void OnNext_RefreshPrinter(FirebaseEvent<T> obj)
        {
            log.WriteBold("OnNext_RefreshPrinter");
            log.Write(Severity.Info, "OnNext_RefreshPrinter >> TableName = " + this.TableName);
            log.Write(Severity.Info, "OnNext_RefreshPrinter >> Data.Key = " + obj.Key);
            log.Write(Severity.Info, "OnNext_RefreshPrinter >> Data.Object = " + obj.Object.ToString());

            // value stays false unless T is bool. With any other T, every event takes the false
            // branches below and no program runs.
            bool value = false;
            if (typeof(T) == typeof(bool))
            {
                value = Convert.ToBoolean(obj.Object);
            }

            // Only an InsertOrUpdate with a true value launches programs. A false value here, and
            // every Delete event, only writes to the log.
            if (obj.EventType == FirebaseEventType.InsertOrUpdate)
            {
                // Check if Value is TRUE.
                if (value == true)
                {
                    log.Write(Severity.Info, this.TableName + ".[INSERT] ::: SiteKey = " + SiteKey + " >>> PrinterMAC = " + obj.Key);
                    log.Write(Severity.Info, this.TableName + ".Printer " + obj.Key + " was refreshed.");

                    // The MAC is quoted only if it holds whitespace or a quote, e.g. AA:BB becomes
                    // SendProgress AA:BB unchanged.
                    var arguments = Arguments.SendProgress + " " + QuoteArgument(obj.Key);
                    // epsSender is called first with the progress argument and the MAC key, and
                    // epsPrnInfo is called after it with no arguments.
                    log.Write(epsLog.Severity.Debug, "Call epsSender (args: " + arguments + ")");
                    Files.Run("epsSender", arguments);

                    log.Write(epsLog.Severity.Debug, "Call epsPrnInfo (args: null)");
                    Files.Run("epsPrnInfo", null);
                }
                else
                {
                    log.Write(Severity.Info, this.TableName + ".[DELETE] ::: All Printers was DELETED from[RefreshPrinter] table.");
                }
            }
            else if (obj.EventType == FirebaseEventType.Delete)
            {
                // Delete events only log, whatever the value is.
                if (value == true)
                {
                    log.Write(Severity.Info, this.TableName + ".[DELETE] ::: SiteKey = " + SiteKey + " >>> PrinterMAC = " + obj.Key);
                }
                else
                {
                    log.Write(Severity.Info, this.TableName + ".[DELETE] ::: Printer was DELETED from [RefreshPrinter] table.");
                }
            }
        }
        /// <summary>
        /// Handles string entries under UpdateClient, where the entry key names an action and the
        /// entry value is its argument.
        /// </summary>
        private void OnNext_UpdateClient(FirebaseEvent<T> obj)
        {
            this.log.WriteBold("OnNext_UpdateClient");
            this.log.Write(Severity.Info, "OnNext_UpdateClient >> TableName = " + this.TableName);
            this.log.Write(Severity.Info, "OnNext_UpdateClient >> Data.Key = " + obj.Key);
            this.log.Write(Severity.Info, "OnNext_UpdateClient >> Data.Object = " + obj.Object?.ToString());

            var keyUpdated = false;
            var keyValue = "";
            // keyValue is filled only when T is string. The null-conditional turns a null Object
            // into a null keyValue, which the emptiness check below treats the same as empty.
            if (typeof(T) == typeof(string))
            {
                keyValue = obj.Object?.ToString();
            }

            if (obj.EventType == FirebaseEventType.InsertOrUpdate)
            {
                // A null or empty value is logged as a deletion and runs nothing.
                if (!string.IsNullOrEmpty(keyValue))
                {
                    this.log.Write(Severity.Info, this.TableName + ".[INSERT] ::: SiteKey = " + SiteKey + " >>> Key = " + obj.Key + " >>> Val = " + keyValue);

                    // Only VersionKey starts a process. Command, GetLog, ReadSignal and
                    // RefreshSettings are only logged, and any other key is logged as unknown.
                    switch (obj.Key)
                    {
                        case "VersionKey":
                            this.log.Write(Severity.Info, "Call::: epsUpdater.exe to update to VersionKey("+ keyValue + ")");
                            // The value is quoted so a value with spaces reaches epsUpdater as one
                            // argument: a b becomes "a b".
                            Files.Run("epsUpdater", QuoteArgument(keyValue));
                            break;
                        case "Command":
                            this.log.Write(Severity.Info, "Call::: Command(" + keyValue + ")");
                            break;
                        case "GetLog":
                            this.log.Write(Severity.Info, "Call::: GetLog(" + keyValue + ")");
                            break;
                        case "ReadSignal":
                            this.log.Write(Severity.Info, "Call::: ReadSignal(" + keyValue + ")");
                            break;
                        case "RefreshSettings":
                            this.log.Write(Severity.Info, "Call::: RefreshSettings(" + keyValue + ")");
                            break;
                        default:
                            this.log.Write(Severity.Info, "Unknow [Key] ::: " + obj.Key);
                            break;
                    }
                }
                else
                {
                    this.log.Write(Severity.Info, this.TableName + ".[DELETE] ::: All Printers was DELETED from table.");
                }
            }
            else if (obj.EventType == FirebaseEventType.Delete)
            {
                if (keyUpdated == true)
                {
                    this.log.Write(Severity.Info, this.TableName + ".[DELETE] ::: SiteKey = " + SiteKey + " >>> Key = " + obj.Key + " >>> Val = " + keyValue);
                }
                else
                {
                    this.log.Write(Severity.Info, this.TableName + ".[DELETE] ::: DELETED from [" + this.TableName + "] table.");
                }
            }
        }
        /// <summary>
        /// Wraps a value for a Windows command line so the child process parses it back into the
        /// same single argument. It follows the parser rule that backslashes are literal except in
        /// a run that comes before a double quote or the closing quote.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Null, empty, and values with no space, tab, newline, vertical tab or double quote
            // are returned unchanged, so plain keys pass through as they are.
            if (string.IsNullOrEmpty(value) || value.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
                return value;

            var sb = new StringBuilder("\"");
            // This counts the current run of backslashes, which is written only once the next
            // character shows whether the run comes before a quote.
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Before a quote, the run is doubled so each backslash stays literal, and one
                    // more backslash escapes the quote itself. For example, a\"b becomes "a\\\"b".
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                }
                else
                {
                    // Backslashes that are not before a quote are literal to the parser, so the
                    // run is copied unchanged; inside the quotes, C:\x stays C:\x.
                    sb.Append('\\', backslashes);
                    sb.Append(c);
                }
                backslashes = 0;
            }
            // A trailing run sits before the closing quote, so it is doubled: C:\a b\ becomes
            // "C:\a b\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
        /// <summary>
        /// Handles ClientRestart and ClientRestarterTbl events with the same steps as
        /// OnNext_UpdateClient, so VersionKey again starts epsUpdater and other keys are only
        /// logged. A change to the rules in one handler needs the same change in the other.
        /// </summary>
        private void OnNext_ClientRestart(FirebaseEvent<T> obj)
        {
            this.log.WriteBold("OnNext_ClientRestart");
            this.log.Write(Severity.Info, "OnNext_ClientRestart >> TableName = " + this.TableName);
            this.log.Write(Severity.Info, "OnNext_ClientRestart >> Data.Key = " + obj.Key);
            this.log.Write(Severity.Info, "OnNext_ClientRestart >> Data.Object = " + obj.Object?.ToString());

            var keyUpdated = false;
            var keyValue = "";
            if (typeof(T) == typeof(string))
            {
                // As in OnNext_UpdateClient, the value is read only for string T, and a null
                // Object counts as empty.
                keyValue = obj.Object?.ToString();
            }

            if (obj.EventType == FirebaseEventType.InsertOrUpdate)
            {
                if (!string.IsNullOrEmpty(keyValue))
                {
                    this.log.Write(Severity.Info, this.TableName + ".[INSERT] ::: SiteKey = " + SiteKey + " >>> Key = " + obj.Key + " >>> Val = " + keyValue);

                    switch (obj.Key)
                    {
                        case "VersionKey":
                            this.log.Write(Severity.Info, "Call::: epsUpdater.exe to update to VersionKey(" + keyValue + ")");
                            Files.Run("epsUpdater", QuoteArgument(keyValue));
                            break;
                        case "Command":
                            this.log.Write(Severity.Info, "Call::: Command(" + keyValue + ")");
                            break;
                        case "GetLog":
                            this.log.Write(Severity.Info, "Call::: GetLog(" + keyValue + ")");
                            break;
                        case "ReadSignal":
                            this.log.Write(Severity.Info, "Call::: ReadSignal(" + keyValue + ")");
                            break;
                        case "RefreshSettings":
                            this.log.Write(Severity.Info, "Call::: RefreshSettings(" + keyValue + ")");
                            break;
                        default:
                            this.log.Write(Severity.Info, "Unknow [Key] ::: " + obj.Key);
                            break;
                    }
                }
                else
                {
                    this.log.Write(Severity.Info, this.TableName + ".[DELETE] ::: All Printers was DELETED from table.");
                }
            }
            else if (obj.EventType == FirebaseEventType.Delete)
            {
                if (keyUpdated == true)
                {
                    this.log.Write(Severity.Info, this.TableName + ".[DELETE] ::: SiteKey = " + SiteKey + " >>> Key = " + obj.Key + " >>> Val = " + keyValue);
                }
                else
                {
                    this.log.Write(Severity.Info, this.TableName + ".[DELETE] ::: DELETED from [" + this.TableName + "] table.");
                }
            }
        }
    }
}
