/*
 * Shows a topmost, transparent, non-activating window with one rounded pill near the top centre of
 * a given screen, and keeps the pill in step with the player model, the app's timer data and the
 * theme. Watch decides whether the window is visible and whether the half-second tick runs.
 * SetOpen switches between the closed face, built by UpdateClosed, and the open face, built by
 * BuildOpen from one of four pages, and animates the pill's size between the two. An open page
 * hands back its refresh work through _perTick and its cleanup through _stopStats, and both are
 * cleared whenever that face is rebuilt or the pill closes. The pill closes when the window is
 * deactivated, on Escape, after a leave timeout, or on a press outside it, which is polled every
 * 80 ms.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace Encore;

/// <summary>
/// A small pill about the notch.
///
/// Closed, it carries one piece of information worth reading at a glance: the track's
/// cover and an equaliser while something is playing, the time left on a timer, or both.
/// Opened, it holds music, timers, shortcuts and a look at this PC.
///
/// The window is a fixed transparent rectangle. The pill inside it animates its
/// width and height; the window itself is not resized for that.
/// </summary>
public sealed class PillWindow : Window
{
    /// <summary>
    /// Pill sizes in units before the zoom is applied. The closed width grows by 34 when music and
    /// a countdown are shown together (see ClosedWidth).
    /// </summary>
    private const double ClosedW = 196, ClosedH = 34;
    private const double OpenW = 384, OpenH = 184;
    private const double Pad = 28;

    private readonly AppController _app;
    private readonly WinForms.Screen _screen;
    private Border? _pill;
    /// <summary>
    /// _open is the pill's state. _suppressed is set when fullscreen hiding applies while the pill
    /// is closed. _wanted means the pill has something to show or is open, and it gates opening on
    /// hover.
    /// </summary>
    private bool _open, _suppressed, _wanted;
    /// <summary>
    /// Button state from the previous outside-click poll, so only a change from up to down counts
    /// as a new press.
    /// </summary>
    private bool _buttonWasDown;
    /// <summary>
    /// Cleanup for the system page's stats subscription. It is invoked and cleared whenever the
    /// open face is rebuilt, the pill closes or the window closes.
    /// </summary>
    private Action? _stopStats;
    /// <summary>
    /// Refresh work of the current open page, run by _tick just before UpdateClosed.
    /// </summary>
    private Action? _perTick;
    /// <summary>
    /// Screen point where a Shift-drag began, or null when no drag is active. _dragStart holds the
    /// offsets at that moment, so each move is applied relative to them.
    /// </summary>
    private Point? _dragFrom;
    private (double x, double y) _dragStart;
    private readonly Grid _root = new();
    private readonly Grid _slot = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// Set as a LayoutTransform of _root, so the scale chosen in Place also changes layout size,
    /// and the window's 440×240 size is multiplied by the same factor.
    /// </summary>
    private readonly ScaleTransform _zoom = new(1, 1);
    /// <summary>
    /// Not readonly because Rebuild replaces both faces with fresh grids.
    /// </summary>
    private Grid _closed = new(), _opened = new();
    private TextBlock? _closedText;
    private string _page = "music";
    /// <summary>
    /// Refreshes countdown, stopwatch and progress text. Only Watch starts it.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(500) };
    /// <summary>
    /// Polls every two seconds so fullscreen suppression and visibility follow changes that raise
    /// no event here.
    /// </summary>
    private readonly DispatcherTimer _watch = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Grace period between the pointer leaving the open pill and the pill closing. It restarts on
    /// each leave and stops on enter.
    /// </summary>
    private readonly DispatcherTimer _leave = new() { Interval = TimeSpan.FromMilliseconds(1400) };
    /// <summary>
    /// Runs only while the pill is open: it closes the pill on a key state or on a new press
    /// outside the pill, and stops itself once the pill is closed.
    /// </summary>
    private readonly DispatcherTimer _outside = new() { Interval = TimeSpan.FromMilliseconds(80) };

    private Settings S => _app.Settings;
    private PlayerModel Model => _app.Model;

    /// <summary>
    /// Wires every handler before the first Rebuild, so the initial face and placement are built
    /// once with all events in place. The model, theme and app events are unsubscribed in Closed so
    /// they no longer reach a closed window.
    /// </summary>
    public PillWindow(AppController app, WinForms.Screen screen)
    {
        _app = app;
        _screen = screen;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        // Showing the window does not activate it; SetOpen calls Activate explicitly when opening.
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        Title = "Encore Pill";
        _root.LayoutTransform = _zoom;
        _root.Children.Add(_slot);
        Content = _root;
        SourceInitialized += delegate { Native.MakeToolWindow(this, false); };
        // Losing activation closes an open pill. AddShortcut clears _open around its file dialog
        // so this handler does nothing while the dialog is up.
        Deactivated += delegate
        {
            if (_open) SetOpen(false);
        };
        KeyDown += delegate (object _, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape) SetOpen(false);
        };

        _tick.Tick += delegate
        {
            _perTick?.Invoke();
            UpdateClosed();
        };

        _watch.Tick += delegate { Watch(); };

        _outside.Tick += delegate { CheckOutside(); };

        _leave.Tick += delegate
        {
            _leave.Stop();
            // Closes only if the pointer has not come back and focus is not inside, so typing in
            // the timer box keeps the pill open.
            if (_open && !IsMouseOver && !IsKeyboardFocusWithin) SetOpen(false);
        };

        MouseEnter += delegate
        {
            _leave.Stop();
            // Hover opens the pill only when the setting allows it and the pill already has
            // something to show.
            if (S.Pill.OpenOnHover && !_open && _wanted) SetOpen(true);
        };

        MouseLeave += delegate
        {
            if (_open)
            {
                _leave.Stop();
                // Stop followed by Start restarts the 1.4 s countdown from zero.
                _leave.Start();
            }
        };

        Model.Changed += OnChanged;
        // A theme change rebuilds the whole pill, because brushes and corner radii are read when
        // the elements are created.
        Theme.Changed += Rebuild;
        _app.ActivitiesChanged += OnChanged;

        Closed += delegate
        {
            Model.Changed -= OnChanged;
            Theme.Changed -= Rebuild;
            _app.ActivitiesChanged -= OnChanged;
            _tick.Stop();
            _watch.Stop();
            _outside.Stop();
            _stopStats?.Invoke();
        };

        Rebuild();
        _watch.Start();
    }

    /// <summary>
    /// Polled while open. When the pill is the foreground window and holds keyboard focus, nothing
    /// is checked. Otherwise a key state, or a new button press outside the pill's screen
    /// rectangle, closes it.
    /// </summary>
    private void CheckOutside()
    {
        if (!_open)
        {
            _outside.Stop();
            return;
        }
        if (IsKeyboardFocusWithin && Native.GetForegroundWindow() == Native.Handle(this))
        {
            // Resetting the flag means the next poll outside this state treats any button that is
            // still held as a new press.
            _buttonWasDown = false;
            return;
        }
        if (Native.IsDown(0x1B))
        {
            SetOpen(false);
            return;
        }
        bool down = Native.IsDown(0x01) || Native.IsDown(0x02);
        // Only the change from up to down counts. A press that began before opening, which SetOpen
        // records, is therefore ignored, and a button held outside closes the pill only once.
        if (down && !_buttonWasDown && _pill is not null)
        {
            Point p = Native.Cursor();
            // The pill's corners in screen coordinates. The cursor counts as inside when it lies
            // on an edge.
            Point a = _pill.PointToScreen(new Point(0, 0));
            Point b = _pill.PointToScreen(new Point(_pill.ActualWidth, _pill.ActualHeight));
            if (p.X < a.X || p.X > b.X || p.Y < a.Y || p.Y > b.Y)
                SetOpen(false);
        }
        _buttonWasDown = down;
    }

    /// <summary>
    /// Scales the content and the window together, then centres the window on the screen, shifted
    /// by OffsetX, and puts it OffsetY below the working area's top. Both positions are clamped so
    /// the window stays on the screen. Example: at scale 1 on a 1920-unit screen with left 0 and
    /// OffsetX 0, Left = 0 + 960 - 220 = 740.
    /// </summary>
    public void Place()
    {
        // Scale is kept between 0.7 and 1.6. A setting of 2.0 becomes 1.6, which gives a 704×384
        // window.
        double z = Math.Clamp(S.Pill.Scale, 0.7, 1.6);
        _zoom.ScaleX = _zoom.ScaleY = z;
        Width = 440 * z;
        Height = 240 * z;
        Rect b = Screens.Units(_screen.Bounds);
        Rect wa = Screens.Units(_screen.WorkingArea);
        // Math.Max keeps the upper bound at least as large as the lower one, because Math.Clamp
        // throws when min exceeds max, for example on a screen narrower than the window.
        Left = Math.Clamp(b.Left + b.Width / 2 - Width / 2 + S.Pill.OffsetX,
            b.Left, Math.Max(b.Left, b.Right - Width));
        // The 6 * z subtracted matches the slot's 6-unit top margin after zooming, so the pill
        // itself, not the window, lands at OffsetY.
        Top = Math.Clamp(wa.Top + S.Pill.OffsetY - 6 * z,
            b.Top, Math.Max(b.Top, b.Bottom - Height));
    }

    /// <summary>
    /// Describe what the closed pill can show. Each is re-read on every access, so Timer asks
    /// NextTimer with the current time every time it is used.
    /// </summary>
    private bool HasMusic => S.Pill.ShowMusic && Model.Track is not null;
    private TimerItem? Timer => S.Pill.ShowTimers ? _app.Data.NextTimer(DateTime.Now) : null;
    private bool HasStopwatch => S.Pill.ShowTimers && _app.Data.Stopwatch.Running;
    private bool Busy => HasMusic || Timer is not null || HasStopwatch;

    /// <summary>
    /// Shared handler for model and activity changes. Visibility is checked first, then the current
    /// face is rebuilt so new track or timer data appears.
    /// </summary>
    private void OnChanged()
    {
        Watch();
        if (_open) BuildOpen();
        else UpdateClosed(rebuild: true);
    }

    /// <summary>
    /// The single place that decides visibility and the tick. Fullscreen suppression applies only
    /// while the pill is closed, so an open pill stays up over a fullscreen app. Place runs before
    /// each Show so changes to the screen or settings are picked up.
    /// </summary>
    private void Watch()
    {
        _suppressed = S.Pill.HideInFullscreen && !_open && Native.FullscreenBusy();
        _wanted = S.Pill.Enabled && (Busy || _open);
        bool show = _wanted && !_suppressed;
        if (show && !IsVisible)
        {
            Place();
            Show();
        }
        else if (!show && IsVisible) Hide();

        // The tick is needed while the pill is open, for page refresh, or for a countdown or
        // stopwatch. Music alone on a closed pill needs none, because the bars animate by
        // themselves and track changes arrive through OnChanged.
        bool need = show && (_open || Timer is not null || HasStopwatch);
        if (need && !_tick.IsEnabled) _tick.Start();
        else if (!need && _tick.IsEnabled) _tick.Stop();
    }

    public void Toggle()
    {
        if (!S.Pill.Enabled) return;
        SetOpen(!_open);
    }

    /// <summary>
    /// Calling with the current state only re-runs Watch. Opening falls back from the music page to
    /// timers when no music is shown, builds the open face, activates the window to take keyboard
    /// input, records the button state so the opening click is not seen as an outside press, and
    /// starts polling. Closing drops the page's work and rebuilds the closed face before the
    /// animation.
    /// </summary>
    private void SetOpen(bool open)
    {
        if (_open == open)
        {
            Watch();
            return;
        }
        _open = open;
        if (open)
        {
            if (!HasMusic && _page == "music") _page = "timers";
            // Runs after _open is set, so the open pill counts as wanted and is shown even when
            // nothing is busy.
            Watch();
            BuildOpen();
            Activate();
            _buttonWasDown = Native.IsDown(0x01) || Native.IsDown(0x02);
            _outside.Start();
        }
        else
        {
            _outside.Stop();
            _perTick = null;
            _stopStats?.Invoke();
            _stopStats = null;
            UpdateClosed(rebuild: true);
        }

        // The shape itself.
        if (_pill is not null)
        {
            Theme.Animate(_pill, WidthProperty, open ? OpenW : ClosedWidth(), 320);
            Theme.Animate(_pill, HeightProperty, open ? OpenH : ClosedH, 320, delegate
            {
                // Handed to Theme.Animate with the height animation; it re-checks visibility only
                // if the pill is still closed at that point, so an empty pill can hide.
                if (!_open) Watch();
            });
        }

        // The two faces swap.
        Theme.Animate(_closed, OpacityProperty, open ? 0 : 1, 160);
        Theme.Animate(_opened, OpacityProperty, open ? 1 : 0, 220);
        // Hit testing switches at once while the opacity fades, so the fading face cannot take
        // clicks.
        _closed.IsHitTestVisible = !open;
        _opened.IsHitTestVisible = open;
    }

    /// <summary>
    /// Music together with a countdown or stopwatch needs room for both the art and the text: 196 +
    /// 34 = 230. Otherwise the width is 196.
    /// </summary>
    private double ClosedWidth() => HasMusic && (Timer is not null || HasStopwatch) ? ClosedW + 34 : ClosedW;

    private bool Black => S.Pill.Look == "black";
    private Brush Ink => Black ? Brushes.White : Theme.TextBrush;
    /// <summary>
    /// The black look uses white text, and white at 166 of 255 alpha for secondary text. Otherwise
    /// the theme's brushes are used.
    /// </summary>
    private Brush Soft => Black ? new SolidColorBrush(Color.FromArgb(166, 255, 255, 255)) : Theme.SecondaryBrush;

    /// <summary>
    /// Creates theme text but overrides its foreground so the text follows the pill's look rather
    /// than the app theme.
    /// </summary>
    private TextBlock Words(string text, double size, bool soft = false, bool bold = false)
    {
        TextBlock t = Theme.Text(text, size, soft, bold);
        t.Foreground = soft ? Soft : Ink;
        return t;
    }

    // ------------------------------------------------------------------ pages

    private void Rebuild()
    {
        _slot.Children.Clear();
        _closed = new Grid { Opacity = _open ? 0 : 1, IsHitTestVisible = !_open };
        _opened = new Grid { Opacity = _open ? 1 : 0, IsHitTestVisible = _open };
        var host = new Grid { ClipToBounds = true };
        host.Children.Add(_closed);
        host.Children.Add(_opened);
        // Corner radius 30 when open and 17 when closed; BuildOpen later sets the open radius
        // again through Theme.Radius.
        _pill = Theme.Panel(host, _open ? 30 : 17, Black, true);
        _pill.Width = _open ? OpenW : ClosedWidth();
        _pill.Height = _open ? OpenH : ClosedH;
        _pill.Cursor = Cursors.Hand;
        _pill.MouseLeftButtonDown += PillDown;
        _pill.MouseMove += PillMove;
        _pill.MouseLeftButtonUp += PillUp;
        _slot.Children.Add(_pill);
        if (_open) BuildOpen();
        else UpdateClosed(rebuild: true);
        Place();
        Watch();
    }

    /// <summary>
    /// Shift plus a left press starts moving the pill. Mouse capture keeps move and up events
    /// arriving at the pill while the pointer is outside it.
    /// </summary>
    private void PillDown(object sender, MouseButtonEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            _dragFrom = PointToScreen(e.GetPosition(this));
            _dragStart = (S.Pill.OffsetX, S.Pill.OffsetY);
            _pill?.CaptureMouse();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Pixel movement is divided by Screens.Scale before it is added to the offsets. For example,
    /// at scale 1.5, dragging 30 pixels right adds 20 to OffsetX. OffsetY is kept between 0 and
    /// 400, and Place applies each change live.
    /// </summary>
    private void PillMove(object sender, MouseEventArgs e)
    {
        if (_dragFrom is not Point from) return;
        Point now = PointToScreen(e.GetPosition(this));
        double scale = Screens.Scale;
        S.Pill.OffsetX = _dragStart.x + (now.X - from.X) / scale;
        S.Pill.OffsetY = Math.Clamp(_dragStart.y + (now.Y - from.Y) / scale, 0, 400);
        Place();
    }

    /// <summary>
    /// Ending a drag saves the new offsets with SaveSoon and goes no further. Otherwise a plain
    /// click on the closed pill opens it, and clicks on an open pill are left to its buttons.
    /// </summary>
    private void PillUp(object sender, MouseButtonEventArgs e)
    {
        if (_dragFrom is not null)
        {
            _dragFrom = null;
            _pill?.ReleaseMouseCapture();
            _app.SaveSoon();
            e.Handled = true;
            return;
        }
        if (!_open)
        {
            SetOpen(true);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Does nothing while the pill is open. The text shows the next timer's remaining time, or
    /// failing that the stopwatch. Without rebuild, only that text is updated in place, which is
    /// what each tick does. A rebuild lays out the art or a mark on the left and, on the right, the
    /// text or, for music with no countdown, the equaliser bars.
    /// </summary>
    private void UpdateClosed(bool rebuild = false)
    {
        if (_open) return;
        TimerItem? t = Timer;
        string? text = t is not null ? Say.Clock(t.Left(DateTime.Now))
            : HasStopwatch ? Say.Clock(_app.Data.Stopwatch.Elapsed(DateTime.Now))
            : null;

        // Fast path for ticks: the existing text block is reused instead of rebuilding the row.
        if (!rebuild && _closedText is not null)
        {
            if (text is not null) _closedText.Text = text;
            return;
        }

        _closed.Children.Clear();
        _closedText = null;

        var row = new DockPanel { Margin = new Thickness(7, 0, 12, 0), LastChildFill = false };
        if (HasMusic)
        {
            var art = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(Theme.Radius(6)),
                VerticalAlignment = VerticalAlignment.Center,
                Background = Model.Artwork is null ? new SolidColorBrush(Model.Color1) : new ImageBrush(Model.Artwork) { Stretch = Stretch.UniformToFill }
            };
            DockPanel.SetDock(art, Dock.Left);
            row.Children.Add(art);
        }
        else
        {
            var mark = Glyph("\uE916", 15);
            mark.Margin = new Thickness(5, 0, 0, 0);
            DockPanel.SetDock(mark, Dock.Left);
            row.Children.Add(mark);
        }

        if (text is not null)
        {
            _closedText = Words(text, 13, bold: true);
            _closedText.VerticalAlignment = VerticalAlignment.Center;
            _closedText.FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI");
            DockPanel.SetDock(_closedText, Dock.Right);
            row.Children.Add(_closedText);
        }
        else if (HasMusic)
        {
            FrameworkElement bars = Bars(Model.Playing);
            DockPanel.SetDock(bars, Dock.Right);
            row.Children.Add(bars);
        }
        _closed.Children.Add(row);

        // Animates only when the target width differs by more than half a unit, for example when a
        // timer starts or ends beside the music.
        if (_pill is not null && Math.Abs(_pill.Width - ClosedWidth()) > 0.5)
            Theme.Animate(_pill, WidthProperty, ClosedWidth(), 240);
    }

    /// <summary>
    /// Five rounded bars with fixed base heights, in a lightened track colour. While playing, and
    /// unless the animation speed is effectively zero, each bar's vertical scale loops between 0.35
    /// and 1 with its own period and delay, so the bars move out of step. Bar i = 2 takes 360 + 140
    /// = 500 ms per direction at speed 1 and starts after 180 ms.
    /// </summary>
    private FrameworkElement Bars(bool moving)
    {
        var s = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Height = 16 };
        var colour = new SolidColorBrush(Lighten(Model.Color1));
        double[] heights = { 7, 13, 9, 15, 6 };
        for (int i = 0; i < heights.Length; i++)
        {
            // Scaling through a render transform about the centre leaves layout untouched, so the
            // row does not reflow while the bars move.
            var scale = new ScaleTransform(1, 1);
            var bar = new Rectangle
            {
                Width = 2.5,
                Height = heights[i],
                RadiusX = 1.25,
                RadiusY = 1.25,
                Fill = colour,
                Margin = new Thickness(1, 0, 1, 0),
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = scale,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            if (moving && Theme.Look.Speed > 0.01)
            {
                var anim = new DoubleAnimation(0.35, 1, new Duration(TimeSpan.FromMilliseconds((360 + i * 70) / Theme.Look.Speed)))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    BeginTime = TimeSpan.FromMilliseconds(i * 90)
                };
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
            }
            s.Children.Add(bar);
        }
        return s;
    }

    /// <summary>
    /// Moves each channel 45% of the way toward 255. For example, 100 becomes 100 + 155 × 0.45 =
    /// 169.75, and the cast truncates this to 169.
    /// </summary>
    private static System.Windows.Media.Color Lighten(System.Windows.Media.Color c)
    {
        byte Up(byte v) => (byte)Math.Min(255, v + (255 - v) * 0.45);
        return System.Windows.Media.Color.FromRgb(Up(c.R), Up(c.G), Up(c.B));
    }

    /// <summary>
    /// Icon text using the first of the two icon fonts that is available, in the pill's ink colour.
    /// </summary>
    private System.Windows.Controls.TextBlock Glyph(string code, double size)
    {
        return new TextBlock
        {
            Text = code,
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = size,
            Foreground = Ink,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
    }

    // A small action that reads as part of the pill: just the symbol at rest, a quiet disc
    // when the pointer is on it. A native WPF button is used so a screen reader announces
    // it and it keeps the standard press behaviour.
    private Button Flat(UIElement content, Action clicked, string tip, double size = 30)
    {
        // Not focusable, so pressing the button leaves keyboard focus where it was.
        var b = new Button
        {
            Content = content,
            Width = size,
            Height = size,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Ink,
            Cursor = Cursors.Hand,
            ToolTip = tip,
            Focusable = false,
            Padding = new Thickness(0),
            Template = FlatTemplate()
        };
        AutomationProperties.SetName(b, tip);
        // Marking Click handled keeps it from bubbling further up the tree.
        b.Click += delegate (object _, RoutedEventArgs e)
        {
            clicked();
            e.Handled = true;
        };
        return b;
    }

    /// <summary>
    /// A Border named "b" around the content. The hover trigger targets that name to show a faint
    /// grey disc at alpha 38 of 255. Each call builds a new template.
    /// </summary>
    private static ControlTemplate FlatTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.Name = "b";
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(38, 128, 128, 128)), "b"));
        template.Triggers.Add(hover);
        return template;
    }

    /// <summary>
    /// Clears the open face, the previous page's tick work and its stats subscription before
    /// building, so only the new page's handlers stay live. The tabs are docked at the bottom and
    /// added before the page, so the DockPanel gives the page the remaining space. Clicking a tab
    /// sets _page and rebuilds.
    /// </summary>
    private void BuildOpen()
    {
        _opened.Children.Clear();
        _perTick = null;
        _stopStats?.Invoke();
        _stopStats = null;
        if (_pill is not null) _pill.CornerRadius = new CornerRadius(Theme.Radius(26));

        var root = new DockPanel { Margin = new Thickness(16, 12, 16, 8) };

        var tabs = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        foreach ((string page, string icon, string tip) in new[]
        {
            ("music", "\uE8D6", "Music"), ("timers", "\uE916", "Timers and stopwatch"),
            ("shortcuts", "\uE71D", "Shortcuts"), ("system", "\uE9D9", "This PC")
        })
        {
            TextBlock glyph = Glyph(icon, 14);
            glyph.Opacity = _page == page ? 1 : 0.5;
            // The copy captured by this tab's click delegate.
            string target = page;
            tabs.Children.Add(Flat(glyph, delegate { _page = target; BuildOpen(); }, tip, 30));
        }
        TextBlock hub = Glyph("\uE8A7", 13);
        hub.Opacity = 0.5;
        // Closes the pill before opening the hub.
        tabs.Children.Add(Flat(hub, delegate { SetOpen(false); _app.OpenHub(null); }, "Open Encore", 30));
        DockPanel.SetDock(tabs, Dock.Bottom);
        root.Children.Add(tabs);

        // Any unknown page name falls back to the music page.
        root.Children.Add(_page switch
        {
            "timers" => TimersPage(),
            "shortcuts" => ShortcutsPage(),
            "system" => SystemPage(),
            _ => MusicPage()
        });

        _opened.Children.Add(root);
    }

    /// <summary>
    /// With no track, shows a message. Otherwise shows the cover, title, artist and source app, a
    /// clickable progress line with elapsed and remaining time, and transport buttons. The local
    /// Update redraws the progress and is run both as _perTick and on resize.
    /// </summary>
    private UIElement MusicPage()
    {
        TrackInfo? track = Model.Track;
        if (track is null)
        {
            var empty = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            empty.Children.Add(Words("Nothing is playing", 14, bold: true));
            empty.Children.Add(Words("Play something in Spotify, Apple Music or your browser.", 12, soft: true));
            return empty;
        }

        var page = new DockPanel();

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var art = new Border
        {
            Width = 58,
            Height = 58,
            CornerRadius = new CornerRadius(Theme.Radius(11)),
            Margin = new Thickness(0, 0, 12, 0),
            Background = Model.Artwork is null ? new SolidColorBrush(Model.Color1) : new ImageBrush(Model.Artwork) { Stretch = Stretch.UniformToFill }
        };
        DockPanel.SetDock(art, Dock.Left);
        top.Children.Add(art);

        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Words(track.Title, 14, bold: true));
        words.Children.Add(Words(track.Artist, 13, soft: true));
        if (Model.SourceApp.Length > 0) words.Children.Add(Words(Model.SourceApp, 11, soft: true));
        top.Children.Add(words);
        DockPanel.SetDock(top, Dock.Top);
        page.Children.Add(top);

        Border fill;
        Grid line;
        // The transparent background makes the whole 16-unit-tall line clickable, not just the
        // 5-unit groove.
        line = new Grid { Height = 16, Background = Brushes.Transparent, Cursor = Cursors.Hand };
        var groove = new Border
        {
            Height = 5,
            CornerRadius = new CornerRadius(2.5),
            Background = new SolidColorBrush(Color.FromArgb(64, 128, 128, 128)),
            VerticalAlignment = VerticalAlignment.Center
        };
        fill = new Border
        {
            Height = 5,
            CornerRadius = new CornerRadius(2.5),
            Background = Ink,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        line.Children.Add(groove);
        line.Children.Add(fill);
        TextBlock gone = Words("0:00", 11, soft: true);
        TextBlock left = Words("", 11, soft: true);
        var times = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(left, Dock.Right);
        times.Children.Add(gone);
        times.Children.Add(left);

        line.MouseLeftButtonUp += delegate (object _, MouseButtonEventArgs e)
        {
            // Seeks in proportion to the click position. Clicking 75 units into a 300-unit line of
            // a 200 s track seeks to 50 s. The guard skips the seek when the duration is unknown
            // or the line has no width yet.
            if (Model.Duration > 0 && line.ActualWidth > 0)
                Model.Seek(Model.Duration * Math.Clamp(e.GetPosition(line).X / line.ActualWidth, 0, 1));
            e.Handled = true;
        };
        line.SizeChanged += delegate { Update(); };

        void Update()
        {
            double d = Model.Duration, p = Model.Position;
            // The fill width is kept between 0 and the line width. With 90 of 180 s played on a
            // 300-unit line it is 150. Without a duration the fill is empty and the remaining-time
            // text is blank.
            fill.Width = d > 0 ? Math.Max(0, line.ActualWidth * Math.Min(1, p / d)) : 0;
            gone.Text = Say.Clock(p);
            left.Text = d > 0 ? "-" + Say.Clock(d - p) : "";
        }

        _perTick = Update;

        System.Windows.Shapes.Path G(Geometry g, double size)
        {
            System.Windows.Shapes.Path icon = Icons.Create(g, size, true);
            icon.Fill = Ink;
            return icon;
        }

        var seek = new StackPanel();
        seek.Children.Add(line);
        seek.Children.Add(times);
        DockPanel.SetDock(seek, Dock.Top);
        page.Children.Add(seek);

        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        buttons.Children.Add(Flat(G(Icons.Previous, 16), Model.Previous, "Previous", 40));
        // The icon and tip reflect the playing state when the page is built; OnChanged rebuilds
        // the page when the model reports a change.
        buttons.Children.Add(Flat(G(Model.Playing ? Icons.Pause : Icons.Play, 20), Model.PlayPause, Model.Playing ? "Pause" : "Play", 44));
        buttons.Children.Add(Flat(G(Icons.Next, 16), Model.Next, "Next", 40));
        page.Children.Add(buttons);

        return page;
    }

    /// <summary>
    /// Lists the first two timers, each with remove and pause or start, then preset and typed quick
    /// timers, then a stopwatch row. UpdateTimes, set as _perTick, refreshes their labels. The
    /// buttons change the data and call SaveData without rebuilding the page here.
    /// </summary>
    private UIElement TimersPage()
    {
        UserData data = _app.Data;
        var root = new StackPanel();

        DateTime now = DateTime.Now;
        var texts = new List<(TimerItem, TextBlock)>();

        // Only the first two timers are shown. Quick puts new timers at the front and keeps at
        // most six.
        foreach (TimerItem t in data.Timers.Take(2))
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 2), LastChildFill = true };

            Button remove = Flat(Glyph("\uE711", 11), delegate { data.Timers.Remove(t); _app.SaveData(); }, "Remove this timer", 26);
            Button pause = Flat(Glyph(t.Running ? "\uE769" : "\uE768", 12), delegate
            {
                if (t.Running) t.Pause(DateTime.Now); else t.Resume(DateTime.Now);
                _app.SaveData();
            }, t.Running ? "Pause" : "Start", 26);
            DockPanel.SetDock(remove, Dock.Right);
            DockPanel.SetDock(pause, Dock.Right);

            TextBlock time = Words(Say.Clock(t.Left(now)), 20, false, bold: true);
            time.Width = 86;
            DockPanel.SetDock(time, Dock.Left);

            row.Children.Add(remove);
            row.Children.Add(pause);
            row.Children.Add(time);
            TextBlock name = Words(t.Name, 12, soft: true);
            name.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(name);
            root.Children.Add(row);
            texts.Add((t, time));
        }

        // Shown only when the list is completely empty.
        if (data.Timers.Count == 0)
            root.Children.Add(Words("No timer is running.", 13, soft: true));

        // Start(5) makes a 300-second timer named "5 min".
        void Start(int minutes) => Quick(minutes * 60.0, minutes + " min");

        var presets = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
        foreach (int m in new[] { 1, 5, 10, 25 })
        {
            Button preset = Flat(Words(m + " min", 12), delegate { Start(m); }, "Start a " + m + " minute timer", 30);
            preset.Width = 52;
            presets.Children.Add(preset);
        }
        TextBox own = new()
        {
            Width = 70,
            Height = 24,
            FontSize = 12,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = "Your own length: 5, 1:30, 90s, 1h 20m. Press Enter."
        };
        own.KeyDown += delegate (object _, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            // Say.Duration gives null for text it cannot read, and then no timer starts. The Enter
            // key is consumed either way.
            if (Say.Duration(own.Text) is { } s) Quick(s, own.Text.Trim());
            e.Handled = true;
        };
        presets.Children.Add(own);
        root.Children.Add(presets);

        // A new timer starts at once and goes to the front. Past six timers, the last one is
        // dropped, so a seventh insert removes index 6.
        void Quick(double seconds, string name)
        {
            var t = new TimerItem { Name = name, Length = seconds };
            t.Resume(DateTime.Now);
            data.Timers.Insert(0, t);
            if (data.Timers.Count > 6) data.Timers.RemoveAt(data.Timers.Count - 1);
            _app.SaveData();
        }

        var watch = new DockPanel { LastChildFill = false };
        TextBlock elapsed = Words(Say.Stopwatch(data.Stopwatch.Elapsed(now)), 16, false, bold: true);
        elapsed.Width = 86;
        elapsed.VerticalAlignment = VerticalAlignment.Center;
        watch.Children.Add(elapsed);
        watch.Children.Add(Flat(Glyph(data.Stopwatch.Running ? "\uE769" : "\uE768", 12), delegate
        {
            data.Stopwatch.Toggle(DateTime.Now);
            _app.SaveData();
        }, data.Stopwatch.Running ? "Stop the stopwatch" : "Start the stopwatch", 26));
        watch.Children.Add(Flat(Glyph("\uE7C1", 12), delegate
        {
            data.Stopwatch.Lap(DateTime.Now);
            _app.SaveData();
        }, "Lap", 26));
        watch.Children.Add(Flat(Glyph("\uE72C", 12), delegate
        {
            data.Stopwatch.Reset();
            _app.SaveData();
        }, "Reset the stopwatch", 26));
        // Only the newest lap is shown, numbered by the lap count.
        if (data.Stopwatch.Laps.Count > 0)
        {
            TextBlock last = Words("Lap " + data.Stopwatch.Laps.Count + ": " + Say.Stopwatch(data.Stopwatch.Laps[^1]), 11, soft: true);
            last.VerticalAlignment = VerticalAlignment.Center;
            last.Margin = new Thickness(8, 0, 0, 0);
            watch.Children.Add(last);
        }
        root.Children.Add(watch);

        // Reads the clock once, so all labels show the same moment.
        void UpdateTimes()
        {
            DateTime current = DateTime.Now;
            foreach ((TimerItem t, TextBlock label) in texts)
                label.Text = Say.Clock(t.Left(current));
            elapsed.Text = Say.Stopwatch(data.Stopwatch.Elapsed(current));
        }
        _perTick = UpdateTimes;

        return root;
    }

    /// <summary>
    /// Each saved path becomes an icon and a name. Clicking launches the path and closes the pill,
    /// and a right-click removes it and rebuilds the page. An add button appears while fewer than
    /// ten paths are saved.
    /// </summary>
    private UIElement ShortcutsPage()
    {
        var root = new DockPanel();
        TextBlock hint = Words(S.Pill.Shortcuts.Count == 0 ? "Add programs, folders or files you open often." : "Right-click one to remove it.", 11, soft: true);
        DockPanel.SetDock(hint, Dock.Bottom);
        root.Children.Add(hint);

        var icons = new WrapPanel { VerticalAlignment = VerticalAlignment.Top };
        // Iterates over a snapshot of the list.
        foreach (string path in S.Pill.Shortcuts.ToList())
        {
            var cell = new StackPanel { Width = 60 };
            cell.Children.Add(new Image { Source = ShellIcon(path), Width = 28, Height = 28, HorizontalAlignment = HorizontalAlignment.Center });
            var name = Words(System.IO.Path.GetFileNameWithoutExtension(path), 10, soft: true);
            name.TextAlignment = TextAlignment.Center;
            cell.Children.Add(name);

            string target = path;
            // The full path doubles as the tooltip and the accessible name.
            Button launch = Flat(cell, delegate { Launch(target); SetOpen(false); }, path, 62);
            launch.Height = 52;
            launch.MouseRightButtonUp += delegate (object _, MouseButtonEventArgs e)
            {
                S.Pill.Shortcuts.Remove(target);
                _app.SaveSoon();
                BuildOpen();
                e.Handled = true;
            };
            icons.Children.Add(launch);
        }
        if (S.Pill.Shortcuts.Count < 10)
        {
            Button add = Flat(Glyph("\uE710", 16), AddShortcut, "Add a program, a file or a folder", 62);
            add.Height = 52;
            icons.Children.Add(add);
        }
        root.Children.Add(icons);
        return root;
    }

    /// <summary>
    /// Opens a file picker with link resolution off, so a chosen shortcut file is stored as itself
    /// rather than as its target. A path that is already saved is not added again. Afterwards the
    /// window is activated again and the page rebuilt.
    /// </summary>
    private void AddShortcut()
    {
        var picker = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Add to Encore's shortcuts",
            Filter = "Programs and files|*.*",
            DereferenceLinks = false
        };
        bool wasOpen = _open;
        _open = false;   // the picker takes the foreground, which would close the pill
        bool ok = picker.ShowDialog() ?? false;
        _open = wasOpen;
        // While the flag was clear the outside-click timer stopped itself and Watch may have hidden
        // the window, so both are brought back.
        if (_open)
        {
            Watch();
            _outside.Start();
        }
        if (ok && !S.Pill.Shortcuts.Contains(picker.FileName))
        {
            S.Pill.Shortcuts.Add(picker.FileName);
            _app.SaveSoon();
        }
        Activate();
        BuildOpen();
    }

    /// <summary>
    /// Opens the path through the shell, so programs run and documents or folders open in their
    /// associated app. Failures are logged rather than thrown.
    /// </summary>
    public static void Launch(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Write("launch", ex);
        }
    }

    /// <summary>
    /// Returns null when File.Exists is false, which includes folders, or when extraction throws.
    /// The bitmap is frozen, which makes it read-only and usable from any thread.
    /// </summary>
    public static ImageSource? ShellIcon(string path)
    {
        // The icon Windows already has for this file.
        try
        {
            if (!File.Exists(path)) return null;
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon is null) return null;
            var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Starts listening on the shared stats source, and the cleanup returned by Listen becomes
    /// _stopStats. That cleanup is then wrapped so one call both removes the Changed handler and
    /// stops listening. The four cells, in two columns, show a dash until Update fills them, and
    /// Update also runs once straight away.
    /// </summary>
    private UIElement SystemPage()
    {
        var stats = Stats.Shared;
        _stopStats = stats.Listen();

        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, VerticalAlignment = VerticalAlignment.Center };
        TextBlock Stat(string name)
        {
            var cell = new StackPanel { Margin = new Thickness(0, 2, 0, 6) };
            cell.Children.Add(Words(name, 11, soft: true));
            TextBlock value = Words("–", 17, bold: true);
            cell.Children.Add(value);
            grid.Children.Add(cell);
            return value;
        }

        TextBlock cpu = Stat("Processor");
        TextBlock memory = Stat("Memory");
        TextBlock net = Stat("Network");
        // The fourth cell shows the battery when there is one, otherwise the graphics load.
        TextBlock battery = Stat(stats.HasBattery ? "Battery" : "Graphics");

        void Update()
        {
            // Fractions become whole percentages, so 0.374 shows as "37 %".
            cpu.Text = Math.Round(stats.Cpu * 100) + " %";
            memory.Text = Math.Round(stats.MemoryUsed * 100) + " %";
            net.Text = "↓ " + Say.Speed(stats.Down);
            // Without a battery, a null Gpu value shows as "not reported".
            battery.Text = stats.HasBattery ? Math.Round(stats.Battery * 100) + " %" + (stats.Charging ? ", charging" : "")
                                            : stats.Gpu is { } g ? Math.Round(g * 100) + " %" : "not reported";
        }

        Action changed = Update;
        stats.Changed += changed;
        Action? stop = _stopStats;
        _stopStats = delegate
        {
            stats.Changed -= changed;
            stop?.Invoke();
        };
        Update();
        return grid;
    }
}
