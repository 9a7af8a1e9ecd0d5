/*
 * Builds a small electrical model in an in-memory Document (a panel, three boxes, three conduits
 * joined by connectors, two circuits) and checks how DimCircuitosCmd loads, sizes, flags and
 * applies those circuits. The constructor points TMPDIR at a fresh directory before anything runs,
 * so the wiring list JSON written by ApplyCircuitSettings lands there and Fiacao can read it back;
 * Dispose restores TMPDIR and deletes the directory. The tests share the "CircuitSizing" xUnit
 * collection, so they never run in parallel with one another while they change process-wide state
 * such as TMPDIR and the static SizingSettings flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ElviRel.Comandos.Eletrica.DimensionarCircuitos;
using Xunit;

namespace ElviRel.Tests
{
    /// <summary>
    /// A stand-in panel with two circuits. Lighting "1": fixture L1 fed by conduit c1 from the
    /// panel, switch S1 fed from L1 by c2. Sockets "2": outlet T1 fed from L1's box by c3, so its
    /// route is c3, L1, c1 and c1 carries both circuits (FCA 0.80).
    /// </summary>
    [Collection("CircuitSizing")]
    public class DimCircuitosCmdTests : IDisposable
    {
        /// <summary>
        /// Voltage and ApparentLoad are set multiplied by this factor, and LoadCircuits is expected
        /// to give the plain values back: 127 × 10.7639… ≈ 1367 is read as Tensao 127, and 127 × 5
        /// × 10.7639… as PotenciaVA 635.
        /// </summary>
        private const double PesQuadradosPorM2 = 10.76391041670972;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty directory.
        /// </summary>
        private readonly string _temp = Directory.CreateTempSubdirectory("elvirel-dim").FullName;
        /// <summary>
        /// May be null if TMPDIR was unset; setting null back in Dispose removes the variable
        /// again.
        /// </summary>
        private readonly string _oldTemp = Environment.GetEnvironmentVariable("TMPDIR");
        private readonly Document _doc = new Document();
        private readonly FamilyInstance _quadro, _l1, _s1, _t1;
        private readonly Conduit _c1, _c2, _c3;
        private readonly ElectricalSystem _ilum, _tomadas;

        public DimCircuitosCmdTests()
        {
            // On Unix, Path.GetTempPath reads TMPDIR, so this must come before any code that
            // writes to the temp path.
            Environment.SetEnvironmentVariable("TMPDIR", _temp);
            _quadro = Caixa(BuiltInCategory.OST_ElectricalEquipment, "QD-1");
            _l1 = Caixa(BuiltInCategory.OST_LightingFixtures, "L1");
            _s1 = Caixa(BuiltInCategory.OST_LightingDevices, "S1");
            _t1 = Caixa(BuiltInCategory.OST_ElectricalFixtures, "T1");
            // c1 runs panel to L1, c2 runs L1 to S1, and c3 runs L1 to T1; the connectors must
            // exist before the circuits are sized.
            _c1 = Conduite(_quadro, _l1);
            _c2 = Conduite(_l1, _s1);
            _c3 = Conduite(_l1, _t1);
            // Lighting circuit "1" draws 5 A and holds L1 and S1; sockets circuit "2" draws 8 A
            // and holds only T1.
            _ilum = Circuito("1", 5, _l1, _s1);
            _tomadas = Circuito("2", 8, _t1);
        }

        public void Dispose()
        {
            // Restored before the delete, so a failed delete never leaves TMPDIR pointing at a
            // removed directory.
            Environment.SetEnvironmentVariable("TMPDIR", _oldTemp);
            Directory.Delete(_temp, true);
        }

        private FamilyInstance Caixa(BuiltInCategory categoria, string nome)
        {
            // The category's display name is just the enum name; the empty ConnectorManager is
            // needed so Ligar can add a connector to the box.
            var fi = _doc.Add(new FamilyInstance { Name = nome, Category = new Category(categoria, categoria.ToString()) });
            fi.MEPModel = new MEPModel { ConnectorManager = new ConnectorManager() };
            return fi;
        }

        private Conduit Conduite(FamilyInstance de, FamilyInstance para)
        {
            var c = _doc.Add(new Conduit { Name = "Eletroduto", Category = new Category(BuiltInCategory.OST_Conduit, "Conduítes") });
            // 25 / 304.8 turns 25 mm into feet; the sizing test expects DiametroInternoMm back as
            // 25.
            c.AddParameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, StorageType.Double, 25 / 304.8);
            Ligar(c, de);
            Ligar(c, para);
            return c;
        }

        private static void Ligar(Conduit conduite, FamilyInstance caixa)
        {
            // Both connectors sit at the origin, so only the ConnectTo call, not the position,
            // joins the conduit end to the box.
            var ponta = new Connector(conduite, Domain.DomainCableTrayConduit, ConnectorType.End, XYZ.Zero, XYZ.BasisX);
            var daCaixa = new Connector(caixa, Domain.DomainCableTrayConduit, ConnectorType.End, XYZ.Zero, XYZ.BasisX);
            conduite.ConnectorManager.Add(ponta);
            caixa.MEPModel.ConnectorManager.Add(daCaixa);
            ponta.ConnectTo(daCaixa);
        }

        private ElectricalSystem Circuito(string numero, double ib, params FamilyInstance[] membros)
        {
            // Length 10 / 0.3048 is 10 m in feet.
            var es = _doc.Add(new ElectricalSystem
            {
                CircuitNumber = numero, PolesNumber = 1, ApparentCurrent = ib, BaseEquipment = _quadro,
                Voltage = 127 * PesQuadradosPorM2, ApparentLoad = 127 * ib * PesQuadradosPorM2, Length = 10 / 0.3048,
            });
            // Starts at 0.0 so ApplyCircuitSettings has to write the adopted section before the
            // tests below can read 1.5 or 2.5.
            es.AddParameter("Ess_Circ_Secao", StorageType.Double, 0.0);
            foreach (var m in membros) es.Elements.Insert(m);
            return es;
        }

        /// <summary>
        /// These classes mirror the JSON shape; matching is case-insensitive in Fiacao, so the
        /// property names need only match in spelling.
        /// </summary>
        public class ConduitCircuitGroup { public long ConduiteId { get; set; } public List<Circuit> Circuitos { get; set; } }

        public class Circuit
        {
            public string NumeroCircuito { get; set; }
            public double BitolaFase { get; set; }
            public int QtdFases { get; set; }
            public int QtdNeutros { get; set; }
            public int QtdTerras { get; set; }
            public int QtdRetornos { get; set; }
        }

        /// <summary>The wiring list read as TagFiacaoCmd reads it.</summary>
        private Dictionary<long, List<Circuit>> Fiacao()
        {
            string json = File.ReadAllText(Path.Combine(_temp, "ElviRel_Circuitos.json"));
            // ToDictionary throws on a repeated ConduiteId, so this also checks each conduit
            // appears once in the file.
            return JsonSerializer.Deserialize<List<ConduitCircuitGroup>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                .ToDictionary(g => g.ConduiteId, g => g.Circuitos);
        }

        [Fact]
        public void WithNoLicenceTheCommandRefuses()
        {
            // The session carries no licence, so the command returns Failed and its output holds
            // the blocking message.
            Assert.Equal(Result.Failed, Revit.Run(new DimCircuitosCmd(), Revit.Session(_doc), out string saida));
            Assert.Contains("[SISTEMA BLOQUEADO] Licença Inválida.", saida);
        }

        [Fact]
        public void LoadCircuitsSizesEachCircuitWithItsRoute()
        {
            List<CircuitSizing> dados = new DimCircuitosCmd().LoadCircuits(_quadro, _doc);

            // Circuits come back ordered by number, so index 0 is lighting and 1 is sockets.
            Assert.Equal(new[] { "1", "2" }, dados.Select(c => c.Numero));
            CircuitSizing ilum = dados[0], tomadas = dados[1];
            Assert.Equal(127, ilum.Tensao, 6);
            Assert.Equal(635, ilum.PotenciaVA, 6);
            Assert.Equal(12, ilum.Comprimento, 6);
            Assert.Equal("F+N+T", ilum.Esquema);
            // Lighting lists c1 before c2, while sockets list c3 before c1; the order of each
            // route is part of the result.
            Assert.Equal(new[] { _c1.Id, _c2.Id }, ilum.ConduitesDoCircuito.Select(c => c.Id));
            Assert.Equal(new[] { _c3.Id, _c1.Id }, tomadas.ConduitesDoCircuito.Select(c => c.Id));
            // L1 is listed as a fitting for the sockets circuit because its route passes through
            // L1's box between c3 and c1.
            Assert.Equal(new[] { _l1.Id }, tomadas.FittingsIds);
            // c1 counts two circuits because both routes run through it, which is what sets the
            // shared FCA.
            Assert.Equal(2, tomadas.ConduitesDoCircuito.Single(c => c.Id == _c1.Id).QtdCircuitos);
            Assert.Equal(25, ilum.ConduitesDoCircuito[0].DiametroInternoMm, 6);

            // c1 is shared: FCA 0.80. Lighting 5 A -> 10 A, 1.5 mm² (22 x 0.8 = 17.6 A); sockets 8 A -> 10 A, 2.5 mm².
            Assert.Equal(0.80, ilum.FCA);
            Assert.False(ilum.TemTomada);
            // Only the sockets circuit holds an outlet (T1, an electrical fixture).
            Assert.True(tomadas.TemTomada);
            Assert.Equal((10.0, 1.5), (ilum.DisjuntorAdotado, ilum.SecaoAdotada));
            Assert.Equal((10.0, 2.5), (tomadas.DisjuntorAdotado, tomadas.SecaoAdotada));
        }

        [Fact]
        public void FilterFailingCircuitsKeepsTheFailingOnes()
        {
            // T2 has no conduit at all, so circuit "3" has no route back to the panel.
            var solta = Caixa(BuiltInCategory.OST_ElectricalFixtures, "T2");
            Circuito("3", 8, solta);
            var cmd = new DimCircuitosCmd();
            List<CircuitSizing> dados = cmd.LoadCircuits(_quadro, _doc);

            // The outlet with no conduit to the panel is flagged; Localizar goes to it.
            CircuitSizing semRota = Assert.Single(cmd.FilterFailingCircuits(dados, _doc));
            Assert.Equal("3", semRota.Numero);
            // FalhaId points at the outlet itself, the element the user is taken to.
            Assert.Equal(solta.Id, semRota.FalhaId);

            // Forcing the sockets section below its sized 2.5 mm² makes circuit "2" fail too;
            // results keep circuit order.
            dados[1].SecaoAdotada = 1.5;
            Assert.Equal(new[] { "2", "3" }, cmd.FilterFailingCircuits(dados, _doc).Select(c => c.Numero));
        }

        [Fact]
        public void ApplyWritesBreakerSectionAndTheWiringList()
        {
            var cmd = new DimCircuitosCmd();
            List<CircuitSizing> dados = cmd.LoadCircuits(_quadro, _doc);
            // A changed breaker must be written as given, not sized again by ApplyCircuitSettings.
            dados[1].DisjuntorAdotado = 16;

            DimCircuitosCmd.ApplyCircuitSettings(new UIDocument(_doc), _doc, dados, _quadro);

            Assert.Equal((10.0, 1.5), (_ilum.Rating, _ilum.LookupParameter("Ess_Circ_Secao").AsDouble()));
            Assert.Equal((16.0, 2.5), (_tomadas.Rating, _tomadas.LookupParameter("Ess_Circ_Secao").AsDouble()));
            // No transaction may be left open once the settings are applied.
            Assert.Null(_doc.OpenTransaction);

            // Fields: section, phases, neutrals, earths, returns. The switch leg c2 has no neutral or
            // earth (defaults) and is wired in 1.5 mm².
            var fiacao = Fiacao();
            // InvariantCulture keeps the section as "1.5" rather than a comma decimal.
            string Linha(Conduit c) => string.Join(" | ", fiacao[c.Id.Value].Select(x =>
                $"{x.NumeroCircuito}: {x.BitolaFase.ToString(CultureInfo.InvariantCulture)} {x.QtdFases}F {x.QtdNeutros}N {x.QtdTerras}T {x.QtdRetornos}R"));
            Assert.Equal("1: 1.5 1F 1N 1T 0R | 2: 2.5 1F 1N 1T 0R", Linha(_c1));
            Assert.Equal("1: 1.5 1F 0N 0T 1R", Linha(_c2));
            Assert.Equal("2: 2.5 1F 1N 1T 0R", Linha(_c3));
        }

        [Fact]
        public void GroupedEarthAndSwitchConductorsFollowTheSettings()
        {
            (bool, bool, bool) antes = (SizingSettings.AgruparTerra, SizingSettings.InterruptorRecebeNeutro, SizingSettings.InterruptorRecebeTerra);
            try
            {
                (SizingSettings.AgruparTerra, SizingSettings.InterruptorRecebeNeutro, SizingSettings.InterruptorRecebeTerra) = (true, true, true);
                DimCircuitosCmd.ApplyCircuitSettings(new UIDocument(_doc), _doc, new DimCircuitosCmd().LoadCircuits(_quadro, _doc), _quadro);
            }
            finally
            {
                (SizingSettings.AgruparTerra, SizingSettings.InterruptorRecebeNeutro, SizingSettings.InterruptorRecebeTerra) = antes;
            }

            var fiacao = Fiacao();
            // A grouped earth goes once per conduit: with it, the sockets add none to c1.
            Assert.Equal((1, 0), (fiacao[_c1.Id.Value][0].QtdTerras, fiacao[_c1.Id.Value][1].QtdTerras));
            // With both switch settings on, the switch leg c2 now carries one neutral and one
            // earth.
            Assert.Equal((1, 1), (fiacao[_c2.Id.Value][0].QtdNeutros, fiacao[_c2.Id.Value][0].QtdTerras));
        }
    }
}
