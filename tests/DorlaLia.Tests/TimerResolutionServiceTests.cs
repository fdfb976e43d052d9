/*
 * Checks that when the native timer calls fail, SetTimerResolution returns false and reports an
 * error through StatusChanged, while reset and GetTimerInfo still report the default state.
 */
using System.Collections.Generic;
using DorlaLia.Services;
using Xunit;

namespace DorlaLia.Tests;

public class TimerResolutionServiceTests
{
    [Fact]
    public void SetTimerResolution_WhenTheNativeCallFails_ReportsItAndKeepsTheDefault()
    {
        // ntdll does not exist on this machine, so the native calls throw.
        var service = new TimerResolutionService();
        var messages = new List<string>();
        service.StatusChanged += (s, message) => messages.Add(message);

        Assert.False(service.SetTimerResolution(0.5));
        Assert.False(service.IsSet);
        Assert.StartsWith("Error setting timer resolution", messages[^1]);
        // Reset succeeds because nothing was set, and it reports the already-default message.
        Assert.True(service.ResetTimerResolution());
        Assert.Equal("Timer resolution already at default", messages[^1]);
        Assert.Equal((0.0, 0.0, 0.0), service.GetTimerInfo());
    }
}
