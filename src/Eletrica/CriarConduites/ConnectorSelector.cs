#nullable enable
using Autodesk.Revit.DB;
using ElviRel.Comandos.Eletrica.CriarConduites.Routing;

namespace ElviRel.Comandos.Eletrica.CriarConduites;

internal static class ConnectorSelector
{
    /// <summary>
    /// Cosine of the angle between two vectors, clamped to [-1, 1]; 0 when either is missing or
    /// has no length.
    /// </summary>
    public static double NormalizedDot(XYZ? first, XYZ? second)
    {
        if (first == null || second == null || first.IsZeroLength() || second.IsZeroLength())
        {
            return 0d;
        }

        return RoutingMath.ClampToUnit(first.Normalize().DotProduct(second.Normalize()), RoutingThresholds.DotProductClampEpsilon);
    }
}
