/*
 * Builds the WPF content of each desktop widget from its WidgetState, choosing by the Kind string
 * in one switch inside Build and returning a WidgetView that holds the content plus optional Tick
 * and Stop callbacks. Kinds that show measurements go through the local Keep helper. Keep starts
 * listening on the shared Stats object, hooks its Changed event, sets view.Stop to undo both, and
 * draws once at the start. Time-driven kinds instead put a redraw routine in view.Tick, and some
 * kinds are drawn once with neither callback. Kinds that edit app data write through app.Data or
 * state.Options and then save, and shortcuts also ask the host to rebuild the card.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Encore;

/// <summary>
/// Everything a widget looks like. Each kind builds its own content here.
/// </summary>
public static class WidgetViews
{
    /// <summary>
    /// Short forwarder to Theme.Text so the many text blocks below stay compact; size, soft and
    /// bold pass through unchanged.
    /// </summary>
    static TextBlock T(string text, double size, bool soft = false, bool bold = false)
        => Theme.Text(text, size, soft, bold);

    /// <summary>A line, whose length is a share of its space.</summary>
    static FrameworkElement Bar(double share, Brush? colour = null)
    {
        // The fill is left-aligned and gets an explicit pixel width, so its length is set by share
        // rather than by the grid stretching it. For example, a 200-wide grid with share 0.35
        // gives a 70-wide fill. A share of 1.4 is clamped to 1 and fills all 200, and a negative
        // share gives 0.
        var fill = new Border { CornerRadius = new CornerRadius(3), Background = colour ?? Theme.AccentBrush, HorizontalAlignment = HorizontalAlignment.Left };
        var grid = new Grid { Height = 6, Margin = new Thickness(0, 4, 0, 4) };
        grid.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = Theme.FaintBrush });
        grid.Children.Add(fill);
        // ActualWidth is 0 until layout has run, so the fill has to be recomputed whenever the
        // grid is sized; without this handler a bar would stay empty until SetBar was called after
        // layout. It reads the captured share, which the Tag action below overwrites, so a resize
        // keeps the most recent value.
        grid.SizeChanged += (_, _) => fill.Width = Math.Max(0, grid.ActualWidth * Math.Clamp(share, 0, 1));
        // SetBar invokes this stored action. It updates share as well as the width, so the
        // SizeChanged handler above never falls back to the starting value. SetBar works only on a
        // bar made here: any other Tag fails the cast, and a null Tag throws when invoked.
        grid.Tag = new Action<double>(value => { share = value; fill.Width = Math.Max(0, grid.ActualWidth * Math.Clamp(value, 0, 1)); });
        return grid;
    }

    /// <summary>Sets a bar made by Bar() to a new share.</summary>
    static void SetBar(FrameworkElement bar, double share) => ((Action<double>)bar.Tag)(share);

    /// <summary>
    /// Icon-only button whose glyph comes from the Fluent icon font, with MDL2 Assets named as the
    /// second family. It is not focusable, so clicking it does not pull keyboard focus from
    /// elsewhere.
    /// </summary>
    static Button Small(string glyph, string tip, Action clicked)
    {
        var b = new Button
        {
            Content = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 13, Foreground = Theme.TextBrush },
            Width = 28, Height = 28, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            ToolTip = tip, Cursor = Cursors.Hand, Focusable = false
        };
        // With no text content, the tooltip string is also given as the automation name, so
        // assistive tools have a label to read.
        AutomationProperties.SetName(b, tip);
        // Marking the click handled keeps it from bubbling up to the card the button sits on.
        b.Click += (_, e) => { clicked(); e.Handled = true; };
        return b;
    }

    /// <summary>A widget's own heading.</summary>
    static StackPanel Titled(string title)
    {
        // The heading is always the first child. Kinds append their own rows after it, and storage
        // relies on this when it treats a count of one as "nothing added".
        var panel = new StackPanel();
        panel.Children.Add(T(title, 11, soft: true));
        return panel;
    }

    /// <summary>Builds the view, and keeps it current.</summary>
    public static WidgetView Build(AppController app, WidgetHost host, WidgetState state)
    {
        // Every case fills view.Content. Tick and Stop stay null unless the case sets them, so
        // callers must allow for both being absent.
        var view = new WidgetView();
        var stats = Stats.Shared;
        // Holds the undo action returned by stats.Listen, so Stop can end the listening that Keep
        // began.
        Action? stopStats = null;

        // Keeps a view up to date with the measurements, and stops listening when
        // the view goes, so a view that has been closed costs nothing.
        void Keep(Action update)
        {
            // Listening starts before the handler is attached, and update() runs last so the view
            // shows real values at once rather than its placeholder dashes until the first Changed
            // event. Each case calls Keep at most once, and Keep overwrites view.Stop. The kinds
            // that set their own Stop (weather and notes) never call Keep, so neither undo is
            // lost.
            stopStats = stats.Listen();
            stats.Changed += update;
            view.Stop = () =>
            {
                stats.Changed -= update;
                stopStats?.Invoke();
            };
            update();
        }

        // A missing key reads as the empty string, so callers test Length instead of checking for
        // null.
        string Option(string key) => state.Options.TryGetValue(key, out string? value) ? value : "";

        // Kind is matched exactly and case-sensitively, so any unrecognised string falls through
        // to the default list of readings.
        switch (state.Kind)
        {
            case "cpu":
                {
                    var panel = Titled("Processor");
                    var value = T("–", 28, bold: true);
                    var line = new Polyline { Stroke = Theme.AccentBrush, StrokeThickness = 1.6, StrokeLineJoin = PenLineJoin.Round, Stretch = Stretch.None };
                    // The chart takes what is left of the card's height below the heading and
                    // value, but never less than 18. For example, H = 150 gives 66 and H = 90
                    // gives 18. Its fixed Height is what the drawing uses as its vertical scale.
                    var chart = new Canvas { Height = Math.Max(18, state.H - 84), ClipToBounds = true };
                    chart.Children.Add(line);
                    panel.Children.Add(value);
                    panel.Children.Add(chart);
                    Keep(() =>
                    {
                        // Cpu is treated as a fraction, so 0.437 is shown as "44 %".
                        value.Text = $"{Math.Round(stats.Cpu * 100)} %";
                        // The line is measured against the size it actually has, which
                        // is not something it can know on its own.
                        double width = Math.Max(10, chart.ActualWidth), height = chart.Height;
                        var points = new PointCollection();
                        // Each sample is placed at x = width·i/59, so index 0 sits on the left
                        // edge and index 59 on the right. The value maps from 0 at height−2 up to
                        // 1 at 2, leaving a 2-pixel margin top and bottom. With height 66, a value
                        // of 0.5 lands at 66 − 2 − 62·0.5 = 33. A fresh collection is built on
                        // every update and replaces the old one whole.
                        for (int i = 0; i < stats.CpuHistory.Count; i++)
                            points.Add(new Point(width * i / 59.0, height - 2 - (height - 4) * stats.CpuHistory[i]));
                        line.Points = points;
                    });
                    view.Content = panel;
                    break;
                }

            case "gpu":
                {
                    var panel = Titled("Graphics");
                    var value = T("–", 28, bold: true);
                    var bar = Bar(0);
                    panel.Children.Add(value);
                    panel.Children.Add(bar);
                    Keep(() =>
                    {
                        // A null Gpu means no reading is available. The same TextBlock is reused
                        // across updates, so the font size is set on both paths to switch cleanly
                        // between the large figure and the smaller message.
                        if (stats.Gpu is { } g)
                        {
                            value.Text = $"{Math.Round(g * 100)} %";
                            value.FontSize = Theme.Size(28);
                            SetBar(bar, g);
                        }
                        else
                        {
                            value.Text = "Not reported by this PC";
                            value.FontSize = Theme.Size(13);
                            SetBar(bar, 0);
                        }
                    });
                    view.Content = panel;
                    break;
                }

            case "memory":
                {
                    var panel = Titled("Memory");
                    var value = T("–", 28, bold: true);
                    var bar = Bar(0);
                    var detail = T("", 11, soft: true);
                    panel.Children.Add(value);
                    panel.Children.Add(bar);
                    panel.Children.Add(detail);
                    Keep(() =>
                    {
                        value.Text = $"{Math.Round(stats.MemoryUsed * 100)} %";
                        SetBar(bar, stats.MemoryUsed);
                        // The detail works out used memory as total minus free, separately from
                        // the MemoryUsed fraction shown above it.
                        detail.Text = $"{Say.Bytes(stats.MemoryTotal - stats.MemoryFree)} of {Say.Bytes(stats.MemoryTotal)}";
                    });
                    view.Content = panel;
                    break;
                }

            case "battery":
                {
                    var panel = Titled("Battery");
                    var value = T("–", 28, bold: true);
                    var bar = Bar(0);
                    var detail = T("", 11, soft: true);
                    panel.Children.Add(value);
                    panel.Children.Add(bar);
                    panel.Children.Add(detail);
                    Keep(() =>
                    {
                        // Without a battery the card shows a fixed message with an empty bar and
                        // returns before the percentage code runs.
                        if (!stats.HasBattery)
                        {
                            value.Text = "No battery";
                            value.FontSize = Theme.Size(15);
                            detail.Text = "This PC runs on mains power.";
                            SetBar(bar, 0);
                            return;
                        }
                        value.Text = $"{Math.Round(stats.Battery * 100)} %";
                        SetBar(bar, stats.Battery);
                        // Charging takes priority, then the time left, then plain "On battery"
                        // when no estimate exists. Integer division splits the seconds: 5400 gives
                        // 5400/3600 = 1 h and 5400/60 = 90, 90 % 60 = 30 min, so "About 1 h 30 min
                        // left".
                        detail.Text = stats.Charging ? "Charging" : stats.BatterySecondsLeft is int s ? $"About {s / 3600} h {s / 60 % 60} min left" : "On battery";
                    });
                    view.Content = panel;
                    break;
                }

            case "storage":
                {
                    var panel = Titled("Storage");
                    // Storage is drawn once, with no Keep or Tick, so the figures are those at
                    // build time. At most four drives are shown. Each bar shows the used share,
                    // for example size 500 and free 125 give 1 − 0.25 = 0.75. A size of 0 gives an
                    // empty bar instead of dividing by zero.
                    foreach (var (letter, size, free) in Stats.Drives().Take(4))
                    {
                        panel.Children.Add(T($"{letter}  {Say.Bytes(free)} free of {Say.Bytes(size)}", 12));
                        panel.Children.Add(Bar(size > 0 ? 1 - (double)free / size : 0));
                    }
                    // A child count of one means only the heading is there, so no drive produced a
                    // row.
                    if (panel.Children.Count == 1)
                        panel.Children.Add(T("No drive found.", 12, soft: true));
                    view.Content = panel;
                    break;
                }

            case "network":
                {
                    var panel = Titled("Network");
                    var down = T("↓ –", 20, bold: true);
                    var up = T("↑ –", 20, bold: true);
                    panel.Children.Add(down);
                    panel.Children.Add(up);
                    Keep(() =>
                    {
                        // Both directions are formatted by Say.Speed on every Changed event.
                        down.Text = $"↓ {Say.Speed(stats.Down)}";
                        up.Text = $"↑ {Say.Speed(stats.Up)}";
                    });
                    view.Content = panel;
                    break;
                }

            case "temperature":
                {
                    var panel = Titled("Temperature");
                    var value = T("–", 28, bold: true);
                    panel.Children.Add(value);
                    Keep(() =>
                    {
                        // A null temperature shows the message in a smaller font. The same
                        // TextBlock toggles between the two sizes as readings come and go.
                        if (stats.Temperature is { } degrees)
                        {
                            value.Text = $"{Math.Round(degrees)} °C";
                            value.FontSize = Theme.Size(28);
                        }
                        else
                        {
                            value.Text = "Not reported by this PC";
                            value.FontSize = Theme.Size(13);
                        }
                    });
                    view.Content = panel;
                    break;
                }

            case "system":
                {
                    var panel = Titled("PC Activity");
                    var cpu = T("", 12);
                    var cpuBar = Bar(0);
                    var mem = T("", 12);
                    var memBar = Bar(0);
                    panel.Children.Add(cpu);
                    panel.Children.Add(cpuBar);
                    panel.Children.Add(mem);
                    panel.Children.Add(memBar);
                    // The storage row is drawn once at build; only the processor and memory rows
                    // refresh through Keep. A missing first drive fails the deconstruction or the
                    // size test, so the storage rows are simply left out, and the size > 0 test
                    // also keeps the division safe.
                    if (Stats.Drives().FirstOrDefault() is var (letter, size, free) && size > 0)
                    {
                        panel.Children.Add(T($"Storage  {Say.Bytes(free)} free", 12));
                        panel.Children.Add(Bar(1 - (double)free / size));
                    }
                    Keep(() =>
                    {
                        cpu.Text = $"Processor  {Math.Round(stats.Cpu * 100)} %";
                        SetBar(cpuBar, stats.Cpu);
                        mem.Text = $"Memory  {Math.Round(stats.MemoryUsed * 100)} %";
                        SetBar(memBar, stats.MemoryUsed);
                    });
                    view.Content = panel;
                    break;
                }

            case "clock":
                {
                    var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    // Seconds are on for any value beginning with y or Y, such as "yes" or "Y".
                    // Anything else, including an unset option, leaves them off.
                    bool seconds = Option("seconds").StartsWith("y", StringComparison.OrdinalIgnoreCase);
                    TimeZoneInfo? zone = null;
                    if (Option("zone").Length > 0)
                    {
                        // An unknown or malformed zone id makes the lookup throw. The catch falls
                        // back to local time instead of failing the whole card.
                        try { zone = TimeZoneInfo.FindSystemTimeZoneById(Option("zone")); }
                        catch { zone = null; }
                    }
                    // The time's font follows the card: 36% of its height, kept within 20 to 120.
                    // For example, H = 100 gives 36 and H = 40 gives 20.
                    var time = T("", Math.Clamp(state.H * 0.36, 20, 120), bold: true);
                    var label = T("", 12, soft: true);
                    time.HorizontalAlignment = label.HorizontalAlignment = HorizontalAlignment.Center;
                    panel.Children.Add(time);
                    panel.Children.Add(label);
                    // Shows the moment here, or in the zone it was set to
                    void UpdateClock()
                    {
                        // DateTime.Now is local time and is converted into the chosen zone. With
                        // no zone it is shown as it is.
                        DateTime now = zone != null ? TimeZoneInfo.ConvertTime(DateTime.Now, zone) : DateTime.Now;
                        // "T" is the culture's long time pattern, which includes seconds; "t" is
                        // the short pattern without them.
                        time.Text = now.ToString(seconds ? "T" : "t", System.Globalization.CultureInfo.CurrentCulture);
                        // Under a zone, the label shows the zone's standard name; otherwise it
                        // shows the local weekday name.
                        label.Text = zone != null ? zone.StandardName : now.ToString("dddd", System.Globalization.CultureInfo.CurrentCulture);
                    }
                    UpdateClock();
                    // The clock has no Stats dependency, so it redraws only when the view's owner
                    // runs Tick.
                    view.Tick = UpdateClock;
                    view.Content = panel;
                    break;
                }

            case "date":
                {
                    var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    var weekday = T("", 13, soft: true);
                    // The day number is sized at 40% of the card's height, within 24 to 120; for
                    // example, H = 100 gives 40.
                    var day = T("", Math.Clamp(state.H * 0.4, 24, 120), bold: true);
                    var month = T("", 13, soft: false);
                    foreach (var t in new[] { weekday, day, month })
                    {
                        t.HorizontalAlignment = HorizontalAlignment.Center;
                        panel.Children.Add(t);
                    }
                    // Starting at MinValue guarantees the first call draws. Later calls return
                    // early until DateTime.Today moves on to a new day.
                    DateTime shown = DateTime.MinValue;
                    void UpdateDate()
                    {
                        if (shown == DateTime.Today) return;
                        shown = DateTime.Today;
                        weekday.Text = shown.ToString("dddd", System.Globalization.CultureInfo.CurrentCulture);
                        day.Text = shown.Day.ToString();
                        month.Text = shown.ToString("MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture);
                    }
                    UpdateDate();
                    // Re-checked on every tick, so the widget turns over at midnight without needing to be poked.
                    view.Tick = UpdateDate;
                    view.Content = panel;
                    break;
                }

            case "calendar":
                {
                    var holder = new Grid();
                    // Like the date card, this remembers the day drawn. Each Tick is then a cheap
                    // comparison, and the grid is rebuilt only when the day changes.
                    DateTime shown = DateTime.MinValue;
                    void DrawCalendar()
                    {
                        if (shown == DateTime.Today) return;
                        shown = DateTime.Today;
                        // The whole panel is replaced, so nothing from the previous month's grid
                        // survives the redraw.
                        holder.Children.Clear();

                        var panel = new StackPanel();
                        panel.Children.Add(T(shown.ToString("MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture), 13, bold: true));

                        var grid = new UniformGrid { Columns = 7, Margin = new Thickness(0, 6, 0, 0) };
                        var culture = System.Globalization.CultureInfo.CurrentCulture;
                        // DayOfWeek counts Sunday as 0, so this is the culture's first weekday as
                        // an offset from Sunday.
                        int first = (int)culture.DateTimeFormat.FirstDayOfWeek;
                        for (int i = 0; i < 7; i++)
                        {
                            // AbbreviatedDayNames is Sunday-first; adding the offset rotates it.
                            // With Monday first (offset 1), the headings run from Monday through
                            // Sunday.
                            string name = culture.DateTimeFormat.AbbreviatedDayNames[(first + i) % 7];
                            // Headings are cut to two characters, and shorter names are kept
                            // whole.
                            var dayName = T(name[..Math.Min(2, name.Length)], 10, soft: true);
                            dayName.HorizontalAlignment = HorizontalAlignment.Center;
                            grid.Children.Add(dayName);
                        }

                        var monthStart = new DateTime(shown.Year, shown.Month, 1);
                        // Counts the blank cells before day 1. A month starting on a Wednesday (3)
                        // with Monday first (1) gives (3 − 1 + 7) % 7 = 2 blanks. The +7 keeps the
                        // result non-negative when the month starts before the first weekday's
                        // index.
                        int lead = ((int)monthStart.DayOfWeek - first + 7) % 7;
                        // UniformGrid places children in order, so empty grids push day 1 into its
                        // correct column.
                        for (int i = 0; i < lead; i++) grid.Children.Add(new Grid());

                        for (int n = 1; n <= DateTime.DaysInMonth(shown.Year, shown.Month); n++)
                        {
                            var day = T(n.ToString(), 12, bold: n == shown.Day);
                            day.HorizontalAlignment = HorizontalAlignment.Center;
                            day.VerticalAlignment = VerticalAlignment.Center;
                            var cell = new Border { Height = 24, Width = 24, CornerRadius = new CornerRadius(12), Child = day, HorizontalAlignment = HorizontalAlignment.Center };
                            // Only today's number gets the accent circle and white text; the bold
                            // set just above marks the same day.
                            if (n == shown.Day) { cell.Background = Theme.AccentBrush; day.Foreground = Brushes.White; }
                            grid.Children.Add(cell);
                        }
                        panel.Children.Add(grid);
                        holder.Children.Add(panel);
                    }
                    DrawCalendar();
                    view.Tick = DrawCalendar;
                    view.Content = holder;
                    break;
                }

            case "weather":
                {
                    var panel = new StackPanel();
                    string city = Option("city");
                    // With no city set, the card shows a hint and breaks out before Tick or Stop
                    // are set, so it never fetches.
                    if (city.Length == 0)
                    {
                        // Nothing looked up, so there is nothing to fetch.
                        panel.Children.Add(T("Weather", 11, soft: true));
                        // Children[1] is this hint, the second child just added, which is given
                        // wrapping on the next line.
                        panel.Children.Add(T("Right-click, choose Options… and enter a city.", 12, soft: true));
                        ((TextBlock)panel.Children[1]).TextWrapping = TextWrapping.Wrap;
                        view.Content = panel;
                        break;
                    }

                    void ShowWeather(Weather.Report? report)
                    {
                        // Every result redraws the panel from scratch, replacing either the
                        // loading lines or an earlier report.
                        panel.Children.Clear();
                        if (report == null)
                        {
                            panel.Children.Add(T(city, 11, soft: true));
                            panel.Children.Add(T("No weather found. Check the city's name and your connection.", 12, soft: true));
                            ((TextBlock)panel.Children[1]).TextWrapping = TextWrapping.Wrap;
                            return;
                        }
                        panel.Children.Add(T(report.Place, 11, soft: true));

                        var now = new StackPanel { Orientation = Orientation.Horizontal };
                        // The current temperature is rounded and shown without a unit; the word
                        // next to it comes from Weather.Words for the report's code.
                        now.Children.Add(T($"{Math.Round(report.Now)}°", 30, bold: true));
                        var words = T(Weather.Words(report.Code), 13, soft: true);
                        words.VerticalAlignment = VerticalAlignment.Bottom;
                        words.Margin = new Thickness(8, 0, 0, 6);
                        now.Children.Add(words);
                        panel.Children.Add(now);

                        var days = new UniformGrid { Rows = 1, Margin = new Thickness(0, 6, 0, 0) };
                        // The first entry of Days is skipped, and up to the three that follow each
                        // get a column with a short day name and rounded high and low.
                        foreach (var (day, high, low, code) in report.Days.Skip(1).Take(3))
                        {
                            var column = new StackPanel();
                            column.Children.Add(T(day.ToString("ddd", System.Globalization.CultureInfo.CurrentCulture), 11, soft: true));
                            column.Children.Add(T($"{Math.Round(high)}° / {Math.Round(low)}°", 12));
                            days.Children.Add(column);
                        }
                        panel.Children.Add(days);
                    }

                    // A fetch can still be running when the view goes; checking
                    // means a widget that was closed meanwhile is not redrawn
                    // into a surface nobody can see any more.
                    bool alive = true;
                    // A cached report is shown at once, else the city and a loading line. The fresh
                    // fetch below then replaces it.
                    if (Weather.Cached(city) is { } cached) ShowWeather(cached);
                    else { panel.Children.Add(T(city, 11, soft: true)); panel.Children.Add(T("Loading…", 12, soft: true)); }

                    // Each call awaits a fresh report and draws it only if the view is still
                    // alive.
                    async void UpdateWeather()
                    {
                        var report = await Weather.Fetch(city);
                        if (alive) ShowWeather(report);
                    }
                    // Counts Tick calls so the refetch interval is measured in ticks. The first
                    // fetch is started straight away below, and ticks 1 to 1799 do nothing.
                    int ticks = 0;
                    UpdateWeather();
                    // Re-reads the forecast every 1800 ticks.
                    view.Tick = () => { if (++ticks % 1800 == 0) UpdateWeather(); };
                    // Stop only clears the flag; weather never called Keep, so there is no Stats
                    // listener to remove.
                    view.Stop = () => alive = false;
                    view.Content = panel;
                    break;
                }

            case "timer":
                {
                    // Shares the app's one list of timers.
                    var data = app.Data;
                    var panel = Titled("Timer");
                    // Shows the timer NextTimer picks for now or, failing that, the first one
                    // paused with time left. A null PausedLeft fails the "> 0" pattern.
                    TimerItem? timer = data.NextTimer(DateTime.Now) ?? data.Timers.FirstOrDefault(t => t.PausedLeft is > 0);
                    // "0:00" stands in when there is no timer to show.
                    var time = T(timer != null ? Say.Clock(timer.Left(DateTime.Now)) : "0:00", 28, bold: true);
                    panel.Children.Add(time);

                    var row = new StackPanel { Orientation = Orientation.Horizontal };
                    // With no timer to show, the card offers one-click 5, 10 and 25 minute timers
                    // instead.
                    if (timer == null)
                        foreach (int minutes in new[] { 5, 10, 25 })
                        {
                            var add = new Button { Content = minutes + " min", Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(8, 2, 8, 2), Focusable = false };
                            add.Click += (_, _) =>
                            {
                                // Length is set to minutes × 60, for example 25 gives 1500. The
                                // timer is started at once, before it is stored.
                                var t = new TimerItem { Name = minutes + " min", Length = minutes * 60 };
                                t.Resume(DateTime.Now);
                                data.Timers.Insert(0, t);
                                // New timers go to the front and the list is trimmed from the end,
                                // so it holds at most six. Adding a seventh drops the last one.
                                if (data.Timers.Count > 6) data.Timers.RemoveAt(data.Timers.Count - 1);
                                app.SaveData();
                            };
                            row.Children.Add(add);
                        }
                    else
                    {
                        row.Children.Add(T(timer.Name, 12, soft: true));
                        // The glyph and tooltip are picked once, from whether the timer was
                        // running when the card was built. The click itself tests Running at the
                        // time, so it always toggles correctly.
                        row.Children.Add(Small(timer.Running ? "\uE769" : "\uE768", timer.Running ? "Pause" : "Continue",
                            () => { if (timer.Running) timer.Pause(DateTime.Now); else timer.Resume(DateTime.Now); app.SaveData(); }));
                        row.Children.Add(Small("\uE711", "Remove this timer", () => { data.Timers.Remove(timer); app.SaveData(); }));
                    }
                    panel.Children.Add(row);

                    // A ticking countdown is set up only when there is a timer; the preset-button
                    // state has nothing to update.
                    if (timer != null)
                        view.Tick = () => time.Text = Say.Clock(timer.Left(DateTime.Now));

                    view.Content = panel;
                    break;
                }

            case "stopwatch":
                {
                    // The stopwatch is the single one in app data, so every stopwatch card starts,
                    // laps and resets the same watch.
                    var watch = app.Data.Stopwatch;
                    var panel = Titled("Stopwatch");
                    var time = T(Say.Stopwatch(watch.Elapsed(DateTime.Now)), 28, bold: true);
                    panel.Children.Add(time);

                    var row = new StackPanel { Orientation = Orientation.Horizontal };
                    // As with the timer, the Start/Stop glyph reflects the state at build time,
                    // while Toggle decides what to do when clicked.
                    row.Children.Add(Small(watch.Running ? "\uE769" : "\uE768", watch.Running ? "Stop" : "Start",
                        () => { watch.Toggle(DateTime.Now); app.SaveData(); }));
                    row.Children.Add(Small("\uE7C1", "Lap", () => { watch.Lap(DateTime.Now); app.SaveData(); }));
                    row.Children.Add(Small("\uE72C", "Reset", () => { watch.Reset(); app.SaveData(); }));
                    if (watch.Laps.Count > 0)
                    {
                        // Laps[^1] is the most recent lap, and the number shown is the count of
                        // laps so far.
                        var lap = T("Lap " + watch.Laps.Count + ": " + Say.Stopwatch(watch.Laps[^1]), 11, soft: true);
                        lap.VerticalAlignment = VerticalAlignment.Bottom;
                        row.Children.Add(lap);
                    }
                    panel.Children.Add(row);

                    // Only a running stopwatch needs redrawing on each tick.
                    if (watch.Running) view.Tick = () => time.Text = Say.Stopwatch(watch.Elapsed(DateTime.Now));
                    view.Content = panel;
                    break;
                }

            case "reminders":
                {
                    // Reminders belong to the whole app rather than to this one card.
                    var data = app.Data;
                    var panel = new DockPanel();
                    var title = T("Reminders", 11, soft: true);
                    DockPanel.SetDock(title, Dock.Top);
                    panel.Children.Add(title);

                    // A single box at the bottom adds reminders; the tooltip explains the
                    // trailing-time form.
                    var add = new TextBox { Margin = new Thickness(0, 6, 0, 0), ToolTip = "Type a reminder and press Enter. End with a time, like \"Call back 15:30\", to be reminded then." };
                    add.KeyDown += (_, e) =>
                    {
                        // Only Enter with non-blank text adds a reminder; every other key passes
                        // through to the text box.
                        if (e.Key != Key.Enter || add.Text.Trim().Length == 0) return;
                        string text = add.Text.Trim();
                        DateTime? due = null;
                        // Only the final space-separated word can be a time. "Call back 15:30"
                        // gives "15:30", which parses under "hh\:mm". A single-digit hour such as
                        // "9:05" parses under "h\:mm".
                        string last = text.Split(' ').Last();
                        // The length check stops a reminder that is nothing but a time from losing
                        // all its text. "15:30" on its own is kept as text with no due time.
                        if (TimeSpan.TryParseExact(last, ["h\\:mm", "hh\\:mm"], System.Globalization.CultureInfo.InvariantCulture, out TimeSpan at)
                            && text.Length > last.Length)
                        {
                            due = DateTime.Today + at;
                            // A time already past today is moved to tomorrow. At 16:00, "Call back
                            // 15:30" becomes due tomorrow at 15:30 with the text "Call back".
                            if (due < DateTime.Now) due = due.Value.AddDays(1);
                            text = text[..^last.Length].Trim();
                        }
                        data.Reminders.Add(new Reminder { Text = text, Due = due });
                        app.SaveData();
                        e.Handled = true;
                    };
                    DockPanel.SetDock(add, Dock.Bottom);
                    panel.Children.Add(add);

                    // Only what still has to be done is listed; ticking one off
                    // marks it done rather than removing it.
                    var list = new StackPanel();
                    // Lists at most eight unfinished reminders, in stored order. Finished ones
                    // stay in the data but are filtered out here.
                    foreach (Reminder item in data.Reminders.Where(r => !r.Done).Take(8))
                    {
                        var box = new CheckBox { Margin = new Thickness(0, 4, 0, 0), Focusable = false };
                        box.Content = T(item.Text + (item.Due is { } d ? "  ·  " + d.ToString("t", System.Globalization.CultureInfo.CurrentCulture) : ""), 12);
                        // Ticking a box sets Done and saves. The box stays on screen until the
                        // card is built again, when the filter above drops it.
                        box.Checked += (_, _) => { item.Done = true; app.SaveData(); };
                        list.Children.Add(box);
                    }
                    if (list.Children.Count == 0) list.Children.Add(T("Nothing to do.", 12, soft: true));
                    panel.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

                    view.Content = panel;
                    break;
                }

            case "notes":
                {
                    // Kept apart per card, so two notes on different cards are
                    // two notes, not one written twice.
                    var box = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Theme.TextBrush, CaretBrush = Theme.TextBrush, FontFamily = Theme.Font, FontSize = Theme.Size(13), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Text = app.Data.Notes.TryGetValue(state.Id, out string? text) ? text : "" };
                    // The note is written back and saved both when the box loses focus and when
                    // the view stops. Text typed just before the card closes is not lost.
                    box.LostFocus += (_, _) => { app.Data.Notes[state.Id] = box.Text; app.Data.Save(); };
                    view.Stop = () => { app.Data.Notes[state.Id] = box.Text; app.Data.Save(); };
                    view.Content = box;
                    break;
                }

            case "shortcuts":
                {
                    // Right-click a shortcut to remove it.
                    var list = new List<string>(Option("paths").Split('|', StringSplitOptions.RemoveEmptyEntries));
                    // list comes from the "paths" option, split on '|' with empty pieces dropped,
                    // so "a|b||c" gives a, b and c. Both handlers write it back joined with '|'.
                    var panel = new WrapPanel();
                    foreach (string path in list)
                    {
                        var tile = new Button
                        {
                            Width = 48, Height = 48, Margin = new Thickness(0, 0, 6, 6),
                            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                            ToolTip = path, Cursor = Cursors.Hand, Focusable = false,
                            Content = new Image { Source = PillWindow.ShellIcon(path), Width = 30, Height = 30 }
                        };
                        // A left click opens the path through PillWindow.Launch; the tile's icon
                        // comes from PillWindow.ShellIcon for the same path.
                        tile.Click += (_, _) => PillWindow.Launch(path);
                        // Removes the path, stores the shortened list in the options, schedules a
                        // save and rebuilds this card so the tiles match. Marking the event
                        // handled keeps the right-click from going further up the tree.
                        tile.MouseRightButtonUp += (_, e) =>
                        {
                            list.Remove(path);
                            state.Options["paths"] = string.Join("|", list);
                            app.SaveSoon();
                            host.Rebuild(state.Id);
                            e.Handled = true;
                        };
                        panel.Children.Add(tile);
                    }
                    // The plus sits right there in the list rather than somewhere off
                    // the card.
                    var add = Small("\uE710", "Add a program, a file or a folder", () =>
                    {
                        // DereferenceLinks false, so a chosen shortcut is kept as the
                        // shortcut itself rather than the file it points at.
                        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Add a shortcut", DereferenceLinks = false };
                        // A cancelled dialog or a path already in the list changes nothing.
                        if (dialog.ShowDialog() != true || list.Contains(dialog.FileName)) return;
                        list.Add(dialog.FileName);
                        state.Options["paths"] = string.Join("|", list);
                        app.SaveSoon();
                        host.Rebuild(state.Id);
                    });
                    // The add button is sized to match the 48 × 48 tiles, so it lines up in the
                    // wrap panel.
                    add.Height = add.Width = 48;
                    panel.Children.Add(add);
                    view.Content = panel;
                    break;
                }

            case "picture":
                {
                    // Where nothing has been chosen to show yet, or the chosen file is
                    // no longer there, the card says what to do rather than going blank.
                    string path = Option("path");
                    // The hint is the fallback. It is replaced only by a picture that loads, or by
                    // an error line if loading throws.
                    FrameworkElement shown = T("Right-click, choose Options… and pick a picture.", 12, soft: true);
                    if (path.Length > 0 && File.Exists(path))
                    {
                        try
                        {
                            var image = new BitmapImage();
                            image.BeginInit();
                            // OnLoad decodes the whole image during EndInit, so load errors
                            // surface inside this try and the file is not kept open afterwards.
                            // Freeze makes the finished bitmap read-only.
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            // Bounded, so a large photograph does not sit in memory at
                            // its full resolution for something this size to show.
                            image.DecodePixelWidth = 1200;
                            image.UriSource = new Uri(path);
                            image.EndInit();
                            image.Freeze();
                            shown = new Border { CornerRadius = new CornerRadius(Theme.Radius(12)), Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill } };
                        }
                        catch
                        {
                            shown = T("That picture could not be opened.", 12, soft: true);
                        }
                    }
                    // The hint and the error are both TextBlocks, so one check gives either of
                    // them wrapping and vertical centring.
                    if (shown is TextBlock words)
                    {
                        words.TextWrapping = TextWrapping.Wrap;
                        words.VerticalAlignment = VerticalAlignment.Center;
                    }
                    view.Content = shown;
                    break;
                }

            case "text":
                {
                    string text = Option("text");
                    // The font is 22% of the card's height, within 12 to 60; for example, H = 100
                    // gives 22. Set text is bold, and the hint is soft and not bold.
                    var label = T(text.Length > 0 ? text : "Right-click, choose Options… and type your text.", Math.Clamp(state.H * 0.22, 12, 60), soft: text.Length == 0, bold: text.Length > 0);
                    label.TextWrapping = TextWrapping.Wrap;
                    label.VerticalAlignment = VerticalAlignment.Center;
                    // Trimming is turned off so long text wraps in full instead of ending in an
                    // ellipsis.
                    label.TextTrimming = TextTrimming.None;
                    view.Content = label;
                    break;
                }

            case "music":
                {
                    // The cover, track and playing state are read once here, so the card shows
                    // them as they were at build time. The buttons call the model's methods
                    // directly.
                    var model = app.Model;
                    var dock = new DockPanel();

                    // The cover is a square sized from the card's height minus 30, within 40 to
                    // 200; for example, H = 130 gives 100.
                    var art = new Border
                    {
                        Width = Math.Clamp(state.H - 30, 40, 200),
                        Height = Math.Clamp(state.H - 30, 40, 200),
                        CornerRadius = new CornerRadius(Theme.Radius(10)),
                        Margin = new Thickness(0, 0, 12, 0),
                        Background = model.Artwork != null ? new ImageBrush(model.Artwork) { Stretch = Stretch.UniformToFill } : Theme.FaintBrush
                    };
                    DockPanel.SetDock(art, Dock.Left);
                    dock.Children.Add(art);

                    var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    var track = model.Track;
                    // With no track, the card shows a message and no playback buttons.
                    if (track != null)
                    {
                        info.Children.Add(T(track.Title, 14, bold: true));
                        info.Children.Add(T(track.Artist, 12, soft: true));
                        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-6, 4, 0, 0) };
                        buttons.Children.Add(Small("\uE892", "Previous", model.Previous));
                        // The Play/Pause glyph follows Playing at build time, while PlayPause
                        // itself decides what to do.
                        buttons.Children.Add(Small(model.Playing ? "\uE769" : "\uE768", model.Playing ? "Pause" : "Play", model.PlayPause));
                        buttons.Children.Add(Small("\uE893", "Next", model.Next));
                        info.Children.Add(buttons);
                    }
                    else
                    {
                        info.Children.Add(T("Nothing is playing", 13, bold: true));
                        info.Children.Add(T("Play something in a music app or your browser.", 11, soft: true));
                    }
                    dock.Children.Add(info);

                    view.Content = dock;
                    break;
                }

            case "artwork":
                {
                    FrameworkElement cover;
                    // The cover fills the card when there is artwork; otherwise a wrapping,
                    // centred hint takes its place.
                    if (app.Model.Artwork != null)
                        cover = new Border { CornerRadius = new CornerRadius(Theme.Radius(12)), Background = new ImageBrush(app.Model.Artwork) { Stretch = Stretch.UniformToFill } };
                    else
                        cover = T("The cover appears here while music plays.", 12, soft: true);
                    view.Content = cover;
                    if (cover is TextBlock words)
                    {
                        words.TextWrapping = TextWrapping.Wrap;
                        words.VerticalAlignment = VerticalAlignment.Center;
                    }
                    break;
                }

            // Any other kind shows a list of chosen readings, one line each.
            default:
                {
                    // "items" is a list of names, separated by commas.
                    List<string> order = (Option("items").Length > 0 ? Option("items") : "cpu, memory, battery, time")
                        .Split(',')
                        .Select(i => i.Trim().ToLowerInvariant())
                        .Where(i => i.Length > 0).ToList();
                    // order holds the "items" names trimmed and lower-cased with empty ones
                    // dropped, or "cpu, memory, battery, time" when the option is empty. "
                    // CPU,,Date " gives cpu and date. Only the first eight names get a line.
                    var panel = new StackPanel();
                    var lines = new List<(string Item, TextBlock Text)>();
                    foreach (string item in order.Take(8))
                    {
                        var text = T("", 13);
                        panel.Children.Add(text);
                        lines.Add((item, text));
                    }
                    // Every line refreshes on each Stats change, including the date and time
                    // lines, since this kind sets no Tick. A name not in the switch shows a line
                    // saying it cannot be shown.
                    Keep(() =>
                    {
                        foreach (var (item, text) in lines)
                            text.Text = item switch
                            {
                                "cpu" => $"Processor  {Math.Round(stats.Cpu * 100)} %",
                                "memory" => $"Memory  {Math.Round(stats.MemoryUsed * 100)} %",
                                "battery" => stats.HasBattery ? $"Battery  {Math.Round(stats.Battery * 100)} %" : "Battery  none",
                                "network" => $"Network  ↓ {Say.Speed(stats.Down)}  ↑ {Say.Speed(stats.Up)}",
                                "date" => DateTime.Today.ToString("D", System.Globalization.CultureInfo.CurrentCulture),
                                "time" => DateTime.Now.ToString("t", System.Globalization.CultureInfo.CurrentCulture),
                                _ => $"{item}: not something Encore can show"
                            };
                    });
                    view.Content = panel;
                    break;
                }
        }

        // The caller receives Content always, and Tick and Stop only for kinds that set them.
        return view;
    }
}
