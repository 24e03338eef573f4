using System.IO;

namespace Encore;

/// <summary>
/// What the user writes down and starts: notes, timers, the stopwatch and reminders, kept as
/// data.json in Settings.Folder.
/// </summary>
public sealed class UserData
{
    private static string FilePath => Path.Combine(Settings.Folder, "data.json");

    /// <summary>Widget id to the note's text.</summary>
    public Dictionary<string, string> Notes { get; set; } = [];
    /// <summary>Newest first, at most six.</summary>
    public List<TimerItem> Timers { get; set; } = [];
    public StopwatchState Stopwatch { get; set; } = new();
    public List<Reminder> Reminders { get; set; } = [];

    /// <summary>A missing or unreadable file gives empty data.</summary>
    public static UserData Load()
    {
        var d = Settings.Read<UserData>(FilePath);
        d.Notes ??= []; d.Timers ??= []; d.Stopwatch ??= new(); d.Reminders ??= [];
        return d;
    }

    public void Save() => Settings.Write(FilePath, this);

    /// <summary>The running timer that ends first.</summary>
    public TimerItem? NextTimer(DateTime now) =>
        Timers.Where(t => t.Running).MinBy(t => t.Left(now));

    /// <summary>
    /// What has to be announced at <paramref name="now"/>: timers that ran out and reminders that
    /// fell due. Each is marked handled as it is returned, so it is told once.
    /// </summary>
    public List<string> Due(DateTime now)
    {
        var due = new List<string>();
        foreach (var t in Timers.Where(t => t.Running && t.Left(now) <= 0))
        {
            t.Finish();
            due.Add(t.Name + " timer is up.");
        }
        foreach (var r in Reminders.Where(r => !r.Done && !r.Told && r.Due <= now))
        {
            r.Told = true;
            due.Add(r.Text);
        }
        return due;
    }
}

/// <summary>A countdown. While it runs it keeps its end time; paused, the seconds it had left.</summary>
public sealed class TimerItem
{
    public string Name { get; set; } = "";
    /// <summary>Seconds.</summary>
    public double Length { get; set; }
    public DateTime? Ends { get; set; }
    /// <summary>Seconds left while paused; 0 once it has run out.</summary>
    public double? PausedLeft { get; set; }

    public bool Running => Ends != null;

    public double Left(DateTime now) =>
        Ends is { } end ? Math.Max(0, (end - now).TotalSeconds) : PausedLeft ?? Length;

    public void Pause(DateTime now)
    {
        if (!Running) return;
        PausedLeft = Left(now);
        Ends = null;
    }

    /// <summary>Starts it, goes on from a pause, or starts a finished timer over.</summary>
    public void Resume(DateTime now)
    {
        if (Running) return;
        Ends = now.AddSeconds(PausedLeft is > 0 and var left ? left : Length);
        PausedLeft = null;
    }

    /// <summary>Stops it at zero, so it is told once and no longer counts as running.</summary>
    public void Finish()
    {
        Ends = null;
        PausedLeft = 0;
    }
}

/// <summary>The one stopwatch. Seconds are banked on each stop; laps are the time since the last lap.</summary>
public sealed class StopwatchState
{
    public DateTime? Started { get; set; }
    /// <summary>Seconds run before the current start.</summary>
    public double Banked { get; set; }
    public List<double> Laps { get; set; } = [];

    public bool Running => Started != null;

    public double Elapsed(DateTime now) => Banked + (Started is { } s ? (now - s).TotalSeconds : 0);

    public void Toggle(DateTime now)
    {
        if (Running) { Banked = Elapsed(now); Started = null; }
        else Started = now;
    }

    public void Lap(DateTime now)
    {
        if (Running) Laps.Add(Elapsed(now) - Laps.Sum());
    }

    public void Reset()
    {
        Started = null;
        Banked = 0;
        Laps.Clear();
    }
}

/// <summary>A line on the reminders list, with a time when it should be told.</summary>
public sealed class Reminder
{
    public string Text { get; set; } = "";
    public DateTime? Due { get; set; }
    /// <summary>Ticked off by the user.</summary>
    public bool Done { get; set; }
    /// <summary>Announced already; apart from Done, which is the user's tick.</summary>
    public bool Told { get; set; }
}
