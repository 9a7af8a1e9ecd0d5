/*
 * Groups conduit endpoint candidates into clusters of points that lie within a Manhattan distance
 * of each other in the XY plane, then splits each cluster into consecutive pairs. ClusterEndpoints
 * sorts the endpoints with CompareEndpoints, links every pair within the threshold through a
 * union-find, and numbers the resulting clusters in the order of their first member.
 * NormalizeClusters reorders the clusters by ordinal and key, and reorders each cluster's
 * endpoints by descending Z, then X+Y, then identity fields. BuildPairs pairs neighbours in
 * whatever order its snapshot holds, so after NormalizeClusters the pairs follow elevation order.
 * Ties are broken by ordinal string comparisons and stable LINQ sorts, so the same input yields
 * the same clusters, pairs and keys.
 */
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
        public const string OddEndpointDropReasonCode = "odd_endpoint_drop";

        /// <summary>
        /// Single-linkage clustering: two endpoints share a cluster when a chain of hops, each
        /// within the threshold, connects them. For example, with a threshold of 1, A(0,0), B(1,0)
        /// and C(2,0) form one cluster although A and C are 2 apart. The comparison is inclusive,
        /// so a distance exactly equal to the threshold still joins.
        /// </summary>
        public static ClusteringResult ClusterEndpoints(IEnumerable<ConduitEndpoint> endpoints, double manhattanThresholdFt)
        {
            // Sorting first fixes each endpoint's index, so the union-find roots and the later
            // cluster numbering do not depend on the caller's enumeration order.
            IReadOnlyList<ConduitEndpoint> sorted = SortEndpoints(endpoints);
            if (sorted.Count == 0)
            {
                return new ClusteringResult(
                    Array.Empty<EndpointCluster>(),
                    Array.Empty<ConduitEndpoint>(),
                    manhattanThresholdFt);
            }

            int count = sorted.Count;
            // Union-find arrays indexed like sorted: each slot starts as its own root with rank 0.
            int[] parents = new int[count];
            int[] ranks = new int[count];
            for (int index = 0; index < count; index++)
            {
                parents[index] = index;
                ranks[index] = 0;
            }

            // Every unordered pair is compared once, so the cost grows with the square of the
            // endpoint count.
            for (int first = 0; first < count; first++)
            {
                for (int second = first + 1; second < count; second++)
                {
                    double distance = ManhattanDistance(sorted[first], sorted[second]);
                    // Null endpoints, missing coordinates and non-finite deltas all come back as
                    // positive infinity, so such endpoints are never linked and end up as
                    // single-member clusters.
                    if (double.IsNaN(distance) || double.IsInfinity(distance) || distance > manhattanThresholdFt)
                    {
                        continue;
                    }

                    Union(parents, ranks, first, second);
                }
            }

            Dictionary<int, List<ConduitEndpoint>> groups =
                new Dictionary<int, List<ConduitEndpoint>>();
            for (int index = 0; index < count; index++)
            {
                // FindRoot also compresses paths here, so later lookups on the same tree are
                // shorter.
                int root = FindRoot(parents, index);
                if (!groups.TryGetValue(root, out List<ConduitEndpoint> members))
                {
                    members = new List<ConduitEndpoint>();
                    groups[root] = members;
                }

                // Members are appended in sorted index order, so each group list already starts in
                // CompareEndpoints order.
                members.Add(sorted[index]);
            }

            // Dictionary value order is not a defined ordering, so groups are re-sorted and then
            // ordered by their first member to make the cluster numbering reproducible.
            IEnumerable<IReadOnlyList<ConduitEndpoint>> sortedGroups =
                groups.Values.Select(group => SortEndpoints(group));
            var orderedClusters = sortedGroups
                .OrderBy(static group => group[0], Comparer<ConduitEndpoint>.Create(CompareEndpoints))
                .ToList();

            List<EndpointCluster> clusters =
                new List<EndpointCluster>(orderedClusters.Count);
            List<ConduitEndpoint> flattened = new List<ConduitEndpoint>(count);
            // The ordinal is the cluster's position after that ordering; for two clusters whose
            // first members have stable keys "A" and "B", "A" gets ordinal 0 and "B" ordinal 1.
            for (int ordinal = 0; ordinal < orderedClusters.Count; ordinal++)
            {
                IReadOnlyList<ConduitEndpoint> clusterEndpoints = orderedClusters[ordinal];
                string clusterKey = BuildClusterStableKey(ordinal, clusterEndpoints);
                clusters.Add(new EndpointCluster(ordinal, clusterKey, clusterEndpoints));
                // The flattened list is the clusters concatenated in ordinal order, each keeping
                // its internal sort.
                flattened.AddRange(clusterEndpoints);
            }

            return new ClusteringResult(clusters, flattened, manhattanThresholdFt);
        }

        /// <summary>
        /// Rebuilds a result into a snapshot whose clusters and endpoints are in canonical order;
        /// the threshold is not carried over. Null clusters sort ahead of all others because their
        /// ordinal key is int.MinValue, and are rebuilt with ordinal -1 and an empty key.
        /// </summary>
        public static ClusterSnapshot NormalizeClusters(ClusteringResult result)
        {
            if (result == null || result.Clusters == null || result.Clusters.Count == 0)
            {
                return new ClusterSnapshot(
                    Array.Empty<EndpointCluster>(),
                    Array.Empty<ConduitEndpoint>());
            }

            // Ties on ordinal fall back to an ordinal comparison of the stable key, and OrderBy is
            // stable, so exact duplicates keep their input order.
            List<EndpointCluster> orderedClusters = result.Clusters
                .OrderBy(static cluster => cluster?.ClusterOrdinal ?? int.MinValue)
                .ThenBy(static cluster => cluster?.ClusterStableKey ?? string.Empty, StringComparer.Ordinal)
                .ToList();
            List<EndpointCluster> clusters = new List<EndpointCluster>(orderedClusters.Count);
            List<ConduitEndpoint> flattened = new List<ConduitEndpoint>(result.FlattenedEndpoints?.Count ?? 0);
            foreach (EndpointCluster cluster in orderedClusters)
            {
                // The endpoint order changes here from identity order to elevation order, which is
                // the order BuildPairs pairs in.
                IReadOnlyList<ConduitEndpoint> orderedEndpoints = OrderClusterEndpoints(cluster?.Endpoints);
                clusters.Add(new EndpointCluster(cluster?.ClusterOrdinal ?? -1, cluster?.ClusterStableKey ?? string.Empty, orderedEndpoints));
                flattened.AddRange(orderedEndpoints);
            }

            return new ClusterSnapshot(clusters, flattened);
        }

        /// <summary>
        /// Pairs endpoints two at a time inside each cluster, never across clusters. A cluster of
        /// five endpoints [a,b,c,d,e] yields (a,b) with pair ordinal 0, (c,d) with ordinal 1, and e
        /// as the dropped endpoint; a single-endpoint cluster yields no pairs and drops that
        /// endpoint.
        /// </summary>
        public static PairingResult BuildPairs(ClusterSnapshot snapshot)
        {
            if (snapshot == null || snapshot.Clusters == null || snapshot.Clusters.Count == 0)
            {
                return new PairingResult(
                    Array.Empty<ClusterPairing>(),
                    Array.Empty<EndpointPair>(),
                    Array.Empty<ConduitEndpoint>(),
                    Array.Empty<ConduitEndpoint>());
            }

            // Clusters are put into the same order as NormalizeClusters uses, but the endpoints
            // inside each cluster are used exactly as stored.
            List<EndpointCluster> orderedClusters = snapshot.Clusters
                .OrderBy(static cluster => cluster?.ClusterOrdinal ?? int.MinValue)
                .ThenBy(static cluster => cluster?.ClusterStableKey ?? string.Empty, StringComparer.Ordinal)
                .ToList();
            List<ClusterPairing> clusterPairings = new List<ClusterPairing>(orderedClusters.Count);
            List<EndpointPair> pairs = new List<EndpointPair>();
            List<ConduitEndpoint> pairedEndpoints = new List<ConduitEndpoint>();
            List<ConduitEndpoint> droppedEndpoints = new List<ConduitEndpoint>();

            foreach (EndpointCluster cluster in orderedClusters)
            {
                int clusterOrdinal = cluster?.ClusterOrdinal ?? -1;
                string clusterKey = cluster?.ClusterStableKey ?? string.Empty;
                // A null cluster is treated as empty, giving a ClusterPairing with ordinal -1, an
                // empty key, no pairs and no dropped endpoint.
                IReadOnlyList<ConduitEndpoint> clusterEndpoints = cluster?.Endpoints ?? Array.Empty<ConduitEndpoint>();
                List<EndpointPair> clusterPairs = new List<EndpointPair>(clusterEndpoints.Count / 2);
                int pairOrdinal = 0;
                // The index + 1 bound stops before a lone last element, which the odd-count check
                // below records instead.
                for (int index = 0; index + 1 < clusterEndpoints.Count; index += 2)
                {
                    ConduitEndpoint left = clusterEndpoints[index];
                    ConduitEndpoint right = clusterEndpoints[index + 1];
                    EndpointPair pair = new EndpointPair(clusterOrdinal, clusterKey, pairOrdinal, left, right);
                    clusterPairs.Add(pair);
                    // Each pair goes into both the per-cluster list and the flat list, so the flat
                    // list is the per-cluster lists concatenated in cluster order.
                    pairs.Add(pair);
                    pairedEndpoints.Add(left);
                    pairedEndpoints.Add(right);
                    pairOrdinal++;
                }

                ConduitEndpoint droppedEndpoint = null;
                if (clusterEndpoints.Count % 2 != 0)
                {
                    // With an odd count the leftover is always the last endpoint in the cluster's
                    // order, which after NormalizeClusters is the lowest or least ranked one.
                    droppedEndpoint = clusterEndpoints[clusterEndpoints.Count - 1];
                    droppedEndpoints.Add(droppedEndpoint);
                }

                clusterPairings.Add(new ClusterPairing(clusterOrdinal, clusterKey, clusterEndpoints, clusterPairs, droppedEndpoint));
            }

            return new PairingResult(clusterPairings, pairs, pairedEndpoints, droppedEndpoints);
        }

        /// <summary>
        /// A null sequence gives an empty list; the sort is stable, so endpoints that compare equal
        /// keep their input order.
        /// </summary>
        public static IReadOnlyList<ConduitEndpoint> SortEndpoints(IEnumerable<ConduitEndpoint> endpoints)
        {
            if (endpoints == null)
            {
                return Array.Empty<ConduitEndpoint>();
            }

            return endpoints.OrderBy(static endpoint => endpoint, Comparer<ConduitEndpoint>.Create(CompareEndpoints)).ToList();
        }

        /// <summary>
        /// Total order used for clustering: nulls first, then stable key by ordinal string
        /// comparison, then the numeric id, then the unique id. For example, keys "B" and "a" order
        /// "B" first because uppercase letters have lower code points; equal keys with ids 7 and 12
        /// order 7 first.
        /// </summary>
        public static int CompareEndpoints(ConduitEndpoint left, ConduitEndpoint right)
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
        /// Orders by descending Z, then ascending X+Y, then the identity fields of
        /// CompareEndpoints. For Z values 12, 10 and missing, the order is 12, 10, missing, because
        /// a missing or non-finite Z maps to negative infinity.
        /// </summary>
        public static IReadOnlyList<ConduitEndpoint> OrderClusterEndpoints(IEnumerable<ConduitEndpoint> endpoints)
        {
            if (endpoints == null)
            {
                return Array.Empty<ConduitEndpoint>();
            }

            // Null endpoints have no Z and no X/Y, so they fall to the end among their Z group and
            // then tie-break on the fallback key values.
            return endpoints.OrderByDescending(ZSortKey)
                .ThenBy(ManhattanSortKey)
                .ThenBy(static endpoint => endpoint?.StableKey ?? string.Empty, StringComparer.Ordinal)
                .ThenBy(static endpoint => endpoint?.IdValue ?? long.MinValue)
                .ThenBy(static endpoint => endpoint?.UniqueId ?? string.Empty, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Negative infinity pushes endpoints with no usable elevation to the end of a descending
        /// sort.
        /// </summary>
        private static double ZSortKey(ConduitEndpoint endpoint)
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
        /// This is the plain sum X+Y, not a distance: (3,4) gives 7 and (10,-5) gives 5, so (10,-5)
        /// sorts first on this key.
        /// </summary>
        private static double ManhattanSortKey(ConduitEndpoint endpoint)
        {
            double? x = endpoint?.X;
            double? y = endpoint?.Y;
            if (!x.HasValue || !y.HasValue)
            {
                // Positive infinity sends endpoints with a missing or non-finite sum to the end of
                // the ascending tie-break.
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
        /// Iterative find with path halving: each visited node is re-pointed to its grandparent
        /// before stepping, so the parents array is modified by every lookup.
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
        /// Union by rank: the shallower tree is hung under the deeper one, so tree height grows
        /// only when two equal-rank roots merge.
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

            // On equal ranks the second root is attached to the first and the first root's rank
            // rises by one; the choice only affects which index becomes the root, not the cluster
            // membership.
            parents[secondRoot] = firstRoot;
            ranks[firstRoot]++;
        }

        /// <summary>
        /// Returns |dx| + |dy| in the XY plane; Z is ignored, so endpoints stacked at different
        /// elevations can share a cluster.
        /// </summary>
        private static double ManhattanDistance(ConduitEndpoint left, ConduitEndpoint right)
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
            // A delta of two huge finite values can overflow to infinity, which is caught here; a
            // sum of two large finite deltas can still overflow, and the caller's infinity check
            // rejects that case.
            if (double.IsNaN(deltaX) || double.IsInfinity(deltaX) || double.IsNaN(deltaY) || double.IsInfinity(deltaY))
            {
                return double.PositiveInfinity;
            }

            return Math.Abs(deltaX) + Math.Abs(deltaY);
        }

        /// <summary>
        /// Builds a cluster's stable key by formatting the ordinal and an anchor key, the first
        /// endpoint's stable key, into a format string obtained from StringCipher.DecryptString. An
        /// empty cluster or a null first endpoint uses a separate decrypted fallback as the anchor.
        /// </summary>
        private static string BuildClusterStableKey(int ordinal, IReadOnlyList<ConduitEndpoint> endpoints)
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

            // InvariantCulture keeps the formatted ordinal identical on every machine culture.
            return string.Format(
                CultureInfo.InvariantCulture,
                StringCipher.DecryptString(Module.ConstantBlock552.Values55, Module.CipherKeyBlock.Key, Module.CipherIvBlock.Iv),
                ordinal,
                anchorKey);
        }

        /// <summary>
        /// Places the endpoint that CompareEndpoints ranks lower first, so (a,b) and (b,a) produce
        /// the same key; each branch formats with its own decrypted format string, and a null
        /// endpoint contributes a decrypted fallback in place of its stable key.
        /// </summary>
        private static string BuildCanonicalPairKey(ConduitEndpoint left, ConduitEndpoint right)
        {
            if (CompareEndpoints(left, right) <= 0)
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
        /// Combines cluster ordinal, cluster key, pair ordinal and canonical pair key into one
        /// invariant-culture string; null keys become empty.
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
            /// Null string arguments are stored as empty strings, so StableKey and UniqueId are
            /// never null on a constructed endpoint. Coordinates stay nullable: a missing X or Y
            /// keeps the endpoint out of distance linking, and a missing Z sorts it last by
            /// elevation.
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
            /// Null key and endpoint list are replaced by empty values; the list is stored as
            /// given, not copied.
            /// </summary>
            public EndpointCluster(int clusterOrdinal, string clusterStableKey, IReadOnlyList<ConduitEndpoint> endpoints)
            {
                ClusterOrdinal = clusterOrdinal;
                ClusterStableKey = clusterStableKey ?? string.Empty;
                Endpoints = endpoints ?? Array.Empty<ConduitEndpoint>();
            }

            public int ClusterOrdinal { get; }

            public string ClusterStableKey { get; }

            public IReadOnlyList<ConduitEndpoint> Endpoints { get; }
        }

        /// <summary>
        /// Cluster-first normalization result.
        /// </summary>
        public sealed class ClusteringResult
        {
            /// <summary>
            /// Null lists become empty arrays; the threshold is kept alongside the clusters it
            /// produced.
            /// </summary>
            public ClusteringResult(
                IReadOnlyList<EndpointCluster> clusters,
                IReadOnlyList<ConduitEndpoint> flattenedEndpoints,
                double manhattanThresholdFt)
            {
                Clusters = clusters ?? Array.Empty<EndpointCluster>();
                FlattenedEndpoints = flattenedEndpoints ?? Array.Empty<ConduitEndpoint>();
                ManhattanThresholdFt = manhattanThresholdFt;
            }

            public IReadOnlyList<EndpointCluster> Clusters { get; }

            public IReadOnlyList<ConduitEndpoint> FlattenedEndpoints { get; }

            public double ManhattanThresholdFt { get; }
        }

        /// <summary>
        /// Canonicalized clusters with deterministic ordering and stable keys.
        /// </summary>
        public sealed class ClusterSnapshot
        {
            /// <summary>
            /// Holds the NormalizeClusters output; the flattened list is the reordered clusters
            /// concatenated in order.
            /// </summary>
            public ClusterSnapshot(
                IReadOnlyList<EndpointCluster> clusters,
                IReadOnlyList<ConduitEndpoint> flattenedEndpoints)
            {
                Clusters = clusters ?? Array.Empty<EndpointCluster>();
                FlattenedEndpoints = flattenedEndpoints ?? Array.Empty<ConduitEndpoint>();
            }

            public IReadOnlyList<EndpointCluster> Clusters { get; }

            public IReadOnlyList<ConduitEndpoint> FlattenedEndpoints { get; }
        }

        /// <summary>
        /// Pair proposal produced within a single cluster.
        /// </summary>
        public sealed class EndpointPair
        {
            /// <summary>
            /// Both derived keys are computed once here from the already-normalized cluster key, so
            /// they cannot change after construction.
            /// </summary>
            public EndpointPair(
                int clusterOrdinal,
                string clusterStableKey,
                int pairOrdinalInCluster,
                ConduitEndpoint left,
                ConduitEndpoint right)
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

            public ConduitEndpoint Left { get; }

            public ConduitEndpoint Right { get; }

            public string CanonicalPairKey { get; }

            public string PairStableKey { get; }
        }

        /// <summary>
        /// Cluster-level pairing output with explicit odd-leftover drop tracking.
        /// </summary>
        public sealed class ClusterPairing
        {
            /// <summary>
            /// SortedEndpoints is the cluster's endpoint list as BuildPairs received it, and
            /// DroppedOddEndpoint is null when the count is even.
            /// </summary>
            public ClusterPairing(
                int clusterOrdinal,
                string clusterStableKey,
                IReadOnlyList<ConduitEndpoint> sortedEndpoints,
                IReadOnlyList<EndpointPair> pairs,
                ConduitEndpoint droppedOddEndpoint)
            {
                ClusterOrdinal = clusterOrdinal;
                ClusterStableKey = clusterStableKey ?? string.Empty;
                SortedEndpoints = sortedEndpoints ?? Array.Empty<ConduitEndpoint>();
                Pairs = pairs ?? Array.Empty<EndpointPair>();
                DroppedOddEndpoint = droppedOddEndpoint;
            }

            public int ClusterOrdinal { get; }

            public string ClusterStableKey { get; }

            public IReadOnlyList<ConduitEndpoint> SortedEndpoints { get; }

            public IReadOnlyList<EndpointPair> Pairs { get; }

            public ConduitEndpoint DroppedOddEndpoint { get; }
        }

        /// <summary>
        /// Flattened pairing output with aggregated cluster payloads.
        /// </summary>
        public sealed class PairingResult
        {
            /// <summary>
            /// Aggregates per-cluster results; FlattenedPairedEndpoints holds the left and right of
            /// each pair in pair order, and DroppedEndpoints holds at most one endpoint per
            /// cluster.
            /// </summary>
            public PairingResult(
                IReadOnlyList<ClusterPairing> clusters,
                IReadOnlyList<EndpointPair> flattenedPairs,
                IReadOnlyList<ConduitEndpoint> flattenedPairedEndpoints,
                IReadOnlyList<ConduitEndpoint> droppedEndpoints)
            {
                Clusters = clusters ?? Array.Empty<ClusterPairing>();
                FlattenedPairs = flattenedPairs ?? Array.Empty<EndpointPair>();
                FlattenedPairedEndpoints = flattenedPairedEndpoints ?? Array.Empty<ConduitEndpoint>();
                DroppedEndpoints = droppedEndpoints ?? Array.Empty<ConduitEndpoint>();
            }

            public IReadOnlyList<ClusterPairing> Clusters { get; }

            public IReadOnlyList<EndpointPair> FlattenedPairs { get; }

            public IReadOnlyList<ConduitEndpoint> FlattenedPairedEndpoints { get; }

            public IReadOnlyList<ConduitEndpoint> DroppedEndpoints { get; }
        }
    }
}
