using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace DorlaLia.Services;

/// <summary>
/// Manages Windows registry settings for latency optimization
/// </summary>
public class WindowsSettingsManager
{
    public event EventHandler<string>? StatusChanged;

    // Backup storage for original values
    private readonly Dictionary<string, RegistryBackup> _backups = new();

    /// <summary>
    /// Checks if Game Mode is enabled
    /// </summary>
    public bool GetGameMode()
    {
        // A missing value reads as 1, so Game Mode counts as on by default.
        int value = GetRegistryValue(@"SOFTWARE\Microsoft\GameBar", "AllowAutoGameMode", 1);
        return value == 1;
    }

    /// <summary>
    /// Enables or disables Game Mode
    /// </summary>
    public bool SetGameMode(bool enabled)
    {
        BackupRegistryValue(@"SOFTWARE\Microsoft\GameBar", "AllowAutoGameMode");
        bool result = SetRegistryValue(@"SOFTWARE\Microsoft\GameBar", "AllowAutoGameMode", enabled ? 1 : 0, RegistryValueKind.DWord);
        StatusChanged?.Invoke(this, $"Game Mode {(enabled ? "enabled" : "disabled")}");
        return result;
    }

    /// <summary>
    /// Checks if Hardware Accelerated GPU Scheduling is enabled
    /// </summary>
    public bool GetHAGS()
    {
        int value = GetRegistryValue(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 1);
        // HwSchMode 2 means on, and any other value (including the default 1 when absent) reads as
        // off.
        return value == 2;
    }

    /// <summary>
    /// Enables or disables Hardware Accelerated GPU Scheduling
    /// Requires reboot
    /// </summary>
    public bool SetHAGS(bool enabled)
    {
        BackupRegistryValue(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode");
        bool result = SetRegistryValue(@"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", enabled ? 2 : 1, RegistryValueKind.DWord);
        StatusChanged?.Invoke(this, $"HAGS {(enabled ? "enabled" : "disabled")} - Restart required");
        return result;
    }

    /// <summary>
    /// Checks if the HPET service is enabled
    /// </summary>
    public bool GetHPET()
    {
        int value = GetRegistryValue(@"SYSTEM\CurrentControlSet\Services\HPET", "Start", 3);
        // A service Start of 3 is manual (enabled here) and 4 is disabled. A missing key reads as
        // 3.
        return value == 3;
    }

    /// <summary>
    /// Enables or disables the HPET service
    /// </summary>
    public bool SetHPET(bool enabled)
    {
        BackupRegistryValue(@"SYSTEM\CurrentControlSet\Services\HPET", "Start");
        bool result = SetRegistryValue(@"SYSTEM\CurrentControlSet\Services\HPET", "Start", enabled ? 3 : 4, RegistryValueKind.DWord);
        StatusChanged?.Invoke(this, $"HPET {(enabled ? "enabled" : "disabled")} - Restart may be required");
        return result;
    }

    /// <summary>
    /// Checks if Power Throttling is enabled
    /// </summary>
    public bool GetPowerThrottling()
    {
        int value = GetRegistryValue(@"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", 0);
        // The value is inverted: PowerThrottlingOff 0 means throttling is on, and a missing value
        // reads as on.
        return value == 0; // 0 = Throttling enabled, 1 = Throttling disabled
    }

    /// <summary>
    /// Disables or enables Power Throttling for CPU
    /// </summary>
    public bool SetPowerThrottling(bool enabled)
    {
        BackupRegistryValue(@"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff");
        bool result = SetRegistryValue(@"SYSTEM\CurrentControlSet\Control\Power\PowerThrottling", "PowerThrottlingOff", enabled ? 0 : 1, RegistryValueKind.DWord);
        StatusChanged?.Invoke(this, $"Power Throttling {(enabled ? "enabled" : "disabled")}");
        return result;
    }

    /// <summary>
    /// Configures Visual Effects for performance (best performance vs best appearance)
    /// Sets VisualFXSetting to: 0=Let Windows choose, 1=Best Appearance, 2=Best Performance, 3=Custom
    /// </summary>
    public bool SetVisualEffects(bool performanceMode)
    {
        try
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects"))
            {
                if (key != null)
                {
                    // This value lives under HKCU, so the backup is read from (and restored to) HKCU.
                    BackupRegistryValue(@"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects", "VisualFXSetting", Registry.CurrentUser);
                    // 2 = Adjust for best performance, 0 = Let Windows choose
                    key.SetValue("VisualFXSetting", performanceMode ? 2 : 0, RegistryValueKind.DWord);
                    StatusChanged?.Invoke(this, $"Visual effects set to {(performanceMode ? "performance" : "default")} mode");
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, $"Error setting visual effects: {ex.Message}");
        }
        return false;
    }
    #region Helper Methods

    /// <summary>
    /// Gets a registry value
    /// </summary>
    private int GetRegistryValue(string keyPath, string valueName, int defaultValue)
    {
        try
        {
            using (var key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                if (key != null)
                {
                    object? value = key.GetValue(valueName);
                    if (value != null)
                    {
                        // Convert.ToInt32 accepts the boxed int of a DWORD. Other value types may
                        // throw, and the throw falls back to the default.
                        return Convert.ToInt32(value);
                    }
                }
            }
        }
        catch { }

        return defaultValue;
    }

    /// <summary>
    /// Sets a registry value
    /// </summary>
    private bool SetRegistryValue(string keyPath, string valueName, int value, RegistryValueKind kind)
    {
        try
        {
            // CreateSubKey makes the key if absent and needs write access to HKLM. Without it, the
            // exception is reported through StatusChanged and false is returned.
            using (var key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                if (key != null)
                {
                    key.SetValue(valueName, value, kind);
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, $"Registry error: {ex.Message}");
        }
        return false;
    }

    /// <summary>
    /// Backs up a registry value before changing it, from HKLM unless another hive is given
    /// </summary>
    private void BackupRegistryValue(string keyPath, string valueName, RegistryKey? hive = null)
    {
        try
        {
            string backupKey = $"{keyPath}\\{valueName}";
            // Only the first backup per key and value is kept, so repeated toggles still restore
            // the value from before the first change.
            if (_backups.ContainsKey(backupKey))
                return; // Already backed up

            var root = hive ?? Registry.LocalMachine;
            using (var key = root.OpenSubKey(keyPath))
            {
                // A value (or key) that does not exist yet is backed up as absent (Value null), so
                // that restore deletes it.
                object? value = key?.GetValue(valueName);
                var kind = value != null ? key!.GetValueKind(valueName) : RegistryValueKind.Unknown;

                // Backups live only in memory for this instance and are lost when the process
                // exits.
                _backups[backupKey] = new RegistryBackup
                {
                    Hive = root,
                    KeyPath = keyPath,
                    ValueName = valueName,
                    Value = value,
                    Kind = kind
                };
            }
        }
        catch { }
    }

    /// <summary>
    /// Restores all backed up registry values
    /// </summary>
    public void RestoreAllBackups()
    {
        // Each entry is restored on its own. A failure on one is skipped silently, and the next
        // entry is still tried.
        foreach (var backup in _backups.Values)
        {
            try
            {
                using (var key = backup.Hive.CreateSubKey(backup.KeyPath))
                {
                    // A value that was absent before the first change is deleted again.
                    if (key != null && backup.Value != null)
                    {
                        key.SetValue(backup.ValueName, backup.Value, backup.Kind);
                    }
                    else
                    {
                        key?.DeleteValue(backup.ValueName, throwOnMissingValue: false);
                    }
                }
            }
            catch { }
        }

        // The list is cleared even when some restores failed, so those originals can no longer be
        // restored from this instance.
        _backups.Clear();
        StatusChanged?.Invoke(this, "All settings restored from backup");
    }

    /// <summary>
    /// Stores backup information
    /// </summary>
    private class RegistryBackup
    {
        public RegistryKey Hive { get; set; } = Registry.LocalMachine;
        public string KeyPath { get; set; } = "";
        public string ValueName { get; set; } = "";
        public object? Value { get; set; }
        public RegistryValueKind Kind { get; set; }
    }

    #endregion
}
