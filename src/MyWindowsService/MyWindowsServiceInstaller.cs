/*
 * Registers the service with Windows at install time. RunInstaller(true) lets the install tool
 * find this class. Its constructor adds a process installer that runs the service as LocalSystem,
 * and a service installer that sets the name, description and automatic start.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

using Microsoft.Win32;

namespace MyWindowsService
{
    [RunInstaller(true)]
    public class MyWindowsServiceInstaller : Installer
    {
        public MyWindowsServiceInstaller()
        {

            var processInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();

            //set the privileges
            processInstaller.Account = ServiceAccount.LocalSystem;

            serviceInstaller.DisplayName = "Midetia Device Service";
            // Automatic start means the service control manager launches the service at boot, with
            // no user signed in.
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            //must be the same as what was set in Program's constructor
            serviceInstaller.ServiceName = "Midetia Device Service";
            serviceInstaller.Description = "Manages the Midetia installation / removal device phases";
            this.Installers.Add(processInstaller);
            this.Installers.Add(serviceInstaller);


        }
    }
}
