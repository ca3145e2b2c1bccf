/*
 * Receives change events from a Firebase streaming query and turns each payload into an action.
 * For the "UpdateClient" table the event key picks the action: "ReadSignal" and "UsbVersionKey"
 * start helper processes through Program, and "ServerAlive" calls a web endpoint back. The only
 * way this observer talks to the rest of the program is the static Program.state field. It sets
 * that field to Ready, which the server-alive thread waits for, or to RestartListener, which makes
 * Program's main loop end the process. Payloads are read only when T is String.
 */
using Firebase.Streaming;
using System;
using System.Collections.Generic;

namespace LocalPrinterCUpdateListener
{
    using System;


    public class ListenChanges<T> : IObserver<FirebaseEvent<T>>
    {
        /// <summary>
        /// Static, so every ListenChanges of the same T shares one dictionary, and the MacAddresses
        /// setter replaces it for all of them.
        /// </summary>
        static Dictionary<String, Boolean> MACS = new Dictionary<string, bool>();

        public String SiteKey { get; set; }
        public String TableName { get; set; }
        public Dictionary<String, Boolean> MacAddresses { get { return MACS; } set { MACS = value; } }
        public void OnCompleted()
        {
            Program.AddToLog("ListenChanges Completed.");
        }

        public void OnError(Exception error)
        {
            Program.AddToLog($"ListenChanges Error: {error}");
        }

        public void OnNext(FirebaseEvent<T> obj)
        {
            Program.AddToLog($"OnNext >> SiteKey = {SiteKey}");

            // Events for any other TableName are logged and then dropped.
            if (TableName == "UpdateClient")
                OnNext_UpdateClient(obj);
        }





        void OnNext_UpdateClient(FirebaseEvent<T> obj)
        {
            try
            {
                Program.AddToLog($"OnNext_UpdateClient");
                Program.AddToLog($"OnNext_UpdateClient >> TableName = {TableName}");
                Program.AddToLog($"OnNext_UpdateClient >> Data.Key = {obj.Key}");

                if (obj.Object != null)
                {
                    Program.AddToLog($"OnNext_UpdateClient >> Data.Object = {obj.Object.ToString()}");
                    Program.AddToLog($"OnNext_UpdateClient >> obj.EventType = {obj.EventType.ToString()}");
                }

                // ___value is the payload parsed as a boolean, and __value is its raw text. For
                // example, "True" gives true, while "1" or a version string leaves ___value false
                // and only __value set.
                Boolean ___value = false;
                String __value = "";
                // For any T other than String both stay at their defaults, so an insert goes to
                // the empty-payload branch below.
                if (typeof(T) == typeof(String))
                {
                    if (obj.Object != null) __value = obj.Object.ToString();
                    Boolean.TryParse(__value, out ___value);
                }

                if (obj.EventType == FirebaseEventType.InsertOrUpdate)
                {
                    // Any insert or update first marks the program Ready, which the ServerAlive
                    // wait depends on. The branches below can still override it, for example with
                    // RestartListener.
                    Program.state = Program.State.Ready;
                    // An insert or update with an empty payload is treated as a removal and only
                    // logged.
                    if (!String.IsNullOrEmpty(__value))
                    {
                        Program.AddToLog($"{TableName}.[INSERT] ::: SiteKey = {SiteKey} >>> Key = {obj.Key} >>> Val = {__value}");
                        if (obj.Key == "ReadSignal")
                        {
                            try
                            {
                                // A ReadSignal value that doesn't parse as true is logged above
                                // and otherwise ignored.
                                if (___value)
                                {
                                    Program.AddToLog("ReadSignal**********");
                                    Program.AddToLog(obj.Key);
                                    Program.AddToLog(__value);
                                    Program.AddToLog(SiteKey);

                                    // Program.ReadSignal only starts the helper and reports
                                    // whether it launched; it doesn't wait for the result.
                                    if (!Program.ReadSignal("ReadSignal",SiteKey))
                                        Program.AddToLog("Failed to set ReadSignal.");
                                    Program.state = Program.State.Ready;
                                }

                            }
                            catch (Exception e)
                            {
                                Program.AddToLog($"ReadSignal {e.Source.ToString()}");
                                    
                            }

                        }

                        // No boolean check here: any non-empty value is passed on as the version
                        // to install.
                        if (obj.Key == "UsbVersionKey")
                        {
                            try
                            {
                                    Program.AddToLog(obj.Key);
                                    Program.AddToLog($"SiteKey::{SiteKey}");
                                    Program.AddToLog($"VersionKey::{__value}");
                                    Program.state = Program.State.Ready;
                                    if (!Program.Update2NewVersion(SiteKey, __value))
                                        Program.AddToLog("Failed to set VersionKey.");

                            }
                            catch (Exception e)
                            {
                                Program.AddToLog($"VersionKey {e.Source.ToString()}");

                            }
                        }

                        if (obj.Key == "ServerAlive")
                        {
                            try
                            {
                                if (___value)
                                {
                                    // A failure sets RestartListener, and the main loop in Program
                                    // then exits the process within about six seconds.
                                    if (Program.CheckUncekckServerAlive(SiteKey, "UncheckServerAlive"))
                                    {
                                        Program.AddToLog("* * * Listen To Server is Alive Sucessfuly. * * *");
                                        Program.state = Program.State.Ready;
                                    }
                                    else {
                                        Program.AddToLog("Failed to set CheckServerAlive.");
                                        Program.state = Program.State.RestartListener;
                                    }
                                }
                                else {
                                    // A false ServerAlive value still resets Ready, so the
                                    // server-alive thread can run its check on the next cycle.
                                    Program.state = Program.State.Ready;
                                }
                            }
                            catch (Exception e)
                            {
                                Program.AddToLog($"ServerAlive {e.Source.ToString()}");
                                Program.state = Program.State.RestartListener;
                            }
                        }
                    }
                    else
                    {
                        Program.AddToLog($"{TableName}.[DELETE] ::: All Printers was DELETED from table.");
                    }
                }
                else if (obj.EventType == FirebaseEventType.Delete)
                {
                    // On Delete, the key and value are logged only when the payload parsed as
                    // true.
                    if (___value)
                        Program.AddToLog($"{TableName}.[DELETE] ::: SiteKey = {SiteKey} >>> Key = {obj.Key} >>> Val = {__value}");
                    else
                        Program.AddToLog($"{TableName}.[DELETE] ::: DELETED from [{TableName}] table.");
                }
            }
            catch (Exception e)
            {
                // Any exception is logged with its stack trace and swallowed, leaving
                // Program.state as it was last set.
                Program.AddToLog(e.StackTrace.ToString());
            }
        }
    }














}
