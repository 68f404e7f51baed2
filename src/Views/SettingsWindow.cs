/*
 * Builds the settings window in code: a sidebar of category buttons, and a page host that is
 * emptied and refilled each time a category is chosen. Navigate highlights the chosen button,
 * detaches any Discord status listener, clears PageHost and calls the page builder for that key.
 * Each page builder stacks a heading, section cards and rows using the shared helpers Heading,
 * Section, Row, Note, Toggle, Segments, TextField, ShortcutField and PillButton. Every control
 * reads its starting value through a getter delegate, writes through a setter delegate and calls
 * App.Settings.Save, so each page reflects the settings as they were when it was built.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using BlendIsland.Services;
using MediaColor = System.Windows.Media.Color;

namespace BlendIsland.Views;

/// <summary>Settings: a sidebar of categories and custom iOS-style controls.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Refreshes the Advanced Discord status text when App.Discord raises StateChanged. It is only
    /// set while that page is shown. Navigate and the window's Closed handler unsubscribe it, so a
    /// discarded page's TextBlock stops receiving updates.
    /// </summary>
    Action? _discordHook;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Sidebar categories in display order. The key becomes each nav button's Tag and must match a
    /// case in Navigate's switch. The colour string is parsed by BrushConverter for the icon tile.
    /// </summary>
    internal static readonly (string key, string title, string glyph, string color)[] Pages =
    [
        ("General", "General", "\uE713", "#8E8E93"),
        ("Display", "Display", "\uE7F4", "#5E5CE6"),
        ("Appearance", "Appearance", "\uE790", "#48484A"),
        ("Music", "Music and lyrics", "\uE8D6", "#FF375F"),
        ("Mixer", "Sound mixer", "\uE9E9", "#30B0C7"),
        ("Discord", "Discord", "\uE8BD", "#5865F2"),
        ("Downloads", "Downloads", "\uE896", "#0A84FF"),
        ("Shelf", "Shelf", "\uE8B7", "#FF9F0A"),
        ("To-do", "To-do", "\uE73E", "#30D158"),
    ];

    /// <summary>
    /// Returns App.Settings on every access, so the lambdas below always act on the current
    /// settings object.
    /// </summary>
    static AppSettings S => App.Settings;

    public SettingsWindow()
    {
        InitializeComponent();
        // Adds the category buttons to the top list. About goes into the separate bottom list, and
        // Navigate scans both lists when it highlights a button.
        foreach (var (key, title, glyph, color) in Pages)
            Nav.Children.Add(NavButton(key, title, glyph, color));
        BottomNav.Children.Add(NavButton("About", "About", "\uE946", "#636366"));

        // Unhooks the Discord status listener when the window closes, so App.Discord no longer
        // holds the closure and its TextBlock.
        Closed += (_, _) => { if (_discordHook is not null) App.Discord.StateChanged -= _discordHook; };
        // The window handle only exists once SourceInitialized fires, so the DWM attributes are
        // applied here rather than in the constructor.
        SourceInitialized += (_, _) => RoundCorners();
        // Builds the first page. This matches the field's initial value "General".
        Navigate("General");
    }

    // ── Window chrome ───────────────────────────────────────────────────────────

    void Drag(object s, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, hence the state check. Only clicks whose
        // original source is a Border or Grid start a drag, so clicks on text boxes, switches and
        // buttons keep working; the clickable Borders (nav buttons, screen tiles) mark the press
        // handled, so it never reaches here. The right column's Transparent background makes its
        // empty area hit-testable for this.
        if (e.ButtonState == MouseButtonState.Pressed && e.OriginalSource is Border or Grid) DragMove();
    }

    /// <summary>
    /// Wired to a mouse event rather than a Click, so any element with that handler can close the
    /// window.
    /// </summary>
    void Close_Click(object s, MouseButtonEventArgs e) => Close();

    /// <summary>
    /// Returns a sidebar entry with a coloured 24×24 icon tile and a label. The key is stored in
    /// Tag, so Navigate can tell which entry is selected.
    /// </summary>
    Border NavButton(string key, string label, string glyph, string color)
    {
        var icon = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(6),
            Background = (Brush)new BrushConverter().ConvertFromString(color)!,
            Child = new TextBlock
            {
                Text = glyph, FontFamily = (FontFamily)FindResource("Icons"), FontSize = 13,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(icon);
        content.Children.Add(new TextBlock
        {
            Text = label, FontSize = 13, Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });

        var b = new Border
        {
            Child = content, Padding = new Thickness(6, 5, 6, 5), CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 1, 0, 1), Tag = key, Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
        };
        // Marks the press handled so it does not bubble to Drag and start a window move.
        // Navigation then happens on button release.
        b.MouseLeftButtonDown += (_, e) => e.Handled = true;
        b.MouseLeftButtonUp += (_, _) => Navigate(key);
        // Hover shading is skipped for the selected entry, so the darker selected background set
        // by Navigate is never replaced or cleared by mouse movement.
        b.MouseEnter += (_, _) => { if (_current != key) b.Background = new SolidColorBrush(MediaColor.FromRgb(0x22, 0x22, 0x24)); };
        b.MouseLeave += (_, _) => { if (_current != key) b.Background = Brushes.Transparent; };
        return b;
    }

    /// <summary>
    /// Key of the page now shown. The hover handlers read it so they leave the selected entry
    /// alone.
    /// </summary>
    string _current = "General";

    /// <summary>
    /// Rebuilds the whole page for the given key. Every page builder appends to PageHost, so the
    /// host must be cleared first. Any key without its own case, including "About", falls through
    /// to the About page.
    /// </summary>
    public void Navigate(string key)
    {
        _current = key;
        // Repaints every sidebar entry so that only the one whose Tag equals the key has the
        // selected background. This also wipes any leftover hover shading.
        foreach (var b in Nav.Children.OfType<Border>().Concat(BottomNav.Children.OfType<Border>()))
            b.Background = (string)b.Tag! == key
                ? new SolidColorBrush(MediaColor.FromRgb(0x2C, 0x2C, 0x2E))
                : Brushes.Transparent;

        // Drops the old page's Discord listener before its controls are discarded. Only the
        // Discord page sets it again.
        if (_discordHook is not null) { App.Discord.StateChanged -= _discordHook; _discordHook = null; }
        PageHost.Children.Clear();

        switch (key)
        {
            case "General": General(); break;
            case "Display": Display(); break;
            case "Appearance": Appearance(); break;
            case "Music": Music(); break;
            case "Mixer": Mixer(); break;
            case "Discord": Discord(); break;
            case "Downloads": Downloads(); break;
            case "Shelf": Shelf(); break;
            case "To-do": Todo(); break;
            // The default branch catches "About" and any unknown key.
            default: About(); break;
        }

        // New page content slides down-in and fades.
        var slide = new TranslateTransform(0, 6);
        // A new TranslateTransform is made on each navigation, and BeginAnimation replaces any
        // opacity animation still running from an earlier switch. This way fast clicking restarts
        // the entrance animation cleanly.
        PageHost.RenderTransform = slide;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        PageHost.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease });
        slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(6, 0, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
    }

    /// <summary>Rounded corners, dark title mode and a dark grey border from DWM.</summary>
    void RoundCorners()
    {
        // Each call passes a 4-byte int by reference, which matches the size argument of 4.
        nint hwnd = new WindowInteropHelper(this).Handle;
        int corner = 2, dark = 1, border = 0x3C3A3A;
        DwmSetWindowAttribute(hwnd, 33, ref corner, 4);
        DwmSetWindowAttribute(hwnd, 20, ref dark, 4);
        DwmSetWindowAttribute(hwnd, 34, ref border, 4);
    }

    // ── Pages ───────────────────────────────────────────────────────────────────

    void General()
    {
        Heading("General");
        var card = Section("Startup");
        // Each Toggle row maps a bool setting straight to a switch. The getter sets the starting
        // state and the setter runs on click, followed by a save.
        Toggle(card, "Start with Windows", null, () => S.StartWithWindows, v => S.StartWithWindows = v);
        // The switch shows the inverse of IslandHidden, so "on" means visible. The setter inverts
        // the value again when it stores it.
        Toggle(card, "Show the island", "Turn off to hide it completely (Blend Island keeps running in the tray)",
            () => !S.IslandHidden, v => S.IslandHidden = !v);
        ShortcutField(card, "Show / hide shortcut", () => S.IslandToggleKey, v => S.IslandToggleKey = v);

        card = Section("Island");
        // Both size rows share these options. The stored value is the first string, for example
        // "115", and the second string is the label shown.
        var sizes = new[] { ("Auto", "Auto"), ("100", "100%"), ("115", "115%"), ("130", "130%"), ("150", "150%") };
        Segments(card, "Island size", "The small pill and its popups", sizes, () => S.NotchSize, v => S.NotchSize = v);
        Segments(card, "Opened size", "The island when you hover or click it", sizes, () => S.ExpandedSize, v => S.ExpandedSize = v);
        Segments(card, "Style", "Floating pill like iPhone, or attached to the top edge",
            [("Floating", "Floating"), ("Attached", "Notch")], () => S.IslandStyle, v => S.IslandStyle = v);
        Toggle(card, "Mascot", "When you're away, the island turns into a face that looks around, blinks and waves",
            () => S.Mascot, v => S.Mascot = v);
        // The option values are seconds as strings. The getter turns the stored int into a string
        // to find the matching segment, and the setter parses it back. A stored value that is not
        // listed, such as 30, leaves no segment checked.
        Segments(card, "Show the face after", null,
            [("10", "10 s"), ("20", "20 s"), ("60", "1 min"), ("300", "5 min")],
            () => S.MascotIdleSeconds.ToString(), v => S.MascotIdleSeconds = int.Parse(v));
        Toggle(card, "Minimal island", "A smaller, slimmer pill", () => S.MinimalNotch, v => S.MinimalNotch = v);
        Toggle(card, "Show seconds", null, () => S.ShowSeconds, v => S.ShowSeconds = v);

        card = Section("Pages");
        Toggle(card, "Now Playing", null, () => S.PageMusic, v => S.PageMusic = v);
        Toggle(card, "Sound mixer", null, () => S.PageMixer, v => S.PageMixer = v);
        Toggle(card, "Discord", null, () => S.PageDiscord, v => S.PageDiscord = v);
        Toggle(card, "Shelf", null, () => S.PageShelf, v => S.PageShelf = v);
        Toggle(card, "To-do", null, () => S.PageTodo, v => S.PageTodo = v);

        card = Section("Sounds");
        Toggle(card, "Reminder sounds", "Chime for to-do reminders",
            () => S.ReminderSounds, v => S.ReminderSounds = v);

        card = Section("Full screen");
        Toggle(card, "Hide in full screen", "Games, videos and slides that fill the screen",
            () => S.HideInFullscreen, v => S.HideInFullscreen = v);

        card = Section("Streaming");
        Toggle(card, "Show in OBS and stream apps",
            "Lists the island in Window Capture (OBS, TikTok Live Studio); turn off \"Hide in full screen\" to keep it on while gaming",
            () => S.StreamCapture, v => S.StreamCapture = v);
    }

    void Display()
    {
        Heading("Display");
        var card = Section("Island screen");
        // Draws a miniature of the desktop layout, with one clickable tile per screen, using
        // Windows Forms screen bounds in pixels.
        var screens = System.Windows.Forms.Screen.AllScreens;
        var canvas = new Canvas { Height = 150, Margin = new Thickness(0, 8, 0, 8) };
        // Finds the bounding box around all screens. One scale factor k is then chosen so the box
        // fits about 400×140 units without distortion.
        int minX = screens.Min(s => s.Bounds.Left), minY = screens.Min(s => s.Bounds.Top);
        int maxX = screens.Max(s => s.Bounds.Right), maxY = screens.Max(s => s.Bounds.Bottom);
        double scale = 400.0 / (maxX - minX), vscale = 140.0 / (maxY - minY);
        // Example: two 1920×1080 screens side by side give a box of 3840×1080. That makes scale
        // 400/3840 ≈ 0.104 and vscale 140/1080 ≈ 0.130, so k ≈ 0.104.
        double k = Math.Min(scale, vscale);
        // Centres the miniature horizontally in a 440-wide area. In the example, (440 −
        // 3840·0.104)/2 = 20.
        double ox = (440 - (maxX - minX) * k) / 2;
        // Uses the saved DisplayIndex if it is still a valid index. Otherwise it falls back to the
        // primary screen. If no screen reports Primary, FindIndex returns −1 and no tile is
        // highlighted.
        int current = S.DisplayIndex is >= 0 && S.DisplayIndex < screens.Length ? S.DisplayIndex
            : Array.FindIndex(screens, s => s.Primary);
        for (int i = 0; i < screens.Length; i++)
        {
            var screen = screens[i];
            // Copies the loop index so each tile's click handler keeps its own screen number.
            int idx = i;
            bool active = i == current;
            var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            content.Children.Add(new TextBlock { Text = (i + 1).ToString(), FontSize = 18, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
            content.Children.Add(new TextBlock
            {
                Text = $"{screen.Bounds.Width}×{screen.Bounds.Height}{(screen.Primary ? " · Main" : "")}", FontSize = 10,
                Foreground = (Brush)FindResource("SubText"), HorizontalAlignment = HorizontalAlignment.Center,
            });
            var mini = new Grid();
            mini.Children.Add(content);
            if (active)
                mini.Children.Add(new Border
                {
                    Width = 24, Height = 5, CornerRadius = new CornerRadius(2.5),
                    Background = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 4, 0, 0),
                });
            // The tile is 4 units smaller than the scaled screen, which leaves a gap between
            // adjacent screens. In the example each tile is about 196×108.
            var tile = new Border
            {
                Width = screen.Bounds.Width * k - 4, Height = screen.Bounds.Height * k - 4,
                CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(MediaColor.FromRgb(0x3A, 0x3A, 0x3C)),
                BorderBrush = active ? (Brush)FindResource("Green") : Brushes.Transparent, BorderThickness = new Thickness(2),
                Cursor = Cursors.Hand, Child = mini,
            };
            tile.MouseLeftButtonDown += (_, e) => e.Handled = true;
            // Saves the chosen screen, then rebuilds the page so the green border and white bar
            // move to the new tile.
            tile.MouseLeftButtonUp += (_, _) => { S.DisplayIndex = idx; S.Save(); Navigate("Display"); };
            // Positions are offsets from the bounding box's top-left corner, so screens with
            // negative coordinates still land inside the canvas.
            Canvas.SetLeft(tile, ox + (screen.Bounds.Left - minX) * k);
            Canvas.SetTop(tile, (screen.Bounds.Top - minY) * k);
            canvas.Children.Add(tile);
        }
        // A row with only a title serves as the caption, and the canvas is added below it, outside
        // the row grid.
        Row(card, "Click a screen to move the island there", null, null);
        card.Children.Add(canvas);
    }

    void Appearance()
    {
        Heading("Appearance");
        var card = Section("Island");
        // Option values are stored as the literal strings "Hover", "Click" and "Never".
        Segments(card, "Open the island", "Never = pinned closed; popups like notifications still show",
            [("Hover", "Hover"), ("Click", "Click"), ("Never", "Never")], () => S.OpenMode, v => S.OpenMode = v);
        Toggle(card, "Cover colour background", "Tint the opened island with the colour of the album cover",
            () => S.CoverBackground, v => S.CoverBackground = v);
        Toggle(card, "Quick-access bar", "Page icons and settings when you hover the page dots",
            () => S.PageIcons, v => S.PageIcons = v);
        card = Section("Motion");
        Segments(card, "Animation speed", null, [("Normal", "Normal"), ("Fast", "Fast")],
            () => S.AnimationSpeed, v => S.AnimationSpeed = v);
    }

    void Music()
    {
        Heading("Music and lyrics");
        var card = Section("Now playing");
        Segments(card, "Small island while music plays", "Clock is the most compact",
            [("Clock", "Clock"), ("Cover", "Cover"), ("Both", "Both")],
            () => S.CompactMusicStyle, v => S.CompactMusicStyle = v);
        Toggle(card, "Song change popup", "Briefly show the new song in the island",
            () => S.TrackChangePopup, v => S.TrackChangePopup = v);
        Toggle(card, "Popup for browser tabs too", "Chrome, Edge, Firefox… (YouTube, TikTok)",
            () => S.TrackPopupBrowsers, v => S.TrackPopupBrowsers = v);

        card = Section("Lyrics");
        Toggle(card, "Show lyrics", "From LRCLIB, a community-contributed lyrics database",
            () => S.ShowLyrics, v => S.ShowLyrics = v);
        Toggle(card, "Lyrics next to the player", "A lyrics panel beside the player (also the speech-bubble button)",
            () => S.LyricsPanelOpen, v => S.LyricsPanelOpen = v);
        Toggle(card, "Lyrics in the small island", "Shows the current line while lyrics are on (speech-bubble button)",
            () => S.LyricsInCompact, v => S.LyricsInCompact = v);

        // Describes keyboard shortcuts that must be set in the Blend app itself before this toggle
        // has any effect.
        card = Section("Blend app volume");
        Note(card,
            "Blend keeps its own volume on top of the Windows mixer. To change it from the island:\n" +
            "In Blend: Ustawienia → Skróty → Głośniej / Ciszej (globalne) → set the shortcuts below, then turn this on.");
        Toggle(card, "Control Blend's own volume", "The island presses Blend's global shortcuts (5% per press)",
            () => S.BlendVolumeKeys, v => S.BlendVolumeKeys = v);
        // These two fields record the shortcuts the island will press. Capture works as in
        // ShortcutField.
        ShortcutField(card, "Głośniej (global)", () => S.BlendVolUpKey, v => S.BlendVolUpKey = v);
        ShortcutField(card, "Ciszej (global)", () => S.BlendVolDownKey, v => S.BlendVolDownKey = v);
    }

    void Mixer()
    {
        Heading("Sound mixer");
        var card = Section("Mixer");
        Toggle(card, "Show system volume", "Master volume slider on top of the app list",
            () => S.MixerShowMaster, v => S.MixerShowMaster = v);
        Toggle(card, "Only apps playing sound", "Hide apps that have audio open but are silent",
            () => S.MixerOnlyActive, v => S.MixerOnlyActive = v);
        Note(card, "App volumes stay in sync with the Windows volume mixer — change one and the other follows.");
        card = Section("HUD");
        Toggle(card, "Volume indicator", "Show the island when the system volume changes",
            () => S.VolumeHud, v => S.VolumeHud = v);
    }

    void Discord()
    {
        Heading("Discord");
        var card = Section("Connection");
        Toggle(card, "Discord integration", "Mute and deafen from the island",
            () => S.DiscordEnabled, v => S.DiscordEnabled = v);
        // The page is rebuilt after the change is saved, so it shows the chosen mode's rows.
        Segments(card, "Mode", "Simple presses Discord's shortcuts; Advanced connects to Discord with your own app",
            [("Simple", "Simple"), ("Advanced", "Advanced")], () => S.DiscordMode,
            v => { S.DiscordMode = v; Dispatcher.BeginInvoke(() => Navigate("Discord")); });

        // The rows depend on the mode saved when this page was built. Changing the segment
        // triggers a rebuild so the other set of rows appears.
        if (S.DiscordMode == "Advanced")
        {
            card = Section("Advanced");
            TextField(card, "Client ID", () => S.DiscordClientId, v => S.DiscordClientId = v, false);
            TextField(card, "Client secret", () => S.DiscordClientSecret, v => S.DiscordClientSecret = v, true);
            TextField(card, "Redirect URI", () => S.DiscordRedirectUri, v => S.DiscordRedirectUri = v, false);
            // Shows the current App.Discord.Status at build time, and _discordHook then keeps it
            // updated. The TextBlock is passed to Row as the subtitle element, not as a string.
            var status = new TextBlock { Text = App.Discord.Status, FontSize = 11, Foreground = (Brush)FindResource("SubText"), TextWrapping = TextWrapping.Wrap };
            _discordHook = () => status.Text = App.Discord.Status;
            App.Discord.StateChanged += _discordHook;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(PillButton("Connect", () => App.Discord.Authorize()));
            buttons.Children.Add(PillButton("Log out", () => App.Discord.Logout()));
            Row(card, "Status", status, buttons);
            Toggle(card, "Notifications", "Show Discord notifications in the island",
                () => S.DiscordNotifications, v => S.DiscordNotifications = v);
        }
        else
        {
            card = Section("Shortcuts (like a Stream Deck)");
            Note(card,
                "Blend Island presses Discord's own keyboard shortcuts, so there is nothing to connect.\n" +
                "In Discord: User Settings → Keybinds → Add a Keybind\n" +
                "•  Toggle Mute  →  the shortcut below\n" +
                "•  Toggle Deafen  →  the shortcut below");
            ShortcutField(card, "Toggle Mute", () => S.DiscordMuteKey, v => S.DiscordMuteKey = v);
            ShortcutField(card, "Toggle Deafen", () => S.DiscordDeafKey, v => S.DiscordDeafKey = v);
            // Reset is offered because the island cannot see mute changes made inside Discord
            // itself.
            Row(card, "Out of sync?", "If you muted with the mouse inside Discord, the island can't see it. Reset its state here.",
                PillButton("Reset", () => App.DiscordKeys.Reset()));
        }

        card = Section("In the island");
        Toggle(card, "Microphone indicator", "Mic in the small island while you're in a call (red when muted)",
            () => S.DiscordMuteInCompact, v => S.DiscordMuteInCompact = v);
        Toggle(card, "Button hints", "Show the shortcut above Mute / Deafen when you hover them",
            () => S.DiscordHints, v => S.DiscordHints = v);
    }

    /// <summary>A capture-on-focus shortcut field.</summary>
    void ShortcutField(StackPanel card, string title, Func<string?> get, Action<string> set)
    {
        // Read-only, so typing never edits the text directly. Keys are captured in PreviewKeyDown
        // instead, and the box only shows the formatted shortcut.
        var tb = new TextBox
        {
            Text = DiscordKeys.Pretty(get()), Width = 180, IsReadOnly = true,
            Style = (Style)FindResource("DarkTextBox"), Cursor = Cursors.Hand, ToolTip = "Click, then press the shortcut",
        };
        // While focused the box shows a prompt. When focus leaves, the saved value is shown again,
        // so Escape or clicking away restores it without saving.
        tb.GotKeyboardFocus += (_, _) => tb.Text = "Press a shortcut…";
        tb.LostKeyboardFocus += (_, _) => tb.Text = DiscordKeys.Pretty(get());
        tb.PreviewKeyDown += (_, e) =>
        {
            // Every key press is swallowed so nothing reaches the read-only box or the window.
            e.Handled = true;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // A modifier pressed alone does not finish the capture. The box keeps waiting for a
            // non-modifier key.
            if (key is Key.LeftAlt or Key.RightAlt or Key.LeftCtrl or Key.RightCtrl or
                Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
            if (key == Key.Escape) { Keyboard.ClearFocus(); return; }
            // Modifiers are always written in the order Ctrl, Shift, Alt, whatever order they were
            // pressed in. For example, Shift+Ctrl+M is built as "Ctrl+Shift+M" before being passed
            // through DiscordKeys.Pretty.
            var parts = new List<string>();
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
            // The main key is named with the Windows Forms Keys enum for its virtual-key code, so
            // the digit 1 becomes "D1".
            var main = (System.Windows.Forms.Keys)KeyInterop.VirtualKeyFromKey(key);
            parts.Add(main.ToString());
            var value = DiscordKeys.Pretty(string.Join("+", parts));
            set(value);
            S.Save();
            tb.Text = value;
            // Clearing focus ends the capture. LostKeyboardFocus then shows the saved value.
            Keyboard.ClearFocus();
        };
        Row(card, title, null, tb);
    }

    // ── Downloads ───────────────────────────────────────────────────────────────

    void Downloads()
    {
        Heading("Downloads");
        var card = Section("Downloads");
        Toggle(card, "Show downloads", "Browser downloads and Microsoft Store installs in progress",
            () => S.DownloadsEnabled, v => S.DownloadsEnabled = v);
        Toggle(card, "Popup when finished", "With buttons to open the file or its folder",
            () => S.DownloadCompletePopup, v => S.DownloadCompletePopup = v);
        Toggle(card, "Add finished files to Shelf", null,
            () => S.DownloadAddToShelf, v => S.DownloadAddToShelf = v);

        card = Section("Watched folders");
        // Iterates over a copy of the folder list. Each Remove button deletes its folder, saves
        // and rebuilds the page.
        foreach (var folder in S.DownloadFolders.ToList())
            Row(card, folder, null, PillButton("Remove", () => { S.DownloadFolders.Remove(folder); S.Save(); Navigate("Downloads"); }));
        Row(card, "Add a folder", "Where your browser saves downloads", PillButton("Add…", () =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Download folder" };
            // A folder already in the list is skipped, so duplicates are never added. Cancelling
            // the dialog changes nothing.
            if (dialog.ShowDialog(this) == true && !S.DownloadFolders.Contains(dialog.FolderName))
            {
                S.DownloadFolders.Add(dialog.FolderName);
                S.Save();
                Navigate("Downloads");
            }
        }));
    }

    // ── Shelf ───────────────────────────────────────────────────────────────────

    void Shelf()
    {
        Heading("Shelf");
        var card = Section("Shelf");
        Toggle(card, "Start with an empty Shelf", "Files from your last session are cleared when Blend Island starts",
            () => S.ShelfStartEmpty, v => S.ShelfStartEmpty = v);
        // The count is read once, when the page is built. Clear all rebuilds the page so the
        // subtitle shows the new count.
        Row(card, "Files on the Shelf", $"{App.Shelf.Items.Count} item(s)", PillButton("Clear all", () => { App.Shelf.Clear(); Navigate("Shelf"); }));
        Note(card, "Drag files onto the island to keep them handy, then drag them out wherever you need them.");
    }

    // ── To-do ───────────────────────────────────────────────────────────────────

    void Todo()
    {
        Heading("To-do");
        var card = Section("Reminders");
        Toggle(card, "When a task starts", null, () => S.TodoRemindStart, v => S.TodoRemindStart = v);
        Toggle(card, "When time is up", null, () => S.TodoRemindEnd, v => S.TodoRemindEnd = v);
        // As with the mascot delay, minutes are matched and stored through string conversion, so
        // only 5, 10 or 15 show a checked segment.
        Segments(card, "Snooze for", null, [("5", "5 min"), ("10", "10 min"), ("15", "15 min")],
            () => S.SnoozeMinutes.ToString(), v => S.SnoozeMinutes = int.Parse(v));
    }

    void About()
    {
        var header = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 20) };
        header.Children.Add(new System.Windows.Controls.Image
        {
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")),
            Width = 84, Height = 84,
        });
        header.Children.Add(new TextBlock { Text = "Blend Island", FontSize = 22, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) });
        // Shows major.minor.build from the assembly version.
        header.Children.Add(new TextBlock { Text = "Version " + typeof(App).Assembly.GetName().Version!.ToString(3), FontSize = 12, Foreground = (Brush)FindResource("SubText"), HorizontalAlignment = HorizontalAlignment.Center });
        header.Children.Add(new TextBlock { Text = "A dynamic island for Windows", FontSize = 13, Foreground = (Brush)FindResource("SubText"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
        PageHost.Children.Add(header);

        var card = Section("Info");
        // Each link goes through Open, which hands the URL or folder to the shell.
        Row(card, "Lyrics", null, PillButton("LRCLIB", () => Open("https://lrclib.net")));
        Row(card, "Settings folder", null, PillButton("Open", () => Open(AppSettings.Folder)));
        // Ends the application through App.Quit, not just this window.
        Row(card, "Quit Blend Island", null, PillButton("Quit", () => ((App)Application.Current).Quit()));
    }

    // ── Building blocks ───────────────────────────────────────────────────────

    void Heading(string t) => PageHost.Children.Add(new TextBlock
    {
        Text = t, FontSize = 20, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 16),
    });

    /// <summary>
    /// Adds a small caption and a rounded card to PageHost, then returns the card's inner
    /// StackPanel. Rows and notes go into that panel.
    /// </summary>
    StackPanel Section(string label)
    {
        PageHost.Children.Add(new TextBlock
        {
            Text = label, FontSize = 12, Foreground = (Brush)FindResource("SubText"),
            Margin = new Thickness(6, 4, 0, 6),
        });
        var card = new StackPanel();
        PageHost.Children.Add(new Border
        {
            Background = (Brush)FindResource("Chip"), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 2, 14, 2), Margin = new Thickness(0, 0, 0, 14), Child = card,
        });
        return card;
    }

    /// <summary>
    /// Adds one row to a card: title and optional subtitle on the left, and an optional control in
    /// an auto-width right column. The subtitle may be plain text or any UIElement, such as a live
    /// status TextBlock.
    /// </summary>
    void Row(StackPanel card, string title, object? sub, FrameworkElement? right)
    {
        // A hairline separator is added before every row except the first. Its −14 right margin
        // extends it through the card's 14-unit right padding to the edge.
        if (card.Children.Count > 0)
            card.Children.Add(new Border
            {
                Height = 1, Background = (Brush)FindResource("Line"),
                Margin = new Thickness(0, 0, -14, 0),
            });

        var grid = new Grid { MinHeight = 44 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 8, 12, 8) };
        texts.Children.Add(new TextBlock { Text = title, FontSize = 13, TextWrapping = TextWrapping.Wrap });
        if (sub is string s)
            texts.Children.Add(new TextBlock
            {
                Text = s, FontSize = 11, Foreground = (Brush)FindResource("SubText"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
            });
        else if (sub is UIElement e) texts.Children.Add(e);
        grid.Children.Add(texts);
        if (right is not null)
        {
            // The caller's control is centred vertically and placed in column 1. This changes
            // properties on the element passed in.
            right.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);
        }
        card.Children.Add(grid);
    }

    /// <summary>
    /// Adds wrapped grey help text to a card, with the same separator rule as Row.
    /// </summary>
    void Note(StackPanel card, string text)
    {
        if (card.Children.Count > 0)
            card.Children.Add(new Border
            {
                Height = 1, Background = (Brush)FindResource("Line"), Margin = new Thickness(0, 0, -14, 0),
            });
        card.Children.Add(new TextBlock
        {
            Text = text, FontSize = 12, Foreground = (Brush)FindResource("SubText"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 10), LineHeight = 19,
        });
    }

    void Toggle(StackPanel card, string title, string? sub, Func<bool> get, Action<bool> set)
    {
        // The starting state is set in the initializer, before the handler is attached. The switch
        // saves on Click, which fires only for user input, so building the page never writes
        // settings. A null IsChecked is stored as false.
        var cb = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = get() };
        cb.Click += (_, _) => { set(cb.IsChecked == true); S.Save(); };
        Row(card, title, sub, cb);
    }

    /// <summary>A segmented iOS control of mutually exclusive options.</summary>
    void Segments(StackPanel card, string title, string? sub, (string value, string label)[] options,
        Func<string?> get, Action<string> set)
    {
        // A fresh GUID group name makes each segmented control its own exclusive group, separate
        // from every other set of radio buttons in the window.
        string group = Guid.NewGuid().ToString();
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (value, label) in options)
        {
            // The initial check happens before Checked is subscribed, so building the row does not
            // call the setter. If the stored value matches no option, every segment stays
            // unchecked.
            var rb = new RadioButton { Content = label, GroupName = group, Style = (Style)FindResource("Segment"), IsChecked = get() == value };
            // Only the newly selected button raises Checked, so each user choice stores its value
            // once and then saves.
            rb.Checked += (_, _) => { set(value); S.Save(); };
            panel.Children.Add(rb);
        }
        Row(card, title, sub, new Border
        {
            Background = new SolidColorBrush(MediaColor.FromRgb(0x1C, 0x1C, 0x1E)), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(1), Child = panel,
        });
    }

    /// <summary>A dark text box, or a password box for secret values.</summary>
    void TextField(StackPanel card, string title, Func<string?> get, Action<string> set, bool secret)
    {
        FrameworkElement box;
        if (secret)
        {
            var pb = new PasswordBox
            {
                Password = get(), Width = 240, Foreground = Brushes.White,
                Background = new SolidColorBrush(MediaColor.FromRgb(0x1C, 0x1C, 0x1E)),
                BorderBrush = new SolidColorBrush(MediaColor.FromRgb(0x3A, 0x3A, 0x3C)), CaretBrush = Brushes.White,
                Padding = new Thickness(6, 5, 6, 5),
            };
            // The setting is updated with the trimmed text on every keystroke, but only saved to
            // disk when the box loses focus.
            pb.PasswordChanged += (_, _) => set(pb.Password.Trim());
            pb.LostFocus += (_, _) => S.Save();
            box = pb;
        }
        else
        {
            // The plain text field follows the same rules: update on each change, save when focus
            // leaves.
            var tb = new TextBox { Text = get(), Width = 240, Style = (Style)FindResource("DarkTextBox") };
            tb.TextChanged += (_, _) => set(tb.Text.Trim());
            tb.LostFocus += (_, _) => S.Save();
            box = tb;
        }
        Row(card, title, null, box);
    }

    Button PillButton(string text, Action click)
    {
        // Buttons are styled by the "PillButton" resource. The left margin spaces buttons that sit
        // side by side, as on the Discord page.
        var b = new Button { Content = text, Style = (Style)FindResource("PillButton"), Padding = new Thickness(14, 5, 14, 5), FontSize = 12, Margin = new Thickness(6, 0, 0, 0), Background = new SolidColorBrush(MediaColor.FromRgb(0x3A, 0x3A, 0x3C)) };
        b.Click += (_, _) => click();
        return b;
    }

    internal static void Open(string target)
    {
        // UseShellExecute lets the shell open URLs in the default browser and folders in Explorer.
        // Any exception from the launch is discarded.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
    }
}
