using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace DorlaLia.Services;

/// <summary>
/// Purges the Windows standby list, on demand or every IntervalSeconds
/// </summary>
public class StandbyListCleaner : IDisposable
{
    private const int SystemMemoryListInformation = 80;
    private const int MemoryPurgeStandbyList = 4;

    private CancellationTokenSource? _cancellation;

    public event EventHandler<string>? StatusChanged;
    /// <summary>
    /// Raised with the bytes freed after each successful purge
    /// </summary>
    public event EventHandler<long>? MemoryCleaned;

    /// <summary>
    /// Whether the auto-cleaner runs
    /// </summary>
    public bool IsRunning => _cancellation != null;

    /// <summary>
    /// Seconds between two cleanings of the auto-cleaner
    /// </summary>
    public int IntervalSeconds { get; set; } = 60;

    /// <summary>
    /// Purges the standby list once. The native calls run on a pool thread, the events on the
    /// caller's context. Needs SeProfileSingleProcessPrivilege (administrator).
    /// </summary>
    public async Task CleanStandbyListAsync()
    {
        try
        {
            var (status, bytesFreed) = await Task.Run(PurgeStandbyList);

            if (status == 0) // STATUS_SUCCESS
            {
                StatusChanged?.Invoke(this, $"Standby list cleaned: {bytesFreed / (1024 * 1024)} MB freed");
                MemoryCleaned?.Invoke(this, bytesFreed);
            }
            else
            {
                StatusChanged?.Invoke(this, $"Failed to clean standby list (Error code: 0x{status:X8}). Try running as administrator.");
            }
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, $"Error cleaning standby list: {ex.Message}");
        }
    }

    /// <summary>
    /// Starts the auto-cleaner: the list is cleaned every IntervalSeconds on the calling context
    /// until Stop
    /// </summary>
    public void Start()
    {
        _cancellation = new CancellationTokenSource();
        _ = RunAsync(_cancellation.Token);
    }

    /// <summary>
    /// Stops the auto-cleaner, also in the middle of a wait
    /// </summary>
    public void Stop()
    {
        _cancellation?.Cancel();
        _cancellation?.Dispose();
        _cancellation = null;
    }

    /// <summary>
    /// Stops the auto-cleaner and frees its cancellation source
    /// </summary>
    public void Dispose()
    {
        Stop();
    }

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            while (true)
            {
                await Task.Delay(TimeSpan.FromSeconds(IntervalSeconds), token);
                await CleanStandbyListAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped
        }
    }

    private static (int Status, long BytesFreed) PurgeStandbyList()
    {
        int status = QueryStandbyBytes(out var before);
        if (status != 0)
            return (status, 0);

        int command = MemoryPurgeStandbyList;
        status = NativeAPI.NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int));
        if (status != 0)
            return (status, 0);

        status = QueryStandbyBytes(out var after);
        return (status, before - after);
    }

    /// <summary>
    /// The standby list's size: its pages of every priority
    /// </summary>
    private static int QueryStandbyBytes(out long bytes)
    {
        int status = NativeAPI.NtQuerySystemInformation(SystemMemoryListInformation, out var info,
            Marshal.SizeOf<NativeAPI.SYSTEM_MEMORY_LIST_INFORMATION>(), out _);
        bytes = status == 0 ? info.PageCountByPriority.Sum(pages => (long)pages) * Environment.SystemPageSize : 0;
        return status;
    }
}
