/*
 * Lets a user pick a message type, a task and a subscriber for a subscription and type a condition
 * expression. The constructor loads each list once from the data source. Each combo item shows the
 * record's Name and keeps the record itself in Tag. After OK sets DialogResult, the caller reads
 * the choices back through the public properties, which return null for any list left unselected.
 */
using JalnoVel.ManagementConsole.DataSource;
using JalnoVel.ManagementConsole.DbModels;
using System.Windows;
using System.Windows.Controls;

namespace JalnoVel.ManagementConsole
{
    /// <summary>
    /// Interaction logic for SubscriptionDialogWindow.xaml
    /// </summary>
    public partial class SubscriptionDialogWindow : Window
    {
        private string _connectionString;
        private IDataSource _dataSource;

        public SubscriptionDialogWindow(string connectionString)
        {
            // InitializeComponent must run first, because InitData fills combo boxes that it
            // creates.
            InitializeComponent();
            _connectionString = connectionString;
            _dataSource = new MySqlDataSource();
            InitData();
        }

        private void InitData()
        {
            // All three queries use the connection string held by the dialog, so every list is
            // read from the same source.
            foreach (MessageType elem in _dataSource.GetMessageTypes(_connectionString))
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = elem.Name;
                item.Tag = elem;
                listMT.Items.Add(item);
            }

            foreach (Task elem in _dataSource.GetTasks(_connectionString))
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = elem.Name;
                item.Tag = elem;
                listTask.Items.Add(item);
            }

            foreach (Subscriber elem in _dataSource.GetSubscribers(_connectionString))
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = elem.Name;
                item.Tag = elem;
                listSubscriber.Items.Add(item);
            }
        }

        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true; the caller reads the properties afterwards.
            this.DialogResult = true;
        }

        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            listMT.Focus();
        }

        /// <summary>
        /// Returns the MessageType object kept in the selected item's Tag, not its displayed name.
        /// </summary>
        public MessageType MessageType
        {
            get
            {
                if (listMT.SelectedItem != null)
                    return (listMT.SelectedItem as ComboBoxItem).Tag as MessageType;
                else
                    return null;
            }
        }

        public Task Task
        {
            get
            {
                if (listTask.SelectedItem != null)
                    return (listTask.SelectedItem as ComboBoxItem).Tag as Task;
                else
                    return null;
            }
        }

        public Subscriber Subscriber
        {
            get
            {
                if (listSubscriber.SelectedItem != null)
                    return (listSubscriber.SelectedItem as ComboBoxItem).Tag as Subscriber;
                else
                    return null;
            }
        }

        public string ConditionExpression
        {
            get
            {
                // The text is returned as typed, with no checks; an empty box gives an empty
                // string.
                return txtExpr.Text;
            }
        }
    }
}
