/*
 * Installs the service under the LocalService account. The service name comes from a JSON file
 * read when the installer is constructed, and it replaces the name set in the designer code.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;
using System.IO;
using Newtonsoft.Json;

namespace JalnoVel.Subscriber
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
            // The path is relative, so it is resolved against the installing process's current
            // directory.
            ServiceInstallConfig serviceInstallConfig = JsonConvert.DeserializeObject<ServiceInstallConfig>( File.ReadAllText("ServiceInstall.json") );
            
            this.SubscriberInstaller.ServiceName = serviceInstallConfig.ServiceName;
            
        }

        private void SubscriberInstaller_AfterInstall(object sender, InstallEventArgs e)
        {

        }        
    }
    internal class ServiceInstallConfig
    {
        public string ServiceName { get; set; }
    }
}
