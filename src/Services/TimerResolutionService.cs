using System;

namespace DorlaLia.Services;

/// <summary>
/// Service to force 0.5 ms timer resolution for reduced input latency
/// </summary>
public class TimerResolutionService
{
    private bool _isSet;
    /// <summary>
    /// Stored in 100-nanosecond units as returned by the native call, not in milliseconds. For
    /// example, 5000 means 0.5 ms.
    /// </summary>
    private uint _currentResolution;

    public event EventHandler<string>? StatusChanged;

    /// <summary>
    /// Check if 0.5ms timer is enabled
    /// </summary>
    public bool IsSet => _isSet;

    /// <summary>
    /// Get current timer resolution in ms
    /// </summary>
    public double CurrentResolutionMs => _currentResolution / 10000.0;

    /// <summary>
    /// Sets the timer resolution to the specified value in milliseconds
    /// Default is 0.5ms for lowest latency
    /// </summary>
    public bool SetTimerResolution(double targetMs = 0.5)
    {
        try
        {
            // Convert ms to 100-nanosecond intervals (1ms = 10,000 100ns intervals)
            uint targetResolution = (uint)(targetMs * 10000);
            
            // Clamp to valid range (5000-156000 = 0.5ms to 15.6ms)
            if (targetResolution < 5000) targetResolution = 5000;     // Min 0.5ms
            // Clamping happens after the unit conversion. For example, 0.1 ms gives 1000, which is
            // raised to 5000 (0.5 ms), and 20 ms gives 200000, which is lowered to 156000.
            if (targetResolution > 156000) targetResolution = 156000; // Max 15.6ms

            StatusChanged?.Invoke(this, $"Attempting to set timer resolution to {targetMs:F2} ms...");

            uint actualResolution;
            // The granted resolution can differ from the requested one, so the actual value is the
            // one stored and reported.
            int result = NativeAPI.NtSetTimerResolution(targetResolution, true, out actualResolution);

            // Any nonzero NTSTATUS is treated as failure, and state is left unchanged.
            if (result == 0) // STATUS_SUCCESS
            {
                _isSet = true;
                _currentResolution = actualResolution;
                double actualMs = actualResolution / 10000.0;
                StatusChanged?.Invoke(this, $"Timer resolution set successfully to {actualMs:F2} ms (requested: {targetMs:F2} ms)");
                return true;
            }
            else
            {
                StatusChanged?.Invoke(this, $"Failed to set timer resolution (Error code: 0x{result:X8}). Try running as administrator.");
                return false;
            }
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, $"Error setting timer resolution: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Resets the timer resolution to default (15.6ms on most systems)
    /// </summary>
    public bool ResetTimerResolution()
    {
        try
        {
            // Only undoes a request made by this instance. If nothing was set here, it reports
            // success without calling the native API.
            if (!_isSet)
            {
                StatusChanged?.Invoke(this, "Timer resolution already at default");
                return true;
            }

            // Maximum interval = minimum resolution (coarsest)
            uint maxResolution = 156000; // 15.6ms in 100ns intervals
            uint actualResolution;

            // Passing false withdraws this process's request. The value passed is ignored in that
            // case, and the system keeps the finest resolution still requested by other processes.
            int result = NativeAPI.NtSetTimerResolution(maxResolution, false, out actualResolution);

            if (result == 0) // STATUS_SUCCESS
            {
                _isSet = false;
                _currentResolution = actualResolution;
                StatusChanged?.Invoke(this, $"Timer resolution reset to default ({actualResolution / 10000.0:F2} ms)");
                return true;
            }
            else
            {
                StatusChanged?.Invoke(this, $"Failed to reset timer resolution (Error: 0x{result:X8})");
                return false;
            }
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, $"Error resetting timer resolution: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Gets current timer resolution information. The native minimum resolution is the coarsest,
    /// so it is the largest interval in ms
    /// </summary>
    public (double MaximumMs, double MinimumMs, double CurrentMs) GetTimerInfo()
    {
        try
        {
            uint minimum, maximum, current;
            // The status code is not checked. If the call fails, the out values are whatever the
            // native side left, and only an exception yields (0, 0, 0).
            NativeAPI.NtQueryTimerResolution(out minimum, out maximum, out current);

            // Convert from 100ns intervals to ms
            return (minimum / 10000.0, maximum / 10000.0, current / 10000.0);
        }
        catch
        {
            return (0, 0, 0);
        }
    }
}
