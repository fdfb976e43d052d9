/*
 * Compares a JSON version manifest with the running assembly's version and, on request, downloads
 * a replacement executable. It then writes a batch script that swaps the new file in and
 * relaunches it, and shuts the application down. Progress and failures are reported through
 * StatusChanged. Both public methods catch every exception and return null or false instead of
 * throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Text.Json;
using System.Reflection;

namespace DorlaLia.Services;

public class AutoUpdateService
{
    public event EventHandler<string>? StatusChanged;
    
    private const string UPDATE_CHECK_URL = "https://updates.example/optimizer/version.json";
    /// <summary>
    /// A single static HttpClient is shared by every instance.
    /// </summary>
    private static readonly HttpClient _httpClient = new HttpClient();
    
    public async Task<UpdateInfo?> CheckForUpdatesAsync()
    {
        try
        {
            StatusChanged?.Invoke(this, "Checking for updates...");
            
            // DORLALIA_UPDATE_URL, when set, is checked instead of the default address
            var checkUrl = Environment.GetEnvironmentVariable("DORLALIA_UPDATE_URL") ?? UPDATE_CHECK_URL;
            var response = await _httpClient.GetStringAsync(checkUrl);
            // With the default System.Text.Json options, property names are case-sensitive. Keys
            // that are missing or named differently keep their defaults, so a missing Version
            // stays "1.0.0".
            var updateInfo = JsonSerializer.Deserialize<UpdateInfo>(response);
            
            if (updateInfo != null)
            {
                var currentVersion = GetCurrentVersion();
                // For example, a remote "1.2.0" against a current "1.1.5" gives true.
                updateInfo.IsUpdateAvailable = IsNewerVersion(updateInfo.Version, currentVersion);
                
                if (updateInfo.IsUpdateAvailable)
                {
                    StatusChanged?.Invoke(this, $"Update available: v{updateInfo.Version}");
                }
                else
                {
                    StatusChanged?.Invoke(this, "You're running the latest version");
                }
                
                return updateInfo;
            }
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, $"Update check failed: {ex.Message}");
        }
        
        // Reached on any exception, or when the response deserializes to null (a literal JSON
        // null).
        return null;
    }
    
    /// <summary>
    /// Returns true only after shutdown has been requested, and false on any download or setup
    /// exception.
    /// </summary>
    public async Task<bool> DownloadAndInstallUpdateAsync(string downloadUrl)
    {
        try
        {
            StatusChanged?.Invoke(this, "Downloading update...");
            
            // Uses a fixed file name, so FileMode.Create overwrites the download from any earlier
            // attempt.
            var tempPath = Path.Combine(Path.GetTempPath(), "DorlaLia_Update.exe");
            
            // ResponseHeadersRead lets the body stream straight to disk instead of being buffered
            // in memory first.
            using (var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                
                using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await response.Content.CopyToAsync(fileStream);
                }
            }
            
            StatusChanged?.Invoke(this, "Installing update...");
            
            // Create update script
            var updateScript = Path.Combine(Path.GetTempPath(), "DorlaLia_Update.bat");
            var currentExe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            
            // The script waits 2 seconds, force-kills DorlaLia.exe, and waits 1 more second so the
            // executable is no longer locked. It then moves the download over it, relaunches it,
            // and deletes itself through %~f0. The moves only succeed in this order.
            var scriptContent = $@"@echo off
timeout /t 2 /nobreak > nul
taskkill /F /IM DorlaLia.exe > nul 2>&1
timeout /t 1 /nobreak > nul
move /Y ""{tempPath}"" ""{currentExe}""
start """" ""{currentExe}""
del ""%~f0""
";
            
            File.WriteAllText(updateScript, scriptContent);
            
            // Start update process
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = updateScript,
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            });
            
            // Close application
            Application.Current.Shutdown();
            
            // Shutdown has already been requested here. The script's initial wait gives the
            // application time to exit before taskkill runs.
            return true;
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, $"Update failed: {ex.Message}");
            return false;
        }
    }
    
    /// <summary>
    /// Keeps only Major.Minor.Build and drops Revision. Falls back to "1.0.0" when the assembly has
    /// no version.
    /// </summary>
    private string GetCurrentVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";
    }
    
    /// <summary>
    /// Version.Parse needs two to four numeric parts, so "v1.2" or "1.2-beta" throws and gives
    /// false. A remote "1.2" also loses to a current "1.2.0", because an unset Build of -1 compares
    /// as smaller.
    /// </summary>
    private bool IsNewerVersion(string remoteVersion, string currentVersion)
    {
        try
        {
            var remote = Version.Parse(remoteVersion);
            var current = Version.Parse(currentVersion);
            return remote > current;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Data shape for the update manifest. IsUpdateAvailable is computed locally and overwrites any
/// value read from the JSON.
/// </summary>
public class UpdateInfo
{
    public string Version { get; set; } = "1.0.0";
    public string DownloadUrl { get; set; } = "";
    public string ReleaseNotes { get; set; } = "";
    public string ReleaseDate { get; set; } = "";
    public bool IsUpdateAvailable { get; set; }
}
