/*
 * Shows a full-screen music view for the current track or, when opened for editing, a layout
 * editor for its three views (player, large cover, lyrics). Each view is a ViewLayout of elements
 * placed in a fixed design area, which a Viewbox scales to the screen. Rebuild redraws the
 * backdrop, the optional glass card, every visible element and the toolbar from the current
 * stage's layout. A 250 ms timer then runs the refresh actions that drawing registered. In the
 * editor, mouse presses select and drag elements with snapping, and keys nudge, hide, undo and
 * save. Every edit lands in a private copy of the layouts, with an undo stack of earlier copies,
 * until Save writes them to the settings.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Encore;
using Forms = System.Windows.Forms;
using FontFamily = System.Windows.Media.FontFamily;
using Image = System.Windows.Controls.Image;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using TextBlock = System.Windows.Controls.TextBlock;

namespace Encore;

/// <summary>
/// The full-screen music view. Opened for editing, it lets the layout of each view be rearranged.
/// </summary>
public sealed class AmbientWindow : Window
{
    /// <summary>
    /// Source of the settings, the player model and saving.
    /// </summary>
    private readonly AppController _app;
    /// <summary>
    /// Fixed for the window's lifetime: true opens the layout editor, false the live view, and most
    /// handlers branch on it.
    /// </summary>
    private readonly bool _editing;

    /// <summary>
    /// Which of the three views is shown and edited; changed by Go, by the edit toolbar toggles and
    /// by Undo.
    /// </summary>
    private Stage _stage;
    /// <summary>
    /// Working copies of the three layouts. Edits land only here and reach the settings when Save
    /// runs, so closing without saving discards them.
    /// </summary>
    private readonly LayoutSet _layouts;

    private readonly Grid _root;
    private readonly Grid _backdrop;
    private readonly Canvas _canvas;
    /// <summary>
    /// Overlay for outlines, snap guides and the marquee, kept apart from _canvas so redrawing the
    /// marks never needs a full rebuild.
    /// </summary>
    private readonly Canvas _marks;
    private readonly Grid _chrome;
    /// <summary>
    /// Four times a second every action in _live runs, keeping the clock, progress, times and
    /// synced lyrics current without a rebuild.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Hides the toolbar after three seconds without mouse movement in the live view.
    /// </summary>
    private readonly DispatcherTimer _hideChrome = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Refresh actions registered by Draw for the visuals now on the canvas; cleared at the start
    /// of each Rebuild so actions for discarded visuals stop running.
    /// </summary>
    private readonly List<Action> _live = [];
    /// <summary>
    /// The wallpaper and its blurred copy are decoded once per background setting; _wallpaperFor
    /// holds the setting they were made for, so they reload only when it changes.
    /// </summary>
    private ImageSource? _wallpaper;
    private ImageSource? _wallpaperBlur;
    private string _wallpaperFor = "";

    /// <summary>
    /// Selected elements of the current view; cleared when the view changes and pruned of elements
    /// that become hidden.
    /// </summary>
    private readonly HashSet<Element> _selected = [];
    /// <summary>
    /// Earlier layouts paired with the view they belong to, newest on top; Undo restores both.
    /// </summary>
    private readonly Stack<(Stage, ViewLayout)> _undo = new();

    /// <summary>
    /// Set from a press until its release: where the press landed, in canvas units, and the layout
    /// as it was then. Moves are computed from that snapshot rather than step by step, so repeated
    /// snapping never accumulates drift.
    /// </summary>
    private Point? _pressAt;
    private ViewLayout? _dragStart;
    /// <summary>
    /// _dragging turns true once the pointer passes the movement threshold; _marquee means the
    /// press landed on empty space or was a right press, so the drag selects instead of moving.
    /// </summary>
    private bool _dragging, _marquee;
    private Rectangle? _marqueeBox;
    /// <summary>
    /// Snap guide positions, vertical and horizontal, that DrawMarks draws while a move snaps.
    /// </summary>
    private List<double> _linesV = [];
    private List<double> _linesH = [];

    private StackPanel? _inspector;

    /// <summary>
    /// Passed to ViewLayout.SnapMove as the snap distance, in design units.
    /// </summary>
    private const double SnapDistance = 8;
    /// <summary>
    /// Describes what the backdrop was last drawn from, so DrawBackdrop can skip work when nothing
    /// has changed.
    /// </summary>
    private string _backdropKey = "";

    private Settings S => _app.Settings;
    private PlayerModel Model => _app.Model;
    /// <summary>
    /// Looked up from _stage on each use, so it follows stage switches and any replacement of the
    /// layout in _layouts.
    /// </summary>
    private ViewLayout Layout => _layouts[_stage];

    public AmbientWindow(AppController app, bool edit)
    {
        _app = app;
        _editing = edit;
        // Starts on the stage held in the settings. The three layouts are cloned so the editor can
        // change them freely and Cancel leaves the settings untouched.
        _stage = S.Ambient.Stage;
        _layouts = new LayoutSet
        {
            Player = S.Ambient.Layouts.Player.Clone(),
            Cover = S.Ambient.Layouts.Cover.Clone(),
            Lyrics = S.Ambient.Layouts.Lyrics.Clone(),
        };

        Title = edit ? "Encore – Edit Music View" : "Encore – Music View";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // The live view stays above other windows; the editor shows in the taskbar and can be
        // covered by other windows.
        Topmost = !edit;
        ShowInTaskbar = edit;
        Background = Brushes.Black;

        // A failure to apply the dark theme is logged and the window carries on.
        try { ThemeMode = ThemeMode.Dark; }
        catch (Exception ex) { Log.Write("ambient theme", ex); }

        // Covers the whole screen the cursor is on; Screens.Units converts that screen's bounds
        // before they become the window's position and size.
        var screen = Screens.Units(Forms.Screen.FromPoint(Forms.Cursor.Position).Bounds);
        Left = screen.Left;
        Top = screen.Top;
        Width = screen.Width;
        Height = screen.Height;

        _root = new Grid { Background = Brushes.Black };
        _backdrop = new Grid();

        // Layout numbers live in this fixed design area, and the Viewbox below scales it uniformly
        // to the screen. ClipToBounds keeps parts dragged past the edge from drawing outside it.
        _canvas = new Canvas { Width = ViewLayout.AreaW, Height = ViewLayout.AreaH, ClipToBounds = true };
        // Not hit-testable, so clicks fall through the outlines to _canvas.
        _marks = new Canvas { Width = ViewLayout.AreaW, Height = ViewLayout.AreaH, IsHitTestVisible = false };
        var holder = new Grid();
        holder.Children.Add(_canvas);
        holder.Children.Add(_marks);

        _chrome = new Grid();

        // Layers from bottom to top: the backdrop filling the window, the scaled design area, then
        // the toolbar.
        _root.Children.Add(_backdrop);
        _root.Children.Add(new Viewbox { Stretch = Stretch.Uniform, Child = holder });
        _root.Children.Add(_chrome);
        Content = _root;

        // A copy is iterated, so a change to _live during the loop cannot break the enumeration.
        _tick.Tick += (_, _) => { foreach (var live in _live.ToList()) live(); };
        _hideChrome.Tick += (_, _) =>
        {
            _hideChrome.Stop();
            // Fades only in the live view, and not while the pointer rests on the toolbar.
            if (!_editing && !_chrome.IsMouseOver) Theme.Animate(_chrome, OpacityProperty, 0, 400);
        };

        // Any change in the music rebuilds the whole view; that is how title, artwork, play state
        // and lyrics kind update.
        Model.Changed += OnMusic;
        Theme.Changed += Rebuild;
        // Unsubscribing on close stops the model and theme from keeping this window alive and
        // rebuilding it after it is gone; the timers are stopped too.
        Closed += (_, _) => { Model.Changed -= OnMusic; Theme.Changed -= Rebuild; _tick.Stop(); _hideChrome.Stop(); };

        KeyDown += OnKey;
        MouseMove += (_, _) => { if (!_editing) ShowChrome(); };

        if (_editing)
        {
            // A transparent rather than null background makes empty parts of the canvas
            // hit-testable, so a press there can start a marquee.
            _canvas.Background = Brushes.Transparent;
            _canvas.MouseLeftButtonDown += (_, e) => Press(e.GetPosition(_canvas), e);
            // The right button also goes to Press, which never picks an element for it, so a right
            // drag always selects with a marquee.
            _canvas.MouseRightButtonDown += (_, e) => Press(e.GetPosition(_canvas), e);
            _canvas.MouseMove += (_, e) => Drag(e.GetPosition(_canvas));
            _canvas.MouseLeftButtonUp += (_, _) => Release();
            // Marked handled so the right release goes no further up the tree.
            _canvas.MouseRightButtonUp += (_, e) => { Release(); e.Handled = true; };
            // Losing the mouse ends the press, or the selection freezes under it.
            _canvas.LostMouseCapture += (_, _) => { if (_pressAt != null) Release(); };
        }

        Rebuild();
        _tick.Start();
        if (!_editing) ShowChrome();
    }

    private void OnMusic() { Rebuild(); }

    private void ShowChrome()
    {
        // The fade animation has to be removed first: while an animation holds Opacity, the local
        // value set next would not show.
        _chrome.BeginAnimation(OpacityProperty, null);
        _chrome.Opacity = 1;
        _hideChrome.Stop();
        // Stopping and starting restarts the three-second countdown from this moment.
        _hideChrome.Start();
    }

    // ---- Drawing ------------------------------------------------------------

    private void Rebuild() { Rebuild(true); }

    /// <summary>
    /// Redraws the view from the current layout. chrome is false while a slider or a move is in
    /// progress, so the toolbar and inspector under the pointer are not torn down. The marks are
    /// redrawn every time.
    /// </summary>
    private void Rebuild(bool chrome)
    {
        // The old refresh actions point at visuals about to be dropped, so they go first.
        _live.Clear();
        _canvas.Children.Clear();
        var layout = Layout;

        DrawBackdrop(layout);

        // The glass card is drawn only when the layout asks for glass and Card() yields a box for
        // it.
        if (layout.Background == Backdrop.Glass && layout.Card() is { } card)
        {
            // The corner radius is at most 32 and never more than half the shorter side: a 400 by
            // 50 card gets 25, which gives fully rounded ends.
            var halo = new Border
            {
                Width = card.W,
                Height = card.H,
                CornerRadius = new CornerRadius(Math.Min(32, Math.Min(card.W, card.H) / 2)),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255)),
                IsHitTestVisible = false,
                Effect = new DropShadowEffect
                {
                    BlurRadius = 40,
                    ShadowDepth = 8,
                    Direction = 270,
                    Opacity = 0.35,
                    Color = Colors.Black,
                },
            };

            var panel = new Grid();
            // The blurred layer is skipped when no wallpaper could be loaded or blurred.
            if (_wallpaperBlur != null)
            {
                // The brush spans the whole design area and is shifted back by the card's
                // position, so the card shows the part of the blurred wallpaper lying behind it,
                // like frosted glass.
                panel.Children.Add(new Border
                {
                    CornerRadius = halo.CornerRadius,
                    Background = new ImageBrush(_wallpaperBlur)
                    {
                        Stretch = Stretch.Fill,
                        ViewportUnits = BrushMappingMode.Absolute,
                        Viewport = new Rect(-card.X, -card.Y, ViewLayout.AreaW, ViewLayout.AreaH),
                    },
                });
            }
            // A translucent dark tint over the blur keeps the text on the card readable.
            panel.Children.Add(new Border
            {
                CornerRadius = halo.CornerRadius,
                Background = new SolidColorBrush(Color.FromArgb(96, 28, 28, 33)),
            });
            // A faint white sheen fades out from top to bottom.
            panel.Children.Add(new Border
            {
                CornerRadius = halo.CornerRadius,
                Background = new LinearGradientBrush(
                    Color.FromArgb(30, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90),
            });
            halo.Child = panel;
            // The card goes in before the elements, so it lies beneath them.
            Canvas.SetLeft(halo, card.X);
            Canvas.SetTop(halo, card.Y);
            _canvas.Children.Add(halo);
        }

        // Sample text and a sample progress appear only in the editor with nothing playing, so
        // there is something to see and grab.
        var noMusic = _editing && Model.Track == null;

        // Elements are drawn in ViewLayout.All order, so later ones lie on top; Hit relies on this
        // order.
        foreach (var element in ViewLayout.All)
        {
            var item = layout[element];
            if (!item.Visible) continue;
            var frame = layout.Frame(element);

            FrameworkElement view;
            // An element that fails to draw is logged and skipped, and the rest of the view is
            // still drawn.
            try { view = Draw(element, item, frame, noMusic); }
            catch (Exception ex) { Log.Write("ambient draw " + element, ex); continue; }

            // The frame fixes each element's size and place, so what Draw returns only has to fill
            // it.
            view.Width = frame.W;
            view.Height = frame.H;
            // In the editor the drawn elements ignore the mouse: presses reach the canvas
            // handlers, and buttons in the view cannot fire.
            if (_editing) view.IsHitTestVisible = false;
            Canvas.SetLeft(view, frame.X);
            Canvas.SetTop(view, frame.Y);
            _canvas.Children.Add(view);
        }

        if (chrome) BuildChrome();
        DrawMarks();
    }

    private void DrawBackdrop(ViewLayout layout)
    {
        // The background setting is "wallpaper", "black" or anything else, which is taken as a
        // file path below.
        var want = S.Ambient.Background;
        // The key combines the view's backdrop choice, the background setting, the artwork's hash
        // code and the first accent colour. The layers are rebuilt only when one of these changes
        // or nothing was drawn last time.
        var key = layout.Background + "|" + want + "|" + (Model.Artwork?.GetHashCode() ?? 0) + "|" + Model.Color1;
        // With glass or no backdrop and no wallpaper, nothing is added, so the child count stays 0
        // and the next call runs again.
        if (key == _backdropKey && _backdrop.Children.Count > 0) return;
        _backdropKey = key;
        _backdrop.Children.Clear();

        // Decoding and blurring are costly, so they are redone only when the background setting
        // itself changes.
        if (_wallpaperFor != want)
        {
            _wallpaperFor = want;
            _wallpaper = null;
            _wallpaperBlur = null;
            // "wallpaper" means the desktop picture path from Native.WallpaperPath, and "black"
            // means no picture. A missing file leaves both images null.
            var path = want == "wallpaper" ? Native.WallpaperPath() : want == "black" ? "" : want;
            if (path.Length > 0 && File.Exists(path))
            {
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole file during EndInit. DecodePixelWidth caps the
                    // decoded width at 2560 pixels and scales the height to match, which bounds
                    // memory for large pictures. Freeze makes the image immutable.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.DecodePixelWidth = 2560;
                    image.UriSource = new Uri(path);
                    image.EndInit();
                    image.Freeze();
                    _wallpaper = image;
                    // A small blurred copy for the glass card; null if the blur fails.
                    _wallpaperBlur = Blurred(image, 28);
                }
                catch (Exception ex) { Log.Write("ambient wallpaper", ex); }
            }
        }

        // Cover backdrop: the artwork, or an accent gradient, under a black layer at alpha 110 of
        // 255.
        if (layout.Background == Backdrop.Cover)
        {
            // An artwork that is already blurred is used as it is; only the raw artwork gets a
            // live blur of radius 60.
            if ((Model.ArtworkBlur ?? Model.Artwork) is { } art)
            {
                // The real cover behind everything, blurred. The accent wash fills in when there is nothing to blur.
                _backdrop.Children.Add(new Image
                {
                    Source = art,
                    Stretch = Stretch.UniformToFill,
                    Effect = Model.ArtworkBlur == null ? new BlurEffect { Radius = 60 } : null,
                });
            }
            else
            {
                // The gradient runs from Color1 at the top to Color2 at the bottom.
                _backdrop.Children.Add(new Border
                {
                    Background = new LinearGradientBrush(Model.Color1, Model.Color2, 90),
                });
            }
            _backdrop.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(110, 0, 0, 0)),
            });
        }
        else if (_wallpaper != null)
        {
            // Glass and no backdrop both show the wallpaper, if there is one, under a light black
            // layer at alpha 40; otherwise the window's black shows.
            _backdrop.Children.Add(new Image { Source = _wallpaper, Stretch = Stretch.UniformToFill });
            _backdrop.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)),
            });
        }
    }

    /// <summary>
    /// Renders a heavily blurred 640 by 360 bitmap of source once, so the glass card can paint it
    /// with a plain image brush instead of a live blur.
    /// </summary>
    private static ImageSource? Blurred(BitmapSource source, double radius)
    {
        try
        {
            // The image is larger than the target by radius on every side and shifted back by
            // radius, so the blur's faded edges fall outside the clipped canvas. The blur radius
            // is scaled by 640 / AreaW to match, at this small size, a blur of about 2.4 times
            // radius across the full area.
            var image = new Image
            {
                Source = source,
                Stretch = Stretch.UniformToFill,
                Width = 640 + radius * 2,
                Height = 360 + radius * 2,
                Effect = new BlurEffect { Radius = radius * 640 / ViewLayout.AreaW * 2.4, KernelType = KernelType.Gaussian },
            };
            var stage = new Canvas { Width = 640, Height = 360, ClipToBounds = true };
            Canvas.SetLeft(image, -radius);
            Canvas.SetTop(image, -radius);
            stage.Children.Add(image);
            // The canvas is never shown in a window, so layout has to be run by hand before
            // RenderTargetBitmap can draw it.
            stage.Measure(new Size(640, 360));
            stage.Arrange(new Rect(0, 0, 640, 360));
            stage.UpdateLayout();
            // At 96 dpi, one bitmap pixel equals one device-independent unit.
            var bitmap = new RenderTargetBitmap(640, 360, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(stage);
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) { Log.Write("blur", ex); return null; }
    }

    /// <summary>
    /// Builds the white text block used for every text element. size is in design units and floored
    /// at 1 because FontSize must be positive. align maps Leading, Center and Trailing to left,
    /// centre and right.
    /// </summary>
    private static TextBlock Words(string text, double size, double opacity = 1, FontWeight? weight = null, Align align = Align.Leading)
    {
        // Theme.Text receives the size as a fraction of the theme's base type size; FontSize is
        // then set to the exact size.
        var block = Theme.Text(text, size / Theme.Type.Size);
        block.FontSize = Math.Max(1, size);
        block.Foreground = Brushes.White;
        block.Opacity = opacity;
        if (weight != null) block.FontWeight = weight.Value;
        block.TextAlignment = align == Align.Trailing ? TextAlignment.Right : align == Align.Center ? TextAlignment.Center : TextAlignment.Left;
        block.VerticalAlignment = VerticalAlignment.Center;
        return block;
    }

    private static string ClockText(DateTime now)
    {
        // The culture's short time, without the AM/PM designator.
        var pattern = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
        // Removing every t drops the designator from a pattern like "h:mm tt", which leaves "h:mm
        // "; Trim removes the leftover space, so 3:05 PM shows as "3:05".
        return now.ToString(pattern.Replace("tt", "").Replace("t", ""), System.Globalization.CultureInfo.CurrentCulture).Trim();
    }

    private static string Minutes(double seconds)
    {
        // NaN, infinity and negative values show as 0:00.
        if (!double.IsFinite(seconds) || seconds < 0) seconds = 0;
        var time = TimeSpan.FromSeconds(Math.Floor(seconds));
        // Hours appear only from one hour on: 3725 seconds gives "1:02:05" and 141 gives "2:21".
        return time.TotalHours >= 1 ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}" : $"{time.Minutes}:{time.Seconds:00}";
    }

    /// <summary>
    /// Builds the visual for one element; the caller sizes and places it. Parts that change during
    /// playback register an action in _live, and the rest is rebuilt when the model changes.
    /// placeholders fills empty values with sample content.
    /// </summary>
    private FrameworkElement Draw(Element element, Item item, Box frame, bool placeholders)
    {
        var track = Model.Track;
        switch (element)
        {
            case Element.Clock:
            {
                var clock = Words(ClockText(DateTime.Now), item.Size, 1, FontWeights.SemiBold, Align.Center);
                _live.Add(() => clock.Text = ClockText(DateTime.Now));
                // DownOnly shrinks the clock to fit its frame but never enlarges it past
                // item.Size.
                return new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = clock };
            }
            case Element.Date:
            {
                var date = Words(DateTime.Now.ToString("dddd, d MMMM", System.Globalization.CultureInfo.CurrentCulture),
                    item.Size, 0.88, FontWeights.Medium, item.Align);
                // Re-read on each tick, so the date turns over at midnight without a rebuild.
                _live.Add(() => date.Text = DateTime.Now.ToString("dddd, d MMMM", System.Globalization.CultureInfo.CurrentCulture));
                return date;
            }
            case Element.Artwork:
            {
                // The shadow blur is a fifth of the size capped at 44, and the depth a twentieth
                // capped at 10. A 300-unit cover gets 44 and 10; an 80-unit cover gets 16 and 4,
                // with the lighter 0.35 opacity.
                var shadow = Math.Min(44, item.Size * 0.2);
                // Corner is a fraction of the size: 0.1 on a 300-unit cover gives a radius of 30.
                var art = new Border
                {
                    CornerRadius = new CornerRadius(item.Corner * item.Size),
                    Cursor = Cursors.Hand,
                    Background = Model.Artwork == null
                        ? new SolidColorBrush(Color.FromArgb(40, 255, 255, 255))
                        : new ImageBrush(Model.Artwork) { Stretch = Stretch.UniformToFill },
                    Effect = new DropShadowEffect
                    {
                        BlurRadius = shadow,
                        ShadowDepth = Math.Min(10, item.Size * 0.05),
                        Direction = 270,
                        Opacity = item.Size < 100 ? 0.35 : 0.45,
                    },
                    ToolTip = _stage == Stage.Lyrics ? "Back" : "Next view",
                };
                // Without artwork, a faint square with a centred icon stands in for the cover.
                if (Model.Artwork == null)
                    art.Child = new TextBlock
                    {
                        Text = "\uEC4F",
                        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                        FontSize = item.Size * 0.36,
                        Foreground = Brushes.White,
                        Opacity = 0.5,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                // A click cycles Player, Cover, Lyrics and back to Player, which is why the
                // tooltip reads Back on the lyrics view. Go ignores it in the editor.
                art.MouseLeftButtonUp += (_, _) => Go(_stage == Stage.Player ? Stage.Cover : _stage == Stage.Cover ? Stage.Lyrics : Stage.Player);
                return art;
            }
            case Element.Title:
                // In the editor with nothing playing, sample text appears; in the live view the
                // title says nothing is playing, while artist and album go blank.
                return Words(track?.Title ?? (placeholders ? "Song title" : "Nothing playing"),
                    item.Size, 1, FontWeights.SemiBold, item.Align);
            case Element.Artist:
                return Words(track?.Artist ?? (placeholders ? "Artist" : ""), item.Size, 0.68, align: item.Align);
            case Element.Album:
                return Words(track?.Album ?? (placeholders ? "Album" : ""), item.Size, 0.55, align: item.Align);
            case Element.Bars:
            {
                // Six bars centred in the frame; the heights array gives each bar's share of
                // item.Size.
                var holder = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                double[] heights = [0.45, 0.85, 0.6, 1, 0.5, 0.75];
                // item.Size × 1.55 is split into six slots, and each bar takes 62% of its slot. At
                // size 60 a bar is about 9.6 wide, with about 2.9 of margin on either side.
                var width = item.Size * 1.55 / 6 * 0.62;
                // Lightens the accent by 90 per channel, capped at 255: (200, 50, 10) becomes
                // (255, 140, 100).
                var tint = new SolidColorBrush(Color.FromRgb(
                    (byte)Math.Min(255, Model.Color1.R + 90), (byte)Math.Min(255, Model.Color1.G + 90), (byte)Math.Min(255, Model.Color1.B + 90)));
                for (var i = 0; i < heights.Length; i++)
                {
                    // Paused bars rest at 35% of their height.
                    var scale = new ScaleTransform(1, Model.Playing ? 1 : 0.35);
                    var bar = new Rectangle
                    {
                        Width = width,
                        Height = item.Size * heights[i],
                        RadiusX = width / 2,
                        RadiusY = width / 2,
                        Fill = tint,
                        Margin = new Thickness(width * 0.3, 0, width * 0.3, 0),
                        RenderTransform = scale,
                        RenderTransformOrigin = new Point(0.5, 0.5),
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    // Animates only while playing and while Theme.Look.Speed is above 0.01, which
                    // also keeps the division from yielding huge durations. Each bar swings
                    // between 30% and full height forever, with later bars slower and starting
                    // later. At speed 1, bar 0 takes 380 ms each way from 0 ms, and bar 5 takes
                    // 680 ms from 400 ms.
                    if (Model.Playing && Theme.Look.Speed > 0.01)
                        scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.3, 1, TimeSpan.FromMilliseconds((380 + i * 60) / Theme.Look.Speed))
                        {
                            AutoReverse = true,
                            RepeatBehavior = RepeatBehavior.Forever,
                            BeginTime = TimeSpan.FromMilliseconds(i * 80),
                        });
                    holder.Children.Add(bar);
                }
                return holder;
            }
            case Element.Progress:
            {
                var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
                // For the progress bar, item.Size is the thickness, and both groove and fill have
                // fully rounded ends.
                var thickness = item.Size;
                var groove = new Border
                {
                    Height = thickness,
                    CornerRadius = new CornerRadius(thickness / 2),
                    Background = new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                var fill = new Border
                {
                    Height = thickness,
                    CornerRadius = new CornerRadius(thickness / 2),
                    Background = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Runs every tick: the fraction played, clamped to 0..1, times the frame width. A
                // 240-second track at 60 seconds in a 600-wide frame fills 150. With no duration
                // it fills 35% in the editor as a sample, and nothing otherwise.
                void Fill()
                {
                    fill.Width = Model.Duration > 0
                        ? Math.Clamp(Model.Position / Model.Duration, 0, 1) * frame.W
                        : placeholders ? frame.W * 0.35 : 0;
                }
                Fill();
                grid.Children.Add(groove);
                grid.Children.Add(fill);
                _live.Add(Fill);
                if (!_editing)
                {
                    // A transparent background makes the whole strip clickable, not just the
                    // filled part.
                    grid.Background = Brushes.Transparent;
                    grid.Cursor = Cursors.Hand;
                    grid.MouseLeftButtonUp += (_, e) =>
                    {
                        // Seeks to the clicked fraction: a click 150 units into a 600-wide bar on
                        // a 240-second track seeks to 60 seconds. With no known duration the click
                        // does nothing.
                        if (Model.Duration > 0)
                            Model.Seek(Math.Clamp(e.GetPosition(grid).X / frame.W, 0, 1) * Model.Duration);
                    };
                }
                return grid;
            }
            case Element.Times:
            {
                var holder = new Grid();
                var gone = Words("0:00", item.Size, 0.65, FontWeights.Medium);
                gone.HorizontalAlignment = HorizontalAlignment.Left;
                var left = Words("-0:00", item.Size, 0.65, FontWeights.Medium);
                left.HorizontalAlignment = HorizontalAlignment.Right;
                holder.Children.Add(gone);
                holder.Children.Add(left);
                // Elapsed time is clamped to the duration, so the remaining time never goes
                // negative. With no duration, the editor shows 1:12 and -2:21 as samples and the
                // live view shows 0:00 and -0:00.
                void Times()
                {
                    var duration = Model.Duration;
                    var now = Math.Min(Model.Position, duration);
                    gone.Text = Minutes(duration > 0 ? now : (placeholders ? 72 : 0));
                    left.Text = "-" + Minutes(duration > 0 ? duration - now : (placeholders ? 141 : 0));
                }
                Times();
                _live.Add(Times);
                return holder;
            }
            case Element.Controls:
            {
                // Three equal columns, with previous and next drawn at 80% of the play button's
                // size.
                var row = new UniformGrid { Rows = 1, Columns = 3 };
                row.Children.Add(Transport(Icons.Previous, item.Size * 0.8, "Previous", Model.Previous));
                // Play or pause is chosen when drawn; a change in play state rebuilds the view
                // through Model.Changed, which swaps the icon.
                row.Children.Add(Transport(Model.Playing ? Icons.Pause : Icons.Play, item.Size, Model.Playing ? "Pause" : "Play", Model.PlayPause));
                row.Children.Add(Transport(Icons.Next, item.Size * 0.8, "Next", Model.Next));
                return row;
            }
            case Element.Shortcuts:
            {
                var line = new Grid();
                // The left button toggles between lyrics and the player. The right button toggles
                // between the player and the large cover, and from lyrics it leads back to the
                // player.
                var lyricsNow = _stage == Stage.Lyrics;
                var lyrics = Glyph(lyricsNow ? "\uE8BD" : "\uE8F2", item.Size, lyricsNow ? "Hide the lyrics" : "Lyrics",
                    () => Go(_stage == Stage.Lyrics ? Stage.Player : Stage.Lyrics));
                lyrics.HorizontalAlignment = HorizontalAlignment.Left;
                var next = Glyph(_stage == Stage.Player ? "\uE740" : "\uE73F", item.Size,
                    _stage == Stage.Player ? "Large cover" : "Small player",
                    () => Go(_stage == Stage.Player ? Stage.Cover : Stage.Player));
                next.HorizontalAlignment = HorizontalAlignment.Right;
                line.Children.Add(lyrics);
                line.Children.Add(next);
                return line;
            }
            default:
                // Element.Lyrics, and any element not listed above, is drawn as lyrics.
                return LyricsView(item, placeholders);
        }
    }

    /// <summary>
    /// Icon button sized from size: the icon is 62% of it, with 20% padding. It cannot take focus,
    /// so a click leaves keyboard focus with the window. The tooltip doubles as the name read by
    /// screen readers.
    /// </summary>
    private Button Transport(System.Windows.Media.Geometry icon, double size, string tip, Action action)
    {
        var button = new Button
        {
            Content = new System.Windows.Shapes.Path { Data = icon, Fill = Brushes.White, Stretch = Stretch.Uniform, Width = size * 0.62, Height = size * 0.62 },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            ToolTip = tip,
            Focusable = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(size * 0.2),
        };
        AutomationProperties.SetName(button, tip);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Like Transport, but shows an icon-font glyph at 70% opacity.
    /// </summary>
    private Button Glyph(string code, double size, string tip, Action action)
    {
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = code,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = size,
                Foreground = Brushes.White,
                Opacity = 0.7,
            },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            ToolTip = tip,
            Focusable = false,
            Padding = new Thickness(4),
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(button, tip);
        button.Click += (_, _) => action();
        return button;
    }

    private FrameworkElement LyricsView(Item item, bool placeholders)
    {
        // What fits, centred on the line being sung. Resize the frame and it fits more.
        var holder = new Grid { ClipToBounds = true };
        // The item's text alignment also places the whole block at the left, centre or right.
        var horizontal = item.Align == Align.Center ? HorizontalAlignment.Center
            : item.Align == Align.Trailing ? HorizontalAlignment.Right : HorizontalAlignment.Left;

        // A line is two lines tall and the one being sung is at full size, so the pitch between
        // lines has to cover that or the next block slides underneath it.
        var otherPitch = item.Size * 0.75 * 1.22 + item.Spacing;
        var pitch = item.Size * 1.22 * 1.6 + item.Spacing;
        // Lines shown after the current one: what fits in the height once the current line and one
        // earlier line are taken, and at least one. With size 40, spacing 10 and height 400,
        // otherPitch is 46.6 and pitch 88.08, so (400 − 88.08 − 46.6) / 46.6 = 5.69 and 5 lines
        // follow.
        var after = Math.Max(1, (int)Math.Floor((item.Height - pitch - otherPitch) / otherPitch));

        if (placeholders)
        {
            // Editor sample: one sung line, the current line, and as many coming lines as fit.
            var lines = new List<string> { "A line already sung", "The line being sung" };
            for (var i = 0; i < after; i++) lines.Add("A line still to come");
            holder.Children.Add(WindowLyrics(lines, current: 1, item, horizontal));
            return holder;
        }

        var lyrics = Model.Lyrics;
        switch (lyrics.Kind)
        {
            case LyricsKind.Synced:
            {
                // Starts at -2, so the first call to Render draws for any index of -1 or above.
                var shown = -2;
                void Render()
                {
                    // Runs every tick but rebuilds the lines only when the current line changes.
                    var current = Model.LineIndexAt(Model.Position);
                    if (current == shown) return;
                    shown = current;
                    var first = Math.Max(0, current - 1);
                    var last = Math.Min(lyrics.Lines.Count, Math.Max(current, 0) + after + 1);
                    var texts = lyrics.Lines.Skip(first).Take(last - first).Select(l => l.Text).ToList();
                    holder.Children.Clear();
                    holder.Children.Add(WindowLyrics(texts, current < 0 ? -1 : current - first, item, horizontal));
                }
                Render();
                _live.Add(Render);
                break;
            }
            case LyricsKind.Plain:
            {
                // Unsynced lyrics show in full at 62% size, wrapping from the top; the clipping
                // holder cuts off whatever does not fit.
                var text = Words(lyrics.PlainText, item.Size * 0.62, 0.9, FontWeights.SemiBold, item.Align);
                text.TextWrapping = TextWrapping.Wrap;
                text.VerticalAlignment = VerticalAlignment.Top;
                text.TextTrimming = TextTrimming.None;
                holder.Children.Add(text);
                break;
            }
            // Loading, instrumental and missing lyrics show an icon with a short message instead
            // of lines.
            case LyricsKind.Loading:
                Notice("\uE895", "Looking for the lyrics…");
                break;
            case LyricsKind.Instrumental:
                Notice("\uEC4F", "This one is instrumental.");
                break;
            default:
                Notice("\uE8F2", Model.Track == null ? "Lyrics appear here while music plays." : "No lyrics were found for this song.");
                break;
        }

        // Replaces the holder's content with the icon above the message, aligned like the lyrics.
        void Notice(string glyph, string words)
        {
            holder.Children.Clear();
            var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = horizontal };
            panel.Children.Add(new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = item.Size,
                Foreground = Brushes.White,
                Opacity = 0.55,
                HorizontalAlignment = horizontal,
            });
            panel.Children.Add(Words(words, item.Size * 0.62, 0.6, FontWeights.SemiBold, item.Align));
            holder.Children.Add(panel);
        }
        return holder;
    }

    /// <summary>
    /// Stacks the given lines with the current one at full size and the others at 75%; sung lines
    /// are dimmer (0.32) than coming ones (0.52). A current of -1, or past the end of the list,
    /// highlights none.
    /// </summary>
    private StackPanel WindowLyrics(IReadOnlyList<string> texts, int current, Item item, HorizontalAlignment horizontal)
    {
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = horizontal };
        for (var i = 0; i < texts.Count; i++)
        {
            // Empty lines show a note sign so they still take up a slot.
            var line = Words(texts[i].Length == 0 ? "♪" : texts[i],
                i == current ? item.Size : item.Size * 0.75,
                i == current ? 1 : i < current ? 0.32 : 0.52, FontWeights.Bold, item.Align);
            line.TextWrapping = TextWrapping.Wrap;
            line.TextTrimming = TextTrimming.CharacterEllipsis;
            // Capped at two lines of 1.35 times the font size; anything longer ends in an
            // ellipsis.
            line.MaxHeight = line.FontSize * 1.35 * 2; // a line being sung may wrap
            line.Margin = new Thickness(0, 0, 0, item.Spacing);
            stack.Children.Add(line);
        }
        return stack;
    }

    // ---- Chrome -------------------------------------------------------------

    private void Go(Stage stage)
    {
        // Stage buttons inside the view do nothing in the editor; the edit toolbar sets the stage
        // itself.
        if (_editing) return;
        _stage = stage;
        Rebuild();
    }

    /// <summary>
    /// Rounded, translucent dark panel used for the toolbars, the inspector and the help text.
    /// </summary>
    private Border Bar(UIElement content, HorizontalAlignment h, VerticalAlignment v, Thickness margin)
    {
        return new Border
        {
            Child = content,
            HorizontalAlignment = h,
            VerticalAlignment = v,
            Margin = margin,
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.FromArgb(200, 28, 28, 33)),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(50, 255, 255, 255)),
        };
    }

    /// <summary>
    /// Text button that cannot take focus, so keyboard shortcuts keep reaching the window.
    /// </summary>
    private static Button Plain(string text, Action action, string? tip = null)
    {
        var button = new Button { Content = text, Margin = new Thickness(3, 0, 3, 0), Padding = new Thickness(12, 5, 12, 5), ToolTip = tip, Focusable = false };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Runs on every full Rebuild and on each press, so enabled states and the inspector follow the
    /// selection and the undo stack.
    /// </summary>
    private void BuildChrome()
    {
        _chrome.Children.Clear();

        if (!_editing)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var view in new[] { (Stage.Player, "Player"), (Stage.Cover, "Cover"), (Stage.Lyrics, "Lyrics") })
            {
                var (stage, label) = view;
                var b = Plain(label, () => Go(stage));
                if (stage == _stage) b.FontWeight = FontWeights.SemiBold;
                row.Children.Add(b);
            }
            row.Children.Add(new Border { Width = 1, Margin = new Thickness(6, 2, 6, 2), Background = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)) });
            // Stores the current view as the one to edit, then asks the app to open the editor.
            row.Children.Add(Plain("Edit Layout", () => { S.Ambient.Stage = _stage; _app.OpenAmbient(true); }));
            if (S.Ambient.OfferLock)
                row.Children.Add(Plain("Lock Windows", () => { Close(); Native.LockWorkStation(); },
                    "Locks the PC the usual way. Windows' own lock screen appears."));
            row.Children.Add(Plain("Close", Close, "Esc"));
            _chrome.Children.Add(Bar(row, HorizontalAlignment.Right, VerticalAlignment.Top, new Thickness(0, 18, 18, 0)));
            return;
        }

        // Editing toolbar: view toggles, player grouping, alignment, resets, undo, cancel and
        // save.
        var bar = new WrapPanel { Orientation = Orientation.Horizontal, MaxWidth = 1300 };
        foreach (var view in new[] { (Stage.Player, "Compact Player"), (Stage.Cover, "Large Cover"), (Stage.Lyrics, "Lyrics") })
        {
            var (stage, label) = view;
            var toggle = new ToggleButton { Content = label, IsChecked = stage == _stage, Margin = new Thickness(2, 0, 2, 0), Padding = new Thickness(12, 5, 12, 5), Focusable = false };
            // Switching views drops the selection, because it names elements of the other view.
            toggle.Click += (_, _) => { _stage = stage; _selected.Clear(); Rebuild(); };
            bar.Children.Add(toggle);
        }
        bar.Children.Add(Divider());

        // Turning this off moves each part of the player on its own.
        var asOne = new CheckBox
        {
            Content = "Move player as one",
            IsChecked = S.Ambient.PlayerAsOne,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 10, 0),
            Focusable = false,
            ToolTip = "Dragging any part of the player moves all of it. Turn off to move parts by themselves.",
        };
        // The choice is saved at once through SaveSoon, without waiting for Save. The selection is
        // cleared because it was made under the old grouping.
        asOne.Click += (_, _) =>
        {
            S.Ambient.PlayerAsOne = asOne.IsChecked == true;
            _app.SaveSoon();
            _selected.Clear();
            DrawMarks();
        };
        bar.Children.Add(asOne);

        // Alignment needs at least two visible selected elements; hidden ones do not count.
        var anyMovable = _selected.Count(e => Layout[e].Visible) >= 2;
        foreach (var line in new[]
                 {
                     (Edge.Left, "\uE8E4", "Align left edges"), (Edge.CentreX, "\uE8E3", "Align centres"),
                     (Edge.Right, "\uE8E2", "Align right edges"), (Edge.Top, "\uE74A", "Align tops"),
                     (Edge.CentreY, "\uE7A9", "Align middles"), (Edge.Bottom, "\uE74B", "Align bottoms"),
                 })
        {
            var (edge, glyph, tip) = line;
            var b = new Button
            {
                Content = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 14 },
                ToolTip = tip + (anyMovable ? "" : " (select two or more first)"),
                IsEnabled = anyMovable,
                Margin = new Thickness(2, 0, 2, 0),
                Padding = new Thickness(8, 6, 8, 6),
                Focusable = false,
            };
            AutomationProperties.SetName(b, tip);
            // Aligned returns a new layout, which Change records for undo, clamps and draws.
            b.Click += (_, _) => Change(Layout.Aligned([.. _selected], edge));
            bar.Children.Add(b);
        }
        bar.Children.Add(Divider());

        // The whole player snaps back to the middle, arranged as it is now.
        var centred = Plain("Reset Position", () => Change(Layout.PlayerRecentred(_stage)),
            "Puts the player back in the middle, arranged as it is now.");
        // Disabled while Layout.PlayerIsHome reports that the player is already in place.
        centred.IsEnabled = !Layout.PlayerIsHome(_stage);
        bar.Children.Add(centred);
        // Replaces this view with its standard layout; this is undoable like any other change.
        bar.Children.Add(Plain("Reset View", () => Change(ViewLayout.Standard(_stage)), "This view as Encore came."));
        var undo = Plain("Undo", Undo, "Ctrl+Z");
        // Enabled only when there is something to undo; the toolbar is rebuilt after each change,
        // so this stays current.
        undo.IsEnabled = _undo.Count > 0;
        bar.Children.Add(undo);
        bar.Children.Add(Divider());
        // Cancel closes without writing the working layouts to the settings.
        bar.Children.Add(Plain("Cancel", Close, "Esc"));
        var save = Plain("Save", Save, "Ctrl+S");
        save.FontWeight = FontWeights.SemiBold;
        bar.Children.Add(save);
        _chrome.Children.Add(Bar(bar, HorizontalAlignment.Center, VerticalAlignment.Top, new Thickness(0, 16, 0, 0)));

        _inspector = new StackPanel { Width = 250 };
        FillInspector();
        _chrome.Children.Add(Bar(new ScrollViewer { Content = _inspector, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 720 }, HorizontalAlignment.Right, VerticalAlignment.Center, new Thickness(0, 0, 16, 0)));

        var help = new TextBlock
        {
            Text = "Drag to move. Drag across empty space, with either mouse button, to select several. Shift-click adds to the selection. Arrow keys nudge, Shift for larger steps. Hold Alt to move without lines.",
            Foreground = Brushes.White,
            Opacity = 0.75,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 900,
        };
        _chrome.Children.Add(Bar(help, HorizontalAlignment.Center, VerticalAlignment.Bottom, new Thickness(0, 0, 0, 16)));
    }

    private static Border Divider() => new() { Width = 1, Margin = new Thickness(8, 4, 8, 4), Background = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)) };

    private static TextBlock Label(string text, bool head = false) => new()
    {
        Text = text,
        Foreground = Brushes.White,
        FontSize = head ? 13 : 12,
        FontWeight = head ? FontWeights.SemiBold : FontWeights.Normal,
        Opacity = head ? 1 : 0.75,
        Margin = new Thickness(0, head ? 10 : 6, 0, 2),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Display names for the inspector, indexed for every element of ViewLayout.All, so each
    /// element needs an entry here.
    /// </summary>
    private static readonly Dictionary<Element, string> Names = new()
    {
        [Element.Clock] = "Clock", [Element.Date] = "Date", [Element.Artwork] = "Cover", [Element.Title] = "Title",
        [Element.Artist] = "Artist", [Element.Album] = "Album", [Element.Bars] = "Music bars", [Element.Progress] = "Progress bar",
        [Element.Times] = "Times", [Element.Controls] = "Playback buttons", [Element.Shortcuts] = "View buttons", [Element.Lyrics] = "Lyrics",
    };

    /// <summary>
    /// Refills the inspector: size controls for a single selected element, a count for several or a
    /// hint for none, then the view's backdrop and visibility settings.
    /// </summary>
    private void FillInspector()
    {
        if (_inspector == null) return;
        _inspector.Children.Clear();

        var layout = Layout;
        var one = _selected.Count == 1 ? _selected.First() : (Element?)null;

        if (one is { } element)
        {
            var item = layout[element];
            _inspector.Children.Add(Label(Names[element], head: true));

            var range = ViewLayout.SizeRange(element);
            // The size slider's label follows what Size means for the element.
            _inspector.Children.Add(Label(element == Element.Controls || element == Element.Shortcuts ? "Button size"
                : element == Element.Progress ? "Thickness" : "Size"));

            // Each slider change stores Layout.Clamped() back into _layouts, so the setter looks
            // up Layout[element] anew instead of holding item.
            _inspector.Children.Add(Slide(range.Min, range.Max, item.Size, v => Layout[element].Size = v));

            if (ViewLayout.HasWidth(element))
            {
                _inspector.Children.Add(Label("Width"));
                // Lyrics can be no narrower than 160 and other elements no narrower than 60; the
                // maximum is 1200.
                _inspector.Children.Add(Slide(element == Element.Lyrics ? 160 : 60, 1200, item.Width, v => Layout[element].Width = v));
            }
            if (element == Element.Lyrics)
            {
                _inspector.Children.Add(Label("Height"));
                _inspector.Children.Add(Slide(80, 900, item.Height, v => Layout[element].Height = v));
                _inspector.Children.Add(Label("Line spacing"));
                _inspector.Children.Add(Slide(0, 40, item.Spacing, v => Layout[element].Spacing = v));
            }
            if (element == Element.Artwork)
            {
                _inspector.Children.Add(Label("Corners"));
                // Corners are a fraction of the size from 0 to 0.5, which Slide rounds to two
                // decimals.
                _inspector.Children.Add(Slide(0, 0.5, item.Corner, v => Layout[element].Corner = v));
            }
            if (element == Element.Date || element == Element.Title || element == Element.Artist || element == Element.Album || element == Element.Lyrics)
            {
                var align = new ComboBox { Margin = new Thickness(0, 2, 0, 0), Focusable = false };
                foreach (var value in new[] { Align.Leading, Align.Center, Align.Trailing })
                    align.Items.Add(new ComboBoxItem { Content = value == Align.Center ? "Centre" : value == Align.Leading ? "Left" : "Right", Tag = value });
                // Items are added in Leading, Center, Trailing order, so the index matches only if
                // those enum values are 0, 1 and 2 in that order.
                align.SelectedIndex = (int)item.Align;
                // Attached after the initial selection, so filling the box records no undo; a pick
                // equal to the current alignment is ignored.
                align.SelectionChanged += (_, _) =>
                {
                    if (align.SelectedItem is ComboBoxItem { Tag: Align v } && v != Layout[element].Align)
                    {
                        Remember();
                        Layout[element].Align = v;
                        Changed();
                    }
                };
                _inspector.Children.Add(Label("Text alignment"));
                _inspector.Children.Add(align);
            }
        }
        else if (_selected.Count > 1)
        {
            _inspector.Children.Add(Label($"{_selected.Count} selected", head: true));
        }
        else
        {
            _inspector.Children.Add(Label("Nothing selected. Click something to change its size."));
        }

        _inspector.Children.Add(Label("Behind this view", head: true));
        var back = new ComboBox { Focusable = false };
        foreach (var value in new[] { (Backdrop.Glass, "Glass card"), (Backdrop.Cover, "The cover, blurred"), (Backdrop.None, "Nothing") })
            back.Items.Add(new ComboBoxItem { Content = value.Item2, Tag = value.Item1 });
        // The same index-to-enum rule applies here: Glass, Cover and None must have the values 0,
        // 1 and 2.
        back.SelectedIndex = (int)layout.Background;
        back.SelectionChanged += (_, _) =>
        {
            if (back.SelectedItem is ComboBoxItem { Tag: Backdrop v } && v != Layout.Background)
            {
                Remember();
                Layout.Background = v;
                Changed();
            }
        };
        _inspector.Children.Add(back);
        if (layout.Background == Backdrop.Glass)
        {
            _inspector.Children.Add(Label("Card margin"));
            // The card margin matters only to the glass card, so it is offered only then.
            _inspector.Children.Add(Slide(0, 60, layout.Margin, v => Layout.Margin = v));
        }

        _inspector.Children.Add(Label("Shown", head: true));
        foreach (var part in ViewLayout.All)
        {
            var box = new CheckBox { Content = new TextBlock { Text = Names[part], Foreground = Brushes.White }, IsChecked = layout[part].Visible, Margin = new Thickness(0, 2, 0, 2), Focusable = false };
            box.Click += (_, _) =>
            {
                Remember();
                // A layout may lack an entry for a part, so the standard one for this view is
                // copied in before its visibility is set.
                if (!Layout.Items.ContainsKey(part)) Layout.Items[part] = ViewLayout.Standard(_stage)[part].Clone();
                Layout.Items[part].Visible = box.IsChecked == true;
                // Hidden parts leave the selection, so they cannot be moved or aligned unseen.
                if (!Layout.Items[part].Visible) _selected.Remove(part);
                Changed();
            };
            _inspector.Children.Add(box);
        }
    }

    /// <summary>
    /// Builds a slider whose changes go straight into the layout and redraw everything except the
    /// toolbar and inspector, so the drag in progress is not interrupted. The starting value is
    /// clamped into range and set before the handler is attached, so building the slider records
    /// nothing.
    /// </summary>
    private Slider Slide(double min, double max, double value, Action<double> set)
    {
        var slide = new Slider { Minimum = min, Maximum = max, Value = Math.Clamp(value, min, max), Margin = new Thickness(0, 0, 0, 2), Focusable = false };
        // Remember once, on the first change.
        var remembered = false;
        slide.ValueChanged += (_, e) =>
        {
            if (!remembered) { Remember(); remembered = true; }
            set(Math.Round(e.NewValue, max <= 1 ? 2 : 0));
            // The new value is rounded to two decimals when the range ends at 1 or below, and to
            // whole units otherwise; the layout is then clamped and stored back.
            _layouts[_stage] = Layout.Clamped();
            RedrawKeepingInspector();
        };
        return slide;
    }

    /// <summary>
    /// Redraw the canvas without rebuilding the panel the user is dragging. Sizes change on
    /// every tick of the slider; tearing down the slider would stop the drag on the first one.
    /// </summary>
    private void RedrawKeepingInspector()
    {
        Rebuild(false);
    }

    /// <summary>
    /// Saves a copy of the current view's layout before a change.
    /// </summary>
    private void Remember()
    {
        _undo.Push((_stage, Layout.Clone()));
        // Past 60 entries the stack is cut to the 40 newest, so 61 entries become 40.
        if (_undo.Count > 60) TrimUndo();
    }

    private void TrimUndo()
    {
        // A stack enumerates newest first, so Take keeps the newest entries; reversing them before
        // pushing leaves the newest on top again.
        var kept = _undo.Take(40).Reverse().ToList();
        _undo.Clear();
        foreach (var item in kept) _undo.Push(item);
    }

    /// <summary>
    /// Route for whole-layout changes: one undo entry, then the clamped layout replaces the current
    /// one and the view is rebuilt.
    /// </summary>
    private void Change(ViewLayout next)
    {
        Remember();
        _layouts[_stage] = next.Clamped();
        Changed();
    }

    private void Changed()
    {
        // Clamping again here covers callers that edited the layout in place.
        _layouts[_stage] = Layout.Clamped();
        Rebuild();
    }

    private void Undo()
    {
        if (_undo.Count == 0) return;
        var (stage, state) = _undo.Pop();
        // Undo also switches back to the view in which the change was made.
        _stage = stage;
        _layouts[stage] = state;
        // Elements hidden in the restored layout leave the selection.
        _selected.RemoveWhere(e => !state[e].Visible);
        Rebuild();
    }

    private void Save()
    {
        // All three layouts are clamped and copied into the settings together with the view last
        // edited; the settings are then written and the editor closes.
        S.Ambient.Layouts = new LayoutSet
        {
            Player = _layouts.Player.Clamped(),
            Cover = _layouts.Cover.Clamped(),
            Lyrics = _layouts.Lyrics.Clamped(),
        };
        S.Ambient.Stage = _stage;
        _app.Settings.Save();
        Close();
    }

    // ---- Selecting and moving ----------------------------------------------

    private Element? Hit(Point p)
    {
        // The last drawn is on top, so work down the stack.
        foreach (var element in ViewLayout.All.AsEnumerable().Reverse())
        {
            var item = Layout[element];
            if (!item.Visible) continue;
            // The frame grows by 4 on every side, which makes thin elements easier to grab; the
            // edges count as inside.
            var r = Layout.Frame(element).Inset(-4);
            if (p.X >= r.MinX && p.X <= r.MaxX && p.Y >= r.MinY && p.Y <= r.MaxY) return element;
        }
        return null;
    }

    /// <summary>
    /// Which elements move together when this one is picked up: the whole player, or just this part.
    /// </summary>
    private IEnumerable<Element> Together(Element e)
    {
        // With player grouping off, or for an element outside the player, only that element is
        // picked up; otherwise every visible player element is.
        if (!S.Ambient.PlayerAsOne || !ViewLayout.IsPlayer(e)) return new[] { e };
        return ViewLayout.PlayerElements.Where(x => Layout[x].Visible);
    }

    private void Press(Point p, MouseButtonEventArgs e)
    {
        // Takes keyboard focus so that arrows, Delete and shortcuts reach OnKey.
        Focus();
        var add = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // Only the left button picks an element; a right press counts as empty space.
        var pressed = e.ChangedButton != MouseButton.Left ? null : Hit(p);

        if (pressed is { } element)
        {
            var group = Together(element).ToList();
            // Shift toggles the whole group in or out. Without Shift, pressing an already selected
            // element keeps the selection so that several can be dragged together, while pressing
            // an unselected one replaces it.
            if (add)
            {
                if (_selected.Contains(element)) foreach (var g in group) _selected.Remove(g);
                else foreach (var g in group) _selected.Add(g);
            }
            else if (!_selected.Contains(element))
            {
                _selected.Clear();
                foreach (var g in group) _selected.Add(g);
            }
            _marquee = false;
        }
        else
        {
            // Empty space starts a marquee, which clears the selection unless Shift is held.
            if (!add) _selected.Clear();
            _marquee = true;
        }

        _pressAt = p;
        // Snapshot used as the base of every move during this press and, if the press becomes a
        // move, as its undo entry.
        _dragStart = Layout.Clone();
        _dragging = false;
        // Capture keeps move and release events arriving even when the pointer leaves the canvas.
        _canvas.CaptureMouse();
        e.Handled = true;
        // The toolbar and inspector are rebuilt to show the new selection.
        BuildChrome();
        DrawMarks();
    }

    private void Drag(Point p)
    {
        if (_pressAt is not { } origin || _dragStart is null) return;
        var dx = p.X - origin.X;
        var dy = p.Y - origin.Y;

        // Nothing happens until the pointer has moved 3 units on either axis, so a plain click
        // neither moves anything nor adds an undo step.
        if (!_dragging && Math.Abs(dx) < 3 && Math.Abs(dy) < 3) return;
        _dragging = true;

        if (_marquee)
        {
            // Rect normalises the two corners, so the box works when dragged in any direction.
            var rect = new Rect(origin, p);
            var box = new Box(rect.X, rect.Y, rect.Width, rect.Height);
            // Without Shift, the selection is recomputed from scratch on each move, so shrinking
            // the box deselects; with Shift, elements are only added.
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) _selected.Clear();
            // Any visible element touching the box is selected, together with its group.
            foreach (var element in ViewLayout.All.Where(e => Layout[e].Visible && Layout.Frame(e).Intersects(box)).ToList())
                foreach (var g in Together(element)) _selected.Add(g);

            // The marquee rectangle is created once per press and reused; DrawMarks adds it to the
            // overlay.
            _marqueeBox ??= new Rectangle
            {
                Stroke = Brushes.White,
                StrokeThickness = 1.5,
                StrokeDashArray = [4, 3],
                Fill = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)),
            };
            _marqueeBox.Width = rect.Width;
            _marqueeBox.Height = rect.Height;
            Canvas.SetLeft(_marqueeBox, rect.X);
            Canvas.SetTop(_marqueeBox, rect.Y);
            DrawMarks();
            return;
        }

        if (_selected.Count == 0) return;
        // Bounds of the selection as it was at the press; nothing moves if there are none.
        if (_dragStart.Bounds(_selected) is not { } original) return;

        _linesV.Clear();
        _linesH.Clear();

        // Holding Alt turns the snapping off, so a piece can land exactly where it is put.
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            // Snapping compares the selection's starting box against the starting frames of every
            // visible unselected element. SnapMove returns the adjusted offset and the guide lines
            // to draw.
            var others = ViewLayout.All.Where(e => !_selected.Contains(e) && _dragStart[e].Visible).Select(e => _dragStart.Frame(e)).ToList();
            var snapped = ViewLayout.SnapMove(original, dx, dy, others, SnapDistance);
            dx = snapped.Dx;
            dy = snapped.Dy;
            _linesV = snapped.Vertical;
            _linesH = snapped.Horizontal;
        }

        // The move is applied to the snapshot with the total offset since the press, so each move
        // replaces the previous one instead of adding to it.
        _layouts[_stage] = _dragStart.Moved([.. _selected], _dragStart, dx, dy);
        RedrawCanvasOnly();
    }

    private void Release()
    {
        if (_pressAt == null) return;
        // Only a real move records undo, and what it records is the layout from before the move;
        // marquee drags and plain clicks leave the stack alone.
        if (_dragging && !_marquee && _dragStart != null) _undo.Push((_stage, _dragStart));
        _pressAt = null;
        _dragStart = null;
        _dragging = false;
        _marquee = false;
        // Dropping the marquee box and the guides means the next DrawMarks shows neither.
        _marqueeBox = null;
        _linesV.Clear();
        _linesH.Clear();
        if (_canvas.IsMouseCaptured) _canvas.ReleaseMouseCapture();
        // A full rebuild brings the toolbar and inspector back in line with the moved layout and
        // the selection.
        Rebuild();
    }

    private void RedrawCanvasOnly()
    {
        // The chrome is left as it is while dragging.
        Rebuild(chrome: false);
    }

    private void DrawMarks()
    {
        _marks.Children.Clear();
        // Only the editor shows marks; clearing first keeps the overlay empty in the live view.
        if (!_editing) return;
        var layout = Layout;
        var accent = new SolidColorBrush(Theme.Accent);

        foreach (var element in ViewLayout.All.Where(e => layout[e].Visible))
        {
            // Each visible element gets an outline 3 units outside its frame: solid accent when
            // selected, faint and dashed otherwise.
            var frame = layout.Frame(element).Inset(-3);
            var selected = _selected.Contains(element);
            var outline = new Rectangle
            {
                Width = frame.W,
                Height = frame.H,
                RadiusX = 4,
                RadiusY = 4,
                StrokeThickness = selected ? 2 : 1,
                Stroke = selected ? accent : new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)),
                StrokeDashArray = selected ? null : [3, 3],
            };
            Canvas.SetLeft(outline, frame.X);
            Canvas.SetTop(outline, frame.Y);
            _marks.Children.Add(outline);
        }

        // When several elements are selected, one dashed box also surrounds their combined bounds,
        // 9 units out.
        if (_selected.Count > 1 && layout.Bounds(_selected) is { } box)
        {
            var inflated = box.Inset(-9);
            var outline = new Rectangle
            {
                Width = inflated.W,
                Height = inflated.H,
                Stroke = accent,
                StrokeThickness = 1.5,
                StrokeDashArray = [6, 4],
                RadiusX = 8,
                RadiusY = 8,
            };
            Canvas.SetLeft(outline, inflated.X);
            Canvas.SetTop(outline, inflated.Y);
            _marks.Children.Add(outline);
        }

        // The yellow lines drawn while snapping.
        var lines = new SolidColorBrush(Color.FromRgb(255, 214, 10));
        // Guides span the whole design area at the positions SnapMove reported.
        foreach (var x in _linesV)
            _marks.Children.Add(new Line { X1 = x, X2 = x, Y1 = 0, Y2 = ViewLayout.AreaH, Stroke = lines, StrokeThickness = 1.5 });
        foreach (var y in _linesH)
            _marks.Children.Add(new Line { X1 = 0, X2 = ViewLayout.AreaW, Y1 = y, Y2 = y, Stroke = lines, StrokeThickness = 1.5 });

        // The marquee is added last, so it lies above the outlines.
        if (_marqueeBox != null) _marks.Children.Add(_marqueeBox);
    }

    // ---- Keys ---------------------------------------------------------------

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Escape closes the window in both modes; in the editor this acts as Cancel and discards
        // unsaved changes.
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
            return;
        }

        if (!_editing)
        {
            // In the live view, any other key only brings the toolbar back.
            ShowChrome();
            return;
        }

        var modifiers = Keyboard.Modifiers;
        if (modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.Z) { Undo(); e.Handled = true; return; }
        if (modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.S) { Save(); e.Handled = true; return; }

        if (modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.A)
        {
            _selected.Clear();
            // Ctrl+A selects every visible element of this view.
            foreach (var element in ViewLayout.All.Where(e => Layout[e].Visible)) _selected.Add(element);
            BuildChrome();
            DrawMarks();
            e.Handled = true;
            return;
        }

        if (_selected.Count == 0) return;
        // Arrow keys nudge the selection 1 unit, or 10 with Shift; through Change, each press is
        // its own undo step.
        var step = modifiers.HasFlag(ModifierKeys.Shift) ? 10.0 : 1.0;
        var (dx, dy) = e.Key switch
        {
            Key.Left => (-step, 0.0),
            Key.Right => (step, 0.0),
            Key.Up => (0.0, -step),
            Key.Down => (0.0, step),
            _ => (0.0, 0.0),
        };
        if (dx != 0 || dy != 0)
        {
            Change(Layout.Moved([.. _selected], Layout, dx, dy));
            e.Handled = true;
            return;
        }
        if (e.Key is Key.Delete or Key.Back)
        {
            Remember();
            // Delete and Backspace hide the selected elements rather than removing them, and they
            // can be shown again from the Shown list. The whole deletion is one undo step.
            foreach (var element in _selected) if (Layout.Items.ContainsKey(element)) Layout.Items[element].Visible = false;
            _selected.Clear();
            Changed();
            e.Handled = true;
        }
    }
}
