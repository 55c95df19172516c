/*
 * Settings dialog whose controls bind to a ConfigurationVM built from the given Settings; OK
 * copies the edits back into that object and reports success, while Cancel closes without copying
 * anything.
 */
using System.Windows;
using System.Windows.Controls;

namespace Usbdrv
{
    /// <summary>
    /// Interaction logic for Configuration.xaml
    /// </summary>
    public partial class Configuration : Window
    {
        ConfigurationVM vm;

        public Configuration(Settings settings)
        {
            InitializeComponent();

            DataContext = vm = new ConfigurationVM(settings);
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            vm.SaveChanges();

            // DialogResult may be set only on a window opened with ShowDialog, and true makes
            // ShowDialog return true.
            this.DialogResult = true;
            this.Close();
        }
    }
}
