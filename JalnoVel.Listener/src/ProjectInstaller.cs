/*
 * Names the installed service from ServiceName in ServiceInstall.json, replacing the name
 * InitializeComponent set, which must run first so ListenerInstaller exists.
 */
using JalnoVel.Core;
using Newtonsoft.Json;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;

namespace JalnoVel.Listener
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
            // The relative path resolves against the current directory. A missing file or invalid
            // JSON throws from the constructor.
            var json = File.ReadAllText("ServiceInstall.json");
            ServiceInstallConfig config = JsonConvert.DeserializeObject<ServiceInstallConfig>(json);
            this.ListenerInstaller.ServiceName = config.ServiceName;
        }

        private void ListenerInstaller_AfterInstall(object sender, InstallEventArgs e)
        {

        }
    }
    class ServiceInstallConfig
    {
        public string ServiceName { get; set; }
    }
}
