using System.Collections.Generic;
using System.Linq;

namespace ElviRel.Comandos.Eletrica.DimensionarCircuitos
{
    // ==========================================================================
    // Refino local da distribuicao: um movimento ou uma troca por passe, aceitos
    // apenas quando baixam o desequilibrio.
    // ==========================================================================
    internal static partial class CircuitBalancer
    {
        // A change must lower the imbalance by more than this, so rounding noise never makes two
        // equal distributions swap back and forth until MaxIteracoesRefino.
        private const double GanhoMinimo = 1e-9;

        /// <summary>
        /// Tries every circuit on every other phase (single pole) or pair (two poles) and keeps the
        /// move that lowers the imbalance the most. Returns the moved circuit's Id, or null when no
        /// move helps.
        /// </summary>
        private static string TentarMoverCircuito(Dictionary<string, string> fasesTarget,
                                                  IReadOnlyList<CircuitLoad> circuitos,
                                                  IReadOnlyDictionary<string, double> cargas,
                                                  ref double desequilibrio)
        {
            CircuitLoad melhorCircuito = null;
            string melhorDestino = null;
            double melhorDesequilibrio = desequilibrio;

            foreach (CircuitLoad circuito in circuitos)
            {
                if (!fasesTarget.TryGetValue(circuito.Id, out string atual))
                    continue;

                foreach (string destino in circuito.Polos == 1 ? LetrasTrifasico : LetrasBifasico)
                {
                    if (destino == atual)
                        continue;

                    var novas = new Dictionary<string, double>(cargas);
                    SomarCarga(novas, circuito, atual, -1);
                    SomarCarga(novas, circuito, destino, 1);

                    double novo = GetImbalancePercent(novas);
                    if (novo < melhorDesequilibrio - GanhoMinimo)
                    {
                        melhorDesequilibrio = novo;
                        melhorCircuito = circuito;
                        melhorDestino = destino;
                    }
                }
            }

            if (melhorCircuito == null)
                return null;

            fasesTarget[melhorCircuito.Id] = melhorDestino;
            desequilibrio = melhorDesequilibrio;
            return melhorCircuito.Id;
        }

        /// <summary>
        /// Tries every pair of circuits with the same pole count on different phases (or pairs),
        /// swapping their targets, and keeps the swap that lowers the imbalance the most. Returns
        /// the first circuit's Id, or null when no swap helps.
        /// </summary>
        private static string TentarTrocarCircuitos(Dictionary<string, string> fasesTarget,
                                                    IReadOnlyList<CircuitLoad> circuitos,
                                                    IReadOnlyDictionary<string, double> cargas,
                                                    ref double desequilibrio)
        {
            CircuitLoad melhorA = null, melhorB = null;
            double melhorDesequilibrio = desequilibrio;

            List<CircuitLoad> atribuidos = circuitos.Where(c => fasesTarget.ContainsKey(c.Id)).ToList();
            for (int i = 0; i < atribuidos.Count; i++)
            {
                for (int j = i + 1; j < atribuidos.Count; j++)
                {
                    CircuitLoad a = atribuidos[i], b = atribuidos[j];
                    string faseA = fasesTarget[a.Id], faseB = fasesTarget[b.Id];

                    // A single-pole circuit cannot take a pair, nor a two-pole one a single phase.
                    if (a.Polos != b.Polos || faseA == faseB)
                        continue;

                    var novas = new Dictionary<string, double>(cargas);
                    SomarCarga(novas, a, faseA, -1);
                    SomarCarga(novas, b, faseB, -1);
                    SomarCarga(novas, a, faseB, 1);
                    SomarCarga(novas, b, faseA, 1);

                    double novo = GetImbalancePercent(novas);
                    if (novo < melhorDesequilibrio - GanhoMinimo)
                    {
                        melhorDesequilibrio = novo;
                        melhorA = a;
                        melhorB = b;
                    }
                }
            }

            if (melhorA == null)
                return null;

            string destinoA = fasesTarget[melhorB.Id];
            fasesTarget[melhorB.Id] = fasesTarget[melhorA.Id];
            fasesTarget[melhorA.Id] = destinoA;
            desequilibrio = melhorDesequilibrio;
            return melhorA.Id;
        }

        // Adds (sinal 1) or takes away (sinal -1) a circuit's load on a phase or, for two poles,
        // half on each phase of the pair, as ComputePhaseLoads counts it.
        private static void SomarCarga(Dictionary<string, double> cargas, CircuitLoad circuito, string fase, int sinal)
        {
            if (circuito.Polos == 1)
            {
                if (cargas.ContainsKey(fase))
                    cargas[fase] += sinal * circuito.PotenciaVA;
                return;
            }

            var (faseA, faseB) = SepararPar(fase);
            cargas[faseA] += sinal * circuito.PotenciaVA / 2;
            cargas[faseB] += sinal * circuito.PotenciaVA / 2;
        }
    }
}
