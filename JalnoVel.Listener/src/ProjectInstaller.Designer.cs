namespace JalnoVel.Listener
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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
            this.ListenerProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.ListenerInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // ListenerProcessInstaller
            // 
            this.ListenerProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalService;
            this.ListenerProcessInstaller.Password = null;
            this.ListenerProcessInstaller.Username = null;
            // 
            // ListenerInstaller
            // 
            this.ListenerInstaller.ServiceName = "JalnoVel.ListenerService";
            this.ListenerInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.ListenerInstaller_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.ListenerProcessInstaller,
            this.ListenerInstaller});

        }

        #endregion

        private System.ServiceProcess.ServiceProcessInstaller ListenerProcessInstaller;
        private System.ServiceProcess.ServiceInstaller ListenerInstaller;
    }
}
