using System.ServiceProcess;

namespace VelvaTor
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // The process hosts this single Windows service.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new SvcPickup() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
