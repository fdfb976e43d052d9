/*
 * Main window of the tool. The constructor creates each service once and subscribes to their
 * status and metric events, so service messages end up in text blocks on this window. Two update
 * paths run side by side: the SystemMonitor pushes CPU and RAM figures through an event that is
 * marshalled with Dispatcher.Invoke, and a DispatcherTimer on the UI thread refreshes process
 * memory every second and GPU details on some ticks. Button, slider and toggle handlers pass the
 * user's values to the services and show the outcome. OnClosing stops the background work and
 * undoes an active timer resolution.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DorlaLia.Services;

namespace DorlaLia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Each service is created once in the constructor and lives as long as the window; OnClosing
    /// stops the ones that run in the background.
    /// </summary>
    private readonly StandbyListCleaner _standbyListCleaner;
    private readonly TimerResolutionService _timerResolutionService;
    private readonly TempFileCleaner _tempFileCleaner;
    private readonly WindowsSettingsManager _settingsManager;
    private readonly GPUManager _gpuManager;
    private readonly SystemMonitor _systemMonitor;
    private readonly AutoUpdateService _autoUpdateService;
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so its handler can write to controls
    /// directly without Dispatcher.Invoke.
    /// </summary>
    private readonly DispatcherTimer _uiUpdateTimer;

    /// <summary>
    /// InitializeComponent must run first so the named controls exist before any handler or load
    /// step touches them; events are subscribed before the monitor starts, so its first metrics are
    /// not missed.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        _standbyListCleaner = new StandbyListCleaner();
        _timerResolutionService = new TimerResolutionService();
        _tempFileCleaner = new TempFileCleaner();
        _settingsManager = new WindowsSettingsManager();
        _gpuManager = new GPUManager();
        _systemMonitor = new SystemMonitor();
        _autoUpdateService = new AutoUpdateService();

        // Wire up events
        _standbyListCleaner.StatusChanged += (s, msg) => UpdateStatus(msg);
        // The byte count is shown through FormatBytes, so 1572864 is displayed as "1.5 MB".
        _standbyListCleaner.MemoryCleaned += (s, bytes) => 
            StandbyStatusText.Text = $"Last cleaned: {FormatBytes(bytes)}";
        
        _timerResolutionService.StatusChanged += (s, msg) => UpdateStatus(msg);
        // Temp cleaner messages go to the cleaner's own status line rather than the shared status
        // bar.
        _tempFileCleaner.StatusChanged += (s, msg) => Dispatcher.Invoke(() => CleanerStatusText.Text = msg);
        _settingsManager.StatusChanged += (s, msg) => UpdateStatus(msg);
        _gpuManager.StatusChanged += (s, msg) => UpdateStatus(msg);
        _systemMonitor.MetricsUpdated += SystemMonitor_MetricsUpdated;
        _autoUpdateService.StatusChanged += (s, msg) => UpdateStatus(msg);

        // UI update timer for GPU info
        _uiUpdateTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _uiUpdateTimer.Tick += UiUpdateTimer_Tick;
        _uiUpdateTimer.Start();

        // Initialize
        CheckAdminStatus();
        LoadCurrentSettings();
        _systemMonitor.Start(intervalMs: 1000);
        // Fills the GPU line right away instead of waiting for the timer to reach a second
        // divisible by five.
        UpdateGpuInfo();
        
        // Check for updates silently on startup
        CheckForUpdatesAsync();
    }

    /// <summary>
    /// Privileges are only requested when the process is elevated. Any failure is swallowed, so the
    /// label still turns green.
    /// </summary>
    private void CheckAdminStatus()
    {
        if (SystemMonitor.IsAdministrator())
        {
            // Auto-enable privileges
            try
            {
                // All three calls share one try block, so an exception from an earlier call skips
                // the later ones.
                NativeAPI.EnablePrivilege("SeIncreaseQuotaPrivilege");
                NativeAPI.EnablePrivilege("SeDebugPrivilege");
                NativeAPI.EnablePrivilege("SeProfileSingleProcessPrivilege");
            }
            catch { }
                
            AdminStatusText.Text = "✓ Running with administrator privileges";
            AdminStatusText.Foreground = Brushes.Green;
        }
        else
        {
            AdminStatusText.Text = "⚠ Not running as administrator - some features may not work";
            AdminStatusText.Foreground = Brushes.Orange;
        }
    }

    /// <summary>
    /// Runs from the constructor before the toggles are loaded, so the IsLoaded guards in the
    /// Toggled handlers stop these assignments from writing the values straight back. A single try
    /// block means one failing read leaves every later control at its previous value.
    /// </summary>
    private void LoadCurrentSettings()
    {
        try
        {
            GameModeToggle.IsOn = _settingsManager.GetGameMode();
            HagsToggle.IsOn = _settingsManager.GetHAGS();
            HpetToggle.IsOn = _settingsManager.GetHPET();
            PowerThrottlingToggle.IsOn = _settingsManager.GetPowerThrottling();

            // The tuple is deconstructed as max, min, current, and the text prints min before max.
            var (maxRes, minRes, currentRes) = _timerResolutionService.GetTimerInfo();
            TimerResolutionStatusText.Text = $"Current: {currentRes:F2} ms (Range: {minRes:F2} - {maxRes:F2} ms)";
        }
        catch (Exception ex)
        {
            UpdateStatus($"Error loading settings: {ex.Message}");
        }
    }

    /// <summary>
    /// A null result from GetGPUInfo is treated as "no NVIDIA data" and replaces the whole line
    /// with a fixed message.
    /// </summary>
    private void UpdateGpuInfo()
    {
        var gpuInfo = _gpuManager.GetGPUInfo();
        if (gpuInfo != null)
        {
            GpuInfoText.Text = $"{gpuInfo.Name} - {gpuInfo.Temperature}°C | GPU: {gpuInfo.GpuUtilization}% | " +
                              $"Memory: {gpuInfo.MemoryUtilization}% | {gpuInfo.CoreClock} MHz / {gpuInfo.MemoryClock} MHz";
        }
        else
        {
            GpuInfoText.Text = "NVIDIA GPU not detected or nvidia-smi not available";
        }
    }

    /// <summary>
    /// Reads process memory on every tick, about once per second.
    /// </summary>
    private void UiUpdateTimer_Tick(object? sender, EventArgs e)
    {
        // Update process memory usage (every second)
        var appMemoryMB = SystemMonitor.GetProcessMemoryUsage();
        AppUsageText.Text = $"{appMemoryMB} MB";

        // GPU info updates less frequently (every 5 seconds)
        if (DateTime.Now.Second % 5 == 0)
        {
            UpdateGpuInfo();
        }
    }

    /// <summary>
    /// Invoke runs the updates on the UI thread whichever thread raised the event, and blocks the
    /// raising thread until they finish.
    /// </summary>
    private void SystemMonitor_MetricsUpdated(object? sender, SystemMetrics metrics)
    {
        Dispatcher.Invoke(() =>
        {
            CpuUsageText.Text = $"{metrics.CpuUsage:F1}%";
            // The N0 format adds thousands separators with no decimals, so 16384 is shown as
            // "16,384".
            RamUsageText.Text = $"{metrics.RamUsedMB:N0} MB / {metrics.RamTotalMB:N0} MB ({metrics.RamUsagePercent:F1}%)";
        });
    }

    // Event Handlers
    private async void CleanTempButton_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled for the whole await so cleanups cannot overlap; the finally
        // block re-enables it even after an exception.
        CleanTempButton.IsEnabled = false;
        CleanerStatusText.Text = "Cleaning...";
        UpdateStatus("Starting temp file cleanup...");

        try
        {
            var result = await _tempFileCleaner.CleanAllTempFilesAsync();
            
            // A run that deletes nothing is reported as "No temp files found", whatever the byte
            // count.
            if (result.TotalFilesDeleted > 0)
            {
                CleanerStatusText.Text = $"✓ Cleaned {result.TotalFilesDeleted} files, freed {FormatBytes(result.TotalBytesFreed)}";
                UpdateStatus($"Cleanup complete: {result.TotalFilesDeleted} files, {FormatBytes(result.TotalBytesFreed)} freed");
            }
            else
            {
                CleanerStatusText.Text = "✓ No temp files found";
                UpdateStatus("Cleanup complete - no files to delete");
            }
        }
        catch (Exception ex)
        {
            CleanerStatusText.Text = $"✗ Error: {ex.Message}";
            UpdateStatus($"Cleanup error: {ex.Message}");
        }
        finally
        {
            CleanTempButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The button's label and the status text follow the cleaner's IsRunning state. The interval is
    /// read only when the cleaner starts, so editing the box while it runs has no effect until it
    /// is restarted.
    /// </summary>
    private void ToggleStandbyCleanerButton_Click(object sender, RoutedEventArgs e)
    {
        if (_standbyListCleaner.IsRunning)
        {
            _standbyListCleaner.Stop();
            ToggleStandbyCleanerButton.Content = "Start Auto-Cleaner";
            StandbyStatusText.Text = "Stopped";
        }
        else
        {
            // The cast truncates, so a box value of 30.7 runs every 30 seconds while the status
            // text shows 30.7.
            _standbyListCleaner.IntervalSeconds = (int)StandbyIntervalBox.Value;
            _standbyListCleaner.Start();
            ToggleStandbyCleanerButton.Content = "Stop Auto-Cleaner";
            StandbyStatusText.Text = $"Running - cleaning every {StandbyIntervalBox.Value} seconds";
        }
    }

    /// <summary>
    /// There is no catch here, but the finally block re-enables the button whether or not the clean
    /// throws.
    /// </summary>
    private async void CleanNowButton_Click(object sender, RoutedEventArgs e)
    {
        CleanNowButton.IsEnabled = false;
        try
        {
            await _standbyListCleaner.CleanStandbyListAsync();
        }
        finally
        {
            CleanNowButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The same button either sets or resets the resolution, depending on IsSet. The box value is
    /// only used on the set branch.
    /// </summary>
    private void SetTimerResolutionButton_Click(object sender, RoutedEventArgs e)
    {
        var resolution = TimerResolutionBox.Value;
        
        if (_timerResolutionService.IsSet)
        {
            UpdateStatus("Resetting timer resolution...");
            // If the reset fails, the button keeps its "Reset" label and the status text is left
            // unchanged.
            if (_timerResolutionService.ResetTimerResolution())
            {
                SetTimerResolutionButton.Content = "Set Timer Resolution";
                var (maxRes, minRes, currentRes) = _timerResolutionService.GetTimerInfo();
                TimerResolutionStatusText.Text = $"Reset to default: {currentRes:F2} ms";
            }
        }
        else
        {
            UpdateStatus($"Setting timer resolution to {resolution:F2} ms...");
            if (_timerResolutionService.SetTimerResolution(resolution))
            {
                SetTimerResolutionButton.Content = "Reset Timer Resolution";
                // Shows the service's CurrentResolutionMs rather than the value requested in the
                // box.
                TimerResolutionStatusText.Text = $"Active: {_timerResolutionService.CurrentResolutionMs:F2} ms";
            }
            else
            {
                TimerResolutionStatusText.Text = "Failed - check admin rights";
            }
        }
    }

    /// <summary>
    /// The null check is needed because ValueChanged can fire during InitializeComponent, before
    /// CoreClockValue has been assigned. Non-negative values get a plus sign, so 0 becomes "+0" and
    /// -50 stays "-50". The int cast truncates toward zero.
    /// </summary>
    private void CoreClockSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (CoreClockValue != null)
        {
            var val = (int)e.NewValue;
            CoreClockValue.Text = val >= 0 ? $"+{val}" : val.ToString();
        }
    }

    /// <summary>
    /// Same null guard and sign formatting as the core clock label.
    /// </summary>
    private void MemoryClockSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (MemoryClockValue != null)
        {
            var val = (int)e.NewValue;
            MemoryClockValue.Text = val >= 0 ? $"+{val}" : val.ToString();
        }
    }

    /// <summary>
    /// Same null guard. The value is shown as a percentage, for example 100 becomes "100%".
    /// </summary>
    private void PowerLimitSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (PowerLimitValue != null)
        {
            var val = (int)e.NewValue;
            PowerLimitValue.Text = $"{val}%";
        }
    }

    /// <summary>
    /// All three values are sent on every click, in the order core, memory, power, whether or not
    /// they changed. Results come back only through the GPU manager's StatusChanged event.
    /// </summary>
    private void ApplyGpuButton_Click(object sender, RoutedEventArgs e)
    {
        var coreClock = (int)CoreClockSlider.Value;
        var memoryClock = (int)MemoryClockSlider.Value;
        var powerLimit = (int)PowerLimitSlider.Value;

        _gpuManager.SetCoreClockOffset(coreClock);
        _gpuManager.SetMemoryClockOffset(memoryClock);
        _gpuManager.SetPowerLimit(powerLimit);
    }

    /// <summary>
    /// Resets the GPU first, then moves the sliders to 0, 0 and 100. This fires ValueChanged, which
    /// updates the labels without sending those values to the GPU again.
    /// </summary>
    private void ResetGpuButton_Click(object sender, RoutedEventArgs e)
    {
        _gpuManager.ResetToDefaults();
        CoreClockSlider.Value = 0;
        MemoryClockSlider.Value = 0;
        PowerLimitSlider.Value = 100;
    }

    /// <summary>
    /// IsLoaded is false while the window is being built, so changes made to IsOn during
    /// construction are not written back to Windows. The other toggle handlers use the same guard.
    /// </summary>
    private void GameModeToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (!GameModeToggle.IsLoaded) return;
        _settingsManager.SetGameMode(GameModeToggle.IsOn);
    }

    private void HagsToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (!HagsToggle.IsLoaded) return;
        _settingsManager.SetHAGS(HagsToggle.IsOn);
    }

    private void HpetToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (!HpetToggle.IsLoaded) return;
        _settingsManager.SetHPET(HpetToggle.IsOn);
    }

    private void PowerThrottlingToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (!PowerThrottlingToggle.IsLoaded) return;
        _settingsManager.SetPowerThrottling(PowerThrottlingToggle.IsOn);
    }

    private void VisualEffectsToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (!VisualEffectsToggle.IsLoaded) return;
        _settingsManager.SetVisualEffects(VisualEffectsToggle.IsOn);
    }

    /// <summary>
    /// After the restore, the toggles are reloaded. Because they are loaded by now, any IsOn that
    /// changes fires its Toggled handler, which writes the restored value again.
    /// </summary>
    private void RestoreSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show("This will restore all Windows settings to their backed-up values. Continue?",
            "Restore Settings", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
        {
            _settingsManager.RestoreAllBackups();
            LoadCurrentSettings();
        }
    }

    /// <summary>
    /// Can be called from any thread. Each message is prefixed with a 24-hour timestamp, for
    /// example "14:03:07 - message".
    /// </summary>
    private void UpdateStatus(string message)
    {
        Dispatcher.Invoke(() =>
        {
            StatusText.Text = $"{DateTime.Now:HH:mm:ss} - {message}";
        });
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches GB. For example, 1536
    /// becomes "1.5 KB", 2048 becomes "2 KB" because "0.##" drops trailing zeros, and 5 TB is shown
    /// as "5120 GB". Negative input stays in B.
    /// </summary>
    private string FormatBytes(long bytes)
    {
        string[] suffix = { "B", "KB", "MB", "GB" };
        double size = bytes;
        int order = 0;
        while (size >= 1024 && order < suffix.Length - 1)
        {
            order++;
            size /= 1024;
        }
        return $"{size:0.##} {suffix[order]}";
    }

    /// <summary>
    /// Shell execution opens the URI with its default handler. If it fails, the error is swallowed
    /// and Handled stays false.
    /// </summary>
    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
        catch { }
    }

    /// <summary>
    /// async void started from the constructor. A null result, meaning the check failed, falls
    /// through silently, and any exception from the dialog or download is ignored.
    /// </summary>
    private async void CheckForUpdatesAsync()
    {
        try
        {
            var updateInfo = await _autoUpdateService.CheckForUpdatesAsync();
            // The "?. == true" pattern treats a null result the same as "no update".
            if (updateInfo?.IsUpdateAvailable == true)
            {
                var result = MessageBox.Show(
                    $"New version available: v{updateInfo.Version}\n\n" +
                    $"Release Date: {updateInfo.ReleaseDate}\n\n" +
                    $"Release Notes:\n{updateInfo.ReleaseNotes}\n\n" +
                    "Do you want to download and install the update?",
                    "Update Available",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    // If it succeeds, this call shuts the application down.
                    await _autoUpdateService.DownloadAndInstallUpdateAsync(updateInfo.DownloadUrl);
                }
            }
        }
        catch
        {
            // Silently ignore update check failures on startup
        }
    }

    /// <summary>
    /// Unlike the startup check, a null result from a failed check falls into the else branch and
    /// is reported as "already running the latest version". The finally block restores the button
    /// even when an exception escapes.
    /// </summary>
    private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdateButton.IsEnabled = false;
        CheckUpdateButton.Content = "Checking...";

        try
        {
            var updateInfo = await _autoUpdateService.CheckForUpdatesAsync();
            if (updateInfo?.IsUpdateAvailable == true)
            {
                var result = MessageBox.Show(
                    $"New version available: v{updateInfo.Version}\n\n" +
                    $"Release Date: {updateInfo.ReleaseDate}\n\n" +
                    $"Release Notes:\n{updateInfo.ReleaseNotes}\n\n" +
                    "Do you want to download and install the update?",
                    "Update Available",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    await _autoUpdateService.DownloadAndInstallUpdateAsync(updateInfo.DownloadUrl);
                }
            }
            else
            {
                MessageBox.Show(
                    "You are already running the latest version of DorlaLia.",
                    "No Updates Available",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
            CheckUpdateButton.Content = "Check for Updates";
        }
    }

    /// <summary>
    /// Cleanup runs after base.OnClosing, so it still runs even if a Closing handler has set
    /// e.Cancel. Resetting a timer resolution set through this app returns the system to its
    /// default.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        
        _standbyListCleaner.Stop();
        _standbyListCleaner.Dispose();
        _systemMonitor.Stop();
        _uiUpdateTimer.Stop();

        if (_timerResolutionService.IsSet)
        {
            _timerResolutionService.ResetTimerResolution();
        }
    }
}
