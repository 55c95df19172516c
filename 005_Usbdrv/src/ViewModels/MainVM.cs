/*
 * Runs a TLS WebSocket server on port 8181 that lets one client at a time drive a biometric, card
 * or Bluetooth reader through a small state machine. OnMessage routes each incoming JSON message
 * by the current state: InitReq picks the reader type and reinitialises and firmware-checks that
 * reader, Begin starts work in Live, and reader events end the session through the OnEnd* methods.
 * Those methods send a final positive or negative JSON message and fall back to Init for another
 * Begin. A close or error sets a flag so that the next return to Init does a full Reset instead.
 * The host calls Initialize first, because settings must be loaded before readers are chosen and
 * the server starts; the other public members save settings, switch devices, update the startup
 * registry value and stop work on shutdown.
 */
using Fleck;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Serialization;
using static Usbdrv.Json;
using Usbdrv.ViewModels;
using Usbdrv.Utils;
using Usbdrv.Jsons;
using Usbdrv.ViewModels.Readers.Card;
using Usbdrv.ViewModels.Readers.Bluetooth;
using Microsoft.Win32;
using Alrimex.Rfid.Twn4.Utils;
using Alrimex.Rfid.Twn4;

namespace Usbdrv.ViewModels
{
    public class MainVM : IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Timeout taken from the last InitReq, or 30 if it carried none; it is copied into
        /// ReadTimeout whenever a card reader is created.
        /// </summary>
        private int _currentRequestTimeout = 30;

        private WebSocketServer _server;
        /// <summary>
        /// The single client session; null when no client is attached, and while it is set every
        /// further connection is turned away.
        /// </summary>
        private IWebSocketConnection _wsConnection;

        /// <summary>
        /// Main state machine
        /// </summary>
        private State _state;
        /// <summary>
        /// Set by OnClose; while true, OnInit() performs a Reset instead of returning to Init.
        /// Reset clears it again.
        /// </summary>
        private bool _onCancelOrErrorMessage;
        /// <summary>
        /// Chosen by the last InitReq; it decides which reader branch OnBegin, OnLive,
        /// OnLiveCancel, OnClose and FinishAllWork take.
        /// </summary>
        private ReaderType _readerType;
        private BioReader _bioReader;
        private CardReader _cardReader;
        private BluetoothReader _bleReader;
        private Settings _settings;

        /// <summary>
        /// Running flags, set in OnBegin and cleared by the matching end handler; FinishAllWork and
        /// the public Is* properties read them.
        /// </summary>
        private bool _isAcqRunning;
        private bool _isReadingCard;
        private bool _isBleActive;

        /// <summary>
        /// Raised for the host UI; ShowError is used when settings can't be saved.
        /// </summary>
        public event Action<string, string> ShowError;
        public event Action<string, string> ShowInfo;
        /// <summary>
        /// Raised when a reader's firmware is found outdated. The card check reads the version
        /// again right after the handlers return, so any upgrade a handler performs must finish
        /// before it returns.
        /// </summary>
        public event Action<IUpgradeRequest> UpgradeEvent;

        /// <summary>
        /// None waits for InitReq, Init waits for Begin, Live accepts Cancel, GetCredentialsRes and
        /// GetCardKeyRes, and End ignores all messages.
        /// </summary>
        private enum State
        {
            None = 0,
            Init = 1,
            Live = 2,
            End = 3,
        }

        public MainVM()
        {
            logger.Trace("New MainVM");
            // Sets Fleck's process-wide log level, not only this instance's.
            FleckLog.Level = Fleck.LogLevel.Debug;
        }

        #region PRIVATE
        /// <summary>
        /// Builds the listen URL from the connection type and the settings, attaches the server
        /// certificate and starts accepting clients. Only the first allowed client becomes the
        /// session.
        /// </summary>
        private void StartServer(WebSocketTypeConnection connType)
        {
            try
            {
                var address = _settings.ListeningOnAnyPort ? IPAddress.Any : IPAddress.Loopback;
                string connString = $"{connType.ToString()}://{address.ToString()}:8181";
                logger.Trace("Start server (listening on {0})", connString);

                _server = new WebSocketServer(connString);
                // Only TLS 1.2 is offered to clients.
                _server.EnabledSslProtocols = SslProtocols.Tls12;

                // The certificate object's Check runs before its Certificate is handed to the
                // server.
                var cert = new Utils.ServerCertificate();
                cert.Check();
                _server.Certificate = cert.Certificate;
                
                // The callback runs once for each new connection.
                _server.Start(webSocket =>
                {
                    logger.Trace("New connection from {0} (client ip {1}, client id {2})",
                        webSocket.ConnectionInfo.Origin, webSocket.ConnectionInfo.ClientIpAddress, webSocket.ConnectionInfo.Id);
                    // An empty AllowedOrigins list accepts any origin; otherwise the Origin header
                    // must match an entry exactly.
                    if (_settings.AllowedOrigins.Count > 0 && !_settings.AllowedOrigins.Contains(webSocket.ConnectionInfo.Origin))
                    {
                        logger.Trace("Connection [{0}] rejected, origin not allowed", webSocket.ConnectionInfo.Id);
                        webSocket.Close();
                    }
                    else if (_wsConnection == null)
                    {
                        // Only this connection gets the state-machine handlers; the others never
                        // reach OnMessage.
                        _wsConnection = webSocket;
                        _wsConnection.OnMessage = OnMessage;
                        _wsConnection.OnError = OnError;
                        _wsConnection.OnClose = OnClose;
                    }
                    else
                    {
                        // A second client isn't closed at once: on its first message it receives
                        // an AlreadyConnected end message and is closed after that send completes,
                        // leaving the active session untouched.
                        webSocket.OnMessage = message =>
                        {
                            logger.Trace("Connection [{0}] rejected", webSocket.ConnectionInfo.Id);
                            var resp = new EndNegativeJson(Usbdrv.Json.Error.AlreadyConnected, Usbdrv.Json.Error.AlreadyConnected.ToString());
                            webSocket.Send(JsonConvert.SerializeObject(resp)).ContinueWith((_) => { webSocket.Close(); });
                        };
                    }
                });
            }
            catch (Exception ex)
            {
                // Any failure here, from the certificate or from binding the port, is logged and
                // shown in a dialog; it doesn't propagate to Initialize.
                logger.Error(ex, "Unable to server");
                MessageBox.Show(string.Format("Server can not be started!\n\nMake sure that port 8181 is available, then restart {0}.",
                    "BRILEVIO® USB Driver"), "Server error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Ends the session: stops card reading, returns to None, clears the reader type and the
        /// close flag, and drops the client connection. The reader objects themselves stay
        /// allocated for the next InitReq.
        /// </summary>
        private void Reset()
        {
            logger.Trace("Reset");

            _cardReader?.StopReadingTags();

            _state = State.None;

            _readerType = ReaderType.None;
            _onCancelOrErrorMessage = false;

            // Must come last so the state is already None when the next client connects.
            TryCloseConnection();
        }

        private void TryCloseConnection()
        {
            try
            {
                // A missing connection counts as unavailable, so nothing is closed.
                if (_wsConnection?.IsAvailable ?? false)
                {
                    _wsConnection.Close();

                }
            }
            catch (Exception ex)
            {
                // A failed close is only logged, because the reference is cleared below in any
                // case.
                logger.Trace(ex, "Fail of connection close during reset (this is not crytical error)");
            }
            // Cleared unconditionally so the next incoming connection is accepted as the new
            // session.
            _wsConnection = null;
        }

        private void ShowInfoMessage(string title, string message)
        {
            ShowInfo?.Invoke(title, message);
        }

        private void ShowErrorMessage(string title, string message)
        {
            ShowError?.Invoke(title, message);
        }

        private void SendNegativeEndResponse(Error error, string message = null)
        {
            // E.g. InvalidRequestState with "x" gives "InvalidRequestState (x)"; without a message
            // the text is just the error name.
            message = message == null ? error.ToString() : error.ToString() + " ("+ message + ")";
            SendResponse(new EndNegativeJson(error, message));
        }

        private void SendResponse(Message msg)
        {
            logger.Trace(() => { return string.Format("SendResponse (type: {0}, details: {1})", msg.MsgType, msg); });
            // Silently does nothing when no client is connected.
            _wsConnection?.Send(JsonConvert.SerializeObject(msg));
        }

        #region ON MESSAGE METHODS

        /// <summary>
        /// Dispatches a raw client message according to _state; each valid message returns early,
        /// and anything that reaches the end of the switch is a protocol error.
        /// </summary>
        private void OnMessage(string message)
        {
            logger.Trace("OnMessage (state: {0}): {1}", _state, message);
            // Stays null if the state doesn't parse the message, and is used in the error text
            // below.
            MessageType? requestType = null;
            try
            {
                switch (_state)
                {
                    case State.None:
                        // In None, only InitReq is valid, so the message is parsed straight into
                        // InitReqJson.
                        var initReq = JsonConvert.DeserializeObject<InitReqJson>(message);
                        requestType = initReq.MsgType;
                        switch (initReq.MsgType)
                        {
                            case MessageType.InitReq:
                                OnInit(initReq);
                                return;
                            default:
                                break;
                        }
                        break;
                    case State.Init:
                        // In Init the base Message is enough, since Begin carries no parameters.
                        var req = JsonConvert.DeserializeObject<Message>(message);
                        requestType = req.MsgType;
                        switch (req.MsgType)
                        {
                            case MessageType.Begin:
                                OnBegin();
                                return;
                            default:
                                break;
                        }
                        break;
                    case State.Live:
                        // Parsed first as the base Message to read its type, then parsed again
                        // into the specific response type.
                        var liveReq = JsonConvert.DeserializeObject<Message>(message);
                        requestType = liveReq.MsgType;
                        switch (liveReq.MsgType)
                        {
                            case MessageType.Cancel:
                                OnLiveCancel();
                                return;

                            case MessageType.GetCredentialsRes:
                                var getCredRes = JsonConvert.DeserializeObject<GetCredentialsRespJson>(message);
                                OnGetCredentials(getCredRes);
                                return;

                            case MessageType.GetCardKeyRes:
                                var getCardKeyRes = JsonConvert.DeserializeObject<GetCardKeyResJson>(message);
                                OnGetCardKeyResponse(getCardKeyRes);
                                return;

                            default:
                                break;
                        }
                        break;
                    // After the end message is sent, further messages get no reply until OnInit
                    // moves the state on.
                    case State.End:
                        return;
                    default:
                        break;
                }
                // A Cancel in the wrong state is ignored with no reply and the connection kept.
                // Anything else closes the session; e.g. Begin in None sends "InvalidRequestState
                // (Message type Begin is not valid in current state)".
                if (requestType != MessageType.Cancel)
                {
                    SendNegativeEndResponse(
                        Error.InvalidRequestState,
                        string.Format("Message type {0} is not valid in current state", requestType));
                    OnClose();
                }
            }
            catch (JsonException ex)
            {
                // Only JSON parse errors are turned into InvalidRequestData; other exceptions
                // leave this method.
                logger.Debug("Invalid request deserialization (" + ex.Message + ")");
                SendNegativeEndResponse(Error.InvalidRequestData);
                OnClose();
            }
        }

        private void OnError(Exception ex)
        {
            // Any transport error ends the session the same way as a client close.
            logger.Debug(ex, "Unexpected exception during communication, closing connection");
            OnClose();
        }

        /// <summary>
        /// Cancels whatever the active reader is doing, then resets the session.
        /// </summary>
        private void OnClose()
        {
            logger.Trace("OnClose");
            // Set before cancelling, so an end handler that reaches OnInit() resets instead of
            // re-entering Init.
            _onCancelOrErrorMessage = true;
            if (_readerType == ReaderType.Bio)
            {
                if (_isAcqRunning && _bioReader != null)
                {
                    try
                    {
                        // Errors while cancelling are swallowed so Reset still runs.
                        _bioReader.Device.CancelEnroll();
                    }
                    catch { }
                }
            }
            else if (_readerType == ReaderType.Ble)
            {
                if (_bleReader != null)
                {
                    _bleReader.CancelPairing();
                }
            }
            Reset();
        }

        /// <summary>
        /// Turns the client's credentials into a CredentialsStorage, starts BLE pairing and
        /// advertising, and listens for device events. If advertising fails, the session ends with
        /// BluetoothComunicationError and the reader is restarted.
        /// </summary>
        private void OnGetCredentials(GetCredentialsRespJson resp)
        {
            logger.Trace("OnGetCredentials");
            // Pin must be a decimal integer. The other values are hex strings; AuthId's bytes are
            // reversed after decoding, while KeyId and PubKey keep their hex order.
            var storage = new CredentialsStorage
            {
                Pin = int.Parse(resp.Params.Pin),
                Location = resp.Params.Location,
                AuthId = StringToByteArray(resp.Params.AuthId).Reverse().ToArray(),
                KeyId = StringToByteArray(resp.Params.KeyId),
                PubKey = StringToByteArray(resp.Params.PubKey)
            };
            _bleReader.StartPairing(storage);
            if (_bleReader.StartAdvertising())
            {
                // The handler is attached only after advertising starts; OnEndBleReader and
                // OnLiveCancel detach it.
                _bleReader.Device.EventOccured += BleEventOccured;
            }
            else
            {
                logger.Trace("OnGetCredentials - BluetoothComunicationError");
                OnEndBleReader(null, Error.BluetoothComunicationError);
                // The restart happens after the negative end message has been sent.
                _bleReader.Restart();
            }
        }
        
        /// <summary>
        /// Decodes pairs of hex digits; e.g. "0aFF" gives {0x0A, 0xFF}. An odd trailing digit is
        /// dropped, since "abc" gives one byte 0xAB, and non-hex text throws FormatException.
        /// </summary>
        private byte[] StringToByteArray(string val)
        {
            byte[] result = new byte[val.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                string sub = new string(val.Skip(i * 2).Take(2).ToArray());
                result[i] = byte.Parse(sub, System.Globalization.NumberStyles.HexNumber);
            }
            return result;
        }

        /// <summary>
        /// Stops the active reader and goes back to Init with no reply to the client; the client
        /// may then send Begin again.
        /// </summary>
        private void OnLiveCancel()
        {
            logger.Trace("OnLiveCancel");
            if (_readerType == ReaderType.Bio)
            {
                _bioReader.CancelEnroll();
                OnInit();
            }
            if (_readerType == ReaderType.Card)
            {
                _cardReader.StopReadingTags();
                _isReadingCard = false;
                OnInit();
            }
            if (_readerType == ReaderType.Ble)
            {
                // The reader is closed only if still active; the event handler is detached first
                // so its Close action doesn't also send an end message.
                if (_bleReader.IsActive)
                {
                    _bleReader.Device.EventOccured -= BleEventOccured;
                    _bleReader.Close();
                }
                _isBleActive = false;
                OnInit();
            }
        }

        /// <summary>
        /// Marks the chosen reader as running and enters Live. With ReaderType.None nothing happens
        /// and the state stays Init.
        /// </summary>
        private void OnBegin()
        {
            logger.Trace("OnBegin");
            if (_readerType == ReaderType.Bio)
            {
                _isAcqRunning = true;
                OnLive();
            }
            if (_readerType == ReaderType.Card)
            {
                _isReadingCard = true;
                OnLive();
            }
            if (_readerType == ReaderType.Ble)
            {
                _isBleActive = true;
                OnLive();
            }
        }

        /// <summary>
        /// The state becomes Live before the reader starts, so Live-only messages are accepted from
        /// this point.
        /// </summary>
        private void OnLive()
        {
            logger.Trace("OnLive");
            _state = State.Live;
            if (_readerType == ReaderType.Bio)
            {
                // The previous acquisition message is cleared before a new enrolment starts.
                _bioReader.ClearAcqMessage();
                _bioReader.StartEnroll();
                _isAcqRunning = true;
            }
            if (_readerType == ReaderType.Card)
            {
                _cardReader.StartReadingTags();
            }
            if (_readerType == ReaderType.Ble)
            {
                // For BLE the driver first asks the client for credentials; pairing starts only
                // when GetCredentialsRes arrives in OnGetCredentials.
                SendResponse(new GetCredentialsReqJson());
            }
        }

        /// <summary>
        /// Error ends with a negative message. PinError only tells the client and keeps the session
        /// Live. Close ends positively, since the empty string counts as a result. Other actions
        /// are ignored.
        /// </summary>
        private void BleEventOccured(BLED112Device.BledAction action)
        {
            logger.Trace("BleEventOccured ({0})", action);
            if (action == BLED112Device.BledAction.Error)
            {
                OnEndBleReader(null, Error.BluetoothComunicationError);
            }
            else if (action == BLED112Device.BledAction.PinError)
            {
                SendResponse(new InvalidPinJson());
            }
            else if (action == BLED112Device.BledAction.Close)
            {
                OnEndBleReader("", Error.NoError);
            }
        }

        /// <summary>
        /// A non-null result is sent as HashData in a positive end message; null sends the given
        /// error. OnInit then re-enters Init, or resets if the client has closed.
        /// </summary>
        private void OnEndBioReader(string result, Error error)
        {
            _state = State.End;
            if (result != null)
            {
                var resp = new EndPositiveJson();
                resp.Params.HashData = result;
                SendResponse(resp);
            }
            else
            {
                SendNegativeEndResponse(error);
            }
            _isAcqRunning = false;
            OnInit();
        }

        private void OnEndCardReader(string result, Error errorCode)
        {
            _state = State.End;

            // Called during close Init state too!
            if (_wsConnection == null)
            {
                // Returning here leaves _isReadingCard as it was and skips OnInit, so the state
                // stays End.
                return;
            }

            if (result != null)
            {
                var resp = new EndPositiveJson();
                resp.Params.HashData = result;
                SendResponse(resp);
            }
            else
            {
                SendNegativeEndResponse(errorCode);
            }
            _isReadingCard = false;
            OnInit();
        }


        /// <summary>
        /// A positive message carries the card UID and the encrypted credential bytes, which
        /// Json.NET writes as base64 strings; a null credential sends the error instead.
        /// </summary>
        private void OnEndCardCredentialReader(byte[] credential, byte[] uid, Error errorCode)
        {
            _state = State.End;

            // Called during close Init state too!
            if (_wsConnection == null)
            {
                return;
            }

            if (credential != null)
            {
                var resp = new EndPositiveJson();
                resp.Params.Uid = uid;
                resp.Params.EncryptedCredential = credential;
                SendResponse(resp);
            }
            else
            {
                SendNegativeEndResponse(errorCode);
            }
            _isReadingCard = false;
            OnInit();
        }

        /// <summary>
        /// A secured card needs a key from the client. The reply comes back as GetCardKeyRes and is
        /// handled by OnGetCardKeyResponse.
        /// </summary>
        private void OnGetCardKey(byte[] uid)
        {
            if (_wsConnection == null)
            {
                return;
            }

            var req = new GetCardKeyReqJson();
            req.Uid = uid;
            SendResponse(req);
        }

        private void OnGetCardKeyResponse(GetCardKeyResJson keyRes)
        {
            // Hands the client's AppReadKey to the card reader, which then reads the secured
            // credential.
            _cardReader.ReadSecureCredential(keyRes.Params.AppReadKey);
        }

        /// <summary>
        /// Ends a BLE session, detaches the device event handler and returns to Init or resets.
        /// </summary>
        private void OnEndBleReader(string result, Error errorCode)
        {
            logger.Trace("OnEndBleReader {0} ({1})", errorCode, result);
            _state = State.End;
            if (result != null)
            {
                var resp = new EndPositiveJson();
                // The BLE positive end message has no parameters at all.
                resp.Params = null;
                SendResponse(resp);
            }
            else
            {
                SendNegativeEndResponse(errorCode);
            }
            _bleReader.Device.EventOccured -= BleEventOccured;
            _isBleActive = false;
            OnInit();
        }

        #endregion ON MESSAGE METHODS

        #region ON STATE CHANGE METHODS

        /// <summary>
        /// Called after a session ends or is cancelled. It returns to Init unless a close is
        /// pending, in which case the whole session is reset.
        /// </summary>
        private void OnInit()
        {
            logger.Trace("OnInit (_onCancelOrErrorMessage: {0})", _onCancelOrErrorMessage);
            if (_onCancelOrErrorMessage)
            {
                Reset();
                return;
            }
            _state = State.Init;
        }

        /// <summary>
        /// Handles InitReq: reinitialises the requested reader, checks its firmware, device and
        /// protocol version, and answers with a positive or negative InitResp.
        /// </summary>
        private void OnInit(InitReqJson req)
        {
            logger.Trace("OnInit (message type: {0})", req.MsgType);
            // Stored before InitCardReaders, so a new card reader picks up this request's timeout.
            _currentRequestTimeout = req?.Params?.Timeout ?? 30;

            // Init is set first and put back to None on every failure branch. If ReaderType
            // matches no branch, no reply is sent and the state stays Init.
            _state = State.Init;
            // Protocol version must be exactly 1; a missing device is reported before a version
            // mismatch.
            if (req.Params.ReaderType == ReaderType.Bio)
            {
                _readerType = ReaderType.Bio;
                InitBioReaders();
                if (_bioReader == null)
                {
                    var resp = new InitRespNegativeJson();
                    resp.Error.Code = Error.NoDevice;
                    resp.Error.Description = Error.NoDevice.ToString();
                    SendResponse(resp);
                    _state = State.None;
                }
                else if (req.Params.Version != 1)
                {
                    var resp = new InitRespNegativeJson();
                    resp.Error.Code = Error.ProtocolVersionError;
                    resp.Error.Description = Error.ProtocolVersionError.ToString();
                    SendResponse(resp);
                    _state = State.None;
                }
                else
                {
                    var resp = new InitRespPositiveJson();
                    SendResponse(resp);
                }
            }
            if (req.Params.ReaderType == ReaderType.Card)
            {
                _readerType = ReaderType.Card;
                // Picard settings, if present, configure a secured card application on the new
                // reader.
                InitCardReaders(req?.Params?.Picard);
                // The firmware check passes when no reader was found, so a missing device is
                // reported as NoDevice below.
                if (!CheckCardReaderFirmware())
                {
                    var resp = new InitRespNegativeJson();
                    resp.Error.Code = Error.CardReaderUpgradeFirmwareFailed;
                    resp.Error.Description = Error.CardReaderUpgradeFirmwareFailed.ToString();
                    SendResponse(resp);
                    _state = State.None;
                    return;
                }
                if (_cardReader == null)
                {
                    var resp = new InitRespNegativeJson();
                    resp.Error.Code = Error.NoDevice;
                    resp.Error.Description = Error.NoDevice.ToString();
                    SendResponse(resp);
                    _state = State.None;
                }
                else if (req.Params.Version != 1)
                {
                    var resp = new InitRespNegativeJson();
                    resp.Error.Code = Error.ProtocolVersionError;
                    resp.Error.Description = Error.ProtocolVersionError.ToString();
                    SendResponse(resp);
                    _state = State.None;
                }
                else
                {
                    var resp = new InitRespPositiveJson();
                    SendResponse(resp);
                }
            }

            if (req.Params.ReaderType == ReaderType.Ble)
            {
                _readerType = ReaderType.Ble;
                // The BLE branch uses early returns, but the order of checks matches the card
                // branch: firmware, device, version.
                InitBleReaders();
                if (!CheckBleReadersFirmware())
                {
                    var resp = new InitRespNegativeJson();
                    resp.Error.Code = Error.BluetoothUpgradeFirmwareFailed;
                    resp.Error.Description = Error.BluetoothUpgradeFirmwareFailed.ToString();
                    SendResponse(resp);
                    _state = State.None;
                    return;
                }
                if (_bleReader == null)
                {
                    var resp = new InitRespNegativeJson();
                    resp.Error.Code = Error.NoDevice;
                    resp.Error.Description = Error.NoDevice.ToString();
                    SendResponse(resp);
                    _state = State.None;
                    return;
                }
                if (req.Params.Version != 1)
                {
                    var resp = new InitRespNegativeJson();
                    resp.Error.Code = Error.ProtocolVersionError;
                    resp.Error.Description = Error.ProtocolVersionError.ToString();
                    SendResponse(resp);
                    _state = State.None;
                    return;
                }
                var respPos = new InitRespPositiveJson();
                SendResponse(respPos);
            }
        }
        #endregion ON STATE CHANGE METHODS

        #endregion PRIVATE

        #region INTERFACE
        /// <summary>
        /// The setters only store the reference; event subscriptions are added only by the
        /// Init*Readers methods.
        /// </summary>
        public BioReader BioReader
        {
            get { return _bioReader; }
            set { _bioReader = value; }
        }
        public CardReader CardReader
        {
            get { return _cardReader; }
            set { _cardReader = value; }
        }
        public BluetoothReader BleReader
        {
            get { return _bleReader; }
            set { _bleReader = value; }
        }
        public Settings Settings
        {
            get { return _settings; }
            set { _settings = value; }
        }

        public bool IsAcqRunning => _isAcqRunning;
        public bool IsReadingCard => _isReadingCard;
        public bool IsBleActive => _isBleActive;

        /// <summary>
        /// True only in None, i.e. when no session has been initialised.
        /// </summary>
        public bool IsIdle
        {
            get { return _state == State.None; }
        }

        /// <summary>
        /// Settings load first because device selection reads them; firmware checks follow once all
        /// readers exist, and the server starts last.
        /// </summary>
        public void Initialize()
        {
            logger.Trace("Initialize");
            LoadSettings();

            InitBioReaders();
            InitCardReaders();
            InitBleReaders();
            // The results are ignored at startup; outdated firmware only raises UpgradeEvent.
            CheckBleReadersFirmware();
            CheckCardReaderFirmware();

            UpdateRegistryRunOnStartup();
            StartServer(WebSocketTypeConnection.wss);
        }

        /// <summary>
        /// Any failure, such as a missing file or bad XML, falls back to a default Settings
        /// instance.
        /// </summary>
        public void LoadSettings()
        {
            logger.Info("Settings file: " + Consts.SettingsPath);
            try
            {
                var serializer = new XmlSerializer(typeof(Settings));
                using (var streamReader = new StreamReader(Consts.SettingsPath))
                {
                    _settings = (Settings)serializer.Deserialize(streamReader);
                }
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "Load settings error");
                logger.Warn("Fail to load settings file, fallback to defualt");
                _settings = new Settings();
            }
        }

        /// <summary>
        /// Ends a running session for the current reader type with DriverClosed, so the client
        /// receives a negative end message before shutdown.
        /// </summary>
        public void FinishAllWork()
        {
            if (_readerType == ReaderType.Bio)
            {
                if (_isAcqRunning)
                {
                    try
                    {
                        _bioReader.Device.CancelEnroll();
                    }
                    catch { }
                    OnEndBioReader(null, Error.DriverClosed);
                }
            }
            else if (_readerType == ReaderType.Card)
            {
                if (_isReadingCard)
                {
                    _cardReader.StopReadingTags();
                    OnEndCardReader(null, Error.DriverClosed);
                }
            }
            else if (_readerType == ReaderType.Ble)
            {
                if (_isBleActive)
                {
                    if (_bleReader.IsActive)
                    {
                        _bleReader.Close();
                    }
                    OnEndBleReader(null, Error.DriverClosed);
                }
            }
        }

        /// <summary>
        /// Overwrites the settings file; a failure is logged and reported through ShowError.
        /// </summary>
        public void SaveSettings()
        {
            logger.Debug("Save settings to file " + Consts.SettingsPath);
            try
            {
                var serializer = new XmlSerializer(typeof(Settings));
                using (var streamWriter = new StreamWriter(Consts.SettingsPath))
                {
                    serializer.Serialize(streamWriter, _settings);
                }
            }
            catch (Exception ex)
            {
                logger.Debug(ex, "Save settings error");
                ShowErrorMessage("Save configuration error", "Can not save configuration!");
            }
        }

        /// <summary>
        /// The end of an enrolment sends the string data as the result, or BioEnrollError when data
        /// is null; finger events forward progress to the client.
        /// </summary>
        private void _bioReader_EnrollEvent(BioEnrollEventType type, object data)
        {
            if (type == BioEnrollEventType.EndEvent)
            {
                if (data == null)
                {
                 OnEndBioReader(null, Error.BioEnrollError);                    
                }
                else
                {
                    OnEndBioReader(data as string, Error.NoError);
                }
            }
            else if (type == BioEnrollEventType.FingerEvent)
            {
                // The acquisition message is sent as raw text, not wrapped in a Message and not
                // logged.
                _wsConnection?.Send(_bioReader.AcqMessage);
            }
        }

        #endregion INTERFACE

        #region INIT READERS 

        /// <summary>
        /// Drops the old bio reader, which is unsubscribed and disposed only if active. It then
        /// picks the configured device or, failing that, the first one found.
        /// </summary>
        private void InitBioReaders()
        {
            if (_bioReader != null)
            {
                if (_bioReader.IsActive)
                {
                    _bioReader.EnrollEvent -= _bioReader_EnrollEvent;
                    _bioReader.Dispose();
                }
            }
            _bioReader = null;

            var devices = BioReaderFactory.GetDevices();
            if (devices == null)
            {
                return;
            }
            // SingleOrDefault throws if two devices share the configured name.
            var device = devices.SingleOrDefault(x => x == _settings.BioReaderSettings.DeviceName);
            if (device == null)
            {
                device = devices.FirstOrDefault();
                if (device == null)
                {
                    return;
                }
                // The fallback name is written into the in-memory settings; it reaches the file
                // only through SaveSettings.
                _settings.BioReaderSettings.DeviceName = device;
            }
            _bioReader = new BioReader();
            _bioReader.InitDevice(_settings.BioReaderSettings);
            _bioReader.EnrollEvent += _bioReader_EnrollEvent;
        }

        /// <summary>
        /// Replaces the card reader the same way as the bio reader, then wires its events, settings
        /// and timeout.
        /// </summary>
        private void InitCardReaders(InitReqJson.ParamsDetail.PicardSettings picardSettings = null)
        {
            // The old reader is always disposed, unlike the bio and BLE readers.
            _cardReader?.Dispose();
            _cardReader = null;

            var devices = Usbdrv.ViewModels.Readers.Card.CardReaderFactory.GetDevices();
            if (devices == null)
            {
                return;
            }
            var device = devices.SingleOrDefault(x => x.Name == _settings.CardReaderSettings.DeviceName);
            if (device == null)
            {
                device = devices.FirstOrDefault();
                if (device == null)
                {
                    return;
                }
                _settings.CardReaderSettings.DeviceName = device.Name;
            }
            _cardReader = new CardReader(device.Port);
            // Secured card settings are applied only when both Aid and AppAuthKey are present.
            if (picardSettings != null && picardSettings.Aid != null && picardSettings.AppAuthKey != null)
            {
                _cardReader.CardSettings = new SecuredCardSettings()
                {
                    App = new Alrimex.Rfid.Twn4.Picard.AppKeys()
                    {
                        ApplicationId = Alrimex.Rfid.Common.Desfire.DesfireHelper.BytesToAid(picardSettings.Aid),
                        AppAuthKey = picardSettings.AppAuthKey,
                    }
                };
            }
            // Each card outcome maps onto an end path, except a secured UID, which first requests
            // a key from the client.
            _cardReader.TagRead += _cardReader_TagRead;
            _cardReader.SecuredTagUidRead += _cardReader_SecuredTagUidRead;
            _cardReader.TagReadError += _cardReader_TagReadError;
            _cardReader.CredentialRead += _cardReader_CredentialRead;

            _cardReader.Settings = _settings.CardReaderSettings;

            _cardReader.ReadTimeout = _currentRequestTimeout;
        }

        private void _cardReader_TagReadError(object sender, Rfid.Twn4.TagInfoError e)
        {
            OnEndCardReader(null, e.Error);
        }

        private void _cardReader_TagRead(object sender, TagInfo e)
        {
            OnEndCardReader(e.AuthId, Error.NoError);
        }

        private void _cardReader_CredentialRead(object sender, CredentialTagInfo e)
        {
            OnEndCardCredentialReader(e.CredentialData, e.Uid, Error.NoError);
        }

        private void _cardReader_SecuredTagUidRead(object sender, SecuredTagInfo e)
        {
            OnGetCardKey(e.SecuredUid);
        }


        /// <summary>
        /// The old BLE reader is closed if active, not disposed; a new one is chosen by name with
        /// the same fallback as the other readers.
        /// </summary>
        private void InitBleReaders()
        {
            logger.Trace("InitBleReaders");
            if (_bleReader != null)
            {
                if (_bleReader.IsActive)
                {
                    _bleReader.Close();
                }
            }
            _bleReader = null;

            var devices = Usbdrv.BluetoothReaderFactory.GetDevices();
            if (devices == null)
            {
                return;
            }
            var device = devices.SingleOrDefault(x => x.Name == _settings.BluetoothReaderSettings.DeviceName);
            if (device == null)
            {
                device = devices.FirstOrDefault();
                if (device == null)
                {
                    return;
                }
                _settings.BluetoothReaderSettings.DeviceName = device.Name;
            }
            _bleReader = new BluetoothReader();
            _bleReader.InitDevice(device);
        }

        #endregion INIT READERS 

        #region CHECK READERS FIRMWARE

        /// <summary>
        /// Returns true when current, false when an upgrade is pending, and null when unknown. The
        /// await runs inside Task.Run, so the blocking Wait doesn't depend on the caller's
        /// synchronization context, e.g. the UI thread.
        /// </summary>
        private bool? IsCardReaderUpToDate()
        {
            bool? version = null;
            Task.Run(async () => { version = await _cardReader.CheckVersion(); }).Wait();
            return version;
        }

        /// <summary>
        /// Returns true with no reader, an unknown version, or current firmware. Otherwise it
        /// raises UpgradeEvent synchronously, checks again and returns true only if the firmware is
        /// now current.
        /// </summary>
        private bool CheckCardReaderFirmware()
        {
            if (_cardReader == null)
            {
                return true;
            }

            var updateVersion = IsCardReaderUpToDate();
            if (updateVersion == null)
            {
                logger.Debug("Unable to check device FW version, continue");
                return true;
            }
            if (updateVersion == true)
            {
                logger.Debug("FW is uptodate or there is no FW file to update from.");
                return true;
            }

            // Pending update
            UpgradeEvent?.Invoke(new CardReaderUpgradeRequest(_cardReader));

            updateVersion = IsCardReaderUpToDate();
            return updateVersion == true;
        }

        /// <summary>
        /// Returns true with no reader. Otherwise the result is the reader's firmware state after
        /// CheckFirmware, and an upgrade request is raised first when that state is false.
        /// </summary>
        private bool CheckBleReadersFirmware()
        {
            if (_bleReader == null)
            {
                return true;
            }
            _bleReader.CheckFirmware();
            
            if (!_bleReader.HasUpToDateFirmware)
            {
                UpgradeEvent?.Invoke(new BluetoothUpgradeRequest());
            }
            return _bleReader.HasUpToDateFirmware;
        }
        #endregion CHECK READERS FIRMWARE

        #region IDisposable
        /// <summary>
        /// Disposes the readers, then closes the listener socket before disposing the server; the
        /// client connection isn't closed here.
        /// </summary>
        public void Dispose()
        {
            if (_bioReader != null)
            {
                _bioReader.Dispose();
            }
            if (_cardReader != null)
            {
                _cardReader.Dispose();
            }
            if (_bleReader != null)
            {
                _bleReader.Dispose();
            }
            if (_server != null)
            {
                if(_server.ListenerSocket != null)
                {
                    _server.ListenerSocket.Close();
                }
                _server.Dispose();
            }
        }
        #endregion IDisposable

        /// <summary>
        /// Reinitialises only existing readers whose device name differs from the settings, so a
        /// reader that was absent at startup isn't created here. It then refreshes the startup
        /// registry value.
        /// </summary>
        public void UpdateByConfiguration()
        {
            if (_bioReader != null)
            {
                if (_bioReader.Device.Name != _settings.BioReaderSettings.DeviceName)
                {
                    InitBioReaders();
                }
            }
            if (_cardReader != null)
            {
                if (_cardReader.Device.Name != _settings.CardReaderSettings.DeviceName)
                {
                    InitCardReaders();
                    CheckCardReaderFirmware();
                }
            }
            if (_bleReader != null)
            {
                if (_bleReader.Device.Name != _settings.BluetoothReaderSettings.DeviceName)
                {
                    InitBleReaders();
                    CheckBleReadersFirmware();
                }
            }
            UpdateRegistryRunOnStartup();
        }

        /// <summary>
        /// Adds or removes the per-user Run entry, storing a quoted path so that paths with spaces
        /// start correctly. DeleteValue with false doesn't throw when the entry is missing, and any
        /// other failure shows a warning dialog.
        /// </summary>
        public void UpdateRegistryRunOnStartup()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser)
                {
                    using (RegistryKey runKey = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        if (_settings.RunOnStartup)
                        {
                            runKey.SetValue("BRILEVIO USBDrv", "\"" + GetCurrentExePath() + "\"");
                        }
                        else
                        {
                            runKey.DeleteValue("BRILEVIO USBDrv", false);
                        }
                    }
                }


            }
            catch (Exception)
            { 
                MessageBox.Show("Failed to change the registry value.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private string GetCurrentExePath()
        {
            // A trailing ".dll" is replaced with ".exe", e.g. "Usbdrv.dll" becomes "Usbdrv.exe"; a
            // location already ending in .exe is unchanged.
            return Regex.Replace(System.Reflection.Assembly.GetExecutingAssembly().Location, @"\.dll$", ".exe");
        }
    }
}
