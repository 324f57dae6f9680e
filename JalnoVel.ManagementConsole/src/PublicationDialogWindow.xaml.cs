using System.Windows;
using System.Windows.Controls;


using JalnoVel.ManagementConsole.DataSource;
using JalnoVel.ManagementConsole.DbModels;

namespace JalnoVel.ManagementConsole
{
    /// <summary>
    /// Interaction logic for PublicationDialogWindow.xaml
    /// </summary>
    public partial class PublicationDialogWindow : Window
    {
        private string _connectionString;
        private IDataSource _dataSource;

        public PublicationDialogWindow(string connectionString)
        {
            InitializeComponent();
            
            _connectionString = connectionString;
            _dataSource = new MySqlDataSource();

            InitData();
        }

        /// <summary>
        /// Loads message types, tasks and publishers in that order during construction; each combo
        /// item carries its model object in Tag.
        /// </summary>
        private void InitData()
        {
            var messageTypes = _dataSource.GetMessageTypes(_connectionString);
            foreach (var messageType in messageTypes)
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = ((MessageType)messageType).Name;
                item.Tag = messageType;
                this.listMT.Items.Add(item);
            }


            var tasks = _dataSource.GetTasks(_connectionString);
            foreach (var task in tasks)
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = ((Task)task).Name;
                item.Tag = task;
                this.listTask.Items.Add(item);
            }

            var publishers = _dataSource.GetPublishers(_connectionString);
            foreach (var publisher in publishers)
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = ((Publisher)publisher).Name;
                item.Tag = publisher;
                this.listPublisher.Items.Add(item);
            }
        }

        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            this.listMT.Focus();
        }

        /// <summary>
        /// Null when nothing is selected; Ok does not require a selection.
        /// </summary>
        public MessageType MessageType
        {
            get
            {
                if (this.listMT.SelectedItem != null)
                {
                    return (this.listMT.SelectedItem as ComboBoxItem).Tag as MessageType;
                }
                return null;
            }
        }
        /// <summary>
        /// Null when no task is selected; the Ok button does not enforce a choice.
        /// </summary>
        public Task Task
        {
            get
            {
                if (this.listTask.SelectedItem != null)
                {
                    return (this.listTask.SelectedItem as ComboBoxItem).Tag as Task;
                }
                return null;
            }
        }
        /// <summary>
        /// Null when no publisher is selected; callers must handle any combination of missing
        /// selections.
        /// </summary>
        public Publisher Publisher
        {
            get
            {
                if (this.listPublisher.SelectedItem != null)
                {
                    return (this.listPublisher.SelectedItem as ComboBoxItem).Tag as Publisher;
                }
                return null;
            }
        }
    }
}
