/*
 * Installs, uninstalls or runs the update service, depending on its first argument. Main first
 * asks the service controller whether a service named ClientService.ClientServiceName exists and
 * is running, and uses those flags to skip needless work. "/install" installs only when the
 * service is absent, "/uninstall" removes it only when present, and any other argument list runs
 * the service only when it is installed but not running. Install and Uninstall drive
 * ClientServiceInstaller through a TransactedInstaller pointed at this executable.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;

namespace Sage.Sim.BootstrapClient.Service
{
    static class Program
    {
        /// <summary>
        /// The values combine as flags, so an installed, running service reports Installed |
        /// Running, i.e. 3, while Unknown (0) means no service of that name was found.
        /// </summary>
        [Flags]
        internal enum ClientServiceStatus 
        {
            Unknown = 0,
            Installed = 1,
            Running =2
        }

        /// <summary>
        /// Optional command line arguments
        ///     /install    forces a service install
        ///     /uninstall  forces a service uninstall
        /// </summary>
        /// <returns>-1 (error) if service failed to install, 0 (success) otherwise</returns>
        static int Main(string[] args)
        {
            int returnCode = 0;

            if (args != null)
            {
                string serviceName = ClientService.ClientServiceName;
                var serviceStatus = GetServiceStatus(serviceName);

                if (IsInstallCommand(args))
                {
                    string result;
                    // An already installed service counts as success and leaves returnCode at 0;
                    // only a failed install yields -1.
                    if ((serviceStatus & ClientServiceStatus.Installed) == 0 && !Install(out result))
                    {
                        returnCode = -1;
                    }
                }
                else if (IsUninstallCommand(args))
                {
                    if ((serviceStatus & ClientServiceStatus.Installed) != 0)
                    {
                        Uninstall();
                    }
                }
                else
                {
                    // if the service is installed and not running, start it
                    if ((serviceStatus & ClientServiceStatus.Installed) != 0 && (serviceStatus & ClientServiceStatus.Running) == 0)
                    {
                        // ServiceBase.Run blocks while the service control manager drives
                        // ClientService through OnStart and OnStop.
                        RunService();
                    }
                }
            }
            else
            {
                // no args, just start the service
                RunService();
            }
            
            return returnCode;
        }

        internal static void RunService()
        {
            ServiceBase[] servicesToRun = new ServiceBase[] 
            { 
                new ClientService() 
            };
            ServiceBase.Run(servicesToRun);
        }

        internal static bool StartService(string serviceName, out string result)
        {
            bool success = false;

            ServiceController serviceController = new ServiceController(serviceName);

            try
            {
                serviceController.Start();
                // If the service does not reach Running within two seconds, a timeout exception is
                // raised, and the catch turns it into false plus the message text.
                serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(2000));
                result = "Success";
                success = true;
            }
            catch (Exception ex)
            {
                result = "Failed to start Sim1.5 ClientService: " + ex.Message;
            }
            return success;
        }

        internal static bool IsInstallCommand(string[] commandLineArgs)
        {
            // Only the first argument is checked, case-insensitively via ToLower, so "/INSTALL"
            // matches but "install" without the slash does not.
            return (commandLineArgs != null && (commandLineArgs.Length > 0) && commandLineArgs[0].ToLower().Equals("/install"));
        }

        internal static bool IsUninstallCommand(string[] commandLineArgs)
        {
            return (commandLineArgs != null && (commandLineArgs.Length > 0) && commandLineArgs[0].ToLower().Equals("/uninstall"));
        }

        internal static bool Install(out string result)
        {
            bool success = false;

            // The transacted installer rolls back completed steps if any installer throws, and the
            // exception message is returned through result.
            TransactedInstaller ti = new TransactedInstaller();
            ti.Installers.Add(new ClientServiceInstaller());
            string[] commandLineArgs = new string[1];
            // The assemblypath parameter tells ServiceInstaller which executable to register: the
            // one currently running.
            commandLineArgs[0] = string.Format("/assemblypath={0}", Assembly.GetExecutingAssembly().Location);
            try
            {
                InstallContext context = new InstallContext(null, commandLineArgs);
                ti.Context = context;
                ti.Install(new Hashtable());
                result = "Success";
                success = true;
            }
            catch (Exception ex)
            {
                result = "Failed to install Sim Client Service: " + ex.Message;
            }

            return success;
        }

        internal static void Uninstall()
        {
            TransactedInstaller ti = new TransactedInstaller();
            ti.Installers.Add(new ClientServiceInstaller());
            string[] commandLineArgs = new string[1];
            commandLineArgs[0] = string.Format("/assemblypath={0}", Assembly.GetExecutingAssembly().Location);
            InstallContext context = new InstallContext(null, commandLineArgs);
            ti.Context = context;
            // Unlike Install, this catches no exceptions, so a failure propagates out of Main.
            ti.Uninstall(null);
        }

        internal static ClientServiceStatus GetServiceStatus(string serviceName)
        {
            var ret = ClientServiceStatus.Unknown;

            // Scans every service on the local machine and matches names with exact,
            // case-sensitive string equality.
            ServiceController[] services = ServiceController.GetServices();

            foreach (var service in services)
            {
                if (service.ServiceName == serviceName)
                {
                    ret = ret | ClientServiceStatus.Installed;
                    // Any other state, such as Stopped or StartPending, leaves only the Installed
                    // flag set.
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        ret = ret | ClientServiceStatus.Running;
                    }
                }
            }
            return ret;            
        }
    }
}
