/*
 * Registers the Windows service installer, then replaces the designer's fixed service name with
 * the ServiceName read from ServiceInstall.json.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;

using Newtonsoft.Json;

namespace JalnoVel.Workflow
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();

            // Runs after InitializeComponent, which creates workflowInstaller; the relative path
            // resolves against the current directory.
            var serviceInstallConfig = JsonConvert.DeserializeObject<ServiceInstallConfig>(File.ReadAllText("ServiceInstall.json"));
            string serviceName = serviceInstallConfig.ServiceName;
            this.workflowInstaller.ServiceName = serviceName;
        }
    }

    class ServiceInstallConfig
    {
        public string ServiceName { get; set; }
    }
}
