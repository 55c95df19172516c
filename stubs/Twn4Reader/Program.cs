// Stands in for the Elatec TWN4 RFID reader: answers the reader's serial frames on a
// pseudo-terminal, from the card that a card file describes.
using Twn4StandIn;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Twn4Reader <card file> [<port path>]");
    return 2;
}

using var reader = new ReaderStandIn(Card.Load(args[0]), args.Length > 1 ? args[1] : ReaderStandIn.DefaultPortPath);
reader.FrameAnswered += (frame, answer) => Console.WriteLine($"{frame} -> {answer}");
reader.Start();
Console.WriteLine(reader.PortPath);
await Task.Delay(Timeout.Infinite);
return 0;
