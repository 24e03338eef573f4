using Microsoft.Win32;
using WThreading = System.Windows.Threading;

namespace Encore;

/// <summary>
/// Keeps the licence record in the settings current and says whether Encore is locked: it stamps
/// the trial, activates, refreshes and frees keys with the licence server, renews the token before
/// it lapses and asks whether licences are on sale. Every change is saved and announced.
/// </summary>
public sealed partial class LicenceService(AppController app)
{
    private readonly AppController _app = app;
    private readonly LicenseClient _client = new(LicenseConfig.Server);
    private readonly string _device = LicenseRules.DeviceId(MachineId());
    private readonly WThreading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromHours(1) };

    /// <summary>Raised on the UI thread after each change of the record, the shop or Busy.</summary>
    public event Action? Changed;

    /// <summary>Worked out on every read, so a trial or token that runs out counts at once.</summary>
    public LicenseState State => LicenseRules.State(Record, _device, DateTime.UtcNow);

    /// <summary>Whether licences are on sale; null until the server has said.</summary>
    public bool? Selling { get; private set; }

    /// <summary>True while a key is sent to the licence server.</summary>
    public bool Busy { get; private set; }

    private LicenseRecord Record => _app.Settings.License;

    public void Start()
    {
        Touch(Record, DateTime.UtcNow);
        _app.Settings.Save();
        _timer.Tick += (_, _) => Check();
        _timer.Start();
        Check();
    }

    public Task<LicenseReply> Activate(string key, bool takeOver)
        => Ask(key, () => _client.Activate(key, _device, Environment.MachineName, takeOver));

    public Task<LicenseReply> Refresh()
        => Record.Key is { } key ? Ask(key, () => _client.Refresh(key, _device)) : Task.FromResult(new LicenseReply { Kind = ReplyKind.NotActive });

    public Task<LicenseReply> Deactivate()
        => Record.Key is { } key ? Ask(key, () => _client.Deactivate(key, _device)) : Task.FromResult(new LicenseReply { Kind = ReplyKind.NotActive });

    private async Task<LicenseReply> Ask(string key, Func<Task<LicenseReply>> request)
    {
        Busy = true;
        Changed?.Invoke();
        var reply = await request();   // LicenseClient turns every failure into a reply
        Busy = false;
        Take(Record, reply, key, DateTime.UtcNow);
        _app.Settings.Save();
        Changed?.Invoke();
        return reply;
    }

    /// <summary>At start and then hourly: the clock, the token, and whether the shop is open.</summary>
    private async void Check()
    {
        try
        {
            Touch(Record, DateTime.UtcNow);
            if (RefreshDue(Record, DateTime.UtcNow)) await Refresh();
            Selling = await _client.Selling();
            if (Selling is { } selling)
            {
                Record.ShopChecked = DateTime.UtcNow;
                // A closed shop keeps Encore open for three days from here (LicenseRules.State).
                if (!selling) Record.ShopClosedSeen = DateTime.UtcNow;
            }
            _app.Settings.Save();
            Changed?.Invoke();
        }
        catch (Exception e)
        {
            Log.Write("licence check", e);
        }
    }

    /// <summary>Windows' own id for this installation, which survives renaming the PC; the PC's name when it cannot be read.</summary>
    private static string MachineId()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string id && id.Length > 0) return id;
        }
        catch { }
        return Environment.MachineName;
    }
}
