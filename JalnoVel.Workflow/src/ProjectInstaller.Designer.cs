using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace JalnoVel.Workflow
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private IContainer components = null;

        private ServiceProcessInstaller workflowProcessInstaller;
        private ServiceInstaller workflowInstaller;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.workflowProcessInstaller = new ServiceProcessInstaller();
            this.workflowInstaller = new ServiceInstaller();

            // 
            // workflowProcessInstaller
            // 
            this.workflowProcessInstaller.Account = ServiceAccount.LocalService;
            this.workflowProcessInstaller.Password = null;
            this.workflowProcessInstaller.Username = null;

            // 
            // workflowInstaller
            // 
            this.workflowInstaller.ServiceName = "JalnoVel.WorkflowService";

            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] { this.workflowProcessInstaller, this.workflowInstaller });
        }

        #endregion
    }
}
