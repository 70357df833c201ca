/*
 * Installer found through RunInstaller(true) when the assembly is installed. It registers the
 * service as GarvoFenHWM with a description and automatic start, under the LocalSystem account, so
 * the service process runs with local system rights.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;

using System.ServiceProcess;

namespace DraraRix
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
        private System.ComponentModel.IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // serviceProcessInstaller1
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // serviceInstaller1
            this.serviceInstaller1.Description = "GarvoFen Hardware Management service";
            this.serviceInstaller1.ServiceName = "GarvoFenHWM";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // ProjectInstaller
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
