using System.Windows;
using System.Windows.Controls;


using JalnoVel.ManagementConsole.DataSource;
using JalnoVel.ManagementConsole.DbModels;

namespace JalnoVel.ManagementConsole
{
    /// <summary>
    /// Interaction logic for ListenerDialogWindow.xaml
    /// </summary>
    public partial class ListenerDialogWindow : Window
    {
        private string _connectionString;
        private IDataSource _dataSource;

        public ListenerDialogWindow(string connectionString)
        {
            InitializeComponent();

            _connectionString = connectionString;
            _dataSource = new MySqlDataSource();

            InitData();
        }

        /// <summary>
        /// Fills both lists from the database during construction; each item keeps its model object
        /// in Tag so the selection getters can return it.
        /// </summary>
        private void InitData()
        {
            var messageTypes = _dataSource.GetMessageTypes(_connectionString);
            foreach(var messageType in messageTypes)
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = ((MessageType)messageType).Name;
                item.Tag = messageType;
                this.listMT.Items.Add(item);
            }


            // Task here is the database model from DbModels, not the workflow Task class.
            var tasks = _dataSource.GetTasks(_connectionString);
            foreach (var task in tasks)
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = ((Task)task).Name;
                item.Tag = task;
                this.listTask.Items.Add(item);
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
        /// Null when no message type is chosen; Ok can still be pressed with an empty selection, so
        /// callers must check.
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
        /// Null when no task is chosen.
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
    }
}
