using System;
using System.Windows;
using System.Windows.Controls;


using JalnoVel.ManagementConsole.DataSource;
using JalnoVel.ManagementConsole.DbModels;

namespace JalnoVel.ManagementConsole
{
    /// <summary>
    /// Interaction logic for MessageTypeDialogWindow.xaml
    /// </summary>
    public partial class MessageTypeDialogWindow : Window
    {
        private string _connectionString;
        private IDataSource _dataSource;

        /// <summary>
        /// Loads the application domain list from the database in the constructor, so a connection
        /// failure surfaces when the dialog is created.
        /// </summary>
        public MessageTypeDialogWindow(string connectionString)
        {
            InitializeComponent();

            _connectionString = connectionString;
            _dataSource = new MySqlDataSource();

            InitAppDomains();
        }

        private void InitAppDomains()
        {
            // Each combo item shows the domain name and keeps the whole domain object in Tag for
            // the AppDomain getter.
            var allAppDomains = _dataSource.GetApplicationDomains(_connectionString);
            foreach (var appDomain in allAppDomains)
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = ((ApplicationDomain)appDomain).Name;
                item.Tag = appDomain;
                this.listAppDomain.Items.Add(item);
            }
        }

        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            this.txtMT.SelectAll();
            this.txtMT.Focus();
        }

        /// <summary>
        /// Null when nothing is selected, which the Ok button does not prevent.
        /// </summary>
        public ApplicationDomain AppDomain
        {
            get
            {
                if (this.listAppDomain.SelectedItem != null)
                {
                    return (this.listAppDomain.SelectedItem as ComboBoxItem).Tag as ApplicationDomain;
                }
                return null;
            }
        }
        public string MessageTypeName { get { return this.txtMT.Text; } }

        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
