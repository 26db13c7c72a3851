using System;
using System.Linq;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RunicStorage.Tests;

/// <summary>
/// One example host per test: the plugin starts as the example loads it, and Dispose ends the world. The game's
/// state is static, so tests run one at a time.
/// </summary>
public abstract class World : IDisposable
{
    protected readonly Host Host = new();

    /// <summary>Runs one command a line (blank lines and # comments skipped) and returns everything printed.</summary>
    protected string Run(string script) => string.Concat(script.Split('\n').Select(l => l.Trim())
        .Where(l => l.Length > 0 && !l.StartsWith('#')).Select(Host.Run));

    /// <summary>The line `show` prints for one chest (or the player with "player").</summary>
    protected string Show(string name) => Run("show").Split('\n')
        .First(l => l.StartsWith(name == "player" ? "player " : "chest " + name + " ", StringComparison.Ordinal));

    public void Dispose() => Host.Dispose();
}
