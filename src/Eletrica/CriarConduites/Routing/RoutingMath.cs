using System.Collections.Generic;
using System.Linq;

namespace ElviRel.Comandos.Eletrica.CriarConduites.Routing;

internal static partial class RoutingMath
{
    /// <summary>
    /// Orders the results with Compare: highest Z first, then the shortest distance, then Kind in
    /// ordinal order. A null input gives an empty list.
    /// </summary>
    public static List<(double Z, double Distance, string Kind, T Items)> SortByHeightThenDistance<T>(
        IEnumerable<(double Z, double Distance, string Kind, T Items)> results)
    {
        var sorted = results?.ToList() ?? new List<(double Z, double Distance, string Kind, T Items)>();
        sorted.Sort((a, b) => Compare(a.Z, a.Distance, a.Kind, b.Z, b.Distance, b.Kind));
        return sorted;
    }

    /// <summary>
    /// True when |dot| reaches the tolerance (a minimum dot, e.g. 0.95), allowing epsilon for
    /// rounding.
    /// </summary>
    public static bool IsAbsDotWithinTolerance(double absDot, double tolerance, double epsilon) =>
        absDot + epsilon >= tolerance;
}
