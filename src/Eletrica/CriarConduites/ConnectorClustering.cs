/*
 * Splits a document's connector elements by their height above a level, groups them into clusters
 * and picks one connector to stand for each cluster. The split produces the lists that the
 * clustering methods take, and each cluster they return suits the representative selection. Both
 * clustering methods merge index groups pairwise and chain the matches transitively.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ElviRel.Utils;
using System.Collections.Generic;
using System;
using System.Linq;

namespace ElviRel.Comandos.Eletrica.CriarConduites
{
    public static class ConnectorClustering
    {
        /// <summary>
        /// Elements with no connector are dropped. Height is measured from the level that
        /// buscarNivel returns for the connector's Z, or from 0 when it returns null. Only heights
        /// strictly above alturaMinima count: Z 10, level 7, minimum 3 gives 3, which goes to
        /// semAltura.
        /// </summary>
        public static (List<(Element elem, Connector conn)> comAltura, List<(Element elem, Connector conn)> semAltura) SplitConnectorsByElevation(
            IList<Element> conectores,
            Func<double, Level?> buscarNivel,
            double alturaMinima)
        {
            var comAltura = new List<(Element elem, Connector conn)>();
            var semAltura = new List<(Element elem, Connector conn)>();

            foreach (var elem in conectores)
            {
                var conn = ConduitHelper.FindFirstConnector(elem);
                if (conn is null) continue;

                var nivel = buscarNivel(conn.Origin.Z);
                var alturaRelativa = conn.Origin.Z - (nivel?.Elevation ?? 0.0);

                if (alturaRelativa > alturaMinima)
                {
                    comAltura.Add((elem, conn));
                    Logger.Info($"[CLUSTER] Conector {elem.Id}: Altura suficiente ({alturaRelativa:F2}m)");
                }
                else
                {
                    semAltura.Add((elem, conn));
                    Logger.Info($"[CLUSTER] Conector {elem.Id}: Altura insuficiente ({alturaRelativa:F2}m)");
                }
            }

            Logger.Info($"[CLUSTER] ✓ Separacao completa: {comAltura.Count} com altura, {semAltura.Count} sem altura");
            return (comAltura, semAltura);
        }

        /// <summary>
        /// Two connectors join when their X or their Y differ by at most tolerancia, so Z is
        /// ignored and alignment on either axis is enough. Chaining spreads the match: with
        /// tolerance 0.2, A(0,0), B(0.1,50) and C(30,50.05) all end in one cluster, because A–B
        /// match on X and B–C match on Y, even though A and C are far apart.
        /// </summary>
        public static List<List<(Element elem, Connector conn)>> ClusterByAxisProximity(
            List<(Element elem, Connector conn)> conectores,
            double tolerancia)
        {
            if (conectores.Count == 0)
                return new List<List<(Element, Connector)>>();

            // Each index starts in its own singleton list, so every connector belongs to exactly
            // one cluster at every point.
            var clusters = new List<List<int>>();

            for (var i = 0; i < conectores.Count; i++)
            {
                clusters.Add(new List<int> { i });
            }

            for (var i = 0; i < conectores.Count; i++)
            {
                for (var j = i + 1; j < conectores.Count; j++)
                {
                    var ponto1 = conectores[i].conn.Origin;
                    var ponto2 = conectores[j].conn.Origin;

                    var distanciaX = Math.Abs(ponto1.X - ponto2.X);
                    var distanciaY = Math.Abs(ponto1.Y - ponto2.Y);

                    // The tolerance is compared directly against coordinate differences, so it is
                    // in the model's own units.
                    if (distanciaX <= tolerancia || distanciaY <= tolerancia)
                    {
                        // Every index is always in exactly one list, so First always finds one.
                        var clusterI = clusters.First(c => c.Contains(i));
                        var clusterJ = clusters.First(c => c.Contains(j));

                        // A reference comparison. Skipping this when both are already in one
                        // cluster keeps the lists from being merged with themselves.
                        if (clusterI != clusterJ)
                        {
                            // The merged cluster keeps clusterI's position, so the output order
                            // follows the lowest index in each cluster.
                            clusterI.AddRange(clusterJ);
                            clusters.Remove(clusterJ);
                        }
                    }
                }
            }

            var resultado = clusters.Select(c => c.Select(idx => conectores[idx]).ToList()).ToList();
            Logger.Info($"[CLUSTER] ✓ {conectores.Count} conectores, conjuntos identificados: {resultado.Count} conjuntos");
            return resultado;
        }

        /// <summary>
        /// Same merging as ClusterByAxisProximity but with full 3D distance, Z included. Chaining
        /// still applies: points at 0, 0.8 and 1.6 on a line with tolerance 1 form one cluster even
        /// though the ends are 1.6 apart.
        /// </summary>
        public static List<List<(Element elem, Connector conn)>> ClusterByDistance(
            List<(Element elem, Connector conn)> conectores,
            double tolerancia)
        {
            if (conectores.Count == 0)
                return new List<List<(Element, Connector)>>();

            var clusters = new List<List<int>>();

            for (var i = 0; i < conectores.Count; i++)
            {
                clusters.Add(new List<int> { i });
            }

            for (var i = 0; i < conectores.Count; i++)
            {
                for (var j = i + 1; j < conectores.Count; j++)
                {
                    var ponto1 = conectores[i].conn.Origin;
                    var ponto2 = conectores[j].conn.Origin;

                    var distancia = ponto1.DistanceTo(ponto2);

                    if (distancia <= tolerancia)
                    {
                        var clusterI = clusters.First(c => c.Contains(i));
                        var clusterJ = clusters.First(c => c.Contains(j));

                        if (clusterI != clusterJ)
                        {
                            clusterI.AddRange(clusterJ);
                            clusters.Remove(clusterJ);
                        }
                    }
                }
            }

            var resultado = clusters.Select(c => c.Select(idx => conectores[idx]).ToList()).ToList();
            Logger.Info($"[CLUSTER] ✓ {conectores.Count} conectores, conjuntos identificados: {resultado.Count} conjuntos (dist. linear <= {tolerancia:F2})");
            return resultado;
        }

        /// <summary>
        /// Expects a non-empty group; an empty one throws from Max. Tie-breaks run in order:
        /// highest Z, then nearest electrical panel in plan, then nearest the plan centre of the
        /// highest ones.
        /// </summary>
        public static (Element elem, Connector conn) SelectRepresentativeConnector(
            List<(Element elem, Connector conn)> conjunto,
            Document documento)
        {
            if (conjunto.Count == 1)
            {
                return conjunto[0];
            }

            // Z values are compared for exact equality, so connectors that differ by any tiny
            // amount are not treated as tied.
            var maiorAltura = conjunto.Max(c => c.conn.Origin.Z);
            var maiorAlturaConectores = conjunto.Where(c => c.conn.Origin.Z == maiorAltura).ToList();

            if (maiorAlturaConectores.Count == 1)
            {
                Logger.Info($"[CLUSTER] ✓ Conector selecionado com altura maxima: ID {maiorAlturaConectores[0].elem.Id}");
                return maiorAlturaConectores[0];
            }

            try
            {
                // Any exception raised while collecting or measuring, including from the
                // FamilyInstance cast, is logged below and the centre tie-break is used instead.
                var collector = new FilteredElementCollector(documento);
                var quadrosFisicos = collector
                    .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                    .WhereElementIsNotElementType()
                    .Cast<FamilyInstance>()
                    .ToList();

                // Any panel anywhere in the document counts, not only those near the
                // group.
                if (quadrosFisicos.Count > 0)
                {
                    var candidatos = maiorAlturaConectores;
                    // The starting candidate only survives when no panel has a point location.
                    var melhorCandidato = candidatos[0];
                    var menorDistancia = double.MaxValue;

                    foreach (var candidato in candidatos)
                    {
                        var pontoConector = candidato.conn.Origin;
                        // Panel distances are measured in plan only, with both points projected to
                        // Z = 0.
                        var distanciasQuadros = quadrosFisicos
                            .Select(q => q.Location as LocationPoint)
                            .Where(lp => lp != null)
                            .Select(lp => lp.Point)
                            .Select(p => new XYZ(p.X, p.Y, 0).DistanceTo(new XYZ(pontoConector.X, pontoConector.Y, 0)));

                        // Panels without a point location are skipped; if none have one every
                        // distance is MaxValue, no candidate beats it and the first highest
                        // connector is returned.
                        var distanciaMinima = distanciasQuadros.DefaultIfEmpty(double.MaxValue).Min();
                        // Strict less-than means that when two candidates are equally close to a
                        // panel, the earlier one in the list wins.
                        if (distanciaMinima < menorDistancia)
                        {
                            menorDistancia = distanciaMinima;
                            melhorCandidato = candidato;
                        }
                    }

                    Logger.Info($"[CLUSTER] ✓ Conector selecionado (quadro fisico mais proximo): ID {melhorCandidato.elem.Id}, distancia: {menorDistancia:F2}m");
                    return melhorCandidato;
                }
            }
            catch (Exception exc)
            {
                Logger.Warn($"[CLUSTER] Erro ao buscar quadros fisicos: {exc.Message}");
            }

            // The centre is the plan average of the highest connectors only, not of the whole
            // group.
            var centroCluster = new XYZ(
                maiorAlturaConectores.Average(c => c.conn.Origin.X),
                maiorAlturaConectores.Average(c => c.conn.Origin.Y),
                0);

            // OrderBy is stable, so when distances to the centre are equal the first such
            // connector in list order is chosen.
            var selecionado = maiorAlturaConectores.OrderBy(c => new XYZ(c.conn.Origin.X, c.conn.Origin.Y, 0).DistanceTo(centroCluster)).First();
            Logger.Info($"[CLUSTER] ✓ Conector selecionado (mais centralizado): ID {selecionado.elem.Id}");

            return selecionado;
        }
    }
}
