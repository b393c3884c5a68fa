/*
 * Entry point that runs the process as a Windows service when the service control manager starts
 * it, with no argument, and as a command-line tool otherwise. In the console, exactly one switch
 * selects install, uninstall, start, stop or an in-process console run. The first four need
 * administrator rights and relaunch the program elevated when those rights are missing. Install and uninstall go
 * through an AssemblyInstaller over this executable, with its log sent to the same file LogToFile
 * uses. Start and stop go through a ServiceController and poll until the target status is reached,
 * while console mode runs the Service object directly until Q is pressed.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;

namespace Service
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            // The service control manager (mono-service here) launches the process with no
            // argument, so the console switches are never parsed in that case.
            if (args.Length == 0)
                ServiceBase.Run(new ServiceBase[] { new Service() });
            else
            {
                PrintHeader();
                // More than one argument, like an unknown switch, only prints the usage text.
                if (args.Length != 1)
                    PrintUsage();
                else
                    switch (args[0])
                    {
                        case "-i":
                        case "--install":
                            if (RunAsAdmin("-i"))
                                InstallService();
                            break;
                        case "-u":
                        case "--uninstall":
                            if (RunAsAdmin("-u"))
                                UninstallService();
                            break;
                        case "-r":
                        case "--run":
                            if (RunAsAdmin("-r"))
                                RunService();
                            break;
                        case "-s":
                        case "--stop":
                            if (RunAsAdmin("-s"))
                                StopService();
                            break;
                        case "-c":
                        case "--console":
                            // Console mode skips the administrator check because it does not touch
                            // the service registration.
                            ConsoleMode();
                            break;
                        default:
                            PrintUsage();
                            break;
                    }
            }
        }
        /// <summary>
        /// Returns true only when the process is already elevated. Otherwise it starts a second
        /// copy of the executable with the same switch through the runas verb, which asks the user
        /// for elevation. It then returns false so the unelevated process does nothing more; the
        /// elevated copy repeats the check and does the work.
        /// </summary>
        private static bool RunAsAdmin(string arg)
        {
            Console.Write("Checking is current user has appropriate permissions....");
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            bool isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            if (!isAdmin)
            {
                Console.WriteLine("Failed");
                Console.WriteLine("Current process requires Administrator's permissions. Reuqesting them from user");

                ProcessStartInfo proc = new ProcessStartInfo();
                proc.Verb = "runas";
                proc.FileName = Assembly.GetExecutingAssembly().Location;
                proc.Arguments = arg;
                try
                {
                    // Process.Start throws when the elevation prompt is declined, which is
                    // reported below; either way this process stops after returning false.
                    Process.Start(proc);
                }
                catch (Exception)
                {
                    Console.WriteLine("User disallowed Administrator's permissions. Unable to complete job. Terminating");
                }
                return false;
            }
            else
            {
                Console.WriteLine("Ok");
                return true;
            }
        }
        private static void InstallService()
        {
            if (IsServiceInstalled())
                Console.WriteLine("Service already installed");
            else
                try
                {
                    IDictionary stateSaver = new Hashtable();
                    Installer installer = CreateInstaller("Installing service...");
                    try
                    {
                        // Install and Commit share the same state dictionary, so if either throws,
                        // Rollback receives what Install recorded in order to undo it.
                        installer.Install(stateSaver);
                        installer.Commit(stateSaver);
                    }
                    catch (Exception e)
                    {
                        installer.Rollback(stateSaver);
                        Console.WriteLine("Service installation failed");
                        Console.WriteLine(e.ToString());
                        return;
                    }
                    Console.WriteLine("Service installed successfully");
                    // The firewall rule is added only after a successful install, for the
                    // executable's own path. An exception here is caught by the outer handler and
                    // printed as an installation failure.
                    new WinFirewall().AuthorizeApplication("Satin Interface", Assembly.GetExecutingAssembly().Location);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Service installation failed");
                    Console.WriteLine(e.ToString());
                }
        }
        /// <summary>
        /// Builds an installer for the running assembly that keeps this context instead of creating
        /// its own, so the logfile and assemblypath parameters set here are the ones the installer
        /// sees. The message is first written through a fresh LogToFile, and that instance's
        /// LogFile path becomes the installer's log file.
        /// </summary>
        private static Installer CreateInstaller(string message)
        {
            Logging.LogToFile log = new Logging.LogToFile();
            log.WriteMessage(message, DateTime.Now);
            AssemblyInstaller installer = new AssemblyInstaller(Assembly.GetExecutingAssembly(), new string[] { });
            installer.Context = new InstallContext();
            installer.UseNewContext = false;
            installer.Context.Parameters["logfile"] = log.LogFile;
            installer.Context.Parameters["assemblypath"] = Assembly.GetExecutingAssembly().Location;
            return installer;
        }
        private static bool IsServiceInstalled()
        {
            // Reading Status is the probe, and any exception it raises, not only
            // InvalidOperationException, counts as not installed.
            using (ServiceController controller = new ServiceController(ProjectInstaller.ServiceName))
            {
                try
                {
                    // getstatus will throw exception if the service is not installed
                    ServiceControllerStatus status = controller.Status; 
                }
                catch (System.InvalidOperationException) { return false; }
                catch (System.Exception) { return false; }
                return true;
            }
        }
        private static bool IsServiceRunning()
        {
            using (ServiceController controller = new ServiceController(ProjectInstaller.ServiceName))
            {
                // Checked before reading Status, because Status throws for a service that does not
                // exist.
                if (!IsServiceInstalled())
                    return false;
                return controller.Status == ServiceControllerStatus.Running;
            }
        }
        private static void UninstallService()
        {
            if (!IsServiceInstalled())
                Console.WriteLine("Service is not installed");
            else
            {
                IDictionary stateSaver = new Hashtable();
                stateSaver.Clear();
                Installer installer = CreateInstaller("Uninstalling service...");
                try
                {
                    // Removal has no Commit or Rollback step, and a failure prints only the
                    // exception message.
                    installer.Uninstall(stateSaver);
                }
                catch (System.Exception e)
                {
                    Console.WriteLine("Service uninstallation failed");
                    Console.WriteLine(e.Message);
                }
            }
        }
        private static void RunService()
        {
            if (!IsServiceInstalled())
                Console.WriteLine("Unable to run: service is not installed");
            else if (IsServiceRunning())
                Console.WriteLine("Service is already running");
            else
                using (ServiceController serviceController = new ServiceController(ProjectInstaller.ServiceName))
                {
                    try
                    {
                        Console.WriteLine("Running service...");
                        serviceController.Start();
                        // WaitForStatusChange throws InvalidOperationException on timeout, which
                        // lands in the same catch as a failed Start.
                        WaitForStatusChange(serviceController, ServiceControllerStatus.Running);
                        Console.WriteLine("Success");
                    }
                    catch (System.InvalidOperationException e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
        }
        private static void StopService()
        {
            if (!IsServiceInstalled())
                Console.WriteLine("Unable to stop: service is not installed");
            else if (!IsServiceRunning())
                Console.WriteLine("Unable to stop: service is not running");
            else
                using (ServiceController serviceController = new ServiceController(ProjectInstaller.ServiceName))
                {
                    try
                    {
                        Console.WriteLine("Stopping service...");
                        serviceController.Stop();
                        WaitForStatusChange(serviceController, ServiceControllerStatus.Stopped);
                        Console.WriteLine("Success");
                    }
                    catch (System.InvalidOperationException e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
        }
        /// <summary>
        /// Polls every half second, refreshing the cached status and printing a dot each round, for
        /// at most 60 rounds, which is about 30 seconds despite the counter's name. If the target
        /// status is still not reached it throws InvalidOperationException, which RunService and
        /// StopService catch and print.
        /// </summary>
        private static void WaitForStatusChange(ServiceController serviceController, ServiceControllerStatus newStatus)
        {
            int seconds = 0;
            while (serviceController.Status != newStatus && seconds < 60)
            {
                Thread.Sleep(500);
                serviceController.Refresh();
                seconds++;
                Console.Write(".");
            }
            Console.WriteLine("");
            if (serviceController.Status != newStatus)
            {
                throw new System.InvalidOperationException("Failed to change status of service");
            }
        }
        private static void ConsoleMode()
        {
            Console.WriteLine("Press Q to exit");
            Console.WriteLine("------------------------------------------");
            // Start and End run the service inside this process without the service control
            // manager; keys other than Q are read without echo and ignored.
            Service service = new Service();
            service.Start();
            ConsoleKeyInfo cki;
            do
            {
                cki = Console.ReadKey(true);
            }
            while (cki.Key != ConsoleKey.Q);
            service.End();
        }
        private static void PrintUsage()
        {
            Console.WriteLine("Available command line arguments:");
            Console.WriteLine("     -i, --install   : installs the service");
            Console.WriteLine("     -u, --uninstall : uninstalls the service");
            Console.WriteLine("     -r, --run       : runs the service");
            Console.WriteLine("     -s, --stop      : stops the service");
            Console.WriteLine("     -c, --console   : runs the server in console mode");
        }
        private static void PrintHeader()
        {
            Console.WriteLine("==========================================");
            Console.WriteLine("   Satin Interface Service");
            Console.WriteLine("==========================================");
            Console.WriteLine("");
        }
    }
}
