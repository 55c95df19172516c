/*
 * Flashes new firmware to a card reader: StartUpgrade runs UpgradeProcess on the thread pool and
 * returns at once, while UpgradeProcess shows indeterminate progress, runs Twn4FirmwareUpgrade on
 * the reader's firmware file path and reports the outcome through OnUpgradeFinished.
 */
using System.Threading.Tasks;
using Alrimex.Rfid.Twn4.Utils;
using NLog;

namespace Usbdrv.ViewModels.Readers.Card;

public class CardReaderUpgradeRequest : IUpgradeRequest
{
    /// <summary>
    /// Reader whose UpgradeFile path is flashed.
    /// </summary>
    public CardReader Reader { get; }

    public CardReaderUpgradeRequest(CardReader reader)
    {
        Reader = reader;
    }
}

public class CardReaderUpgradeVM : UpgradeVM
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    private readonly CardReaderUpgradeRequest request;
    private const string FLASH_UTILITY = "twn4\\flash.exe";

    public override string Name => "Card reader";

    public override string Introduction => "Your " + Name + " needs to be upgraded to ensure correct functioning." +
                                            "\n\nPlease do not unplug the device." +
                                            "\n\nNote: Only one reader may be upgraded at a time, so please ensure only one is connected during upgrade.";

    public CardReaderUpgradeVM(CardReaderUpgradeRequest request)
    {
        this.request = request;
    }

    public override void StartUpgrade()
    {
        logger.Trace("StartUpgrade");

        Task.Run(async () =>
        {
            await UpgradeProcess();
        });
    }

    private async Task UpgradeProcess()
    {
        ProgressIsIndeterminate = true;
        ProgressMaxVal = 0;

        var upgrader = new Twn4FirmwareUpgrade();
        // Progress stays indeterminate for the whole flash, since only the final result comes
        // back.
        var result = await upgrader.UpgradeFw(request.Reader.UpgradeFile.FwPath);

        if (result.IsSuccess)
        {
            OnUpgradeFinished(true, "Upgrade was successful.");
        }
        else
        {
            // On failure the upgrader's Detail text becomes the message shown to the user.
            OnUpgradeFinished(false, result.Detail);
        }
    }
}
