using System.Windows;

namespace JalnoVel.ManagementConsole
{
    /// <summary>
    /// Interaction logic for TaskDialogWindow.xaml
    /// </summary>
    public partial class TaskDialogWindow : Window
    {
        public TaskDialogWindow()
        {
            InitializeComponent();
        }

        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }


        /// <summary>
        /// Focus starts on the assembly name, the first field.
        /// </summary>
        private void Window_ContentRendered(object sender, System.EventArgs e)
        {
            this.txtAssemblyName.SelectAll();
            this.txtAssemblyName.Focus();
        }

        public string AssemblyName { get { return this.txtAssemblyName.Text; } }
        public string ClassName { get { return this.txtClassName.Text; } }
        public string AssemblyVersion { get { return this.txtAssemblyVersion.Text; } }
        /// <summary>
        /// Raw text; whether it is valid JSON is not checked here.
        /// </summary>
        public string TaskProperties { get { return this.txtTaskProperties.Text; } }
    }
}
