using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ElviRel.Auth;
using ElviRel.Security;
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.DimensionarCircuitos
{
    /// <summary>
    /// Sizes the circuits of a picked panel (NBR 5410). The details window shows them; on "Sim"
    /// the failing ones go to the modeless errors window, and with none failing the adopted
    /// breaker and section are written to the circuits, with the wiring list of each conduit that
    /// the wiring tags read.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DimCircuitosCmd : IExternalCommand
    {
        /// <summary>The per-conduit circuit list TagFiacaoCmd reads.</summary>
        public static string CaminhoFiacao => Path.Combine(Path.GetTempPath(), "ElviRel_Circuitos.json");

        public DimCircuitosCmd() { }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The licence check comes before the login check, so an invalid licence returns Failed
            // even when no one is logged in.
            if (LicenseChecker.cjj() == null)
            {
                TaskDialog.Show("SISTEMA BLOQUEADO", "Licença Inválida.");
                return Result.Failed;
            }
            if (!AuthService.dst())
            {
                TaskDialog.Show("Login Necessário", "Faça login no plugin primeiro.");
                return Result.Cancelled;
            }

            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            FamilyInstance quadro;
            try
            {
                Reference reference = uidoc.Selection.PickObject(ObjectType.Element, new PanelSelectionFilter(), "Selecione o quadro de distribuição");
                quadro = doc.GetElement(reference) as FamilyInstance;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            if (quadro == null) return Result.Failed;

            List<CircuitSizing> dados = LoadCircuits(quadro, doc);
            if (dados.Count == 0)
            {
                TaskDialog.Show("Dimensionamento de Circuitos", "O quadro selecionado não tem circuitos.");
                return Result.Cancelled;
            }

            try
            {
                return MostrarJanelas(uidoc, doc, quadro, dados);
            }
            catch (Exception ex)
            {
                Logger.Error("Erro no dimensionamento de circuitos", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// The windows are kept out of Execute: the details window is modal, the errors window is
        /// modeless and talks to the model through its handler's external event.
        /// </summary>
        private Result MostrarJanelas(UIDocument uidoc, Document doc, FamilyInstance quadro, List<CircuitSizing> dados)
        {
            CircuitDetailsWindow janela = new CircuitDetailsWindow(uidoc, dados);
            if (janela.ShowDialog() != true) return Result.Cancelled;

            List<CircuitSizing> erros = FilterFailingCircuits(dados, doc);
            if (erros.Count == 0)
            {
                ApplyCircuitSettings(uidoc, doc, dados, quadro);
                return Result.Succeeded;
            }

            CircuitFixHandler handler = new CircuitFixHandler { QuadroId = quadro.Id };
            ExternalEvent evento = ExternalEvent.Create(handler);
            ErrorsWindow janelaErros = new ErrorsWindow(uidoc, dados, quadro, erros, evento, handler);
            handler.JanelaAberta = janelaErros;
            janelaErros.Show();
            return Result.Succeeded;
        }

        /// <summary>
        /// One sizing per circuit fed by the panel, in natural order of circuit number. The adopted
        /// breaker and section start at the calculated ones; the number of grouped circuits is the
        /// most circuits of this panel sharing one conduit of the circuit's route.
        /// </summary>
        public List<CircuitSizing> LoadCircuits(FamilyInstance panel, Document doc)
        {
            Dictionary<ElementId, Element> anterior = ArvoreDeRotas(panel);
            List<ElectricalSystem> circuitos = new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>()
                .Where(es => es.BaseEquipment?.Id == panel.Id)
                .OrderBy(es => es.CircuitNumber, new ElementNameComparer())
                .ToList();

            List<CircuitSizing> dados = new List<CircuitSizing>();
            Dictionary<CircuitSizing, List<ElementId>> conduitesPorCircuito = new Dictionary<CircuitSizing, List<ElementId>>();
            foreach (ElectricalSystem es in circuitos)
            {
                List<Element> membros = es.Elements.Cast<Element>().ToList();
                int fases = es.PolesNumber;
                CircuitSizing c = new CircuitSizing
                {
                    Id = es.Id,
                    Numero = es.CircuitNumber,
                    Descricao = es.LoadName,
                    PotenciaVA = UnitUtils.ConvertFromInternalUnits(es.ApparentLoad, UnitTypeId.VoltAmperes),
                    CorrenteIb = es.ApparentCurrent,
                    ComprimentoBruto = UnitUtils.ConvertFromInternalUnits(es.Length, UnitTypeId.Meters),
                    Tensao = UnitUtils.ConvertFromInternalUnits(es.Voltage, UnitTypeId.Volts),
                    Fases = fases,
                    // The circuit's own flags when the project has them; otherwise a single-pole
                    // circuit is phase-neutral and every circuit has its earth.
                    TemNeutro = es.LookupParameter("Ess_Circ_TemN")?.AsDouble() > 0 || (es.LookupParameter("Ess_Circ_TemN") == null && fases == 1),
                    TemTerra = es.LookupParameter("Ess_Circ_TemT") == null || es.LookupParameter("Ess_Circ_TemT").AsDouble() > 0,
                    TemTomada = membros.Any(m => Categoria(m) == BuiltInCategory.OST_ElectricalFixtures),
                    FixturesIds = membros.Select(m => m.Id).ToList(),
                };
                c.Esquema = (fases > 1 ? fases + "F" : "F") + (c.TemNeutro ? "+N" : "") + (c.TemTerra ? "+T" : "");

                // An element with no conduit route to the panel is flagged; Localizar shows it.
                foreach (Element semRota in membros.Where(m => !anterior.ContainsKey(m.Id)))
                {
                    c.AlertasIntegridade.Add($"{semRota.Name} ({semRota.Id}) sem eletroduto até o quadro");
                    if (c.FalhaId == ElementId.InvalidElementId) c.FalhaId = semRota.Id;
                }
                c.Diagnostico = string.Join("; ", c.AlertasIntegridade);

                conduitesPorCircuito[c] = Fiacao(es, anterior, c, c.FittingsIds).Keys.ToList();
                dados.Add(c);
            }

            // How many circuits of this panel pass through each conduit.
            Dictionary<ElementId, int> circuitosPorConduite = conduitesPorCircuito.Values.SelectMany(ids => ids)
                .GroupBy(id => id).ToDictionary(g => g.Key, g => g.Count());
            foreach (CircuitSizing c in dados)
            {
                foreach (ElementId id in conduitesPorCircuito[c])
                {
                    Conduit conduite = doc.GetElement(id) as Conduit;
                    double diametro = conduite?.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)?.AsDouble() ?? 0;
                    c.ConduitesDoCircuito.Add(new ConduitSizing
                    {
                        Id = id,
                        Tipo = doc.GetElement(conduite?.GetTypeId())?.Name ?? conduite?.Name,
                        DiametroInternoMm = UnitUtils.ConvertFromInternalUnits(diametro, UnitTypeId.Millimeters),
                        QtdCircuitos = circuitosPorConduite[id],
                        QtdAgrupados = circuitosPorConduite[id],
                    });
                }
                c.MaxAgrupamento = c.ConduitesDoCircuito.Select(cs => cs.QtdCircuitos).DefaultIfEmpty(1).Max();
                c.RecalculateReport();
                c.DisjuntorAdotado = c.DisjuntorCalc;
                c.SecaoAdotada = c.SecaoCalc;
            }
            return dados;
        }

        /// <summary>
        /// The circuits that do not pass: a failing check (breaker, capacity, socket section or
        /// voltage drop) or an element with no conduit route to the panel.
        /// </summary>
        public List<CircuitSizing> FilterFailingCircuits(List<CircuitSizing> dados, Document doc)
        {
            return dados.Where(c => c.StatusCor != "Verde" || c.AlertasIntegridade.Count > 0).ToList();
        }

        /// <summary>
        /// Writes the adopted breaker (the circuit's rating) and section (the parameter named in
        /// the settings) to each circuit, then saves the wiring list of each conduit for the
        /// wiring tags.
        /// </summary>
        public static void ApplyCircuitSettings(UIDocument uidoc, Document doc, List<CircuitSizing> dados, FamilyInstance quadro)
        {
            Dictionary<ElementId, Element> anterior = ArvoreDeRotas(quadro);
            Dictionary<ElementId, List<WiringOptions>> porConduite = new Dictionary<ElementId, List<WiringOptions>>();
            int aplicados = 0;

            using (Transaction t = new Transaction(doc, "Dimensionar Circuitos"))
            {
                t.Start();
                foreach (CircuitSizing c in dados)
                {
                    ElectricalSystem es = doc.GetElement(c.Id) as ElectricalSystem;
                    if (es == null) continue;

                    es.Rating = c.DisjuntorAdotado;
                    Parameter secao = es.LookupParameter(SizingSettings.ParametroSecao);
                    if (secao != null && !secao.IsReadOnly)
                    {
                        if (secao.StorageType == StorageType.Double) secao.Set(c.SecaoAdotada);
                        else if (secao.StorageType == StorageType.String) secao.Set(c.SecaoAdotada.ToString());
                    }
                    aplicados++;

                    foreach (KeyValuePair<ElementId, WiringOptions> trecho in Fiacao(es, anterior, c, new List<ElementId>()))
                    {
                        if (!porConduite.TryGetValue(trecho.Key, out List<WiringOptions> lista))
                            porConduite[trecho.Key] = lista = new List<WiringOptions>();
                        lista.Add(trecho.Value);
                    }
                }
                t.Commit();
            }

            // A grouped earth is one conductor per conduit: only the first circuit carries it.
            if (SizingSettings.AgruparTerra)
            {
                foreach (List<WiringOptions> lista in porConduite.Values)
                {
                    foreach (WiringOptions w in lista.Where(w => w.QtdTerras > 0).Skip(1))
                    {
                        w.TemTerra = false;
                        w.QtdTerras = 0;
                    }
                }
            }

            var json = porConduite.Select(p => new
            {
                ConduiteId = p.Key.Value,
                Circuitos = p.Value.Select(w => new { NumeroCircuito = w.Numero, w.BitolaFase, w.QtdFases, w.QtdNeutros, w.QtdTerras, w.QtdRetornos }).ToList(),
            }).ToList();
            File.WriteAllText(CaminhoFiacao, JsonSerializer.Serialize(json, new JsonSerializerOptions { WriteIndented = true }));

            TaskDialog.Show("Dimensionamento de Circuitos", $"Disjuntor e seção aplicados a {aplicados} circuito(s).");
        }

        /// <summary>
        /// The conductors of one circuit in each conduit of its route. A load takes phases,
        /// neutral and earth from the panel (fixtures as the settings say); a switch takes the
        /// phase and its return up to the first box of its own circuit, with neutral and earth as
        /// the settings say. Boxes and fittings passed on the way go to <paramref name="fittings"/>.
        /// </summary>
        private static Dictionary<ElementId, WiringOptions> Fiacao(ElectricalSystem es, Dictionary<ElementId, Element> anterior, CircuitSizing c, List<ElementId> fittings)
        {
            Dictionary<ElementId, WiringOptions> porConduite = new Dictionary<ElementId, WiringOptions>();
            HashSet<ElementId> alimentados = new HashSet<ElementId>();
            List<Element> membros = es.Elements.Cast<Element>().ToList();
            HashSet<ElementId> idsMembros = new HashSet<ElementId>(membros.Select(m => m.Id));

            foreach (Element membro in membros)
            {
                BuiltInCategory categoria = Categoria(membro);
                bool interruptor = categoria == BuiltInCategory.OST_LightingDevices;
                bool luminaria = categoria == BuiltInCategory.OST_LightingFixtures;

                foreach (Element e in Rota(membro, anterior))
                {
                    if (!(e is Conduit))
                    {
                        if (interruptor && idsMembros.Contains(e.Id)) break;
                        if (!idsMembros.Contains(e.Id) && !fittings.Contains(e.Id)) fittings.Add(e.Id);
                        continue;
                    }

                    if (!porConduite.TryGetValue(e.Id, out WiringOptions w))
                        porConduite[e.Id] = w = new WiringOptions { Numero = c.Numero, Fases = c.Fases, QtdFases = c.Fases, BitolaFase = c.SecaoAdotada };

                    if (interruptor)
                    {
                        w.TemRetorno = true;
                        w.QtdRetornos++;
                        w.TemNeutro |= c.TemNeutro && SizingSettings.InterruptorRecebeNeutro;
                        w.TemTerra |= c.TemTerra && SizingSettings.InterruptorRecebeTerra;
                    }
                    else
                    {
                        alimentados.Add(e.Id);
                        w.TemNeutro |= c.TemNeutro && (!luminaria || SizingSettings.LuminariaRecebeNeutro);
                        w.TemTerra |= c.TemTerra && (!luminaria || SizingSettings.LuminariaRecebeTerra);
                    }
                }
            }

            foreach (KeyValuePair<ElementId, WiringOptions> trecho in porConduite)
            {
                WiringOptions w = trecho.Value;
                w.QtdNeutros = w.TemNeutro ? 1 : 0;
                w.QtdTerras = w.TemTerra ? 1 : 0;
                // A stretch that carries only a switch leg is wired in 1.5 mm² when returns are fixed.
                if (SizingSettings.SecaoRetornoFixa15 && w.TemRetorno && !alimentados.Contains(trecho.Key))
                    w.BitolaFase = 1.5;
            }
            return porConduite;
        }

        /// <summary>
        /// Walks the connectors out from the panel (conduits, fittings and boxes); each element
        /// reached keeps the one it was first reached from, so following it back gives the
        /// shortest route to the panel. The panel maps to null.
        /// </summary>
        private static Dictionary<ElementId, Element> ArvoreDeRotas(FamilyInstance quadro)
        {
            Dictionary<ElementId, Element> anterior = new Dictionary<ElementId, Element> { [quadro.Id] = null };
            Queue<Element> fila = new Queue<Element>();
            fila.Enqueue(quadro);
            while (fila.Count > 0)
            {
                Element atual = fila.Dequeue();
                ConnectorManager conectores = atual is Conduit conduite ? conduite.ConnectorManager : (atual as FamilyInstance)?.MEPModel?.ConnectorManager;
                if (conectores == null) continue;
                foreach (Connector conector in conectores.Connectors)
                {
                    foreach (Connector outro in conector.AllRefs)
                    {
                        Element vizinho = outro.Owner;
                        if (vizinho == null || anterior.ContainsKey(vizinho.Id)) continue;
                        anterior[vizinho.Id] = atual;
                        fila.Enqueue(vizinho);
                    }
                }
            }
            return anterior;
        }

        /// <summary>The elements between an element and the panel, nearest first; none when it has no route.</summary>
        private static List<Element> Rota(Element elemento, Dictionary<ElementId, Element> anterior)
        {
            List<Element> rota = new List<Element>();
            if (!anterior.TryGetValue(elemento.Id, out Element e)) return rota;
            for (; e != null && anterior[e.Id] != null; e = anterior[e.Id])
                rota.Add(e);
            return rota;
        }

        private static BuiltInCategory Categoria(Element e) => e.Category?.BuiltInCategory ?? BuiltInCategory.INVALID;
    }
}
