/*
 * Entry point: hands one GarvoFen instance to ServiceBase.Run, which blocks while the service
 * control manager starts and stops it.
 */
using System.ServiceProcess;

namespace DraraRix
{
    static class Program
    {
        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new GarvoFen() 
			};
            ServiceBase.Run(ServicesToRun);

        }
    }
}
