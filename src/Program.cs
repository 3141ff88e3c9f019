/*
 * Restricts the whole process to TLS 1.2 for outgoing secure connections, then hands one
 * TrueIPService to the service controller, which blocks until the service stops.
 */
using System.ServiceProcess;
using System.Net;

namespace TrueIPsvc
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new TrueIPService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
