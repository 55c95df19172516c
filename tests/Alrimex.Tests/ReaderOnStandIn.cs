using Alrimex.Rfid.Common;
using Alrimex.Rfid.Twn4;
using Twn4StandIn;

namespace Alrimex.Tests;

/// <summary>
/// A sample card on the TWN4 reader stand-in, read through the library's own Twn4Device.
/// </summary>
public sealed class ReaderOnStandIn : IDisposable
{
    public ReaderStandIn StandIn { get; }
    public Twn4Device Device { get; }
    public Twn4Reader Reader { get; }
    public List<string> Frames { get; } = [];

    public static string CardFile(string name) => Path.Combine(AppContext.BaseDirectory, "cards", name);

    public ReaderOnStandIn(string? cardName, bool open = true)
    {
        StandIn = new ReaderStandIn(cardName == null ? null : Card.Load(CardFile(cardName + ".json")),
            $"/tmp/twn4-test-{Guid.NewGuid():N}");
        StandIn.FrameAnswered += (frame, _) => { lock (Frames) Frames.Add(frame); };
        StandIn.Start();
        Device = new Twn4Device(StandIn.PortPath);
        if (open)
        {
            Device.Open();
        }
        Reader = new Twn4Reader(Device, NeverDryRun.Never);
    }

    public static ReaderConfiguration AllCards => new(true, true, true, true, true);

    public async Task<TagInfo?> ReadTag(ReaderConfiguration? configuration = null)
    {
        await Reader.SetupReader(configuration ?? AllCards);
        return await Reader.ReadTag();
    }

    public void Dispose()
    {
        Device.Dispose();
        StandIn.Dispose();
    }
}
