/*
 * Turns a selection of Revit elements into conduit runs between pairs of devices. Run passes each
 * element through ExtractEndpoint, which accepts family instances that have a free conduit-domain
 * connector and turns the rest into RejectionRecords normalized by AddRejection. Accepted
 * endpoints are grouped by BuildClusters, reordered by SortClusters and cut into consecutive pairs
 * by PairClusters. Run hands each pair to RouteEndpointPair and counts the successes. Other
 * helpers here pick the connector that best faces a counterpart, lay out a path of points with
 * BuildRoutePoints, and turn consecutive points into conduits joined by elbows. CreatedConduits
 * and LastRunStatusMessage are reset at the start of each Run and describe only that run.
 */
#nullable enable
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ElviRel.Comandos.Eletrica.CriarConduites.Routing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElviRel.Comandos.Eletrica.CriarConduites;

public partial class ConduitBuilder
{
    /// <summary>
    /// Document that conduits are created in. Run rejects any element whose Document is set and is
    /// not equal to this one.
    /// </summary>
    private readonly Document _document;
    /// <summary>
    /// Options read by CreateConduits for the conduit type, diameter and service mark. Run also
    /// passes them to RouteEndpointPair for every pair.
    /// </summary>
    private readonly ConduitOptions _settings;
    /// <summary>
    /// Maps a Z coordinate to a Level. ExtractEndpoint calls it with a connector origin's Z and
    /// CreateConduits with a segment start's Z. ExtractEndpoint reads the result through
    /// null-conditional access, so a null Level only yields long.MinValue, an empty name and NaN
    /// elevation in the LevelInfo hint.
    /// </summary>
    private readonly Func<double, Level> _levelResolver;

    /// <summary>
    /// Null until the first Run. Run sets it to empty at the start, then SetStatus overwrites it
    /// with either the empty-input message or the final summary built from the endpoint, pair,
    /// dropped and rejection counts.
    /// </summary>
    public string? LastRunStatusMessage { get; private set; }

    /// <summary>
    /// Called by CreateConduits right after a conduit exists and before it is marked or joined. The
    /// id is therefore already listed if SetConduitMark or JoinWithElbow throws afterwards.
    /// </summary>
    private void RegisterCreatedConduit(ElementId elementId)
    {
        CreatedConduits.Add(elementId);
    }

    /// <summary>
    /// Ids of conduits created by the current Run, in creation order across all pairs. Run clears
    /// the list first, so ids from an earlier Run never carry over. Run's last log line reports its
    /// count.
    /// </summary>
    public List<ElementId> CreatedConduits { get; } = new List<ElementId>();

    /// <summary>
    /// Stores the three collaborators without checking them. Nothing is read from the document
    /// until Run is called.
    /// </summary>
    public ConduitBuilder(Document document, ConduitOptions settings, Func<double, Level> levelResolver)
    {
        _document = document;
        _settings = settings;
        _levelResolver = levelResolver;
    }

    /// <summary>
    /// Marker and reason text kept as named constants. Only IndividualEndpointRejectMarker is
    /// internal, so it alone can be referenced from other types in the assembly.
    /// </summary>
    private const string DestRejectMarker = "DEST_REJECT";
    private const string DestAcceptMarker = "DEST_ACCEPT";
    private const string DestConnectMarker = "DEST_CONNECT";
    private const string PairRetryMarker = "PAIR_RETRY";
    internal const string IndividualEndpointRejectMarker = "INDIVIDUAL_ENDPOINT_REJECT";
    private const string IndividualPipelineInputMarker = "INDIVIDUAL_PIPELINE_INPUT";
    private const string IndividualPipelineSortMarker = "INDIVIDUAL_PIPELINE_SORT";
    private const string IndividualPipelinePairMarker = "INDIVIDUAL_PIPELINE_PAIR";
    private const string IndividualPipelineRouteMarker = "INDIVIDUAL_PIPELINE_ROUTE";
    private const string IndividualPipelineBuildMarker = "INDIVIDUAL_PIPELINE_BUILD";
    private const string IndividualPipelinePairOutcomeMarker = "INDIVIDUAL_PIPELINE_PAIR_OUTCOME";
    private const string IndividualPipelineStatusMarker = "INDIVIDUAL_PIPELINE_STATUS";
    private const string IndividualPipelineSummaryMarker = "INDIVIDUAL_PIPELINE_SUMMARY";
    private const string IndividualPipelineClusterMarker = "INDIVIDUAL_PIPELINE_CLUSTER";
    private const string EndpointExtractMarker = "ENDPOINT_EXTRACT";
    private const string EndpointDevicePosMarker = "ENDPOINT_DEVICE_POS";
    private const string EndpointConnectorMarker = "ENDPOINT_CONNECTOR";
    private const string EndpointSelectedMarker = "ENDPOINT_SELECTED";
    private const string RoutePathPointsMarker = "ROUTE_PATH_POINTS";
    private const string RoutePointMarker = "ROUTE_POINT";
    private const string RouteDirectionsMarker = "ROUTE_DIRECTIONS";
    private const string IndividualReasonLinkedElement = "linked_element";
    private const string IndividualReasonNoConduitConnector = "no_conduit_connector";
    private const string IndividualReasonNoFreeConnector = "no_free_connector";
    private const string IndividualReasonOddEndpointDrop = "odd_endpoint_drop";
    private const string IndividualReasonInvalidGeometryCandidate = "invalid_geometry_candidate";

    /// <summary>
    /// Re-sorts a clustering result for pairing. Clusters are ordered by ordinal, then by stable
    /// key. Within each cluster, endpoints go from highest connector elevation to lowest. A null or
    /// empty plan gives an empty ClusterSet rather than null, so callers can read both lists
    /// without checks.
    /// </summary>
    private static ClusterSet SortClusters(RoutingPlan plan)
    {
        if (plan == null || plan.Clusters == null || plan.Clusters.Count == 0)
        {
            return new ClusterSet(
                Array.Empty<EndpointCluster>(),
                Array.Empty<EndpointInfo>());
        }

        // A null cluster sorts first because its ordinal becomes int.MinValue. Ties on ordinal
        // fall back to ordinal comparison of the stable key, so the order does not depend on
        // culture.
        List<EndpointCluster> orderedClusters = plan.Clusters
            .OrderBy((EndpointCluster cluster) => cluster?.ClusterOrdinal ?? int.MinValue)
            .ThenBy((EndpointCluster cluster) => cluster?.ClusterStableKey ?? string.Empty, StringComparer.Ordinal)
            .ToList();

        List<EndpointCluster> sortedClusters = new List<EndpointCluster>(orderedClusters.Count);
        List<EndpointInfo> flattened = new List<EndpointInfo>(plan.FlattenedEndpoints?.Count ?? 0);
        foreach (EndpointCluster cluster in orderedClusters)
        {
            // OrderByElevationDesc puts the highest endpoint first. PairClusters then pairs
            // positions 0–1, 2–3 and so on, so this order decides who is paired with whom and
            // which endpoint is left over.
            IReadOnlyList<EndpointInfo> sortedEndpoints = EndpointOrdering.OrderByElevationDesc(cluster?.Endpoints);
            // A null cluster is rebuilt with ordinal -1 and an empty key. OrderByElevationDesc
            // returns an empty list for its null endpoints, so it contributes nothing to the
            // flattened list.
            sortedClusters.Add(new EndpointCluster(
                cluster?.ClusterOrdinal ?? -1,
                cluster?.ClusterStableKey ?? string.Empty,
                sortedEndpoints));
            // The flattened list is the concatenation of the already-sorted clusters. Its order
            // matches the cluster order and then the elevation order inside each cluster.
            flattened.AddRange(sortedEndpoints);
        }

        return new ClusterSet(sortedClusters, flattened);
    }

    /// <summary>
    /// Groups endpoints whose connector origins lie within thresholdFt of each other in Manhattan
    /// XY distance, using union-find. Grouping is transitive: with a threshold of 2, A–B at 1.5 and
    /// B–C at 1.8 put A, B and C together even if A–C is 3.3. Empty or null input gives an empty
    /// plan that still records the threshold.
    /// </summary>
    private static RoutingPlan BuildClusters(IEnumerable<EndpointInfo>? endpoints, double thresholdFt)
    {
        // Endpoints are ordered before indexing, so union-find indices, the choice of roots and
        // group contents come out the same for the same input in any order.
        IReadOnlyList<EndpointInfo> ordered = EndpointOrdering.OrderEndpoints(endpoints);
        if (ordered.Count == 0)
        {
            return new RoutingPlan(Array.Empty<EndpointCluster>(), Array.Empty<EndpointInfo>(), thresholdFt);
        }

        int count = ordered.Count;
        // Every endpoint starts as its own root with rank 0. parents[i] == i marks a root.
        int[] parents = new int[count];
        int[] ranks = new int[count];
        for (int index = 0; index < count; index++)
        {
            parents[index] = index;
            ranks[index] = 0;
        }

        // Every unordered pair is compared once, so n endpoints take n(n−1)/2 distance checks. For
        // example, 4 endpoints take 6 checks.
        for (int first = 0; first < count; first++)
        {
            for (int second = first + 1; second < count; second++)
            {
                double distance = ManhattanDistance(ordered[first], ordered[second]);
                // Non-finite distances come from a missing origin or non-finite X/Y in
                // ManhattanDistance. They never join two endpoints, so such an endpoint can stay
                // alone in its own group.
                if (double.IsNaN(distance) || double.IsInfinity(distance))
                {
                    continue;
                }

                // The threshold is inclusive: a distance exactly equal to thresholdFt still merges
                // the two endpoints.
                if (distance <= thresholdFt)
                {
                    Union(parents, ranks, first, second);
                }
            }
        }

        // Groups are keyed by their final root. Members are added in the ordered sequence, so each
        // group keeps the global endpoint order.
        Dictionary<int, List<EndpointInfo>> groupsByRoot = new Dictionary<int, List<EndpointInfo>>();
        for (int index = 0; index < count; index++)
        {
            int root = FindRoot(parents, index);
            if (!groupsByRoot.TryGetValue(root, out List<EndpointInfo>? group))
            {
                group = new List<EndpointInfo>();
                groupsByRoot[root] = group;
            }

            group.Add(ordered[index]);
        }

        // Each group is re-sorted with CompareEndpoints. This guarantees its element 0 is the
        // group's smallest member, which the next step relies on.
        IEnumerable<IReadOnlyList<EndpointInfo>> groups = groupsByRoot.Values
            .Select((List<EndpointInfo> group) => EndpointOrdering.OrderEndpoints(group));

        // Groups are ordered by comparing their first members. Every group has at least one
        // member, so group[0] exists.
        List<IReadOnlyList<EndpointInfo>> orderedGroups = groups
            .OrderBy((IReadOnlyList<EndpointInfo> group) => group[0], Comparer<EndpointInfo>.Create(EndpointOrdering.CompareEndpoints))
            .ToList();

        List<EndpointCluster> clusters = new List<EndpointCluster>(orderedGroups.Count);
        List<EndpointInfo> flattened = new List<EndpointInfo>(count);
        for (int ordinal = 0; ordinal < orderedGroups.Count; ordinal++)
        {
            IReadOnlyList<EndpointInfo> group = orderedGroups[ordinal];
            // Ordinals are assigned 0, 1, 2… in this final group order. The cluster key combines
            // the ordinal with the lead member's device key.
            string clusterKey = BuildClusterKey(ordinal, group);
            clusters.Add(new EndpointCluster(ordinal, clusterKey, group));
            flattened.AddRange(group);
        }

        return new RoutingPlan(clusters, flattened, thresholdFt);
    }

    /// <summary>
    /// Finds the root of index and halves the path on the way. Each visited node is pointed at its
    /// grandparent before stepping. For the chain 3→2→1→0, a call from 3 sets parents[3] to 1,
    /// moves to 1, sets parents[1] to 0, moves to 0 and returns 0.
    /// </summary>
    private static int FindRoot(int[] parents, int index)
    {
        while (parents[index] != index)
        {
            parents[index] = parents[parents[index]];
            index = parents[index];
        }

        return index;
    }

    /// <summary>
    /// Merges the sets of first and second by rank. The shallower tree is hung under the deeper
    /// one, so ranks grow only when two equal-rank roots meet.
    /// </summary>
    private static void Union(int[] parents, int[] ranks, int first, int second)
    {
        int firstRoot = FindRoot(parents, first);
        int secondRoot = FindRoot(parents, second);
        if (firstRoot == secondRoot)
        {
            return;
        }

        if (ranks[firstRoot] < ranks[secondRoot])
        {
            parents[firstRoot] = secondRoot;
            return;
        }

        if (ranks[firstRoot] > ranks[secondRoot])
        {
            parents[secondRoot] = firstRoot;
            return;
        }

        // With equal ranks, the second root goes under the first and the first root's rank grows
        // by one. For example, two singletons of rank 0 leave firstRoot with rank 1.
        parents[secondRoot] = firstRoot;
        ranks[firstRoot]++;
    }

    /// <summary>
    /// Builds the cluster key from a format template, the ordinal and a lead key. The lead key is
    /// the first endpoint's DeviceStableKey. Separate fixed texts are used when that key is null or
    /// when the list is null or empty.
    /// </summary>
    private static string BuildClusterKey(int ordinal, IReadOnlyList<EndpointInfo>? endpoints)
    {
        string leadKey = endpoints is { Count: > 0 }
            ? endpoints[0]?.DeviceStableKey ?? StringCipher.DecryptString(Module.bgj.iah, Module.dh.dux, Module.dg.duv)
            : StringCipher.DecryptString(Module.bgi.iaf, Module.dh.dux, Module.dg.duv);
        return string.Format(
            CultureInfo.InvariantCulture,
            StringCipher.DecryptString(Module.bgk.iaj, Module.dh.dux, Module.dg.duv),
            ordinal,
            leadKey);
    }

    /// <summary>
    /// Returns |Δx| + |Δy| between the two selected connector origins and ignores Z. For example,
    /// origins (0,0,5) and (3,−4,0) give 3 + 4 = 7. A missing endpoint, connector or origin, or a
    /// non-finite delta, gives PositiveInfinity, which BuildClusters treats as never close.
    /// </summary>
    private static double ManhattanDistance(EndpointInfo? first, EndpointInfo? second)
    {
        XYZ? firstOrigin = first?.SelectedConnector?.Origin;
        XYZ? secondOrigin = second?.SelectedConnector?.Origin;
        if (firstOrigin == null || secondOrigin == null)
        {
            return double.PositiveInfinity;
        }

        double deltaX = firstOrigin.X - secondOrigin.X;
        double deltaY = firstOrigin.Y - secondOrigin.Y;
        if (double.IsNaN(deltaX) || double.IsInfinity(deltaX) || double.IsNaN(deltaY) || double.IsInfinity(deltaY))
        {
            return double.PositiveInfinity;
        }

        return Math.Abs(deltaX) + Math.Abs(deltaY);
    }

    /// <summary>
    /// Turns one element into either an accepted EndpointInfo or a RejectionRecord. An element is
    /// accepted only if it is a FamilyInstance with an MEP connector set that holds at least one
    /// conduit-domain connector with an origin that is not yet connected. The connector with the
    /// ordinally smallest description key is selected. Each step logs what it saw, so a rejection
    /// can be traced in the log.
    /// </summary>
    private EndpointOutcome ExtractEndpoint(Element element)
    {
        // A null element is rejected with id long.MinValue and a fixed device key, because there
        // is no element to build a key from.
        if (element == null)
        {
            return EndpointOutcome.Reject(new RejectionRecord(
                StringCipher.DecryptString(Module.bgl.ial, Module.dh.dux, Module.dg.duv),
                StringCipher.DecryptString(Module.bgm.ian, Module.dh.dux, Module.dg.duv),
                long.MinValue,
                StringCipher.DecryptString(Module.bgn.iap, Module.dh.dux, Module.dg.duv)));
        }

        FamilyInstance? device = element as FamilyInstance;
        if (device == null)
        {
            // long.MinValue stands in for the id value when the element has no Id. BuildDeviceKey
            // still adds the element's UniqueId.
            long elementIdValue = element.Id != null ? ElviRel.Utils.ElementIdConverter.GetIdValue(element.Id) : long.MinValue;
            return EndpointOutcome.Reject(new RejectionRecord(
                StringCipher.DecryptString(Module.bgo.iar, Module.dh.dux, Module.dg.duv),
                StringCipher.DecryptString(Module.bgp.iat, Module.dh.dux, Module.dg.duv),
                elementIdValue,
                BuildDeviceKey(element, elementIdValue)));
        }

        long deviceId = device.Id != null ? ElviRel.Utils.ElementIdConverter.GetIdValue(device.Id) : long.MinValue;
        string deviceKey = BuildDeviceKey(device, deviceId);
        // The category and family names are only used for the log line below. Each falls back,
        // ending in a fixed text, so the format call never gets a null name.
        string categoryName = device.Category?.Name ?? StringCipher.DecryptString(Module.bgq.iav, Module.dh.dux, Module.dg.duv);
        string familyName = device.Symbol?.FamilyName
            ?? device.Name
            ?? StringCipher.DecryptString(Module.bgr.iax, Module.dh.dux, Module.dg.duv);
        ElviRel.Utils.Logger.Info(string.Format(
            CultureInfo.InvariantCulture,
            StringCipher.DecryptString(Module.bgs.iaz, Module.dh.dux, Module.dg.duv),
            StringCipher.DecryptString(Module.bgt.ibb, Module.dh.dux, Module.dg.duv),
            deviceId,
            categoryName,
            familyName,
            deviceKey));

        // The device position is read only to be logged. Instances without a point location log a
        // separate message and are not rejected.
        XYZ? devicePosition = (device.Location as LocationPoint)?.Point;
        if (devicePosition != null)
        {
            ElviRel.Utils.Logger.Info(string.Format(
                CultureInfo.InvariantCulture,
                StringCipher.DecryptString(Module.bgu.ibd, Module.dh.dux, Module.dg.duv),
                StringCipher.DecryptString(Module.bgv.ibf, Module.dh.dux, Module.dg.duv),
                deviceId,
                devicePosition.X,
                devicePosition.Y,
                devicePosition.Z));
        }
        else
        {
            ElviRel.Utils.Logger.Info(string.Format(
                CultureInfo.InvariantCulture,
                StringCipher.DecryptString(Module.bgw.ibh, Module.dh.dux, Module.dg.duv),
                StringCipher.DecryptString(Module.bgx.ibj, Module.dh.dux, Module.dg.duv),
                deviceId));
        }

        // A FamilyInstance without an MEP model or connector manager is rejected here, before any
        // connector is read.
        ConnectorSet? connectors = device.MEPModel?.ConnectorManager?.Connectors;
        if (connectors == null)
        {
            return EndpointOutcome.Reject(new RejectionRecord(
                StringCipher.DecryptString(Module.bgy.ibl, Module.dh.dux, Module.dg.duv),
                StringCipher.DecryptString(Module.bgz.ibn, Module.dh.dux, Module.dg.duv),
                deviceId,
                deviceKey));
        }

        List<ConnectorInfo> candidates = new List<ConnectorInfo>();
        bool hasElectricalConnector = false;
        bool hasConduitConnector = false;
        int connectorIndex = 0;
        // Every connector is logged, whatever its domain. Only conduit-domain connectors can
        // become candidates below.
        foreach (Connector connector in connectors)
        {
            if (connector == null)
            {
                continue;
            }

            Domain domain = connector.Domain;
            ConnectorType connectorType = connector.ConnectorType;
            XYZ? origin = null;
            // Origin and IsConnected are not read on Reference connectors. These connectors stay
            // without an origin and are never candidates.
            if (connectorType != ConnectorType.Reference)
            {
                origin = connector.Origin;
            }

            XYZ? direction = null;
            // Any exception while reading the coordinate system is swallowed and leaves direction
            // null. The connector is not dropped for this reason.
            try
            {
                direction = connector.CoordinateSystem?.BasisZ;
            }
            catch
            {
            }

            bool isConnected = false;
            if (connectorType != ConnectorType.Reference)
            {
                try
                {
                    isConnected = connector.IsConnected;
                }
                catch
                {
                    isConnected = false;
                }
            }

            // These flags record whether any electrical or conduit connector exists.
            // ConduitFamilyNames.ResolveFamilyName uses them for the message when no candidate is
            // found.
            if (domain == Domain.DomainElectrical)
            {
                hasElectricalConnector = true;
            }

            if (domain == Domain.DomainCableTrayConduit)
            {
                hasConduitConnector = true;
            }

            ElviRel.Utils.Logger.Info(string.Format(
                CultureInfo.InvariantCulture,
                StringCipher.DecryptString(Module.bha.ibp, Module.dh.dux, Module.dg.duv),
                StringCipher.DecryptString(Module.bhb.ibr, Module.dh.dux, Module.dg.duv),
                deviceId,
                connectorIndex,
                origin?.X ?? double.NaN,
                origin?.Y ?? double.NaN,
                origin?.Z ?? double.NaN,
                direction?.X ?? double.NaN,
                direction?.Y ?? double.NaN,
                direction?.Z ?? double.NaN,
                domain,
                connectorType,
                isConnected));
            // The index counts every non-null connector of the device, including non-conduit ones.
            // Log entries can therefore be matched to the ConnectorSet iteration order.
            connectorIndex++;

            // Only conduit-domain connectors with an origin are kept. A conduit connector whose
            // origin is null, such as a Reference one, does not count.
            if (domain == Domain.DomainCableTrayConduit && origin != null)
            {
                XYZ? facing = direction;
                // A missing or zero-length direction is stored as the zero vector rather than
                // null. Routing code that normalizes directions checks IsZeroLength first.
                if (facing == null || facing.IsZeroLength())
                {
                    facing = new XYZ(0d, 0d, 0d);
                }

                // The level hint comes from the connector's own Z, not from the device's level.
                // LevelIdValue stays long.MinValue when the resolver returns null or an invalid
                // id.
                Level level = _levelResolver(origin.Z);
                long levelIdValue = long.MinValue;
                ElementId? levelId = level?.Id;
                if (levelId != null && levelId != ElementId.InvalidElementId)
                {
                    levelIdValue = ElviRel.Utils.ElementIdConverter.GetIdValue(levelId);
                }

                string levelName = level?.Name ?? string.Empty;
                LevelInfo levelHint = new LevelInfo(levelIdValue, levelName, level?.Elevation ?? double.NaN);
                candidates.Add(new ConnectorInfo(origin, facing, ConduitHelper.DescribeConnector(connector), connector.IsConnected, levelHint));
            }
        }

        // There is no usable conduit connector. The message built from the surrounding texts names
        // the family that ResolveFamilyName picks from the two domain flags.
        if (candidates.Count == 0)
        {
            string code = StringCipher.DecryptString(Module.bhc.ibt, Module.dh.dux, Module.dg.duv);
            string expectedFamily = ConduitFamilyNames.ResolveFamilyName(hasConduitConnector, hasElectricalConnector);
            return EndpointOutcome.Reject(new RejectionRecord(
                code,
                StringCipher.DecryptString(Module.bhd.ibv, Module.dh.dux, Module.dg.duv)
                    + expectedFamily
                    + StringCipher.DecryptString(Module.bhe.ibx, Module.dh.dux, Module.dg.duv),
                deviceId,
                deviceKey));
        }

        // Candidates exist but every one is already connected, so the device has nothing free to
        // route from.
        if (candidates.All((ConnectorInfo candidate) => candidate.IsConnected))
        {
            return EndpointOutcome.Reject(new RejectionRecord(
                StringCipher.DecryptString(Module.bhf.ibz, Module.dh.dux, Module.dg.duv),
                StringCipher.DecryptString(Module.bhg.icb, Module.dh.dux, Module.dg.duv),
                deviceId,
                deviceKey));
        }

        // Candidates are sorted by the ordinal order of ConduitHelper.DescribeConnector's text,
        // and the first becomes the selected connector. The same device therefore gets the same
        // selection on every run. Connected candidates can still sort first here, since only "all
        // connected" was rejected above.
        List<ConnectorInfo> sortedCandidates = candidates
            .OrderBy((ConnectorInfo candidate) => candidate.StableConnectorKey, StringComparer.Ordinal)
            .ToList();
        ConnectorInfo selected = sortedCandidates[0];
        ElviRel.Utils.Logger.Info(string.Format(
            CultureInfo.InvariantCulture,
            StringCipher.DecryptString(Module.bhh.icd, Module.dh.dux, Module.dg.duv),
            StringCipher.DecryptString(Module.bhi.icf, Module.dh.dux, Module.dg.duv),
            deviceId,
            selected.Origin?.X ?? double.NaN,
            selected.Origin?.Y ?? double.NaN,
            selected.Origin?.Z ?? double.NaN,
            selected.Direction?.X ?? double.NaN,
            selected.Direction?.Y ?? double.NaN,
            selected.Direction?.Z ?? double.NaN,
            sortedCandidates.Count));
        // The full sorted candidate list is kept so SelectConnectorFacing can later pick a
        // different connector. The endpoint's level hint is the one of the selected connector.
        return EndpointOutcome.Accept(new EndpointInfo(device, deviceKey, selected, sortedCandidates, selected.LevelHint));
    }

    /// <summary>
    /// Combines the id value and UniqueId through a format template. A null element contributes an
    /// empty UniqueId.
    /// </summary>
    private static string BuildDeviceKey(Element? element, long elementIdValue)
    {
        string uniqueId = element?.UniqueId ?? string.Empty;
        return string.Format(
            CultureInfo.InvariantCulture,
            StringCipher.DecryptString(Module.bhj.ich, Module.dh.dux, Module.dg.duv),
            elementIdValue,
            uniqueId);
    }

    /// <summary>
    /// Entry point for one batch. Run resets state, extracts endpoints, clusters, sorts and pairs
    /// them, routes each pair through RouteEndpointPair, and finishes with a status line listing
    /// counts and rejection codes. The stage logs carry running counts in the fixed order input,
    /// endpoints, rejected, clusters, pairs, dropped, routed.
    /// </summary>
    public void Run(IList<Element>? elements)
    {
        // The reset happens before the empty-input check, so a call with no elements still leaves
        // CreatedConduits empty and the status replaced.
        CreatedConduits.Clear();
        LastRunStatusMessage = string.Empty;

        int count = elements?.Count ?? 0;
        ElviRel.Utils.Logger.Info(
            $"{StringCipher.DecryptString(Module.bhk.icj, Module.dh.dux, Module.dg.duv)}{count}{StringCipher.DecryptString(Module.bhl.icl, Module.dh.dux, Module.dg.duv)}");
        LogPipelineStage(
            StringCipher.DecryptString(Module.bhm.icn, Module.dh.dux, Module.dg.duv),
            RoutingStage.Build,
            StringCipher.DecryptString(Module.bhn.icp, Module.dh.dux, Module.dg.duv),
            count,
            0,
            0,
            0,
            0,
            0,
            0);
        LogPipelineStage(
            StringCipher.DecryptString(Module.bho.icr, Module.dh.dux, Module.dg.duv),
            RoutingStage.Input,
            StringCipher.DecryptString(Module.bhp.ict, Module.dh.dux, Module.dg.duv),
            count,
            0,
            0,
            0,
            0,
            0,
            0);

        // A null or empty list stops after setting the status and writing the Input and Build
        // stage logs with zero counts. No clustering or routing happens.
        if (elements == null || elements.Count == 0)
        {
            SetStatus(StringCipher.DecryptString(Module.bhq.icv, Module.dh.dux, Module.dg.duv));
            LogPipelineStage(
                StringCipher.DecryptString(Module.bhr.icx, Module.dh.dux, Module.dg.duv),
                RoutingStage.Input,
                StringCipher.DecryptString(Module.bhs.icz, Module.dh.dux, Module.dg.duv),
                0,
                0,
                0,
                0,
                0,
                0,
                0);
            ElviRel.Utils.Logger.Info(string.Format(
                CultureInfo.InvariantCulture,
                StringCipher.DecryptString(Module.bht.idb, Module.dh.dux, Module.dg.duv),
                StringCipher.DecryptString(Module.bhu.idd, Module.dh.dux, Module.dg.duv)));
            LogPipelineStage(
                StringCipher.DecryptString(Module.bhv.idf, Module.dh.dux, Module.dg.duv),
                RoutingStage.Build,
                StringCipher.DecryptString(Module.bhw.idh, Module.dh.dux, Module.dg.duv),
                0,
                0,
                0,
                0,
                0,
                0,
                0);
            return;
        }

        List<EndpointInfo> endpoints = new List<EndpointInfo>();
        List<RejectionRecord> rejections = new List<RejectionRecord>();
        // Elements are handled one by one and in input order. A rejected element never stops the
        // loop; it only adds a record through AddRejection.
        foreach (Element element in elements)
        {
            if (element == null)
            {
                AddRejection(rejections, new RejectionRecord(
                    StringCipher.DecryptString(Module.bhx.idj, Module.dh.dux, Module.dg.duv),
                    StringCipher.DecryptString(Module.bhy.idl, Module.dh.dux, Module.dg.duv),
                    long.MinValue,
                    StringCipher.DecryptString(Module.bhz.idn, Module.dh.dux, Module.dg.duv)));
                continue;
            }

            // Multi-document safety guard: reject elements from a non-active document.
            if (element.Document != null && !element.Document.Equals(_document))
            {
                long wrongDocId = element.Id != null ? ElviRel.Utils.ElementIdConverter.GetIdValue(element.Id) : long.MinValue;
                AddRejection(rejections, new RejectionRecord(
                    StringCipher.DecryptString(Module.bia.idp, Module.dh.dux, Module.dg.duv),
                    StringCipher.DecryptString(Module.bib.idr, Module.dh.dux, Module.dg.duv),
                    wrongDocId,
                    BuildDeviceKey(element, wrongDocId)));
                continue;
            }

            // ExtractEndpoint returns a Rejection exactly when IsAccepted is false and an Endpoint
            // exactly when it is true, so the null-forgiving reads below match the two factory
            // methods.
            EndpointOutcome outcome = ExtractEndpoint(element);
            if (!outcome.IsAccepted)
            {
                AddRejection(rejections, outcome.Rejection!);
                continue;
            }

            endpoints.Add(outcome.Endpoint!);
        }

        LogPipelineStage(
            StringCipher.DecryptString(Module.bic.idt, Module.dh.dux, Module.dg.duv),
            RoutingStage.Input,
            StringCipher.DecryptString(Module.bid.idv, Module.dh.dux, Module.dg.duv),
            count,
            endpoints.Count,
            rejections.Count,
            0,
            0,
            0,
            0);

        // Passing double.MaxValue as the threshold means any two endpoints with a finite Manhattan
        // distance merge. All endpoints whose connector X and Y are finite end up in one cluster.
        RoutingPlan plan = BuildClusters(endpoints, double.MaxValue);
        ClusterSet sortedClusters = SortClusters(plan);
        // PairClusters adds a rejection for each cluster's odd leftover endpoint. From here on
        // rejections.Count includes dropped endpoints as well as extraction failures.
        PairingResult pairing = PairClusters(sortedClusters, rejections);
        // Every accepted endpoint lands in exactly one cluster, so this count equals
        // endpoints.Count.
        int endpointCount = sortedClusters.FlattenedEndpoints.Count;
        int pairCount = pairing.FlattenedPairs.Count;
        int droppedCount = pairing.DroppedEndpoints.Count;

        ElviRel.Utils.Logger.Info(string.Format(
            CultureInfo.InvariantCulture,
            StringCipher.DecryptString(Module.bie.idx, Module.dh.dux, Module.dg.duv),
            StringCipher.DecryptString(Module.bif.idz, Module.dh.dux, Module.dg.duv),
            RoutingStage.Cluster,
            plan.ManhattanThresholdFt.ToString(StringCipher.DecryptString(Module.big.ieb, Module.dh.dux, Module.dg.duv), CultureInfo.InvariantCulture),
            endpoints.Count,
            plan.Clusters.Count,
            plan.FlattenedEndpoints.Count));
        LogPipelineStage(
            StringCipher.DecryptString(Module.bih.ied, Module.dh.dux, Module.dg.duv),
            RoutingStage.Cluster,
            StringCipher.DecryptString(Module.bii.ief, Module.dh.dux, Module.dg.duv),
            count,
            endpointCount,
            rejections.Count,
            plan.Clusters.Count,
            0,
            0,
            0);

        LogPipelineStage(
            StringCipher.DecryptString(Module.bij.ieh, Module.dh.dux, Module.dg.duv),
            RoutingStage.Sort,
            StringCipher.DecryptString(Module.bik.iej, Module.dh.dux, Module.dg.duv),
            count,
            endpointCount,
            rejections.Count,
            sortedClusters.Clusters.Count,
            0,
            0,
            0);

        LogPipelineStage(
            StringCipher.DecryptString(Module.bil.iel, Module.dh.dux, Module.dg.duv),
            RoutingStage.Pair,
            StringCipher.DecryptString(Module.bim.ien, Module.dh.dux, Module.dg.duv),
            count,
            endpointCount,
            rejections.Count,
            pairing.Clusters.Count,
            pairCount,
            droppedCount,
            0);
        // Pair indices in the log are 1-based, and the Pair stage logs each pair before any
        // routing starts.
        int pairIndex = 1;
        foreach (ClusterPair pair in pairing.FlattenedPairs)
        {
            LogPairOutcome(
                RoutingStage.Pair,
                StringCipher.DecryptString(Module.bin.iep, Module.dh.dux, Module.dg.duv),
                pair,
                pairIndex,
                pairCount,
                count,
                endpointCount,
                rejections.Count,
                droppedCount,
                0);
            pairIndex++;
        }

        // Only clusters that had an odd endpoint count are logged here. Clusters with an even
        // count have a null DroppedOddEndpoint.
        foreach (PairedCluster cluster in pairing.Clusters)
        {
            if (cluster?.DroppedOddEndpoint == null)
            {
                continue;
            }

            LogDroppedEndpoint(
                cluster,
                count,
                endpointCount,
                rejections.Count,
                droppedCount);
        }

        LogPipelineStage(
            StringCipher.DecryptString(Module.bio.ier, Module.dh.dux, Module.dg.duv),
            RoutingStage.Route,
            StringCipher.DecryptString(Module.bip.iet, Module.dh.dux, Module.dg.duv),
            count,
            endpointCount,
            rejections.Count,
            pairing.Clusters.Count,
            pairCount,
            droppedCount,
            0);
        int routedCount = 0;
        pairIndex = 1;
        // Pairs are routed in the flattened order: cluster order, then pair order inside each
        // cluster. A failed pair only leaves routedCount unchanged and does not stop the loop. The
        // counter is reset to 1 so the Route logs number pairs the same way as the Pair logs.
        foreach (ClusterPair pair in pairing.FlattenedPairs)
        {
            bool routed = RouteEndpointPair(pair, _settings, rejections);
            if (routed)
            {
                routedCount++;
            }

            LogPairOutcome(
                RoutingStage.Route,
                routed
                    ? StringCipher.DecryptString(Module.bir.iex, Module.dh.dux, Module.dg.duv)
                    : StringCipher.DecryptString(Module.biq.iev, Module.dh.dux, Module.dg.duv),
                pair,
                pairIndex,
                pairCount,
                count,
                endpointCount,
                rejections.Count,
                droppedCount,
                routedCount);
            pairIndex++;
        }

        LogPipelineStage(
            StringCipher.DecryptString(Module.bis.iez, Module.dh.dux, Module.dg.duv),
            RoutingStage.Route,
            StringCipher.DecryptString(Module.bit.ifb, Module.dh.dux, Module.dg.duv),
            count,
            endpointCount,
            rejections.Count,
            pairing.Clusters.Count,
            pairCount,
            droppedCount,
            routedCount);

        // The summary groups all rejections, including dropped odd endpoints, by normalized code.
        string rejectionSummary = SummarizeRejections(rejections);
        SetStatus(string.Format(
            CultureInfo.InvariantCulture,
            StringCipher.DecryptString(Module.biu.ifd, Module.dh.dux, Module.dg.duv),
            endpointCount,
            pairCount,
            droppedCount,
            rejections.Count,
            rejectionSummary));

        ElviRel.Utils.Logger.Info(string.Format(
            CultureInfo.InvariantCulture,
            StringCipher.DecryptString(Module.biv.iff, Module.dh.dux, Module.dg.duv),
            StringCipher.DecryptString(Module.biw.ifh, Module.dh.dux, Module.dg.duv),
            count,
            endpointCount,
            rejections.Count,
            routedCount,
            pairCount,
            droppedCount,
            rejectionSummary));
        ElviRel.Utils.Logger.Info(string.Format(
            CultureInfo.InvariantCulture,
            StringCipher.DecryptString(Module.bix.ifj, Module.dh.dux, Module.dg.duv),
            endpoints.Count,
            rejections.Count));

        LogPipelineStage(
            StringCipher.DecryptString(Module.biy.ifl, Module.dh.dux, Module.dg.duv),
            RoutingStage.Build,
            StringCipher.DecryptString(Module.biz.ifn, Module.dh.dux, Module.dg.duv),
            count,
            endpointCount,
            rejections.Count,
            pairing.Clusters.Count,
            pairCount,
            droppedCount,
            routedCount);
        ElviRel.Utils.Logger.Info(
            $"{StringCipher.DecryptString(Module.bja.ifp, Module.dh.dux, Module.dg.duv)}{elements.Count}{StringCipher.DecryptString(Module.bjb.ifr, Module.dh.dux, Module.dg.duv)}{CreatedConduits.Count}{StringCipher.DecryptString(Module.bjc.ift, Module.dh.dux, Module.dg.duv)}");
    }

    /// <summary>
    /// Upper-cases the enum name without regard to culture. For example, RoutingStage.Pair gives
    /// "PAIR".
    /// </summary>
    private static string StageName(RoutingStage stage)
    {
        return stage.ToString().ToUpperInvariant();
    }

    /// <summary>
    /// Writes one stage log line with the same fixed set of counters. Stages that have not run yet
    /// pass 0, so a reader can compare counts across stages line by line. A null detail is written
    /// as empty.
    /// </summary>
    private void LogPipelineStage(
        string marker,
        RoutingStage stage,
        string detail,
        int inputCount,
        int endpointCount,
        int rejectedCount,
        int clusterCount,
        int pairCount,
        int droppedCount,
        int routedCount)
    {
        ElviRel.Utils.Logger.Info(string.Format(
            CultureInfo.InvariantCulture,
            StringCipher.DecryptString(Module.bjd.ifv, Module.dh.dux, Module.dg.duv),
            marker,
            StageName(stage),
            detail ?? string.Empty,
            inputCount,
            endpointCount,
            rejectedCount,
            clusterCount,
            pairCount,
            droppedCount,
            routedCount));
    }

    /// <summary>
    /// Logs one pair with its stage, outcome text, cleaned key, position and the running counters.
    /// A missing pair or side is written as long.MinValue ids, ordinals of -1 and a fixed key, so
    /// logging never throws on a partial pair.
    /// </summary>
    private void LogPairOutcome(
        RoutingStage stage,
        string outcome,
        ClusterPair pair,
        int pairIndex,
        int pairCount,
        int inputCount,
        int endpointCount,
        int rejectedCount,
        int droppedCount,
        int routedCount)
    {
        long leftId = pair?.Left?.DeviceIdValue ?? long.MinValue;
        long rightId = pair?.Right?.DeviceIdValue ?? long.MinValue;
        string pairKey = pair?.PairStableKey ?? StringCipher.DecryptString(Module.bje.ifx, Module.dh.dux, Module.dg.duv);
        ElviRel.Utils.Logger.Info(string.Format(
            CultureInfo.InvariantCulture,
            StringCipher.DecryptString(Module.bjf.ifz, Module.dh.dux, Module.dg.duv),
            StringCipher.DecryptString(Module.bjg.igb, Module.dh.dux, Module.dg.duv),
            StageName(stage),
            outcome ?? string.Empty,
            Sanitize(pairKey),
            pairIndex,
            pairCount,
            pair?.ClusterOrdinal ?? -1,
            pair?.PairOrdinalInCluster ?? -1,
            leftId,
            rightId,
            inputCount,
            endpointCount,
            rejectedCount,
            droppedCount,
            routedCount));
    }

    /// <summary>
    /// Logs a dropped odd endpoint using the same field layout as LogPairOutcome so both can be
    /// read with one parser. The pair-index and pair-count slots both hold the cluster's endpoint
    /// count, the pair ordinal is -1, the right id is long.MinValue and routed is 0.
    /// </summary>
    private void LogDroppedEndpoint(
        PairedCluster cluster,
        int inputCount,
        int endpointCount,
        int rejectedCount,
        int droppedCount)
    {
        EndpointInfo? dropped = cluster?.DroppedOddEndpoint;
        if (dropped == null)
        {
            return;
        }

        string dropKey = string.Format(
            CultureInfo.InvariantCulture,
            StringCipher.DecryptString(Module.bjh.igd, Module.dh.dux, Module.dg.duv),
            cluster?.ClusterOrdinal ?? -1,
            cluster?.ClusterStableKey ?? string.Empty,
            dropped.DeviceStableKey ?? string.Empty);
        ElviRel.Utils.Logger.Info(string.Format(
            CultureInfo.InvariantCulture,
            StringCipher.DecryptString(Module.bji.igf, Module.dh.dux, Module.dg.duv),
            StringCipher.DecryptString(Module.bjj.igh, Module.dh.dux, Module.dg.duv),
            StageName(RoutingStage.Pair),
            StringCipher.DecryptString(Module.bjk.igj, Module.dh.dux, Module.dg.duv),
            Sanitize(dropKey),
            cluster?.SortedEndpoints?.Count ?? 0,
            cluster?.SortedEndpoints?.Count ?? 0,
            cluster?.ClusterOrdinal ?? -1,
            -1,
            dropped.DeviceIdValue,
            long.MinValue,
            inputCount,
            endpointCount,
            rejectedCount,
            droppedCount,
            0));
    }
    /// <summary>
    /// Stores the message, with null turned into empty, and logs it on one line through Sanitize.
    /// </summary>
    private void SetStatus(string? message)
    {
        LastRunStatusMessage = message ?? string.Empty;
        ElviRel.Utils.Logger.Info(string.Format(
            CultureInfo.InvariantCulture,
            StringCipher.DecryptString(Module.bjl.igl, Module.dh.dux, Module.dg.duv),
            StringCipher.DecryptString(Module.bjm.ign, Module.dh.dux, Module.dg.duv),
            Sanitize(LastRunStatusMessage)));
    }

    /// <summary>
    /// Replaces carriage returns and line feeds with spaces and trims, so each log entry stays on
    /// one line. Null, empty or whitespace-only text becomes a fixed placeholder instead of an
    /// empty field.
    /// </summary>
    private static string Sanitize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return StringCipher.DecryptString(Module.bjn.igp, Module.dh.dux, Module.dg.duv);
        }

        return text.Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    // Maps alternative rejection codes onto their canonical form before they are stored,
    // so that the rejection summary groups by canonical codes.
    private static string NormalizeRejectCode(string? code)
    {
        // Null or blank codes map to one fixed code, so they are counted together rather than as
        // separate empty keys.
        if (string.IsNullOrWhiteSpace(code))
        {
            return StringCipher.DecryptString(Module.bjo.igr, Module.dh.dux, Module.dg.duv);
        }

        if (code == StringCipher.DecryptString(Module.bjt.ihb, Module.dh.dux, Module.dg.duv)
            || code == StringCipher.DecryptString(Module.bju.ihd, Module.dh.dux, Module.dg.duv)
            || code == StringCipher.DecryptString(Module.bjv.ihf, Module.dh.dux, Module.dg.duv)
            || code == StringCipher.DecryptString(Module.bjw.ihh, Module.dh.dux, Module.dg.duv))
        {
            return StringCipher.DecryptString(Module.bjz.ihn, Module.dh.dux, Module.dg.duv);
        }

        if (code == StringCipher.DecryptString(Module.bjx.ihj, Module.dh.dux, Module.dg.duv)
            || code == StringCipher.DecryptString(Module.bjy.ihl, Module.dh.dux, Module.dg.duv))
        {
            return StringCipher.DecryptString(Module.bka.ihp, Module.dh.dux, Module.dg.duv);
        }

        return code;
    }

    /// <summary>
    /// Stores a copy of the record with its code normalized and logs it. Records stored here
    /// therefore already carry canonical codes. A null record is ignored and not counted.
    /// </summary>
    private void AddRejection(List<RejectionRecord> rejections, RejectionRecord? rejection)
    {
        if (rejection == null)
        {
            return;
        }

        RejectionRecord normalized = new RejectionRecord(NormalizeRejectCode(rejection.Code), rejection.Message, rejection.ElementIdValue, rejection.StableDeviceKey);
        rejections.Add(normalized);
        ElviRel.Utils.Logger.Info(string.Format(
            CultureInfo.InvariantCulture,
            StringCipher.DecryptString(Module.bkb.ihr, Module.dh.dux, Module.dg.duv),
            StringCipher.DecryptString(Module.bkc.iht, Module.dh.dux, Module.dg.duv),
            normalized.ElementIdValue,
            normalized.Code,
            Sanitize(normalized.Message),
            Sanitize(normalized.StableDeviceKey)));
    }

    /// <summary>
    /// Reports whether an endpoint's selected connector has an origin with three finite
    /// coordinates. If not, reason holds one text for a missing origin and a different one for a
    /// NaN or infinite coordinate. reason is empty when the result is true.
    /// </summary>
    private static bool HasValidGeometry(EndpointInfo? endpoint, out string reason)
    {
        if (endpoint?.SelectedConnector?.Origin == null)
        {
            reason = StringCipher.DecryptString(Module.bkd.ihv, Module.dh.dux, Module.dg.duv);
            return false;
        }

        XYZ origin = endpoint.SelectedConnector.Origin;
        if (double.IsNaN(origin.X) || double.IsInfinity(origin.X) || double.IsNaN(origin.Y) || double.IsInfinity(origin.Y) || double.IsNaN(origin.Z) || double.IsInfinity(origin.Z))
        {
            reason = StringCipher.DecryptString(Module.bke.ihx, Module.dh.dux, Module.dg.duv);
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Builds one line listing each normalized code with its count, sorted by ordinal code order
    /// and joined by a fixed separator. For example, three records with codes B, A, B give an entry
    /// for A with 1 followed by one for B with 2. A null or empty list gives a fixed text.
    /// </summary>
    private static string SummarizeRejections(IReadOnlyList<RejectionRecord>? rejections)
    {
        if (rejections == null || rejections.Count == 0)
        {
            return StringCipher.DecryptString(Module.bkf.ihz, Module.dh.dux, Module.dg.duv);
        }

        return string.Join(
            StringCipher.DecryptString(Module.bkg.iib, Module.dh.dux, Module.dg.duv),
            rejections.GroupBy((RejectionRecord record) => ConduitBuilder.NormalizeRejectCode(record?.Code), StringComparer.Ordinal)
                .OrderBy((IGrouping<string, RejectionRecord> group) => group.Key, StringComparer.Ordinal)
                .Select((IGrouping<string, RejectionRecord> group) => string.Format(
                    CultureInfo.InvariantCulture,
                    StringCipher.DecryptString(Module.bxr.jiy, Module.dh.dux, Module.dg.duv),
                    group.Key,
                    group.Count())));
    }

    /// <summary>
    /// Pairs endpoints inside each cluster by position: 0 with 1, 2 with 3, and so on. Pairs never
    /// cross clusters. The result keeps per-cluster pairs, all pairs in order, every paired
    /// endpoint and every dropped endpoint. Null or empty input gives empty lists and adds no
    /// rejections.
    /// </summary>
    private PairingResult PairClusters(ClusterSet? clusterSet, List<RejectionRecord> rejections)
    {
        if (clusterSet == null || clusterSet.Clusters == null || clusterSet.Clusters.Count == 0)
        {
            return new PairingResult(
                Array.Empty<PairedCluster>(),
                Array.Empty<ClusterPair>(),
                Array.Empty<EndpointInfo>(),
                Array.Empty<EndpointInfo>());
        }

        List<EndpointCluster> orderedClusters = clusterSet.Clusters
            .OrderBy((EndpointCluster cluster) => cluster?.ClusterOrdinal ?? int.MinValue)
            .ThenBy((EndpointCluster cluster) => cluster?.ClusterStableKey ?? string.Empty, StringComparer.Ordinal)
            .ToList();

        List<PairedCluster> pairedClusters = new List<PairedCluster>(orderedClusters.Count);
        List<ClusterPair> allPairs = new List<ClusterPair>();
        List<EndpointInfo> pairedEndpoints = new List<EndpointInfo>();
        List<EndpointInfo> droppedEndpoints = new List<EndpointInfo>();

        foreach (EndpointCluster cluster in orderedClusters)
        {
            int clusterOrdinal = cluster?.ClusterOrdinal ?? -1;
            string clusterKey = cluster?.ClusterStableKey ?? string.Empty;
            IReadOnlyList<EndpointInfo> clusterEndpoints = cluster?.Endpoints ?? Array.Empty<EndpointInfo>();
            List<ClusterPair> clusterPairs = new List<ClusterPair>(clusterEndpoints.Count / 2);
            int pairOrdinal = 0;
            // The loop stops once fewer than two endpoints remain. Pair ordinals restart at 0 in
            // each cluster and count up by one per pair.
            for (int index = 0; index + 1 < clusterEndpoints.Count; index += 2)
            {
                EndpointInfo left = clusterEndpoints[index];
                EndpointInfo right = clusterEndpoints[index + 1];
                ClusterPair pair = new ClusterPair(clusterOrdinal, clusterKey, pairOrdinal, left, right);
                clusterPairs.Add(pair);
                allPairs.Add(pair);
                pairedEndpoints.Add(left);
                pairedEndpoints.Add(right);
                pairOrdinal++;
            }

            EndpointInfo? dropped = null;
            // With an odd count the last endpoint is dropped. After SortClusters this is the
            // lowest one by elevation and tie-breakers. For 5 endpoints, pairs (0,1) and (2,3) are
            // made, index 4 is dropped, and the rejection message gets 4 as the last format
            // argument.
            if (clusterEndpoints.Count % 2 != 0)
            {
                dropped = clusterEndpoints[clusterEndpoints.Count - 1];
                droppedEndpoints.Add(dropped);
                AddRejection(rejections, new RejectionRecord(
                    StringCipher.DecryptString(Module.bkh.iid, Module.dh.dux, Module.dg.duv),
                    string.Format(
                        CultureInfo.InvariantCulture,
                        StringCipher.DecryptString(Module.bki.iif, Module.dh.dux, Module.dg.duv),
                        clusterOrdinal,
                        clusterKey,
                        clusterEndpoints.Count - 1),
                    dropped?.DeviceIdValue ?? long.MinValue,
                    dropped?.DeviceStableKey ?? StringCipher.DecryptString(Module.bkj.iih, Module.dh.dux, Module.dg.duv)));
            }

            pairedClusters.Add(new PairedCluster(
                clusterOrdinal,
                clusterKey,
                clusterEndpoints,
                clusterPairs,
                dropped));
        }

        return new PairingResult(pairedClusters, allPairs, pairedEndpoints, droppedEndpoints);
    }

    /// <summary>
    /// Returns a unit vector for direction, flipped if its negation scores higher against reference
    /// under ConnectorSelector.NormalizedDot; on a tie the unflipped vector is kept. If direction
    /// is missing or zero, the normalized reference is returned. If both are missing or zero, the
    /// result is null.
    /// </summary>
    private XYZ? AlignDirection(XYZ? direction, XYZ? reference)
    {
        if (reference == null || reference.IsZeroLength())
        {
            if (direction == null || direction.IsZeroLength())
            {
                return null;
            }

            return direction.Normalize();
        }

        XYZ? normalizedReference = reference.Normalize();
        if (normalizedReference == null || normalizedReference.IsZeroLength())
        {
            return null;
        }

        if (direction == null || direction.IsZeroLength())
        {
            return normalizedReference;
        }

        XYZ? normalizedDirection = direction.Normalize();
        if (normalizedDirection == null || normalizedDirection.IsZeroLength())
        {
            return normalizedReference;
        }

        double forwardScore = ConnectorSelector.NormalizedDot(normalizedDirection, normalizedReference);
        double reverseScore = ConnectorSelector.NormalizedDot(normalizedDirection.Negate(), normalizedReference);

        return reverseScore > forwardScore ? normalizedDirection.Negate() : normalizedDirection;
    }

    /// <summary>
    /// Picks the connector candidate that points best toward the counterpart's selected origin.
    /// Candidates without an origin or direction, already connected ones, and ones sitting on the
    /// target are skipped. Each remaining candidate is scored with ConnectorSelector.NormalizedDot
    /// between its direction and the direction to the target. With no candidates the current
    /// selection is returned; with no target, or when nothing scores, the first candidate is
    /// returned.
    /// </summary>
    private ConnectorInfo? SelectConnectorFacing(EndpointInfo endpoint, EndpointInfo? counterpart)
    {
        IReadOnlyList<ConnectorInfo>? candidates = endpoint?.ConnectorCandidates;
        if (candidates == null || candidates.Count == 0)
        {
            return endpoint?.SelectedConnector;
        }

        XYZ? target = counterpart?.SelectedConnector?.Origin;
        if (target == null)
        {
            return candidates[0];
        }

        ConnectorInfo best = candidates[0];
        double bestScore = double.NegativeInfinity;
        foreach (ConnectorInfo candidate in candidates)
        {
            if (candidate?.Origin == null || candidate.Direction == null)
            {
                continue;
            }

            if (candidate.IsConnected)
            {
                continue;
            }

            XYZ toTarget = target - candidate.Origin;
            if (toTarget == null || toTarget.IsZeroLength())
            {
                continue;
            }

            XYZ toTargetNormalized = toTarget.Normalize();
            if (toTargetNormalized == null || toTargetNormalized.IsZeroLength())
            {
                continue;
            }

            XYZ dir = candidate.Direction;
            if (dir == null || dir.IsZeroLength())
            {
                continue;
            }

            XYZ dirNormalized = dir.Normalize();
            if (dirNormalized == null || dirNormalized.IsZeroLength())
            {
                continue;
            }

            double dot = dirNormalized.DotProduct(toTargetNormalized);
            double score = ConnectorSelector.NormalizedDot(dirNormalized, toTargetNormalized);
            // A bonus of 0.01 keeps the connector already chosen by ExtractEndpoint unless another
            // candidate scores more than 0.01 higher.
            if (candidate.StableConnectorKey == endpoint!.SelectedConnector?.StableConnectorKey)
            {
                score += 0.01;
            }

            ElviRel.Utils.Logger.Info(string.Format(
                CultureInfo.InvariantCulture,
                StringCipher.DecryptString(Module.blk.ikj, Module.dh.dux, Module.dg.duv),
                endpoint.DeviceIdValue, candidate.Origin.X, candidate.Origin.Y, candidate.Origin.Z, candidate.Direction.X, candidate.Direction.Y, candidate.Direction.Z, toTargetNormalized.X, toTargetNormalized.Y, toTargetNormalized.Z, dot, score));

            // The comparison is strict, so on equal scores the earlier candidate in sorted key
            // order wins.
            if (score > bestScore)
            {
                bestScore = score;
                best = candidate;
            }
        }

        ElviRel.Utils.Logger.Info(string.Format(
            CultureInfo.InvariantCulture,
            StringCipher.DecryptString(Module.bll.ikl, Module.dh.dux, Module.dg.duv),
            endpoint!.DeviceIdValue, best.Origin.X, best.Origin.Y, best.Origin.Z, best.Direction.X, best.Direction.Y, best.Direction.Z, bestScore));
        return best;
    }

    /// <summary>
    /// Produces the polyline of points a conduit run follows from start to end. With an offset path
    /// it climbs or drops to one height, crosses and returns. Otherwise it tries a single corner
    /// where the two connector directions meet in plan. If that fails it leaves each connector with
    /// a short stub and joins the stubs by a diagonal, a 45° dogleg or a direct leg. Each result
    /// passes through SimplifyPath. Any null input gives an empty list.
    /// </summary>
    private List<XYZ> BuildRoutePoints(XYZ start, XYZ startDirection, XYZ end, XYZ endDirection, ConduitOptions options)
    {
        List<XYZ> points = new List<XYZ>();
        if (start == null || end == null || startDirection == null || endDirection == null)
        {
            return points;
        }

        // The offset path ignores both directions. It goes start → start at offsetZ → end at
        // offsetZ → end, at ceiling height when IsOffsetPathToCeiling is set and at floor height
        // otherwise. AppendPoint drops a vertical leg that is already at that height.
        if (options.HasOffsetPath)
        {
            double offsetZ = options.IsOffsetPathToCeiling ? options.CeilingHeight : options.FloorHeight;
            XYZ startAtOffset = new XYZ(start.X, start.Y, offsetZ);
            XYZ endAtOffset = new XYZ(end.X, end.Y, offsetZ);
            List<XYZ> offsetPoints = new List<XYZ>(){ start };
            AppendPoint(offsetPoints, startAtOffset);
            AppendPoint(offsetPoints, endAtOffset);
            AppendPoint(offsetPoints, end);
            return SimplifyPath(offsetPoints);
        }

        // Near-equal coordinates are snapped to the start's value so a nearly aligned pair runs
        // straight. For example, start.X 2.000 and end.X 2.010 differ by less than 0.0164, so
        // target.X becomes 2.000. The path then ends at this target, not at end itself.
        double targetX = Math.Abs(start.X - end.X) < 0.0164 ? start.X : end.X;
        double targetY = Math.Abs(start.Y - end.Y) < 0.0164 ? start.Y : end.Y;
        double targetZ = Math.Abs(start.Z - end.Z) < RoutingThresholds.MinSegmentLengthFt ? start.Z : end.Z;
        XYZ target = new XYZ(targetX, targetY, targetZ);

        points.Add(start);
        // If target is closer to start than MinSegmentLengthFt, the list holds only start.
        // CreateConduits needs at least two points, so it builds nothing.
        double distance = start.DistanceTo(target);
        if (distance < RoutingThresholds.MinSegmentLengthFt)
        {
            return points;
        }

        double deltaX = target.X - start.X;
        double deltaY = target.Y - start.Y;
        double startDirX = startDirection.X;
        double startDirY = startDirection.Y;
        double endDirX = endDirection.X;
        double endDirY = endDirection.Y;
        // Solves start + s·startDir = target + t·endDir in plan. This determinant is near zero
        // when the two directions are parallel, and the corner attempt is skipped then. For
        // example, start (0,0) facing (1,0) and target (5,3) facing (0,−1) give det 1, s = 5 and t
        // = 3, so the corner is (5,0).
        double determinant = -startDirX * endDirY + endDirX * startDirY;
        if (Math.Abs(determinant) > 0.01)
        {
            double startParam = (-deltaX * endDirY + deltaY * endDirX) / determinant;
            double endParam = (startDirX * deltaY - startDirY * deltaX) / determinant;

            // The corner must lie ahead of start along its direction and ahead of target along its
            // direction, by at least MinSegmentLengthFt each. The path is then start → corner at
            // start Z → corner at target Z → target.
            if (startParam >= RoutingThresholds.MinSegmentLengthFt && endParam >= RoutingThresholds.MinSegmentLengthFt)
            {
                double cornerX = start.X + startParam * startDirX;
                double cornerY = start.Y + startParam * startDirY;
                XYZ cornerAtStart = new XYZ(cornerX, cornerY, start.Z);
                XYZ cornerAtTarget = new XYZ(cornerX, cornerY, target.Z);
                AppendPoint(points, cornerAtStart);
                AppendPoint(points, cornerAtTarget);
                AppendPoint(points, target);
                return SimplifyPath(points);
            }
        }

        // The stub length is a third of the distance, capped at 0.328 and never below
        // MinSegmentLengthFt. For example, a distance of 3 gives stubRaw 1 and a stub of 0.328, as
        // long as MinSegmentLengthFt is below that cap.
        double stubRaw = Math.Max(RoutingThresholds.MinSegmentLengthFt, distance / 3d);
        double stubLength = Math.Max(RoutingThresholds.MinSegmentLengthFt, Math.Min(0.328, stubRaw));
        XYZ startStub = start + startDirection * stubLength;
        XYZ endStub = target + endDirection * stubLength;
        AppendPoint(points, startStub);

        // The diagonal layout is only tried when the start direction has both X and Y components
        // of magnitude above 0.1, meaning the connector itself faces diagonally in plan.
        bool useDiagonal = Math.Abs(startDirection.X) > 0.1 && Math.Abs(startDirection.Y) > 0.1;
        double minLeg = 0.25;
        XYZ? firstBend = null;
        XYZ? secondBend = null;
        XYZ? approach = null;
        XYZ stubGap = endStub - startStub;
        // This is the cosine between the start direction and the vector from the start stub to the
        // end stub. A value of 0.1 or less means the end stub is not ahead of the start, and the
        // diagonal is abandoned. Coincident stubs give 0.
        double cosAlign = stubGap.IsZeroLength() ? 0 : startDirection.Normalize().DotProduct(stubGap.Normalize());
        if (useDiagonal && cosAlign > 0.1)
        {
            // Each travel value is the distance along startDirection needed to reach endStub's X
            // or Y. The shorter of the two stops the diagonal where the first coordinate lines up.
            // For example, direction (0.707, 0.707) from (0,0) toward (3,5) gives 4.24 and 7.07,
            // so the diagonal ends at (3,3).
            double travelX = Math.Abs(startDirection.X) > 0.01 ? (endStub.X - startStub.X) / startDirection.X : double.MaxValue;
            double travelY = Math.Abs(startDirection.Y) > 0.01 ? (endStub.Y - startStub.Y) / startDirection.Y : double.MaxValue;
            double travel = double.MaxValue;
            if (travelX > 0.01 && travelY > 0.01)
            {
                travel = Math.Min(travelX, travelY);
            }
            else
            {
                ElviRel.Utils.Logger.Info(string.Format(CultureInfo.InvariantCulture, StringCipher.DecryptString(Module.blm.ikn, Module.dh.dux, Module.dg.duv), travelX, travelY));
                travel = double.MaxValue;
            }

            // A diagonal longer than twice the start-to-target distance is rejected, and the
            // orthogonal layout below is used instead.
            if (travel != double.MaxValue && travel < distance * 2d)
            {
                XYZ diagonalEnd = startStub + startDirection * travel;
                XYZ approachPoint = new XYZ(endStub.X, endStub.Y, startStub.Z);
                double gap = diagonalEnd.DistanceTo(approachPoint);
                ElviRel.Utils.Logger.Info(string.Format(CultureInfo.InvariantCulture, StringCipher.DecryptString(Module.bln.ikp, Module.dh.dux, Module.dg.duv), travel, gap, minLeg, cosAlign));
                // gap is the remaining leg from the diagonal end to the approach point. For (3,3)
                // to (3,5) it is 2, which is not below minLeg 0.25, so the bend stays at the
                // diagonal end. With gap 0.1 the bend moves back 0.15 along the diagonal if travel
                // exceeds 0.4; otherwise the route bends right at the approach point.
                if (gap > 0.001 && gap < minLeg)
                {
                    double pullBack = minLeg - gap;
                    if (travel > pullBack + minLeg)
                    {
                        firstBend = startStub + startDirection * (travel - pullBack);
                        ElviRel.Utils.Logger.Info(StringCipher.DecryptString(Module.blo.ikr, Module.dh.dux, Module.dg.duv));
                    }
                    else
                    {
                        firstBend = approachPoint;
                        ElviRel.Utils.Logger.Info(StringCipher.DecryptString(Module.blp.ikt, Module.dh.dux, Module.dg.duv));
                    }
                }
                else
                {
                    firstBend = diagonalEnd;
                    ElviRel.Utils.Logger.Info(StringCipher.DecryptString(Module.blq.ikv, Module.dh.dux, Module.dg.duv));
                }

                approach = approachPoint;
            }
            else
            {
                ElviRel.Utils.Logger.Info(StringCipher.DecryptString(Module.blr.ikx, Module.dh.dux, Module.dg.duv));
                useDiagonal = false;
            }
        }
        else if (useDiagonal)
        {
            ElviRel.Utils.Logger.Info(string.Format(CultureInfo.InvariantCulture, StringCipher.DecryptString(Module.bls.ikz, Module.dh.dux, Module.dg.duv), cosAlign));
            useDiagonal = false;
        }

        if (!useDiagonal)
        {
            // Orthogonal layout. When one plan span exceeds the other by more than 0.5, a 45°
            // dogleg covers the smaller span, centred on the longer one. For example, start stub
            // (0,0) facing +X and end stub (4,1) give spanX 4 and spanY 1, leadIn 1.5, first bend
            // (1.5,0), second bend (2.5,1), then approach (4,1).
            bool startsAlongX = Math.Abs(startDirection.X) > 0.5;
            double spanX = Math.Abs(endStub.X - startStub.X);
            double spanY = Math.Abs(endStub.Y - startStub.Y);
            XYZ alignedEnd = new XYZ(endStub.X, endStub.Y, startStub.Z);
            if (startsAlongX && spanY > minLeg && spanX > spanY + minLeg * 2)
            {
                // leadIn splits the straight part of the longer span evenly before and after the
                // 45° leg, and is at least minLeg.
                double leadIn = (spanX - spanY) / 2d;
                if (leadIn < minLeg)
                {
                    leadIn = minLeg;
                }

                firstBend = startStub + startDirection * leadIn;
                double signY = Math.Sign(endStub.Y - startStub.Y);
                secondBend = new XYZ(firstBend.X + spanY * startDirection.X, firstBend.Y + spanY * signY, startStub.Z);
                approach = alignedEnd;
            }
            else if (!startsAlongX && spanX > minLeg && spanY > spanX + minLeg * 2)
            {
                double leadIn = (spanY - spanX) / 2d;
                if (leadIn < minLeg)
                {
                    leadIn = minLeg;
                }

                firstBend = startStub + startDirection * leadIn;
                double signX = Math.Sign(endStub.X - startStub.X);
                secondBend = new XYZ(firstBend.X + spanX * signX, firstBend.Y + spanX * startDirection.Y, startStub.Z);
                approach = alignedEnd;
            }
            else
            {
                // With no dogleg the path goes from the start stub straight to the point over or
                // under the end stub at the start stub's height.
                ElviRel.Utils.Logger.Info(string.Format(CultureInfo.InvariantCulture, StringCipher.DecryptString(Module.blt.ilb, Module.dh.dux, Module.dg.duv), spanX, spanY));
                approach = alignedEnd;
            }
        }

        if (firstBend != null)
        {
            AppendPoint(points, firstBend);
        }

        if (secondBend != null)
        {
            AppendPoint(points, secondBend);
        }

        if (approach != null)
        {
            AppendPoint(points, approach);
        }

        // The path always finishes with the end stub and target. Both go through AppendPoint, so
        // either is skipped if it lies within 0.00492 of the previous point.
        AppendPoint(points, endStub);
        AppendPoint(points, target);
        return SimplifyPath(points);
    }

    /// <summary>
    /// Removes interior points that continue in the same direction. Each point is compared with the
    /// last point kept, so a run of collinear points collapses to its ends. For example,
    /// (0,0),(1,0),(2,0) becomes (0,0),(2,0). The first and last points are always kept, and
    /// reversals (dot −1) stay because only a dot above 0.999 counts as straight.
    /// </summary>
    private static List<XYZ> SimplifyPath(List<XYZ>? points)
    {
        if (points == null || points.Count <= 2)
        {
            return points ?? new List<XYZ>();
        }

        List<XYZ> simplified = new List<XYZ>(){ points[0] };
        for (int index = 1; index < points.Count - 1; index++)
        {
            XYZ previous = simplified[simplified.Count - 1];
            XYZ current = points[index];
            XYZ next = points[index + 1];
            XYZ incoming = current - previous;
            XYZ outgoing = next - current;

            if (incoming.IsZeroLength() || outgoing.IsZeroLength() || !(incoming.Normalize().DotProduct(outgoing.Normalize()) > 0.999))
            {
                simplified.Add(current);
            }
        }

        simplified.Add(points[points.Count - 1]);
        return simplified;
    }

    /// <summary>
    /// Adds a point unless it lies within 0.00492 of the last one, which keeps near-duplicate
    /// points from producing zero-length conduit segments. The first point of an empty list is
    /// added without a check.
    /// </summary>
    private static void AppendPoint(List<XYZ> points, XYZ point)
    {
        if (points == null || point == null)
        {
            return;
        }

        if (points.Count == 0)
        {
            points.Add(point);
            return;
        }

        XYZ last = points[points.Count - 1];
        double minSpacing = 0.00492;
        if (last.DistanceTo(point) < minSpacing)
        {
            return;
        }

        points.Add(point);
    }

    /// <summary>
    /// Creates one conduit per consecutive point pair, using the configured type, diameter and the
    /// level resolved from the segment's start Z. Segments shorter than MinSegmentLengthFt and
    /// failed creations are skipped. Each created conduit is registered, marked with the service
    /// name and joined by an elbow to the previous conduit created in this call. Fewer than two
    /// points give an empty list.
    /// </summary>
    private List<Conduit> CreateConduits(IReadOnlyList<XYZ>? points, ConduitOptions options)
    {
        List<Conduit> conduits = new List<Conduit>();
        if (points == null || points.Count < 2)
        {
            return conduits;
        }

        for (int index = 0; index < points.Count - 1; index++)
        {
            XYZ segmentStart = points[index];
            XYZ segmentEnd = points[index + 1];
            if (segmentStart == null || segmentEnd == null)
            {
                continue;
            }

            if (segmentStart.DistanceTo(segmentEnd) < RoutingThresholds.MinSegmentLengthFt)
            {
                continue;
            }

            Level level = _levelResolver(segmentStart.Z);
            Conduit? conduit = ConduitHelper.CreateConduit(
                _document,
                segmentStart,
                segmentEnd,
                _settings.WallConduitTypeId,
                _settings.ConduitDiameter,
                level);
            if (conduit == null)
            {
                continue;
            }

            RegisterCreatedConduit(conduit.Id);
            ConduitHelper.SetConduitMark(conduit, _settings.ServiceTypeName);
            // The first conduit of the call has nothing to join. Each later one is joined to the
            // last entry in this call's list.
            if (conduits.Count > 0)
            {
                ConduitHelper.JoinWithElbow(_document, conduits[conduits.Count - 1], conduit);
            }

            conduits.Add(conduit);
        }

        return conduits;
    }

    /// <summary>
    /// One accepted device with its chosen connector and all of its free-or-not conduit-domain
    /// candidates. ExtractEndpoint passes candidates sorted by key, with SelectedConnector being
    /// the first of them.
    /// </summary>
    private sealed class EndpointInfo
    {
        public EndpointInfo(
            FamilyInstance device,
            string deviceStableKey,
            ConnectorInfo selectedConnector,
            IReadOnlyList<ConnectorInfo> connectorCandidates,
            LevelInfo levelHint)
        {
            Device = device;
            DeviceStableKey = deviceStableKey;
            SelectedConnector = selectedConnector;
            ConnectorCandidates = connectorCandidates;
            LevelHint = levelHint;
            // The identity fields are copied out at construction, so the ordering code compares
            // plain values. An id value of long.MinValue marks a device with no Id, and names fall
            // back to empty strings.
            DeviceIdValue = device?.Id != null ? ElviRel.Utils.ElementIdConverter.GetIdValue(device.Id) : long.MinValue;
            DeviceUniqueId = device?.UniqueId ?? string.Empty;
            DeviceCategoryName = device?.Category?.Name ?? string.Empty;
            DeviceFamilyName = device?.Symbol?.FamilyName ?? device?.Name ?? string.Empty;
        }

        public FamilyInstance Device { get; }

        public long DeviceIdValue { get; }

        public string DeviceUniqueId { get; }

        public string DeviceStableKey { get; }

        public string DeviceCategoryName { get; }

        public string DeviceFamilyName { get; }

        public ConnectorInfo SelectedConnector { get; }

        public IReadOnlyList<ConnectorInfo> ConnectorCandidates { get; }

        public LevelInfo LevelHint { get; }
    }

    /// <summary>
    /// Snapshot of one conduit-domain connector. Direction is the zero vector when the connector
    /// gave none, and StableConnectorKey is the text ExtractEndpoint sorts candidates by.
    /// </summary>
    private sealed class ConnectorInfo
    {
        public ConnectorInfo(
            XYZ origin,
            XYZ direction,
            string stableConnectorKey,
            bool isConnected,
            LevelInfo levelHint)
        {
            Origin = origin;
            Direction = direction;
            StableConnectorKey = stableConnectorKey;
            IsConnected = isConnected;
            LevelHint = levelHint;
        }

        public XYZ Origin { get; }

        public XYZ Direction { get; }

        public string StableConnectorKey { get; }

        public bool IsConnected { get; }

        public LevelInfo LevelHint { get; }
    }

    /// <summary>
    /// Level data taken when the endpoint was extracted. LevelIdValue is long.MinValue and
    /// LevelElevation is NaN when no level was resolved.
    /// </summary>
    private sealed class LevelInfo
    {
        public LevelInfo(long levelIdValue, string levelName, double levelElevation)
        {
            LevelIdValue = levelIdValue;
            LevelName = levelName;
            LevelElevation = levelElevation;
        }

        public long LevelIdValue { get; }

        public string LevelName { get; }

        public double LevelElevation { get; }
    }

    /// <summary>
    /// One rejected input. Code is grouped and counted by SummarizeRejections, and ElementIdValue
    /// is long.MinValue when there is no id.
    /// </summary>
    private sealed class RejectionRecord
    {
        public RejectionRecord(string code, string message, long elementIdValue, string stableDeviceKey)
        {
            Code = code;
            Message = message;
            ElementIdValue = elementIdValue;
            StableDeviceKey = stableDeviceKey;
        }

        public string Code { get; }

        public string Message { get; }

        public long ElementIdValue { get; }

        public string StableDeviceKey { get; }
    }

    /// <summary>
    /// Result of ExtractEndpoint. The two factory methods keep the invariant that exactly one of
    /// Endpoint and Rejection is set, matching IsAccepted.
    /// </summary>
    private sealed class EndpointOutcome
    {
        private EndpointOutcome(bool isAccepted, EndpointInfo? endpoint, RejectionRecord? rejection)
        {
            IsAccepted = isAccepted;
            Endpoint = endpoint;
            Rejection = rejection;
        }

        public bool IsAccepted { get; }

        public EndpointInfo? Endpoint { get; }

        public RejectionRecord? Rejection { get; }

        public static EndpointOutcome Accept(EndpointInfo endpoint)
        {
            return new EndpointOutcome(true, endpoint, null);
        }

        public static EndpointOutcome Reject(RejectionRecord rejection)
        {
            return new EndpointOutcome(false, null, rejection);
        }
    }

    /// <summary>
    /// Deterministic orderings for endpoints. Every ordering ends on identity keys, so equal
    /// positions never leave the result up to input order.
    /// </summary>
    private static class EndpointOrdering
    {
        /// <summary>
        /// Orders by stable key, then id value, then UniqueId, all ordinal. Null sorts before any
        /// endpoint and two nulls are equal.
        /// </summary>
        public static int CompareEndpoints(EndpointInfo? first, EndpointInfo? second)
        {
            if (first == null && second == null)
            {
                return 0;
            }

            if (first == null)
            {
                return -1;
            }

            if (second == null)
            {
                return 1;
            }

            // 1. DeviceStableKey
            int keyComparison = string.Compare(first.DeviceStableKey ?? string.Empty, second.DeviceStableKey ?? string.Empty, StringComparison.Ordinal);
            if (keyComparison != 0)
            {
                return keyComparison;
            }

            // 2. DeviceIdValue
            int idComparison = first.DeviceIdValue.CompareTo(second.DeviceIdValue);
            if (idComparison != 0)
            {
                return idComparison;
            }

            // 3. DeviceUniqueId
            return string.Compare(first.DeviceUniqueId ?? string.Empty, second.DeviceUniqueId ?? string.Empty, StringComparison.Ordinal);
        }

        public static IReadOnlyList<EndpointInfo> OrderEndpoints(IEnumerable<EndpointInfo>? endpoints)
        {
            if (endpoints == null)
            {
                return Array.Empty<EndpointInfo>();
            }

            return endpoints
                .OrderBy((EndpointInfo endpoint) => endpoint, Comparer<EndpointInfo>.Create(CompareEndpoints))
                .ToList();
        }

        /// <summary>
        /// Lowest connector Z first. A missing origin sorts first because it maps to
        /// double.MinValue. Ties go to key and then id.
        /// </summary>
        public static IReadOnlyList<EndpointInfo> OrderByZThenKey(IEnumerable<EndpointInfo>? endpoints)
        {
            if (endpoints == null)
            {
                return Array.Empty<EndpointInfo>();
            }

            return endpoints
                .OrderBy((EndpointInfo endpoint) => endpoint.SelectedConnector?.Origin?.Z ?? double.MinValue)
                .ThenBy((EndpointInfo endpoint) => endpoint.DeviceStableKey ?? string.Empty, StringComparer.Ordinal)
                .ThenBy((EndpointInfo endpoint) => endpoint.DeviceIdValue)
                .ToList();
        }

        /// <summary>
        /// Orders by plan position, X then Y ascending, with a missing origin first. Ties go to key
        /// and then id.
        /// </summary>
        public static IReadOnlyList<EndpointInfo> OrderByXThenKey(IEnumerable<EndpointInfo>? endpoints)
        {
            if (endpoints == null)
            {
                return Array.Empty<EndpointInfo>();
            }

            return endpoints
                .OrderBy((EndpointInfo endpoint) => endpoint.SelectedConnector?.Origin?.X ?? double.MinValue)
                .ThenBy((EndpointInfo endpoint) => endpoint.SelectedConnector?.Origin?.Y ?? double.MinValue)
                .ThenBy((EndpointInfo endpoint) => endpoint.DeviceStableKey ?? string.Empty, StringComparer.Ordinal)
                .ThenBy((EndpointInfo endpoint) => endpoint.DeviceIdValue)
                .ToList();
        }

        /// <summary>
        /// Highest connector Z first, then smallest X + Y, then the identity keys. For example, Z
        /// values 3, 1, 1 with X+Y sums 9, 5, 2 give the Z 3 endpoint, then the Z 1 with sum 2,
        /// then the Z 1 with sum 5.
        /// </summary>
        public static IReadOnlyList<EndpointInfo> OrderByElevationDesc(IEnumerable<EndpointInfo>? endpoints)
        {
            if (endpoints == null)
            {
                return Array.Empty<EndpointInfo>();
            }

            return endpoints
                .OrderByDescending(GetElevationKey)
                .ThenBy(GetPlanarSumKey)
                .ThenBy((EndpointInfo endpoint) => endpoint?.DeviceStableKey ?? string.Empty, StringComparer.Ordinal)
                .ThenBy((EndpointInfo endpoint) => endpoint?.DeviceIdValue ?? long.MinValue)
                .ThenBy((EndpointInfo endpoint) => endpoint?.DeviceUniqueId ?? string.Empty, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// A missing or non-finite Z maps to NegativeInfinity, so such endpoints come last in the
        /// descending elevation order.
        /// </summary>
        private static double GetElevationKey(EndpointInfo endpoint)
        {
            double? elevation = endpoint?.SelectedConnector?.Origin?.Z;
            if (elevation == null)
            {
                return double.NegativeInfinity;
            }

            double value = elevation.Value;
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return double.NegativeInfinity;
            }

            return value;
        }

        /// <summary>
        /// A missing origin or non-finite sum maps to PositiveInfinity, so these endpoints come
        /// last among equal elevations.
        /// </summary>
        private static double GetPlanarSumKey(EndpointInfo endpoint)
        {
            XYZ? origin = endpoint?.SelectedConnector?.Origin;
            if (origin == null)
            {
                return double.PositiveInfinity;
            }

            double sum = origin.X + origin.Y;
            if (double.IsNaN(sum) || double.IsInfinity(sum))
            {
                return double.PositiveInfinity;
            }

            return sum;
        }
    }

    /// <summary>
    /// Unordered endpoint pair. The constructor stores the two sides in CompareEndpoints order, so
    /// (a, b) and (b, a) get the same sides and the same key.
    /// </summary>
    private sealed class EndpointPair
    {
        public EndpointPair(EndpointInfo? first, EndpointInfo? second)
        {
            if (EndpointOrdering.CompareEndpoints(first, second) <= 0)
            {
                First = first;
                Second = second;
            }
            else
            {
                First = second;
                Second = first;
            }

            PairStableKey = BuildPairKey(First, Second);
        }

        public EndpointInfo? First { get; }

        public EndpointInfo? Second { get; }

        public string PairStableKey { get; }

        private static string BuildPairKey(EndpointInfo? first, EndpointInfo? second)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                StringCipher.DecryptString(Module.bxn.jiq, Module.dh.dux, Module.dg.duv),
                first?.DeviceStableKey ?? StringCipher.DecryptString(Module.bxo.jis, Module.dh.dux, Module.dg.duv),
                second?.DeviceStableKey ?? StringCipher.DecryptString(Module.bxp.jiu, Module.dh.dux, Module.dg.duv));
        }

        public override string ToString()
        {
            return PairStableKey;
        }
    }

    /// <summary>
    /// Orderings for EndpointPair values. They use the canonical key first, so the results do not
    /// depend on how the pairs were produced.
    /// </summary>
    private static class PairOrdering
    {
        /// <summary>
        /// Null sorts first. Otherwise pairs compare by key, then the first side's id, then the
        /// second side's id, with long.MinValue standing in for a missing side.
        /// </summary>
        public static int ComparePairs(EndpointPair? first, EndpointPair? second)
        {
            if (first == null && second == null)
            {
                return 0;
            }

            if (first == null)
            {
                return -1;
            }

            if (second == null)
            {
                return 1;
            }

            int keyComparison = string.Compare(first.PairStableKey ?? string.Empty, second.PairStableKey ?? string.Empty, StringComparison.Ordinal);
            if (keyComparison != 0)
            {
                return keyComparison;
            }

            int idComparison;
            long idValue = first.First?.DeviceIdValue ?? long.MinValue;
            idComparison = idValue.CompareTo(second.First?.DeviceIdValue ?? long.MinValue);
            if (idComparison != 0)
            {
                return idComparison;
            }

            idValue = first.Second?.DeviceIdValue ?? long.MinValue;
            return idValue.CompareTo(second.Second?.DeviceIdValue ?? long.MinValue);
        }

        public static IReadOnlyList<EndpointPair> OrderPairs(IEnumerable<EndpointPair>? pairs)
        {
            if (pairs == null)
            {
                return Array.Empty<EndpointPair>();
            }

            return pairs
                .OrderBy((EndpointPair pair) => pair, Comparer<EndpointPair>.Create(ComparePairs))
                .ToList();
        }
        /// <summary>
        /// Shortest pair first by straight-line connector distance, with ties broken by ordinal
        /// key.
        /// </summary>
        public static IReadOnlyList<EndpointPair> OrderPairsByLength(IEnumerable<EndpointPair>? pairs)
        {
            if (pairs == null)
            {
                return Array.Empty<EndpointPair>();
            }

            return pairs
                .OrderBy((EndpointPair pair) => PairDistance(pair))
                .ThenBy((EndpointPair pair) => pair.PairStableKey ?? string.Empty, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Three-dimensional distance between the two selected origins. A null pair or a missing
        /// origin gives double.MaxValue, so such pairs sort last.
        /// </summary>
        private static double PairDistance(EndpointPair pair)
        {
            if (pair == null)
            {
                return double.MaxValue;
            }

            XYZ? firstOrigin = pair.First?.SelectedConnector?.Origin;
            XYZ? secondOrigin = pair.Second?.SelectedConnector?.Origin;
            if (firstOrigin == null || secondOrigin == null)
            {
                return double.MaxValue;
            }

            return firstOrigin.DistanceTo(secondOrigin);
        }

        /// <summary>
        /// Builds every unordered pair of the given endpoints, for example 6 pairs from 4
        /// endpoints, then returns them sorted by ComparePairs.
        /// </summary>
        public static IReadOnlyList<EndpointPair> BuildAllPairs(IEnumerable<EndpointInfo>? endpoints)
        {
            if (endpoints == null)
            {
                return Array.Empty<EndpointPair>();
            }

            List<EndpointInfo> list = endpoints.ToList();
            List<EndpointPair> pairs = new List<EndpointPair>();
            for (int first = 0; first < list.Count; first++)
            {
                for (int second = first + 1; second < list.Count; second++)
                {
                    pairs.Add(new EndpointPair(list[first], list[second]));
                }
            }

            return OrderPairs(pairs);
        }
    }

    /// <summary>
    /// One group of endpoints with its ordinal and key. A null key becomes empty and a null list
    /// becomes an empty array, so readers need no null checks on either.
    /// </summary>
    private sealed class EndpointCluster
    {
        public EndpointCluster(
            int clusterOrdinal,
            string clusterStableKey,
            IReadOnlyList<EndpointInfo> endpoints)
        {
            ClusterOrdinal = clusterOrdinal;
            ClusterStableKey = clusterStableKey ?? string.Empty;
            Endpoints = endpoints ?? Array.Empty<EndpointInfo>();
        }

        public int ClusterOrdinal { get; }

        public string ClusterStableKey { get; }

        public IReadOnlyList<EndpointInfo> Endpoints { get; }
    }

    /// <summary>
    /// Output of BuildClusters. It keeps the clusters, all endpoints in cluster order and the
    /// Manhattan threshold used, which Run logs.
    /// </summary>
    private sealed class RoutingPlan
    {
        public RoutingPlan(
            IReadOnlyList<EndpointCluster>? clusters,
            IReadOnlyList<EndpointInfo>? flattenedEndpoints,
            double manhattanThresholdFt)
        {
            Clusters = clusters ?? Array.Empty<EndpointCluster>();
            FlattenedEndpoints = flattenedEndpoints ?? Array.Empty<EndpointInfo>();
            ManhattanThresholdFt = manhattanThresholdFt;
        }

        public IReadOnlyList<EndpointCluster> Clusters { get; }

        public IReadOnlyList<EndpointInfo> FlattenedEndpoints { get; }

        public double ManhattanThresholdFt { get; }
    }

    /// <summary>
    /// Output of SortClusters, where each cluster's endpoints are in descending elevation order and
    /// the flattened list follows that order.
    /// </summary>
    private sealed class ClusterSet
    {
        public ClusterSet(
            IReadOnlyList<EndpointCluster>? clusters,
            IReadOnlyList<EndpointInfo>? flattenedEndpoints)
        {
            Clusters = clusters ?? Array.Empty<EndpointCluster>();
            FlattenedEndpoints = flattenedEndpoints ?? Array.Empty<EndpointInfo>();
        }

        public IReadOnlyList<EndpointCluster> Clusters { get; }

        public IReadOnlyList<EndpointInfo> FlattenedEndpoints { get; }
    }

    /// <summary>
    /// One cluster after pairing. SortedEndpoints is the input list and Pairs are its consecutive
    /// pairs. DroppedOddEndpoint is the last endpoint when the count is odd and null otherwise.
    /// </summary>
    private sealed class PairedCluster
    {
        public PairedCluster(
            int clusterOrdinal,
            string clusterStableKey,
            IReadOnlyList<EndpointInfo> sortedEndpoints,
            IReadOnlyList<ClusterPair> pairs,
            EndpointInfo? droppedOddEndpoint)
        {
            ClusterOrdinal = clusterOrdinal;
            ClusterStableKey = clusterStableKey ?? string.Empty;
            SortedEndpoints = sortedEndpoints ?? Array.Empty<EndpointInfo>();
            Pairs = pairs ?? Array.Empty<ClusterPair>();
            DroppedOddEndpoint = droppedOddEndpoint;
        }

        public int ClusterOrdinal { get; }

        public string ClusterStableKey { get; }

        public IReadOnlyList<EndpointInfo> SortedEndpoints { get; }

        public IReadOnlyList<ClusterPair> Pairs { get; }

        public EndpointInfo? DroppedOddEndpoint { get; }
    }

    /// <summary>
    /// One pair as built by PairClusters. Left and Right keep positional order, higher-ranked
    /// first, while CanonicalPair re-sorts them by identity. PairStableKey combines the cluster
    /// ordinal and key, the pair ordinal and the canonical key.
    /// </summary>
    private sealed class ClusterPair
    {
        public ClusterPair(
            int clusterOrdinal,
            string clusterStableKey,
            int pairOrdinalInCluster,
            EndpointInfo left,
            EndpointInfo right)
        {
            ClusterOrdinal = clusterOrdinal;
            ClusterStableKey = clusterStableKey ?? string.Empty;
            PairOrdinalInCluster = pairOrdinalInCluster;
            Left = left;
            Right = right;
            CanonicalPair = new EndpointPair(left, right);
            PairStableKey = BuildPairKey(
                ClusterOrdinal,
                ClusterStableKey,
                PairOrdinalInCluster,
                CanonicalPair.PairStableKey);
        }

        public int ClusterOrdinal { get; }

        public string ClusterStableKey { get; }

        public int PairOrdinalInCluster { get; }

        public EndpointInfo? Left { get; }

        public EndpointInfo? Right { get; }

        public EndpointPair CanonicalPair { get; }

        public string PairStableKey { get; }

        private static string BuildPairKey(
            int clusterOrdinal,
            string clusterKey,
            int pairOrdinal,
            string canonicalKey)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                StringCipher.DecryptString(Module.bxq.jiw, Module.dh.dux, Module.dg.duv),
                clusterOrdinal,
                clusterKey ?? string.Empty,
                pairOrdinal,
                canonicalKey ?? string.Empty);
        }
    }

    /// <summary>
    /// Output of PairClusters: per-cluster results, all pairs in routing order, every paired
    /// endpoint, and the dropped odd endpoints, at most one per cluster.
    /// </summary>
    private sealed class PairingResult
    {
        public PairingResult(
            IReadOnlyList<PairedCluster>? clusters,
            IReadOnlyList<ClusterPair>? flattenedPairs,
            IReadOnlyList<EndpointInfo>? flattenedPairedEndpoints,
            IReadOnlyList<EndpointInfo>? droppedEndpoints)
        {
            Clusters = clusters ?? Array.Empty<PairedCluster>();
            FlattenedPairs = flattenedPairs ?? Array.Empty<ClusterPair>();
            FlattenedPairedEndpoints = flattenedPairedEndpoints ?? Array.Empty<EndpointInfo>();
            DroppedEndpoints = droppedEndpoints ?? Array.Empty<EndpointInfo>();
        }

        public IReadOnlyList<PairedCluster> Clusters { get; }

        public IReadOnlyList<ClusterPair> FlattenedPairs { get; }

        public IReadOnlyList<EndpointInfo> FlattenedPairedEndpoints { get; }

        public IReadOnlyList<EndpointInfo> DroppedEndpoints { get; }
    }
}
