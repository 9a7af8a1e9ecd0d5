/*
 * Spreads circuit loads over three phases and reports how even the spread is before and after.
 * Balance measures per-phase load from each circuit's current phase, builds a greedy assignment
 * that places circuits from largest to smallest power, then refines that assignment in place for
 * up to MaxIteracoesRefino passes through TentarMoverCircuito and TentarTrocarCircuitos. Per-phase
 * loads are dictionaries keyed by three phase labels. A circuit with one pole adds all its power
 * to one phase, while any other pole count is given a pair label and adds half its power to each
 * phase that SepararPar returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Module;

namespace ElviRel.Comandos.Eletrica.DimensionarCircuitos
{
    // ==========================================================================
    // Puro do Revit: recebe a lista de circuitos + estado atual e devolve o novo
    // estado. Nao toca em VM, transacao nem API de Revit.
    // ==========================================================================
    internal static partial class CircuitBalancer
    {
        /// <summary>
        /// The three single-phase labels. Each must equal a key of the load dictionaries, or the
        /// lookup in DistribuirInicial throws KeyNotFoundException. Their order sets the indices
        /// used by GetPhaseDistance, and when loads tie it decides which phase wins, because
        /// OrderBy keeps input order.
        /// </summary>
        private static readonly string[] LetrasTrifasico =
        {
            StringCipher.DecryptString(ConstantBlock06.Bytes, CipherKey.Key, CipherIv.Iv),
            StringCipher.DecryptString(ConstantBlock07.Bytes, CipherKey.Key, CipherIv.Iv),
            StringCipher.DecryptString(ConstantBlock08.Bytes, CipherKey.Key, CipherIv.Iv)
        };

        /// <summary>
        /// The three pair labels. Each one must be accepted by SepararPar, which throws
        /// ArgumentException for any other value.
        /// </summary>
        private static readonly string[] LetrasBifasico =
        {
            StringCipher.DecryptString(ConstantBlock09.Bytes, CipherKey.Key, CipherIv.Iv),
            StringCipher.DecryptString(ConstantBlock10.Bytes, CipherKey.Key, CipherIv.Iv),
            StringCipher.DecryptString(ConstantBlock11.Bytes, CipherKey.Key, CipherIv.Iv)
        };

        // Limite de passes de refino sobre a distribuicao inicial.
        private const int MaxIteracoesRefino = 50;

        // ----------------------------------------------------------------------
        // INPUT / OUTPUT
        // ----------------------------------------------------------------------

        /// <summary>
        /// Um circuito da CD, reduzido ao que o balanceio precisa.
        /// </summary>
        public record CircuitLoad(
            string Id,
            int Row,
            int Col,
            string FaseAtual,
            int Polos,
            double PotenciaVA);

        /// <summary>
        /// Resultado do calculo para exibicao no preview. CargaAntes e CargaDepois
        /// sao SEMPRE 3 entradas, uma por fase.
        /// </summary>
        public record BalanceResult(
            IReadOnlyDictionary<string, string> FasesTarget,
            double DesequilibrioAntes,
            double DesequilibrioDepois,
            IReadOnlyDictionary<string, double> CargaAntes,
            IReadOnlyDictionary<string, double> CargaDepois);

        // ----------------------------------------------------------------------
        // CALCULO (puro)
        // ----------------------------------------------------------------------

        public static BalanceResult Balance(IReadOnlyList<CircuitLoad> circuitos)
        {
            // Measures the current state. ToDictionary throws on a duplicate Id. A multi-pole
            // circuit whose current phase is not a pair label makes SepararPar throw.
            IReadOnlyDictionary<string, double> cargaAntes =
                ComputePhaseLoads(circuitos.ToDictionary(c => c.Id, c => c.FaseAtual), circuitos);

            // The greedy pass builds a fresh assignment. The refine step then changes that same
            // dictionary in place, so the order of these two calls matters.
            Dictionary<string, string> fasesTarget = DistribuirInicial(circuitos);
            RefinarDistribuicao(fasesTarget, circuitos);

            IReadOnlyDictionary<string, double> cargaDepois = ComputePhaseLoads(fasesTarget, circuitos);

            return new BalanceResult(
                fasesTarget,
                GetImbalancePercent(cargaAntes),
                GetImbalancePercent(cargaDepois),
                cargaAntes,
                cargaDepois);
        }

        /// <summary>
        /// Greedy, largest first. Example with single-pole loads of 3000, 2000 and 1000 VA and all
        /// phases at zero: 3000 goes to the first label because ties keep table order, 2000 goes to
        /// the second and 1000 goes to the third.
        /// </summary>
        private static Dictionary<string, string> DistribuirInicial(IReadOnlyList<CircuitLoad> circuitos)
        {
            var resultado = new Dictionary<string, string>();
            var cargas = new Dictionary<string, double>
            {
                [StringCipher.DecryptString(Blob46.Data46, CipherKey.Key, CipherIv.Iv)] = 0,
                [StringCipher.DecryptString(Blob47.Data47, CipherKey.Key, CipherIv.Iv)] = 0,
                [StringCipher.DecryptString(Blob48.Data48, CipherKey.Key, CipherIv.Iv)] = 0
            };

            // Placing large loads first leaves the smaller ones to even out the gaps. Circuits
            // with equal power keep their input order.
            foreach (CircuitLoad circuito in circuitos.OrderByDescending(c => c.PotenciaVA))
            {
                // Only exactly one pole counts as single-phase. Any other value, including 0 or 3,
                // takes the pair branch.
                if (circuito.Polos == 1)
                {
                    string fase = LetrasTrifasico.OrderBy(f => cargas[f]).First();
                    resultado[circuito.Id] = fase;
                    cargas[fase] += circuito.PotenciaVA;
                }
                else
                {
                    // Picks the pair whose two phases carry the least combined load right now.
                    string par = LetrasBifasico
                        .OrderBy(p =>
                        {
                            var (primeira, segunda) = SepararPar(p);
                            return cargas[primeira] + cargas[segunda];
                        })
                        .First();
                    resultado[circuito.Id] = par;

                    var (faseA, faseB) = SepararPar(par);
                    // The power is split evenly, so a 2000 VA circuit adds 1000 VA to each phase
                    // of its pair.
                    cargas[faseA] += circuito.PotenciaVA / 2;
                    cargas[faseB] += circuito.PotenciaVA / 2;
                }
            }

            return resultado;
        }

        /// <summary>
        /// Each pass recomputes the loads from the current assignment and first tries a move. It
        /// tries a swap only when the move returns null. The loop ends after a pass where both
        /// return null, or after 50 passes, whichever comes first.
        /// </summary>
        private static void RefinarDistribuicao(Dictionary<string, string> fasesTarget,
                                                IReadOnlyList<CircuitLoad> circuitos)
        {
            bool melhorou = true;
            int iteracoes = 0;

            while (melhorou && iteracoes < MaxIteracoesRefino)
            {
                melhorou = false;
                iteracoes++;

                IReadOnlyDictionary<string, double> cargas = ComputePhaseLoads(fasesTarget, circuitos);
                double desequilibrio = GetImbalancePercent(cargas);

                if (TentarMoverCircuito(fasesTarget, circuitos, cargas, ref desequilibrio) != null)
                    melhorou = true;
                else if (TentarTrocarCircuitos(fasesTarget, circuitos, cargas, ref desequilibrio) != null)
                    melhorou = true;
            }
        }

        /// <summary>
        /// Infers a phase label from which of the three loads are positive. Example: polos 2 with
        /// loads 500, 500 and 0 returns the label for the first two phases. Any other pattern
        /// returns null, as do negative loads and a pole count other than 1 or 2.
        /// </summary>
        public static string GetPhaseCombination(double cargaA, double cargaB, double cargaC, int polos)
        {
            if (polos == 1)
            {
                if (cargaA > 0 && cargaB == 0 && cargaC == 0)
                    return StringCipher.DecryptString(Blob49.Data49, CipherKey.Key, CipherIv.Iv);
                if (cargaB > 0 && cargaA == 0 && cargaC == 0)
                    return StringCipher.DecryptString(Blob50.Data50, CipherKey.Key, CipherIv.Iv);
                if (cargaC > 0 && cargaA == 0 && cargaB == 0)
                    return StringCipher.DecryptString(Blob51.Data51, CipherKey.Key, CipherIv.Iv);
                return null;
            }

            if (polos == 2)
            {
                if (cargaA > 0 && cargaB > 0 && cargaC == 0)
                    return StringCipher.DecryptString(Blob52.Data52, CipherKey.Key, CipherIv.Iv);
                if (cargaB > 0 && cargaC > 0 && cargaA == 0)
                    return StringCipher.DecryptString(Blob53.Data53, CipherKey.Key, CipherIv.Iv);
                if (cargaA > 0 && cargaC > 0 && cargaB == 0)
                    return StringCipher.DecryptString(Blob54.Data54, CipherKey.Key, CipherIv.Iv);
                return null;
            }

            return null;
        }

        /// <summary>
        /// Counts the steps forward from origem to destino through the table for this pole count,
        /// wrapping around. Example: origem at index 2 and destino at index 0 gives (0 - 2 + 3) % 3
        /// = 1. The result is always 0, 1 or 2.
        /// </summary>
        public static int GetPhaseDistance(string origem, string destino, int polos)
        {
            string[] letras = polos == 1 ? LetrasTrifasico : LetrasBifasico;
            int indiceOrigem = Array.IndexOf(letras, origem);
            int indiceDestino = Array.IndexOf(letras, destino);

            // An index of -1 means the label is not in the table for this pole count.
            if (indiceOrigem < 0)
                throw new ArgumentException(
                    StringCipher.DecryptString(Blob55.Data55, CipherKey.Key, CipherIv.Iv) + origem +
                    StringCipher.DecryptString(Blob56.Data56, CipherKey.Key, CipherIv.Iv),
                    StringCipher.DecryptString(Blob57.Data57, CipherKey.Key, CipherIv.Iv));

            if (indiceDestino < 0)
                throw new ArgumentException(
                    StringCipher.DecryptString(Blob58.Data58, CipherKey.Key, CipherIv.Iv) + destino +
                    StringCipher.DecryptString(Blob59.Data59, CipherKey.Key, CipherIv.Iv),
                    StringCipher.DecryptString(Blob60.Data60, CipherKey.Key, CipherIv.Iv));

            return (indiceDestino - indiceOrigem + 3) % 3;
        }

        /// <summary>
        /// Always returns the three phase keys, each starting at zero. A circuit with no entry in
        /// fases is skipped.
        /// </summary>
        public static IReadOnlyDictionary<string, double> ComputePhaseLoads(
            IReadOnlyDictionary<string, string> fases,
            IReadOnlyList<CircuitLoad> circuitos)
        {
            var cargas = new Dictionary<string, double>
            {
                [StringCipher.DecryptString(Blob61.Data61, CipherKey.Key, CipherIv.Iv)] = 0,
                [StringCipher.DecryptString(Blob62.Data62, CipherKey.Key, CipherIv.Iv)] = 0,
                [StringCipher.DecryptString(Blob63.Data63, CipherKey.Key, CipherIv.Iv)] = 0
            };

            foreach (CircuitLoad circuito in circuitos)
            {
                if (!fases.TryGetValue(circuito.Id, out string fase))
                    continue;

                if (circuito.Polos == 1)
                {
                    // An unknown single-phase label adds nothing and raises no error.
                    if (cargas.ContainsKey(fase))
                        cargas[fase] += circuito.PotenciaVA;
                }
                else
                {
                    // Multi-pole circuits must carry a pair label, and the two phases it splits
                    // into must be keys of cargas.
                    var (faseA, faseB) = SepararPar(fase);
                    cargas[faseA] += circuito.PotenciaVA / 2;
                    cargas[faseB] += circuito.PotenciaVA / 2;
                }
            }

            return cargas;
        }

        /// <summary>
        /// Gives the spread as a percentage of the mean. Example: loads of 3000, 2000 and 1000 have
        /// a mean of 2000, so (3000 - 1000) / 2000 * 100 = 100. An empty dictionary makes Max throw
        /// InvalidOperationException.
        /// </summary>
        public static double GetImbalancePercent(IReadOnlyDictionary<string, double> cargas)
        {
            double maxima = cargas.Values.Max();
            double minima = cargas.Values.Min();
            double media = cargas.Values.Average();

            // A zero mean, such as when every phase is empty, reports 0 instead of dividing by
            // zero.
            return media != 0 ? (maxima - minima) / media * 100 : 0;
        }

        /// <summary>
        /// Maps each of the three pair labels to its two single-phase labels. Any other input
        /// throws.
        /// </summary>
        private static (string, string) SepararPar(string par)
        {
            if (par == StringCipher.DecryptString(Blob64.Data64, CipherKey.Key, CipherIv.Iv))
                return (StringCipher.DecryptString(Blob67.Data67, CipherKey.Key, CipherIv.Iv),
                        StringCipher.DecryptString(Blob68.Data68, CipherKey.Key, CipherIv.Iv));

            if (par == StringCipher.DecryptString(Blob65.Data65, CipherKey.Key, CipherIv.Iv))
                return (StringCipher.DecryptString(ConstantBlock01.Bytes, CipherKey.Key, CipherIv.Iv),
                        StringCipher.DecryptString(ConstantBlock02.Bytes, CipherKey.Key, CipherIv.Iv));

            if (par == StringCipher.DecryptString(Blob66.Data66, CipherKey.Key, CipherIv.Iv))
                return (StringCipher.DecryptString(ConstantBlock03.Bytes, CipherKey.Key, CipherIv.Iv),
                        StringCipher.DecryptString(ConstantBlock04.Bytes, CipherKey.Key, CipherIv.Iv));

            throw new ArgumentException(StringCipher.DecryptString(ConstantBlock05.Bytes, CipherKey.Key, CipherIv.Iv) + par);
        }
    }
}
