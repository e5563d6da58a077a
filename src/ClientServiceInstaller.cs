/*
 * Registers the service with Windows. The service process runs under the LocalSystem account and
 * the service starts automatically, with its name and description taken from ClientService's
 * static properties. The RunInstaller attribute lets installer tools find the class, and
 * Program.Install and Program.Uninstall also create it directly.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace Sage.Sim.BootstrapClient.Service
{
    [System.ComponentModel.RunInstaller(true)]
    public class ClientServiceInstaller : Installer
    {
        #region Fields

        readonly ServiceProcessInstaller _serviceProcessInstaller;
        readonly ServiceInstaller _serviceInstaller;

        #endregion

        #region Constructors

        public ClientServiceInstaller()
        {
            _serviceProcessInstaller = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem
            };

            _serviceInstaller = new ServiceInstaller
            {
                StartType = ServiceStartMode.Automatic,
                ServiceName = ClientService.ClientServiceName,
                DisplayName = "Sage Installation Manager Client Service",
                Description = ClientService.ClientServiceDescription
            };

            // The process installer carries the account setting and the service installer carries
            // the service entry, so both are added.
            Installers.Add(_serviceProcessInstaller);
            Installers.Add(_serviceInstaller);

        }

        #endregion

    }
}
