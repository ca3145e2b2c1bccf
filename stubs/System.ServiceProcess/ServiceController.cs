// Plain stand-in for the Windows service manager (System.ServiceProcess.ServiceController),
// used only where the build is not on Windows. Each service's state is one small text file,
// <program folder>/Services/<service name>.status, holding the status name (e.g. "Running"),
// so every process sees the same state. A missing file means Stopped.
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused
    }

    /// <summary>Thrown by WaitForStatus when the status is not reached in time.</summary>
    public class TimeoutException : SystemException
    {
        public TimeoutException() { }
        public TimeoutException(string message) : base(message) { }
        public TimeoutException(string message, Exception innerException) : base(message, innerException) { }
    }

    public class ServiceController
    {
        public ServiceController(string name)
        {
            if (string.IsNullOrEmpty(name))
                throw new ArgumentException("A service name is required.", nameof(name));
            ServiceName = name;
        }

        public string ServiceName { get; }

        static string StateFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Services");

        string StateFile => Path.Combine(StateFolder, ServiceName + ".status");

        /// <summary>Read from the state file each time.</summary>
        public ServiceControllerStatus Status
        {
            get
            {
                string text = File.Exists(StateFile) ? File.ReadAllText(StateFile).Trim() : "";
                return Enum.TryParse(text, true, out ServiceControllerStatus status) ? status : ServiceControllerStatus.Stopped;
            }
        }

        public void Start() => Write(ServiceControllerStatus.Running);

        public void Stop() => Write(ServiceControllerStatus.Stopped);

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime start = DateTime.UtcNow;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow - start >= timeout)
                    throw new TimeoutException("Service '" + ServiceName + "' did not reach status " + desiredStatus + " in time.");
                Thread.Sleep(250);
            }
        }

        void Write(ServiceControllerStatus status)
        {
            Directory.CreateDirectory(StateFolder);
            File.WriteAllText(StateFile, status.ToString());
        }
    }
}
