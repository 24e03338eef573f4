namespace Encore;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

public sealed class WidgetView
{
    public FrameworkElement Content = new Grid();
    public Action? Tick;
    public Action? Stop;
}

/// <summary>
/// Keeps one window per widget in the settings, ticks the ones that need it every second and
/// passes theme, music and activity changes on to each open widget window.
/// </summary>
public sealed class WidgetHost
{
    private readonly AppController _app;
    private readonly Dictionary<string, WidgetWindow> _windows = [];
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public WidgetHost(AppController app)
    {
        _app = app;
        // Each loop copies the values first, so a handler that changes widgets through this host
        // cannot break the enumeration.
        _timer.Tick += (_, _) =>
        {
            foreach (var window in _windows.Values.ToList())
            {
                window.Tick();
            }
        };
        Theme.Changed += () =>
        {
            foreach (var window in _windows.Values.ToList())
            {
                window.Rebuild();
            }
        };
        app.Model.Changed += () =>
        {
            foreach (var window in _windows.Values.ToList())
            {
                window.MusicChanged();
            }
        };
        app.ActivitiesChanged += () =>
        {
            foreach (var window in _windows.Values.ToList())
            {
                window.ActivityChanged();
            }
        };
    }

    /// <summary>
    /// Create, update and remove widget windows so there is exactly one per widget in the list,
    /// which is what a profile switch and the user's own add/remove both need.
    /// </summary>
    public void Sync()
    {
        // Hiding widgets, or a locked licence, turns the wanted list into an empty one, so every
        // window closes while the stored widgets stay.
        var wanted = _app.Settings.General.WidgetsVisible && !_app.Locked ? _app.Settings.Widgets : [];
        foreach (var removedId in _windows.Keys.Where(id => wanted.All(w => w.Id != id)).ToList())
        {
            _windows[removedId].Close();
            _windows.Remove(removedId);
        }

        foreach (var state in wanted)
        {
            // An existing window is left as it is; changes to a widget come through Rebuild, not
            // here. A preset or undo puts copies in the list, so a window holding the old object
            // is replaced by one that follows the new.
            if (_windows.TryGetValue(state.Id, out var open))
            {
                if (open.State == state) continue;
                open.Close();
                _windows.Remove(state.Id);
            }
            try
            {
                var window = new WidgetWindow(_app, this, state);
                // The window is recorded before Show so that a failure while showing still leaves
                // it tracked.
                _windows[state.Id] = window;
                window.Show();
            }
            catch (Exception caught)
            {
                // A widget that cannot be built is logged and skipped, leaving the others to open.
                Log.Write($"widget {state.Kind}", caught);
            }
        }

        // The timer runs only while at least one open window needs a tick, so no idle one-second
        // wakeups happen.
        var wants = _windows.Values.Any(w => w.NeedsTick);
        if (wants && !_timer.IsEnabled)
        {
            _timer.Start();
        }
        else if (!wants && _timer.IsEnabled)
        {
            _timer.Stop();
        }
    }

    public void Retick() => Sync();

    public WidgetState Add(string kind)
    {
        var info = WidgetCatalog.Find(kind) ?? WidgetCatalog.All[0];
        var spot = FreeSpot(info.W, info.H);
        var state = new WidgetState { Kind = info.Kind, W = info.W, H = info.H, X = spot.X, Y = spot.Y };
        _app.Settings.Widgets.Add(state);
        _app.Settings.General.WidgetsVisible = true;
        _app.SaveSoon();
        Sync();
        return state;
    }

    private (double X, double Y) FreeSpot(double w, double h)
    {
        var area = SystemParameters.WorkArea;
        // Each existing widget is grown by 24 in width and height to leave a gap around it.
        var existing = _app.Settings.Widgets.Select(o => new Rect(o.X, o.Y, o.W + 24, o.H + 24)).ToList();
        // Columns are 300 apart, and each one is searched down from the top before the next is
        // tried.
        for (var x = area.Left + 40; x + w < area.Right; x += 300)
        {
            var y = area.Top + 40;
            while (y + h + 24 <= area.Bottom)
            {
                var spot = new Rect(x, y, w + 24, h + 24);
                var clashes = existing.Where(r => r.IntersectsWith(spot)).ToList();
                if (clashes.Count == 0)
                {
                    return (x, y);
                }
                // Jumping below the lowest clashing widget, plus 16, skips every spot that would
                // still overlap it.
                y = clashes.Max(r => r.Bottom) + 16;
            }
        }
        // When the work area is full, the new widget goes in the top-left corner even if it
        // overlaps.
        return (area.Left + 40, area.Top + 40);
    }

    public void Remove(string id)
    {
        _app.Settings.Widgets.RemoveAll(w => w.Id == id);
        _app.SaveSoon();
        Sync();
        // The widget's note data goes along with it, so a later widget never inherits it. It goes
        // after Sync, whose closing of the window writes the note back.
        _app.Data.Notes.Remove(id);
        _app.Data.Save();
    }

    public void Rebuild(string id)
    {
        if (_windows.TryGetValue(id, out var window))
        {
            window.Rebuild();
        }
        Sync();
    }
}
