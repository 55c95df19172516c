/*
 * Groups the enums shared by the messages: reader kinds, message types and error codes.
 */
namespace Usbdrv
{
    public class Json
    {
        public Json()
        {
        }

        /// <summary>
        /// If used reader is available by USB or Bluetooth.
        /// </summary>
        public enum ReaderType
        {
            /// <summary>
            /// None is 0, so a ReaderType left unset reads as None.
            /// </summary>
            None,

            Bio,
            Card,
            Ble
        }

        /// <summary>
        /// Supported messages.
        /// </summary>
        public enum MessageType
        {
            /// <summary>
            /// Members take implicit values from 0 in declaration order, so inserting or reordering
            /// members changes the number of every later member wherever these enums appear as
            /// integers.
            /// </summary>
            InitReq,
            InitRes,
            LiveImg,
            Begin,
            End,
            Cancel,
            GetCredentialsReq,
            GetCredentialsRes,
            InvalidPin,
            GetCardKeyReq,
            GetCardKeyRes
        }

        /// <summary>
        /// Supported errors.
        /// </summary>
        public enum Error
        {
            /// <summary>
            /// NoError is 0, the value of an error code that was never assigned, as in the negative
            /// replies before a code is set.
            /// </summary>
            NoError,
            NoDevice,
            ConnectionFailed,
            SetTagTypesError,
            SearchTagError,
            TDXError,
            AlreadyConnected,
            PACBitsError,
            GetVersionError,
            DriverVersionError,
            ProtocolVersionError,
            DriverClosed,
            TimeoutError,
            TooManyBytes16Error,
            SetParametersError,
            GPIOConfigureOutputsError,
            GPIOSetBitsError,
            UnsupportedCardError,
            BluetoothComunicationError,
            BluetoothUpgradeFirmwareFailed,
            BioEnrollError,
            BioEnrollCancel,
            InvalidRequestState,
            InvalidRequestData,
            CardReaderUpgradeFirmwareFailed

        }
    }
}
