/*
 * Builds the settings window: a fixed sidebar of page names on the left and a scrolling area on
 * the right, where the selected page is made from scratch every time anything changes. Each
 * control writes its value straight into the shared settings object, then asks the app controller
 * to save and, for visual changes, tells the theme so open surfaces repaint; many handlers then
 * call Build so the page shows the new state. Feedback text from buttons is kept in message
 * fields, because those fields are the only thing that survives a rebuild. Licence and music
 * events from the controller trigger a rebuild only while their own page is showing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Encore;

/// <summary>
/// Encore's control centre: one window with every setting. Left, the pages; right, the page.
/// </summary>
public sealed class HubWindow : Window
{
    /// <summary>
    /// Sidebar entries in display order. Each key must match a case in Build's switch; a key with
    /// no case falls through to the pill page.
    /// </summary>
    private static readonly (string Key, string Title)[] Pages =
    {
        ("pill", "Pill"),
        ("widgets", "Widgets"),
        ("ambient", "Music View"),
        ("look", "Appearance"),
        ("type", "Typography"),
        ("presets", "Presets"),
        ("music", "Music"),
        ("shortcuts", "Shortcuts"),
        ("licence", "Licence"),
        ("general", "General"),
        ("limits", "Taskbar & Lock Screen"),
    };

    /// <summary>
    /// Shared controller; the settings, music model, licence, widgets and pills all come from here.
    /// </summary>
    private readonly AppController _app;
    /// <summary>
    /// Sidebar list; its items carry page keys in their Tag, which Build and the selection handler
    /// read back.
    /// </summary>
    private readonly ListBox _list = new() { BorderThickness = new Thickness(0), Background = Brushes.Transparent, Margin = new(8, 12, 8, 12) };
    /// <summary>
    /// Holds the current page; it is kept across rebuilds so its scroll position can be restored.
    /// </summary>
    private readonly ScrollViewer _scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new(26, 18, 26, 22) };
    /// <summary>
    /// Key of the page on show; starts on the pill page and changes only through the sidebar or
    /// Show.
    /// </summary>
    private string _page = "pill";
    /// <summary>
    /// Message shown under the licence controls; it persists across rebuilds until a later action
    /// replaces it.
    /// </summary>
    private string _licenceMessage = "";
    /// <summary>
    /// Update status line; set to an in-progress text before each await and to the result after it.
    /// </summary>
    private string _updateMessage = "";
    /// <summary>
    /// Feedback from applying, saving, exporting or importing presets.
    /// </summary>
    private string _presetMessage = "";
    /// <summary>
    /// Result of the last font import, shown under the import row.
    /// </summary>
    private string _fontMessage = "";
    /// <summary>
    /// Shortcut feedback; empty means the page shows its default hint instead.
    /// </summary>
    private string _hotkeyMessage = "";
    /// <summary>
    /// Release found by the last update check; when set, the General page shows its notes and an
    /// install button.
    /// </summary>
    private UpdateRelease? _update;
    /// <summary>
    /// Set while Build selects the sidebar item itself, so the selection handler does not start a
    /// second build.
    /// </summary>
    private bool _building;
    // A key Encore could not use, remembered so it can be offered to move instead.
    private string? _pendingKey;
    /// <summary>
    /// Shorthand for the live settings object; every page reads and writes through it.
    /// </summary>
    private Settings S => _app.Settings;

    /// <summary>
    /// Sets up the window shell and sidebar once; the page content is made later by Build.
    /// </summary>
    public HubWindow(AppController app)
    {
        _app = app;
        Title = "Encore";
        Width = 900; Height = 660;
        MinWidth = 760; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        // Follow Windows' own theme instead of forcing one.
        try { ThemeMode = ThemeMode.System; }
        catch (Exception e) { Log.Write("hub theme", e); }
        try
        {
            // Reads the icon from a resource embedded in the assembly; if the resource is absent
            // the window keeps its default icon.
            using var icon = typeof(HubWindow).Assembly.GetManifestResourceStream("Encore.ico");
            // OnLoad decodes the whole image now, so the stream can be disposed when the using
            // block ends without breaking the icon.
            if (icon != null) Icon = BitmapFrame.Create(icon, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }
        catch (Exception e) { Log.Write("hub icon", e); }

        foreach (var (key, name) in Pages)
            _list.Items.Add(new ListBoxItem { Content = name, Tag = key, Padding = new(12, 7, 12, 7) });
        // Clicking a sidebar entry switches the page; programmatic selection inside Build is
        // skipped via the _building flag.
        _list.SelectionChanged += (_, _) =>
        {
            if (_building || _list.SelectedItem is not ListBoxItem { Tag: string key }) return;
            _page = key;
            Build();
        };

        var grid = new Grid();
        // Sidebar column has a fixed 210 width; the page column takes all remaining width.
        grid.ColumnDefinitions.Add(new() { Width = new(210) });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

        // Brand is docked at the top and the version at the bottom; the list is added last so it
        // fills the space between them.
        var dock = new DockPanel();
        var brand = new TextBlock
        {
            Text = "Encore", FontSize = 20, FontWeight = FontWeights.SemiBold,
            Margin = new(20, 18, 0, 0),
        };
        DockPanel.SetDock(brand, Dock.Top);
        dock.Children.Add(brand);
        var version = new TextBlock
        {
            Text = "Version " + AppController.Version, FontSize = 11, Opacity = 0.55,
            Margin = new(20, 0, 0, 14),
        };
        DockPanel.SetDock(version, Dock.Bottom);
        dock.Children.Add(version);
        dock.Children.Add(_list);
        grid.Children.Add(dock);

        Grid.SetColumn(_scroll, 1);
        grid.Children.Add(_scroll);
        Content = grid;

        // Subscribes to outside changes so the licence and music pages stay current while open.
        _app.Licence.Changed += OnOutsideChange;
        _app.Model.Changed += OnMusicChange;
        // Both handlers are detached on close, so later licence or music events neither reach nor
        // keep the closed window.
        Closed += (_, _) => { _app.Licence.Changed -= OnOutsideChange; _app.Model.Changed -= OnMusicChange; };
        // Opens on the pill page once every part of the layout exists, since Build fills _scroll.
        Show("pill");
    }

    // A licence state arriving from the server gets drawn even while a message from a button is showing.
    private void OnOutsideChange() { if (_page == "licence") Build(); }

    // "Now playing" repaints under a person who is reading it on this very page.
    private void OnMusicChange() { if (_page == "music") Build(); }

    /// <summary>
    /// Switches to the named page, or keeps the current one if the name is not a known key, and
    /// rebuilds in both cases.
    /// </summary>
    public void Show(string page)
    {
        if (Pages.Any(p => p.Key == page)) _page = page;
        Build();
    }

    // ── building ────────────────────────────────────────────────────────────

    // A change to the look is saved and announced, so everything that draws repaints at once.
    private void Looked()
    {
        _app.SaveSoon();
        Theme.Announce();
    }
    /// <summary>
    /// Throws the current page away and makes it again from the settings; every control change that
    /// alters what a page shows ends here.
    /// </summary>
    private void Build()
    {
        _building = true;
        // Marks the sidebar item whose Tag matches _page, with the flag up so the selection event
        // returns early.
        foreach (ListBoxItem item in _list.Items) if ((string)item.Tag! == _page) { _list.SelectedItem = item; break; }
        _building = false;

        // Offset is read before the content is replaced, so a rebuild after a click keeps the
        // reader at the same place.
        var remember = _scroll.VerticalOffset;
        var page = new StackPanel { MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        try
        {
            // Dispatches on the page key; any key without its own case, including "pill", builds
            // the pill page.
            switch (_page)
            {
                case "widgets": WidgetsPage(page); break;
                case "ambient": AmbientPage(page); break;
                case "look": LookPage(page); break;
                case "type": TypePage(page); break;
                case "presets": PresetsPage(page); break;
                case "music": MusicPage(page); break;
                case "shortcuts": ShortcutsPage(page); break;
                case "licence": LicencePage(page); break;
                case "general": GeneralPage(page); break;
                case "limits": LimitsPage(page); break;
                default: PillPage(page); break;
            }
        }
        catch (Exception e)
        {
            // A bad page must not take the whole hub with it.
            Log.Write("hub page " + _page, e);
            // Whatever the failing page added before the exception stays on screen, followed by
            // this line.
            page.Children.Add(Ui.Text("This page could not be shown. The reason is in Encore's log.", 13, false, false, true));
        }
        _scroll.Content = page;
        // Restores the offset saved above; on a shorter page the scroll viewer limits it to what
        // fits.
        _scroll.ScrollToVerticalOffset(remember);
    }

    /// <summary>
    /// Adds a large title and a wrapped, dimmed subtitle at the top of a page.
    /// </summary>
    private static void PageTitle(StackPanel page, string title, string about)
    {
        page.Children.Add(new TextBlock
        {
            Text = title, FontSize = 24, FontWeight = FontWeights.SemiBold,
            Margin = new(2, 0, 0, 2),
        });
        page.Children.Add(new TextBlock
        {
            Text = about, FontSize = 13, Opacity = 0.62, TextWrapping = TextWrapping.Wrap,
            Margin = new(2, 0, 0, 14),
        });
    }

    /// <summary>
    /// Lays buttons out in a horizontal row with a gap after each; it overwrites each button's own
    /// margin.
    /// </summary>
    private static StackPanel Buttons(params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 8, 0, 4) };
        foreach (var b in buttons) { b.Margin = new(0, 0, 8, 0); row.Children.Add(b); }
        return row;
    }
    /// <summary>
    /// Turns a fraction into a whole percent, so 0.85 becomes "85 %" and 1.6 becomes "160 %".
    /// </summary>
    private static string Percent(double share) => Math.Round(share * 100) + " %";

    /// <summary>
    /// A slider with its own reading beside it. The reading is the whole interface when someone is
    /// looking at a setting rather than using one.
    /// </summary>
    private static StackPanel Dial(double min, double max, double value,
        Func<double, string> words, Action<double> changed)
    {
        var now = new TextBlock
        {
            Text = words(value), Width = 52, TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center, Opacity = 0.7, FontSize = 12,
        };
        // The slider handler updates the reading itself rather than calling Build, so the slider
        // is not replaced while being dragged.
        var slider = Ui.Slider(min, max, value, v =>
        {
            now.Text = words(v);
            changed(v);
        }, 180);
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(slider);
        row.Children.Add(now);
        return row;
    }

    // ── pages ───────────────────────────────────────────────────────────────

    private void PillPage(StackPanel page)
    {
        PageTitle(page, "Pill", "A small pill at the top of the screen. It shows what is playing and what is running, and opens when you click it.");

        // Two fixed choices always come first; each display is listed by its device name only when
        // more than one is connected.
        var displays = new List<(string Label, string Value)>
        {
            ("Main display", "primary"), ("Every display", "all"),
        };
        // Screens are read each time the page is built, so reconnecting a monitor shows up on the
        // next rebuild.
        var screens = System.Windows.Forms.Screen.AllScreens;
        if (screens.Length > 1)
            for (var i = 0; i < screens.Length; i++)
                displays.Add((Screens.Title(screens[i], i), screens[i].DeviceName));

        page.Children.Add(Ui.Card(
            Ui.Row("Show the pill",
                "It appears while music plays or a timer runs, and whenever you open it.",
                Ui.Switch(S.Pill.Enabled, on => _app.SetPillEnabled(on))),
            Ui.Row("Display",
                control: Ui.Combo(displays, S.Pill.Monitor, v =>
                {
                    // Changing the display rebuilds the pill windows, unlike size changes, which
                    // only refresh the existing ones.
                    S.Pill.Monitor = v; _app.SaveSoon(); _app.RebuildPills();
                }, 190)),
            Ui.Row("Look",
                control: Ui.Combo(new (string, string)[] { ("Glass", "glass"), ("Original Black", "black") },
                    S.Pill.Look, v => { S.Pill.Look = v; Looked(); }, 190)),
            Ui.Row("Size",
                control: Dial(0.7, 1.6, S.Pill.Scale, Percent,
                    v => { S.Pill.Scale = Math.Round(v, 2); _app.RefreshPills(); }))));

        page.Children.Add(Ui.Heading("Behaviour"));
        page.Children.Add(Ui.Card(
            Ui.Row("Open when the pointer rests on it", "Otherwise it opens with a click.",
                Ui.Switch(S.Pill.OpenOnHover, on => { S.Pill.OpenOnHover = on; _app.SaveSoon(); })),
            Ui.Row("Hide while something fills the screen", "Games, films and presentations.",
                Ui.Switch(S.Pill.HideInFullscreen, on => { S.Pill.HideInFullscreen = on; _app.SaveSoon(); })),
            Ui.Row("Show music",
                control: Ui.Switch(S.Pill.ShowMusic, on => { S.Pill.ShowMusic = on; Looked(); })),
            Ui.Row("Show timers and the stopwatch",
                control: Ui.Switch(S.Pill.ShowTimers, on => { S.Pill.ShowTimers = on; Looked(); }))));

        page.Children.Add(Ui.Heading("Position"));
        page.Children.Add(Ui.Card(
            Ui.Row("Move the pill", "Hold Shift and drag it. It stays where you leave it.",
                Ui.Button("Reset Position", () =>
                {
                    // Puts the pill back at its default offset: centred horizontally, 8 down from
                    // the top.
                    S.Pill.OffsetX = 0; S.Pill.OffsetY = 8; _app.RefreshPills();
                }))));

        // Passed as a method group, so the button calls the controller's current toggle directly.
        page.Children.Add(Buttons(Ui.Button("Open the Pill", _app.TogglePill)));
    }

    private void WidgetsPage(StackPanel page)
    {
        // Lists placed widgets first, then every catalog entry grouped by category with an Add
        // button.
        PageTitle(page, "Widgets", "Small panels on the desktop, behind your windows. Drag one to move it, " +
            "drag its lower right corner to resize it, right-click it for its options.");

        page.Children.Add(Ui.Card(
            Ui.Row("Show widgets on the desktop", control: Ui.Switch(S.General.WidgetsVisible,
                on => _app.SetWidgetsVisible(on)))));

        // The "On your desktop" section appears only when at least one widget is placed.
        if (S.Widgets.Count > 0)
        {
            page.Children.Add(Ui.Heading("On your desktop"));
            var placed = new List<UIElement>();
            // Iterates a copy of the widget list, one row per placed widget.
            foreach (var w in S.Widgets.ToList())
            {
                // A widget whose kind is no longer in the catalog is still listed, under its raw
                // kind.
                var info = WidgetCatalog.Find(w.Kind);
                // The id is copied into a local so each Remove button targets its own widget.
                var id = w.Id;
                // Size is shown rounded, so a 240.6 by 180.2 widget reads "241 × 180".
                placed.Add(Ui.Row(info?.Title ?? w.Kind, $"{Math.Round(w.W)} × {Math.Round(w.H)}",
                    Ui.Button("Remove", () => { _app.Widgets?.Remove(id); Build(); })));
            }
            page.Children.Add(Ui.Card(placed.ToArray()));
        }

        // Each category becomes a heading followed by a card of its catalog entries.
        foreach (var category in WidgetCatalog.Categories)
        {
            page.Children.Add(Ui.Heading(category));
            var rows = new List<UIElement>();
            foreach (var w in WidgetCatalog.All.Where(w => w.Category == category))
            {
                var kind = w.Kind;
                rows.Add(Ui.Row(w.Title, w.About,
                    Ui.Button("Add", () => { _app.Widgets?.Add(kind); Build(); })));
            }
            page.Children.Add(Ui.Card(rows.ToArray()));
        }

        page.Children.Add(Ui.Note("Windows' \"Show desktop\" (Win+D) hides widgets together with every other window. They return " +
            "when you click the desktop or any window. Temperature and graphics load are shown only on PCs that report them."));
    }

    private void AmbientPage(StackPanel page)
    {
        // The stage combo's values must equal the Stage enum's member names, because Enum.Parse
        // turns the chosen value back into the enum.
        PageTitle(page, "Music View", "Encore's own full-screen view of what is playing: three views, each laid out " +
            "the way you like. It is Encore's window, not Windows' lock screen.");

        page.Children.Add(Ui.Card(
            Ui.Row("Opens in",
                control: Ui.Combo(new (string, string)[]
                {
                    ("Compact player", "Player"), ("Large cover", "Cover"), ("Lyrics", "Lyrics"),
                }, S.Ambient.Stage.ToString(), v => { S.Ambient.Stage = Enum.Parse<Stage>(v); _app.SaveSoon(); }, 190)),
            Ui.Row("Behind the compact view",
                control: Ui.Combo(BackgroundChoices(),
                    S.Ambient.Background is "wallpaper" or "black" ? S.Ambient.Background : "picture",
                    v =>
                    {
                        // Picking the picture entry opens a file dialog; cancelling keeps the old
                        // background, and the rebuild below resets the combo to it.
                        if (v == "picture")
                        {
                            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.webp" };
                            if (dlg.ShowDialog(this) == true) S.Ambient.Background = dlg.FileName;
                        }
                        else S.Ambient.Background = v;
                        // Rebuild brings the picture-path note below in line with the new choice.
                        _app.SaveSoon(); Build();
                    }, 190)),
            Ui.Row("Open by itself", "After this long without touching the PC, while music plays.",
                Ui.Combo(new (string, string)[]
                {
                    ("Never", "0"), ("After 1 minute", "1"), ("After 2 minutes", "2"),
                    ("After 5 minutes", "5"), ("After 10 minutes", "10"), ("After 30 minutes", "30"),
                }, S.Ambient.AfterMinutes.ToString(), v => { S.Ambient.AfterMinutes = int.Parse(v); _app.SaveSoon(); }, 190)),
            Ui.Row("Offer \"Lock Windows\"", "A button in the view that locks the PC the usual way.",
                Ui.Switch(S.Ambient.OfferLock, on => { S.Ambient.OfferLock = on; _app.SaveSoon(); }))));
        // The inverse of the test used for the combo: only a picture path is printed in this note.
        if (S.Ambient.Background is not ("wallpaper" or "black"))
            page.Children.Add(Ui.Note("Picture: " + S.Ambient.Background));

        page.Children.Add(Ui.Heading("Layout"));
        page.Children.Add(Ui.Card(
            Ui.Row("Move the compact player as one piece", "In the editor, dragging any part of the player moves " +
                "all of it. Turn this off to place every part by itself.",
                Ui.Switch(S.Ambient.PlayerAsOne, on => { S.Ambient.PlayerAsOne = on; _app.SaveSoon(); })),
            Ui.Row("Edit the layout", "Drag things where you want them. Drag across empty space to select " +
                "several. Lines appear when edges line up.",
                Ui.Button("Edit Layout…", () => _app.OpenAmbient(true))),
            Ui.Row("Start again", "Puts all three views back the way Encore came.", Ui.Button("Reset All Views", () =>
            {
                // Nothing is reset unless the dialog returns OK.
                if (MessageBox.Show(this, "Put all three views back the way Encore came? " +
                    "Your own layout is replaced.", "Encore", MessageBoxButton.OKCancel, MessageBoxImage.Question)
                    != MessageBoxResult.OK) return;
                // A fresh LayoutSet replaces the saved layouts of all three views at once.
                S.Ambient.Layouts = new LayoutSet();
                // Saving and announcing here has the same effect as Looked, so open views redraw
                // with the fresh layouts.
                _app.SaveSoon(); Theme.Announce();
            }))));

        // Passing false opens the view to use rather than in the layout editor that the Edit
        // button opens.
        page.Children.Add(Buttons(Ui.Button("Open Music View", () => _app.OpenAmbient(false))));
        page.Children.Add(Ui.Note("Windows does not let any app draw on its lock screen or add controls to it. " +
            "Windows shows its own small media controls there while music plays."));
    }

    // "Wallpaper" and "Black" are backgrounds and a picture is a third; choosing it asks for the file.
    private static IEnumerable<(string Label, string Value)> BackgroundChoices() => new (string, string)[]
    {
        ("Your wallpaper", "wallpaper"), ("Black", "black"), ("A picture…", "picture"),
    };

    /// <summary>
    /// The look object is read once; every control below writes into this instance.
    /// </summary>
    private void LookPage(StackPanel page)
    {
        PageTitle(page, "Appearance", "How the pill, the widgets and the music view look. Changes show at once.");

        // Controls capture this instance, so any replacement of S.Look must be followed by a
        // rebuild or they would write to the old one.
        var look = S.Look;
        page.Children.Add(Ui.Card(
            Ui.Row("Light or dark",
                control: Ui.Combo(new (string, string)[] { ("As Windows", "system"), ("Light", "light"), ("Dark", "dark") },
                    look.Mode, v => { look.Mode = v; Looked(); }, 190)),
            Ui.Row("Accent colour",
                control: Ui.Colours(look.Accent, v => { look.Accent = v; Looked(); Build(); }))));

        page.Children.Add(Ui.Heading("Material"));
        page.Children.Add(Ui.Card(
            Ui.Row("Glass", "From a flat panel to full glass with sheen and a rim of light.",
                Dial(0, 1, look.Glass, Percent, v => { look.Glass = v; Looked(); })),
            Ui.Row("See-through", control: Dial(0, 0.9, look.Transparency, Percent, v => { look.Transparency = v; Looked(); })),
            Ui.Row("Corners", "Rounder or squarer than designed.", Dial(0, 2, look.Corner, Percent, v => { look.Corner = v; Looked(); })),
            Ui.Row("Shadow", control: Dial(0, 1, look.Shadow, Percent, v => { look.Shadow = v; Looked(); }))));

        page.Children.Add(Ui.Heading("Gradient"));
        // Turning the gradient on or off rebuilds the page, which adds or removes the Top and
        // Bottom rows.
        page.Children.Add(Ui.Card(
            Ui.Row("Fill panels with a gradient", control: Ui.Switch(look.Gradient, on => { look.Gradient = on; Looked(); Build(); })),
            look.Gradient ? Ui.Row("Top", control: Ui.Colours(look.Gradient1, v => { look.Gradient1 = v; Looked(); Build(); })) : null,
            look.Gradient ? Ui.Row("Bottom", control: Ui.Colours(look.Gradient2, v => { look.Gradient2 = v; Looked(); Build(); })) : null));

        page.Children.Add(Ui.Heading("Motion"));
        page.Children.Add(Ui.Card(
            Ui.Row("Animation speed", "0 % turns animation off.",
                Dial(0, 3, look.Speed, Percent, v => { look.Speed = Math.Round(v, 2); _app.SaveSoon(); })),
            Ui.Row("How far things move",
                control: Dial(0, 1, look.Motion, Percent, v => { look.Motion = v; _app.SaveSoon(); }))));

        page.Children.Add(Buttons(
            Ui.Button("Back to Encore's Look", () => { S.Look = new LookSettings(); Looked(); Build(); })));
    }

    private void TypePage(StackPanel page)
    {
        // Offers the built-in face, imported fonts and installed fonts, imports new files and
        // shows a sample.
        PageTitle(page, "Typography", "The font Encore writes with, anywhere it writes.");

        var type = S.Type;
        // An empty family value stands for Windows' default font.
        var fonts = new List<(string Label, string Value)> { ("Windows' own (Segoe UI)", "") };
        foreach (var imported in Fonts.Imported()) fonts.Add((imported + " (imported)", imported));
        // Imported names come first; an installed font with the same name is skipped so each value
        // appears once.
        foreach (var name in Fonts.Installed()) if (fonts.All(f => f.Value != name)) fonts.Add((name, name));

        page.Children.Add(Ui.Card(
            Ui.Row("Font", control: Ui.Combo(fonts, type.Family, v => { type.Family = v; Looked(); }, 260)),
            Ui.Row("Size", control: Dial(0.8, 1.5, type.Size, Percent, v => { type.Size = Math.Round(v, 2); Looked(); })),
            Ui.Row("Weight", control: Ui.Combo(new (string, string)[]
            {
                ("Light", "300"), ("Regular", "400"), ("Medium", "500"), ("Semibold", "600"), ("Bold", "700"),
            }, type.Weight.ToString(), v => { type.Weight = int.Parse(v); Looked(); }, 190))));

        page.Children.Add(Ui.Heading("Your own fonts"));
        page.Children.Add(Ui.Card(
            Ui.Row("Import a font file", "A .ttf, .otf or .ttc file. Encore keeps a copy for itself; " +
                "nothing is installed in Windows.", Ui.Button("Import…", () =>
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Fonts|*.ttf;*.otf;*.ttc" };
                    if (dlg.ShowDialog(this) != true) return;
                    var added = Fonts.Import(dlg.FileName, S, out var message);
                    // An error message from Import wins; otherwise the message names what was
                    // added, or says nothing was new.
                    _fontMessage = message.Length > 0 ? message
                        : added.Count > 0 ? "Added: " + string.Join(", ", added) + "." : "That font was already here.";
                    // The imported face is chosen at once, so the label and the face on screen match.
                    if (added.Count > 0) { type.Family = added[0]; Looked(); }
                    Build();
                }))));
        // The import result stays under the card until another import replaces it.
        if (_fontMessage.Length > 0) page.Children.Add(Ui.Note(_fontMessage));

        // A sample in the chosen font, so the choice is seen and not read.
        var sample = new Border
        {
            Padding = new(18), Margin = new(0, 10, 0, 0), CornerRadius = new(10),
            Background = new SolidColorBrush(Theme.Tint),
        };
        // The sample uses the theme's text helpers, so it renders with the current font choice.
        var sampleStack = new StackPanel();
        sampleStack.Children.Add(Theme.Text("Encore", 22, strong: true));
        sampleStack.Children.Add(Theme.Text("The quick brown fox jumps over the lazy dog. 0123456789", 13, secondary: true));
        sample.Child = sampleStack;
        page.Children.Add(sample);
    }

    /// <summary>
    /// Applies built-in or saved presets, offers an undo of the last apply, and saves, exports,
    /// imports or deletes presets.
    /// </summary>
    private void PresetsPage(StackPanel page)
    {
        PageTitle(page, "Presets", "A preset is a whole look: colours, glass, motion, font and the " +
            "pill's style. Applying one replaces your current look.");

        var built = new List<UIElement>();
        // Shared by the built-in and the user's own presets.
        void Apply(Preset preset)
        {
            // The current look is remembered before it is overwritten, which is what makes the
            // Undo button possible.
            _app.RememberLook();
            // Widgets are replaced only when the preset carries a widget list; a look-only preset
            // leaves placed widgets alone.
            preset.Apply(S, look: true, type: true, widgets: preset.Widgets != null);
            // Saves at once rather than later and hands the theme the updated settings before
            // announcing.
            Theme.Settings = S; _app.Settings.Save(); Theme.Announce();
            // Brings the desktop widgets in line with the settings the preset just changed.
            _app.Widgets?.Sync();
            _presetMessage = "\"" + preset.Name + "\" is applied.";
            Build();
        }

        foreach (var preset in Preset.BuiltIn)
            built.Add(Ui.Row(preset.Name, preset.About, Ui.Button("Apply", () => Apply(preset))));
        page.Children.Add(Ui.Card(built.ToArray()));

        // The undo button exists only while the controller holds a remembered look.
        if (_app.CanUndoLook)
            page.Children.Add(Buttons(Ui.Button("Undo: Back to the Look Before", () =>
            {
                _app.UndoLook(); _presetMessage = "Your previous look is back."; Build();
            })));

        if (_presetMessage.Length > 0) page.Children.Add(Ui.Note(_presetMessage));

        page.Children.Add(Ui.Heading("Yours"));
        var mine = new List<UIElement>();
        // Iterates a copy, one row per saved preset; Delete removes that preset from the settings
        // list.
        foreach (var preset in S.Presets.ToList())
        {
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            var apply = Ui.Button("Apply", () => Apply(preset));
            var export = Ui.Button("Export…", () =>
            {
                // The suggested file name is the preset's name with the preset extension.
                var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Encore preset|*.encorepreset", FileName = preset.Name + ".encorepreset" };
                if (dlg.ShowDialog(this) != true) return;
                // A write failure is logged and reported on the page instead of being thrown.
                try { File.WriteAllText(dlg.FileName, preset.Export()); _presetMessage = "Saved to " + dlg.FileName + "."; }
                catch (Exception e) { Log.Write("preset export", e); _presetMessage = "The file could not be written there."; }
                Build();
            });
            apply.Margin = new(0, 0, 6, 0); export.Margin = new(0, 0, 6, 0);
            buttons.Children.Add(apply);
            buttons.Children.Add(export);
            buttons.Children.Add(Ui.Button("Delete", () =>
            {
                if (MessageBox.Show(this, "Delete the preset \"" + preset.Name + "\"? This cannot be undone.",
                    "Encore", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                S.Presets.Remove(preset); _app.SaveSoon(); Build();
            }));
            // The row subtitle counts the widgets when the preset carries them, for example "Look
            // and 3 widgets".
            mine.Add(Ui.Row(preset.Name, preset.Widgets != null ? "Look and " + preset.Widgets.Count + " widgets" : "Look", buttons));
        }
        if (mine.Count == 0) mine.Add(Ui.Row("None yet", "Save the look you have now, or import a preset file."));
        page.Children.Add(Ui.Card(mine.ToArray()));

        var name = new TextBox { Width = 200, Margin = new(0, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };
        var withWidgets = new CheckBox { Content = "with my widgets", VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 12, 0) };
        var save = Ui.Button("Save Current Look", () =>
        {
            // Surrounding spaces are dropped; an empty name is refused with a message and nothing
            // is saved.
            var n = name.Text.Trim();
            if (n.Length == 0) { _presetMessage = "Give the preset a name first."; Build(); return; }
            // Longer names are cut to 60 characters, so a 75-character name keeps its first 60.
            if (n.Length > 60) n = n[..60];
            // The checkbox decides whether the current widgets are captured along with the look.
            S.Presets.Add(Preset.Capture(S, n, withWidgets.IsChecked == true));
            _app.SaveSoon();
            _presetMessage = "\"" + n + "\" is saved.";
            Build();
        });
        var import = Ui.Button("Import…", () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Encore preset|*.encorepreset;*.json" };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // A preset is a few kilobytes of JSON; a far larger file is refused before it is parsed.
                if (new FileInfo(dlg.FileName).Length > 2_000_000)
                {
                    _presetMessage = "The file is too large to be a preset.";
                    Build();
                    return;
                }
                // Import returns null with a reason for a file it cannot accept; the reason is
                // shown as is.
                var preset = Preset.Import(File.ReadAllText(dlg.FileName), out var message);
                if (preset == null) _presetMessage = message;
                else
                {
                    // An imported preset is added to the list but not applied.
                    S.Presets.Add(preset);
                    _app.SaveSoon();
                    _presetMessage = "\"" + preset.Name + "\" is imported. Apply it when you like.";
                }
            }
            catch (Exception e) { Log.Write("preset import", e); _presetMessage = "The file could not be read."; }
            Build();
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 8, 0, 0) };
        row.Children.Add(name);
        row.Children.Add(withWidgets);
        row.Children.Add(save);
        import.Margin = new(8, 0, 0, 0);
        row.Children.Add(import);
        page.Children.Add(row);
    }

    private void MusicPage(StackPanel page)
    {
        // Shows the current track, chooses which app to follow, and controls the floating player.
        PageTitle(page, "Music", "Encore shows what Windows itself knows is playing: Spotify, Apple Music, a browser, or any other app that appears in Windows' own media controls.");

        var model = _app.Model;
        // With no track the row says nothing is playing; the source app name is added only when it
        // is known.
        var now = model.Track is { } track
            ? track.Title + " · " + track.Artist + (model.SourceApp.Length > 0 ? "  (" + model.SourceApp + ")" : "")
            : "Nothing is playing.";
        page.Children.Add(Ui.Card(
            Ui.Row("Now", now),
            Ui.Row("Follow", "Which app Encore listens to.",
                control: Ui.Combo(new (string, string)[]
                {
                    ("Whatever is playing", ""), ("Spotify", "spotify"), ("Apple Music", "applemusic"),
                    ("Chrome", "chrome"), ("Edge", "msedge"), ("Firefox", "firefox"),
                }, S.MusicSource, v => { S.MusicSource = v; model.Source = v; _app.SaveSoon(); model.Kick(); }, 190))));

        page.Children.Add(Ui.Heading("Floating player"));
        page.Children.Add(Ui.Card(
            Ui.Row("Show the floating player", "A small window with the cover, the controls and the lyrics.",
                Ui.Switch(_app.PlayerShown, on => { if (on) _app.ShowPlayer(); else _app.HidePlayer(); })),
            Ui.Row("Keep it on top of other windows",
                control: Ui.Switch(S.KeepOnTop, on => { if (on != S.KeepOnTop) _app.ToggleKeepOnTop(); }))));

        page.Children.Add(Ui.Note("Lyrics come from LRCLIB, a free lyrics database. To look them up, Encore sends it " +
            "the title, artist, album and length of the song, nothing else. Songs without an entry there have no lyrics in Encore."));
    }

    private void ShortcutsPage(StackPanel page)
    {
        // One read-only field per action; the field records the key combination pressed while it
        // has focus.
        PageTitle(page, "Shortcuts", "Keys that work in every program. Click a field and press the keys you want. Each needs Ctrl, Alt or the Windows key.");
        var rows = new List<UIElement>();
        // Action keys must match the names the hotkey settings and ApplyHotkeys use.
        foreach (var (action, name) in new (string, string)[] { ("hub", "Open Encore"), ("pill", "Open the pill"), ("ambient", "Open Music View") })
        {
            var field = new TextBox
            {
                Width = 150, IsReadOnly = true,
                Text = S.General.Hotkeys.TryGetValue(action, out var current) ? current : "",
                TextAlignment = TextAlignment.Center,
            };
            field.PreviewKeyDown += (_, e) =>
            {
                // The key is swallowed so it does not reach the text box or the window.
                e.Handled = true;
                // Backspace or Delete stores an empty string, which removes that action's
                // shortcut.
                if (e.Key is Key.Back or Key.Delete) S.General.Hotkeys[action] = "";
                else
                {
                    // From returns an empty string while only a modifier is held, and the handler
                    // waits for the full combination.
                    var text = Hotkeys.From(e);
                    if (text.Length == 0) return;   // a modifier on its own, say nothing
                    // A combination Parse rejects is not stored; the message says a modifier is
                    // needed and the page is rebuilt.
                    if (!Hotkeys.Parse(text, out var _, out var _))
                    {
                        _hotkeyMessage = "A shortcut needs Ctrl, Alt or the Windows key.";
                        Build();
                        return;
                    }
                    S.General.Hotkeys[action] = text;
                }
                _app.SaveSoon();
                // Re-registers every shortcut; the returned list names those Windows refused.
                var failed = _app.ApplyHotkeys();
                // On success the message is cleared, so the default hint returns.
                _hotkeyMessage = failed.Count > 0
                    ? "Windows refused " + string.Join(", ", failed) + ": another program already uses it."
                    : "";
                Build();
            };
            rows.Add(Ui.Row(name, control: field));
        }
        page.Children.Add(Ui.Card(rows.ToArray()));
        // The note shows the last shortcut message, or the Backspace hint when there is none.
        page.Children.Add(Ui.Note(_hotkeyMessage.Length > 0 ? _hotkeyMessage
            : "Press Backspace in a field to remove its shortcut."));
    }

    private void LicencePage(StackPanel page)
    {
        // Shows the licence state, and either management buttons or a key field with activation.
        PageTitle(page, "Licence", "Encore is free to try for 7 days. " +
            "One licence is for one computer at a time, and you can move it.");
        var licence = _app.Licence;
        var state = licence.State;

        // Any state not matched above falls to the expired-trial headline.
        var headline = state.Kind switch
        {
            LicenseKind.Licensed => "This PC is licensed.",
            LicenseKind.Trial => state.DaysLeft == 1 ? "Trial: 1 day left." : "Trial: " + state.DaysLeft + " days left.",
            LicenseKind.ShopClosed => "Your trial is over, but licences are not on sale yet. Encore stays open until they are.",
            LicenseKind.NeedsCheck => "Encore needs to reach the licence server once to confirm your licence.",
            _ => "Your trial is over. Enter a licence key to keep using Encore.",
        };
        // A stored key is shown masked; without a key, a false Selling shows the not-on-sale line,
        // while an unknown (null) Selling shows nothing.
        var detail = S.License.Key is { } key ? "Key " + LicenseKey.Masked(key)
            : licence.Selling == false ? "Licences are not on sale yet." : "";
        page.Children.Add(Ui.Card(Ui.Row(headline, detail.Length > 0 ? detail : null)));

        // Once licensed or holding a key, the page offers checking and freeing instead of key
        // entry.
        if (state.Kind == LicenseKind.Licensed || S.License.Key != null)
        {
            page.Children.Add(Buttons(
                Ui.Button("Check Now", async () =>
                {
                    // The reply is turned into words by the service; the page rebuilds to show
                    // them.
                    _licenceMessage = LicenceService.Words(await licence.Refresh());
                    Build();
                }),
                Ui.Button("Free This Licence for Another Computer", async () =>
                {
                    // Deactivation only runs after the user confirms in the dialog.
                    if (MessageBox.Show(this, "Free the licence? Encore on this PC goes back to its trial state.",
                        "Encore", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                    _licenceMessage = LicenceService.Words(await licence.Deactivate());
                    Build();
                })));
        }
        else
        {
            page.Children.Add(Ui.Heading("Enter your key"));
            // The field is recreated on every rebuild, so typed text is lost unless restored from
            // _pendingKey below.
            var field = new TextBox { Width = 300, Margin = new(0, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "ENCR-XXXXX-XXXXX-XXXXX-XXXXX" };
            // Local to this build; it is recreated on every rebuild, so the move button depends on
            // _pendingKey and the message instead.
            var offerMove = false;
            // Normalises and sends the key; takeOver asks the server to move a licence already in
            // use elsewhere.
            async void Go(bool takeOver)
            {
                // Normalise returns null for text not shaped like a key, and nothing is sent to
                // the server.
                var key = LicenseKey.Normalise(field.Text);
                if (key == null)
                {
                    _licenceMessage = "That does not look like an Encore key. It starts with ENCR and has four groups of five characters.";
                    Build();
                    return;
                }
                var reply = await licence.Activate(key, takeOver);
                _licenceMessage = LicenceService.Words(reply);
                // A key is remembered only when the server says it is in use elsewhere and may be
                // moved.
                offerMove = reply.Kind == ReplyKind.InUse && reply.CanTakeOver;
                if (offerMove) _pendingKey = key;
                Build();
            }

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // Puts the remembered key back into the new field after a rebuild.
            if (_pendingKey != null) field.Text = _pendingKey;
            row.Children.Add(field);
            var activate = Ui.Button("Activate", () => Go(false));
            // The button is disabled while the licence service is busy.
            activate.IsEnabled = !licence.Busy;
            row.Children.Add(activate);
            page.Children.Add(row);

            // The move button appears only while a key is pending and the current message contains
            // "move it".
            if (_pendingKey != null && _licenceMessage.Contains("move it"))
                page.Children.Add(Buttons(Ui.Button("Move the Licence to This PC", () =>
                {
                    // Go runs synchronously up to its first await, so the request starts before
                    // the pending key is cleared.
                    Go(true); _pendingKey = null;
                })));
            // The buy button appears only when Selling is true; false or unknown hides it.
            if (licence.Selling == true)
                page.Children.Add(Buttons(Ui.Button("Buy a Licence…", () => AppController.OpenLink("https://vendor.example/download"))));
        }

        if (_licenceMessage.Length > 0) page.Children.Add(Ui.Note(_licenceMessage));
        page.Children.Add(Ui.Note("To check a licence Encore sends the key, a scrambled identifier of this PC and the PC's " +
            "name to licence.shop.example. Nothing else."));
    }

    private void GeneralPage(StackPanel page)
    {
        // Start-up, automatic updates, manual update checks and install, data folder links, and
        // quitting.
        PageTitle(page, "General", "");
        page.Children.Add(Ui.Card(
            Ui.Row("Start Encore with Windows", control: Ui.Switch(_app.StartsWithWindows,
                on => { if (on != _app.StartsWithWindows) _app.ToggleStartWithWindows(); })),
            Ui.Row("Look for updates by itself", "Once a day, from vendor.example.",
                Ui.Switch(S.General.AutoUpdate, on => { S.General.AutoUpdate = on; _app.SaveSoon(); }))));

        page.Children.Add(Ui.Heading("Updates"));
        page.Children.Add(Ui.Card(Ui.Row("Encore " + AppController.Version + " (build " + AppController.Build + ")",
            _updateMessage.Length > 0 ? _updateMessage : null,
            Ui.Button("Check Now", async () =>
            {
                // The in-progress text is drawn before the await so it is visible during the
                // check.
                _updateMessage = "Checking…";
                Build();
                (_update, _updateMessage) = await _app.CheckForUpdate();
                Build();
            }))));
        // Release notes and the install button appear only while a release is held.
        if (_update is { } release)
        {
            // At most a dozen lines of the release's notes.
            var notes = new StackPanel { Margin = new(4, 4, 0, 0) };
            // Notes beyond the first twelve lines are not shown.
            foreach (var line in release.Notes.Take(12))
                notes.Children.Add(Ui.Text("•  " + line, 12, false, false, true));
            page.Children.Add(notes);
            page.Children.Add(Buttons(Ui.Button("Download and Install " + release.Version, async () =>
            {
                // The release is read again at click time; if a later check found none, the click
                // does nothing.
                if (_update is not { } current) return;
                _updateMessage = "Downloading…";
                Build();
                // The status message becomes whatever text the install returns.
                _updateMessage = await _app.InstallUpdate(current);
                Build();
            })));
        }

        page.Children.Add(Ui.Heading("Your data"));
        page.Children.Add(Ui.Card(
            Ui.Row("Settings, notes and reminders", "Kept on this PC only, in " + Settings.Folder + ".",
                Ui.Button("Open Folder", () => AppController.OpenLink(Settings.Folder))),
            Ui.Row("Website and help", "vendor.example",
                Ui.Button("Open", () => AppController.OpenLink("https://vendor.example")))));
        page.Children.Add(Ui.Note("Encore talks to the internet for four things only: lyrics (LRCLIB), weather if you " +
            "add that widget (Open-Meteo), your licence (licence.shop.example) and updates (vendor.example). " +
            "It has no account, no analytics and no advertising."));
        // Quit is bound as a method group, so the button calls the controller directly.
        page.Children.Add(Buttons(Ui.Button("Quit Encore", _app.Quit)));
    }

    private void LimitsPage(StackPanel page)
    {
        // Informational only: explains two things Windows keeps to itself and links to the
        // matching Windows settings pages.
        PageTitle(page, "Taskbar & Lock Screen", "Two things Encore does on the Mac that Windows keeps for itself. Encore says so instead of imitating them.");

        page.Children.Add(Ui.Heading("Icons next to the clock"));
        page.Children.Add(Ui.Card(Ui.Row("Hiding other apps' icons", "Windows gives no app a way to hide or reorder another " +
            "app's icon. Windows 11 lets you choose yourself which icons stay visible.",
            Ui.Button("Open Windows' Setting", () => AppController.OpenLink("ms-settings:taskbar")))));

        page.Children.Add(Ui.Heading("Lock screen"));
        page.Children.Add(Ui.Card(
            Ui.Row("Encore on the lock screen", "No app can draw on Windows' lock screen or add controls to it. " +
                "Encore's three views live in Music View instead, which is Encore's own window. Windows shows its own media controls on the lock screen while music plays.",
                Ui.Button("Open Music View", () => _app.OpenAmbient(false))),
            Ui.Row("Windows' lock screen picture", "Windows' own setting for what the lock screen shows.",
                Ui.Button("Open Windows' Setting", () => AppController.OpenLink("ms-settings:lockscreen")))));

        page.Children.Add(Ui.Heading("Also good to know"));
        // Plain text only; this section has no controls and changes no settings.
        page.Children.Add(Ui.Note("Other apps' notifications cannot be shown in the pill: Windows only hands them to apps " +
            "installed from a package, with your consent. The pill shows Encore's own timers and reminders.\n\n" +
            "Encore for Windows is not signed with a paid certificate yet, so Windows SmartScreen asks once before the first start."));
    }
}
