/*
 * Registers the service with the Windows service manager when InstallUtil runs over the
 * executable, using the name, display name, description and account that XYWinService reads from
 * its XML file. The constructor builds a process installer for the account and a service installer
 * set to start automatically. Install and Uninstall only add logging around the base behavior.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace XYWinService
{
   /// <summary>
   /// InstallUtil creates the installers that carry this attribute.
   /// </summary>
   [RunInstallerAttribute(true)]
    public class XYWinServiceInstaller : Installer
    {
        private Container components = null ;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container() ;
        }

        public XYWinServiceInstaller()
        {
            try {
                InitializeComponent();

                // service account
                ServiceProcessInstaller spi = new ServiceProcessInstaller();
                // Reading these static fields runs the service class's setup, so the XML file must
                // exist beside the executable. RunAs is matched in any case, with or without a
                // space; any other value throws and installation fails.
                switch (XYWinService.m_sRunAs.Trim().ToLower()) {
                case "user":
                    // The User account leaves Username and Password unset here.
                    spi.Account = ServiceAccount.User;
                    break;
                case "local system":
                case "localsystem":
                    spi.Account = ServiceAccount.LocalSystem;
                    break;
                case "local service":
                case "localservice":
                    spi.Account = ServiceAccount.LocalService;
                    break;
                case "network service":
                case "networkservice":
                    spi.Account = ServiceAccount.NetworkService;
                    break;
                default:
                    throw new Exception("Invalid service account");
                }
                this.Installers.Add(spi);

                // service metadata
                ServiceInstaller si = new ServiceInstaller();
                si.ServiceName = XYWinService.m_sServiceName;
                si.DisplayName = XYWinService.m_sServiceDisplay;
                si.Description = XYWinService.m_sServiceDesc;
                si.StartType = ServiceStartMode.Automatic;
                this.Installers.Add(si);
            }
            catch (Exception exc) {
                XYWinService.WriteLog(exc);
                // Rethrowing after logging keeps the failure visible to InstallUtil.
                throw;
            }
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            try {
                base.Install(stateSaver);
            }
            catch (Exception exc) {
                // Logged, then rethrown so that InstallUtil sees the failure and can roll back.
                XYWinService.WriteLog(exc);
                throw;
            }
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            try {
                base.Uninstall(savedState);
            }
            catch (Exception exc) {
                XYWinService.WriteLog(exc);
                throw;
            }
        }

    }

}
