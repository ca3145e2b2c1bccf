/*
 * Listens to streamed Firebase change events for one site and reacts when a restart is requested.
 * OnNext sends an event to the restart handler only when TableName is "ClientRestart". The handler
 * logs the event and, when T is string, reads the value as text. On an insert or update it sets
 * the shared static Program.state to Ready, the same state the watchdog thread in Program polls.
 * When the key is "Status" and the value is "restart" in any letter case, it reports "InProgress"
 * through Program.SetClientServiceSatus and then runs the restarter exe. Delete events are only
 * logged, and every exception in the handler is caught and logged.
 */
using System;
using System.Linq;
using Firebase.Streaming;

namespace LocalStartServiceListener
{
    /// <summary>
    /// Observer for one subscription; SiteKey and TableName must be set before subscribing, because
    /// OnNext reads both on every event.
    /// </summary>
    public class ListenChanges<T> : IObserver<FirebaseEvent<T>>
    {
        public string SiteKey { get; set; }
        public string TableName { get; set; }

        public void OnCompleted()
        {
            Program.AddToLog("ListenChanges Completed.");
        }

        public void OnError(Exception error)
        {
            Program.AddToLog("ListenChanges Error: " + error?.ToString());
        }

        public void OnNext(FirebaseEvent<T> obj)
        {
            Program.AddToLog("OnNext >> SiteKey = " + SiteKey);
            // Events for any other TableName are logged here and then dropped.
            if (TableName == "ClientRestart")
                OnNext_ClientRestart(obj);
        }

        private void OnNext_ClientRestart(FirebaseEvent<T> obj)
        {
            try
            {
                Program.AddToLog("OnNext_ClientRestart >> TableName = " + TableName);
                Program.AddToLog("OnNext_ClientRestart >> Data.Key = " + obj.Key);
                if (obj.Object != null)
                {
                    Program.AddToLog("OnNext_ClientRestart >> Data.Object = " + obj.Object.ToString());
                    Program.AddToLog("OnNext_ClientRestart >> obj.EventType = " + obj.EventType.ToString());
                }
                // val and stVal keep these defaults unless T is string, so for other T an insert
                // or update always goes to the [DELETE] log branch below.
                bool val = false;
                string stVal = "";
                // Only string payloads are parsed: "true" gives val true; "Restart" fails
                // TryParse, so val stays false while stVal keeps "Restart" for the status checks.
                if (typeof(T) == typeof(string))
                {
                    if (obj.Object != null)
                    {
                        stVal = obj.Object.ToString();
                    }
                    bool.TryParse(stVal, out val);
                }
                Program.AddToLog("OnNext_ClientRestart >> val = '" + stVal + "'");
                //-----------------------------
                if (obj.EventType == Firebase.Streaming.FirebaseEventType.InsertOrUpdate)
                {
                    // Ready is set before the key is checked, so any insert or update on this path
                    // marks the listener Ready, even one with an empty value.
                    Program.state = Program.State.Ready; // We Got Last Restart Status
                    if (!string.IsNullOrEmpty(stVal))
                    {
                        Program.AddToLog(TableName + ".[INSERT] ::: SiteKey = " + SiteKey + " >>> Key = " + obj.Key + " >>> Val = " + stVal);
                        // Only the "Status" child acts; other keys under the site path are just
                        // logged.
                        if (obj.Key.ToString() == "Status")
                        {
                            try
                            {
                                // Both sides are lowered, so "RESTART" and "restart" both match;
                                // InProgress is reported before the restarter is launched.
                                if (obj.Object.ToString().ToLower() == "Restart".ToLower())
                                {
                                    Program.SetClientServiceSatus(SiteKey, "InProgress");
                                    Program.AddToLog("OnNext_ClientRestart >> run RestartServiceExe");
                                    Program.RestartServiceExe();
                                }
                                else if (obj.Object.ToString().ToLower() == "InProgress".ToLower())
                                {
                                    Program.AddToLog("Restart Service InProgress!!!");
                                    Program.state = Program.State.Ready;
                                }
                                else if (obj.Object.ToString().ToLower() == "Running".ToLower())
                                {
                                    Program.AddToLog("Service Running!!!");
                                    Program.state = Program.State.Ready;
                                }
                                else
                                {
                                    // Unrecognised status text still leaves the state at Ready.
                                    Program.state = Program.State.Ready;
                                }
                            }
                            catch (Exception exs) { Program.AddToLog("Restart " + exs.ToString()); }
                        }
                    }
                    else
                    {
                        Program.AddToLog(TableName + ".[DELETE] ::: from table.");
                    }
                }
                else if (obj.EventType == Firebase.Streaming.FirebaseEventType.Delete)
                {
                    // val is true only when the deleted value's text parsed as boolean true.
                    if (val == true)
                    {
                        Program.AddToLog(TableName + ".[DELETE] ::: SiteKey = " + SiteKey + " >>> Key = " + obj.Key + " >>> Val = " + stVal);
                    }
                    else
                    {
                        Program.AddToLog(TableName + ".[DELETE] ::: DELETED from [" + TableName + "] table.");
                    }
                }
            }
            catch (Exception exc)
            {
                // The outer catch logs just the stack trace, not the message.
                Program.AddToLog(exc.StackTrace.ToString());
            }
        }
    }
}
