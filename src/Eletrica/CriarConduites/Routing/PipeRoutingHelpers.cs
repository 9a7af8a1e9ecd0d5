/*
 * Ranks candidate results by height, then distance, then kind text, and picks the first of the
 * sorted results. It clamps dot products into [-1, 1] before a tolerance test and picks a
 * localized family-name text depending on which connector kinds are present.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using ElviRel.Comandos.Eletrica.CriarConduites;
using ElviRel.eTraduz;

namespace ElviRel.Comandos.Eletrica.CriarConduites.Routing;

internal static partial class RoutingMath
{
    public static int Compare(
        double leftZ,
        double leftDistance,
        string leftKind,
        double rightZ,
        double rightDistance,
        string rightKind)
    {
        // The first key is ordered descending, because it compares right to left. The second key
        // is ascending, and the third is an ordinal string tie-break.
        var comparison = rightZ.CompareTo(leftZ);
        // For example, Z 10 sorts before Z 5, and at equal Z a distance of 2 sorts before 3.
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = leftDistance.CompareTo(rightDistance);
        return comparison != 0
            ? comparison
            : string.Compare(leftKind, rightKind, StringComparison.Ordinal);
    }

    public static (double Z, double Distance, string Kind, T Items) FirstOrDefaultItem<T>(
        IEnumerable<(double Z, double Distance, string Kind, T Items)> results)
    {
        var sortedResults = SortByHeightThenDistance(results);
        // With no results the default tuple is returned: zeros, a null Kind and default T.
        return sortedResults.Count > 0
            ? sortedResults[0]
            : default;
    }

    public static double ClampToUnit(double dot, double epsilon = RoutingThresholds.DotProductClampEpsilon)
    {
        // Any value above 1 becomes 1 and any below -1 becomes -1, so the result always lies in
        // [-1, 1], which keeps later Math.Acos calls defined.
        if (dot > 1.0 && dot <= 1.0 + epsilon) return 1.0;
        if (dot > 1.0) return 1.0;
        if (dot < -1.0 && dot >= -1.0 - epsilon) return -1.0;
        if (dot < -1.0) return -1.0;
        return dot;
    }

    public static bool TryClampUnit(double value, double tolerance, double clampEpsilon, out double dot, out double absDot)
    {
        // Both out values are set before the tolerance test, so callers get the clamped dot even
        // when this returns false.
        dot = ClampToUnit(value, clampEpsilon);
        absDot = Math.Abs(dot);
        return IsAbsDotWithinTolerance(absDot, tolerance, clampEpsilon);
    }
}

internal static class ConduitFamilyNames
{
    public static string ResolveFamilyName(bool hasConduitConnector, bool hasElectricalConnector)
    {
        // The conduit connector is checked first, so when both flags are true the first text is
        // returned; with neither flag the third text is the fallback.
        if (hasConduitConnector)
        {
            return MensagensTexto.PipeRoutingDescentAction1;
        }

        if (hasElectricalConnector)
        {
            return MensagensTexto.PipeRoutingDescentAction2;
        }

        return MensagensTexto.PipeRoutingDescentAction3;
    }
}
