using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Encore;

/// <summary>
/// The floating player: cover, title, transport, seek and lyrics, in one of four layouts and at
/// the chosen size. Drag it anywhere, drag its lower right corner to size it, right-click it for
/// the menu. Its place is kept in the settings, so it comes back where it was left.
/// </summary>
public sealed class PlayerWindow : Window
{
    private readonly PlayerModel _model;
    private readonly Grid _root = new();
    private readonly Decorator _slot = new();
    private readonly ScaleTransform _zoom = new(1, 1);
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(250) };
    // Per-tick updates of the face on show: the seek bar and the sung line.
    private readonly List<Action> _live = [];
    private Vector? _grab;

    // Named after its type, so Settings.ClampScale reads as it does in the controller.
    private Settings Settings { get; }

    /// <summary>Raised once a move or a resize ends, so the place is saved once, not per pixel.</summary>
    public event Action? PositionOrSizeChanged;

    /// <summary>The right-click menu, the same list the tray shows.</summary>
    public Func<List<MenuEntry>>? MenuProvider { get; set; }

    public PlayerWindow(PlayerModel model, Settings settings)
    {
        _model = model;
        Settings = settings;
        Title = "Encore";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = settings.KeepOnTop;
        _root.LayoutTransform = _zoom;
        _root.Children.Add(_slot);
        _root.Children.Add(Grip());
        Content = _root;
        SourceInitialized += delegate { Native.MakeToolWindow(this, false); };

        _tick.Tick += delegate { foreach (var live in _live.ToList()) live(); };
        // The face only needs the tick while it is on screen.
        IsVisibleChanged += delegate { if (IsVisible) _tick.Start(); else _tick.Stop(); };
        model.Changed += Refresh;
        Theme.Changed += Refresh;

        // Anything not handled by a button or the seek bar drags the window. DragMove returns once
        // the button is released, so the place is kept once per drag.
        MouseLeftButtonDown += (_, e) =>
        {
            DragMove();
            Remember();
        };
        MouseRightButtonUp += (_, e) => { ShowMenu(); e.Handled = true; };

        ApplyGeometry();
        if (settings.PlayerLeft is double left && settings.PlayerTop is double top)
        {
            Left = left;
            Top = top;
        }
        else Place();
        Refresh();
    }

    /// <summary>The unscaled size of each layout.</summary>
    private (double w, double h) Base => Settings.Layout switch
    {
        PlayerLayout.Compact => (340, 128),
        PlayerLayout.LyricsOnly => (340, 150),
        PlayerLayout.CoverOnly => (180, 180),
        _ => (340, 250),
    };

    /// <summary>Sizes the window for the layout and scale. The top left corner stays put.</summary>
    public void ApplyGeometry()
    {
        var (w, h) = Base;
        _zoom.ScaleX = _zoom.ScaleY = Settings.Scale;
        _root.Width = w;
        _root.Height = h;
        Width = w * Settings.Scale;
        Height = h * Settings.Scale;
    }

    /// <summary>Puts the player back in the lower right corner of the work area, at its layout's size.</summary>
    public void ResetPlacement()
    {
        Settings.PlayerLeft = Settings.PlayerTop = null;
        ApplyGeometry();
        Place();
    }

    private void Place()
    {
        var area = SystemParameters.WorkArea;
        Left = area.Right - Width - 24;
        Top = area.Bottom - Height - 24;
    }

    private void Remember()
    {
        Settings.PlayerLeft = Left;
        Settings.PlayerTop = Top;
        PositionOrSizeChanged?.Invoke();
    }

    private void ShowMenu()
    {
        if (MenuProvider == null) return;
        var menu = new ContextMenu { PlacementTarget = this };
        Fill(menu.Items, MenuProvider());
        menu.IsOpen = true;
    }

    private static void Fill(ItemCollection target, List<MenuEntry> entries)
    {
        foreach (var entry in entries)
        {
            if (entry.Separator)
            {
                target.Add(new Separator());
                continue;
            }
            // A TextBlock header keeps an underscore in a track title from turning into an access key.
            var item = new MenuItem { Header = new TextBlock { Text = entry.Text }, IsChecked = entry.Checked, IsEnabled = entry.Enabled };
            if (entry.Children != null) Fill(item.Items, entry.Children);
            else if (entry.Action is { } action) item.Click += (_, _) => action();
            target.Add(item);
        }
    }

    /// <summary>The lower right corner, which sizes the player between the menu's smallest and largest sizes.</summary>
    private FrameworkElement Grip()
    {
        var grip = new Border
        {
            Width = 18,
            Height = 18,
            Background = Brushes.Transparent,
            Cursor = Cursors.SizeNWSE,
            Opacity = 0.45,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = Icons.Create(Icons.Resize, 9, filled: false),
            ToolTip = "Drag to resize",
        };
        ((System.Windows.Shapes.Path)grip.Child).Stroke = Theme.SecondaryBrush;
        grip.MouseLeftButtonDown += (_, e) =>
        {
            // The distance from the pointer to the corner is kept, so the corner follows the pointer.
            _grab = new Vector(Width, Height) - (Vector)e.GetPosition(this);
            grip.CaptureMouse();
            e.Handled = true;
        };
        grip.MouseMove += (_, e) =>
        {
            if (_grab is not Vector grab) return;
            var width = e.GetPosition(this).X + grab.X;
            Settings.Scale = Settings.ClampScale(width / Base.w);
            ApplyGeometry();
        };
        grip.MouseLeftButtonUp += (_, e) =>
        {
            if (_grab == null) return;
            _grab = null;
            grip.ReleaseMouseCapture();
            Remember();
            e.Handled = true;
        };
        return grip;
    }

    // ------------------------------------------------------------------ the face

    /// <summary>Builds the face again for the layout, the track and the theme.</summary>
    public void Refresh()
    {
        _live.Clear();
        var track = _model.Track;
        FrameworkElement face;
        if (Settings.Layout == PlayerLayout.CoverOnly)
            face = Cover(156);
        else if (track == null)
            face = Nothing();
        else if (Settings.Layout == PlayerLayout.LyricsOnly)
        {
            var dock = new DockPanel();
            var head = T(track.Title + " — " + track.Artist, 11, soft: true);
            DockPanel.SetDock(head, Dock.Top);
            dock.Children.Add(head);
            dock.Children.Add(Lyrics());
            face = dock;
        }
        else
        {
            var dock = new DockPanel();
            var top = new DockPanel();
            var cover = Cover(Settings.Layout == PlayerLayout.Compact ? 84 : 76);
            cover.Margin = new Thickness(0, 0, 12, 0);
            DockPanel.SetDock(cover, Dock.Left);
            top.Children.Add(cover);
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(T(track.Title, 15, bold: true));
            info.Children.Add(T(track.Artist, 12, soft: true));
            info.Children.Add(Seek());
            info.Children.Add(Transport());
            top.Children.Add(info);
            DockPanel.SetDock(top, Dock.Top);
            dock.Children.Add(top);
            if (Settings.Layout == PlayerLayout.Full)
            {
                var lyrics = Lyrics();
                lyrics.Margin = new Thickness(0, 10, 0, 0);
                dock.Children.Add(lyrics);
            }
            face = dock;
        }
        if (Settings.Layout != PlayerLayout.CoverOnly) face.Margin = new Thickness(14, 12, 14, 12);
        _slot.Child = Theme.Panel(face, 18, false, false);
    }

    private static TextBlock T(string text, double size, bool soft = false, bool bold = false)
    {
        var t = Theme.Text(text, size, soft, bold);
        t.TextTrimming = TextTrimming.CharacterEllipsis;
        t.TextWrapping = TextWrapping.NoWrap;
        return t;
    }

    private Border Cover(double size)
    {
        var cover = new Border
        {
            Width = size,
            Height = size,
            Margin = new Thickness(12),
            CornerRadius = new CornerRadius(Theme.Radius(10)),
            Background = _model.Artwork is null ? new SolidColorBrush(_model.Color1) : new ImageBrush(_model.Artwork) { Stretch = Stretch.UniformToFill },
        };
        if (_model.Track == null)
            cover.Child = new TextBlock
            {
                Text = "\uE8D6",
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = size * 0.3,
                Foreground = Brushes.White,
                Opacity = 0.6,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        return cover;
    }

    private FrameworkElement Nothing()
    {
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        panel.Children.Add(T("Nothing is playing", 14, bold: true));
        panel.Children.Add(T("Play something in a music app or your browser.", 12, soft: true));
        var spotify = Ui.Button("Open Spotify", PlayerModel.OpenSpotify);
        spotify.Margin = new Thickness(0, 10, 0, 0);
        spotify.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(spotify);
        return panel;
    }

    private FrameworkElement Seek()
    {
        var line = new Grid { Height = 14, Background = Brushes.Transparent, Cursor = Cursors.Hand, Margin = new Thickness(0, 6, 0, 0) };
        line.Children.Add(new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = Theme.FaintBrush });
        var fill = new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = Theme.AccentBrush, HorizontalAlignment = HorizontalAlignment.Left };
        line.Children.Add(fill);
        var times = T("", 10, soft: true);
        // Handled on the press, so a click on the bar seeks instead of starting a drag.
        line.MouseLeftButtonDown += (_, e) =>
        {
            if (_model.Duration > 0 && line.ActualWidth > 0)
                _model.Seek(_model.Duration * Math.Clamp(e.GetPosition(line).X / line.ActualWidth, 0, 1));
            e.Handled = true;
        };
        void Update()
        {
            double d = _model.Duration, p = _model.Position;
            fill.Width = d > 0 ? Math.Max(0, line.ActualWidth * Math.Min(1, p / d)) : 0;
            times.Text = Say.Clock(p) + (d > 0 ? " / " + Say.Clock(d) : "");
        }
        line.SizeChanged += delegate { Update(); };
        _live.Add(Update);
        var panel = new StackPanel();
        panel.Children.Add(line);
        panel.Children.Add(times);
        return panel;
    }

    private FrameworkElement Transport()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-6, 2, 0, 0) };
        row.Children.Add(Flat(Icons.Previous, 14, "Previous", _model.Previous));
        row.Children.Add(Flat(_model.Playing ? Icons.Pause : Icons.Play, 17, _model.Playing ? "Pause" : "Play", _model.PlayPause));
        row.Children.Add(Flat(Icons.Next, 14, "Next", _model.Next));
        // The bubble switches the lyrics on and off: Full shows them, Compact does not.
        row.Children.Add(Flat(Icons.Bubble, 13, "Lyrics", () =>
        {
            Settings.Layout = Settings.Layout == PlayerLayout.Full ? PlayerLayout.Compact : PlayerLayout.Full;
            ApplyGeometry();
            Refresh();
            PositionOrSizeChanged?.Invoke();
        }, filled: false));
        row.Children.Add(Flat(Icons.More, 13, "More", ShowMenu));
        return row;
    }

    private static Button Flat(Geometry glyph, double size, string tip, Action clicked, bool filled = true)
    {
        var path = Icons.Create(glyph, size, filled);
        path.Stroke = Theme.TextBrush;
        if (filled) path.Fill = Theme.TextBrush;
        var b = new Button
        {
            Content = path,
            Width = 32,
            Height = 30,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ToolTip = tip,
            Cursor = Cursors.Hand,
            Focusable = false,
        };
        System.Windows.Automation.AutomationProperties.SetName(b, tip);
        b.Click += (_, e) => { clicked(); e.Handled = true; };
        return b;
    }

    private FrameworkElement Lyrics()
    {
        var lyrics = _model.Lyrics;
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        switch (lyrics.Kind)
        {
            case LyricsKind.Synced:
                {
                    // The sung line, and the two after it in a softer voice.
                    var lines = new[] { T("", 15, bold: true), T("", 13, soft: true), T("", 13, soft: true) };
                    foreach (var line in lines) panel.Children.Add(line);
                    var shown = -2;
                    void Render()
                    {
                        var current = _model.LineIndexAt(_model.Position);
                        if (current == shown) return;
                        shown = current;
                        // Before the first line, a dot line stands where the sung one will be.
                        for (var i = 0; i < lines.Length; i++)
                        {
                            var at = Math.Max(-1, current) + i;
                            lines[i].Text = at < 0 ? "…" : at < lyrics.Lines.Count ? lyrics.Lines[at].Text : "";
                        }
                    }
                    Render();
                    _live.Add(Render);
                    return panel;
                }
            case LyricsKind.Plain:
                {
                    var text = Theme.Text(lyrics.PlainText, 13, false, false);
                    text.TextWrapping = TextWrapping.Wrap;
                    // Not focusable, so a press on the text still drags the window.
                    return new ScrollViewer { Content = text, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
                }
            default:
                panel.Children.Add(T(lyrics.Kind switch
                {
                    LyricsKind.Loading => "Looking for the lyrics…",
                    LyricsKind.Instrumental => "This one is instrumental.",
                    _ => "No lyrics were found for this song.",
                }, 12, soft: true));
                return panel;
        }
    }
}
