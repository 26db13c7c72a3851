namespace Runic.Localization;

/// <summary>
/// Looks up the project's own texts by key. No table is loaded here, so a missing entry shows the
/// key.
/// </summary>
internal static class RunicText
{
    internal static string Get(string key) => key;
}
