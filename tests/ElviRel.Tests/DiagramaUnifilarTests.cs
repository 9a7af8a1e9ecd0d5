/*
 * Checks the single-line diagram's drawing and its settings file on a DiagramasModelo document.
 * The constructor loads the circuit line, entrance and group-device families. Circuito gives every
 * circuit the same voltage, power and breaker parameters. Gerar runs GerarDiagrama with the
 * drGeral flag and the circuit groups, as the window would pass them. Tests read back the view,
 * instance positions in centimetres, their parameters and the bus detail line, and the settings
 * file round-trips through ArquivoDeConfig.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ElviRel.Comandos.Eletrica.DiagramaUnifilar;
using Xunit;

namespace ElviRel.Tests
{
    /// <summary>
    /// The single-line diagram. Its command opens the panel picker and the grouping window before
    /// it draws; the drawing (GerarDiagrama, what the command runs once both are confirmed) is
    /// driven here with the picker's panel and the window's groups.
    /// </summary>
    [Collection("Diagramas")]
    public class DiagramaUnifilarTests : System.IDisposable
    {
        /// <summary>
        /// Each test gets its own config file and model; the Diagramas collection keeps this class
        /// from running in parallel with the multi-line tests.
        /// </summary>
        private readonly ArquivoDeConfig _config = new ArquivoDeConfig("OBVOBEX_Unifilar_Config.json");
        private readonly DiagramasModelo _m = new DiagramasModelo();
        private readonly FamilySymbol _circ, _corpo, _dr;

        public DiagramaUnifilarTests()
        {
            _circ = _m.Familia("OBVOBEX_UNIFILAR_LINHAS", BuiltInCategory.OST_DetailComponents,
                "_Circ_Número:s", "_Circ_Potencia:d", "_Circ_Disjuntor:d", "_Circ_TemGrupoDR:i", "_Circ_TemTerra:i", "_Circ_Barramento_R:i");
            _corpo = _m.Familia("OBVOBEX_UNFILAR_ENTRADA", BuiltInCategory.OST_DetailComponents,
                "_Nome_Painel:s", "_QtdCircuitos:i", "_PotenciaInstalada:d", "_PotenciaDemandada:d", "_CorrenteDisjuntor:d", "_CorrenteDR:d", "_TemDR:i", "_MedidorBidirecional:i");
            _dr = _m.Familia("OBVOBEX_UNIFILAR_DR", BuiltInCategory.OST_DetailComponents, "_GDR_Corrente:d");
        }

        public void Dispose() => _config.Dispose();

        /// <summary>
        /// Every circuit gets Tensão do Sistema, Aparente and Classificação do Proteção from the
        /// arguments, followed by any extra parameters; _Circ_Potencia later reads back the watts
        /// value.
        /// </summary>
        private ElectricalSystem Circuito(FamilyInstance painel, string numero, double watts, double disjuntor, params (string, object)[] outros) =>
            _m.Circuito(painel, numero, new (string, object)[] { ("Tensão do Sistema", 10.7639), ("Aparente", watts), ("Classificação do Proteção", disjuntor) }.Concat(outros).ToArray());

        private Result Gerar(FamilyInstance painel, bool drGeral, Dictionary<string, List<ElectricalSystem>> grupos, out string message)
        {
            message = null;
            return new DiagramaUnifilarCmd().GerarDiagrama(new UIDocument(_m.Doc), painel, drGeral, grupos, ref message);
        }

        [Fact]
        public void GateRefusesWithoutLicence()
        {
            string message = null;
            var doc = new Document();
            Assert.Equal(Result.Failed, new DiagramaUnifilarCmd().Execute(Revit.Session(doc), ref message, new ElementSet()));
            Assert.Empty(doc.Elements);
        }

        [Fact]
        public void DrawsThePanelItsGroupsAndTheMeterWithTheSavedSettings()
        {
            // P_Origem_Potencia points the origin-power parameter at Pot Origem, the name the
            // circuits below carry, and the demand total is summed from it.
            new DiagramSettings { NomeVistaBase = "Unifilar", Escala = 25, P_Origem_Potencia = "Pot Origem" }.Save();
            // Adds an Annotation subcategory of Lines, the line style the bus line is expected to
            // use below.
            _m.Doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines).SubCategories.Insert("Annotation", new Category(BuiltInCategory.OST_Lines, "Annotation"));
            var painel = _m.Painel("QD-01");
            var c1 = Circuito(painel, "1", 1200, 16, ("Pot Origem", 1000), ("Terra", 1), ("Fases Fornecidas", "R"));
            var c2 = Circuito(painel, "2", 2000, 32, ("Pot Origem", 1500));
            var c10 = Circuito(painel, "10", 500, 10, ("Pot Origem", 400));

            // DR1 holds circuits 1 and 2 and DR2 holds circuit 10; with drGeral false, each group
            // gets its own device.
            var grupos = new Dictionary<string, List<ElectricalSystem>> { ["DR1"] = new() { c1, c2 }, ["DR2"] = new() { c10 } };
            Assert.Equal(Result.Succeeded, Gerar(painel, false, grupos, out _));

            var vista = _m.Vista;
            Assert.Equal("Unifilar_QD-01", vista.Name);
            Assert.Equal(25, vista.Scale);
            Assert.Same(vista, _m.Doc.ActiveView);

            // One step (60 cm) between circuits and one more between groups.
            var circuitos = _m.Instancias(_circ);
            Assert.All(circuitos, c => Assert.Equal(vista.Id, c.OwnerViewId));
            Assert.Equal(new object[] { "1", "2", "10" }, circuitos.Select(c => DiagramasModelo.Valor(c, "_Circ_Número")));
            Assert.Equal(new[] { 0.0, -60, -180 }, circuitos.Select(c => DiagramasModelo.Cm(((LocationPoint)c.Location).Point.Y)));
            Assert.Equal(new object[] { 1200.0, 2000.0, 500.0 }, circuitos.Select(c => DiagramasModelo.Valor(c, "_Circ_Potencia")));
            // Only circuit 1 has Terra set and is supplied on phase R, so only it flags earth and
            // the R bar.
            Assert.Equal(new object[] { 1, 0, 0 }, circuitos.Select(c => DiagramasModelo.Valor(c, "_Circ_TemTerra")));
            Assert.Equal(new object[] { 1, 0, 0 }, circuitos.Select(c => DiagramasModelo.Valor(c, "_Circ_Barramento_R")));
            // Every circuit sits in a group with its own device, so each one is marked as grouped.
            Assert.All(circuitos, c => Assert.Equal(1, DiagramasModelo.Valor(c, "_Circ_TemGrupoDR")));

            // Each group device sits halfway along its own circuits, rated from its largest breaker.
            var drs = _m.Instancias(_dr);
            // DR1 spans 0 to -60, so its device sits at -30; DR2 has only circuit 10, so its
            // device sits at -180.
            Assert.Equal(new[] { -30.0, -180 }, drs.Select(d => DiagramasModelo.Cm(((LocationPoint)d.Location).Point.Y)));
            // DR1's largest breaker is 32, which gives 40; DR2's 10 gives 25.
            Assert.Equal(new object[] { 40.0, 25.0 }, drs.Select(d => DiagramasModelo.Valor(d, "_GDR_Corrente")));

            var corpo = _m.Instancias(_corpo);
            // Two entrance-family instances are placed: the panel body at X 0 and the meter to its
            // left.
            var quadro = corpo.Single(f => ((LocationPoint)f.Location).Point.X == 0);
            Assert.Equal("QD-01", DiagramasModelo.Valor(quadro, "_Nome_Painel"));
            Assert.Equal(3, DiagramasModelo.Valor(quadro, "_QtdCircuitos"));
            // Installed power sums Aparente, 1200 + 2000 + 500 = 3700; demand sums Pot Origem,
            // 1000 + 1500 + 400 = 2900.
            Assert.Equal(3700.0, DiagramasModelo.Valor(quadro, "_PotenciaInstalada"));
            Assert.Equal(2900.0, DiagramasModelo.Valor(quadro, "_PotenciaDemandada"));
            // No general device, since drGeral is false.
            Assert.Equal(0, DiagramasModelo.Valor(quadro, "_TemDR"));

            var medidor = corpo.Single(f => f != quadro);
            Assert.Equal(-432.5, DiagramasModelo.Cm(((LocationPoint)medidor.Location).Point.X));
            Assert.Equal("NÃO DEFINIDO", DiagramasModelo.Valor(medidor, "_Nome_Painel"));
            Assert.Equal(1, DiagramasModelo.Valor(medidor, "_MedidorBidirecional"));

            // The bus line runs from 30 cm above the panel down to the lowest circuit.
            var barra = _m.Doc.Elements.OfType<DetailCurve>().Single();
            Assert.Equal(vista.Id, barra.OwnerViewId);
            Assert.Equal(30, DiagramasModelo.Cm(barra.GeometryCurve.GetEndPoint(0).Y));
            Assert.Equal(-180, DiagramasModelo.Cm(barra.GeometryCurve.GetEndPoint(1).Y));
            Assert.Equal("Annotation", barra.LineStyle.Name);
        }

        [Theory]
        [InlineData(27, 40, 40)]
        [InlineData(45, 63, 63)]
        [InlineData(120, 125, 100)]
        [InlineData(0, 100, 25)]
        public void MainBreakerAndGeneralDeviceFollowTheLargestBreaker(double disjuntor, double geral, double dr)
        {
            // The four cases fix the result from the one circuit's breaker: 27 gives 40 and 40, 45
            // gives 63 and 63, 120 gives 125 while the device stays at 100, and 0 still gives 100
            // and 25.
            var painel = _m.Painel("QD");
            // This panel value comes out in the body as a _PotenciaDemandada of 1000.
            painel.AddParameter("Potência Demandada", StorageType.Double, 10763.9);
            var c = Circuito(painel, "1", 100, disjuntor);

            Assert.Equal(Result.Succeeded, Gerar(painel, true, new Dictionary<string, List<ElectricalSystem>> { ["Geral"] = new() { c } }, out _));

            var quadro = _m.Instancias(_corpo).Single(f => ((LocationPoint)f.Location).Point.X == 0);
            Assert.Equal(geral, DiagramasModelo.Valor(quadro, "_CorrenteDisjuntor"));
            Assert.Equal(dr, DiagramasModelo.Valor(quadro, "_CorrenteDR"));
            // With drGeral true the panel carries the general device, no group devices are drawn,
            // and the circuit is not marked as grouped.
            Assert.Equal(1, DiagramasModelo.Valor(quadro, "_TemDR"));
            Assert.Equal(1000.0, (double)DiagramasModelo.Valor(quadro, "_PotenciaDemandada"), 6);
            Assert.Empty(_m.Instancias(_dr));
            Assert.Equal(0, DiagramasModelo.Valor(_m.Instancias(_circ).Single(), "_Circ_TemGrupoDR"));
        }

        [Theory]
        [InlineData(false, "OBVOBEX_UNIFILAR_DR", "Família Grupo DR")]
        [InlineData(true, "OBVOBEX_UNIFILAR_LINHAS", "Família de Circuito")]
        [InlineData(true, "OBVOBEX_UNIFILAR_DR", null)]
        public void AMissingFamilyFailsUnlessItIsTheGroupDeviceUnderAGeneralOne(bool drGeral, string ausente, string erro)
        {
            // Both the family and its symbol are removed, so the command can find it by neither.
            _m.Doc.Delete(_m.Doc.Elements.OfType<Family>().Single(f => f.Name == ausente).Id);
            _m.Doc.Delete(_m.Doc.Elements.OfType<FamilySymbol>().Single(f => f.Name == ausente).Id);
            var painel = _m.Painel("QD");
            var c = Circuito(painel, "1", 100, 10);

            var r = Gerar(painel, drGeral, new Dictionary<string, List<ElectricalSystem>> { ["DR1"] = new() { c } }, out string message);

            // A missing group-device family is fine when drGeral is true, since no group devices
            // are drawn then.
            if (erro == null) { Assert.Equal(Result.Succeeded, r); return; }
            Assert.Equal(Result.Failed, r);
            Assert.Contains(erro, message);
            // Failing on a missing family creates no drafting view.
            Assert.Empty(_m.Doc.Elements.OfType<ViewDrafting>());
        }

        [Fact]
        public void SettingsRoundTripThroughTheirFile()
        {
            new DiagramSettings { NomeFamiliaCircuito = "LINHAS", Escala = 20, OffsetVerticalCm = 45.5, P_Origem_Potencia = "Pot", P_Circ_Terra = "Terra" }.Save();

            Assert.True(File.Exists(_config.Caminho));
            var s = DiagramSettings.Load();
            // The family name, the scale, a decimal offset and two parameter names survive the
            // save and reload.
            Assert.Equal(("LINHAS", 20, 45.5, "Pot", "Terra"), (s.NomeFamiliaCircuito, s.Escala, s.OffsetVerticalCm, s.P_Origem_Potencia, s.P_Circ_Terra));
        }

        [Theory]
        [InlineData(null, 50)]
        [InlineData("{ isto não é json", 50)]
        [InlineData("{ \"escala\": 20 }", 20)]
        public void MissingBrokenOrPartialFileFallsBackToDefaults(string conteudo, int escala)
        {
            // null means no file; the other cases write invalid JSON, or JSON holding only escala.
            if (conteudo != null) File.WriteAllText(_config.Caminho, conteudo);

            var s = DiagramSettings.Load();
            // A lower-case escala is still read, and every missing setting keeps its default, the
            // parameter names included.
            Assert.Equal(escala, s.Escala);
            Assert.Equal(new DiagramSettings().NomeFamiliaCircuito, s.NomeFamiliaCircuito);
            Assert.Equal(new DiagramSettings().P_Origem_Potencia, s.P_Origem_Potencia);
        }
    }
}
