// Stand-in for the Windows service manager (System.ServiceProcess.ServiceController), which Mono
// does not implement on Linux: each service's status is kept in memory by name for the life of the
// process, Running at first, and each change takes effect at once and is written to standard error.
// A service named in Unresponsive (which only a test sets) stays StopPending when it is stopped.
using System.Collections.Generic;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4,
        Paused = 7,
    }

    public class ServiceController
    {
        public static readonly List<string> Unresponsive = new List<string>();
        private static readonly Dictionary<string, ServiceControllerStatus> statuses = new Dictionary<string, ServiceControllerStatus>();
        private readonly string serviceName;

        public ServiceController(string name)
        {
            this.serviceName = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                lock (statuses)
                {
                    ServiceControllerStatus status;
                    return statuses.TryGetValue(this.serviceName, out status) ? status : ServiceControllerStatus.Running;
                }
            }
        }

        public void Stop()
        {
            this.SetStatus(Unresponsive.Contains(this.serviceName) ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Stopped);
        }

        public void Start()
        {
            this.SetStatus(ServiceControllerStatus.Running);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (this.Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                    throw new TimeoutException("Service " + this.serviceName + " did not reach " + desiredStatus + " in time.");
                Thread.Sleep(250);
            }
        }

        // The stand-in holds no handle to the service manager, so there is nothing to release.
        public void Close()
        {
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            lock (statuses)
                statuses[this.serviceName] = status;
            Console.Error.WriteLine("service " + this.serviceName + ": " + status);
        }
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }
}
