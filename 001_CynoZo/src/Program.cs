using System;
using System.Linq;
using System.ServiceProcess;

namespace CynoZo
{
    static class Program
    {
        /// <summary>
        /// Runs the Seigal service: under the service host, or with /debug from a console through
        /// IDebuggableService until Enter is pressed.
        /// </summary>
        static void Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            SeigalService service = new SeigalService();

            if (args.Contains("/debug"))
            {
                IDebuggableService debuggableService = service;
                debuggableService.Start(args);
                Console.WriteLine("SeigalService is running. Press Enter to stop.");
                Console.ReadLine();
                debuggableService.StopService();
            }
            else
            {
                ServiceBase.Run(service);
            }
        }
    }
}
