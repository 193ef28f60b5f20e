/*
 * Entry point of a Windows service process: it reads the plustime app setting into WaitTime,
 * ReadTime and SleepTime, each staying 0 when the setting is missing or not an integer, then hands
 * control to ServiceBase.Run with a TrainerService.
 */
using System.ServiceProcess;
using System.Configuration;

namespace CalveRel
{
    static class Program
    {
        public static int WaitTime { get; set; }
        public static int ReadTime { get; set; }
        public static int SleepTime { get; set; }

        static void Main()
        {
            int plusWaitTime;
            int.TryParse( ConfigurationManager.AppSettings["plustime"], out plusWaitTime );
            WaitTime = plusWaitTime;

            int plusReadTime;
            int.TryParse( ConfigurationManager.AppSettings["plustime"], out plusReadTime );
            ReadTime = plusReadTime;

            int plusSleepTime;
            int.TryParse( ConfigurationManager.AppSettings["plustime"], out plusSleepTime );
            SleepTime = plusSleepTime;

            ServiceBase.Run( new ServiceBase[] { new TrainerService() } );
        }
    }
}
