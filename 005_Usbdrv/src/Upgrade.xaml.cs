/*
 * Window bound to an UpgradeVM. The Start button disables itself and starts the upgrade. When the
 * view model raises UpgradeFinished, the window shows the message as information or error and then
 * closes.
 */
using System.Windows;
using Usbdrv.ViewModels;

namespace Usbdrv
{
    /// <summary>
    /// Interaction logic for Upgrade.xaml: starts the upgrade and closes when it has finished.
    /// </summary>
    public partial class Upgrade : Window
    {
        UpgradeVM vm;

        public Upgrade(UpgradeVM upgradeVM)
        {
            InitializeComponent();

            DataContext = vm = upgradeVM;
            vm.UpgradeFinished += Vm_UpgradeFinished;
        }

        private void btnStart_Click(object sender, RoutedEventArgs e)
        {
            btnStart.IsEnabled = false;
            vm.StartUpgrade();
        }

        private void Vm_UpgradeFinished(bool success, string message)
        {
            // The message box and Close run through the dispatcher, so the handler works whichever
            // thread raises UpgradeFinished.
            Dispatcher.Invoke(() =>
            {
                MessageBox.Show(this, message, vm.Name, MessageBoxButton.OK,
                    success ? MessageBoxImage.Information : MessageBoxImage.Error);
                Close();
            });
        }
    }
}
