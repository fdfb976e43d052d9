/*
 * Builds temp and cache files under one temporary root and points the temp and XDG variables at
 * it. It then runs the cleaner and checks the file count, bytes freed, which files are gone and
 * which one stays. The finally block restores the variables and deletes the root, whatever the
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DorlaLia.Services;
using Xunit;

namespace DorlaLia.Tests;

/// <summary>
/// The test changes process-wide environment variables, so it sits in the Environment collection,
/// whose tests xUnit never runs in parallel with each other.
/// </summary>
[Collection("Environment")]
public class TempFileCleanerTests
{
    [Fact]
    public async Task CleanAllTempFiles_DeletesTempAndCacheFilesAndEmptyFolders()
    {
        var root = Directory.CreateTempSubdirectory("dorlalia-clean-").FullName;
        var folders = new[] { "TMPDIR", "TEMP", "XDG_DATA_HOME", "XDG_CONFIG_HOME" }
            .ToDictionary(name => name, name => Path.Combine(root, name));
        // Holds each variable's prior value, null if unset, so the finally block can restore or
        // remove it.
        var saved = folders.Keys.ToDictionary(name => name, Environment.GetEnvironmentVariable);
        try
        {
            var explorer = Path.Combine(folders["XDG_DATA_HOME"], "Microsoft", "Windows", "Explorer");
            var deleted = new[]
            {
                Path.Combine(folders["TMPDIR"], "a.tmp"),
                Path.Combine(folders["TMPDIR"], "sub", "b.log"),
                Path.Combine(folders["TMPDIR"], "sub", "deeper", "c.dat"),
                Path.Combine(folders["TEMP"], "d.tmp"),
                Path.Combine(folders["XDG_DATA_HOME"], "D3DSCache", "shader.bin"),
                Path.Combine(folders["XDG_CONFIG_HOME"], "NVIDIA", "ComputeCache", "kernel.bin"),
                Path.Combine(explorer, "thumbcache_256.db")
            };
            var kept = Path.Combine(explorer, "iconcache_256.db");
            long bytes = 0;
            foreach (var file in deleted.Append(kept))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // Each file is 100 bytes plus its path length, so sizes differ; bytes counts only
                // files expected to be deleted.
                File.WriteAllBytes(file, new byte[100 + file.Length]);
                bytes += file == kept ? 0 : 100 + file.Length;
            }
            // Empty folders with no files, which the cleaner must also remove for the TMPDIR
            // emptiness check to pass.
            Directory.CreateDirectory(Path.Combine(folders["TMPDIR"], "empty", "nested"));
            // On Unix, GetTempPath reads TMPDIR and LocalApplicationData follows XDG_DATA_HOME, so
            // the checks below rely on this step.
            foreach (var (name, folder) in folders)
                Environment.SetEnvironmentVariable(name, folder);
            // The cleaner must reach only the folders made above.
            Assert.StartsWith(root, Path.GetTempPath());
            Assert.StartsWith(root, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));

            var result = await new TempFileCleaner().CleanAllTempFilesAsync();

            Assert.Equal(deleted.Length, result.TotalFilesDeleted);
            Assert.Equal(bytes, result.TotalBytesFreed);
            Assert.All(deleted, file => Assert.False(File.Exists(file)));
            Assert.Empty(Directory.GetFileSystemEntries(folders["TMPDIR"]));
            // The icon cache shares the Explorer folder with the deleted thumbnail cache but must
            // survive.
            Assert.True(File.Exists(kept));
        }
        finally
        {
            foreach (var (name, value) in saved)
                Environment.SetEnvironmentVariable(name, value);
            Directory.Delete(root, true);
        }
    }
}
