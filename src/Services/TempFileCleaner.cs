/*
 * Deletes files from a fixed list of Windows temp and cache folders and tallies what was freed.
 * CleanAllTempFilesAsync runs on a pool thread and hands one shared CleanupResult to
 * CleanDirectory for each category, directly or through CleanNvidiaCache, and each call adds its
 * own totals and a named category entry. Each category sits in its own try block, so a failure in
 * one does not stop the rest. Progress is reported through StatusChanged as each category
 * finishes, then CleanupCompleted and a summary message follow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace DorlaLia.Services;

/// <summary>
/// Cleans temporary files and caches from all sources
/// </summary>
public class TempFileCleaner
{
    public event EventHandler<string>? StatusChanged;
    public event EventHandler<CleanupResult>? CleanupCompleted;

    // As SearchOption.AllDirectories (hidden and system items included), but past unreadable folders
    private static readonly EnumerationOptions AllDirectoriesSkippingDenied = new()
    {
        RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0, MatchType = MatchType.Win32
    };

    public async Task<CleanupResult> CleanAllTempFilesAsync()
    {
        // Task.Run keeps the blocking file work off the caller's thread, so both events are raised
        // on a pool thread, and handlers that touch UI must marshal back themselves.
        return await Task.Run(() =>
        {
            var result = new CleanupResult();

            try
            {
                StatusChanged?.Invoke(this, "Starting cleanup...");

                // Windows Temp
                try
                {
                    CleanDirectory(Path.GetTempPath(), result, "Windows Temp");
                }
                catch { }

                // User Temp
                try
                {
                    var userTemp = Environment.GetEnvironmentVariable("TEMP");
                    // Skipped when TEMP is empty or is exactly the same string as the path already
                    // cleaned, so that folder is not walked twice.
                    if (!string.IsNullOrEmpty(userTemp) && userTemp != Path.GetTempPath())
                        CleanDirectory(userTemp, result, "User Temp");
                }
                catch { }

                // Prefetch
                try
                {
                    CleanDirectory(@"C:\Windows\Prefetch", result, "Prefetch");
                }
                catch { }

                // Windows Update Cache
                try
                {
                    CleanDirectory(@"C:\Windows\SoftwareDistribution\Download", result, "Windows Update Cache");
                }
                catch { }

                // NVIDIA Cache
                try
                {
                    CleanNvidiaCache(result);
                }
                catch { }

                // DirectX Shader Cache
                try
                {
                    var dxCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "D3DSCache");
                    CleanDirectory(dxCache, result, "DirectX Shader Cache");
                }
                catch { }

                // Thumbnail Cache
                try
                {
                    var thumbCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                   "Microsoft", "Windows", "Explorer");
                    CleanDirectory(thumbCache, result, "Thumbnail Cache", "thumbcache_*.db");
                }
                catch { }

                // Raised before the summary status message, and not at all if the outer catch
                // runs; Errors is only filled by CleanNvidiaCache.
                CleanupCompleted?.Invoke(this, result);

                if (result.TotalFilesDeleted > 0)
                {
                    StatusChanged?.Invoke(this,
                        $"✓ Cleaned {result.TotalFilesDeleted} files, freed {FormatBytes(result.TotalBytesFreed)}");
                }
                else
                {
                    StatusChanged?.Invoke(this, "✓ No temp files to clean (or all in use)");
                }
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke(this, $"✗ Error: {ex.Message}");
            }

            return result;
        });
    }

    /// <summary>
    /// Each of the four folders is cleaned as its own category, named after the last path segment,
    /// such as "NVIDIA Cache (DXCache)", so the dictionary keys stay distinct.
    /// </summary>
    private void CleanNvidiaCache(CleanupResult result)
    {
        try
        {
            var nvidiaCacheDirs = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NVIDIA", "DXCache"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NVIDIA", "GLCache"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NVIDIA", "OptixCache"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NVIDIA", "ComputeCache")
            };

            foreach (var dir in nvidiaCacheDirs)
            {
                if (Directory.Exists(dir))
                {
                    CleanDirectory(dir, result, "NVIDIA Cache (" + Path.GetFileName(dir) + ")");
                }
            }
        }
        catch (Exception ex)
        {
            result.Errors.Add($"NVIDIA cache cleanup error: {ex.Message}");
        }
    }

    /// <summary>
    /// Works in three passes: matching files in the root, matching files anywhere below each
    /// top-level subfolder, then removal of empty folders. That last pass ignores searchPattern, so
    /// with "thumbcache_*.db" any empty subfolder is still removed. Every failure is swallowed, and
    /// a missing folder adds no category at all.
    /// </summary>
    private void CleanDirectory(string path, CleanupResult result, string categoryName, string searchPattern = "*")
    {
        if (!Directory.Exists(path))
            return;

        try
        {
            // Get files in root
            var files = Directory.GetFiles(path, searchPattern, SearchOption.TopDirectoryOnly);
            // Local counters let one pass feed both the category entry and the running totals.
            long bytesFreed = 0;
            int filesDeleted = 0;

            foreach (var file in files)
            {
                try
                {
                    var fileInfo = new FileInfo(file);
                    // A file listed a moment ago may already be gone.
                    if (!fileInfo.Exists) continue;

                    // The length is read before deletion, and bytes are counted only once
                    // File.Delete has returned without throwing.
                    var size = fileInfo.Length;
                    File.Delete(file);

                    bytesFreed += size;
                    filesDeleted++;
                }
                catch
                {
                    // File in use or permission denied - skip
                }
            }

            // Try to clean subdirectories
            try
            {
                var subDirs = Directory.GetDirectories(path);
                foreach (var subDir in subDirs)
                {
                    try
                    {
                        // AllDirectories on each top-level subfolder reaches every nested file.
                        // Root files were already handled above, so no file is visited twice.
                        // A nested folder that cannot be read is skipped, not the whole subfolder.
                        var subFiles = Directory.GetFiles(subDir, searchPattern, AllDirectoriesSkippingDenied);
                        foreach (var file in subFiles)
                        {
                            try
                            {
                                var fileInfo = new FileInfo(file);
                                if (!fileInfo.Exists) continue;

                                var size = fileInfo.Length;
                                File.Delete(file);

                                bytesFreed += size;
                                filesDeleted++;
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Try to delete empty subdirectories
            try
            {
                var allDirs = Directory.GetDirectories(path, "*", AllDirectoriesSkippingDenied);
                // A child path is always longer than its parent, so longest first empties children
                // before parents: Temp\a\b is removed before Temp\a, which is then empty itself.
                foreach (var dir in allDirs.OrderByDescending(d => d.Length)) // Delete deepest first
                {
                    try
                    {
                        // The default pattern here matches hidden files too, so a folder holding
                        // only an in-use file is kept.
                        if (Directory.GetFiles(dir).Length == 0 && Directory.GetDirectories(dir).Length == 0)
                        {
                            Directory.Delete(dir);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            result.TotalBytesFreed += bytesFreed;
            result.TotalFilesDeleted += filesDeleted;

            // categoryName must be unique within one result, because Dictionary.Add throws on a
            // repeated key and the outer catch would then skip the status line after the totals
            // were already added.
            result.Categories.Add(categoryName, new CategoryResult
            {
                BytesFreed = bytesFreed,
                FilesDeleted = filesDeleted
            });

            // Categories that freed nothing still get an entry, but no status line.
            if (filesDeleted > 0)
            {
                StatusChanged?.Invoke(this, $"  • {categoryName}: {filesDeleted} files, {FormatBytes(bytesFreed)}");
            }
        }
        catch
        {
            // Access denied or other error - skip
        }
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the unit reaches GB. For example, 1536
    /// bytes gives 1.5 KB, and 5 TB shows as 5120 GB because there is no larger unit.
    /// </summary>
    private string FormatBytes(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB" };
        double len = bytes;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        // "0.##" keeps at most two decimals and drops trailing zeros, so 1.50 prints as 1.5.
        return $"{len:0.##} {sizes[order]}";
    }
}

/// <summary>
/// Result of cleanup operation
/// </summary>
public class CleanupResult
{
    public long TotalBytesFreed { get; set; }
    public int TotalFilesDeleted { get; set; }
    /// <summary>
    /// Keyed by the category name passed to CleanDirectory.
    /// </summary>
    public Dictionary<string, CategoryResult> Categories { get; set; } = new();
    public List<string> Errors { get; set; } = new();
}

/// <summary>
/// Result for a specific category
/// </summary>
public class CategoryResult
{
    public long BytesFreed { get; set; }
    public int FilesDeleted { get; set; }
}
