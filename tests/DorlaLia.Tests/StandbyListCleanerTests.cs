using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DorlaLia.Services;
using Xunit;

namespace DorlaLia.Tests;

public class StandbyListCleanerTests
{
    [Fact]
    public async Task AutoCleaner_CleansEachIntervalUntilStopped()
    {
        using var cleaner = new StandbyListCleaner { IntervalSeconds = 1 };
        var attempts = 0;
        // Continuations run asynchronously so the awaiting test never runs inline on the thread
        // raising StatusChanged.
        var firstAttempt = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        cleaner.StatusChanged += (s, message) =>
        {
            // The handler runs off the test thread, hence the interlocked count.
            Interlocked.Increment(ref attempts);
            firstAttempt.TrySetResult(message);
        };

        cleaner.Start();
        Assert.True(cleaner.IsRunning);
        // The message may report success or failure; only the attempt itself is checked.
        Assert.Contains("standby list", await firstAttempt.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        cleaner.Stop();
        Assert.False(cleaner.IsRunning);
        // Lets an attempt already in flight at Stop finish before counting. The 2.5 s wait then
        // spans two intervals that must add nothing.
        await Task.Delay(200);
        var attemptsAtStop = Volatile.Read(ref attempts);
        await Task.Delay(2500);
        Assert.Equal(attemptsAtStop, Volatile.Read(ref attempts));
    }

    [Fact]
    public async Task CleanNow_WhenThePurgeFails_ReportsItAndCleansNothing()
    {
        // ntdll does not exist on this machine, so the purge throws.
        using var cleaner = new StandbyListCleaner();
        var messages = new List<string>();
        var cleaned = false;
        cleaner.StatusChanged += (s, message) => messages.Add(message);
        cleaner.MemoryCleaned += (s, bytes) => cleaned = true;

        await cleaner.CleanStandbyListAsync();

        Assert.StartsWith("Error cleaning standby list", Assert.Single(messages));
        Assert.False(cleaned);
    }
}
