using System.Windows;

namespace JalnoVel.ManagementConsole
{
    /// <summary>
    /// Interaction logic for RestartWFDialogWindow.xaml
    /// </summary>
    public partial class RestartWFDialogWindow : Window
    {

        public RestartWFDialogWindow(string text)
        {
            InitializeComponent();
            this.txtTaskProperties.Text = text;
        }

        /// <summary>
        /// The null check is needed because Checked can fire while the XAML is still loading,
        /// before the text box field is assigned.
        /// </summary>
        private void checkBox_Checked(object sender, RoutedEventArgs e)
        {
            if (this.txtTaskProperties != null)
            {
                this.txtTaskProperties.IsEnabled = false;
            }
        }

        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            this.checkBox.Focus();
        }

        /// <summary>
        /// The text is returned even when UseOld is true; the caller decides which one applies.
        /// </summary>
        public string JSONBody
        {
            get { return this.txtTaskProperties.Text; }
        }

        /// <summary>
        /// The cast assumes IsChecked is never null, as the checkbox is two-state.
        /// </summary>
        public bool UseOld
        {
            get { return (bool)this.checkBox.IsChecked; }
        }

        private void checkBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (this.txtTaskProperties != null)
            {
                this.txtTaskProperties.IsEnabled = true;
            }
        }
    }
}
