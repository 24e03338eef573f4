using System.IO;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace Encore;

/// <summary>
/// Readings of this PC, taken once a second while anything listens: processor, memory, network and
/// battery. Graphics load and temperature Windows gives only through extra packages, so they stay
/// null, and the views say the PC does not report them.
/// </summary>
public sealed class Stats
{
    public static Stats Shared { get; } = new();

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly List<double> _history = [];
    private int _listeners;
    private (long idle, long busy) _cpu;
    private (long down, long up, DateTime at) _net;

    /// <summary>Raised on the UI thread after each reading.</summary>
    public event Action? Changed;

    /// <summary>0 to 1.</summary>
    public double Cpu { get; private set; }
    /// <summary>The last 60 readings of Cpu, oldest first.</summary>
    public IReadOnlyList<double> CpuHistory => _history;
    public double? Gpu { get; }
    /// <summary>°C.</summary>
    public double? Temperature { get; }
    /// <summary>0 to 1.</summary>
    public double MemoryUsed { get; private set; }
    public ulong MemoryTotal { get; private set; }
    public ulong MemoryFree { get; private set; }
    public bool HasBattery { get; private set; }
    /// <summary>0 to 1.</summary>
    public double Battery { get; private set; }
    /// <summary>Plugged in.</summary>
    public bool Charging { get; private set; }
    public int? BatterySecondsLeft { get; private set; }
    /// <summary>Bytes a second over every network adapter that is up.</summary>
    public double Down { get; private set; }
    public double Up { get; private set; }

    private Stats() => _timer.Tick += (_, _) => Sample();

    /// <summary>Starts the readings; the action returned stops them. Counted, so they run while anyone listens.</summary>
    public Action Listen()
    {
        if (_listeners++ == 0)
        {
            Sample();
            _timer.Start();
        }
        var stopped = false;
        return () =>
        {
            // A second call of the same stop action does not count twice.
            if (stopped) return;
            stopped = true;
            if (--_listeners == 0) _timer.Stop();
        };
    }

    /// <summary>The fixed drives that are ready: letter ("C:"), size and free bytes.</summary>
    public static IEnumerable<(string letter, long size, long free)> Drives()
    {
        var drives = new List<(string, long, long)>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                    drives.Add((drive.Name.TrimEnd('\\'), drive.TotalSize, drive.AvailableFreeSpace));
            }
            catch { }   // a drive that goes away while it is read is left out
        }
        return drives;
    }

    private void Sample()
    {
        try
        {
            if (Native.SystemTimes(out var idle, out var kernel, out var user))
            {
                // Kernel time includes idle time. The first reading only sets the baseline.
                var busy = kernel + user - idle;
                var total = idle - _cpu.idle + busy - _cpu.busy;
                if (_cpu != default && total > 0)
                {
                    Cpu = Math.Clamp((double)(busy - _cpu.busy) / total, 0, 1);
                    _history.Add(Cpu);
                    if (_history.Count > 60) _history.RemoveAt(0);
                }
                _cpu = (idle, busy);
            }

            var (all, free, _) = Native.Memory();
            MemoryTotal = all;
            MemoryFree = free;
            MemoryUsed = all > 0 ? 1 - (double)free / all : 0;

            long down = 0, up = 0;
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up
                    || adapter.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
                var counts = adapter.GetIPStatistics();
                down += counts.BytesReceived;
                up += counts.BytesSent;
            }
            var now = DateTime.UtcNow;
            var seconds = (now - _net.at).TotalSeconds;
            // An adapter that went away makes the sum drop; that reads as 0, not as a negative speed.
            if (_net.at != default && seconds > 0)
            {
                Down = Math.Max(0, (down - _net.down) / seconds);
                Up = Math.Max(0, (up - _net.up) / seconds);
            }
            _net = (down, up, now);

            var power = Forms.SystemInformation.PowerStatus;
            HasBattery = !power.BatteryChargeStatus.HasFlag(Forms.BatteryChargeStatus.NoSystemBattery);
            Battery = Math.Clamp(power.BatteryLifePercent, 0, 1);
            Charging = power.PowerLineStatus == Forms.PowerLineStatus.Online;
            BatterySecondsLeft = power.BatteryLifeRemaining >= 0 ? power.BatteryLifeRemaining : null;
        }
        catch (Exception e)
        {
            Log.Write("stats", e);
        }
        Changed?.Invoke();
    }
}
