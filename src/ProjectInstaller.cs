/*
 * Registers the executable as the Windows service MXview Foundation, running under the
 * LocalService account with no credentials and starting automatically. The RunInstaller attribute
 * is what installer tools look for.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace MXfederal {
    [RunInstaller(true)]
    public class ProjectInstaller : Installer {
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;
        private System.ComponentModel.IContainer components = null;
        public ProjectInstaller() {
            InitializeComponent();
        }
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent() {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();

            // serviceProcessInstaller1
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalService;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            // serviceInstaller1
            this.serviceInstaller1.ServiceName = "MXview Foundation";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;

            // Installer
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
        }        
    }
}
