/*
 * Drives one serial card reader: a SafeTimer polls it, first after 100 ms and then every 500 ms,
 * until a usable tag is read, the timeout passes or reading is stopped. Each outcome is reported
 * through an event after the timer is stopped; except for a secured UID, the port is closed too. A
 * secured UID keeps the port open so ReadSecureCredential can read the credential file with a key
 * and report it through CredentialRead. The reader's firmware version can also be checked against
 * the "twn4" firmware file, which is exposed for upgrades.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Alrimex.Rfid.Common.Helpers;
using Alrimex.Rfid.Twn4;
using Alrimex.Rfid.Twn4.Picard;
using Alrimex.Rfid.Twn4.Utils;
using NLog;
using Usbdrv.Utils;
using TagInfoError = Usbdrv.Rfid.Twn4.TagInfoError;

namespace Usbdrv.ViewModels.Readers.Card;

public class CardReader : IUpgradableReader, IDisposable
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Its Elapsed callback is TimerElapsed and its Stopped callback TimerStopped; SafeTimer never
    /// overlaps ticks, so one read runs at a time.
    /// </summary>
    private readonly SafeTimer timer;

    public CardReaderSettings Settings { get; set; }
    public SecuredCardSettings CardSettings { get; set; }

    private readonly Twn4Device device;
    private readonly Twn4Reader reader;

    /// <summary>
    /// Set after the first successful SetupReader and never cleared, so setup runs once per
    /// CardReader, even across later opens of the port.
    /// </summary>
    private bool isDeviceInitialized;
    /// <summary>
    /// Marks a read that has ended for good; TimerStopped closes the port only when it is set, so a
    /// secured-UID pause keeps the port open.
    /// </summary>
    private bool isReadingFinished;
    private DateTime startTime;

    public bool HasUpToDateFirmware { get; private set; }

    private readonly Twn4FirmwareFile firmwareFile;
    /// <summary>
    /// UID from the last secured read, attached to the next CredentialRead.
    /// </summary>
    private byte[] currentTagSecuredUid;

    public Twn4FirmwareFile UpgradeFile => firmwareFile;

    public Alrimex.Rfid.Common.IDevice Device => device;
    /// <summary>
    /// Seconds after StartReadingTags before polling reports TimeoutError.
    /// </summary>
    public int ReadTimeout { get; set; }

    public event EventHandler<TagInfo> TagRead;
    public event EventHandler<TagInfoError> TagReadError;
    public event EventHandler<SecuredTagInfo> SecuredTagUidRead;
    public event EventHandler<CredentialTagInfo> CredentialRead;

    public CardReader(string port)
    {
        timer = new SafeTimer(500, 100) { Elapsed = TimerElapsed, Stopped = TimerStopped };

        device = new Twn4Device(port);
        reader = new Twn4Reader(device, Alrimex.Rfid.Common.NeverDryRun.Never);

        firmwareFile = new Twn4FirmwareFile("twn4");
    }

    /// <summary>Initialize searching of tags in the background.</summary>
    public bool StartReadingTags()
    {
        logger.Trace("Start reading tag");

        // The timeout clock starts before the port is opened, so a slow open counts against
        // ReadTimeout.
        startTime = DateTime.Now;

        try
        {
            device.Open();

            timer.Start();

            isReadingFinished = false;

            return true;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Fail to open device " + device.PortName);

            // On a failed open the timer and port are reset and NoDevice is reported, besides
            // returning false.
            StopReadingTagsInternal();

            OnTagReadError(Json.Error.NoDevice);

            return false;
        }
    }

    /// <summary>Cancel searching of tags in the background.</summary>
    public void StopReadingTags()
    {
        logger.Trace("Stop reading tag (requested from outside)");

        // Setting the flag before Stop lets TimerStopped close the port; cancelling the token
        // suppresses a pending CredentialRead or its error.
        isReadingFinished = true;
        timer.Stop();

        readSecureCredentialCts?.Cancel(false);
    }

    [SuppressMessage("ReSharper", "RedundantCatchClause")]
    private async Task TimerElapsed()
    {
        logger.Trace("Reading timer elapsed");

        // Example: with ReadTimeout 10 and 10.4 s elapsed, TimeoutError is raised, which stops the
        // timer and closes the port; a ReadTimeout of 0 times out on the first tick, about 0.1 s
        // after start.
        if ((DateTime.Now - startTime).TotalSeconds > ReadTimeout)
        {
            logger.Trace("Timeout reached");

            await reader.TryAllLedOff();

            OnTagReadError(Json.Error.TimeoutError);

            return;
        }

        try
        {
            if (!isDeviceInitialized)
            {
                logger.Trace("Initializing reader");

                await reader.SetupReader(new ReaderConfiguration(
                    Settings.CardType125kHz,
                    Settings.CardType13MHz,
                    Settings.IClassSESupport,
                    true,
                    Settings.PicardSupport));

                isDeviceInitialized = true;
            }

            var tag = await reader.ReadTag();

            // A null tag means nothing was found, and the timer keeps polling.
            if (tag != null)
            {
                logger.Debug("Read tag id: {0} (tag type {1})", tag.AuthId.Anonymize(), tag.TagType);

                if (tag.CanBePicard)
                {
                    // A secured UID needs both card settings and PICard support; a null UID or an
                    // InvalidOperationException falls back to plain tag handling below, while
                    // other exceptions reach the outer catch.
                    if (CardSettings != null && Settings.PicardSupport)
                    {
                        // Card can be PICard

                        var readerManager = new ReaderManager(reader.Desfire);

                        try
                        {
                            var securedUid = await readerManager.ReadUid(tag, CardSettings.App);

                            if (securedUid != null)
                            {
                                logger.Debug("Authenticated UID is {0}", securedUid?.ToHexString("").Anonymize());
                                // Leaving the flag false makes TimerStopped skip closing, so the
                                // port stays open for ReadSecureCredential.
                                isReadingFinished = false;
                                currentTagSecuredUid = securedUid;

                                OnSecuredTagUidRead(tag, securedUid);

                                return;
                            }
                            logger.Debug("Unable to get authenticated UID of DESFire");
                        }
                        catch (InvalidOperationException ex)
                        {
                            logger.Debug(ex, "Unable to get authenticated UID of DESFire");
                        }
                    }

                    if (CardSettings == null)
                    {
                        logger.Debug("Card maybe PICard, but there is no PICard configuration in initialization");
                    }

                    if (!Settings.PicardSupport)
                    {
                        logger.Debug("Card maybe PICard, but PICard is not enabled in settings");
                    }
                }

                if (tag.TagFrequency == TagFrequency.HF && !Settings.CardType13MHz)
                {
                    // With CardType13MHz off, an HF tag is accepted only when IClassSESupport is
                    // on and the tag is HID PAC; an HF tag of any other type is skipped and
                    // polling goes on.
                    if (!Settings.IClassSESupport || (Settings.IClassSESupport && tag.TagType != TagType.TAGID_TYPE_HID_PAC))
                    {
                        // Card not supported
                        return;
                    }
                }

                // Random IDs are skipped without stopping, so a later tick may still find a usable
                // tag.
                if (tag.IsRandom)
                {
                    logger.Debug("Tag has random ID and we cannot read real one, ignored.");
                    return;
                }

                isReadingFinished = true;
                
                await reader.Beep();
                await reader.AllLedOff();

                OnTagRead(tag);
            }
        }
        catch (Exception ex)
        {
            logger.Trace("Ex: " + ex.Message);

            // Setting the flag lets the deferred TimerStopped close the port once this tick ends.
            isReadingFinished = true;

            // A running timer means a real failure, reported as SearchTagError; a stopped timer
            // means reading was stopped during the read, so cancellation and timeout exceptions
            // are expected and only other kinds are logged.
            if (timer.IsRunning)
            {
                logger.Error(ex);
                OnTagReadError(Json.Error.SearchTagError);
            }
            else
            {
                if (!(ex is TaskCanceledException) && !(ex is TimeoutException) && !(ex is OperationCanceledException))
                {
                    logger.Warn(ex, "Unexpected error after reading canceld");
                }
            }
        }
    }

    private CancellationTokenSource readSecureCredentialCts;

    public void ReadSecureCredential(byte[] key)
    {
        // Expects a secured UID to have just been read; a null CardSettings throws inside the task
        // and is reported as SearchTagError.
        var readerManager = new ReaderManager(reader.Desfire);

        // Each call makes a new token source, and StopReadingTags cancels the latest one; passed
        // to Task.Run, the token only stops a task that has not started yet, and afterwards it is
        // checked only before a result or error is raised.
        readSecureCredentialCts = new CancellationTokenSource();

        Task.Run(async () =>
        {
            try
            {
                var credential = await readerManager.ReadCredentialData(CardSettings.App.ApplicationId, key);
                await reader.Beep();
                await reader.AllLedOff();
                if (!readSecureCredentialCts.Token.IsCancellationRequested)
                {
                    OnCredentialRead(credential);
                }
            }
            catch (Exception ex)
            {
                if (!readSecureCredentialCts.Token.IsCancellationRequested)
                {
                    logger.Warn(ex, "Unable to read credential file");
                    OnTagReadError(Json.Error.SearchTagError);
                }
                else
                {
                    logger.Debug(ex, "Unexpected credential file error after cancalation (not critical error)");
                }
            }
        }, readSecureCredentialCts.Token);
    }

    private async Task TimerStopped()
    {
        // Stop only when reading is finished not
        // when timeout of reading is reached
        if (isReadingFinished)
        {
            await reader.TryAllLedOff();
            StopReadingTagsInternal();
        }
    }

    private void StopReadingTagsInternal()
    {
        // Close failures are only logged, so callers always go on to raise their event.
        logger.Trace("Stop reading tag (internal)");

        // Stop scanning
        timer.Stop();

        try
        {
            device.Close();
        }
        catch (Exception ex)
        {
            logger.Warn(ex, "Fail to close port " + device.PortName);
        }
    }
    
    /// <summary>
    /// Opens the port and returns the version the reader reports, without closing the port.
    /// </summary>
    public async Task<VersionString> GetVersion()
    {
        device.Open();

        return await reader.GetVersion();
    }

    /// <summary>
    /// Check if firmware needs to be upgraded.
    /// </summary>
    /// <returns>True if it is required to be upgraded, false overwise. In case of error null is returned.</returns>
    public async Task<bool?> CheckVersion()
    {
        if (!firmwareFile.IsAvailable) return true;

        try
        {
            device.Open();

            var result = await firmwareFile.IsUpdateAvailable(reader);

            if (result.State == Twn4FirmwareFile.FwResult.UpdateFwState.DeviceToOldForUpgrade)
            {
                return null;
            }

            return result.State == Twn4FirmwareFile.FwResult.UpdateFwState.NotAvailable;
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Fail to open device " + device.PortName + " for version check");
            return null;
        }
        finally
        {
            device.Close();
        }
    }

    private void OnTagReadError(Json.Error error)
    {
        // Error, tag and credential outcomes stop polling and close the port before their event is
        // raised.
        StopReadingTagsInternal();

        TagReadError?.Invoke(this, new TagInfoError
        {
            Error = error,
        });
    }

    private void OnTagRead(TagInfo tag)
    {
        StopReadingTagsInternal();
            
        TagRead?.Invoke(this, tag);
    }

    private void OnSecuredTagUidRead(TagInfo tag, byte[] uid)
    {
        // Stops only the timer; the port stays open for the credential read.
        timer.Stop();

        SecuredTagUidRead?.Invoke(this, new SecuredTagInfo()
        {
            Tag = tag,
            SecuredUid = uid,
        });
    }

    private void OnCredentialRead(byte[] credential)
    {
        StopReadingTagsInternal();
            
        CredentialRead?.Invoke(this, new CredentialTagInfo()
        {
            CredentialData = credential,
            Uid = currentTagSecuredUid,
        });
    }

    public void Dispose()
    {
        // Stops polling, closes the port and then disposes the device.
        StopReadingTagsInternal();

        device?.Dispose();
    }
}

public class CredentialTagInfo
{
    /// <summary>
    /// Secured UID of the card whose credential was read.
    /// </summary>
    public byte[] Uid;
    public byte[] CredentialData;
}

public class SecuredTagInfo
{
    public TagInfo Tag { get; set; }
    public byte[] SecuredUid { get; set; }
}

public class SecuredCardSettings
{
    public AppKeys App { get; set; }
}

public class CardReaderException : Exception
{
    public Json.Error Error { get;}

    public CardReaderException(Json.Error error)
    {
        Error = error;
    }
}
