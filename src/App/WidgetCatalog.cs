namespace Encore;

/// <summary>One kind of widget as the catalogue offers it, with its starting size.</summary>
public sealed record WidgetInfo(string Kind, string Title, string Category, string About, double W, double H);

/// <summary>Every kind of widget WidgetViews can build, grouped for the menus and the hub.</summary>
public static class WidgetCatalog
{
    public static readonly IReadOnlyList<string> Categories = ["This PC", "Time", "Things to Do", "Music", "Your Own"];

    public static readonly IReadOnlyList<WidgetInfo> All =
    [
        new("cpu", "Processor", "This PC", "How busy the processor is, with the last minute drawn.", 220, 150),
        new("gpu", "Graphics", "This PC", "How busy the graphics card is.", 200, 130),
        new("memory", "Memory", "This PC", "How much memory is in use.", 200, 130),
        new("battery", "Battery", "This PC", "Charge, and the time left.", 200, 130),
        new("storage", "Storage", "This PC", "Free space on each drive.", 240, 150),
        new("network", "Network", "This PC", "Download and upload speed.", 200, 130),
        new("temperature", "Temperature", "This PC", "How warm the PC is, where it reports it.", 200, 130),
        new("system", "PC Activity", "This PC", "Processor, memory and storage at a glance.", 240, 170),
        new("readings", "Readings", "This PC", "A list of the readings you choose, one a line.", 240, 150),
        new("clock", "Clock", "Time", "The time, here or in another time zone.", 240, 120),
        new("date", "Date", "Time", "Today's day and date.", 200, 140),
        new("calendar", "Calendar", "Time", "This month, with today marked.", 260, 250),
        new("weather", "Weather", "Time", "Now and the days ahead, for a city you choose.", 260, 200),
        new("timer", "Timer", "Things to Do", "Start a timer, or watch the one running.", 220, 140),
        new("stopwatch", "Stopwatch", "Things to Do", "Start, stop and lap.", 220, 140),
        new("reminders", "Reminders", "Things to Do", "A short list, with a time when you want one.", 260, 260),
        new("notes", "Notes", "Things to Do", "A note that stays on the desktop.", 260, 220),
        new("music", "Now Playing", "Music", "What is playing, with the controls.", 320, 130),
        new("artwork", "Cover", "Music", "The cover of what is playing.", 200, 200),
        new("shortcuts", "Shortcuts", "Your Own", "Programs, folders and files you open often.", 260, 110),
        new("picture", "Picture", "Your Own", "A picture you choose.", 260, 200),
        new("text", "Text", "Your Own", "A few words of your own.", 260, 100),
    ];

    /// <summary>The entry for a kind, or null when the kind is unknown.</summary>
    public static WidgetInfo? Find(string? kind) => All.FirstOrDefault(i => i.Kind == kind);
}
