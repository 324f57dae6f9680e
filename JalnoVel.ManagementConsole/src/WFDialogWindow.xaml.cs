/*
 * Collects an application domain, a workflow type name and a text value named BL. The constructor
 * fills the domain combo box from the data source and stores each ApplicationDomain in its item's
 * Tag. Once OK sets DialogResult, the caller reads the entries through the properties.
 */
using JalnoVel.ManagementConsole.DataSource;
using JalnoVel.ManagementConsole.DbModels;
using System.Windows;
using System.Windows.Controls;

namespace JalnoVel.ManagementConsole
{
    /// <summary>
    /// Interaction logic for WFDialogWindow.xaml
    /// </summary>
    public partial class WFDialogWindow : Window
    {
        private string _connectionString;
        private IDataSource _dataSource;

        public WFDialogWindow(string connectionString)
        {
            InitializeComponent();
            _connectionString = connectionString;
            _dataSource = new MySqlDataSource();
            InitAppDomains();
        }

        private void InitAppDomains()
        {
            foreach (ApplicationDomain elem in _dataSource.GetApplicationDomains(_connectionString))
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = elem.Name;
                item.Tag = elem;
                this.listAppDomain.Items.Add(item);
            }
        }

        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            // Selecting all the text before focusing means typing replaces any prefilled workflow
            // name straight away.
            txtWF.SelectAll();
            txtWF.Focus();
        }

        public ApplicationDomain AppDomain
        {
            get
            {
                // Because of the as cast, a selection that is not a ComboBoxItem also returns null
                // rather than throwing.
                if ((this.listAppDomain.SelectedItem as ComboBoxItem) != null)
                    return (this.listAppDomain.SelectedItem as ComboBoxItem).Tag as ApplicationDomain;
                else
                    return null;                
            }
        }

        public string WFTypeName
        {
            get
            {
                return this.txtWF.Text;
            }
        }

        public string BL
        {
            get
            {
                return txtBL.Text;
            }
        }

        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            // Closing with a true result tells the caller the values are ready to be read.
            this.DialogResult = true;
        }

        private void treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {

        }      
    }

}
