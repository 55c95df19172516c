/*
 * Shows an about window whose bindings read details of the entry assembly plus the license text
 * from resources. It closes on the button click and opens any clicked hyperlink in an external
 * process.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Usbdrv
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();

            // Initialize DataContext
            var assemblyInfo = new AssemblyInfo(System.Reflection.Assembly.GetEntryAssembly())
            {
                License = Properties.Resources.License
            };

            DataContext = assemblyInfo;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marks the navigation as handled so WPF does no further navigation processing for
            // this hyperlink.
            e.Handled = true;
        }
    }
}
