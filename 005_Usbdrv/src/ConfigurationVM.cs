/*
 * Holds editable copies of the reader and startup settings for the configuration dialog, plus
 * lists of the attached fingerprint, card and Bluetooth readers. The constructor fills each list
 * from its factory and copies values out of Settings, so edits touch only these fields until
 * SaveChanges writes them back into that same object. Each setter raises PropertyChanged only on a
 * real change. The three refresh commands re-query a factory, rebuild the list in place and
 * reselect the device name stored in Settings if it is found again.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Usbdrv.ViewModels.Readers.Card;

namespace Usbdrv
{
    public class ConfigurationVM : ViewModelBase
    {
        /// <summary>
        /// The caller's own Settings instance; SaveChanges writes into it directly, so the caller
        /// sees the changes without any return value.
        /// </summary>
        private Settings _settings;

        // Bio reader
        private int _bioReaderThreshold;
        private string _bioReader;

        // Card reader
        private string _cardReader;
        /// <summary>
        /// These true defaults are replaced by the Settings values in the constructor.
        /// </summary>
        private bool _cardReaderIClassSESupport = true;
        private bool _cardReaderCardType125kHz = true;
        private bool _cardReaderCardType13MHz = true;

        // Ble reader
        private string _bleReader;

        private bool _runOnStartup = true;

        // Lists
        private ObservableCollection<string> _cardReaders;
        /// <summary>
        /// The list objects are created once and afterwards only cleared and refilled, so bindings
        /// keep the same collection instance.
        /// </summary>
        private ObservableCollection<string> _bleReaders;
        private ObservableCollection<string> _bioReaders;

        // Commands
        private RelayCommand _cardReaderRefreshCmd;
        private RelayCommand _bleReaderRefreshCmd;
        private RelayCommand _bioReaderRefreshCmd;

        public ConfigurationVM(Settings settings)
        {
            // Bio readers
            var bioReaders = BioReaderFactory.GetDevices();
            // The bio factory returns null when no reader answers; an empty list replaces it so
            // the bound list is never null.
            if (bioReaders != null)
            {
                _bioReaders = new ObservableCollection<string>(bioReaders);
            }
            else
            {
                _bioReaders = new ObservableCollection<string>();
            }

            // Card readers
            var cardReaders = CardReaderFactory.GetDevices();
            // Only each device's Name is kept; the selection is stored and saved as this string.
            if (cardReaders != null)
            {
                _cardReaders = new ObservableCollection<string>(cardReaders.Select(x => x.Name));
            }
            else
            {
                _cardReaders = new ObservableCollection<string>();
            }

            // Ble readers
            var bleReaders = BluetoothReaderFactory.GetDevices();
            // Bluetooth devices are likewise reduced to their Name.
            if (bleReaders != null)
            {
                _bleReaders = new ObservableCollection<string>(bleReaders.Select(x => x.Name));
            }
            else
            {
                _bleReaders = new ObservableCollection<string>();
            }

            // Values are copied after the lists are built; a saved name need not appear in its
            // list, for example when that reader is unplugged.
            _settings = settings;
            _bioReader = _settings.BioReaderSettings.DeviceName;
            _bioReaderThreshold = _settings.BioReaderSettings.QualityThreshold;

            _cardReader = _settings.CardReaderSettings.DeviceName;
            _cardReaderIClassSESupport = _settings.CardReaderSettings.IClassSESupport;
            _cardReaderCardType125kHz = _settings.CardReaderSettings.CardType125kHz;
            _cardReaderCardType13MHz = _settings.CardReaderSettings.CardType13MHz;

            _bleReader = _settings.BluetoothReaderSettings.DeviceName;


            // Each command runs one refresh method against the lists built above; the command
            // parameter is ignored.
            _bioReaderRefreshCmd = new RelayCommand(p =>
            {
                BioReaderRefresh();
            });
            _cardReaderRefreshCmd = new RelayCommand(p =>
            {
                CardReaderRefresh();
            });
            _bleReaderRefreshCmd = new RelayCommand(p =>
            {
                BleReaderRefresh();
            });

            _runOnStartup = _settings.RunOnStartup;
        }

        /// <summary>
        /// Clears first, so a null result from the factory leaves the list empty. The name saved in
        /// Settings, not the unsaved current choice, is reselected when it appears again; otherwise
        /// CardReader keeps its previous value.
        /// </summary>
        private void CardReaderRefresh()
        {
            _cardReaders.Clear();

            var cardReaders = CardReaderFactory.GetDevices();

            if (cardReaders != null)
            {
                cardReaders.Select(x => x.Name).ToList().ForEach(device => _cardReaders.Add(device));

                if (_cardReaders.Contains(_settings.CardReaderSettings.DeviceName))
                    CardReader = _settings.CardReaderSettings.DeviceName;
            }
        }

        /// <summary>
        /// Same pattern for fingerprint readers; because BioReaderFactory returns null when nothing
        /// is found, the list ends up empty after Clear.
        /// </summary>
        private void BioReaderRefresh()
        {
            _bioReaders.Clear();

            var bioReaders = BioReaderFactory.GetDevices();

            if (bioReaders != null)
            {
                bioReaders.ToList().ForEach(device => _bioReaders.Add(device));

                if (_bioReaders.Contains(_settings.BioReaderSettings.DeviceName))
                    BioReader = _settings.BioReaderSettings.DeviceName;
            }
        }

        /// <summary>
        /// Same pattern for Bluetooth readers, reselecting the saved BluetoothReaderSettings name
        /// when found.
        /// </summary>
        private void BleReaderRefresh()
        {
            _bleReaders.Clear();

            var bleReaders = BluetoothReaderFactory.GetDevices();

            if (bleReaders != null)
            {
                bleReaders.Select(x => x.Name).ToList().ForEach(device => _bleReaders.Add(device));

                if (_bleReaders.Contains(_settings.BluetoothReaderSettings.DeviceName))
                    BleReader = _settings.BluetoothReaderSettings.DeviceName;
            }
        }

        /// <summary>
        /// Copies each edited field into the shared Settings object; equal values are skipped,
        /// which leaves the same end state as plain assignment. Strings compare by value, so a name
        /// that was retyped unchanged counts as equal. Nothing here writes the settings to storage.
        /// </summary>
        public void SaveChanges()
        {
            //  Settings changed
            if (_settings.BioReaderSettings.DeviceName != _bioReader)
            {
                _settings.BioReaderSettings.DeviceName = _bioReader;
            }

            if (_settings.BioReaderSettings.QualityThreshold != _bioReaderThreshold)
            {
                _settings.BioReaderSettings.QualityThreshold = _bioReaderThreshold;
            }

            if (_settings.CardReaderSettings.DeviceName != _cardReader)
            {
                _settings.CardReaderSettings.DeviceName = _cardReader;
            }

            if (_settings.CardReaderSettings.IClassSESupport != _cardReaderIClassSESupport)
            {
                _settings.CardReaderSettings.IClassSESupport = _cardReaderIClassSESupport;
            }

            if (_settings.CardReaderSettings.CardType125kHz != _cardReaderCardType125kHz)
            {
                _settings.CardReaderSettings.CardType125kHz = _cardReaderCardType125kHz;
            }

            if (_settings.CardReaderSettings.CardType13MHz != _cardReaderCardType13MHz)
            {
                _settings.CardReaderSettings.CardType13MHz = _cardReaderCardType13MHz;
            }

            if (_settings.BluetoothReaderSettings.DeviceName != _bleReader)
            {
                _settings.BluetoothReaderSettings.DeviceName = _bleReader;
            }

            if (_settings.RunOnStartup != _runOnStartup)
            {
                _settings.RunOnStartup = _runOnStartup;
            }
        }

        /// <summary>
        /// Like every setter here, it assigns and notifies only on a change; setting 60 when the
        /// value is already 60 raises no PropertyChanged.
        /// </summary>
        public int BioReaderThreshold
        {
            get { return _bioReaderThreshold; }
            set
            {
                if (value != _bioReaderThreshold)
                {
                    _bioReaderThreshold = value;
                    OnPropertyChanged(nameof(BioReaderThreshold));
                }
            }
        }

        public string BioReader
        {
            get { return _bioReader; }
            set
            {
                if (value != _bioReader)
                {
                    _bioReader = value;
                    OnPropertyChanged(nameof(BioReader));
                }
            }
        }

        public string CardReader
        {
            get { return _cardReader; }
            set
            {
                if (value != _cardReader)
                {
                    _cardReader = value;
                    OnPropertyChanged(nameof(CardReader));
                }
            }
        }

        public string BleReader
        {
            get { return _bleReader;}
            set
            {
                if (value != _bleReader)
                {
                    _bleReader = value;
                    OnPropertyChanged(nameof(BleReader));
                }
            }
        }

        public bool CardReaderIClassSESupport
        {
            get { return _cardReaderIClassSESupport; }
            set
            {
                if (value != _cardReaderIClassSESupport)
                {
                    _cardReaderIClassSESupport = value;
                    OnPropertyChanged(nameof(CardReaderIClassSESupport));
                }
            }
        }

        public bool CardReaderCardType125kHz
        {
            get { return _cardReaderCardType125kHz; }
            set
            {
                if (value != _cardReaderCardType125kHz)
                {
                    _cardReaderCardType125kHz = value;
                    OnPropertyChanged(nameof(CardReaderCardType125kHz));
                }
            }
        }

        public bool CardReaderCardType13MHz
        {
            get { return _cardReaderCardType13MHz; }
            set
            {
                if (value != _cardReaderCardType13MHz)
                {
                    _cardReaderCardType13MHz = value;
                    OnPropertyChanged(nameof(CardReaderCardType13MHz));
                }
            }
        }

        public bool RunOnStartup
        {
            get { return _runOnStartup; }
            set
            {
                if (value != _runOnStartup)
                {
                    _runOnStartup = value;
                    OnPropertyChanged(nameof(RunOnStartup));
                }
            }
        }

        /// <summary>
        /// No setter: the refresh methods change the contents in place, so the bound instance stays
        /// the same.
        /// </summary>
        public ObservableCollection<string> CardReaders
        {
            get { return _cardReaders; }
        }

        public ObservableCollection<string> BleReaders
        {
            get { return _bleReaders; }
        }

        public ObservableCollection<string> BioReaders
        {
            get { return _bioReaders; }
        }

        public RelayCommand CardReaderRefreshCmd
        {
            get { return _cardReaderRefreshCmd; }
        }
        public RelayCommand BleReaderRefreshCmd => _bleReaderRefreshCmd;

        public RelayCommand BioReaderRefreshCmd
        {
            get { return _bioReaderRefreshCmd; }
        }
    }
}
