using System;
using System.ServiceProcess;
using Chime.Settings;
using ChimeSH;

namespace ChimeSH
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // Console output and errors go to log4net; Synchronized wraps each writer so lines
            // written from several threads do not interleave mid-call.
            Console.SetOut(System.IO.TextWriter.Synchronized(new Log4NetTextWriter()));
            Console.SetError(System.IO.TextWriter.Synchronized(new Log4NetTextWriter()));

            // Running as a service
            if (!Environment.UserInteractive && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // More than one user Service may run within the same process. To add
                // more services to this process, separate them with ",".
                ServiceBase.Run(new ServiceBase[]
                {
                    new ChimeService()
                });
                // Run returns only after the service stops, so the console path below is skipped.
                return;
            }

            // Running as console, mostly used for debugging
            var service = new ChimeService();
            service.Start();

            Console.WriteLine("Press enter to terminate...");
            Console.ReadLine();
            Console.WriteLine("Terminating");
            service.End();
            Console.WriteLine("Terminated, press enter to exit");
            // Environment.Exit ends the process even while foreground threads are still running.
            Environment.Exit(0);
        }
    }
}
