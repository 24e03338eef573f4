using System.Net.Http;
using System.Windows;
using WForms = System.Windows.Forms;
using WPF = System.Windows;
using WThreading = System.Windows.Threading;

namespace Encore;

/// <summary>One row in the right-click menu, so the tray and the player can both show it.</summary>
public sealed class MenuEntry
{
    public string Text = "";
    public bool Enabled = true;
    public bool Checked;
    public bool Separator;
    public Action? Action;
    public List<MenuEntry>? Children;

    public static MenuEntry Line()
    {
        return new MenuEntry { Separator = true };
    }

    public static MenuEntry Item(string text, Action action, bool isChecked = false)
    {
        return new MenuEntry { Text = text, Action = action, Checked = isChecked };
    }

    public static MenuEntry Label(string text)
    {
        return new MenuEntry { Text = text, Enabled = false };
    }
}

/// <summary>Wires settings, the player, the tray and the player window together.</summary>
public sealed class AppController(WPF.Application app)
{
    /// <summary>The one network client Encore uses for updates.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly WPF.Application _app = app;
    private PlayerWindow? _window;
    private Tray? _tray;

    /// <summary>The desktop widgets. Built once the app has started.</summary>
    public WidgetHost? Widgets { get; private set; }

    public Settings Settings { get; } = Settings.Load();
    public PlayerModel Model { get; } = new();
    private readonly List<PillWindow> _pills = [];
    public UserData Data { get; } = UserData.Load();
    private readonly WThreading.DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>Raised when an activity is added, finished, renamed and so on.</summary>
    public event Action? ActivitiesChanged;

    /// <summary>Writes settings a little later, so dragging a slider does not write to disk fifty times.</summary>
    public void SaveSoon()
    {
        if (_saveTimer == null)
        {
            // The timer is created on the first call, on the UI thread, so Tick runs there too.
            _saveTimer = new WThreading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); Settings.Save(); };
        }
        // Stopping and starting again moves the deadline, so only the last call in a burst saves,
        // 500 ms after it.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    private WThreading.DispatcherTimer? _saveTimer;

    public void SaveData()
    {
        Data.Save();
        ActivitiesChanged?.Invoke();
    }

    /// <summary>The version number, as printed on the site.</summary>
    public static string Version
    {
        get
        {
            var v = typeof(AppController).Assembly.GetName().Version;
            // A build of 0 is left out, so 2.3.0 prints as "2.3" and 2.3.4 prints as "2.3.4".
            return v == null ? "?" : $"{v.Major}.{v.Minor}" + (v.Build > 0 ? "." + v.Build : "");
        }
    }

    /// <summary>The build number, which is what updating compares.</summary>
    public static int Build
    {
        get
        {
            try
            {
                var path = Environment.ProcessPath;
                // The private part of the file version is the build number. Any failure reads as
                // 0, which makes any published build look newer.
                return path == null ? 0 : System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FilePrivatePart;
            }
            catch { return 0; }
        }
    }

    public LicenceService? Licence { get; private set; }

    /// <summary>
    /// While the trial is over with no licence, the player, pills, widgets, Music View and hotkeys
    /// stay off and the hub opens on its licence page. Locked until the service exists.
    /// </summary>
    public bool Locked => Licence?.State.Locked ?? true;
    private bool _locked;

    /// <summary>Turns those parts off when the licence locks, and on again when it unlocks.</summary>
    private void Relock()
    {
        if (Locked == _locked) return;
        _locked = Locked;
        Widgets?.Sync();
        RebuildPills();
        ApplyHotkeys();
        if (_locked) { _window?.Hide(); _ambient?.Close(); OpenHub(); }
        else if (Settings.PlayerVisible) _window?.Show();
    }

    // ------------------------------------------------------------------ Hub, Ambient

    private HubWindow? _hub;
    private AmbientWindow? _ambient;

    /// <summary>Opens the hub, or brings the open one to the front on that page.</summary>
    public void OpenHub(string? page = null)
    {
        if (_hub == null || !_hub.IsLoaded)
        {
            _hub = new HubWindow(this);
            _hub.Closed += (_, _) => _hub = null;
        }
        // This overload only selects the page. The plain Show below puts the window on screen.
        _hub.Show(Locked ? "licence" : page);
        _hub.Show();
        if (_hub.WindowState == WPF.WindowState.Minimized)
            _hub.WindowState = WPF.WindowState.Normal;
        _hub.Activate();
    }

    /// <summary>Opens the full screen view.</summary>
    public void OpenAmbient(bool edit)
    {
        if (Locked) return;
        try
        {
            // Only one full-screen view is kept open. The old one is closed before the new one is
            // made.
            _ambient?.Close();
            _ambient = new AmbientWindow(this, edit);
            _ambient.Closed += (_, _) => _ambient = null;
            _ambient.Show();
            _ambient.Activate();
        }
        catch (Exception e)
        {
            Log.Write("ambient", e);
        }
    }

    /// <summary>Opens a website or social link named in the catalogue.</summary>
    public static void OpenLink(string target)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Log.Write("open " + target, e);
        }
    }

    /// <summary>Re-places every pill, after anything that changes one's size.</summary>
    public void RefreshPills()
    {
        SaveSoon();
        foreach (var p in _pills)
            p.Place();
    }

    // ------------------------------------------------------------------ Undo and hotkeys

    /// <summary>Whether the colours can be put back as they were.</summary>
    public bool CanUndoLook => _lookBefore != null;

    private (LookSettings look, Encore.TypeSettings type, string pillLook, List<WidgetState> widgets)? _lookBefore;

    /// <summary>Remembers the colours and type before a preset or script changes them.</summary>
    public void RememberLook()
    {
        // Copies are kept, so later edits to the live settings do not change the saved state.
        _lookBefore = (Settings.Look.Clone(), Settings.Type.Clone(), Settings.Pill.Look, [.. Settings.Widgets.Select(w => w.Clone())]);
    }

    /// <summary>Puts the colours back as they were.</summary>
    public void UndoLook()
    {
        // The snapshot is cleared after use, so undo works once for each RememberLook.
        if (_lookBefore is not (var look, var type, var pill, var widgets)) return;
        Settings.Look = look; Settings.Type = type; Settings.Pill.Look = pill; Settings.Widgets = widgets; Settings.Repaired(); Settings.Save();
        _lookBefore = null;
        Theme.Announce();
        Widgets?.Sync();
    }

    /// <summary>Claims the chosen global keys. Returns the ones another app already has.</summary>
    public List<string> ApplyHotkeys()
    {
        var clashes = new List<string>();
        try
        {
            _hotkeys ??= new Hotkeys();
            // Old registrations are cleared first, so applying twice does not leave duplicate or
            // stale keys.
            _hotkeys.Clear();
            if (Locked) return clashes;
            foreach (var (action, combo) in Settings.General.Hotkeys)
            {
                if (string.IsNullOrWhiteSpace(combo)) continue;
                // An unknown action name still claims its key but does nothing.
                Action go = action switch
                {
                    "hub" => () => OpenHub(),
                    "pill" => TogglePill,
                    "ambient" => () => OpenAmbient(false),
                    _ => () => { },
                };
                // A false result means the combination could not be claimed and is passed back as
                // a clash.
                if (!_hotkeys.Add(combo, go)) clashes.Add(combo);
            }
        }
        catch (Exception e)
        {
            Log.Write("hotkeys", e);
        }
        return clashes;
    }

    private Hotkeys? _hotkeys;

    // ------------------------------------------------------------------ Ticking

    /// <summary>Once a second: alarms, reminders, and asking for the idle view.</summary>
    private void EverySecond()
    {
        var now = DateTime.Now;
        var due = Data.Due(now);
        if (due.Count > 0)
        {
            // Due items are saved right away. Due presumably marks them handled, so the sound
            // plays once per item and not every second.
            Data.Save();
            ActivitiesChanged?.Invoke();
            foreach (var title in due)
                _tray?.Notify("Encore", title);
            System.Media.SystemSounds.Asterisk.Play();
        }

        var after = Settings.Ambient.AfterMinutes;
        // The idle view opens only while music plays, no view is open yet, and no full-screen app
        // is in front. AfterMinutes of 0 or less turns it off.
        if (after > 0 && _ambient == null && Model.Playing && Native.IdleTime().TotalMinutes >= after && !Native.FullscreenBusy())
            OpenAmbient(false);
    }

    /// <summary>Looks for a newer build, without installing anything.</summary>
    public async Task<(UpdateRelease? release, string message)> CheckForUpdate()
    {
        // The time is stamped before the request, so a failing network still waits a full day
        // before the next automatic try.
        Settings.General.LastUpdateCheck = DateTime.UtcNow;
        SaveSoon();
        try
        {
            using var response = await Http.GetAsync(UpdateLogic.Feed);
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                return (null, "No update for Encore for Windows has been published yet.");
            if (!response.IsSuccessStatusCode)
                return (null, "player-updates.example answered with an error. Try again later.");
            var body = await response.Content.ReadAsStringAsync();
            var release = UpdateLogic.Parse(body, UpdateLogic.Feed);
            if (release == null)
                return (null, "The update information could not be read.");
            // Building numbers are compared before the signature, so an up-to-date install skips
            // signature work.
            if (!UpdateLogic.IsNewer(release, Build))
                return (null, "Encore is up to date.");
            if (!UpdateLogic.SignatureIsValid(release))
                return (null, "An update was announced, but its signature is not Encore's, so it is ignored.");
            return (release, "Encore " + release.Version + " is available.");
        }
        catch (Exception e)
        {
            Log.Write("update check", e);
            return (null, "player-updates.example could not be reached. Check your connection.");
        }
    }

    /// <summary>Downloads the release, checks it against the signed list, and swaps it in.</summary>
    public async Task<string> InstallUpdate(UpdateRelease release)
    {
        var exe = Environment.ProcessPath;
        // Self-replacement renames the running executable, so it needs a real .exe path, and not
        // the dotnet host that runs the dll.
        if (exe == null || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || System.IO.Path.GetFileName(exe).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
            return "Encore cannot update itself when it was started this way.";

        var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Encore-update");
        var download = System.IO.Path.Combine(folder, "Encore-" + release.Version + ".exe");
        try
        {
            System.IO.Directory.CreateDirectory(folder);
            using (var response = await Http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                if (!response.IsSuccessStatusCode)
                    return "The download failed. Try again later.";
                await using var input = await response.Content.ReadAsStreamAsync();
                await using var output = System.IO.File.Create(download);
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    total += read;
                    // The byte count is checked before each write, so a stream longer than
                    // announced stops with at most one buffer over the limit.
                    if (total > release.Size)
                        return "The download is larger than announced, so it was stopped.";
                    await output.WriteAsync(buffer.AsMemory(0, read));
                }
            }

            // Never run a file that does not match the release.
            var refusal = UpdateLogic.Refusal(download, release);
            if (refusal != null)
            {
                System.IO.File.Delete(download);
                return refusal;
            }

            // The running file cannot be overwritten, but it can be renamed, so
            // the new build takes its place and the old one is left to be removed
            // on the next start. If anything goes wrong, the old file is put back.
            var old = exe + ".old";
            // A stale .old from a failed earlier update would block the rename.
            if (System.IO.File.Exists(old)) System.IO.File.Delete(old);
            // Windows allows renaming a running executable but not overwriting it.
            System.IO.File.Move(exe, old);
            try
            {
                System.IO.File.Move(download, exe);
            }
            catch
            {
                // If the new file cannot be moved in, the original is put back before the error
                // reaches the outer catch.
                System.IO.File.Move(old, exe);
                throw;
            }

            // Settings are saved before the new process starts, so it reads the latest values.
            Settings.Save();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "--updated") { UseShellExecute = false });
            // The old process quits, so the new one can take the single-instance mutex.
            Quit();
            return "Encore " + release.Version + " is starting.";
        }
        catch (Exception e)
        {
            Log.Write("update install", e);
            return "The update could not be installed: " + e.Message;
        }
    }

    /// <summary>Checks once a day, and only mentions it when something is new.</summary>
    private async void DailyUpdateCheck()
    {
        if (!Settings.General.AutoUpdate) return;
        // A null LastUpdateCheck means it never ran, so it checks right away.
        if (Settings.General.LastUpdateCheck is DateTime last && (DateTime.UtcNow - last).TotalHours < 24)
            return;
        var (release, _) = await CheckForUpdate();
        // A build the user chose to skip still counts as available but raises no balloon.
        if (release != null && release.Build != Settings.General.SkippedBuild)
            _tray?.Notify("Encore " + release.Version + " is available", "Open Encore › General to install it.");
    }

    // ------------------------------------------------------------------ Startup

    public void Start()
    {
        // Theme needs settings before any window is built.
        Theme.Settings = Settings;
        _window = new PlayerWindow(Model, Settings);
        _window.PositionOrSizeChanged += Settings.Save;
        _window.MenuProvider = BuildMenu;
        _tray = new Tray(this);

        Model.Start();
        Model.Source = Settings.MusicSource;
        Licence = new LicenceService(this);
        Licence.Start();
        _locked = Locked;
        Licence.Changed += Relock;

        Widgets = new WidgetHost(this);
        Widgets.Sync();

        RebuildPills();
        ApplyHotkeys();
        // A failing tick is logged and the timer keeps running.
        _clock.Tick += (_, _) => { try { EverySecond(); } catch (Exception e) { Log.Write("tick", e); } };
        _clock.Start();

        // The old copy is left beside the new one, because a running file cannot
        // delete itself. The next start tidies it away.
        try
        {
            var current = Environment.ProcessPath;
            if (current != null && System.IO.File.Exists(current + ".old"))
                System.IO.File.Delete(current + ".old");
        }
        catch { }

        DailyUpdateCheck();

        if (!Settings.General.Onboarded)
        {
            // Onboarding is queued so it opens after startup finishes and the dispatcher is
            // running.
            _app.Dispatcher.BeginInvoke(() => new Onboarding(this).Show());
        }

        // If a screen is unplugged, any pills on it move to a screen that exists.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += (_, _) => _app.Dispatcher.BeginInvoke(RebuildPills);

        if (_locked)
            OpenHub();
        else if (Settings.PlayerVisible)
            _window.Show();

        if (!Settings.TipShown)
        {
            Settings.TipShown = true;
            Settings.Save();
            _tray.ShowFirstRunTip();
        }
    }

    /// <summary>Builds one pill per wanted screen, closing any that are no longer wanted.</summary>
    public void RebuildPills()
    {
        // All pills are closed and rebuilt, which picks up screens that were added or removed.
        foreach (var p in _pills)
        {
            try
            {
                p.Close();
            }
            catch (Exception e)
            {
                Log.Write("pill close", e);
            }
        }
        _pills.Clear();
        if (!Settings.Pill.Enabled || Locked) return;
        foreach (var screen in Screens.Named(Settings.Pill.Monitor))
        {
            try
            {
                _pills.Add(new PillWindow(this, screen));
            }
            catch (Exception e)
            {
                Log.Write("pill", e);
            }
        }
    }

    /// <summary>Opens or closes the pill, turning pills on first if they were off.</summary>
    public void TogglePill()
    {
        if (!Settings.Pill.Enabled)
        {
            Settings.Pill.Enabled = true;
            SaveSoon();
            RebuildPills();
        }
        // The pill set can still be empty after turning pills on, for example when no screen
        // matches.
        if (_pills.Count > 0)
            _pills[0].Toggle();
    }

    /// <summary>Shows or hides the pills.</summary>
    public void SetPillEnabled(bool on)
    {
        Settings.Pill.Enabled = on;
        SaveSoon();
        RebuildPills();
    }

    /// <summary>Shows or hides the desktop widgets.</summary>
    public void SetWidgetsVisible(bool on)
    {
        Settings.General.WidgetsVisible = on;
        SaveSoon();
        Widgets?.Sync();
    }

    /// <summary>Whether the floating player is on screen.</summary>
    public bool PlayerShown => _window != null && _window.IsVisible;

    /// <summary>Builds the right-click menu.</summary>
    public List<MenuEntry> BuildMenu()
    {
        List<MenuEntry> menu = [];
        var track = Model.Track;
        if (track != null)
        {
            var line = track.Title + " — " + track.Artist;
            // Long lines are cut to 59 characters plus an ellipsis, so the label stays at 60 or
            // fewer.
            menu.Add(MenuEntry.Label(line.Length > 60 ? line[..59] + "…" : line));
            menu.Add(MenuEntry.Line());
        }

        menu.Add(MenuEntry.Item("Open Encore…", () => OpenHub()));
        menu.Add(MenuEntry.Item("Open Music View", () => OpenAmbient(false)));
        menu.Add(MenuEntry.Item("Open the Pill", TogglePill));
        menu.Add(MenuEntry.Item("Show the Pill", () => SetPillEnabled(!Settings.Pill.Enabled), Settings.Pill.Enabled));

        var widgets = new MenuEntry { Text = "Widgets", Children = [] };
        widgets.Children!.Add(MenuEntry.Item("Show on the Desktop", () => SetWidgetsVisible(!Settings.General.WidgetsVisible), Settings.General.WidgetsVisible));
        widgets.Children.Add(MenuEntry.Line());
        foreach (var category in WidgetCatalog.Categories)
        {
            var sub = new MenuEntry { Text = "Add: " + category, Children = [] };
            foreach (var info in WidgetCatalog.All)
                if (info.Category == category)
                {
                    // The kind is copied into a local so each menu item adds its own widget.
                    var kind = info.Kind;
                    sub.Children!.Add(MenuEntry.Item(info.Title, () => Widgets?.Add(kind)));
                }
            widgets.Children.Add(sub);
        }
        menu.Add(widgets);
        menu.Add(MenuEntry.Line());

        menu.Add(MenuEntry.Item(PlayerShown ? "Hide Floating Player" : "Show Floating Player", TogglePlayer));

        var layout = new MenuEntry { Text = "Player Layout", Children = [] };
        foreach (var (label, value) in Layouts)
            layout.Children.Add(MenuEntry.Item(label, () => SetLayout(value), Settings.Layout == value));
        menu.Add(layout);

        var size = new MenuEntry { Text = "Player Size", Children = [] };
        foreach (var (label, value) in Sizes)
            size.Children.Add(MenuEntry.Item(label, () => SetScale(value), Math.Abs(Settings.Scale - value) < 0.03));
        size.Children.Add(MenuEntry.Line());
        size.Children.Add(MenuEntry.Item("Reset Player Size & Position", ResetPlayer));
        menu.Add(size);

        menu.Add(MenuEntry.Item("Keep on Top of Windows", ToggleKeepOnTop, Settings.KeepOnTop));
        menu.Add(MenuEntry.Item("Start with Windows", ToggleStartWithWindows, StartsWithWindows));
        menu.Add(MenuEntry.Line());
        menu.Add(MenuEntry.Label("Lyrics from LRCLIB"));
        menu.Add(MenuEntry.Item("Quit Encore", Quit));
        return menu;
    }
    /// <summary>Shows the floating player and remembers that it is open.</summary>
    public void ShowPlayer()
    {
        if (_window == null) return;
        // Locked, a second start or a menu choice shows the licence page instead.
        if (Locked) { OpenHub(); return; }
        Settings.PlayerVisible = true;
        Settings.Save();
        _window.Show();
        // Switching Topmost on and back brings the window to the front even when keep-on-top is
        // off.
        _window.Topmost = true;
        _window.Topmost = Settings.KeepOnTop;   // drop the forced-on-top once it is visible
    }

    /// <summary>Closes the floating player and remembers that it is closed.</summary>
    public void HidePlayer()
    {
        if (_window == null) return;
        Settings.PlayerVisible = false;
        Settings.Save();
        _window.Hide();
    }

    /// <summary>Shows the floating player, or closes it when it is already open.</summary>
    public void TogglePlayer()
    {
        if (PlayerShown) HidePlayer(); else ShowPlayer();
    }

    public void SetLayout(PlayerLayout layout)
    {
        Settings.Layout = layout;
        Settings.Save();
        _window?.ApplyGeometry();
        _window?.Refresh();
        ShowPlayer();
    }

    public void SetScale(double scale)
    {
        Settings.Scale = Settings.ClampScale(scale);
        Settings.Save();
        _window?.ApplyGeometry();
        ShowPlayer();
    }

    public void ResetPlayer()
    {
        // Scale and layout are changed in memory only. ShowPlayer below saves them.
        Settings.Scale = 1.0;
        Settings.Layout = PlayerLayout.Full;
        _window?.Refresh();
        _window?.ResetPlacement();
        ShowPlayer();
    }

    public void ToggleKeepOnTop()
    {
        Settings.KeepOnTop = !Settings.KeepOnTop;
        Settings.Save();
        if (_window != null)
            _window.Topmost = Settings.KeepOnTop;
    }

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public bool StartsWithWindows
    {
        get
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
                // Only whether the Encore value exists is checked, not whether it points at this
                // executable.
                return key?.GetValue("Encore") != null;
            }
            catch
            {
                return false;
            }
        }
    }

    public void ToggleStartWithWindows()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true);
            if (key == null) return;
            if (key.GetValue("Encore") != null)
                key.DeleteValue("Encore", false);
            else
            {
                var exe = Environment.ProcessPath;
                if (exe != null)
                    key.SetValue("Encore", "\"" + exe + "\"");
            }
        }
        catch (Exception e)
        {
            Log.Write("start with windows", e);
        }
    }

    public void Quit()
    {
        Settings.Save();
        Data.Save();
        _hotkeys?.Dispose();
        _tray?.Dispose();
        // Hotkeys and the tray are released before shutdown, so the icon does not linger.
        _app.Shutdown();
    }

    private static readonly (string label, PlayerLayout value)[] Layouts =
    [
        ("Full (cover, controls & lyrics)", PlayerLayout.Full),
        ("Compact (cover & controls)", PlayerLayout.Compact),
        ("Lyrics Only", PlayerLayout.LyricsOnly),
        ("Cover Only", PlayerLayout.CoverOnly),
    ];

    private static readonly (string label, double value)[] Sizes =
    [
        ("Small", 0.80),
        ("Medium", 1.00),
        ("Large", 1.25),
        ("Extra Large", 1.50),
    ];
}

/// <summary>Writes a small diary of what went wrong, since Encore has no console.</summary>
public static class Log
{
    private static readonly object Gate = new();

    private static string FilePath =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                               "Encore", "log.txt");

    /// <summary>Records one piece of news, keeping the file from growing without end.</summary>
    public static void Write(string what, Exception? ex = null)
    {
        try
        {
            lock (Gate)
            {
                var file = FilePath;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
                // Past 512 KB the log is deleted and started over, so it never grows much beyond
                // that.
                if (System.IO.File.Exists(file) && new System.IO.FileInfo(file).Length > 512 * 1024)
                    System.IO.File.Delete(file);
                System.IO.File.AppendAllText(file,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + what +
                    (ex != null ? "  " + ex.GetType().Name + ": " + ex.Message : "") + Environment.NewLine);
            }
        }
        catch
        {
            // Logging must never be the thing that crashes.
        }
    }
}
