// Stand-in for the Windows service manager (System.ServiceProcess.ServiceController), which Mono
// does not implement on Linux: each service's status is kept in memory by name for the life of the
// process, Running at first, and each change takes effect at once and is written to standard error.
using System.Collections.Generic;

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
            this.SetStatus(ServiceControllerStatus.Stopped);
        }

        public void Start()
        {
            this.SetStatus(ServiceControllerStatus.Running);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            lock (statuses)
                statuses[this.serviceName] = status;
            Console.Error.WriteLine("service " + this.serviceName + ": " + status);
        }
    }
}
