/*
 * Holds the service configuration: account keys, scheduled tasks, proxy, email and site list, and
 * renders itself as JSON. Init builds a fresh configuration with four tasks indexed by
 * TaskTypeEnum and a disabled proxy, and leaves Sites and EmailSettings unchanged.
 */
using System;
using System.Web.Script.Serialization;

namespace galbeVex
{
    public class Settings
    {
        #region Objects

        public bool IsTest { get; set; }
        public bool IsDebug { get; set; }
        public int ElapseServiceEvery { get; set; }
        private string authKey = "";
        /// <summary>
        /// Spaces are stripped on both set and get, so "AB 12" is stored and read as "AB12".
        /// Assigning null throws.
        /// </summary>
        public string AuthKey
        {
            get { return authKey.Replace(" ", ""); }
            set { authKey = value.Replace(" ", ""); }
        }
        public string DealerKey { get; set; }
        public string CustomerKey { get; set; }
        public string CustomerName { get; set; }
        public Scheduler[] SchedulerTasks { get; set; }
        public Proxy ProxySettings { get; set; }
        public Email EmailSettings { get; set; }
        public Site[] Sites { get; set; }

        #endregion

        #region Constructor

        public Settings() { }
        /// <summary>
        /// Builds the two-task form, so the Search and Send enum values must be 0 or 1 to fit the
        /// two-slot array.
        /// </summary>
        public Settings(Scheduler SearchScheduler,
                        Scheduler SendScheduler,
                        Proxy proxySettings)
        {
            IsDebug = false;
            SchedulerTasks = new Scheduler[2];
            SchedulerTasks[(int)TaskTypeEnum.Search] = SearchScheduler;
            SchedulerTasks[(int)TaskTypeEnum.Send] = SendScheduler;
            ProxySettings = proxySettings;
            ElapseServiceEvery = 10000;
        }

        #endregion

        #region methods

        public void Init()
        {
            AuthKey = "";
            DealerKey = "";
            CustomerKey = "";
            AuthKey = "";
            DealerKey = "";
            CustomerKey = "";
            ElapseServiceEvery = 10000;

            // Four slots indexed by Listener, Info, Status and Alive, so each of those enum values
            // must lie in 0 to 3.
            SchedulerTasks = new Scheduler[4];
            SchedulerTasks[(int)TaskTypeEnum.Listener] = new Scheduler("Listener EXE", epsHelper.Files.ExeListener, Arguments.Listener.ToString());
            SchedulerTasks[(int)TaskTypeEnum.Info] = new Scheduler("Send Printer Info", epsHelper.Files.ExePrnInfo, Arguments.Info.ToString(), 720);
            SchedulerTasks[(int)TaskTypeEnum.Status] = new Scheduler("Send Printer Status", epsHelper.Files.ExePrnInfo, Arguments.Status.ToString(), 60);
            SchedulerTasks[(int)TaskTypeEnum.Alive] = new Scheduler("Send Client Alive", epsHelper.Files.ExeSender, Arguments.Signal.ToString(), 60, true);

            ProxySettings = new Proxy();
            ProxySettings.Init();
        }

        /// <summary>
        /// Returns the JSON text, or the exception message if serialization fails, so the caller
        /// gets a string either way.
        /// </summary>
        public override string ToString()
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                var jsonData = serializer.Serialize(this);

                return jsonData;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        #endregion
    }
}
