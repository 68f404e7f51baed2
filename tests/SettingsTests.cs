/*
 * Checks that settings written to settings.json come back unchanged, and that Load mends what it
 * reads. Unaccepted size names and modes fall back to Auto and Simple. An empty folder list
 * becomes Downloads under the test home. A value of the wrong type takes its default while the
 * other fields still load, and the raw text is copied to a .bad file beside it.
 */
using Xunit;

namespace BlendIsland.Tests;

public class SettingsTests
{
    /// <summary>
    /// Every test uses this one path, so each test writes the file itself before loading it.
    /// </summary>
    static readonly string FilePath = Path.Combine(AppSettings.Folder, "settings.json");

    static void Write(string json) => File.WriteAllText(FilePath, json);

    [Fact]
    public void SavedValuesSurviveLoad()
    {
        // Sizes other than Auto: saving writes Scale too, and Auto asks WPF for the screen width.
        var s = new AppSettings { NotchSize = "130", ExpandedSize = "100", ReminderSounds = false,
                                  MascotIdleSeconds = 45, IslandToggleKey = "Ctrl+Alt+K",
                                  DownloadFolders = { "/data/downloads" } };
        // SaveQuiet writes the file that Load reads back on the next line.
        s.SaveQuiet();
        var l = AppSettings.Load();
        Assert.Equal(("130", "100", false, 45, "Ctrl+Alt+K"),
                     (l.NotchSize, l.ExpandedSize, l.ReminderSounds, l.MascotIdleSeconds, l.IslandToggleKey));
        Assert.Equal(new[] { "/data/downloads" }, l.DownloadFolders);
    }

    [Fact]
    public void LoadMendsUnknownSizesModeAndEmptyFolders()
    {
        Write("""{ "NotchSize": "90", "ExpandedSize": "huge", "DiscordMode": "Advanced", "DownloadFolders": [] }""");
        var l = AppSettings.Load();
        // Unlike 130 and 115 elsewhere, 90 falls back to Auto here, just as huge does.
        Assert.Equal(("Auto", "Auto", "Simple"), (l.NotchSize, l.ExpandedSize, l.DiscordMode));
        Assert.Equal(new[] { Path.Combine(TestSetup.Home, "Downloads") }, l.DownloadFolders);
    }

    [Fact]
    public void OneValueOfTheWrongTypeKeepsTheOthersAndABadCopy()
    {
        var json = """{ "NotchSize": "115", "MascotIdleSeconds": "lots", "IslandToggleKey": "Ctrl+K", "ReminderSounds": false }""";
        // Removing an older copy first means the last assertion proves that this Load wrote it.
        File.Delete(FilePath + ".bad");
        Write(json);
        var l = AppSettings.Load();
        // 20 is what Load gives when the stored value is not a number.
        Assert.Equal(20, l.MascotIdleSeconds);
        Assert.Equal(("115", "Ctrl+K", false), (l.NotchSize, l.IslandToggleKey, l.ReminderSounds));
        Assert.Equal(json, File.ReadAllText(FilePath + ".bad"));
    }
}
