/*
 * Tests CircuitBalancer's phase balancing and the BalancearFasesCmd command. Circuits start all on
 * one side and go through Balance, whose result gives the load per phase before and after, the
 * imbalance in percent and each circuit's target phase or pair. GetPhaseDistance and
 * GetPhaseCombination are checked alone, including what they refuse, and the last test runs the
 * command without a licence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ElviRel.Comandos.Eletrica.DimensionarCircuitos;
using Xunit;
using static ElviRel.Comandos.Eletrica.DimensionarCircuitos.CircuitBalancer;

namespace ElviRel.Tests
{
    /// <summary>Phase balancing: the balancer's placement and refinement, and the command's gate.</summary>
    [Collection("Console")]
    public class BalancearFasesTests
    {
        // The phase and pair names are the balancer's own, read back through GetPhaseCombination.
        private static readonly string A = GetPhaseCombination(1, 0, 0, 1);
        /// <summary>
        /// Fases is A, B, C and Pares is AB, BC, CA, by which phases each combination loads; the
        /// distance theory indexes into both.
        /// </summary>
        private static readonly string[] Fases = { A, GetPhaseCombination(0, 1, 0, 1), GetPhaseCombination(0, 0, 1, 1) };
        private static readonly string[] Pares =
            { GetPhaseCombination(1, 1, 0, 2), GetPhaseCombination(0, 1, 1, 2), GetPhaseCombination(1, 0, 1, 2) };

        /// <summary>
        /// One load per tuple, with id "c" plus its index; single-pole loads go on A and two-pole
        /// ones on AB, so each test starts fully one-sided.
        /// </summary>
        private static List<CircuitLoad> TodosNaFaseA(params (int Polos, double VA)[] cargas) =>
            cargas.Select((c, i) => new CircuitLoad("c" + i, i, 0, c.Polos == 1 ? A : Pares[0], c.Polos, c.VA)).ToList();

        [Fact]
        public void SwapsEvenOutWhatTheGreedyPlacementLeaves()
        {
            // Largest first on the lightest phase gives 11/8/8 kVA (33 %); 9/9/9 needs swaps.
            var circuitos = TodosNaFaseA((1, 5000), (1, 5000), (1, 4000), (1, 4000), (1, 3000), (1, 3000), (1, 3000));

            BalanceResult r = Balance(circuitos);

            Assert.Equal(27000, r.CargaAntes[A], 6);
            Assert.True(r.DesequilibrioDepois < r.DesequilibrioAntes);
            // Zero needs 9 kVA on every phase, for example 5+4, 5+4 and 3+3+3.
            Assert.Equal(0, r.DesequilibrioDepois, 6);
            Assert.All(Fases, f => Assert.Equal(9000, r.CargaDepois[f], 6));
            Assert.All(circuitos, c => Assert.Contains(r.FasesTarget[c.Id], Fases));
        }

        [Fact]
        public void ATwoPoleCircuitStaysOnAPairWhileTheRestIsRefined()
        {
            // Greedy: 12/9/11 kVA (28 %); one move or swap at a time brings it to 11/10/11 (9.4 %).
            var circuitos = TodosNaFaseA((2, 10000), (1, 5000), (1, 4000), (1, 4000), (1, 3000), (1, 3000), (1, 3000));

            BalanceResult r = Balance(circuitos);

            // The two-pole load may move between pairs but never onto a single phase.
            Assert.Contains(r.FasesTarget["c0"], Pares);
            Assert.All(circuitos.Skip(1), c => Assert.Contains(r.FasesTarget[c.Id], Fases));
            Assert.True(r.DesequilibrioDepois < 28);
            // The expected figure is (max − min) / mean × 100 for 11/10/11 kVA: 1 / 10.667 × 100 ≈
            // 9.375 %; the greedy 12/9/11 gives 3 / 10.667 × 100 ≈ 28.1 %.
            Assert.Equal(100.0 / 10.666666666666666, r.DesequilibrioDepois, 6);
            // The two-pole load's 10 kVA is counted in full across its pair, so the three phases
            // still sum to the 32 kVA total.
            Assert.Equal(32000, Fases.Sum(f => r.CargaDepois[f]), 6);
        }

        [Theory]
        [InlineData(1, 0, 2, 2)]   // A → C: two steps forward
        [InlineData(1, 2, 0, 1)]   // C → A wraps round
        [InlineData(2, 2, 0, 1)]   // pair CA → AB wraps round
        [InlineData(2, 0, 0, 0)]
        public void SwitchCountIsTheForwardDistance(int polos, int de, int para, int passos)
        {
            // The step count is (para − de) mod 3: C → A gives (0 − 2) mod 3 = 1.
            string[] nomes = polos == 1 ? Fases : Pares;
            Assert.Equal(passos, GetPhaseDistance(nomes[de], nomes[para], polos));
        }

        [Fact]
        public void UnknownPhasesAreRefused()
        {
            // A pair name given with one pole is refused on either side, naming the parameter that
            // holds it.
            Assert.Equal("origem", Assert.Throws<ArgumentException>(() => GetPhaseDistance(Pares[0], A, 1)).ParamName);
            Assert.Equal("destino", Assert.Throws<ArgumentException>(() => GetPhaseDistance(A, Pares[0], 1)).ParamName);
            // Loads that fit no phase (or pair) give no combination, so the command skips the circuit.
            Assert.Null(GetPhaseCombination(1, 1, 0, 1));
            Assert.Null(GetPhaseCombination(1, 0, 0, 2));
            // Three poles over three loaded phases also give null.
            Assert.Null(GetPhaseCombination(1, 1, 1, 3));
        }

        [Fact]
        public void WithNoLicenceTheCommandFailsWithItsDialogAndLeavesThePanel()
        {
            var doc = new Document();
            // A panel, its schedule and one single-pole 1000 VA circuit on phase A placed at 1, 1;
            // the panel is then queued as the user's next pick.
            var panel = doc.Add(new FamilyInstance { Category = new Category(BuiltInCategory.OST_ElectricalEquipment, "Equipamentos elétricos") });
            var schedule = doc.Add(new PanelScheduleView(panel.Id));
            var circuito = doc.Add(new ElectricalSystem { PolesNumber = 1, ApparentLoadPhaseA = 1000 });
            schedule.PlaceCircuit(1, 1, circuito);
            var session = Revit.Session(doc);
            session.Application.ActiveUIDocument.Selection.QueuePick(panel);

            Assert.Equal(Result.Failed, Revit.Run(new BalancearFasesCmd(), session, out string saida));
            // The expected title and text come from the stored constants through
            // StringCipher.DecryptString, and the output shows the dialog as [title] text.
            string titulo = StringCipher.DecryptString(Module.ConstantBlock12.Bytes, Module.dh.dux, Module.dg.duv);
            string texto = StringCipher.DecryptString(Module.ConstantBlock13.Bytes, Module.dh.dux, Module.dg.duv);
            Assert.Equal($"[{titulo}] {texto}", saida.Trim());
            // Phase A keeps its 1000 VA and B and C stay at zero, so nothing was rebalanced.
            Assert.Equal((1000, 0, 0), (circuito.ApparentLoadPhaseA, circuito.ApparentLoadPhaseB, circuito.ApparentLoadPhaseC));
        }
    }
}
