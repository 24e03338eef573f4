/*
 * Follows one Windows media session, either the one playing or the one whose app id matches
 * Source, and exposes its track, interpolated playhead, artwork, colours and lyrics for the UI.
 * Start hooks two dispatcher timers to PollAsync, and session and manager events call Kick, which
 * queues a poll on the UI dispatcher. Each poll picks a session, rebinds its event handlers
 * through Listen, reads its media, timeline and playback state, and resets the base that Position
 * extrapolates from. Artwork loading is retried over several polls, and lyrics are fetched one
 * poll after a track appears, with the 800 ms timer pulling those polls forward. Changed fires at
 * most once per poll, and only when something visible changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace Encore;

public sealed class PlayerModel
{
    /// <summary>
    /// Regular poll every 3 seconds, running for as long as the model lives.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// One-shot follow-up poll; its tick handler stops it first, so it fires once per Start call in
    /// PollCoreAsync.
    /// </summary>
    private readonly DispatcherTimer _soon = new() { Interval = TimeSpan.FromMilliseconds(800) };
    private GlobalSystemMediaTransportControlsSessionManager? _manager;
    private GlobalSystemMediaTransportControlsSession? _session;
    private Dispatcher? _dispatcher;

    public event Action? Changed;

    public bool Running { get; private set; }
    public bool Playing { get; private set; }
    public TrackInfo? Track { get; private set; }
    public double Duration { get; private set; }                  // seconds, 0 when unknown
    public BitmapSource? Artwork { get; private set; }
    public BitmapSource? ArtworkBlur { get; private set; }
    public Color Color1 { get; private set; } = Color.FromRgb(92, 66, 122);
    public Color Color2 { get; private set; } = Color.FromRgb(46, 36, 71);
    public LyricsResult Lyrics { get; private set; } = LyricsResult.Idle;
    public string Source { get; set; } = "";                  // optional SourceAppUserModelId filter
    public string SourceApp { get; private set; } = "";       // the actual one right now

    // The session we subscribe to - kept apart from _session.
    private GlobalSystemMediaTransportControlsSession? _listening;
    /// <summary>
    /// App id of _listening, compared in Listen to skip rebinding; setting it to null forces a
    /// rebind on the next poll.
    /// </summary>
    private string? _listeningId;

    // Human name for a SourceAppUserModelId.
    public static string AppName(string id)
    {
        // Known apps are matched by substring first. Otherwise the id is cut at '!' and '_', a
        // trailing .exe is removed, and only the part after the last dot is kept and capitalised:
        // "Foo.Bar_x!App" gives "Bar". Null or empty input gives "".
        string low = (id ?? "").ToLowerInvariant();
        if (low.Contains("spotify")) return "Spotify";
        if (low.Contains("applemusic") || low.Contains("itunes")) return "Apple Music";
        if (low.Contains("chrome")) return "Chrome";
        if (low.Contains("msedge") || low.Contains("microsoftedge")) return "Edge";
        if (low.Contains("firefox")) return "Firefox";
        if (low.Contains("zunemusic") || low.Contains("mediaplayer")) return "Media Player";
        string name = (id ?? "").Split('!')[0].Split('_')[0];
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        int i = name.LastIndexOf('.');
        if (i >= 0 && i < name.Length - 1) name = name[(i + 1)..];
        return name.Length == 0 ? "" : char.ToUpperInvariant(name[0]) + name[1..];
    }
    /// <summary>
    /// All polls run on the UI dispatcher, so a plain flag is enough to stop them overlapping.
    /// </summary>
    private bool _polling;
    private double _basePosition;         // seconds, at the moment of last source sync
    private DateTime _baseAt = DateTime.UtcNow;  // UtcNow - no DST weirdness
    /// <summary>
    /// MinValue never equals a real position, so the first usable timeline always sets the playhead
    /// base.
    /// </summary>
    private TimeSpan _lastRawPosition = TimeSpan.MinValue;
    private DateTimeOffset _lastRawUpdate;
    // Polls left before the lyrics fetch starts; -1 when none is pending.
    private int _lyricsDelay = -1;
    private int _artworkRetries;
    /// <summary>
    /// Fingerprint of the last decoded artwork bytes; 0 until the first image is loaded.
    /// </summary>
    private long _artworkStamp;

    // Lyrics per track id. They are only ever applied when id still matches Track,
    // and cached, so a track seen twice isn't fetched twice.
    private readonly Dictionary<string, LyricsResult> _lyricsCache = new();

    private async Task<bool> LoadArtworkAsync(IRandomAccessStreamReference? reference)
    {
        if (reference == null) return false;
        try
        {
            using IRandomAccessStreamWithContentType stream = await reference.OpenReadAsync();
            await using Stream net = stream.AsStreamForRead();
            using MemoryStream ms = new();
            await net.CopyToAsync(ms);
            byte[] data = ms.ToArray();
            if (data.Length == 0) return false;
            // Cheap fingerprint from a sample of the bytes, so an unchanged artwork
            // isn't decoded again.
            long stamp = data.Length;
            // Samples every 97th byte, seeded with the length. A 1000-byte image mixes in bytes 0,
            // 97, ... 970, which is 11 samples.
            for (int i = 0; i < data.Length; i += 97) stamp = stamp * 31 + data[i];
            // Repeated bytes are skipped only while an image is shown. A new track clears Artwork,
            // so the same cover is decoded again and its colours come back.
            if (stamp == _artworkStamp && Artwork != null) return false;
            _artworkStamp = stamp;

            BitmapImage image = new();
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit, and Freeze lets the frozen image be
            // shared with other threads.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(data);
            image.EndInit();
            image.Freeze();
            if (image.PixelWidth == 0 || image.PixelHeight == 0) return false;

            // Downscale and read the pixels for the color extraction.
            FormatConvertedBitmap small = new(
                new TransformedBitmap(image, new ScaleTransform(24.0 / image.PixelWidth, 24.0 / image.PixelHeight)),
                PixelFormats.Bgra32, null, 0);
            int W = small.PixelWidth, H = small.PixelHeight;
            // Four bytes per pixel in Bgra32 order, with a stride of W*4, matching the CopyPixels
            // call.
            byte[] px = new byte[W * H * 4];
            small.CopyPixels(px, W * 4, 0);
            small.Freeze();

            // Only the first two palette entries are used, as Color1 and Color2.
            var colors = Palette.Vibrant(px);
            Color1 = Color.FromRgb(colors[0].R, colors[0].G, colors[0].B);
            Color2 = Color.FromRgb(colors[1].R, colors[1].G, colors[1].B);
            Artwork = image;
            // If blurring fails, the 24-pixel thumbnail takes its place, so ArtworkBlur is never
            // null after a successful load.
            ArtworkBlur = MakeBlurred(image) ?? small;
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("artwork", ex);
            return false;
        }
    }

    private static BitmapSource? MakeBlurred(BitmapSource image)
    {
        try
        {
            DrawingVisual v = new();
            using (DrawingContext cx = v.RenderOpen())
                cx.DrawImage(image, new Rect(-24, -24, 112, 112));
            v.Effect = new BlurEffect { Radius = 16, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Quality };
            RenderTargetBitmap target = new(64, 64, 96, 96, PixelFormats.Pbgra32);
            target.Render(v);
            target.Freeze();
            return target;
        }
        catch (Exception ex)
        {
            Log.Write("blur", ex);
            return null;
        }
    }

    private async Task LoadLyricsAsync(TrackInfo track, double duration)
    {
        LyricsResult result;
        try
        {
            // Task.Run keeps the fetch off the UI thread, and the await resumes on the caller's
            // dispatcher, so the fields below are set on the UI thread.
            result = await Task.Run(() => LyricsService.FetchAsync(track.Title, track.Artist,
                track.Album, duration));
        }
        catch (Exception ex)
        {
            Log.Write("lyrics", ex);
            result = LyricsResult.NotFound;
        }
        // Failures are cached as NotFound too, so a track whose fetch failed is not fetched again
        // while the model lives.
        _lyricsCache[track.Id] = result;
        // Not dropped if the track changed meanwhile: it stays cached for when it comes back.
        if (Track != null && Track.Id == track.Id)
        {
            Lyrics = result;
            Changed?.Invoke();
        }
    }

    // Real-time playhead, interpolated between polls
    public double Position
    {
        get
        {
            // While playing, time since the last sync is added. A base of 10 s set 2.5 s ago reads
            // 12.5; the result is clamped to Duration when Duration is known, and never goes below
            // 0.
            double p = Playing ? _basePosition + (DateTime.UtcNow - _baseAt).TotalSeconds : _basePosition;
            if (Duration > 0) p = Math.Min(p, Duration);
            return Math.Max(0, p);
        }
    }

    // Index of the current synced line.
    public int LineIndexAt(double time)
    {
        if (Lyrics.Kind != LyricsKind.Synced) return -1;
        // Last line with Time <= now (highlight a touch early so it feels snappy)
        int best = -1;
        foreach (LyricLine line in Lyrics.Lines)
        {
            // Expects lines in ascending Time order and stops at the first line past the time.
            // With lines at 0, 5 and 10 s, a time of 4.8 gives the 5 s line because of the 0.25 s
            // lead.
            if (!(line.Time <= time + 0.25)) break;
            best = line.Index;
        }
        return best;
    }

    public void Start()
    {
        // Session events may arrive on other threads, so keep the UI dispatcher for polling.
        _dispatcher = Dispatcher.CurrentDispatcher;
        _timer.Tick += async (_, _) => await PollAsync();
        _soon.Tick += async (_, _) => { _soon.Stop(); await PollAsync(); };
        _timer.Start();
        // Polls at once rather than waiting for the first 3-second tick.
        _ = PollAsync();
    }

    // Pull the next poll forward - used when a media session reports a change.
    public void Kick() => _dispatcher?.BeginInvoke(new Action(() => _ = PollAsync()));

    private void Listen(GlobalSystemMediaTransportControlsSession? session)
    {
        string? id = session?.SourceAppUserModelId;
        // Keeps the current subscription when the app id is unchanged; a null session always falls
        // through so the old handlers are removed.
        if (session != null && _listening != null && id == _listeningId) return;
        if (_listening != null)
        {
            try
            {
                _listening.MediaPropertiesChanged -= OnSessionChanged;
                _listening.PlaybackInfoChanged -= OnPlaybackChanged;
                _listening.TimelinePropertiesChanged -= OnTimelineChanged;
            }
            catch { }
        }
        _listening = session;
        _listeningId = id;
        if (session == null) return;
        try
        {
            session.MediaPropertiesChanged += OnSessionChanged;
            session.PlaybackInfoChanged += OnPlaybackChanged;
            session.TimelinePropertiesChanged += OnTimelineChanged;
        }
        catch (Exception ex)
        {
            Log.Write("media listen", ex);
        }
    }

    private void OnSessionChanged(GlobalSystemMediaTransportControlsSession s, MediaPropertiesChangedEventArgs e) => Kick();
    private void OnPlaybackChanged(GlobalSystemMediaTransportControlsSession s, PlaybackInfoChangedEventArgs e) => Kick();
    private void OnTimelineChanged(GlobalSystemMediaTransportControlsSession s, TimelinePropertiesChangedEventArgs e) => Kick();

    private async Task PollAsync()
    {
        // A poll that arrives while one is running is dropped, not queued. The next timer tick or
        // event picks up the change.
        if (_polling) return;
        _polling = true;
        try { await PollCoreAsync(); }
        catch (Exception ex) { Log.Write("poll", ex); }
        finally { _polling = false; }
    }

    private async Task PollCoreAsync()
    {
        if (_manager == null)
        {
            _manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            // The manager and its handlers are set up once, lazily, on the first poll.
            void HandleSessions(GlobalSystemMediaTransportControlsSessionManager _, SessionsChangedEventArgs __)
            {
                _listeningId = null;    // a new session may bring the same app id back
                Kick();
            }
            void HandleCurrent(GlobalSystemMediaTransportControlsSessionManager _, CurrentSessionChangedEventArgs __) => Kick();
            _manager.SessionsChanged += HandleSessions;
            _manager.CurrentSessionChanged += HandleCurrent;
        }

        _session = null;
        var sessions = _manager.GetSessions();
        // With a filter, the first session whose id contains Source, ignoring case, is chosen. If
        // none matches, there is no fallback and the model shows nothing.
        if (Source.Length > 0)
        {
            foreach (var s in sessions)
                if ((s.SourceAppUserModelId ?? "").Contains(Source, StringComparison.OrdinalIgnoreCase)) { _session = s; break; }
        }
        else
        {
            // The playing one first, then whatever the manager calls current.
            foreach (var s in sessions)
            {
                var pi = s.GetPlaybackInfo();
                if (pi != null && pi.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing)
                { _session = s; break; }
            }
            _session ??= _manager.GetCurrentSession();
        }

        Listen(_session);
        SourceApp = _session == null ? "" : AppName(_session.SourceAppUserModelId ?? "");
        if (_session == null)
        {
            // Clears state and raises Changed only on the first poll without a session, not on
            // every poll after.
            if (Running || Track != null)
            {
                Running = false; Playing = false; Track = null; Duration = 0;
                Artwork = null; ArtworkBlur = null; Lyrics = LyricsResult.Idle;
                Changed?.Invoke();
            }
            return;
        }

        var props = await _session.TryGetMediaPropertiesAsync();
        var timeline = _session.GetTimelineProperties();
        var playback = _session.GetPlaybackInfo();

        bool changed = false;
        if (!Running) { Running = true; changed = true; }

        string title = props?.Title ?? "";
        string artist = props?.Artist ?? "";
        string album = props?.AlbumTitle ?? "";
        bool isPlaying = playback != null
            && playback.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;

        // A session with no title counts as having no track, but Running stays true.
        if (title.Length == 0)
        {
            if (Track != null || Playing) { Track = null; Playing = false; Duration = 0; Artwork = null; ArtworkBlur = null; Lyrics = LyricsResult.Idle; changed = true; }
            if (changed) Changed?.Invoke();
            return;
        }

        // The unit separator keeps fields apart, so different title, artist and album splits
        // cannot produce the same id.
        string id = title + "\u001F" + artist + "\u001F" + album;
        bool isNewTrack = Track == null || Track.Id != id;

        // Capture current playhead before we touch position fields
        double nowPos = Position;
        DateTime nowUtc = DateTime.UtcNow;

        // A timeline of 1 second or less is treated as unusable.
        if (timeline != null
            && (timeline.EndTime - timeline.StartTime).TotalSeconds > 1)
        {
            // Timeline is usable: lets us interpolate locally between polls.
            double d = (timeline.EndTime - timeline.StartTime).TotalSeconds;
            // Differences of 0.5 s or less are ignored, so small jitter in the reported length
            // does not raise Changed.
            if (Math.Abs(d - Duration) > 0.5) { Duration = d; changed = true; }

            // The base is reset only when the source reports something new. Otherwise local
            // interpolation continues, so a stale report does not pull the playhead back on every
            // poll.
            if (timeline.Position != _lastRawPosition
                || timeline.LastUpdatedTime != _lastRawUpdate
                || isNewTrack)
            {
                _lastRawPosition = timeline.Position;
                _lastRawUpdate = timeline.LastUpdatedTime;
                double raw = (timeline.Position - timeline.StartTime).TotalSeconds;
                double sinceUpdate = (DateTimeOffset.UtcNow - timeline.LastUpdatedTime).TotalSeconds;
                // While playing, time since the source's own update is added. A 30 s position
                // reported 4 s ago becomes 34 s. Timestamps from before 2000, in the future, or
                // over 6 hours old are not used.
                if (isPlaying
                    && timeline.LastUpdatedTime.Year > 2000
                    && sinceUpdate > 0
                    && sinceUpdate < 6 * 3600)   // sanity: ignore garbage far in the past/future
                    raw += sinceUpdate;
                _basePosition = raw;
                _baseAt = nowUtc;
            }
            else if (isPlaying != Playing)
            {
                // Playback state changed with no new timeline data, so the playhead is held at its
                // current place.
                _basePosition = nowPos; _baseAt = nowUtc;
            }
        }
        else
        {
            // Some apps don't report a usable timeline.
            // Fall back to free-running: hold the last known position while paused,
            // and restart cleanly on a new track.
            if (Duration != 0) { Duration = 0; changed = true; }
            // With no timeline, a new track starts from 0 and the playhead runs freely.
            if (isNewTrack) { _basePosition = 0; _baseAt = nowUtc; }
            else if (isPlaying != Playing) { _basePosition = nowPos; _baseAt = nowUtc; }
        }

        if (isPlaying != Playing) { Playing = isPlaying; changed = true; }

        if (isNewTrack)
        {
            Track = new TrackInfo { Id = id, Title = title, Artist = artist, Album = album };
            // The last track's artwork and colours go, so a track with no artwork of its own shows none.
            Artwork = null; ArtworkBlur = null;
            Color1 = Color.FromRgb(92, 66, 122); Color2 = Color.FromRgb(46, 36, 71);
            changed = true;
            // Artwork gets up to five polls, since some apps publish the thumbnail after the
            // title.
            _artworkRetries = 5;            // a few polls of trying
            // Lyrics wait one poll before they are fetched, unless already cached.
            _lyricsDelay = 1;
            if (_lyricsCache.TryGetValue(id, out LyricsResult cached))
            {
                Lyrics = cached;
                _lyricsDelay = -1;
            }
            else Lyrics = LyricsResult.Loading;
        }

        if (_artworkRetries > 0)
        {
            _artworkRetries--;
            if (await LoadArtworkAsync(props?.Thumbnail)) changed = true;
        }

        if (_lyricsDelay == 0)
        {
            _lyricsDelay = -1;
            // Track is non-null here, because the title is non-empty and Track was set on this or
            // an earlier poll.
            _ = LoadLyricsAsync(Track!, Duration);
        }
        else if (_lyricsDelay > 0) _lyricsDelay--;
        if (_artworkRetries > 0 || _lyricsDelay >= 0)
        {
            // Stopping first restarts the full 800 ms interval instead of keeping a partly elapsed
            // one.
            _soon.Stop();
            _soon.Start();
        }

        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// async void is used, so every failure is caught and logged here. A poll follows at once so
    /// Playing updates without waiting for a session event.
    /// </summary>
    public async void PlayPause()
    {
        try
        {
            if (_session != null) await _session.TryTogglePlayPauseAsync();
            await PollAsync();
        }
        catch (Exception ex) { Log.Write("playpause", ex); }
    }

    public async void Next()
    {
        // Unlike PlayPause, no poll follows. The session's change events trigger one through Kick.
        try { if (_session != null) await _session.TrySkipNextAsync(); }
        catch (Exception ex) { Log.Write("next", ex); }
    }

    public async void Previous()
    {
        try { if (_session != null) await _session.TrySkipPreviousAsync(); }
        catch (Exception ex) { Log.Write("previous", ex); }
    }

    public async void Seek(double seconds)
    {
        try
        {
            if (_session == null) return;
            seconds = Math.Max(0, seconds);
            // Seconds become 100 ns ticks, so 12.5 s is 125,000,000. The local playhead moves only
            // if the session accepts the seek.
            if (await _session.TryChangePlaybackPositionAsync((long)(seconds * TimeSpan.TicksPerSecond)))
            {
                _basePosition = seconds;
                _baseAt = DateTime.UtcNow;
                Changed?.Invoke();
            }
        }
        catch (Exception ex) { Log.Write("seek", ex); }
    }

    // Launch the official Spotify app via its URI scheme
    public static void OpenSpotify()
    {
        // UseShellExecute passes the URI to whatever handler is registered for that scheme. A
        // failure, such as no handler, is only logged.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("spotify:") { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("open spotify", ex); }
    }
}
