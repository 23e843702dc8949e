using System.ServiceProcess;

namespace Evmeria.Lornelin.Service.Regulator
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // This process hosts only the one service. ServiceBase.Run blocks until it stops.
            ServiceBase[] ServicesToRun = new ServiceBase[] { new AS2Regulator() };

            ServiceBase.Run(ServicesToRun);
        }
    }
}
