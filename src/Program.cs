/*
 * Runs the process as a Windows service by passing a single MainService instance to the service
 * control dispatcher.
 */
using System.ServiceProcess;

namespace LanteZo
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new MainService() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
