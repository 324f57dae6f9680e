using System.Windows;
using System.Windows.Controls;


namespace JalnoVel.ManagementConsole
{
    /// <summary>
    /// Interaction logic for ConfigurationDialogWindow.xaml
    /// </summary>
    public partial class ConfigurationDialogWindow : Window
    {
        

        public ConfigurationDialogWindow()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Setting DialogResult closes the modal dialog and makes ShowDialog return true.
        /// </summary>
        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            this.txtServer.Focus();
        }

        public string Server { get { return this.txtServer.Text; } }
        public string Port { get { return this.txtPort.Text; } }
        public string UserID { get { return this.txtUid.Text; } }
        public string Pwd { get { return this.txtPwd.Text; } }
        public string DbName { get { return this.txtDbName.Text; } }

        /// <summary>
        /// Cancel closes the whole application rather than just this dialog, so the console cannot
        /// run without database settings.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The cast assumes IsChecked is never null, which holds while the checkbox is not
        /// three-state.
        /// </summary>
        public bool ExistingDB { get { return (bool)this.cbExisting.IsChecked; } }
    }
}
