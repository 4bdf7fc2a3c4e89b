using System.ServiceProcess;

namespace ZALNERO.Offline.Enrollment.WinService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Hosts DataWriter as the only service in this process.
            ServiceBase.Run(new ServiceBase[]
            {
                new DataWriter()
            });
        }
    }
}
