/*
 * Entry point that chooses between running under the service manager and acting as a command-line
 * tool. Started with arguments, it prints a banner and takes exactly one argument to install the
 * service, delete it, or run the interface check in the console; anything else prints usage.
 * Started with none, as the service manager starts it, it hands a Service instance to
 * ServiceBase.Run. Install and delete errors are caught and passed to g.WriteLog instead of ending
 * the program.
 */
using System;
using System.ServiceProcess;
using System.Reflection;
using SatinCommon;

namespace WatchService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {


            // Both version lines go to g.WriteLog on every launch, in either mode.
            g.WriteLog("WatchService V" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            g.WriteLog("Satin Common V" + g.Version);




            // The service manager (mono-service here) launches the process with no argument, which
            // selects the service branch below; any argument comes from a user at the console.
            if (args.Length > 0)
            {
                PrintHeader();
                // at the user's console
                if (args.Length != 1)
                    PrintUsage();
                else
                {
                    string parameter = args[0];
                    switch (parameter)
                    {
                        case "-d":
                        case "--delete":
                            Delete();
                            break;
                        case "-i":
                        case "--install":
                            Install();
                            break;
                        case "-c":
                        case "--console":
                            ConsoleMode();
                            break;
                        default:
                            PrintUsage();
                            break;
                    }
                }
            }
            else
            {
                ServiceBase[] ServicesToRun = new ServiceBase[]
                { 
                    new Service()
                };
                // ServiceBase.Run blocks until the service stops, and the service manager calls
                // OnStart and OnStop through it.
                ServiceBase.Run(ServicesToRun);
            }

        }
 

        private static void Install()
        {
            try
            {
                // The path of the running executable is registered, so the installed service
                // launches this same program with no arguments and takes the non-interactive
                // branch.
                ServiceManager.installService("Satin Watch", Assembly.GetExecutingAssembly().Location, "Watches Satin Interface Program");

            }
            catch (Exception ex)
            {
                g.WriteLog("Error Installing 'Satin Watch' " + ex.Message);
            }
        }

        private static void Delete()
        {
            try
            {
                // Uninstalling stops the service first, then marks it for deletion under the same
                // name used at install.
                ServiceManager.uninstallService("Satin Watch");
            }
            catch (Exception ex)
            {
                g.WriteLog("Error Uninstalling 'Satin Watch' " + ex.Message);
            }
        }

        private static void ConsoleMode()
        {
            Console.WriteLine("Press Q to exit");
            Console.WriteLine("------------------------------------------");

            // Only the public Start runs here, not OnStart, so console mode makes a single check
            // and then waits for a key.
            Service s = new Service();
            s.Start();

            ConsoleKeyInfo k;
            do
            {
                // ReadKey(true) keeps the pressed key from being echoed; ConsoleKey.Q matches both
                // q and Q, and any other key keeps waiting.
                k = Console.ReadKey(true);
            } while (k.Key != ConsoleKey.Q);
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Available command line arguments:");
            Console.WriteLine("     -c, --console   : runs the server in console mode");
            Console.WriteLine("     -i, --install   : installs the service ");
        }

        private static void PrintHeader()
        {
            Console.WriteLine("==========================================");
            Console.WriteLine("   Watch Service");
            Console.WriteLine("==========================================");
            Console.WriteLine("");
        }

        
    }
}
