using System.Windows;

namespace JalnoVel.ManagementConsole
{
    /// <summary>
    /// Interaction logic for IdentitySecretDialogWindow.xaml
    /// </summary>
    public partial class IdentitySecretDialogWindow : Window
    {
        public IdentitySecretDialogWindow()
        {
            InitializeComponent();
        }

        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        /// <summary>
        /// Both values are returned exactly as typed, including empty strings.
        /// </summary>
        public string Identity { get { return this.txtIdentity.Text; } }
        public string Secret { get { return this.txtSecret.Text; } }

        /// <summary>
        /// Selecting the text first lets the user overwrite whatever is already in the field.
        /// </summary>
        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            this.txtIdentity.SelectAll();
            this.txtIdentity.Focus();
        }
    }
}
