/*
 * Builds a single-line electrical diagram in a new drafting view for one panel chosen by the user.
 * Execute checks login and account status, then gathers panels that have circuits.
 * EscolherNasJanelas runs the picker and grouping windows and returns the panel, the general-DR
 * flag and the circuit groups. GerarDiagrama then places circuit, group and body family instances
 * inside one transaction, filling their parameters from circuit and panel values. The private
 * helpers look up families, read and write parameters leniently, and round currents up to fixed
 * ratings.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ElviRel.Auth;
using ElviRel.Comandos.Eletrica.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElviRel.Comandos.Eletrica.DiagramaUnifilar
{
    /// <summary>
    /// Manual mode lets GerarDiagrama open and commit its own transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DiagramaUnifilarCmd : IExternalCommand
    {
        /// <summary>
        /// Returns Failed with the exception text and stack trace in message when any step throws.
        /// Returns Cancelled when the user closes a window or no panel has circuits.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Validação de Licença
            if (Security.LicenseChecker.ObterNomeUsuario() == null)
            {
                TaskDialog.Show("Gerar Diagrama", "Por favor, faça Login no ElviRel para utilizar as ferramentas.");
                return Result.Failed;
            }
            // A user who is logged in but whose credentials fail to load is told the account is
            // inactive, and the command returns Cancelled rather than Failed.
            if (AuthService.LoadCredentials() == null)
            {
                TaskDialog.Show("Conta Inativa", "É necessário ter um plano ativo (Trial, Mensal ou Anual) para usar o ElviRel.");
                return Result.Cancelled;
            }

            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;

            try
            {
                // Only panels with at least one assigned circuit are offered, so the picker never
                // lists an empty panel.
                var paineis = ObterPaineisEletricos(doc);
                if (paineis.Count == 0)
                {
                    TaskDialog.Show("Aviso", "Nenhum painel com circuitos elétricos encontrado.");
                    return Result.Cancelled;
                }

                // The windows open in a method of their own, so this one names no WPF type.
                Result? escolha = EscolherNasJanelas(doc, paineis, out FamilyInstance painelSel, out bool usarDrGeral, out var resultadoAgrupado);
                // A value here is an early Cancelled or Failed; the out values are used only when
                // it is null.
                if (escolha.HasValue) return escolha.Value;

                return GerarDiagrama(uiDoc, painelSel, usarDrGeral, resultadoAgrupado, ref message);
            }
            catch (Exception ex)
            {
                Utils.Logger.Error("Erro ao gerar diagrama", ex);
                message = ex.Message + "\n" + ex.StackTrace;
                return Result.Failed;
            }
        }

        /// <summary>
        /// The panel picker (its Configurar opens the settings) and the grouping under
        /// residual-current devices. Null when both were confirmed.
        /// </summary>
        private Result? EscolherNasJanelas(Document doc, List<FamilyInstance> paineis, out FamilyInstance painelSel, out bool usarDrGeral, out Dictionary<string, List<ElectricalSystem>> resultadoAgrupado)
        {
            // The outs are set up front so every early return leaves them defined.
            painelSel = null; usarDrGeral = false; resultadoAgrupado = null;
            // The callback opens the settings dialog modally from inside the picker.
            var sel = new PanelPickerWindow(paineis, () => {
                // Callback para configs
                new SingleLineDiagramWindow(doc).ShowDialog();
            });
            if (sel.ShowDialog() != true || sel.QuadroSelecionado == null) return Result.Cancelled;

            painelSel = sel.QuadroSelecionado;
            ElectricalEquipment painelEE = painelSel.MEPModel as ElectricalEquipment;
            if (painelEE == null) return Result.Failed;

            // Circuits are sorted by numeric circuit number, so "2" comes before "10"; non-numeric
            // numbers sort last (see ObterNumeroCircuito).
            var janelaAgrupamento = new AgrupamentoDRWindow(painelEE.GetAssignedElectricalSystems().OrderBy(c => ObterNumeroCircuito(c.CircuitNumber)).ToList());
            if (janelaAgrupamento.ShowDialog() != true) return Result.Cancelled;

            usarDrGeral = janelaAgrupamento.UsarDRGeral;
            resultadoAgrupado = janelaAgrupamento.ResultadoAgrupado;
            return null;
        }

        /// <summary>
        /// Draws the chosen panel's diagram in one transaction and opens its view. The settings
        /// are read here, after the picker's Configurar may have saved new ones.
        /// </summary>
        internal Result GerarDiagrama(UIDocument uiDoc, FamilyInstance painelSel, bool usarDrGeral, Dictionary<string, List<ElectricalSystem>> resultadoAgrupado, ref string message)
        {
            Document doc = uiDoc.Document;
            // Settings are loaded before the transaction, so every family and parameter name below
            // comes from this one load.
            var settings = DiagramSettings.Load();

            try
            {
                // If anything throws before Commit, disposing the started transaction rolls back
                // every element created so far.
                using (Transaction t = new Transaction(doc, "Gerar Diagrama"))
                {
                    t.Start();
                    FamilySymbol symC = ObterSimbolo(doc, settings.NomeFamiliaCircuito);
                    FamilySymbol symB = ObterSimbolo(doc, settings.NomeFamiliaCorpo);
                    FamilySymbol symG = ObterSimbolo(doc, settings.NomeFamiliaGrupoDR);

                    // Circuit and body families are always required. The DR group family is
                    // required only when circuits are grouped under their own devices.
                    if (symC == null) throw new Exception($"Família de Circuito '{settings.NomeFamiliaCircuito}' não encontrada.");
                    if (symB == null) throw new Exception($"Família de Corpo '{settings.NomeFamiliaCorpo}' não encontrada.");
                    if (!usarDrGeral && symG == null) throw new Exception($"Família Grupo DR '{settings.NomeFamiliaGrupoDR}' não encontrada.");

                    // A symbol must be active before instances of it can be placed.
                    if (!symC.IsActive) symC.Activate();
                    if (!symB.IsActive) symB.Activate();
                    if (symG != null && !symG.IsActive) symG.Activate();

                    // The first drafting view type found is used.
                    ViewFamilyType vt = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(v => v.ViewFamily == ViewFamily.Drafting);
                    if (vt == null) throw new Exception("Tipo de vista 'Detalhamento' não encontrado.");

                    ViewDrafting nv = ViewDrafting.Create(doc, vt.Id);
                    nv.Scale = settings.Escala;
                    // The panel's own name: an instance's Name is its type's.
                    string nomePainel = painelSel.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME)?.AsString();
                    // If the panel has no name, the interpolation leaves the suffix empty.
                    nv.Name = GetUniqueViewName(doc, $"{settings.NomeVistaBase}_{nomePainel}");

                    // Layout runs downward from the origin: x stays 0 and y decreases by offV per
                    // circuit.
                    double x = 0, y = 0;
                    double offV = UnitUtils.ConvertToInternalUnits(settings.OffsetVerticalCm, UnitTypeId.Centimeters);
                    // The gap between groups uses the same distance as the gap between circuits.
                    double offVGrupo = offV;

                    // The panel body sits at the origin above the first circuit.
                    FamilyInstance iB = doc.Create.NewFamilyInstance(new XYZ(x, y, 0), symB, nv);

                    // potInst sums positive circuit powers, potOrigem sums the origin-power
                    // parameter, maxDis is the largest breaker overall, and minY is the lowest
                    // circuit position, used for the vertical line.
                    double potInst = 0, potOrigem = 0, maxDis = 0, minY = 0;
                    int cont = 0;

                    foreach (var g in resultadoAgrupado)
                    {
                        string nDR = g.Key;
                        var lst = g.Value;
                        // The keys "Geral" and "GERAL_FINAL" mark circuits with no group device.
                        // With usarDrGeral no group gets one.
                        bool temDrNoGrupo = !usarDrGeral && nDR != "Geral" && nDR != "GERAL_FINAL";
                        // maxG tracks the largest breaker in this group only; it sizes the group's
                        // DR.
                        double maxG = 0, yIn = y;

                        for (int i = 0; i < lst.Count; i++)
                        {
                            var c = lst[i];
                            cont++;
                            // cont counts across all groups, so only the very first circuit stays
                            // at y = 0.
                            if (cont > 1) y -= offV;
                            if (i == 0) yIn = y; // the group starts at its first circuit, below the gap
                            FamilyInstance iC = doc.Create.NewFamilyInstance(new XYZ(x, y, 0), symC, nv);
                            if (y < minY) minY = y;

                            if (iC != null)
                            {
                                // cont also supplies the fallback name "Circuito N" when a circuit
                                // has none.
                                var dC = ObterDadosCircuito(c, cont);
                                if (dC.PowerWatts > 0) potInst += dC.PowerWatts;
                                potOrigem += GetParamValor(c, settings.P_Origem_Potencia);
                                if (dC.BreakerAmps > maxDis) maxDis = dC.BreakerAmps;
                                if (dC.BreakerAmps > maxG) maxG = dC.BreakerAmps;

                                DefinirParam(iC, settings.P_Circ_Numero, c.CircuitNumber);
                                DefinirParam(iC, settings.P_Circ_Nome, dC.CircuitName);
                                DefinirParam(iC, settings.P_Circ_Fases, dC.PoleCount);
                                DefinirParam(iC, settings.P_Circ_Potencia, dC.PowerWatts);
                                DefinirParam(iC, settings.P_Circ_Secao, dC.CableSection);
                                DefinirParam(iC, settings.P_Circ_TipoCabo, dC.CableType);
                                DefinirParam(iC, settings.P_Circ_Disjuntor, dC.BreakerAmps);
                                // The flag tells the circuit family whether a group device sits
                                // beside it.
                                DefinirParam(iC, settings.P_Circ_TemGrupoDR, temDrNoGrupo ? 1 : 0);
                                DefinirParam(iC, settings.P_Painel_Medidor, 0);

                                DefinirParam(iC, settings.P_Circ_Neutro, dC.HasNeutral ? 1 : 0);
                                DefinirParam(iC, settings.P_Circ_Terra, dC.HasEarth ? 1 : 0);
                                DefinirParam(iC, settings.P_Circ_R, dC.HasPhaseR ? 1 : 0);
                                DefinirParam(iC, settings.P_Circ_S, dC.HasPhaseS ? 1 : 0);
                                DefinirParam(iC, settings.P_Circ_T, dC.HasPhaseT ? 1 : 0);

                                string curva = GetParamTexto(c, "Curva de Demanda");
                                // The demand curve is written only when present, prefixed with
                                // "Curva: ".
                                if (!string.IsNullOrEmpty(curva)) DefinirParam(iC, settings.P_Circ_Curva, "Curva: " + curva);
                            }
                        }

                        if (temDrNoGrupo && symG != null)
                        {
                            // The device is centred on its group. For example, circuits at 0,
                            // -offV and -2·offV put it at -offV.
                            double yDR = (yIn + y) / 2;
                            FamilyInstance iDR = doc.Create.NewFamilyInstance(new XYZ(x, yDR, 0), symG, nv);
                            // For example, a group whose largest breaker is 32 gets 40, the first
                            // rating at or above it.
                            double corDR = CalcDRCorrente(maxG);
                            DefinirParam(iDR, settings.P_GrupoDR_Corrente, corDR);
                        }

                        if (!usarDrGeral)
                        {
                            // No gap is added after the last group. Otherwise the next group's
                            // first circuit lands offV + offVGrupo below the previous one.
                            if (resultadoAgrupado.Last().Key != g.Key) y -= offVGrupo;
                        }
                    }

                    double ly = UnitUtils.ConvertToInternalUnits(30, UnitTypeId.Centimeters);
                    // The vertical bus line runs from 30 cm above the origin down to the lowest
                    // circuit.
                    Line linhaV = Line.CreateBound(new XYZ(0, ly, 0), new XYZ(0, minY, 0));
                    DetailCurve detV = doc.Create.NewDetailCurve(nv, linhaV);
                    GraphicsStyle gsV = ObterEstiloLinha(doc);
                    // If no matching line style is found, the curve keeps the default style.
                    if (gsV != null) detV.LineStyle = gsV;

                    double pDem = GetParamValor(painelSel, "Potência Demandada");
                    // A positive panel value is divided by 10.7639. Otherwise the summed origin
                    // powers of the circuits are used.
                    if (pDem > 0) pDem /= 10.7639; else pDem = potOrigem;

                    DefinirParam(iB, settings.P_Painel_Nome, nomePainel);
                    DefinirParam(iB, settings.P_Painel_QtdCirc, cont);
                    DefinirParam(iB, settings.P_Painel_PotInst, potInst);
                    DefinirParam(iB, settings.P_Painel_PotDem, pDem);

                    Parameter pFas = painelSel.get_Parameter(BuiltInParameter.ELEC_PHASE_CONFIGURATION_PARAM);
                    // Defaults to 3 when the panel lacks the phase parameter.
                    int fas = pFas != null ? pFas.AsInteger() : 3;
                    DefinirParam(iB, settings.P_Painel_NumFases, fas);

                    // Uses the next standard rating at or above the largest circuit breaker, or
                    // the panel's "Iestimada" when no breaker was read. If both are zero, 100 is
                    // used.
                    double iDisjGeral = maxDis > 0 ? GetDisj(maxDis) : GetParamValor(painelSel, "Iestimada");
                    if (iDisjGeral == 0) iDisjGeral = 100;
                    double iDR_Cat = CalcDRCorrente(maxDis);
                    DefinirParam(iB, settings.P_Painel_CorrDR, iDR_Cat);
                    // The main breaker is raised to at least the DR rating. For example, maxDis 32
                    // gives a breaker of 32 and a DR of 40, so the breaker becomes 40.
                    if (iDisjGeral < iDR_Cat) iDisjGeral = iDR_Cat;

                    DefinirParam(iB, settings.P_Painel_CorrDisj, iDisjGeral);
                    DefinirParam(iB, settings.P_Painel_TemDR, usarDrGeral ? 1 : 0);
                    DefinirParam(iB, settings.P_Painel_Medidor, 0);
                    DefinirParam(iB, settings.P_Painel_TemDisjGeral, 1);
                    DefinirParam(iB, settings.P_Painel_TemDPS, 1);
                    DefinirParam(iB, settings.P_Painel_TemDPSNeutro, 1);
                    DefinirParam(iB, settings.P_Painel_TemDisjDPS, 0);
                    DefinirParam(iB, settings.P_Painel_MostrarLegenda, 0);
                    DefinirParam(iB, settings.P_Painel_Uc, 275);
                    DefinirParam(iB, settings.P_Painel_Imax, 45);
                    DefinirParam(iB, settings.P_Painel_ClasseDPS, "II");

                    // A second body instance, flagged as meter, is placed 432.5 cm left of the
                    // panel body.
                    double mX = UnitUtils.ConvertToInternalUnits(-432.5, UnitTypeId.Centimeters);
                    FamilyInstance iMed = doc.Create.NewFamilyInstance(new XYZ(mX, 0, 0), symB, nv);
                    if (iMed != null)
                    {
                        string nomeOrig = GetParamTexto(painelSel, "Circuitos de Origem");
                        DefinirParam(iMed, settings.P_Painel_Nome, string.IsNullOrEmpty(nomeOrig) ? "NÃO DEFINIDO" : nomeOrig);
                        DefinirParam(iMed, settings.P_Painel_QtdCirc, 1);
                        DefinirParam(iMed, settings.P_Painel_PotInst, potInst);
                        DefinirParam(iMed, settings.P_Painel_PotDem, pDem);
                        DefinirParam(iMed, settings.P_Painel_NumFases, fas);
                        // Rounds the main breaker up once more to a standard rating; an already
                        // standard value such as 40 stays 40.
                        double iMed_Disj = GetDisj(iDisjGeral);
                        DefinirParam(iMed, settings.P_Painel_CorrDisj, iMed_Disj);
                        DefinirParam(iMed, settings.P_Painel_Medidor, 1);
                        DefinirParam(iMed, settings.P_Painel_TemDR, 0);
                        DefinirParam(iMed, settings.P_Painel_TemDisjGeral, 1);
                        DefinirParam(iMed, settings.P_Painel_TemDPS, 1);
                        DefinirParam(iMed, settings.P_Painel_TemDPSNeutro, 1);
                        DefinirParam(iMed, settings.P_Painel_TemDisjDPS, 0);
                        DefinirParam(iMed, settings.P_Painel_MostrarLegenda, 1);
                        DefinirParam(iMed, settings.P_Painel_Uc, 275);
                        DefinirParam(iMed, settings.P_Painel_Imax, 45);
                        DefinirParam(iMed, settings.P_Painel_ClasseDPS, "II");
                    }

                    t.Commit();
                    // The view change is requested after Commit, once the new view is part of the
                    // document.
                    uiDoc.RequestViewChange(nv);
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Utils.Logger.Error("Erro ao gerar diagrama", ex);
                message = ex.Message + "\n" + ex.StackTrace;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Returns the projection style of the first Lines subcategory whose name matches one of
        /// the four listed names, or null. Errors are logged as warnings and also give null.
        /// </summary>
        private GraphicsStyle ObterEstiloLinha(Document doc)
        {
            try
            {
                Category cats = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
                foreach (Category c in cats.SubCategories)
                {
                    if (c.Name == "<Anotação de projeto>" || c.Name == "<RAMO ADUTOR DE INCÊNDIO>" || c.Name == "Annotation" || c.Name == "Branch_Cones")
                        return c.GetGraphicsStyle(GraphicsStyleType.Projection);
                }
            }
            catch (Exception ex)
            {
                Utils.Logger.Warn("Erro ao obter estilo de linha " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Matches case-insensitively, ignoring "[P]" and surrounding spaces. It checks each
        /// symbol's type name, then its family name, and the first match in collector order wins.
        /// An empty target returns null.
        /// </summary>
        private FamilySymbol ObterSimbolo(Document doc, string nomeAlvo)
        {
            if (string.IsNullOrEmpty(nomeAlvo)) return null;
            // Limpeza básica para comparar (remove o marcador [P])
            string alvoLimpo = nomeAlvo.Replace("[P]", "").ToLower().Trim();

            var symbols = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>();
            foreach (var s in symbols)
            {
                string tipo = s.Name.Replace("[P]", "").ToLower().Trim();
                if (tipo == alvoLimpo) return s;

                if (s.Family != null)
                {
                    string fam = s.Family.Name.Replace("[P]", "").ToLower().Trim();
                    if (fam == alvoLimpo) return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes leniently: a missing element or name, an absent parameter, or a read-only
        /// parameter is skipped silently.
        /// </summary>
        private void DefinirParam(Element el, string p, object v)
        {
            if (el == null || string.IsNullOrEmpty(p)) return;
            Parameter par = el.LookupParameter(p);

            if (par == null || par.IsReadOnly) return;

            // A null becomes "", which suits text parameters. For a number parameter the
            // conversion throws, and the catch below logs the error and moves on.
            if (v == null) v = "";
            try
            {
                // Values are converted to the parameter's storage type. Any other storage type is
                // left untouched.
                if (par.StorageType == StorageType.String) par.Set(v.ToString());
                else if (par.StorageType == StorageType.Double) par.Set(Convert.ToDouble(v));
                else if (par.StorageType == StorageType.Integer) par.Set(Convert.ToInt32(v));
            }
            catch (Exception ex)
            {
                Utils.Logger.Warn($"Erro param '{p}': {ex.Message}");
            }
        }

        /// <summary>
        /// Keeps only electrical equipment whose MEP model is ElectricalEquipment with at least one
        /// assigned system.
        /// </summary>
        private List<FamilyInstance> ObterPaineisEletricos(Document doc)
        {
            var instancias = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ElectricalEquipment).WhereElementIsNotElementType().Cast<FamilyInstance>().ToList();
            var paineis = new List<FamilyInstance>();
            foreach (var fi in instancias)
            {
                if (fi.MEPModel is ElectricalEquipment ee)
                {
                    if (ee.GetAssignedElectricalSystems()?.Count > 0)
                        paineis.Add(fi);
                }
            }
            return paineis;
        }

        /// <summary>
        /// Non-numeric circuit numbers, such as multi-pole ones like "1,3", map to 9999 so they
        /// sort after numbered ones.
        /// </summary>
        private int ObterNumeroCircuito(string s) => int.TryParse(s, out int r) ? r : 9999;

        /// <summary>
        /// Tries the base name, then "base (1)" through "base (99)". If all are taken, it appends
        /// the current tick count.
        /// </summary>
        private string GetUniqueViewName(Document doc, string baseName)
        {
            var exist = new FilteredElementCollector(doc).OfClass(typeof(View)).Select(e => e.Name).ToHashSet();
            if (!exist.Contains(baseName)) return baseName;
            for (int i = 1; i < 100; i++) { if (!exist.Contains($"{baseName} ({i})")) return $"{baseName} ({i})"; }
            return $"{baseName}_{DateTime.Now.Ticks}";
        }

        /// <summary>
        /// Holds the values read from one circuit for the diagram instance.
        /// </summary>
        private class CircuitData { public string CircuitName; public int PoleCount; public double PowerWatts; public double BreakerAmps; public bool HasNeutral, HasEarth, HasPhaseR, HasPhaseS, HasPhaseT; public string CableSection; public string CableType; }

        /// <summary>
        /// Reads circuit values by parameter name; each missing parameter reads as 0 or empty, and
        /// several have fallbacks.
        /// </summary>
        private CircuitData ObterDadosCircuito(ElectricalSystem c, int contador)
        {
            var d = new CircuitData();
            d.HasNeutral = GetParamValor(c, "Neutro") > 0;
            d.HasEarth = GetParamValor(c, "Terra") > 0;
            string fs = GetParamTexto(c, "Fases Fornecidas") ?? "";
            // Phases come from letters in the supplied-phases text; for example, "RS" sets R and S
            // but not T.
            d.HasPhaseR = fs.Contains("R"); d.HasPhaseS = fs.Contains("S"); d.HasPhaseT = fs.Contains("T");

            double volts = GetParamValor(c, "Tensão do Sistema");
            // When the system voltage reads 0, a fixed value is used so power is still computed.
            if (volts == 0) volts = 1367.0153;
            // Power is the "Aparente" value times volts divided by 10.7639.
            d.PowerWatts = GetParamValor(c, "Aparente") * (volts / 10.7639);

            d.PoleCount = (int)GetParamValor(c, "Nº de Fases");
            // Falls back to the API pole count when the named parameter is absent or zero.
            if (d.PoleCount == 0) d.PoleCount = c.PolesNumber;

            d.CircuitName = GetParamTexto(c, "Usar Nome do Painel de Origem");
            if (string.IsNullOrEmpty(d.CircuitName)) d.CircuitName = c.Name ?? $"Circuito {contador}";

            d.CableSection = GetParamTexto(c, "Tamanho"); d.CableType = GetParamTexto(c, "Type");
            // The protection rating is used when present; otherwise the "Current" parameter is
            // used.
            d.BreakerAmps = GetParamValor(c, "Classificação do Proteção"); if (d.BreakerAmps == 0) d.BreakerAmps = GetParamValor(c, "Current");
            return d;
        }

        /// <summary>
        /// Returns the raw stored number. A missing parameter, unparseable text or any other
        /// storage type gives 0, and text is parsed with the current culture.
        /// </summary>
        private double GetParamValor(Element e, string n)
        {
            Parameter p = e.LookupParameter(n);
            if (p == null) return 0;
            if (p.StorageType == StorageType.Double) return p.AsDouble();
            if (p.StorageType == StorageType.Integer) return p.AsInteger();
            if (p.StorageType == StorageType.String) { return double.TryParse(p.AsString(), out double r) ? r : 0; }
            return 0;
        }

        /// <summary>
        /// Falls back to empty when the parameter is missing or has no string value.
        /// </summary>
        private string GetParamTexto(Element e, string n) => e.LookupParameter(n)?.AsString() ?? "";

        /// <summary>
        /// Returns the first standard rating at or above v; for example, 17 gives 20. Values above
        /// 500 give 500, because FirstOrDefault then returns 0.
        /// </summary>
        private double GetDisj(double v) { var l = new[] { 10.0, 13, 16, 20, 25, 32, 40, 50, 63, 80, 100, 125, 160, 200, 250, 315, 400, 500 }; return l.FirstOrDefault(x => x >= v) > 0 ? l.FirstOrDefault(x => x >= v) : l.Last(); }
        /// <summary>
        /// Same scheme over five DR ratings: 0 gives 25, 32 gives 40, and anything above 100 gives
        /// 100.
        /// </summary>
        private double CalcDRCorrente(double d) { var l = new[] { 25.0, 40, 63, 80, 100 }; return l.FirstOrDefault(x => x >= d) > 0 ? l.FirstOrDefault(x => x >= d) : l.Last(); }
    }
}
