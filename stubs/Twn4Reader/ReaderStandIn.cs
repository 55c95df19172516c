// Stands in for the Elatec TWN4 RFID reader: a pseudo-terminal pair made with socat, whose far side
// this class answers frame by frame (ASCII hex ending with CR, both ways), computing each reply
// from the frame and the card on the reader.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Twn4StandIn;

/// <summary>
/// Reads the parameters of a frame in order; a missing one throws.
/// </summary>
public class Reader(byte[] frame, int position)
{
    public byte Byte() => position < frame.Length ? frame[position++] : throw new IndexOutOfRangeException();

    public ushort UInt16() => (ushort)(Byte() | Byte() << 8);

    public uint UInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Bytes(4));

    public byte[] Bytes(int count) => Enumerable.Range(0, count).Select(_ => Byte()).ToArray();

    /// <summary>A length byte, then that many bytes.</summary>
    public byte[] Array() => Bytes(Byte());
}

public class ReaderStandIn : IDisposable
{
    public const string DefaultPortPath = "/tmp/twn4";
    public const string DefaultVersion = "TWN4/B1.64/NCF4.06/PRS1.04/P";

    private const byte NoError = 0x00;
    private const byte UnknownFunction = 0x01;
    private const byte MissingParameter = 0x02;

    private static readonly byte[] ReaderUid = Convert.FromHexString("4E5834A1B2C3D4E5F6071829");
    private static readonly byte[] MobileKeySelect = Convert.FromHexString("00A4040007F06869702E326E");
    private static readonly byte[] CepasReadPurse = Convert.FromHexString("903203");

    private readonly object sync = new();
    private Process? socat;
    private Card? card;
    private byte[]? presentedId;

    /// <summary>
    /// Tag types enabled by the mask: LF types from 0x40 are bits 0 to 31, HF types from 0x80 bits
    /// 32 to 63. All are enabled until a mask is set.
    /// </summary>
    private ulong tagMask = ulong.MaxValue;

    public string PortPath { get; }

    /// <summary>The reader's version string: bootloader 1.64, firmware 4.06; null refuses the request.</summary>
    public string? Version { get; set; } = DefaultVersion;

    /// <summary>Raised with each frame and its answer.</summary>
    public event Action<string, string>? FrameAnswered;

    public ReaderStandIn(Card? card, string portPath = DefaultPortPath)
    {
        Card = card;
        PortPath = portPath;
    }

    /// <summary>The card on the reader; null when there is none.</summary>
    public Card? Card
    {
        get => card;
        set
        {
            lock (sync)
            {
                card = value;
                presentedId = null;
                card?.Desfire?.Reset();
            }
        }
    }

    public void Start()
    {
        File.Delete(PortPath); // a link left by an earlier run
        socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,ignoreeof,link={PortPath} STDIO")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        }) ?? throw new InvalidOperationException("socat did not start");

        var started = Stopwatch.StartNew();
        while (!File.Exists(PortPath))
        {
            if (socat.HasExited || started.ElapsedMilliseconds > 5000)
            {
                throw new InvalidOperationException("socat made no pseudo-terminal at " + PortPath);
            }
            Thread.Sleep(20);
        }

        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        var input = socat!.StandardOutput.BaseStream;
        var output = socat.StandardInput.BaseStream;
        var frame = new StringBuilder();
        int b;
        while ((b = input.ReadByte()) >= 0)
        {
            if (b != '\r')
            {
                frame.Append((char)b);
                continue;
            }

            var answer = Answer(frame.ToString());
            FrameAnswered?.Invoke(frame.ToString(), answer);
            frame.Clear();
            output.Write(Encoding.ASCII.GetBytes(answer + "\r"));
            output.Flush();
        }
    }

    /// <summary>
    /// The reply to one frame: the status byte, then the function's data.
    /// </summary>
    public string Answer(string frame)
    {
        lock (sync)
        {
            try
            {
                var bytes = Convert.FromHexString(frame);
                var data = Answer(bytes, new Reader(bytes, 2));
                return Convert.ToHexString(data == null ? [UnknownFunction] : [NoError, .. data]);
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException or FormatException)
            {
                return Convert.ToHexString([MissingParameter]);
            }
        }
    }

    private byte[]? Answer(byte[] frame, Reader p)
    {
        if (frame.Length < 2)
        {
            return null;
        }

        switch ((frame[0], frame[1]))
        {
            case (0x00, 0x04): // version string
                p.Byte();
                return Version == null ? null : [(byte)Version.Length, .. Encoding.ASCII.GetBytes(Version)];
            case (0x00, 0x08): // reader UID
                return ReaderUid;
            case (0x04, 0x00): // GPIO outputs
                p.Bytes(3);
                return [];
            case (0x04, 0x02): // LED on
            case (0x04, 0x03): // LED off
                p.Byte();
                return [];
            case (0x04, 0x07): // beep
                p.Bytes(7);
                return [];
            case (0x05, 0x00): // search tag
                p.Byte();
                return SearchTag();
            case (0x05, 0x01): // RF off: the card leaves the field
                presentedId = null;
                return [];
            case (0x05, 0x02): // tag types
                tagMask = BinaryPrimitives.ReadUInt64LittleEndian(p.Bytes(8));
                return [];
            case (0x11, 0x00): // PAC bits
                p.Byte();
                return card?.Pac == null ? [0x00] : [0x01, (byte)card.Pac.Bits, (byte)card.Pac.Data.Length, .. card.Pac.Data];
            case (0x12, 0x03): // ISO14443-4 exchange
            {
                var apdu = p.Array();
                var reply = Exchange(apdu)?.Take(p.Byte()).ToArray();
                return reply == null ? [0x00] : [0x01, (byte)reply.Length, .. reply];
            }
            case (0x12, 0x09): // select tag: the card starts again at its card level
            {
                bool selected = presentedId != null && p.Array().SequenceEqual(presentedId);
                if (selected)
                {
                    card!.Desfire?.Reset();
                }
                return [(byte)(selected ? 0x01 : 0x00)];
            }
            case (0x0F, _): // DESFire
                p.Byte();
                return card?.Desfire == null ? [0x00] : card.Desfire.Answer(frame[1], p);
            default:
                return null;
        }
    }

    private byte[] SearchTag()
    {
        if (card == null || (tagMask & MaskBit(card.TagType)) == 0)
        {
            presentedId = null;
            return [0x00];
        }

        if (presentedId == null)
        {
            card.Desfire?.Reset();
            // A card with random ID shows a new 4-byte ID starting with 08 each time it enters.
            presentedId = card.Desfire?.RandomId == true ? [0x08, .. RandomNumberGenerator.GetBytes(3)] : card.Id;
        }

        int bits = presentedId == card.Id ? card.Bits : 32;
        return [0x01, (byte)card.TagType, (byte)bits, (byte)presentedId.Length, .. presentedId];
    }

    private static ulong MaskBit(int tagType) =>
        tagType >= 0x80 ? 1UL << (tagType - 0x80 + 32) : 1UL << (tagType - 0x40);

    private byte[]? Exchange(byte[] apdu)
    {
        if (card?.MobileKey != null && apdu.Take(MobileKeySelect.Length).SequenceEqual(MobileKeySelect))
        {
            return Encoding.ASCII.GetBytes(card.MobileKey);
        }

        if (card?.Cepas != null && apdu.Take(CepasReadPurse.Length).SequenceEqual(CepasReadPurse))
        {
            return card.Cepas;
        }

        return null;
    }

    public void Dispose()
    {
        if (socat != null && !socat.HasExited)
        {
            socat.Kill();
            socat.WaitForExit();
            File.Delete(PortPath);
        }
    }
}
