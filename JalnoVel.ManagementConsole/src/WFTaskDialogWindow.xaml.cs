/*
 * Gathers the fields of a workflow task entry: a task and an optional incoming task, plus text for
 * the identifier, properties, run condition, next, on-failure, retry and incoming task properties.
 * InitData reads the task list once and fills both combo boxes from it. OK sets DialogResult so
 * the caller can read each value through the properties. The text properties return box contents
 * unparsed, so Retry is a string even when it holds a number.
 */
using JalnoVel.ManagementConsole.DataSource;
using JalnoVel.ManagementConsole.DbModels;
using System.Windows;
using System.Windows.Controls;

namespace JalnoVel.ManagementConsole
{
    /// <summary>
    /// Interaction logic for WFTaskDialogWindow.xaml
    /// </summary>
    public partial class WFTaskDialogWindow : Window
    {
        private string _connectionString;
        private IDataSource _dataSource;

        public WFTaskDialogWindow(string connectionString)
        {
            InitializeComponent();
            _connectionString = connectionString;
            _dataSource = new MySqlDataSource();
            InitData();
        }

        private void InitData()
        {
            // Both lists share the same Task records. Each list still gets its own ComboBoxItem,
            // because a WPF element can sit in only one items control at a time.
            foreach (Task elem in _dataSource.GetTasks(_connectionString))
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = elem.Name;
                item.Tag = elem;
                listTask.Items.Add(item);

                ComboBoxItem incomingTaskItem = new ComboBoxItem();
                incomingTaskItem.Content = elem.Name;
                incomingTaskItem.Tag = elem;
                listIncomingTask.Items.Add(incomingTaskItem);
            }
            // Preselecting the first task means Task is non-null after OK whenever any tasks were
            // loaded. The incoming task has no default, so IncomingTask may be null.
            listTask.SelectedIndex = 0;
        }

        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            // Focus starts on the identifier, since the task list already has a default selection.
            txtIdentifier.Focus();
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

        public Task IncomingTask
        {
            get
            {
                // Null here means no incoming task was chosen, which the dialog allows.
                if (listIncomingTask.SelectedItem != null)
                    return (listIncomingTask.SelectedItem as ComboBoxItem).Tag as Task;
                else
                    return null;
            }
        }
        public string Identifier
        {
            get
            {
                return txtIdentifier.Text;
            }
        }

        public string Properties
        {
            get
            {
                // The text is returned exactly as typed; any format it must follow is left to the
                // caller.
                return txtProperties.Text;
            }
        }

        public string RunCondition
        {
            get
            {
                return txtRunCondition.Text;
            }
        }

        public string Next
        {
            get
            {
                return txtNext.Text;
            }
        }

        public string OnFailure
        {
            get
            {
                return txtOnFailure.Text;
            }
        }

        public string Retry
        {
            get
            {
                return txtRetry.Text;
            }
        }

        public string IncomingTaskProperties
        {
            get
            {
                return txtIncomingTaskProperties.Text;
            }
        }
    }
}
