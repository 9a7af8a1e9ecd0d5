#nullable enable
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using System.Collections.Generic;
using System.Globalization;

namespace ElviRel.Comandos.Eletrica.CriarConduites;

public partial class ConduitBuilder
{
    /// <summary>
    /// Routes one pair: both endpoints must have valid geometry, then each side takes the free
    /// connector that faces the other, the facings are turned toward each other, and the route
    /// points become conduits joined by elbows. The first conduit is connected to the left device
    /// and the last to the right one. When the facing choice yields no route, the connectors chosen
    /// at extraction are tried once more. A pair that cannot be routed adds a rejection and
    /// returns false.
    /// </summary>
    private bool RouteEndpointPair(ClusterPair pair, ConduitOptions options, List<RejectionRecord> rejections)
    {
        EndpointInfo? left = pair?.Left;
        EndpointInfo? right = pair?.Right;
        if (left == null || right == null)
        {
            AddRejection(rejections, new RejectionRecord(IndividualReasonInvalidGeometryCandidate, "Par incompleto: falta um dos dispositivos.", left?.DeviceIdValue ?? right?.DeviceIdValue ?? long.MinValue, pair?.PairStableKey ?? string.Empty));
            return false;
        }

        foreach (EndpointInfo endpoint in new[] { left, right })
        {
            if (!HasValidGeometry(endpoint, out string reason))
            {
                LogDestination(DestRejectMarker, pair!, reason);
                AddRejection(rejections, new RejectionRecord(IndividualReasonInvalidGeometryCandidate, reason, endpoint.DeviceIdValue, endpoint.DeviceStableKey));
                return false;
            }
        }

        List<(ConnectorInfo? Start, ConnectorInfo? End)> attempts = new List<(ConnectorInfo? Start, ConnectorInfo? End)>
        {
            (SelectConnectorFacing(left, right), SelectConnectorFacing(right, left)),
        };
        if (attempts[0].Start != left.SelectedConnector || attempts[0].End != right.SelectedConnector)
        {
            attempts.Add((left.SelectedConnector, right.SelectedConnector));
        }

        string failure = "Nenhum conector livre para ligar os dois dispositivos.";
        string failureCode = IndividualReasonNoFreeConnector;
        for (int attempt = 0; attempt < attempts.Count; attempt++)
        {
            if (attempt > 0)
            {
                LogDestination(PairRetryMarker, pair!, failure);
            }

            ConnectorInfo? start = attempts[attempt].Start;
            ConnectorInfo? end = attempts[attempt].End;
            if (start?.Origin == null || end?.Origin == null || start.IsConnected || end.IsConnected)
            {
                failure = "Nenhum conector livre para ligar os dois dispositivos.";
                failureCode = IndividualReasonNoFreeConnector;
                LogDestination(DestRejectMarker, pair!, failure);
                continue;
            }

            // Each facing is turned toward the other end, so the start leaves toward the
            // destination and the end direction points out of its device toward the start.
            XYZ? startDirection = AlignDirection(start.Direction, end.Origin - start.Origin);
            XYZ? endDirection = AlignDirection(end.Direction, start.Origin - end.Origin);
            List<XYZ> points = startDirection == null || endDirection == null
                ? new List<XYZ>()
                : BuildRoutePoints(start.Origin, startDirection, end.Origin, endDirection, options);
            ElviRel.Utils.Logger.Info(string.Format(CultureInfo.InvariantCulture, "[{0}] {1} direções: início={2} fim={3}", RouteDirectionsMarker, pair!.PairStableKey, startDirection, endDirection));
            ElviRel.Utils.Logger.Info(string.Format(CultureInfo.InvariantCulture, "[{0}] {1} pontos: {2}", RoutePathPointsMarker, pair.PairStableKey, points.Count));
            for (int index = 0; index < points.Count; index++)
            {
                ElviRel.Utils.Logger.Info(string.Format(CultureInfo.InvariantCulture, "[{0}] {1} #{2} {3}", RoutePointMarker, pair.PairStableKey, index, points[index]));
            }

            if (points.Count < 2)
            {
                failure = "Os conectores dos dois dispositivos coincidem; não há trecho a criar.";
                failureCode = IndividualReasonInvalidGeometryCandidate;
                LogDestination(DestRejectMarker, pair, failure);
                continue;
            }

            LogDestination(DestAcceptMarker, pair, string.Empty);
            List<Conduit> conduits = CreateConduits(points, options);
            if (conduits.Count == 0)
            {
                failure = "Nenhum trecho de conduíte pôde ser criado.";
                failureCode = IndividualReasonInvalidGeometryCandidate;
                LogDestination(DestRejectMarker, pair, failure);
                continue;
            }

            ConduitHelper.ConnectToNearestConnector(conduits[0], left.Device);
            ConduitHelper.ConnectToNearestConnector(conduits[conduits.Count - 1], right.Device);
            LogDestination(DestConnectMarker, pair, string.Format(CultureInfo.InvariantCulture, "{0} trecho(s)", conduits.Count));
            return true;
        }

        AddRejection(rejections, new RejectionRecord(failureCode, failure, left.DeviceIdValue, left.DeviceStableKey));
        return false;
    }

    private static void LogDestination(string marker, ClusterPair pair, string detail)
    {
        ElviRel.Utils.Logger.Info(string.Format(CultureInfo.InvariantCulture, "[{0}] {1} {2}", marker, pair?.PairStableKey, detail));
    }
}
