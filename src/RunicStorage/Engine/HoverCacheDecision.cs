/*
 * Names three hover cache choices: Reuse, SuppressUntilRetry or Refresh, with Reuse as zero.
 */
namespace RunicStorage.Engine;

internal enum HoverCacheDecision
{
    Reuse = 0,
    SuppressUntilRetry = 1,
    Refresh = 2,
}
