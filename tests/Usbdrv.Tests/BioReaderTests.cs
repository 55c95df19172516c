namespace Usbdrv.Tests;

/// <summary>
/// Fingerprint enrollment as MainVM.InitBioReaders starts it. The test calls OnEnroll in the
/// fingerprint SDK's place, as the SDK does when the captures are done.
/// </summary>
public class BioReaderTests
{
    [Fact]
    public void AnEnrollmentEndsWithTheTemplateInBase64OrWithNullWhenItFailed()
    {
        using var reader = new BioReader();
        reader.InitDevice(new Settings().BioReaderSettings);
        var ends = new List<object?>();
        reader.EnrollEvent += (type, data) =>
        {
            Assert.Equal(BioEnrollEventType.EndEvent, type);
            ends.Add(data);
        };
        reader.StartEnroll();
        reader.Device.OnEnroll(true, new byte[] { 1, 2, 3 });
        reader.StartEnroll();
        reader.Device.OnEnroll(false, new byte[] { 1 });
        reader.StartEnroll();
        reader.Device.OnEnroll(false, null!);
        Assert.Equal(["AQID", null, null], ends);
    }
}
