using DorriRix.Core.Settings;

namespace DorriRix.Tests.Core;

public sealed class AppSettingsStorageTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dorririx-settings-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Saved_settings_load_back_with_untouched_defaults()
    {
        // The "sub" folder does not exist yet, so Save has to create it. Load on the missing file
        // gives defaults.
        var path = Path.Combine(_dir, "sub", "settings.json");
        var settings = AppSettingsStorage.Load(path);
        settings.NtripHost = "127.0.0.1";
        settings.ReceiverProfile = ReceiverProfile.UnicoreNmea;
        settings.LastLatitude = 37.6;
        settings.OpenImagePaths.Add("/maps/a.tif");

        AppSettingsStorage.Save(settings, path);
        var loaded = AppSettingsStorage.Load(path);

        Assert.Equal("127.0.0.1", loaded.NtripHost);
        Assert.Equal(ReceiverProfile.UnicoreNmea, loaded.ReceiverProfile);
        Assert.Equal(37.6, loaded.LastLatitude);
        Assert.Equal(new[] { "/maps/a.tif" }, loaded.OpenImagePaths);
        // Port and basemap were never set, so these check that defaults survive the round trip.
        Assert.Equal(2101, loaded.NtripPort);
        Assert.Equal("google-hybrid", loaded.BasemapSourceId);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"NtripPort\": ")]
    public void Missing_or_corrupt_file_gives_defaults(string? content)
    {
        var path = Path.Combine(_dir, "settings.json");
        if (content is not null) File.WriteAllText(path, content);

        var loaded = AppSettingsStorage.Load(path);

        Assert.Equal(2101, loaded.NtripPort);
        Assert.Equal(230400, loaded.SerialBaudRate);
    }
}
