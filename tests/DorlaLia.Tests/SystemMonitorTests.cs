/*
 * Checks the reported process memory against this process's working set in megabytes.
 */
using System;
using DorlaLia.Services;
using Xunit;

namespace DorlaLia.Tests;

public class SystemMonitorTests
{
    [Fact]
    public void GetProcessMemoryUsage_IsThisProcessesWorkingSetInMB()
    {
        var usage = SystemMonitor.GetProcessMemoryUsage();

        // Both bounds allow 64 MB of drift, because the working set can change between the two
        // reads.
        Assert.InRange(usage, 1, Environment.WorkingSet / (1024 * 1024) + 64);
        Assert.InRange(usage, Environment.WorkingSet / (1024 * 1024) - 64, long.MaxValue);
    }
}
