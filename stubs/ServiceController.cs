// Stand-in for the Windows service manager, which this Linux machine lacks. The machine's services
// are VSS and swprv, both stopped when the process starts; an instance caches the status it read
// when made or last refreshed.
using System.Collections.Generic;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped,
        StartPending,
        Running
    }

    public class ServiceController
    {
        private static readonly Dictionary<string, ServiceControllerStatus> machine = new Dictionary<string, ServiceControllerStatus>
        {
            { "VSS", ServiceControllerStatus.Stopped },
            { "swprv", ServiceControllerStatus.Stopped }
        };

        private ServiceController(string serviceName)
        {
            ServiceName = serviceName;
            Refresh();
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status { get; private set; }

        public static ServiceController[] GetServices()
        {
            List<ServiceController> services = new List<ServiceController>();
            foreach (string name in machine.Keys)
                services.Add(new ServiceController(name));
            return services.ToArray();
        }

        public void Start()
        {
            machine[ServiceName] = ServiceControllerStatus.Running;
        }

        public void Stop()
        {
            machine[ServiceName] = ServiceControllerStatus.Stopped;
        }

        public void Refresh()
        {
            Status = machine[ServiceName];
        }
    }
}
