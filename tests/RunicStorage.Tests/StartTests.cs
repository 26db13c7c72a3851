/*
 * Smoke tests that the plugin loads and patches without error output, answers an operation, a
 * query and a container interaction, and logs slow frames only when enabled.
 */
using Xunit;

namespace RunicStorage.Tests;

public sealed class StartTests : World
{
    [Fact]
    public void PluginPatchesTheGameAndAnswersEveryOperationKind()
    {
        Assert.Contains("RunicStorage 1.4.1 loaded; 25 methods patched.", Host.Output);
        // Matches both "Error" and "error".
        Assert.DoesNotContain("rror", Host.Output);
        var o = Run("item Wood 50\nchest A 2 0 4 2\nput A 1 0 Wood 3\nrequest Sort A\nrequest Inspect A\ninteract A");
        Assert.Contains("request Sort A: Committed", o); // storage.operation.v2
        Assert.Contains("request Inspect A: Committed 4x2: Wood x3@0,0", o); // storage.query.v2, after the sort
        // Container.Interact opens through the view, whose heartbeat (storage.viewer.v2) sets the viewer flag.
        Assert.Contains("lid open viewers 1", Show("A"));
    }

    [Fact]
    public void PerformanceLoggingReportsASlowFrameOnlyWhenOn()
    {
        // Off by default, a slow frame logs nothing.
        Assert.DoesNotContain("SmartSort", Run("wait 0.2 0.2\nwait 10"));
        Assert.Contains("SmartSort performance: ", Run("set \"SmartSort Diagnostics\" PerformanceLogging true\nwait 0.2 0.2\nwait 10"));
    }
}
