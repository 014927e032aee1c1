namespace BranoMex.Tests;

/// <summary>
/// The settings file lives under LocalApplicationData, which on Linux follows XDG_DATA_HOME:
/// each test points it at a fresh temporary folder.
/// </summary>
[Collection("Environment")]
public class SettingsTests : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _folder = Directory.CreateTempSubdirectory("branomex-settings").FullName;

    public SettingsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void SettingsAndContactsSurviveSaveThenLoad()
    {
        var settings = AppSettings.Load();
        settings.ClientId = "123456789";
        settings.SessionWindowsSeparateInTaskbar = false;
        settings.ToolbarOffsetX = 12.5;
        settings.RememberPartnerId("987654321");
        settings.SaveContact("111222333", "Office", null, null);
        settings.SetContactMac("111222333", "00-11-22-33-44-55");
        AppSettings.Save(settings);
        settings.MonitorIndex = 2;
        AppSettings.Save(settings);

        var loaded = AppSettings.Load();
        Assert.Equal("123456789", loaded.ClientId);
        Assert.False(loaded.SessionWindowsSeparateInTaskbar);
        Assert.Equal(12.5, loaded.ToolbarOffsetX);
        Assert.Equal(2, loaded.MonitorIndex);
        Assert.Equal(new[] { "987654321" }, loaded.RecentPartnerIds);
        var contact = Assert.Single(loaded.VisibleContacts);
        Assert.Equal(("111222333", "Office", "00-11-22-33-44-55"), (contact.Id, contact.Name, contact.MacAddress));
        Assert.Equal(new[] { "settings.json" }, Directory.GetFiles(Path.Combine(_folder, "BranoMex")).Select(Path.GetFileName));
    }

    [Fact]
    public void MissingOrUnreadableFileGivesTheDefaults()
    {
        foreach (var write in new Action<string>[] { _ => { }, path => File.WriteAllText(path, "{ not json") })
        {
            string path = Path.Combine(_folder, "BranoMex", "settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            write(path);
            var settings = AppSettings.Load();
            Assert.Equal(string.Empty, settings.ClientId);
            Assert.Equal(WebSocketManager.DefaultServerUrl, settings.ServerUrl);
            Assert.Equal(("en", "Light", "Auto", -1, 60), (settings.Language, settings.Theme, settings.TransportMode, settings.MonitorIndex, settings.UpdateCheckIntervalMinutes));
            Assert.Null(settings.SessionWindowsSeparateInTaskbar);
            Assert.False(settings.HasPermanentPassword);
            Assert.Empty(settings.Contacts);
        }
    }

    [Fact]
    public void RememberPartnerIdKeepsTheNewestFirstWithoutRepeatsInAShortList()
    {
        var settings = new AppSettingsData();
        settings.RememberPartnerId("111111111");
        settings.RememberPartnerId("222222222");
        settings.RememberPartnerId("111111111");
        Assert.Equal(new[] { "111111111", "222222222" }, settings.RecentPartnerIds);

        for (int i = 0; i < 20; i++)
        {
            settings.RememberPartnerId((300000000 + i).ToString());
        }
        Assert.Equal(10, settings.RecentPartnerIds.Count);
        Assert.Equal("300000019", settings.RecentPartnerIds[0]);
    }
}
