using System.Windows;

namespace JalnoVel.ManagementConsole
{
    /// <summary>
    /// Interaction logic for ServiceDialogWindow.xaml
    /// </summary>
    public partial class ServiceDialogWindow : Window
    {
        /// <summary>
        /// The label replaces the placeholder question text, so one dialog serves any single-value
        /// prompt.
        /// </summary>
        public ServiceDialogWindow(string label, string defaultAnswer)
        {
            InitializeComponent();

            this.txtAnswer.Text = defaultAnswer;
            this.lblQuestion.Content = label;
        }

        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
        /// <summary>
        /// Selecting the default answer lets typing replace it immediately.
        /// </summary>
        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            this.txtAnswer.SelectAll();
            this.txtAnswer.Focus();
        }

        public string Answer { get { return this.txtAnswer.Text; } }
    }
}
