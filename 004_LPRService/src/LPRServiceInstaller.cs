/*
 * Registers the program as a Windows service for installer tools: a process installer runs it
 * under the LocalSystem account, and a service installer names it and sets it to start
 * automatically.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace LPRService
{
    [RunInstaller(true)]
    public class LPRServiceInstaller : Installer
    {
        public LPRServiceInstaller()
        {
            ServiceProcessInstaller proc = new ServiceProcessInstaller();
            ServiceInstaller serv = new ServiceInstaller();

            proc.Account = ServiceAccount.LocalSystem;
            
            serv.DisplayName = "LPRService";
            serv.StartType = ServiceStartMode.Automatic;
            // ServiceName is the key the service controller uses; DisplayName is only the label
            // shown.
            serv.ServiceName = "LPRService";
            
            Installers.Add(proc);
            Installers.Add(serv);
        }
    }
}
