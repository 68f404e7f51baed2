/*
 * Starts the program as a single instance, builds the shared services once and exposes them
 * through static properties, then shows the island window and a tray icon. Every service is
 * created before IslandWindow is constructed. Services are turned on or off from the settings:
 * ApplyServiceSettings runs once at startup and again after each AppSettings.Changed, which Save
 * raises. The tray menu writes settings directly and reads them back each time it opens. Quit
 * saves, removes the tray icon and stops both Discord services before shutting down.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;
using BlendIsland.Services;
using BlendIsland.Views;
using Icon = System.Drawing.Icon;
using SystemIcons = System.Drawing.SystemIcons;

namespace BlendIsland;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Kept in a field so the owned mutex stays referenced while the app runs; a second launch gets
    /// isNew false and shuts down at once.
    /// </summary>
    static Mutex? _mutex;
    NotifyIcon? _tray;
    IslandWindow? _island;
    SettingsWindow? _settingsWindow;

    /// <summary>
    /// Assigned in OnStartup and null until then despite the null! initializer, which is why
    /// handlers that may fire early use ?. on it.
    /// </summary>
    public static AppSettings Settings { get; private set; } = null!;
    public static MediaService Media { get; private set; } = null!;
    public static AudioService Audio { get; private set; } = null!;
    public static DiscordRpc Discord { get; private set; } = null!;
    public static DiscordKeys DiscordKeys { get; private set; } = null!;
    public static DownloadWatcher Downloads { get; private set; } = null!;
    public static TodoStore Todos { get; private set; } = null!;
    public static ShelfStore Shelf { get; private set; } = null!;
    public static BlendBridge Blend { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        _mutex = new Mutex(true, "BlendIsland.SingleInstance", out bool isNew);
        if (!isNew) { Shutdown(); return; }

        // Marking the exception handled logs it and keeps the UI thread running instead of ending
        // the app; exceptions caught at AppDomain level below can only be logged.
        DispatcherUnhandledException += (_, ex) => { Log(ex.Exception); ex.Handled = true; };
        // SaveQuiet skips ApplyStartup and the Changed event, so ending the session only writes
        // the file.
        SessionEnding += (_, _) => Settings?.SaveQuiet();
        AppDomain.CurrentDomain.UnhandledException += (_, ex) => Log(ex.ExceptionObject as Exception);

        Settings = AppSettings.Load();
        Media = new MediaService(Dispatcher);
        Audio = new AudioService(Dispatcher);
        Discord = new DiscordRpc(Dispatcher);
        DiscordKeys = new DiscordKeys();
        Downloads = new DownloadWatcher(Dispatcher);
        Todos = new TodoStore();
        Shelf = new ShelfStore(Settings.ShelfStartEmpty);

        Blend = new BlendBridge(Dispatcher);
        // A launch with --blend is the only case where BlendBridge.QuitRequested closes the app;
        // without the flag the request is ignored.
        bool fromBlend = System.Array.IndexOf(e.Args, "--blend") >= 0;
        Blend.QuitRequested += () => { if (fromBlend) Quit(); };

        _island = new IslandWindow();
        _island.Show();
        CreateTray();
        // Runs once here so the services match the loaded settings even if nothing is ever saved;
        // the subscription below covers later changes.
        ApplyServiceSettings();
        AppSettings.Changed += ApplyServiceSettings;

        // With --settings the settings window opens right after the island.
        if (System.Array.IndexOf(e.Args, "--settings") >= 0) ShowSettings();

        // Awaited last, so the window and tray are already up before media initialisation
        // finishes; since OnStartup is async void, an exception here reaches the dispatcher
        // handler registered above.
        await Media.InitAsync();
    }

    private void ApplyServiceSettings()
    {
        // When Discord is enabled exactly one client runs: Advanced selects the RPC client and any
        // other mode the key-based one; both stop when Discord is disabled.
        bool advanced = Settings.DiscordMode == "Advanced";
        if (Settings.DiscordEnabled && advanced) Discord.Start(); else Discord.Stop();
        if (Settings.DiscordEnabled && !advanced) DiscordKeys.Start(); else DiscordKeys.Stop();
        if (Settings.DownloadsEnabled) Downloads.Start(); else Downloads.Stop();
    }

    public void ShowSettings(string? page = null)
    {
        // Reuses the open window; Closed clears the field so the next call builds a fresh one.
        if (_settingsWindow == null)
        {
            _settingsWindow = new SettingsWindow();
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            _settingsWindow.Show();
        }
        if (page != null) _settingsWindow.Navigate(page);
        if (_settingsWindow.WindowState == WindowState.Minimized)
            _settingsWindow.WindowState = WindowState.Normal;
        // Setting Topmost on and then off raises the window above others without leaving it pinned
        // on top, and Activate then gives it focus.
        _settingsWindow.Topmost = true;
        _settingsWindow.Topmost = false;
        _settingsWindow.Activate();
    }

    private void CreateTray()
    {
        _tray = new NotifyIcon
        {
            Icon = MakeIcon(),
            Text = "Blend Island",
            Visible = true
        };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Settings…", null, (_, _) => ShowSettings());
        menu.Items.Add(new ToolStripSeparator());
        // CheckOnClick flips Checked before Click runs, so each handler stores the new state; Save
        // then raises Changed so the rest of the app reacts.
        var startup = new ToolStripMenuItem("Start with Windows") { CheckOnClick = true };
        startup.Click += (_, _) => { Settings.StartWithWindows = startup.Checked; Settings.Save(); };
        var minimal = new ToolStripMenuItem("Minimal island") { CheckOnClick = true };
        minimal.Click += (_, _) => { Settings.MinimalNotch = minimal.Checked; Settings.Save(); };
        var mascot = new ToolStripMenuItem("Mascot") { CheckOnClick = true };
        mascot.Click += (_, _) => { Settings.Mascot = mascot.Checked; Settings.Save(); };
        var hide = new ToolStripMenuItem("Hide island") { CheckOnClick = true };
        hide.Click += (_, _) => { Settings.IslandHidden = hide.Checked; Settings.Save(); };
        var noOpen = new ToolStripMenuItem("Never open (pin closed)") { CheckOnClick = true };
        // Unchecking always stores Hover, whatever open mode was set before.
        noOpen.Click += (_, _) => { Settings.OpenMode = noOpen.Checked ? "Never" : "Hover"; Settings.Save(); };
        var size = new ToolStripMenuItem("Island size");
        foreach (var s in new[] { "Auto", "100", "115", "130", "150" })
        {
            // Tag keeps the raw value, e.g. "130" shown as "130%", for comparison with NotchSize
            // when the menu opens.
            var item = new ToolStripMenuItem(s == "Auto" ? s : s + "%") { Tag = s };
            item.Click += (_, _) => { Settings.NotchSize = s; Settings.Save(); };
            size.DropDownItems.Add(item);
        }
        menu.Items.AddRange(new ToolStripItem[] { startup, mascot, minimal, size, noOpen, hide,
            new ToolStripSeparator() });
        menu.Items.Add("About Blend Island", null, (_, _) => ShowSettings("About"));
        menu.Items.Add("Exit", null, (_, _) => Quit());
        // Check marks are refreshed from Settings on every opening, since the values may have
        // changed elsewhere since the last one.
        menu.Opening += (_, _) =>
        {
            startup.Checked = Settings.StartWithWindows;
            minimal.Checked = Settings.MinimalNotch;
            hide.Checked = Settings.IslandHidden;
            mascot.Checked = Settings.Mascot;
            noOpen.Checked = Settings.OpenMode == "Never";
            foreach (ToolStripMenuItem item in size.DropDownItems)
                item.Checked = (string?)item.Tag == Settings.NotchSize;
        };
        _tray.ContextMenuStrip = menu;
        _tray.MouseClick += (_, e) =>
        {
            // Left click opens settings; right click shows the context menu.
            if (e.Button == MouseButtons.Left) ShowSettings();
        };
    }

    static Icon MakeIcon()
    {
        var uri = new Uri("pack://application:,,,/Assets/icon.ico");
        using var stream = GetResourceStream(uri).Stream;
        // Asks for the system small-icon size so the tray gets the matching frame from the .ico.
        return new Icon(stream, SystemInformation.SmallIconSize);
    }

    public void Quit()
    {
        // Saves without raising Changed, hides and disposes the tray icon so it does not linger in
        // the notification area, and stops both Discord services before Shutdown.
        Settings?.SaveQuiet();
        if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
        Discord?.Stop();
        DiscordKeys?.Stop();
        Shutdown();
    }

    private static void Log(Exception? ex)
    {
        // Any failure while logging is swallowed so the exception handlers calling this cannot
        // throw themselves; each entry is appended with a universal sortable timestamp.
        try
        {
            Directory.CreateDirectory(AppSettings.Folder);
            File.AppendAllText(Path.Combine(AppSettings.Folder, "error.log"),
                $"[{DateTime.Now:u}] {ex}\n\n");
        }
        catch { }
    }
}
