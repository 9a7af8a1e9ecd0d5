/*
 * Checks the multi-line diagram's drawing and its settings file on a model document built by
 * DiagramasModelo. The constructor loads the circuit, body and busbar families that the drawing
 * places. Each test adds a panel and circuits, calls Gerar to run GerarDiagrama directly, and
 * reads back the placed instances, their positions in centimetres and their parameters. Settings
 * are saved to and loaded from the file that ArquivoDeConfig names, which is disposed after each
 * test.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Comandos.Eletrica.DiagramaMultifilar;
using Xunit;

namespace ElviRel.Tests
{
    /// <summary>
    /// The multi-line diagram. Its command opens the panel picker before it draws; the drawing
    /// (GerarDiagrama, what the command runs with the picked panel) is driven here directly.
    /// </summary>
    [Collection("Diagramas")]
    public class DiagramaMultifilarTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test starts with its own config file,
        /// model and families; the shared Diagramas collection keeps this class from running in
        /// parallel with the single-line tests.
        /// </summary>
        private readonly ArquivoDeConfig _config = new ArquivoDeConfig("Config_Diagrama.json");
        private readonly DiagramasModelo _m = new DiagramasModelo();
        private readonly FamilySymbol _circ, _corpo, _barra;

        public DiagramaMultifilarTests()
        {
            // Each parameter is written as name:kind, and the values read back below match s as
            // text, i as whole numbers and d as doubles.
            _circ = _m.Familia("QDF_DIAGRAMA_CIRCUITO", BuiltInCategory.OST_DetailComponents,
                "NUM_CIRC:i", "NOME_CIRC:s", "POTENCIA:d", "I_DISJ:d", "MODELO_DISJ:s", "P_R:d", "R:i", "S:i", "T:i");
            _corpo = _m.Familia("QDF_DIAGRAMA_CORPO", BuiltInCategory.OST_GenericAnnotation,
                "NOME_PAINEL:s", "QTD_CIRC:i", "POTENCIA_INST:d", "POTENCIA_DEM:d", "POT_A:d", "POT_B:d", "POT_C:d",
                "QTD_BARRA:i", "I_DISJ:d", "I_DR:d", "NUM_FASES:i", "ALIMENTADOR:s");
            _barra = _m.Familia("QDF_DIAGRAMA_BARRAMENTO", BuiltInCategory.OST_GenericAnnotation);
        }

        public void Dispose() => _config.Dispose();

        private Result Gerar(FamilyInstance painel, out string message)
        {
            message = null;
            return new DiagramaMultifilarCmd().GerarDiagrama(new UIDocument(_m.Doc), painel, ref message);
        }

        private static double[] Cm(FamilyInstance f) =>
            new[] { DiagramasModelo.Cm(((LocationPoint)f.Location).Point.X), DiagramasModelo.Cm(((LocationPoint)f.Location).Point.Y) };

        [Fact]
        public void GateRefusesWithoutLicence()
        {
            string message = null;
            var doc = new Document();
            Assert.Equal(Result.Failed, new DiagramaMultifilarCmd().Execute(Revit.Session(doc), ref message, new ElementSet()));
            Assert.Empty(doc.Elements);
        }

        [Fact]
        public void DrawsCircuitsInRowsOfSlotsWithTheSavedSettings()
        {
            // Saved before drawing, so the command reads these from the file: four slots per row,
            // and Multifilar as the base of the view name.
            new DiagramSettings { MaxSlotsPorLinha = 4, NomeVistaBase = "Multifilar" }.Save();
            var painel = _m.Painel("QD-02");
            painel.AddParameter("Ess_Global_Alimentador", StorageType.String, "4 mm²");
            // Listed out of order: the diagram follows the circuit numbers.
            _m.Circuito(painel, "3", ("Pole Number", 2), ("Ess_Circ_PotR", 300), ("Ess_Circ_PotS", 300), ("Ess_Circ_Disjuntor", 10), ("Ess_Circ_PotDemanda", 200));
            var c1 = _m.Circuito(painel, "1", ("Pole Number", 2), ("Ess_Circ_PotR", 1000), ("Ess_Circ_PotS", 1000), ("Ess_Circ_Disjuntor", 20),
                ("Ess_Circ_PotDemanda", 1500), ("Ess_Circ_ModeloDisj", "C20"));
            (c1.ApparentCurrent, c1.Voltage) = (8, 250 * 10.7639); // 8 A at 250 V: 2000 VA
            _m.Circuito(painel, "2", ("Ess_Circ_PotT", 600), ("Ess_Circ_Disjuntor", 16), ("Ess_Circ_PotDemanda", 500));

            Assert.Equal(Result.Succeeded, Gerar(painel, out _));

            var vista = _m.Vista;
            Assert.Equal("Multifilar - QD-02", vista.Name);
            Assert.Same(vista, _m.Doc.ActiveView);

            // Two-phase circuits take the long offset (130 cm) after them; the third circuit's two
            // slots overflow the 4-slot row and start a new one, 515 cm below, with its own busbar.
            var circuitos = _m.Instancias(_circ);
            Assert.Equal(new object[] { 1, 2, 3 }, circuitos.Select(c => DiagramasModelo.Valor(c, "NUM_CIRC")));
            // Circuits 1 and 2 use three slots between them, so circuit 3's two slots would make
            // five, past the row limit of four.
            Assert.Equal(new[] { new[] { 80.0, 0 }, new[] { 210.0, 0 }, new[] { 80.0, -515 } }, circuitos.Select(Cm));
            Assert.All(circuitos, c => Assert.Equal(3 * Math.PI / 2, ((LocationPoint)c.Location).Rotation, 9));
            Assert.Equal(new[] { new[] { 0.0, 0 }, new[] { 0.0, -515 } }, _m.Instancias(_barra).Select(Cm));
            // Only circuit 1 has a breaker model, and it comes back prefixed with MCB; the others
            // stay null.
            Assert.Equal(new object[] { "MCB C20", null, null }, circuitos.Select(c => DiagramasModelo.Valor(c, "MODELO_DISJ")));
            // S marks circuits with PotS power and T marks those with PotT: circuits 1 and 3 for
            // S, circuit 2 for T.
            Assert.Equal(new object[] { 1, 0, 1 }, circuitos.Select(c => DiagramasModelo.Valor(c, "S")));
            Assert.Equal(new object[] { 0, 1, 0 }, circuitos.Select(c => DiagramasModelo.Valor(c, "T")));

            var corpo = _m.Instancias(_corpo).Single();
            // Installed power is 2000 because only circuit 1 has a current. Demand sums 1500 + 500
            // + 200 = 2200. Phases A, B and C sum R, S and T as 1000 + 300, 1000 + 300 and 600.
            // QTD_BARRA counts the two rows.
            Assert.Equal(new object[] { "QD-02", 3, 2000.0, 2200.0, 1300.0, 1300.0, 600.0, 2, 100.0, 25.0, 3, "4 mm²" },
                new[] { "NOME_PAINEL", "QTD_CIRC", "POTENCIA_INST", "POTENCIA_DEM", "POT_A", "POT_B", "POT_C", "QTD_BARRA", "I_DISJ", "I_DR", "NUM_FASES", "ALIMENTADOR" }
                    .Select(n => DiagramasModelo.Valor(corpo, n)));
        }

        [Fact]
        public void CircuitPowerIsItsCurrentTimesItsVoltageOr127V()
        {
            var painel = _m.Painel("QD");
            var c1 = _m.Circuito(painel, "1", ("Pole Number", 3));
            (c1.ApparentCurrent, c1.Voltage) = (10, 220 * 10.7639);
            _m.Circuito(painel, "2").ApparentCurrent = 5;

            Assert.Equal(Result.Succeeded, Gerar(painel, out _));

            Assert.Equal(new[] { 2200.0, 635 }, _m.Instancias(_circ).Select(c => Math.Round((double)DiagramasModelo.Valor(c, "POTENCIA"), 6)));
            Assert.Equal(2835.0, (double)DiagramasModelo.Valor(_m.Instancias(_corpo).Single(), "POTENCIA_INST"), 6);
        }

        [Fact]
        public void APanelWithoutCircuitsFailsBeforeDrawing()
        {
            Assert.Equal(Result.Failed, Gerar(_m.Painel("QD-vazio"), out _));
            // Failing on an empty panel creates no drafting view.
            Assert.Empty(_m.Doc.Elements.OfType<ViewDrafting>());
        }

        [Fact]
        public void AMissingBodyFamilyFailsAndNamesIt()
        {
            _m.Doc.Delete(_corpo.Id);
            var painel = _m.Painel("QD");
            _m.Circuito(painel, "1");

            Assert.Equal(Result.Failed, Gerar(painel, out string message));
            Assert.Contains("QDF_DIAGRAMA_CORPO", message);
        }

        [Fact]
        public void SettingsRoundTripThroughTheirFile()
        {
            new DiagramSettings { NomeFamiliaBarramento = "BARRA", MaxSlotsPorLinha = 8, OffsetLargoCm = 99.5, P_Circ_PotR = "PR" }.Save();

            Assert.True(File.Exists(_config.Caminho));
            var s = DiagramSettings.Load();
            // Family names, counts, decimal offsets and parameter names all survive the save and
            // reload.
            Assert.Equal(("BARRA", 8, 99.5, "PR"), (s.NomeFamiliaBarramento, s.MaxSlotsPorLinha, s.OffsetLargoCm, s.P_Circ_PotR));
        }

        [Theory]
        [InlineData(null, 12)]
        [InlineData("[ 1, 2", 12)]
        [InlineData("{ \"MAXSLOTSPORLINHA\": 6 }", 6)]
        public void MissingBrokenOrPartialFileFallsBackToDefaults(string conteudo, int slots)
        {
            // null leaves no file at all; the other cases write broken JSON, or JSON holding only
            // one key.
            if (conteudo != null) File.WriteAllText(_config.Caminho, conteudo);

            var s = DiagramSettings.Load();
            // A broken file gives the default of 12; a partial one keeps the key it has, matched
            // despite its upper-case spelling, and defaults the rest.
            Assert.Equal(slots, s.MaxSlotsPorLinha);
            Assert.Equal(new DiagramSettings().NomeFamiliaCircuito, s.NomeFamiliaCircuito);
        }
    }
}
