/*
 * Entry point: registers one monitor service with the Windows service control manager, which then
 * drives its start and stop handlers.
 */
using System.ServiceProcess;

namespace VallelorMonitorService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new VallelorMonitorService() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
