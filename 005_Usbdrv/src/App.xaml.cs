/*
 * Runs the tray application. A named mutex limits it to one running instance. Startup then builds
 * the notify icon and the main view model, wires the model's info, error and upgrade events to
 * balloon tips and dialogs, and hooks up the tray configuration command. The configuration and
 * upgrade dialogs are modal and kept in fields only while open, so a second request just focuses
 * the open one. On exit the view model finishes its work, saves settings and is disposed, unless
 * startup stopped at the instance check.
 */
using System.Windows;
using System.Collections.Generic;
using Hardcodet.Wpf.TaskbarNotification;
using Usbdrv.ViewModels;
using Usbdrv.ViewModels.Readers.Bluetooth;
using Usbdrv.ViewModels.Readers.Card;

namespace Usbdrv
{
    public partial class App
    {
        #region members

        /// <summary>
        /// Main notify icon in the system tray
        /// </summary>
        TaskbarIcon _notifyIcon = null;

        /// <summary>
        /// View model bound to the notify icon
        /// </summary>
        NotifyIconVM _notifyIconVM = null;

        /// <summary>
        /// Configuration dialog
        /// </summary>
        Configuration _cfg = null;

        /// <summary>
        /// Firmware Uprade dialog
        /// </summary>
        Upgrade _upgrade = null;

        /// <summary>
        /// Main view model
        /// </summary>
        MainVM _mainVM = null;

        /// <summary>
        /// Mutex for single instance.
        /// </summary>
        System.Threading.Mutex _mutex = null;

        /// <summary>
        /// If true dispose all
        /// </summary>
        bool _dispose = true;

        #endregion

        #region Events handlers

        protected override void OnStartup(StartupEventArgs e)
        {
            // Test mutex
            bool result = false;
            // With initiallyOwned true, result comes back false when the named mutex already
            // exists, meaning another instance holds it; true means this process created and owns
            // it.
            _mutex = new System.Threading.Mutex(true, "04debabf-81ad-415b-bf17-8941e3047c5a", out result);
            if (!result)
            {
                // Nothing else is created on this path, so OnExit must skip disposal, which would
                // otherwise touch the still-null view model and icon.
                _dispose = false;

                MessageBox.Show(string.Format("{0} is already running!", "BRILEVIO® Helios IP USB Driver"), "Instance", MessageBoxButton.OK, MessageBoxImage.Hand);
                Shutdown();
                return;
            }

            base.OnStartup(e);

            // Creating main notify icon
            _notifyIcon = (TaskbarIcon)FindResource("NotifyIcon");

            // Can run before the view model exists because it only needs the notify icon.
            _mainVM_ShowInfo("Info", string.Format("{0} is running!", "BRILEVIO® Helios IP USB Driver"));

            _mainVM = new MainVM();

            // Hook events
            _mainVM.ShowInfo += _mainVM_ShowInfo;
            _mainVM.ShowError += _mainVM_ShowError;
            // All three handlers are attached before Initialize, so events raised during
            // initialization are not lost.
            _mainVM.UpgradeEvent += Upgrade;

            // Must be after MainVM properties
            _mainVM.Initialize();

            _notifyIconVM = (NotifyIconVM)_notifyIcon.DataContext;
            // CanConfig serves as the command's can-execute check, so the menu entry is disabled
            // while acquisition, card reading or Bluetooth activity is running.
            _notifyIconVM.ConfigurationCmd = new RelayCommand((p) => Config(), (p) => CanConfig());
        }

        private bool CanConfig()
        {            
            return !_mainVM.IsAcqRunning && !_mainVM.IsReadingCard && !_mainVM.IsBleActive;
        }

        private void Config()
        {
            // If cfg not created yet
            if (_cfg == null)
            {
                _cfg = new Configuration(_mainVM.Settings);
                // ShowDialog blocks until the window closes; only a true result applies the
                // settings to the view model and persists them, while a false result discards
                // them.
                if (_cfg.ShowDialog().Value == true)
                {
                    _mainVM.UpdateByConfiguration();
                    _mainVM.SaveSettings();
                }

                // Clearing the field after the modal loop ends lets the next call build a fresh
                // dialog; while one is open, the else branch only focuses it.
                _cfg = null;
            }
            else
            {
                _cfg.Focus();
            }
        }

        private void Upgrade(IUpgradeRequest request)
        {
            // Dispatcher.Invoke runs the body synchronously on the UI thread, so the event may
            // come from another thread while the window is still created on the thread that owns
            // it.
            Dispatcher.Invoke(() =>
            {

                if (_upgrade == null)
                {
                    // A card reader request gets its own view model; any other request is treated
                    // as Bluetooth and upgrades the single reader held by the main view model.
                    _upgrade = new Upgrade(request is CardReaderUpgradeRequest cardRequest
                        ? new CardReaderUpgradeVM(cardRequest)
                        : new BluetoothUpgradeVM(new List<BluetoothReader> { _mainVM.BleReader }));
                    _upgrade.ShowDialog();

                    _upgrade = null;
                }
                else
                {
                    _upgrade.Focus();
                }
            });
        }

        private void _mainVM_ShowError(string title, string message)
        {
            _notifyIcon.ShowBalloonTip(title, message, BalloonIcon.Error);
        }

        private void _mainVM_ShowInfo(string title, string message)
        {
            _notifyIcon.ShowBalloonTip(title, message, BalloonIcon.Info);
        }

        #endregion

        #region Helpers

        protected override void OnExit(ExitEventArgs e)
        {
            if (_dispose == true)
            {
                // Runs only when startup passed the instance check: work is stopped first, then
                // settings are saved, then the view model and tray icon are released.
                _mainVM.FinishAllWork();

                _mainVM.SaveSettings();
                _mainVM.Dispose();

                _notifyIcon.Dispose();
            }

            base.OnExit(e);
        }

        #endregion

        #region GUI events handlers

        private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Shutdown();
        }

        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            AboutDialog about = new AboutDialog();
            // Show is modeless, so several about windows can be open at once, unlike the
            // configuration and upgrade dialogs.
            about.Show();
        }

        #endregion



    }
}
