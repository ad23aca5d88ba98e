using System.Windows;

namespace Glissando
{
    /// <summary>
    /// Edits the MainViewModel, its DataContext, by binding. Cancel and Esc close it with false.
    /// </summary>
    public partial class SettingsDialog : Window
    {
        public SettingsDialog()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
