using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace Encore;

/// <summary>
/// Readings of this PC, taken once a second while anything listens: processor, memory, network,
/// battery, graphics load (the "GPU Engine" counters) and temperature (WMI's thermal zones). A PC
/// that does not report the last two, or refuses them, leaves them null and is not asked again, and
/// the views say the PC does not report them.
/// </summary>
public sealed class Stats
{
    public static Stats Shared { get; } = new();

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly List<double> _history = [];
    private int _listeners;
    private (long idle, long busy) _cpu;
    private (long down, long up, DateTime at) _net;
    private readonly Dictionary<string, PerformanceCounter> _engines = [];
    // Kept, so WMI is connected once rather than every second.
    private readonly ManagementObjectSearcher _zones = new(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
    private bool _noGpu, _noTemperature;

    /// <summary>Raised on the UI thread after each reading.</summary>
    public event Action? Changed;

    /// <summary>0 to 1.</summary>
    public double Cpu { get; private set; }
    /// <summary>The last 60 readings of Cpu, oldest first.</summary>
    public IReadOnlyList<double> CpuHistory => _history;
    /// <summary>0 to 1.</summary>
    public double? Gpu { get; private set; }
    /// <summary>°C.</summary>
    public double? Temperature { get; private set; }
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
        Gpu = ReadGpu();
        Temperature = ReadTemperature();
        Changed?.Invoke();
    }

    /// <summary>The 3D engines' utilisation summed over every process that uses them.</summary>
    private double? ReadGpu()
    {
        if (_noGpu) return null;
        try
        {
            var names = new PerformanceCounterCategory("GPU Engine").GetInstanceNames().Where(name => name.Contains("engtype_3D")).ToHashSet();
            if (names.Count == 0) throw new InvalidOperationException("no 3D engine is reported");
            foreach (var gone in _engines.Keys.Except(names).ToList())
            {
                _engines[gone].Dispose();
                _engines.Remove(gone);
            }
            foreach (var name in names.Where(name => !_engines.ContainsKey(name)))
                _engines[name] = new PerformanceCounter("GPU Engine", "Utilization Percentage", name, true);
            double sum = 0;
            foreach (var (name, counter) in _engines.ToList())
            {
                // A process that ends between the listing and the reading takes its instance with it.
                try { sum += counter.NextValue(); }
                catch (InvalidOperationException) { counter.Dispose(); _engines.Remove(name); }
            }
            return Math.Clamp(sum / 100, 0, 1);
        }
        catch (Exception e)
        {
            Log.Write("stats gpu", e);
            _noGpu = true;
            return null;
        }
    }

    /// <summary>The warmest ACPI thermal zone; WMI gives tenths of a kelvin.</summary>
    private double? ReadTemperature()
    {
        if (_noTemperature) return null;
        try
        {
            using var zones = _zones.Get();
            var tenths = zones.Cast<ManagementBaseObject>().Select(zone => Convert.ToDouble(zone["CurrentTemperature"])).ToList();
            if (tenths.Count > 0) return tenths.Max() / 10 - 273.15;
        }
        catch (Exception e)
        {
            Log.Write("stats temperature", e);
        }
        _noTemperature = true;
        return null;
    }
}
