/*
 * Picks the carried items a quick stack acts on. When single is false it takes every item in
 * order; otherwise it takes only the selected instance, matched by reference, or nothing if
 * selected is null or not carried.
 */
namespace RunicStorage.Engine
{
    using System.Collections.Generic;

    internal static class QuickStackSelection
    {
        internal static List<T> Capture<T>(IReadOnlyList<T> carried, bool single, T selected) where T : class
        {
            var captured = new List<T>();
            foreach (var item in carried)
            {
                if (!single)
                {
                    captured.Add(item);
                    continue;
                }

                if (selected != null && ReferenceEquals(item, selected))
                {
                    captured.Add(item);
                    break;
                }
            }

            return captured;
        }
    }
}
