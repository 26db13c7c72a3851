using System.Collections.Generic;
using UnityEngine;

namespace RunicStorage.Runtime;

// Avoids LINQ closure and IComparable boxing in the per-frame storage crosshair raycast.
internal sealed class RaycastHitDistanceComparer : IComparer<RaycastHit>
{
    internal static readonly RaycastHitDistanceComparer Instance = new();

    /// <summary>
    /// Sorts nearest hit first; equal distances compare as 0, so their relative order is not fixed.
    /// </summary>
    public int Compare(RaycastHit left, RaycastHit right) => left.distance.CompareTo(right.distance);
}
