using System;
using System.Linq;

namespace RunicStorage.Engine;

internal static class HoverLabelPolicy
{
    /// <summary>
    /// Labels show on a chest and as one preview line, so they are kept to one short line.
    /// </summary>
    private const int MaxLength = 64;

    /// <summary>
    /// Control characters (line breaks included) become spaces, runs of spaces collapse, and the
    /// result is trimmed and cut to MaxLength; fallback is used when nothing is left.
    /// </summary>
    internal static string NormalizeDisplayLabel(string raw, string fallback)
    {
        string label = string.Join(" ", new string((raw ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (label.Length > MaxLength) label = label.Substring(0, MaxLength).TrimEnd();
        return label.Length == 0 ? fallback : label;
    }
}
