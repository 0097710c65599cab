using System.Windows;

namespace MMM8x8
{
    /// <summary>
    /// The Info dialog: the program's name and the module's firmware version, when it was read.
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The version line. It reads "Firmwareversion unbekannt" until a version is set.
        /// </summary>
        public string ApplicationVersionString
        {
            get { return this.VersionText.Text; }
            set { this.VersionText.Text = value; }
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
