/*
 * Runs the create-conduits command and the event handler its window raises on a small test
 * document, along with the connector validation and the conduit type listing. Device and
 * ConnectorOf build one-connector electrical fixtures and are shared with the routing tests. Run
 * bundles a document holding a level and two conduit types with a handler whose status and save
 * callbacks are recorded. Each handler test queues picks, calls Raise, then reads conduits,
 * fittings and the recorded status back out of the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ElviRel.Comandos.Eletrica.CriarConduites;
using Xunit;

namespace ElviRel.Tests
{
    /// <summary>
    /// Create conduits: the command's gate, and the handler the window raises, run on a stand-in
    /// document with devices that carry conduit connectors. The handler keeps the last run in a
    /// static list, so these tests stay in one class (run one after another).
    /// </summary>
    public class CriarConduitesTests
    {
        /// <summary>
        /// 25 mm expressed in feet, Revit's internal length unit, at 304.8 mm to the foot.
        /// </summary>
        private const double Diametro = 25 / 304.8;

        /// <summary>
        /// Adds a family, its symbol and an electrical-fixture instance with one connector at
        /// origin pointing along facing. The defaults give a conduit-domain Logical connector; the
        /// validation tests show other domains or a Reference type being refused.
        /// </summary>
        internal static FamilyInstance Device(Document doc, string family, XYZ origin, XYZ facing,
            Domain domain = Domain.DomainCableTrayConduit, ConnectorType type = ConnectorType.Logical)
        {
            var symbol = doc.Add(new FamilySymbol { Name = family, Family = doc.Add(new Family { Name = family }) });
            var device = doc.Add(new FamilyInstance
            {
                Name = family,
                Symbol = symbol,
                Category = new Category(BuiltInCategory.OST_ElectricalFixtures, "Dispositivos elétricos"),
                Location = new LocationPoint(origin),
                MEPModel = new MEPModel { ConnectorManager = new ConnectorManager() },
            });
            device.MEPModel.ConnectorManager.Add(new Connector(device, domain, type, origin, facing));
            return device;
        }

        /// <summary>
        /// Devices made by Device have exactly one connector, so First is that one; an element that
        /// is not a FamilyInstance throws on the cast.
        /// </summary>
        internal static Connector ConnectorOf(Element device) =>
            ((FamilyInstance)device).MEPModel.ConnectorManager.Connectors.Cast<Connector>().First();

        /// <summary>
        /// Each test gets a fresh document with a level and a Teto and a Parede conduit type; the
        /// settings name Parede as the wall type, so a conduit of the other type would show.
        /// </summary>
        private sealed class Run
        {
            public readonly Document Doc = new Document();
            public readonly ConduitType Parede;
            public readonly ConduitBuilderEventHandler Handler = new ConduitBuilderEventHandler();
            /// <summary>
            /// Every (message, state) the handler reports is appended, so Status.Last() is the
            /// final report of the latest run.
            /// </summary>
            public readonly List<(string Message, string State)> Status = new List<(string, string)>();
            public readonly UIApplication App;
            public int Saved;

            public Run()
            {
                Doc.Add(new Level { Name = "Térreo", Elevation = 0 });
                Doc.Add(new ConduitType { Name = "Teto" });
                Parede = Doc.Add(new ConduitType { Name = "Parede" });
                App = Revit.Session(Doc).Application;
                Handler.UpdateStatusAction = (m, s) => Status.Add((m, s));
                Handler.SaveSettingsCallback = () => Saved++;
                Handler.Settings = new ConduitOptions
                {
                    BuilderMode = ConduitGroupingMode.IndividualDevices,
                    WallConduitTypeId = Parede.Id,
                    ConduitDiameter = Diametro,
                    ServiceTypeName = "Iluminação",
                };
            }

            /// <summary>
            /// Creating and raising the event only queues it; RunPending then executes the handler
            /// against App, so its effects are visible when Raise returns.
            /// </summary>
            public void Raise()
            {
                ExternalEvent.Create(Handler).Raise();
                ExternalEvent.RunPending(App);
            }

            /// <summary>
            /// Re-read from the document on every access, so it reflects deletions made by a later
            /// Raise.
            /// </summary>
            public List<Conduit> Conduits => Doc.Elements.OfType<Conduit>().ToList();
        }

        [Fact]
        public void Command_WithoutLicence_FailsAtTheGate()
        {
            string message = null;
            // A bare session with no document is enough for Execute to return Failed.
            var result = new CriarConduitesCmd().Execute(Revit.Session(), ref message, new ElementSet());
            Assert.Equal(Result.Failed, result);
        }

        [Fact]
        public void Handler_RoutesConduitsBetweenTwoDevices_AndUndoDeletesThem()
        {
            var run = new Run();
            // The higher device leaves downward, runs across at its stub height, then drops to
            // the lower one: three conduits, two elbows.
            var baixo = Device(run.Doc, "Tomada", new XYZ(0, 0, 1), XYZ.BasisZ);
            var alto = Device(run.Doc, "Interruptor", new XYZ(3, 0, 2), XYZ.BasisZ);
            // Picks are queued lowest first, yet the route starts at the higher device, so its
            // direction comes from height and not from pick order.
            run.App.ActiveUIDocument.Selection.QueuePick(baixo);
            run.App.ActiveUIDocument.Selection.QueuePick(alto);

            run.Raise();

            var conduits = run.Conduits;
            Assert.Equal(3, conduits.Count);
            Assert.All(conduits, c =>
            {
                // All three use the Parede type chosen in the settings, and the diameter parameter
                // carries Diametro to nine decimals.
                Assert.Equal(run.Parede.Id, c.TypeId);
                Assert.Equal(Diametro, c.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).AsDouble(), 9);
            });
            var ends = conduits.Select(c => ((LocationCurve)c.Location).Curve).ToList();
            Assert.True(ends[0].GetEndPoint(0).IsAlmostEqualTo(new XYZ(3, 0, 2)));
            Assert.True(ends[2].GetEndPoint(1).IsAlmostEqualTo(new XYZ(0, 0, 1)));
            Assert.Equal(2, run.Doc.Elements.Count(e => e.Category?.BuiltInCategory == BuiltInCategory.OST_ConduitFitting));
            Assert.True(ConnectorOf(alto).IsConnected);
            Assert.True(ConnectorOf(baixo).IsConnected);
            // The counts are devices, pairs, unpaired and rejections; with no rejections the
            // reason list shows nenhuma.
            Assert.Equal(("Dispositivos: 2 | pares: 1 | sem par: 0 | rejeições: 0 (nenhuma)", "Sucesso"), run.Status.Last());
            Assert.Equal(1, run.Saved);

            run.Handler.PendingDeleteLastRoute = true;
            run.Raise();

            Assert.Empty(run.Conduits);
            Assert.Equal("Sucesso", run.Status.Last().State);
        }

        [Fact]
        public void Undo_InAnotherOpenProject_LeavesItsElementsAndTheRoute()
        {
            var run = new Run();
            run.App.ActiveUIDocument.Selection.QueuePick(Device(run.Doc, "Tomada", new XYZ(0, 0, 1), XYZ.BasisZ));
            run.App.ActiveUIDocument.Selection.QueuePick(Device(run.Doc, "Interruptor", new XYZ(3, 0, 2), XYZ.BasisZ));
            run.Raise();
            // Built the same way, the other project holds elements under the same ids as the route.
            var outro = new Run();
            for (int i = 0; i < 10; i++) Device(outro.Doc, "Tomada " + i, new XYZ(i, 5, 1), XYZ.BasisZ);
            int antes = outro.Doc.Elements.Count();

            outro.Handler.PendingDeleteLastRoute = true;
            outro.Raise();

            // The undo refuses a route from another document: nothing is deleted there, the state
            // is Erro, and the route can still be undone in its own project.
            Assert.Equal(antes, outro.Doc.Elements.Count());
            Assert.Equal("Erro", outro.Status.Last().State);
            Assert.Equal(3, run.Conduits.Count);
            run.Handler.PendingDeleteLastRoute = true;
            run.Raise();
            Assert.Empty(run.Conduits);
        }

        [Fact]
        public void Handler_WithARejectedSecondPick_BuildsNothing()
        {
            var run = new Run();
            var livre = Device(run.Doc, "Tomada", new XYZ(0, 0, 1), XYZ.BasisZ);
            // Its only conduit connector is already taken, so the pick is refused.
            var ocupado = Device(run.Doc, "Caixa ocupada", new XYZ(3, 0, 2), XYZ.BasisZ);
            // Connecting it to a connector owned by livre leaves ocupado with no free conduit
            // connector.
            ConnectorOf(ocupado).ConnectTo(new Connector(livre, Domain.DomainCableTrayConduit, ConnectorType.End, new XYZ(3, 0, 2), -XYZ.BasisZ));
            run.App.ActiveUIDocument.Selection.QueuePick(livre);
            run.App.ActiveUIDocument.Selection.QueuePick(ocupado);

            run.Raise();

            Assert.Empty(run.Conduits);
            // Only livre is counted, and as the one device of an odd count it is dropped; the run
            // still ends in Sucesso although nothing is built.
            Assert.Equal(("Dispositivos: 1 | pares: 0 | sem par: 1 | rejeições: 1 (odd_endpoint_drop=1)", "Sucesso"), run.Status.Last());
        }

        [Fact]
        public void Handler_WithNoPick_ReportsTheCancel()
        {
            var run = new Run();
            run.Raise();
            // With nothing queued the pick yields no element, the state is Aviso, and the settings
            // are not saved.
            Assert.Equal(("Nenhum elemento válido selecionado.", "Aviso"), run.Status.Last());
            Assert.Equal(0, run.Saved);
        }

        [Theory]
        [InlineData(Domain.DomainElectrical, ConnectorType.Logical)]
        [InlineData(Domain.DomainCableTrayConduit, ConnectorType.Reference)]
        public void Validate_DeviceWithoutAFreeConduitConnector_IsRejectedWithItsFamily(Domain domain, ConnectorType type)
        {
            var doc = new Document();
            // One case has an electrical connector and the other a conduit connector of Reference
            // type; both are refused, while Logical conduit connectors pass in the other tests.
            var device = Device(doc, "Luminária sem eletroduto", XYZ.Zero, XYZ.BasisZ, domain, type);
            var ex = Assert.Throws<InvalidOperationException>(() => ConduitCommands.ValidateFamilyInstance(device));
            Assert.Equal("A família 'Luminária sem eletroduto' não possui conector de conduíte livre.", ex.Message);
        }

        [Fact]
        public void ConduitTypes_OfferTheirSegmentSizes_OrTheSizeTableMatchingTheirName()
        {
            var doc = new Document();
            var segmento = doc.Add(new Segment { Name = "Segmento" });
            // Sizes 0.1, 0.05 and 0.1 come out as 0.05 and 0.1: sorted, with the duplicate
            // removed.
            foreach (double d in new[] { 0.1, 0.05, 0.1 })
                segmento.AddSize(new MEPSize(d, d, d, true, true));
            var curva45 = doc.Add(new FamilySymbol { Name = "Curva 45°" });
            var comSegmento = doc.Add(new ConduitType { Name = "Eletroduto" });
            comSegmento.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Segments, new RoutingPreferenceRule(segmento.Id, ""));
            comSegmento.RoutingPreferenceManager.AddRule(RoutingPreferenceRuleGroupType.Elbows, new RoutingPreferenceRule(curva45.Id, ""));
            // With no segment rule, this type takes its sizes from the Rigido Leve table, whose
            // name its own matches apart from the prefix and the underscore; the Aço table is not
            // used.
            doc.Add(new ConduitType { Name = "PVC Rigido_Leve" });
            var tabelas = ConduitSizeSettings.GetConduitSizeSettings(doc);
            tabelas.AddSize("Aço", new ConduitSize(0.3, 0.3, 0.3, 1, true, true));
            tabelas.AddSize("Rigido Leve", new ConduitSize(0.2, 0.2, 0.2, 1, true, true));

            var tipos = ConduitHelper.GetConduitTypes(doc);

            Assert.Equal(new[] { "Eletroduto", "PVC Rigido_Leve" }, tipos.Select(t => t.TypeName));
            Assert.Equal(new[] { 0.05, 0.1 }, tipos[0].AvailableDiameters);
            // tipos[0], which has an elbow rule, offers 90 and 45 degree bends; tipos[1], which
            // has none, offers only 90.
            Assert.Equal(AllowedBends._90And45Degrees, tipos[0].SupportedAngles);
            Assert.Equal(new[] { 0.2 }, tipos[1].AvailableDiameters);
            Assert.Equal(AllowedBends._90Degrees, tipos[1].SupportedAngles);
        }
    }
}
