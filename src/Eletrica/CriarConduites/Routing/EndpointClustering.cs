using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElviRel.Comandos.Eletrica.CriarConduites.Routing
{
    /// <summary>
    /// Normalization seam that converts sampled endpoint candidates into deterministic clusters and cluster-stable pair proposals.
    /// </summary>
    internal static class EndpointClustering
    {
        /// <summary>
        /// Reason code for an endpoint left unpaired when a cluster has an odd count. BuildPairs
        /// records such endpoints in DroppedOddEndpoint and DroppedEndpoints, but does not attach
        /// this code itself.
        /// </summary>
        public const string OddEndpointDropReasonCode = "odd_endpoint_drop";

        /// <summary>
        /// Single-linkage clustering on plan distance, where distance is |dx| + |dy| in the X/Y
        /// plane and Z is ignored. Membership is transitive, so a cluster can span more than the
        /// threshold. With a threshold of 4, points at (0,0), (3,0) and (6,0) form one cluster even
        /// though the outer two are 6 apart. The cost is O(n²) distance checks.
        /// </summary>
        public static ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ClusteringResult ClusterEndpoints(IEnumerable<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> endpoints, double manhattanThresholdFt)
        {
            // Sorting first fixes each endpoint's union-find index, so roots and grouping do not
            // depend on the caller's enumeration order.
            IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> sorted = ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.SortEndpoints(endpoints);
            if (sorted.Count == 0)
            {
                return new ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ClusteringResult(
                    Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointCluster>(),
                    Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>(),
                    manhattanThresholdFt);
            }

            // Each index starts as its own root with rank 0, so an endpoint that never joins
            // anything stays a singleton cluster.
            int count = sorted.Count;
            int[] parents = new int[count];
            int[] ranks = new int[count];
            for (int index = 0; index < count; index++)
            {
                parents[index] = index;
                ranks[index] = 0;
            }

            for (int first = 0; first < count; first++)
            {
                for (int second = first + 1; second < count; second++)
                {
                    // A pair exactly at the threshold is joined, because only a distance strictly
                    // greater is skipped.
                    double distance = ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ManhattanDistance(sorted[first], sorted[second]);
                    // Null endpoints and endpoints missing X or Y get an infinite distance, so
                    // they always end up as singletons. A negative threshold leaves every endpoint
                    // alone. A NaN threshold makes the comparison false, so every pair with a
                    // finite distance is joined.
                    if (double.IsNaN(distance) || double.IsInfinity(distance) || distance > manhattanThresholdFt)
                    {
                        continue;
                    }

                    ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.Union(parents, ranks, first, second);
                }
            }

            Dictionary<int, List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>> groups =
                new Dictionary<int, List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>>();
            for (int index = 0; index < count; index++)
            {
                // FindRoot compresses paths as it walks, so this loop also flattens the parent
                // array.
                int root = ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.FindRoot(parents, index);
                if (!groups.TryGetValue(root, out List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> members))
                {
                    members = new List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>();
                    groups[root] = members;
                }

                // Members are added in sorted-index order, so each group is already in
                // CompareEndpoints order. The re-sort below only guarantees this.
                members.Add(sorted[index]);
            }

            IEnumerable<IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>> sortedGroups =
                groups.Values.Select(group => ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.SortEndpoints(group));
            // Clusters are ordered by their smallest member under CompareEndpoints. This makes the
            // ordinal assigned below reproducible for the same input set.
            var orderedClusters = sortedGroups
                .OrderBy(static group => group[0], Comparer<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>.Create(ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.CompareEndpoints))
                .ToList();

            List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointCluster> clusters =
                new List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointCluster>(orderedClusters.Count);
            List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> flattened = new List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>(count);
            for (int ordinal = 0; ordinal < orderedClusters.Count; ordinal++)
            {
                IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> clusterEndpoints = orderedClusters[ordinal];
                // The key is built from the ordinal and the first endpoint in CompareEndpoints
                // order, which comes before the height-based ordering applied in
                // NormalizeClusters.
                string clusterKey = ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.BuildClusterStableKey(ordinal, clusterEndpoints);
                clusters.Add(new ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointCluster(ordinal, clusterKey, clusterEndpoints));
                // Here the flattened list follows CompareEndpoints order within each cluster.
                // NormalizeClusters rebuilds it in height order instead.
                flattened.AddRange(clusterEndpoints);
            }

            return new ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ClusteringResult(clusters, flattened, manhattanThresholdFt);
        }

        /// <summary>
        /// Reorders the endpoints inside each cluster by height and plan position, keeping each
        /// cluster's ordinal and key unchanged. A null, or a result with no clusters, gives an
        /// empty snapshot.
        /// </summary>
        public static ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ClusterSnapshot NormalizeClusters(ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ClusteringResult result)
        {
            if (result == null || result.Clusters == null || result.Clusters.Count == 0)
            {
                return new ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ClusterSnapshot(
                    Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointCluster>(),
                    Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>());
            }

            // Sorting by ordinal then key keeps the output order stable even if the incoming list
            // was reordered. Null clusters sort first here, through int.MinValue.
            List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointCluster> orderedClusters = result.Clusters
                .OrderBy(static cluster => cluster?.ClusterOrdinal ?? int.MinValue)
                .ThenBy(static cluster => cluster?.ClusterStableKey ?? string.Empty, StringComparer.Ordinal)
                .ToList();
            List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointCluster> clusters = new List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointCluster>(orderedClusters.Count);
            List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> flattened = new List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>(result.FlattenedEndpoints?.Count ?? 0);
            foreach (ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointCluster cluster in orderedClusters)
            {
                IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> orderedEndpoints = ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.OrderClusterEndpoints(cluster?.Endpoints);
                // A null cluster comes out as ordinal -1 with an empty key and no endpoints, so
                // later stages never see a null cluster.
                clusters.Add(new ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointCluster(cluster?.ClusterOrdinal ?? -1, cluster?.ClusterStableKey ?? string.Empty, orderedEndpoints));
                flattened.AddRange(orderedEndpoints);
            }

            return new ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ClusterSnapshot(clusters, flattened);
        }

        /// <summary>
        /// Pairs endpoints that sit next to each other in each cluster's current order: (0,1),
        /// (2,3) and so on. It relies on the snapshot already being in height order from
        /// NormalizeClusters. No distance check happens here, so any two neighbours in a cluster
        /// can be paired.
        /// </summary>
        public static ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.PairingResult BuildPairs(ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ClusterSnapshot snapshot)
        {
            if (snapshot == null || snapshot.Clusters == null || snapshot.Clusters.Count == 0)
            {
                return new ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.PairingResult(
                    Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ClusterPairing>(),
                    Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointPair>(),
                    Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>(),
                    Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>());
            }

            // This repeats NormalizeClusters' cluster ordering, so a snapshot built by other means
            // still pairs in the same order.
            List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointCluster> orderedClusters = snapshot.Clusters
                .OrderBy(static cluster => cluster?.ClusterOrdinal ?? int.MinValue)
                .ThenBy(static cluster => cluster?.ClusterStableKey ?? string.Empty, StringComparer.Ordinal)
                .ToList();
            List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ClusterPairing> clusterPairings = new List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ClusterPairing>(orderedClusters.Count);
            List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointPair> pairs = new List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointPair>();
            List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> pairedEndpoints = new List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>();
            List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> droppedEndpoints = new List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>();

            foreach (ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointCluster cluster in orderedClusters)
            {
                int clusterOrdinal = cluster?.ClusterOrdinal ?? -1;
                string clusterKey = cluster?.ClusterStableKey ?? string.Empty;
                IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> clusterEndpoints = cluster?.Endpoints ?? Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>();
                // Integer division gives the pair count. For example, 5 endpoints give 2 pairs and
                // one leftover.
                List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointPair> clusterPairs = new List<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointPair>(clusterEndpoints.Count / 2);
                // The pair ordinal restarts at 0 in every cluster, so it is only unique when
                // combined with the cluster ordinal.
                int pairOrdinal = 0;
                // The condition index + 1 < Count stops before an unmatched last element, so a
                // single-endpoint cluster yields no pairs.
                for (int index = 0; index + 1 < clusterEndpoints.Count; index += 2)
                {
                    ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint left = clusterEndpoints[index];
                    ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint right = clusterEndpoints[index + 1];
                    ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointPair pair = new ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointPair(clusterOrdinal, clusterKey, pairOrdinal, left, right);
                    clusterPairs.Add(pair);
                    pairs.Add(pair);
                    pairedEndpoints.Add(left);
                    pairedEndpoints.Add(right);
                    pairOrdinal++;
                }

                ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint droppedEndpoint = null;
                // Only the last endpoint can be left over. In height order that is the lowest one,
                // or one with no usable Z or plan coordinates, because those sort last.
                if (clusterEndpoints.Count % 2 != 0)
                {
                    droppedEndpoint = clusterEndpoints[clusterEndpoints.Count - 1];
                    droppedEndpoints.Add(droppedEndpoint);
                }

                // DroppedOddEndpoint stays null for even-sized clusters.
                clusterPairings.Add(new ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ClusterPairing(clusterOrdinal, clusterKey, clusterEndpoints, clusterPairs, droppedEndpoint));
            }

            return new ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.PairingResult(clusterPairings, pairs, pairedEndpoints, droppedEndpoints);
        }

        /// <summary>
        /// A null input gives an empty list. Ties under CompareEndpoints keep their input order,
        /// because OrderBy is a stable sort.
        /// </summary>
        public static IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> SortEndpoints(IEnumerable<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> endpoints)
        {
            if (endpoints == null)
            {
                return Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>();
            }

            return endpoints.OrderBy(static endpoint => endpoint, Comparer<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>.Create(ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.CompareEndpoints)).ToList();
        }

        /// <summary>
        /// Total order for endpoints: null first, then StableKey in ordinal (culture-free) order,
        /// then IdValue, then UniqueId. Coordinates play no part, so two endpoints with equal keys
        /// and ids compare equal wherever they are.
        /// </summary>
        public static int CompareEndpoints(ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint left, ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint right)
        {
            if (left == null && right == null)
            {
                return 0;
            }

            if (left == null)
            {
                return -1;
            }

            if (right == null)
            {
                return 1;
            }

            int keyComparison = string.Compare(left.StableKey ?? string.Empty, right.StableKey ?? string.Empty, StringComparison.Ordinal);
            if (keyComparison != 0)
            {
                return keyComparison;
            }

            int idComparison = left.IdValue.CompareTo(right.IdValue);
            if (idComparison != 0)
            {
                return idComparison;
            }

            return string.Compare(left.UniqueId ?? string.Empty, right.UniqueId ?? string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Height order used for pairing: highest Z first, then the smallest X + Y, then the
        /// CompareEndpoints fields as tie-breakers. The plan key is the sum of the coordinates, not
        /// a distance. For example, (2,3) and (4,1) both give 5 and fall through to StableKey.
        /// </summary>
        public static IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> OrderClusterEndpoints(IEnumerable<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> endpoints)
        {
            if (endpoints == null)
            {
                return Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>();
            }

            // Null endpoints get long.MinValue in the IdValue tie-breaker, but they are normally
            // already separated by the Z and X + Y keys.
            return endpoints.OrderByDescending(ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ZSortKey)
                .ThenBy(ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ManhattanSortKey)
                .ThenBy(static endpoint => endpoint?.StableKey ?? string.Empty, StringComparer.Ordinal)
                .ThenBy(static endpoint => endpoint?.IdValue ?? long.MinValue)
                .ThenBy(static endpoint => endpoint?.UniqueId ?? string.Empty, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Missing, NaN or infinite Z maps to negative infinity, so under descending order those
        /// endpoints come last in their cluster.
        /// </summary>
        private static double ZSortKey(ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint endpoint)
        {
            double? z = endpoint?.Z;
            if (!z.HasValue)
            {
                return double.NegativeInfinity;
            }

            double value = z.Value;
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return double.NegativeInfinity;
            }

            return value;
        }

        /// <summary>
        /// Missing X or Y, or a non-finite sum, maps to positive infinity, so these endpoints sort
        /// after every endpoint at the same height. A sum that overflows to infinity is treated the
        /// same way as a missing coordinate.
        /// </summary>
        private static double ManhattanSortKey(ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint endpoint)
        {
            double? x = endpoint?.X;
            double? y = endpoint?.Y;
            if (!x.HasValue || !y.HasValue)
            {
                return double.PositiveInfinity;
            }

            double sum = x.Value + y.Value;
            if (double.IsNaN(sum) || double.IsInfinity(sum))
            {
                return double.PositiveInfinity;
            }

            return sum;
        }

        /// <summary>
        /// Uses path halving: each visited node is re-pointed to its grandparent, which shortens
        /// later searches. The array is changed in place.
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
        /// Union by rank: the root of the shallower tree is attached under the deeper one. When
        /// ranks are equal, the second root goes under the first and the first root's rank grows by
        /// one.
        /// </summary>
        private static void Union(int[] parents, int[] ranks, int first, int second)
        {
            int firstRoot = ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.FindRoot(parents, first);
            int secondRoot = ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.FindRoot(parents, second);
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

            parents[secondRoot] = firstRoot;
            ranks[firstRoot]++;
        }

        /// <summary>
        /// Returns positive infinity instead of a number whenever either endpoint is null, lacks a
        /// plan coordinate, or produces a non-finite delta. This keeps such endpoints out of any
        /// union.
        /// </summary>
        private static double ManhattanDistance(ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint left, ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint right)
        {
            if (left == null || right == null)
            {
                return double.PositiveInfinity;
            }

            if (!left.X.HasValue || !left.Y.HasValue || !right.X.HasValue || !right.Y.HasValue)
            {
                return double.PositiveInfinity;
            }

            double deltaX = left.X.Value - right.X.Value;
            double deltaY = left.Y.Value - right.Y.Value;
            if (double.IsNaN(deltaX) || double.IsInfinity(deltaX) || double.IsNaN(deltaY) || double.IsInfinity(deltaY))
            {
                return double.PositiveInfinity;
            }

            // For example, (1,2) and (4,6) give 3 + 4 = 7.
            return Math.Abs(deltaX) + Math.Abs(deltaY);
        }

        /// <summary>
        /// Combines the cluster ordinal with the anchor endpoint's StableKey using
        /// invariant-culture formatting, so the key does not change with the user's locale. A
        /// fallback text is used when there is no anchor.
        /// </summary>
        private static string BuildClusterStableKey(int ordinal, IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> endpoints)
        {
            string anchorKey;
            if (endpoints == null || endpoints.Count <= 0)
            {
                anchorKey = StringCipher.DecryptString(Module.ConstantBlock532.Values53, Module.CipherKeyBlock.Key, Module.CipherIvBlock.Iv);
            }
            else
            {
                anchorKey = endpoints[0]?.StableKey ?? StringCipher.DecryptString(Module.ConstantBlock542.Values54, Module.CipherKeyBlock.Key, Module.CipherIvBlock.Iv);
            }

            string clusterAnchorKey = anchorKey;
            return string.Format(
                CultureInfo.InvariantCulture,
                StringCipher.DecryptString(Module.ConstantBlock552.Values55, Module.CipherKeyBlock.Key, Module.CipherIvBlock.Iv),
                ordinal,
                clusterAnchorKey);
        }

        /// <summary>
        /// The order of the two StableKeys is fixed by CompareEndpoints, so the same two endpoints
        /// give the same key whichever side they were passed on. Equal endpoints take the first
        /// branch.
        /// </summary>
        private static string BuildCanonicalPairKey(ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint left, ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint right)
        {
            if (ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.CompareEndpoints(left, right) <= 0)
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    StringCipher.DecryptString(Module.ConstantBlock562.Values56, Module.CipherKeyBlock.Key, Module.CipherIvBlock.Iv),
                    left?.StableKey ?? StringCipher.DecryptString(Module.ConstantBlock572.Values57, Module.CipherKeyBlock.Key, Module.CipherIvBlock.Iv),
                    right?.StableKey ?? StringCipher.DecryptString(Module.ConstantBlock582.Values58, Module.CipherKeyBlock.Key, Module.CipherIvBlock.Iv));
            }

            return string.Format(
                CultureInfo.InvariantCulture,
                StringCipher.DecryptString(Module.ConstantBlock592.Values59, Module.CipherKeyBlock.Key, Module.CipherIvBlock.Iv),
                right?.StableKey ?? StringCipher.DecryptString(Module.ConstantBlock60.Values60, Module.CipherKeyBlock.Key, Module.CipherIvBlock.Iv),
                left?.StableKey ?? StringCipher.DecryptString(Module.ConstantBlock61.Values61, Module.CipherKeyBlock.Key, Module.CipherIvBlock.Iv));
        }

        /// <summary>
        /// Joins the cluster ordinal, cluster key, per-cluster pair ordinal and canonical key.
        /// Together these stay unique across clusters even when canonical keys repeat.
        /// </summary>
        private static string BuildPairStableKey(int clusterOrdinal, string clusterStableKey, int pairOrdinal, string canonicalPairKey)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                StringCipher.DecryptString(Module.ConstantBlock62.Values62, Module.CipherKeyBlock.Key, Module.CipherIvBlock.Iv),
                clusterOrdinal,
                clusterStableKey ?? string.Empty,
                pairOrdinal,
                canonicalPairKey ?? string.Empty);
        }

        /// <summary>
        /// Candidate endpoint for deterministic clustering.
        /// </summary>
        public sealed class ConduitEndpoint
        {
            /// <summary>
            /// Null keys become empty strings. Coordinates stay nullable, so a missing value can be
            /// told apart from zero.
            /// </summary>
            public ConduitEndpoint(string stableKey, long idValue, string uniqueId, double? x, double? y, double? z)
            {
                StableKey = stableKey ?? string.Empty;
                IdValue = idValue;
                UniqueId = uniqueId ?? string.Empty;
                X = x;
                Y = y;
                Z = z;
            }

            public string StableKey { get; }

            public long IdValue { get; }

            public string UniqueId { get; }

            public double? X { get; }

            public double? Y { get; }

            public double? Z { get; }
        }

        /// <summary>
        /// A cluster with ordinal identity plus deterministic ordered endpoints.
        /// </summary>
        public sealed class EndpointCluster
        {
            /// <summary>
            /// A null endpoint list becomes empty, so Count is always safe to read.
            /// </summary>
            public EndpointCluster(int clusterOrdinal, string clusterStableKey, IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> endpoints)
            {
                ClusterOrdinal = clusterOrdinal;
                ClusterStableKey = clusterStableKey ?? string.Empty;
                Endpoints = endpoints ?? Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>();
            }

            public int ClusterOrdinal { get; }

            public string ClusterStableKey { get; }

            public IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> Endpoints { get; }
        }

        /// <summary>
        /// Cluster-first normalization result.
        /// </summary>
        public sealed class ClusteringResult
        {
            /// <summary>
            /// The threshold is kept so the result records the distance it was built with. The
            /// clusters themselves do not use it afterwards.
            /// </summary>
            public ClusteringResult(
                IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointCluster> clusters,
                IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> flattenedEndpoints,
                double manhattanThresholdFt)
            {
                Clusters = clusters ?? Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointCluster>();
                FlattenedEndpoints = flattenedEndpoints ?? Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>();
                ManhattanThresholdFt = manhattanThresholdFt;
            }

            public IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointCluster> Clusters { get; }

            public IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> FlattenedEndpoints { get; }

            public double ManhattanThresholdFt { get; }
        }

        /// <summary>
        /// Canonicalized clusters with deterministic ordering and stable keys.
        /// </summary>
        public sealed class ClusterSnapshot
        {
            /// <summary>
            /// The flattened list is expected to match the clusters' endpoints in order, which is
            /// what NormalizeClusters produces.
            /// </summary>
            public ClusterSnapshot(
                IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointCluster> clusters,
                IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> flattenedEndpoints)
            {
                Clusters = clusters ?? Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointCluster>();
                FlattenedEndpoints = flattenedEndpoints ?? Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>();
            }

            public IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointCluster> Clusters { get; }

            public IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> FlattenedEndpoints { get; }
        }

        /// <summary>
        /// Pair proposal produced within a single cluster.
        /// </summary>
        public sealed class EndpointPair
        {
            /// <summary>
            /// Both keys are computed once here. Left and Right keep their order in the cluster,
            /// while CanonicalPairKey does not depend on that order.
            /// </summary>
            public EndpointPair(
                int clusterOrdinal,
                string clusterStableKey,
                int pairOrdinalInCluster,
                ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint left,
                ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint right)
            {
                ClusterOrdinal = clusterOrdinal;
                ClusterStableKey = clusterStableKey ?? string.Empty;
                PairOrdinalInCluster = pairOrdinalInCluster;
                Left = left;
                Right = right;
                CanonicalPairKey = BuildCanonicalPairKey(left, right);
                PairStableKey = BuildPairStableKey(ClusterOrdinal, ClusterStableKey, PairOrdinalInCluster, CanonicalPairKey);
            }

            public int ClusterOrdinal { get; }

            public string ClusterStableKey { get; }

            public int PairOrdinalInCluster { get; }

            public ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint Left { get; }

            public ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint Right { get; }

            public string CanonicalPairKey { get; }

            public string PairStableKey { get; }
        }

        /// <summary>
        /// Cluster-level pairing output with explicit odd-leftover drop tracking.
        /// </summary>
        public sealed class ClusterPairing
        {
            /// <summary>
            /// The sorted endpoints are kept exactly as they were used for pairing, so Pairs and
            /// DroppedOddEndpoint can be matched back to positions in this list.
            /// </summary>
            public ClusterPairing(
                int clusterOrdinal,
                string clusterStableKey,
                IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> sortedEndpoints,
                IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointPair> pairs,
                ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint droppedOddEndpoint)
            {
                ClusterOrdinal = clusterOrdinal;
                ClusterStableKey = clusterStableKey ?? string.Empty;
                SortedEndpoints = sortedEndpoints ?? Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>();
                Pairs = pairs ?? Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointPair>();
                DroppedOddEndpoint = droppedOddEndpoint;
            }

            public int ClusterOrdinal { get; }

            public string ClusterStableKey { get; }

            public IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> SortedEndpoints { get; }

            public IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointPair> Pairs { get; }

            public ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint DroppedOddEndpoint { get; }
        }

        /// <summary>
        /// Flattened pairing output with aggregated cluster payloads.
        /// </summary>
        public sealed class PairingResult
        {
            /// <summary>
            /// The flattened paired endpoints come two per pair, in pair order. The dropped
            /// endpoints hold at most one endpoint per cluster.
            /// </summary>
            public PairingResult(
                IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ClusterPairing> clusters,
                IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointPair> flattenedPairs,
                IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> flattenedPairedEndpoints,
                IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> droppedEndpoints)
            {
                Clusters = clusters ?? Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ClusterPairing>();
                FlattenedPairs = flattenedPairs ?? Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointPair>();
                FlattenedPairedEndpoints = flattenedPairedEndpoints ?? Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>();
                DroppedEndpoints = droppedEndpoints ?? Array.Empty<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint>();
            }

            public IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ClusterPairing> Clusters { get; }

            public IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.EndpointPair> FlattenedPairs { get; }

            public IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> FlattenedPairedEndpoints { get; }

            public IReadOnlyList<ElviRel.Comandos.Eletrica.CriarConduites.Routing.EndpointClustering.ConduitEndpoint> DroppedEndpoints { get; }
        }
    }
}
