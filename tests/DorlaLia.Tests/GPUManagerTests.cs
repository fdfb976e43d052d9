using System;
using System.Collections.Generic;
using System.IO;
using DorlaLia.Services;
using Xunit;

namespace DorlaLia.Tests;

/// <summary>
/// Runs GPUManager against stubs/nvidia-smi, first on PATH, with a state file each test writes
/// </summary>
[Collection("Environment")]
public class GPUManagerTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dorlalia-gpu-").FullName;
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public GPUManagerTests()
    {
        var stubs = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder to the first ancestor that holds stubs/nvidia-smi.
        while (!File.Exists(Path.Combine(stubs.FullName, "stubs", "nvidia-smi")))
            stubs = stubs.Parent!;
        // Prepended so the stub is found before any real nvidia-smi on PATH.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs.FullName, "stubs") + Path.PathSeparator + _path);
        Environment.SetEnvironmentVariable("NVIDIA_SMI_STATE", Path.Combine(_folder, "state"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        Environment.SetEnvironmentVariable("NVIDIA_SMI_STATE", null);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void GetGPUInfo_ReadsTheFirstGpu()
    {
        File.WriteAllText(Path.Combine(_folder, "state"),
            "name=NVIDIA GeForce RTX 4070\ntemperature.gpu=52\nutilization.gpu=37\nutilization.memory=21\nclocks.gr=2475\nclocks.mem=10501\n");

        var info = new GPUManager().GetGPUInfo();

        Assert.NotNull(info);
        Assert.Equal(("NVIDIA GeForce RTX 4070", 52, 37, 21, 2475, 10501),
            (info.Name, info.Temperature, info.GpuUtilization, info.MemoryUtilization, info.CoreClock, info.MemoryClock));
    }

    [Fact]
    public void SetPowerLimit_SetsThePercentOfTheDefaultLimit()
    {
        var state = Path.Combine(_folder, "state");
        File.WriteAllText(state, "power.default_limit=200.00\npower.limit=200.00\n");

        Assert.True(new GPUManager().SetPowerLimit(90));

        // 90 percent of the 200.00 default limit is 180.
        Assert.Contains("power.limit=180", File.ReadAllLines(state));
    }

    [Fact]
    public void WithoutAGpu_InfoIsNullAndThePowerLimitFailsWithNvidiaSmisMessage()
    {
        var gpu = new GPUManager();
        var messages = new List<string>();
        gpu.StatusChanged += (s, message) => messages.Add(message);

        // No state file is written here, so the stub reports no devices. GetGPUInfo must add no
        // status message, since Single expects only the power limit failure.
        Assert.Null(gpu.GetGPUInfo());
        Assert.False(gpu.SetPowerLimit(90));
        Assert.Equal("Failed to set power limit: No devices were found", Assert.Single(messages));
    }
}
