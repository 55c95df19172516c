using System;
using System.Collections.Generic;

namespace Usbdrv
{
    [Serializable]
    public class Settings
    {
        /// <summary>
        /// Sub-settings are created here so readers such as ConfigurationVM need no null checks.
        /// RunOnStartup defaults to true.
        /// </summary>
        public Settings()
        {
            RunOnStartup = true;
            BioReaderSettings = new BioReaderSettings();
            CardReaderSettings = new ViewModels.Readers.Card.CardReaderSettings();
            BluetoothReaderSettings = new BluetoothReaderSettings();
        }

        public BioReaderSettings BioReaderSettings { get; set; }
        public ViewModels.Readers.Card.CardReaderSettings CardReaderSettings { get; set; }
        public BluetoothReaderSettings BluetoothReaderSettings { get; set; }
        public bool RunOnStartup { get; set; }

        /// <summary>
        /// False: the server listens on the loopback address only.
        /// </summary>
        public bool ListeningOnAnyPort { get; set; }

        /// <summary>
        /// Origins of the web pages that may connect; empty: any origin.
        /// </summary>
        public List<string> AllowedOrigins { get; set; } = new List<string>();
    }
}
