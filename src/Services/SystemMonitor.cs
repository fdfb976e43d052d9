using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;

namespace DorlaLia.Services;

/// <summary>
/// Samples whole-machine CPU and RAM usage on a timer
/// </summary>
public class SystemMonitor
{
    private Timer? _timer;
    private long _previousIdle;
    private long _previousBusy;

    /// <summary>
    /// Raised from the timer thread after each successful sample
    /// </summary>
    public event EventHandler<SystemMetrics>? MetricsUpdated;

    /// <summary>
    /// Takes a sample every intervalMs until Stop
    /// </summary>
    public void Start(int intervalMs = 1000)
    {
        _timer = new Timer(_ => Sample(), null, 0, intervalMs);
    }

    /// <summary>
    /// Ends the sampling
    /// </summary>
    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>
    /// Whether this process runs elevated
    /// </summary>
    public static bool IsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// This process's working set in MB
    /// </summary>
    public static long GetProcessMemoryUsage()
    {
        using var process = Process.GetCurrentProcess();
        return process.WorkingSet64 / (1024 * 1024);
    }

    private void Sample()
    {
        try
        {
            if (!NativeAPI.GetSystemTimes(out var idle, out var kernel, out var user))
                return;

            var memory = new NativeAPI.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<NativeAPI.MEMORYSTATUSEX>() };
            if (!NativeAPI.GlobalMemoryStatusEx(ref memory))
                return;

            // Kernel time includes idle time, so busy = kernel + user - idle out of kernel + user.
            long busy = kernel + user - idle;
            long idleDelta = idle - _previousIdle;
            long busyDelta = busy - _previousBusy;
            _previousIdle = idle;
            _previousBusy = busy;

            long totalMB = (long)(memory.ullTotalPhys / (1024 * 1024));
            long usedMB = (long)((memory.ullTotalPhys - memory.ullAvailPhys) / (1024 * 1024));

            MetricsUpdated?.Invoke(this, new SystemMetrics
            {
                CpuUsage = busyDelta + idleDelta > 0 ? 100.0 * busyDelta / (busyDelta + idleDelta) : 0,
                RamUsedMB = usedMB,
                RamTotalMB = totalMB,
                RamUsagePercent = totalMB > 0 ? 100.0 * usedMB / totalMB : 0
            });
        }
        catch
        {
            // No metrics for a sample that fails
        }
    }
}

/// <summary>
/// One sample of machine usage
/// </summary>
public class SystemMetrics
{
    public double CpuUsage { get; set; }
    public long RamUsedMB { get; set; }
    public long RamTotalMB { get; set; }
    public double RamUsagePercent { get; set; }
}
