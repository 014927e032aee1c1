namespace BranoMex.Tests;

/// <summary>
/// The settings file lives under LocalApplicationData, which on Linux follows XDG_DATA_HOME:
/// each test points it at a fresh temporary folder.
/// </summary>
[Collection("Environment")]
public class SettingsTests : IDisposable
{
    /// <summary>
    /// The previous value is restored in Dispose, so later tests see the environment they started
    /// with.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _folder = Directory.CreateTempSubdirectory("branomex-settings").FullName;

    /// <summary>
    /// Tests in the Environment collection do not run in parallel, because they change this
    /// process-wide variable.
    /// </summary>
    public SettingsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void SettingsAndContactsSurviveSaveThenLoad()
    {
        // MainWindow keeps its Load's object; a viewer window saves through a Load of its own.
        var main = AppSettings.Load();
        var viewer = AppSettings.Load();
        viewer.ToolbarOffsetX = 120;
        // The viewer window saves first. main's later save must not undo ToolbarOffsetX = 120,
        // which main itself never set.
        AppSettings.Save(viewer);
        main.ClientId = "123456789";
        main.SessionWindowsSeparateInTaskbar = false;
        main.RememberPartnerId("987654321");
        main.SaveContact("111222333", "Office", null, null);
        main.SetContactMac("111222333", "00-11-22-33-44-55");
        AppSettings.Save(main);

        // The next start reads the file.
        string next = Path.Combine(_folder, "next");
        Directory.CreateDirectory(Path.Combine(next, "BranoMex"));
        // The copy goes to a new folder to force a fresh read, since the file is read once per
        // folder.
        File.Copy(Path.Combine(_folder, "BranoMex", "settings.json"), Path.Combine(next, "BranoMex", "settings.json"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", next);
        var loaded = AppSettings.Load();
        Assert.NotSame(main, loaded);
        Assert.Equal("123456789", loaded.ClientId);
        Assert.False(loaded.SessionWindowsSeparateInTaskbar);
        Assert.Equal(120, loaded.ToolbarOffsetX);
        Assert.Equal(new[] { "987654321" }, loaded.RecentPartnerIds);
        var contact = Assert.Single(loaded.VisibleContacts);
        Assert.Equal(("111222333", "Office", "00-11-22-33-44-55"), (contact.Id, contact.Name, contact.MacAddress));
    }

    [Fact]
    public void MissingOrUnreadableFileGivesTheDefaults()
    {
        int round = 0;
        // First no file at all, then a file that is not valid JSON; both must give the defaults.
        foreach (var write in new Action<string>[] { _ => { }, path => File.WriteAllText(path, "{ not json") })
        {
            // A folder of its own for each case, as the file is read once a folder.
            string folder = Path.Combine(_folder, (round++).ToString());
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            string path = Path.Combine(folder, "BranoMex", "settings.json");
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
        // Remembering an id again moves it to the front instead of adding a copy.
        settings.RememberPartnerId("111111111");
        Assert.Equal(new[] { "111111111", "222222222" }, settings.RecentPartnerIds);

        for (int i = 0; i < 20; i++)
        {
            settings.RememberPartnerId((300000000 + i).ToString());
        }
        // The list is capped at ten, newest first: after 20 more ids only 300000010 to 300000019
        // remain.
        Assert.Equal(10, settings.RecentPartnerIds.Count);
        Assert.Equal("300000019", settings.RecentPartnerIds[0]);
    }
}
