/*
 * Holds every user setting as one JSON-serialised object in a folder under roaming AppData, plus a
 * small converter for rounded corners. Load reads the file, falls back to a per-property reader if
 * the whole file fails to deserialise, then normalises a few values. Save writes the file through
 * a temp file, updates the Run registry entry for start-up and raises the static Changed event so
 * listeners reapply settings, while SaveQuiet only writes the file. Scale and ExpandedScale turn
 * the size strings into a multiplier.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace BlendIsland;

public sealed class AppSettings
{
    /// <summary>
    /// Static, so subscribers hear every Save from any instance; it is raised only by Save, never
    /// by SaveQuiet or Load.
    /// </summary>
    public static event System.Action? Changed;
    /// <summary>
    /// Every scale is this base times the factor for the chosen size.
    /// </summary>
    const double Base = 0.82;

    public string NotchSize { get; set; } = "Auto";
    public string ExpandedSize { get; set; } = "Auto";
    public string IslandStyle { get; set; } = "Floating";
    public bool StartWithWindows { get; set; }
    public bool MinimalNotch { get; set; }
    public bool ReminderSounds { get; set; } = true;
    public bool HideInFullscreen { get; set; } = true;
    public bool StreamCapture { get; set; } = true;
    public bool Mascot { get; set; } = true;
    public int MascotIdleSeconds { get; set; } = 20;
    public string IslandToggleKey { get; set; } = "Ctrl+Alt+I";
    public int DisplayIndex { get; set; } = -1;
    public string OpenMode { get; set; } = "Hover";
    public bool CoverBackground { get; set; } = true;
    public string AnimationSpeed { get; set; } = "Normal";
    public bool PageIcons { get; set; } = true;
    public bool PageMusic { get; set; } = true;
    public bool PageMixer { get; set; } = true;
    public bool PageDiscord { get; set; } = true;
    public bool PageShelf { get; set; } = true;
    public bool PageTodo { get; set; } = true;
    public bool ShowLyrics { get; set; } = true;
    public bool LyricsInCompact { get; set; } = true;
    public bool TrackChangePopup { get; set; } = true;
    public string CompactMusicStyle { get; set; } = "Clock";
    public bool IslandHidden { get; set; }
    public bool ShowSeconds { get; set; }
    public bool LyricsPanelOpen { get; set; }
    public bool TrackPopupBrowsers { get; set; }

    public bool BlendVolumeKeys { get; set; } = false;
    public string BlendVolUpKey { get; set; } = "Ctrl+Alt+Shift+Up";
    public string BlendVolDownKey { get; set; } = "Ctrl+Alt+Shift+Down";
    public bool MixerOnlyActive { get; set; }
    public bool MixerShowMaster { get; set; } = true;
    public bool VolumeHud { get; set; } = true;

    public bool DiscordEnabled { get; set; } = true;
    public string DiscordMode { get; set; } = "Simple"; // Simple | Advanced
    public string DiscordMuteKey { get; set; } = "Ctrl+Shift+M";
    public string DiscordDeafKey { get; set; } = "Ctrl+Shift+D";
    public bool DiscordMuted { get; set; }
    public bool DiscordDeafened { get; set; }
    public bool DiscordHints { get; set; } = true;
    public string LastPage { get; set; } = "Music";

    public string DiscordClientId { get; set; } = "";
    public string DiscordClientSecret { get; set; } = "";
    public string DiscordRedirectUri { get; set; } = "http://localhost";
    public string DiscordAccessToken { get; set; } = "";
    public string DiscordRefreshToken { get; set; } = "";
    public System.DateTime DiscordTokenExpires { get; set; }
    public bool DiscordNotifications { get; set; } = true;
    public bool DiscordMuteInCompact { get; set; } = true;
    public int NotificationSeconds { get; set; } = 5;

    public bool DownloadsEnabled { get; set; } = true;
    /// <summary>
    /// If the list is empty after loading, Load adds the user's Downloads folder.
    /// </summary>
    public List<string> DownloadFolders { get; set; } = new();
    public bool DownloadCompletePopup { get; set; } = true;
    public bool DownloadAddToShelf { get; set; } = false;

    public bool TodoRemindStart { get; set; } = true;
    public bool TodoRemindEnd { get; set; } = true;
    public int SnoozeMinutes { get; set; } = 10;
    public bool ShelfStartEmpty { get; set; } = false;

    /// <summary>
    /// Computed and read-only, so it is written to JSON but skipped by LoadLenient, which only sets
    /// writable properties.
    /// </summary>
    public double Scale => ScaleOf(NotchSize);
    public double ExpandedScale => ScaleOf(ExpandedSize);

    /// <summary>
    /// Example: "130" gives 0.82 × 1.30 = 1.066; "Auto" or any unknown string falls to AutoScale,
    /// giving 0.82 × 1.15 = 0.943 on a primary screen at least 2400 wide and 0.82 otherwise.
    /// </summary>
    static double ScaleOf(string size) =>
        Base * size switch { "100" => 1.0, "115" => 1.15, "130" => 1.30, "150" => 1.50, _ => AutoScale() };

    /// <summary>
    /// PrimaryScreenWidth is in device-independent units, so a 3840-pixel screen at 150% scaling
    /// reports 2560 and gets 1.15.
    /// </summary>
    static double AutoScale() => SystemParameters.PrimaryScreenWidth >= 2400 ? 1.15 : 1.0;

    public static readonly string Folder = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "BlendIsland");
    static readonly string FilePath = Path.Combine(Folder, "settings.json");
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static AppSettings Load()
    {
        AppSettings s;
        try
        {
            // A missing file gives defaults, and so does a file holding JSON null, which
            // deserialises to null.
            s = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings()
                : new AppSettings();
        }
        catch
        {
            // Any read or parse failure, including a type mismatch in a single property, lands
            // here.
            s = LoadLenient();
        }
        // Sizes outside the known set reset to Auto, the same values the tray menu offers and
        // ScaleOf maps.
        if (s.NotchSize is not ("Auto" or "100" or "115" or "130" or "150")) s.NotchSize = "Auto";
        if (s.ExpandedSize is not ("Auto" or "100" or "115" or "130" or "150")) s.ExpandedSize = "Auto";
        // DiscordMode is reset on every load, so Advanced only holds for the session in which it
        // was chosen.
        s.DiscordMode = "Simple";
        // An empty list always gets the user's Downloads folder, so an empty list never survives a
        // restart.
        if (s.DownloadFolders.Count == 0) s.DownloadFolders.Add(Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads"));
        return s;
    }

    public void Save()
    {
        // The file is written first, then the Run entry, then Changed fires, so listeners see
        // settings already on disk.
        SaveQuiet();
        ApplyStartup();
        Changed?.Invoke();
    }
    public void SaveQuiet()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // Writing to a .tmp file and moving it over the real one keeps the previous settings
            // intact if the write fails part-way.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, FilePath, true);
        }
        catch { }
    }

    // Reads the file one property at a time, so a setting whose type changed between versions
    // only resets that one setting instead of wiping every value the user has configured.
    static AppSettings LoadLenient()
    {
        var s = new AppSettings();
        try
        {
            // The unreadable file is copied to settings.json.bad first, so its text survives the
            // next save.
            File.Copy(FilePath, FilePath + ".bad", true);
            // Comments and trailing commas are tolerated here; a root that is not an object gives
            // full defaults.
            if (JsonNode.Parse(File.ReadAllText(FilePath),
                    documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip })
                is not JsonObject obj)
                return s;
            // Only writable properties are considered, so the computed scales are skipped; JSON
            // names must match the C# property names exactly.
            foreach (var p in typeof(AppSettings).GetProperties()
                         .Where(p => p.CanWrite))
            {
                // Missing or null entries keep the default from the constructor.
                if (!obj.TryGetPropertyValue(p.Name, out var node) || node == null) continue;
                try { p.SetValue(s, node.Deserialize(p.PropertyType)); }
                catch { /* this one property is corrupt or unconvertable; keep its default */ }
            }
        }
        catch { }
        return s;
    }

    /// <summary>
    /// Static and null at first, so the first Save in a run always writes the registry and later
    /// saves only do so when StartWithWindows changes.
    /// </summary>
    static bool? _appliedStartup;
    private void ApplyStartup()
    {
        if (_appliedStartup == StartWithWindows) return;
        _appliedStartup = StartWithWindows;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run", true);
            if (key == null) return;
            // The path is quoted so a space in the install folder keeps it one command; when
            // disabled, the value is removed only if present.
            if (StartWithWindows) key.SetValue("BlendIsland", $"\"{System.Environment.ProcessPath}\"");
            else if (key.GetValue("BlendIsland") != null) key.DeleteValue("BlendIsland");
        }
        catch { }
    }
}

public sealed class HalfHeightRadius : System.Windows.Data.IValueConverter
{
    public object Convert(object value, System.Type t, object p, System.Globalization.CultureInfo c)
    {
        // Half the height gives a pill shape, e.g. 36 → radius 18; a non-double or non-positive
        // value gives square corners.
        double h = value is double d && d > 0 ? d / 2 : 0;
        return new CornerRadius(h);
    }
    /// <summary>
    /// One-way converter: ConvertBack always throws.
    /// </summary>
    public object ConvertBack(object value, System.Type t, object p, System.Globalization.CultureInfo c)
        => throw new System.NotSupportedException();
}
