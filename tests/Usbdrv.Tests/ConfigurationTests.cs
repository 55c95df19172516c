using Usbdrv.ViewModels;

namespace Usbdrv.Tests;

/// <summary>
/// The configuration window edits the settings that MainVM loaded. OK saves them into those
/// settings, MainVM writes them at exit and reads them back at the next start.
/// </summary>
public sealed class ConfigurationTests : IDisposable
{
    private readonly string? configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    // The settings file lies in the user's application data folder, here a folder of its own.
    public ConfigurationTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void OkChangesTheSettingsThatAreSavedAtExitAndLoadedAtTheNextStart()
    {
        var main = new MainVM();
        main.LoadSettings();
        var configuration = new ConfigurationVM(main.Settings)
        {
            BioReaderThreshold = 75,
            CardReaderCardType125kHz = false,
            CardReader = "COM7",
        };
        Assert.Equal(60, main.Settings.BioReaderSettings.QualityThreshold);
        Assert.True(main.Settings.CardReaderSettings.CardType125kHz);
        Assert.Null(main.Settings.CardReaderSettings.DeviceName);

        configuration.SaveChanges();
        main.SaveSettings();
        var next = new MainVM();
        next.LoadSettings();
        Assert.Equal(75, next.Settings.BioReaderSettings.QualityThreshold);
        Assert.False(next.Settings.CardReaderSettings.CardType125kHz);
        Assert.Equal("COM7", next.Settings.CardReaderSettings.DeviceName);
        Assert.True(File.Exists(Path.Combine(folder, "Usbdrv", "Settings.xml")));
    }
}
