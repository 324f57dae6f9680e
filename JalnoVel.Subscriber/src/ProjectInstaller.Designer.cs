namespace JalnoVel.Subscriber
{
    partial class ProjectInstaller
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.ServiceProcess.ServiceProcessInstaller SubscriberProcessInstaller;
        private System.ServiceProcess.ServiceInstaller SubscriberInstaller;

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
            this.SubscriberProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.SubscriberInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // SubscriberProcessInstaller
            // 
            this.SubscriberProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalService;
            this.SubscriberProcessInstaller.Password = null;
            this.SubscriberProcessInstaller.Username = null;
            // 
            // SubscriberInstaller
            // 
            this.SubscriberInstaller.ServiceName = "JalnoVel.SubscriberService";
            this.SubscriberInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.SubscriberInstaller_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.SubscriberProcessInstaller,
            this.SubscriberInstaller});

        }

        #endregion
    }
}
