/*
 * Drives the conduit builder and its clustering helpers on a few hand-placed devices, then
 * compares what they group, pair, drop and report. Builder sets up a document with one level and
 * one wall conduit type, and devices come from the Device helper of CriarConduitesTests. RouteEnd
 * walks each built chain connector by connector to find the device a run ends at. The
 * EndpointClustering and ConnectorClustering helpers are called directly, and their groups are
 * compared as sorted keys or indexes so that only membership matters.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using ElviRel.Comandos.Eletrica.CriarConduites;
using ElviRel.Comandos.Eletrica.CriarConduites.Routing;
using Xunit;
using static ElviRel.Tests.CriarConduitesTests;

namespace ElviRel.Tests
{
    /// <summary>Create conduits: the clustering and pairing rules, on sets whose pairs are known by hand.</summary>
    public class CriarConduitesRoutingTests
    {
        /// <summary>
        /// Each call adds its own level and wall conduit type; the level resolver ignores the
        /// height it is given and always returns that one level.
        /// </summary>
        private static ConduitBuilder Builder(Document doc)
        {
            var level = doc.Add(new Level { Name = "Térreo", Elevation = 0 });
            var type = doc.Add(new Autodesk.Revit.DB.Electrical.ConduitType { Name = "Parede" });
            return new ConduitBuilder(doc, new ConduitOptions { WallConduitTypeId = type.Id, ConduitDiameter = 0.08 }, z => level);
        }

        /// <summary>
        /// Conduits expose their ConnectorManager directly; elbows and devices are cast to
        /// FamilyInstance and read through MEPModel, so any other kind of element throws on the
        /// cast.
        /// </summary>
        private static IEnumerable<Connector> ConnectorsOf(Element e) =>
            ((e as Autodesk.Revit.DB.Electrical.Conduit)?.ConnectorManager ?? ((FamilyInstance)e).MEPModel.ConnectorManager)
                .Connectors.Cast<Connector>();

        /// <summary>Follows the run that leaves a device, through conduits and elbows, to the device at its other end.</summary>
        private static Element RouteEnd(Element device)
        {
            // SingleOrDefault gives null for an unconnected device, which skips the loop and
            // returns null, and it throws if the connector has several connections.
            var at = ConnectorOf(device).GetMEPConnections().SingleOrDefault();
            while (at != null)
            {
                if (at.Owner.Category?.BuiltInCategory == BuiltInCategory.OST_ElectricalFixtures)
                    return at.Owner;
                // Every conduit or elbow passed through must have exactly two connectors; Single
                // takes the one the walk did not enter through.
                var exit = ConnectorsOf(at.Owner).Single(c => c != at);
                at = exit.GetMEPConnections().SingleOrDefault();
            }
            return null;
        }

        [Fact]
        public void Builder_PairsDevicesByHeight_AndDropsTheLowestOfAnOddCount()
        {
            var doc = new Document();
            var builder = Builder(doc);
            // Heights 5, 4, 3, 2, 1: pairs (5,4) and (3,2) whatever their plan positions; 1 is left over.
            var z5 = Device(doc, "A", new XYZ(0, 0, 5), XYZ.BasisZ);
            var z4 = Device(doc, "B", new XYZ(10, 0, 4), XYZ.BasisZ);
            var z3 = Device(doc, "C", new XYZ(1, 0, 3), XYZ.BasisZ);
            var z2 = Device(doc, "D", new XYZ(11, 0, 2), XYZ.BasisZ);
            var z1 = Device(doc, "E", new XYZ(5, 5, 1), XYZ.BasisZ);

            // The list is out of height order, and z5 lies 1 from z3 in plan but 10 from z4, so
            // neither input order nor plan nearness can produce the expected pairs.
            builder.Run(new List<Element> { z1, z3, z5, z2, z4 });

            Assert.Same(z4, RouteEnd(z5));
            Assert.Same(z2, RouteEnd(z3));
            Assert.False(ConnectorOf(z1).IsConnected);
            Assert.Equal("Dispositivos: 5 | pares: 2 | sem par: 1 | rejeições: 1 (odd_endpoint_drop=1)", builder.LastRunStatusMessage);
            Assert.Equal(doc.Elements.OfType<Autodesk.Revit.DB.Electrical.Conduit>().Select(c => c.Id), builder.CreatedConduits);
        }

        [Fact]
        public void Builder_RejectsADeviceWithoutConduitConnector_AndRoutesTheRest()
        {
            var doc = new Document();
            var builder = Builder(doc);
            // a faces +X from (0,0,1) and b faces -Y from (4,3,1); those two lines cross at
            // (4,0,1).
            var a = Device(doc, "A", new XYZ(0, 0, 1), XYZ.BasisX);
            var b = Device(doc, "B", new XYZ(4, 3, 1), -XYZ.BasisY);
            // Its only connector is electrical, not conduit, so it is rejected and left out of the
            // device count of 2 below.
            var semConduite = Device(doc, "Sem eletroduto", new XYZ(2, 2, 3), XYZ.BasisZ, Domain.DomainElectrical);

            builder.Run(new List<Element> { a, semConduite, b });

            Assert.Same(b, RouteEnd(a));
            Assert.False(ConnectorOf(semConduite).IsConnected);
            Assert.Equal("Dispositivos: 2 | pares: 1 | sem par: 0 | rejeições: 1 (no_conduit_connector=1)", builder.LastRunStatusMessage);
            // Facing each other at right angles, the run turns once at (4, 0).
            var points = doc.Elements.OfType<Autodesk.Revit.DB.Electrical.Conduit>()
                .Select(c => ((LocationCurve)c.Location).Curve).ToList();
            Assert.Equal(2, points.Count);
            Assert.True(points[0].GetEndPoint(1).IsAlmostEqualTo(new XYZ(4, 0, 1)));
        }

        /// <summary>
        /// The key fills every string argument and its first character fills the char one, so
        /// StableKey reads back as that letter; x may be null.
        /// </summary>
        private static EndpointClustering.ConduitEndpoint P(string key, double? x, double y, double z) =>
            new EndpointClustering.ConduitEndpoint(key, key[0], key, x, y, z);

        [Fact]
        public void EndpointClustering_ClustersByPlanDistance_AndPairsNeighboursByHeight()
        {
            var endpoints = new[]
            {
                P("e", 21, 1, 0), P("c", 6, 0, 2), P("a", 0, 0, 1), P("f", null, 0, 9),
                P("b", 3, 0, 3), P("d", 20, 0, 5),
            };

            // Threshold 3: a-b and b-c are exactly 3 apart (joined), so a, b, c form one cluster
            // though a and c are 6 apart; d-e are 2 apart; f has no X and stays alone.
            var clusters = EndpointClustering.ClusterEndpoints(endpoints, 3);
            Assert.Equal(new[] { "abc", "de", "f" }, clusters.Clusters.Select(c => string.Concat(c.Endpoints.Select(e => e.StableKey))));

            // Pairs follow height inside each cluster: a, b and c stand at 1, 3 and 2, so b pairs
            // with c and a, the lowest of an odd count, is dropped; f is dropped because it is
            // alone.
            var pairing = EndpointClustering.BuildPairs(EndpointClustering.NormalizeClusters(clusters));
            Assert.Equal(new[] { "b-c", "d-e" }, pairing.FlattenedPairs.Select(p => p.Left.StableKey + "-" + p.Right.StableKey));
            Assert.Equal(new[] { "a", "f" }, pairing.DroppedEndpoints.Select(e => e.StableKey));
            var pair = pairing.FlattenedPairs[0];
            // A pair built with its ends swapped has the same CanonicalPairKey, so the key ignores
            // which endpoint is on the left.
            Assert.Equal(pair.CanonicalPairKey, new EndpointClustering.EndpointPair(0, "", 0, pair.Right, pair.Left).CanonicalPairKey);
        }

        private static List<(Element elem, Connector conn)> Points(Document doc, params XYZ[] origins) =>
            origins.Select((o, i) => { var d = Device(doc, "P" + i, o, XYZ.BasisZ); return ((Element)d, ConnectorOf(d)); }).ToList();

        /// <summary>
        /// Maps each cluster to its members' sorted positions in all and orders the clusters by
        /// first position, so neither cluster order nor member order affects the assertions.
        /// </summary>
        private static int[][] Indexes(List<List<(Element elem, Connector conn)>> clusters, List<(Element elem, Connector conn)> all) =>
            clusters.Select(c => c.Select(x => all.IndexOf(x)).OrderBy(i => i).ToArray()).OrderBy(c => c[0]).ToArray();

        [Fact]
        public void ConnectorClustering_GroupsByEitherAxisOrBy3dDistance()
        {
            var doc = new Document();
            // Points 0 and 1 are 10 apart but differ by only 0.1 in Y, which is within 0.5; point
            // 2 is at least 4.9 off each of them on both axes.
            var axis = Points(doc, new XYZ(0, 0, 0), new XYZ(10, 0.1, 0), new XYZ(5, 5, 0), new XYZ(20, 20, 0));
            Assert.Equal(new[] { new[] { 0, 1 }, new[] { 2 }, new[] { 3 } }, Indexes(ConnectorClustering.ClusterByAxisProximity(axis, 0.5), axis));

            // The gaps are 0.8 from 0 to 1 and √(0.8² + 0.5²) ≈ 0.943 from 1 to 2, so at 0.9 point
            // 2 stays out.
            var chain = Points(doc, new XYZ(0, 0, 0), new XYZ(0.8, 0, 0), new XYZ(1.6, 0, 0.5), new XYZ(5, 0, 0));
            Assert.Equal(new[] { new[] { 0, 1 }, new[] { 2 }, new[] { 3 } }, Indexes(ConnectorClustering.ClusterByDistance(chain, 0.9), chain));
            // At 1.0 the 0.943 gap joins, so 0 and 2 share a cluster through 1 although they are
            // about 1.68 apart.
            Assert.Equal(new[] { new[] { 0, 1, 2 }, new[] { 3 } }, Indexes(ConnectorClustering.ClusterByDistance(chain, 1.0), chain));
        }

        [Fact]
        public void ConnectorClustering_RepresentativeIsTheHighest_ThenNearestAPanel_ThenMostCentral()
        {
            var doc = new Document();
            var stepped = Points(doc, new XYZ(0, 0, 1), new XYZ(5, 0, 3), new XYZ(9, 0, 2));
            Assert.Equal(stepped[1], ConnectorClustering.SelectRepresentativeConnector(stepped, doc));

            var level = Points(doc, new XYZ(0, 0, 3), new XYZ(2, 0, 3), new XYZ(1, 0.1, 3));
            // With no panel in doc, the three equally high points are decided by centrality: (1,
            // 0.1) lies nearest their middle.
            Assert.Equal(level[2], ConnectorClustering.SelectRepresentativeConnector(level, doc));

            // Electrical equipment at (10,0,0) counts as a panel, and nearness to it outranks
            // centrality, so (2,0,3) wins.
            doc.Add(new FamilyInstance { Category = new Category(BuiltInCategory.OST_ElectricalEquipment, "Equipamentos elétricos"), Location = new LocationPoint(new XYZ(10, 0, 0)) });
            Assert.Equal(level[1], ConnectorClustering.SelectRepresentativeConnector(level, doc));
        }

        [Fact]
        public void ConnectorClustering_SplitsByHeightAboveTheLevel()
        {
            var doc = new Document();
            // Above a level at 3 with a 2.0 limit, alto stands 2.5 high, noLimite exactly 2.0 and
            // baixo 1.0; only strictly more than the limit counts. The electrical-only device
            // lands in neither list, although at 6 it is the highest.
            var pavimento = doc.Add(new Level { Elevation = 3 });
            var alto = Device(doc, "Alto", new XYZ(0, 0, 5.5), XYZ.BasisZ);
            var noLimite = Device(doc, "No limite", new XYZ(1, 0, 5), XYZ.BasisZ);
            var baixo = Device(doc, "Baixo", new XYZ(2, 0, 4), XYZ.BasisZ);
            var semConector = Device(doc, "Sem conector", new XYZ(3, 0, 6), XYZ.BasisZ, Domain.DomainElectrical);

            var (comAltura, semAltura) = ConnectorClustering.SplitConnectorsByElevation(
                new List<Element> { alto, noLimite, baixo, semConector }, z => pavimento, 2.0);

            Assert.Equal(new Element[] { alto }, comAltura.Select(c => c.elem));
            Assert.Equal(new Element[] { noLimite, baixo }, semAltura.Select(c => c.elem));
        }
    }
}
