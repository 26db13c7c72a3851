using Xunit;

namespace RunicStorage.Tests;

public sealed class StartTests : World
{
    [Fact]
    public void PluginStartsAndOpensChestsThroughTheView()
    {
        Assert.Contains("25 methods patched", Host.Output);
        Run("item Wood 50\nchest A 2 0 4 2\ninteract A");
        Assert.Contains("viewers 1", Show("A"));
    }
}
