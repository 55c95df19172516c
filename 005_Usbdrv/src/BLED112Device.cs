/*
 * Drives a BGAPI BLE adapter as a GATT peripheral. It advertises, takes requests written into the
 * MTOH characteristics and answers through the HTOM characteristics. Each incoming attribute write
 * goes into the shared GattDb and arms a 50 ms polling timer. Once the collected data stops
 * growing, ProcessMessage parses it with HIPMessageParser, builds a TLV response, and gives
 * CreateResponse WriteGattData to send it. _bledState (Idle, Advertising, Connected) follows the
 * connection events, and _isCommSecured switches parsing and replies to the AES session after a
 * successful StartSecureReq. StartPairing must supply the CredentialsStorage before info or
 * credential requests arrive.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Timers;
using BgApiDriver;

namespace Usbdrv
{
    public class BLED112Device : BgApi2N, IDevice
    {
        #region Private definitions
        /// <summary>
        /// Radio-side state, changed by StartAdvertising and StopAdvertising and by the connection
        /// status and disconnected events.
        /// </summary>
        private enum BLEDState { Idle, Advertising, Connected }
        private enum SPState { Open, Closed, Error }
        #endregion

        #region Public definitions
        /// <summary>
        /// Notifications sent through EventOccured: Error after a failed request or write, PinError
        /// on a wrong PIN, and Close after credentials were handed out.
        /// </summary>
        public enum BledAction { Error, PinError, Close }
        #endregion

        #region Events
        /// <summary>
        /// Raised from ProcessMessage, which runs on the timer's pool thread rather than the
        /// caller's thread.
        /// </summary>
        public event Action<BledAction> EventOccured;
        #endregion

        #region Private consts
        /// <summary>
        /// BluetoothReader.CheckFirmware compares this with the text read from the APP_VERSION
        /// attribute.
        /// </summary>
        public const string FirmwareVersion = "1";
        /// <summary>
        /// Sent as the name in the scan response and as the Name entry in GetInfoRsp.
        /// </summary>
        private const string AdvertiseName = "BRILEVIO(R) Helios IP USB Driver";
        #endregion

        #region Private members
        private string _name;
        private string _port;
        private BLEDState _bledState;
        private SPState _spState = SPState.Closed;
        private bool _isCommSecured;

        private HIPMessageParser _parser;
        private Crypto _crypto;
        /// <summary>
        /// Two bytes taken from the clock when the object is built and never reassigned. They are
        /// advertised in payload bytes 27 and 28 and reported as Counter in GetInfoRsp.
        /// </summary>
        private byte[] _configCounter;
        /// <summary>
        /// Set by StartPairing and read when answering GetInfoReq and GetCredentialsReq.
        /// </summary>
        private CredentialsStorage _credStorage;
        /// <summary>
        /// While true, a disconnect restarts advertising instead of closing the port.
        /// </summary>
        private bool _pairingMode;

        private System.Timers.Timer _downloadTimer;
        /// <summary>
        /// MTOH_DATA count seen at the previous timer tick; reset to 0 between requests.
        /// </summary>
        private int lastCnt = 0;
        #endregion

        #region Constructor

        /// <summary>
        /// GattDb comes from the base class, so the parser and the event handlers work on the same
        /// buffers.
        /// </summary>
        public BLED112Device(string name, string port) : base(port)
        {
            _name = name;
            _port = port;
            _parser = new HIPMessageParser(GattDb);
            _crypto = new Crypto();
            // Casting Ticks to ushort keeps only its low 16 bits; for example, ticks ending in
            // 0x1234 give 0x1234, stored by BitConverter in machine byte order.
            _configCounter = BitConverter.GetBytes((ushort)DateTime.Now.Ticks);

            // Ticks every 50 ms, and AutoReset keeps it ticking until the handler stops it.
            _downloadTimer = new System.Timers.Timer(50);
            _downloadTimer.AutoReset = true;
            _downloadTimer.Elapsed += _downloadTimer_Elapsed;
        }

        /// <summary>
        /// Runs on a pool thread. A request counts as complete once MTOH_DATA has not grown between
        /// two ticks. Example: a count of 40 is stored at one tick; if it is still 40 at the next
        /// tick, 50 ms later, the timer stops and the message is processed.
        /// </summary>
        private void _downloadTimer_Elapsed(object sender, ElapsedEventArgs e)
        {   
            // Waits while the incoming request still grows.
            if (GattDb.MTOH_DATA.Count != lastCnt)
            { 
                lastCnt = GattDb.MTOH_DATA.Count; 
                return; 
            }

            _downloadTimer.Stop();

            // Reset so the next request starts comparing from zero.
            lastCnt = 0;

            ProcessMessage();
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Opens the port every time, then acts on the state. Idle configures and starts
        /// advertising, Advertising stops and then restarts it, and Connected returns false. Any
        /// BGAPI call with a nonzero result returns false at once and leaves the state unchanged.
        /// </summary>
        public bool StartAdvertising()
        {
            Open();

            if (_bledState == BLEDState.Idle)
            {
                // Advertising payload; its last two bytes are overwritten with the config counter
                // below.
                byte[] advData = {0x02, 0x01, 0x06, 0x11, 0x07, 0xb4, 0xe5, 0x6d, 0xd0, 0xf7, 0xcb, 0x3f,
                                           0xbf, 0xba, 0x41, 0x15, 0xb8, 0x25, 0x80, 0x4e, 0xa5, 0x07, 0xff, 0xff,
                                           0xff, 0x0B, 0x08, 0x00, 0x00};
                // Counter bytes go in the reverse of BitConverter order: element 1 at index 27,
                // element 0 at index 28.
                advData[27] = this._configCounter[1];
                advData[28] = this._configCounter[0];

                // Built as the byte 0x09 followed by the ASCII name, then prefixed with the
                // combined length of those two parts. For a 10-character name that gives 11, 0x09,
                // then the 10 name bytes.
                List<byte> advNameBytes = new List<byte>(2 + AdvertiseName.Length) { 0x09 };
                advNameBytes.AddRange(Encoding.ASCII.GetBytes(AdvertiseName));
                advNameBytes.Insert(0, (byte)advNameBytes.Count);

                BgApiEventResponse response = ble_cmd_gap_set_adv_parameters(0xa0, 0xa0, 0x07);
                if (response.result != 0)
                    return false;

                // A first argument of 0 sets the advertising packet and 1 sets the scan response.
                response = ble_cmd_gap_set_adv_data(0, advData);
                if (response.result != 0)
                    return false;

                response = ble_cmd_gap_set_adv_data(1, advNameBytes.ToArray());
                if (response.result != 0)
                    return false;

                // gap_user_data makes the adapter advertise the data set above.
                response = ble_cmd_gap_set_mode((byte)GapDiscoverableMode.gap_user_data, (byte)GapConnectableMode.gap_undirected_connectable);
                if (response.result != 0)
                    return false;

                // The state changes only after every command has succeeded.
                _bledState = BLEDState.Advertising;
            }
            else if (_bledState == BLEDState.Advertising)
            {
                if (!StopAdvertising())
                    return false;

                // After a successful stop the state is Idle, so this recursive call runs the setup
                // branch once.
                return StartAdvertising();
            }
            else
                return false;
            return true;
        }

        /// <summary>
        /// Also opens the port. When not advertising, it returns true without sending anything.
        /// </summary>
        public bool StopAdvertising()
        {
            Open();

            if (_bledState == BLEDState.Advertising)
            {
                var response = ble_cmd_gap_set_mode((byte)GapDiscoverableMode.gap_non_discoverable, (byte)GapConnectableMode.gap_non_connectable);
                if (response.result != 0)
                    return false;

                _bledState = BLEDState.Idle;
            }

            return true;
        }

        /// <summary>
        /// Reset argument 0 is a normal reboot, whereas SetDFUMode passes 1.
        /// </summary>
        public void Restart()
        {
            base.Open();
            ble_cmd_system_reset(0);
            _spState = SPState.Closed;
        }

        public void Open()
        {
            base.Open();
            _spState = SPState.Open;
        }

        /// <summary>
        /// Closes only while advertising. The flag is cleared afterwards, so an active connection
        /// keeps running and ends in Close when it disconnects.
        /// </summary>
        public void CancelPairing()
        {
            if (_bledState == BLEDState.Advertising)
                Close();
            _pairingMode = false;
        }

        /// <summary>
        /// Advertising is stopped while the port is still usable; base.Close runs last.
        /// </summary>
        public void Close()
        {
            if (_bledState == BLEDState.Advertising)
                StopAdvertising();

            _spState = SPState.Closed;
            base.Close();
        }

        /// <summary>
        /// Sends a disconnect only when connected. The state itself is reset later by
        /// ble_evt_connection_disconnected.
        /// </summary>
        public void Disconnect()
        {
            if (_bledState == BLEDState.Connected)
                ble_cmd_connection_disconnect(Connection);
        }

        /// <summary>
        /// Same check as Disconnect, but run on a pool thread so the caller does not wait for the
        /// command.
        /// </summary>
        internal void DisconnectAsync()
        {
            ThreadPool.QueueUserWorkItem(x =>
            {
                if (_bledState == BLEDState.Connected)
                    ble_cmd_connection_disconnect(Connection);
            });
        }

        /// <summary>
        /// Only stores the credentials and the flag; advertising must be started separately.
        /// </summary>
        public void StartPairing(CredentialsStorage credStorage)
        {
            _credStorage = credStorage;
            _pairingMode = true;
        }

        /// <summary>
        /// Shows whether the serial port is open, not whether a BLE link exists.
        /// </summary>
        public bool IsActive
        {
            get { return base.IsOpen; }
        }
        #endregion

        #region Public properties
        public string Name
        {
            get { return _name; }
        }
        #endregion

        #region Private events
        /// <summary>
        /// Ignores writes unless connected. A write to MTOH_CMD is passed to GattDb with true and
        /// arms the download timer. Writes to the three data handles are passed with false and do
        /// not start it, and any other handle is ignored.
        /// </summary>
        protected override void ble_evt_attributes_value(BgApiDriver.BgApi.ble_msg_attributes_value_evt_t arg)
        {
            base.ble_evt_attributes_value(arg);

            if (_bledState != BLEDState.Connected)
                return;

            switch ((CharacteristicHandle)arg.handle)
            {
                case CharacteristicHandle.MTOH_CMD:
                    GattDb.FetchMTOHData(CharacteristicHandle.MTOH_CMD, arg.value, true);
                    // Only a stopped timer is started, so a running countdown is not disturbed.
                    if (!_downloadTimer.Enabled) _downloadTimer.Start();
                    break;
                case CharacteristicHandle.MTOH_DATA0:
                    GattDb.FetchMTOHData(CharacteristicHandle.MTOH_DATA0, arg.value, false);
                    break;
                case CharacteristicHandle.MTOH_DATA1:
                    GattDb.FetchMTOHData(CharacteristicHandle.MTOH_DATA1, arg.value, false);
                    break;
                case CharacteristicHandle.MTOH_DATA2:
                    GattDb.FetchMTOHData(CharacteristicHandle.MTOH_DATA2, arg.value, false);
                    break;
                default:
                    return;
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Writes an empty value at offset 0 to each response characteristic, so no bytes from a
        /// longer earlier response remain.
        /// </summary>
        private void ClearHTOMCharacteristics()
        {
            ble_cmd_attributes_write((int)CharacteristicHandle.HTOM_CMD, 0, new byte[0]);
            ble_cmd_attributes_write((int)CharacteristicHandle.HTOM_DATA0, 0, new byte[0]);
            ble_cmd_attributes_write((int)CharacteristicHandle.HTOM_DATA1, 0, new byte[0]);
            ble_cmd_attributes_write((int)CharacteristicHandle.HTOM_DATA2, 0, new byte[0]);
        }

        /// <summary>
        /// Parses the collected request and dispatches on its command. Each branch builds a TLV
        /// list for CreateResponse, which is given the current secured flag and crypto and sends
        /// through WriteGattData. Parser errors with a known code get a status reply; any other
        /// failure disconnects and raises Error.
        /// </summary>
        private void ProcessMessage()
        {
            try
            {
                // Parsing uses the current secured flag and crypto state.
                HIPMessage message = _parser.ParseRequest(_isCommSecured, _crypto);

                if (message.Command == HIPMessageCommand.GetInfoReq)
                {
                    List<TLVMessage> response = new List<TLVMessage>();
                    response.Add(new TLVMessage { Type = TLVMessageType.Status, Status = TLVMessageStatus.Ok });
                    response.Add(new TLVMessage { Type = TLVMessageType.Counter, Data = _configCounter });
                    response.Add(new TLVMessage { Type = TLVMessageType.Location, Data = _credStorage.Location });
                    response.Add(new TLVMessage { Type = TLVMessageType.Name, Data = AdvertiseName });
                    response.Add(new TLVMessage { Type = TLVMessageType.Version, Data = "1.0" });
                    response.Add(new TLVMessage { Type = TLVMessageType.Keyid, Data = _crypto.MobileKeyId });

                    _parser.CreateResponse((byte)HIPMessageCommand.GetInfoRsp, response, WriteGattData, _isCommSecured, _crypto);
                }
                else if (message.Command == HIPMessageCommand.GetPubKeyReq)
                {
                    List<TLVMessage> response = new List<TLVMessage>();
                    bool foundKeyId = false;

                    // Any Keyid entry matching MobileKeyId is enough; other entries are skipped.
                    foreach (var msg in message.Messages)
                    {
                        if (msg.Type == TLVMessageType.Keyid)
                        {
                            var data = (byte[])msg.Data;
                            if (data.SequenceEqual(_crypto.MobileKeyId))
                                foundKeyId = true;
                        }
                    }

                    if (foundKeyId)
                    {
                        response.Add(new TLVMessage { Type = TLVMessageType.Status, Status = TLVMessageStatus.Ok });
                        response.Add(new TLVMessage { Type = TLVMessageType.Pubkey, Data = _crypto.PubKeyDerFormat });
                    }
                    else
                    {
                        response.Add(new TLVMessage { Type = TLVMessageType.Status, Status = TLVMessageStatus.InvalidKeyId });
                    }

                    _parser.CreateResponse((byte)HIPMessageCommand.GetPubKeyRsp, response, WriteGattData, _isCommSecured, _crypto);
                }
                else if (message.Command == HIPMessageCommand.StartSecureReq)
                {
                    List<TLVMessage> response = new List<TLVMessage>();
                    bool checkAlgo = false;
                    bool checkKeyId = false;
                    bool checkSecret = false;

                    byte[] aes128key = null;

                    // All entries are checked in one pass, so the secret is decrypted and verified
                    // even if the algorithm or key id has already failed.
                    foreach (var msg in message.Messages)
                    {
                        if (msg.Type == TLVMessageType.Algo)
                        {
                            byte data = (byte)msg.Data;
                            // Only algorithm value 0x01 is accepted.
                            if (data == 0x01)
                                checkAlgo = true;
                        }

                        if (msg.Type == TLVMessageType.Keyid)
                        {
                            byte[] data = (byte[])msg.Data;
                            if (data.SequenceEqual(_crypto.MobileKeyId))
                                checkKeyId = true;
                        }

                        if (msg.Type == TLVMessageType.Secret)
                        {
                            byte[] encryptedData = (byte[])msg.Data;
                            byte[] decryptedData = _crypto.DecryptRSA(encryptedData);

                            // Decrypted secret layout: bytes 0-15 are the AES-128 key, and bytes
                            // 16-31 must equal the first 16 bytes of SHA-1 over the key followed
                            // by a fixed ASCII salt.
                            aes128key = decryptedData.Take(16).ToArray();
                            byte[] checkSum1 = decryptedData.Skip(16).Take(16).ToArray();
                            byte[] checkData = aes128key.Concat(Encoding.ASCII.GetBytes("<checksum-salt>")).ToArray();
                            byte[] checkSum2 = _crypto.SHA1Hash(checkData).Take(16).ToArray();

                            if (checkSum2.SequenceEqual(checkSum1))
                                checkSecret = true;
                        }
                    }

                    // Failures are checked in the order algorithm, key id, secret, and only the
                    // first failure is sent.
                    if (!checkAlgo)
                    {
                        response.Add(new TLVMessage { Type = TLVMessageType.Status, Status = TLVMessageStatus.InvalidAlgo });
                        _parser.CreateResponse((byte)HIPMessageCommand.StartSecureRsp, response, WriteGattData, _isCommSecured, _crypto);
                        return;
                    }

                    if (!checkKeyId)
                    {
                        response.Add(new TLVMessage { Type = TLVMessageType.Status, Status = TLVMessageStatus.InvalidKeyId });
                        _parser.CreateResponse((byte)HIPMessageCommand.StartSecureRsp, response, WriteGattData, _isCommSecured, _crypto);
                        return;
                    }

                    if (!checkSecret)
                    {
                        response.Add(new TLVMessage { Type = TLVMessageType.Status, Status = TLVMessageStatus.InvalidSecret });
                        _parser.CreateResponse((byte)HIPMessageCommand.StartSecureRsp, response, WriteGattData, _isCommSecured, _crypto);
                        return;
                    }

                    // The session key is installed before the reply, which carries ServerRandom.
                    _crypto.CreateAES(aes128key);

                    response.Add(new TLVMessage { Type = TLVMessageType.Status, Status = TLVMessageStatus.Ok });
                    response.Add(new TLVMessage { Type = TLVMessageType.Random, Data = _crypto.ServerRandom });
                    _parser.CreateResponse((byte)HIPMessageCommand.StartSecureRsp, response, WriteGattData, _isCommSecured, _crypto);

                    // Set only after the reply, so StartSecureRsp itself goes out with the
                    // unsecured flag and only later traffic uses the session.
                    _isCommSecured = true;
                }
                else if (message.Command == HIPMessageCommand.GetCredentialsReq)
                {
                    List<TLVMessage> response = new List<TLVMessage>();
                    bool check = false;

                    foreach (var msg in message.Messages)
                    {
                        if (msg.Type == TLVMessageType.Pin)
                        {
                            // The PIN entry carries an int, compared with the stored PIN.
                            int data = (int)msg.Data;
                            if (data == _credStorage.Pin)
                                check = true;
                        }
                    }

                    if (check)
                    {
                        response.Add(new TLVMessage { Type = TLVMessageType.Status, Status = TLVMessageStatus.Ok });
                        response.Add(new TLVMessage { Type = TLVMessageType.Location, Data = _credStorage.Location });
                        response.Add(new TLVMessage { Type = TLVMessageType.Keyid, Data = _credStorage.KeyId });
                        response.Add(new TLVMessage { Type = TLVMessageType.Pubkey, Data = _credStorage.PubKey });
                        response.Add(new TLVMessage { Type = TLVMessageType.Authid, Data = _credStorage.AuthId });

                        // The event fires before the response is written.
                        EventOccured?.Invoke(BledAction.Close);
                    }
                    else
                    {
                        response.Add(new TLVMessage { Type = TLVMessageType.Status, Status = TLVMessageStatus.InvalidPin });
                        EventOccured?.Invoke(BledAction.PinError);
                    }

                    _parser.CreateResponse((byte)HIPMessageCommand.GetCredentialsRsp, response, WriteGattData, _isCommSecured, _crypto);
                }
                else if (message.Command == HIPMessageCommand.Disconnect)
                {
                    Disconnect();
                }
            }
            catch (ParserException parsex)
            {
                // Parser errors of these kinds are answered with the request command byte plus the
                // high bit (command 0x05 gives 0x85) and a single status entry.
                if (parsex.Error == ParseError.InvalidCommand)
                {
                    var cmd = (byte)parsex.Data["command"];
                    _parser.CreateResponse((byte)(cmd | 0x80), new List<TLVMessage> { new TLVMessage { Type = TLVMessageType.Status, Status = TLVMessageStatus.InvalidMsgType } }, WriteGattData, _isCommSecured, _crypto);
                }
                else if (parsex.Error == ParseError.InvalidKeyId)
                {
                    var cmd = (byte)parsex.Data["command"];
                    _parser.CreateResponse((byte)(cmd | 0x80), new List<TLVMessage> { new TLVMessage { Type = TLVMessageType.Status, Status = TLVMessageStatus.InvalidKeyId } }, WriteGattData, _isCommSecured, _crypto);
                }
                else if (parsex.Error == ParseError.InvalidMsgType)
                {
                    var cmd = (byte)parsex.Data["command"];
                    _parser.CreateResponse((byte)(cmd | 0x80), new List<TLVMessage> { new TLVMessage { Type = TLVMessageType.Status, Status = TLVMessageStatus.InvalidMsgType } }, WriteGattData, _isCommSecured, _crypto);
                }
                else
                {
                    Disconnect();
                    EventOccured?.Invoke(BledAction.Error);
                }
            }
            catch
            {
                Disconnect();
                EventOccured?.Invoke(BledAction.Error);
            }
        }

        /// <summary>
        /// Splits GattDb.HTOM_DATA into 32-byte writes over four characteristics of 128 bytes each
        /// (HTOM_CMD, then DATA0 to DATA2). lengthCnt is the offset within the current one, and
        /// HTOM_IND is written last. With 200 bytes, HTOM_CMD gets writes at offsets 0, 32, 64 and
        /// 96. dataOffset then reaches 128, so DATA0 gets 32 bytes at 0, 32 bytes at 32 and 8 bytes
        /// at 64, followed by HTOM_IND.
        /// </summary>
        private void WriteGattData()
        {
            if (!IsActive)
                return;

            // Clearing happens before any new data is written.
            ClearHTOMCharacteristics();

            BgApi.ble_msg_attributes_write_rsp_t response = null;

            int msgLength = GattDb.HTOM_DATA.Count;
            int index = 0;
            int dataOffset = 0;
            int lengthCnt = 0;
            int blockSize = 32;

            while (msgLength > 0)
            {
                int chunkLength = Math.Min(msgLength, blockSize);
                msgLength -= chunkLength;

                if (index == 0)
                {
                    response = ble_cmd_attributes_write((int)CharacteristicHandle.HTOM_CMD, lengthCnt, GattDb.HTOM_DATA.Skip(dataOffset).Take(chunkLength).ToArray());
                    dataOffset += chunkLength;
                }
                else if (index == 1)
                {
                    response = ble_cmd_attributes_write((int)CharacteristicHandle.HTOM_DATA0, lengthCnt, GattDb.HTOM_DATA.Skip(dataOffset).Take(chunkLength).ToArray());
                    dataOffset += chunkLength;
                }
                else if (index == 2)
                {
                    response = ble_cmd_attributes_write((int)CharacteristicHandle.HTOM_DATA1, lengthCnt, GattDb.HTOM_DATA.Skip(dataOffset).Take(chunkLength).ToArray());
                    dataOffset += chunkLength;
                }
                else if (index == 3)
                {
                    response = ble_cmd_attributes_write((int)CharacteristicHandle.HTOM_DATA2, lengthCnt, GattDb.HTOM_DATA.Skip(dataOffset).Take(chunkLength).ToArray());
                    dataOffset += chunkLength;
                }

                // After the last chunk, the HTOM_IND value is written once for the response.
                if (msgLength == 0)
                    response = ble_cmd_attributes_write((int)CharacteristicHandle.HTOM_IND, 0, GattDb.HTOM_IND.ToArray());

                if (response != null && response.result != 0)
                    throw new Exception("write gatt data error");

                // Every chunk but the last is 32 bytes, so dataOffset is a multiple of 128 exactly
                // when the current characteristic is full.
                if (dataOffset % (4 * blockSize) == 0)
                {
                    index++;
                    lengthCnt = 0;
                }
                else
                    lengthCnt += chunkLength;
            }
        }

        protected override void ble_evt_connection_status(BgApiDriver.BgApi.ble_msg_connection_status_evt_t arg)
        {
            base.ble_evt_connection_status(arg);
            
            // The link counts as connected only when flag bits 0 and 2 are both set. The stored
            // handle is what Disconnect uses.
            if ((arg.flags & 1) == 1 && (arg.flags & 4) == 4)
            {
                Connection = arg.connection;
                _bledState = BLEDState.Connected;
            }
        }

        protected override void ble_evt_connection_disconnected(BgApiDriver.BgApi.ble_msg_connection_disconnected_evt_t arg)
        {
            base.ble_evt_connection_disconnected(arg);

            // Handle, state and secure flag are all reset, so the next connection starts
            // unsecured.
            Connection = -1;
            _bledState = BLEDState.Idle;
            _isCommSecured = false;

            if (_pairingMode)
            {
                // Advertising restarts on a pool thread after one second, which keeps the event
                // handler from blocking.
                ThreadPool.QueueUserWorkItem(x =>
                {
                    Thread.Sleep(1000);
                    StartAdvertising();
                });
            }
            else
            {
                // Outside pairing mode, a disconnect closes the port.
                Close();
            }
        }

        protected override void ble_evt_system_protocol_error(BgApiDriver.BgApi.ble_msg_system_protocol_error_evt_t arg)
        {
            base.ble_evt_system_protocol_error(arg);
        }
        #endregion

        #region Internal methods
        /// <summary>
        /// Opens the port, reads the APP_VERSION attribute at offset 0 and closes again. Returns
        /// the value as ASCII text, or null when the read result is nonzero.
        /// </summary>
        internal string GetFirmwareVersion()
        {
            string res = null;

            this.Open();
            var resp = ble_cmd_attributes_read((int)CharacteristicHandle.APP_VERSION, 0);
            this.Close();

            if (resp.result == 0)
                res = Encoding.ASCII.GetString(resp.value);

            return res;
        }

        /// <summary>
        /// Reset argument 1 restarts the adapter into its firmware update mode; the port is then
        /// closed.
        /// </summary>
        internal void SetDFUMode()
        {
            this.Open();
            ble_cmd_system_reset(1);
            this.Close();
        }
        #endregion
    }
}
