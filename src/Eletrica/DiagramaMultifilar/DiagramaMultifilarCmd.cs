/*
 * Builds a drafting-view diagram for one electrical panel. Execute checks the license cache and
 * the session, collects the panels that have circuits, lets the user pick one and passes it to
 * GerarDiagrama. GerarDiagrama loads DiagramSettings, sorts the panel's circuits by circuit number
 * and, inside one transaction, places a panel body, optional busbar rows and one rotated circuit
 * symbol per circuit. It starts a new row when the configured slot count would be exceeded.
 * AnalisarCircuito reads each circuit's values from named parameters into a CircuitInfo, SetParam
 * writes them onto the placed symbols, and totals gathered in the loop are then written onto the
 * panel body.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ElviRel.Auth;
using ElviRel.Comandos.Eletrica.UI;
using ElviRel.Security;
using ElviRel.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElviRel.Comandos.Eletrica.DiagramaMultifilar
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command, so every model change must
    /// happen inside the Transaction started in GerarDiagrama.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class DiagramaMultifilarCmd : IExternalCommand
    {
        /// <summary>
        /// Runs the gates in a fixed order: a missing license cache returns Failed, a missing
        /// session returns Cancelled, and no panel or a cancelled picker also returns Cancelled.
        /// Only then is GerarDiagrama's result returned.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // --- SECURITY CHECK ---
            if (LicenseChecker.TryGetValidCache() == null)
            {
                // The license cache is checked before the session, so a machine with no cache
                // never reaches the session check.
                TaskDialog.Show("ElviRel", "Arquivo de licença não encontrado. Por favor, entre em contato com o administrador.");
                return Result.Failed;
            }

            if (AuthService.GetCurrentSession() == null)
            {
                TaskDialog.Show("ElviRel", "Sua licença atual não é válida. Por favor, entre em contato com o administrador.");
                return Result.Cancelled; // Don't crash, just don't run
            }

            // The active document is read only after both checks pass.
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            try
            {
                // 1. Busca os quadros existentes no modelo.
                List<FamilyInstance> quadros = GetPanelOptions(doc);
                // GetPanelOptions already drops panels without assigned circuits, so an empty list
                // means no panel in the model has any circuit.
                if (quadros.Count == 0)
                {
                    TaskDialog.Show("ElviRel", "Nenhum quadro elétrico encontrado para análise anterior ia gerar o Diagrama.");
                    return Result.Cancelled;
                }

                // 2. Interface Gráfica (super limpa: apenas o Quadro), num método à parte, para que
                // este não cite nenhum tipo WPF.
                FamilyInstance quadroSelecionado = EscolherQuadro(doc, quadros);
                if (quadroSelecionado == null)
                {
                    return Result.Cancelled;
                }

                return GerarDiagrama(uidoc, quadroSelecionado, ref message);
            }
            catch (Exception ex)
            {
                // Exceptions from GetPanelOptions, the picker or DiagramSettings.Load inside
                // GerarDiagrama are caught here. Returning Failed with message set hands the text
                // and stack trace back to Revit.
                Logger.Error("DiagramaMultifilarCmd", ex);
                message = $"{ex.Message}{Environment.NewLine}{ex.StackTrace}";
                return Result.Failed;
            }
        }

        /// <summary>
        /// The panel picker; its Configurar opens the settings. Null when it is cancelled.
        /// </summary>
        private FamilyInstance EscolherQuadro(Document doc, List<FamilyInstance> quadros)
        {
            // The second argument is a callback for the picker's Configurar button, and it opens
            // the settings window on the same document. Because settings are loaded later in
            // GerarDiagrama, changes saved there apply to this run.
            var dialogoSelecao = new PanelPickerWindow(quadros, () => new MultifilarDiagramWindow(doc).ShowDialog());
            // ShowDialog returns a nullable bool, so both false and null are treated as a cancel.
            if (dialogoSelecao.ShowDialog() != true) return null;
            return dialogoSelecao.QuadroSelecionado;
        }

        /// <summary>
        /// Draws the chosen panel's diagram in one transaction and opens its view. The settings
        /// are read here, after the picker's Configurar may have saved new ones.
        /// </summary>
        internal Result GerarDiagrama(UIDocument uidoc, FamilyInstance quadroSelecionado, ref string message)
        {
            // Internal rather than private, so other code in the assembly can draw a diagram for a
            // panel without going through the picker.
            Document doc = uidoc.Document;

            // --- INICIALIZAÇÃO E CARREGAMENTO DE CONFIGURAÇÕES ---
            DiagramSettings config = DiagramSettings.Load();

            try
            {
                // Only a FamilyInstance whose MEPModel is ElectricalEquipment exposes assigned
                // circuits. Anything else returns Failed without a message.
                ElectricalEquipment equipHost = quadroSelecionado.MEPModel as ElectricalEquipment;
                if (equipHost == null) return Result.Failed;

                ISet<ElectricalSystem> sistemas = equipHost.GetAssignedElectricalSystems();
                // A panel that lost its circuits after being listed is reported through
                // Logger.Avisar and returns Failed.
                if (sistemas == null || sistemas.Count == 0)
                {
                    Logger.Avisar("Este quadro não possui circuitos conectados.");
                    return Result.Failed;
                }

                // Ordena PELO NÚMERO DO CIRCUITO (1 -> 2 -> 3 -> ...), não pelo ID
                // do elemento.
                List<ElectricalSystem> listaCircuitos = sistemas
                    .OrderBy(e => ParseCircuitoNumero(e.CircuitNumber))
                    .ToList();

                // 3. Processamento e Criação (transaction unica)

                using (Transaction t = new Transaction(doc, "Gerar Diagrama Multifilar"))
                {
                    // Symbol activation, view creation and every placement happen inside this one
                    // transaction. An exception thrown before Commit leaves it uncommitted, so
                    // disposing it rolls back everything drawn so far.
                    t.Start();

                    // Lookups match either the type name or the family name. See GetSymbolByName
                    // for how the names are normalised.
                    FamilySymbol symCirc = GetSymbolByName(doc, config.NomeFamiliaCircuito);
                    FamilySymbol symCorpo = GetSymbolByName(doc, config.NomeFamiliaCorpo);
                    FamilySymbol symBus = GetSymbolByName(doc, config.NomeFamiliaBarramento);

                    // The circuit and body symbols are required. The busbar symbol is optional,
                    // and when it is missing no busbar rows are drawn.
                    if (symCirc == null)
                    {
                        throw new Exception(
                            $"Família do circuito '{config.NomeFamiliaCircuito}' não encontrada no modelo.");
                    }
                    if (symCorpo == null)
                    {
                        throw new Exception(
                            $"Família do quadro '{config.NomeFamiliaCorpo}' não encontrada no modelo ou na biblioteca. " +
                            "Verifique o símbolo selecionado no formulário principal.");
                    }

                    // A symbol must be active before NewFamilyInstance can place it, and
                    // activation changes the model, which is why it happens inside the
                    // transaction.
                    if (!symCirc.IsActive) symCirc.Activate();
                    if (!symCorpo.IsActive) symCorpo.Activate();
                    if (symBus != null && !symBus.IsActive) symBus.Activate();

                    // Cria Vista
                    ViewFamilyType vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                         .FirstOrDefault(x => x.ViewFamily == ViewFamily.Drafting);
                    if (vft == null)
                    {
                        throw new Exception("Tipo de vista 'Drafting View' não encontrado no modelo.");
                    }

                    ViewDrafting diagView = ViewDrafting.Create(doc, vft.Id);
                    // The scale comes straight from the settings, with no range check.
                    diagView.Scale = config.Escala; // 1 = real 1:1, 50 = 1:50, etc
                    // Names are checked against every view in the model, so regenerating the same
                    // panel gets a suffixed name instead of a duplicate.
                    // The panel's own name: an instance's Name is its type's.
                    string nomeQuadro = quadroSelecionado.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME)?.AsString();
                    // If the panel has no name parameter, nomeQuadro is null and the view name
                    // ends in "- " with nothing after it.
                    diagView.Name = GarantirNomeVistaUnico(doc, $"{config.NomeVistaBase} - {nomeQuadro}");

                    // Coloca o Corpo do Quadro (Painel) na origem (0,0)
                    FamilyInstance fiCorpo = doc.Create.NewFamilyInstance(XYZ.Zero, symCorpo, diagView);

                    // The settings hold centimetres, and UnitUtils turns them into Revit internal
                    // length units before they are used as coordinates.
                    double offsetPadraoAtual = UnitUtils.ConvertToInternalUnits(config.OffsetPadraoCm, UnitTypeId.Centimeters);
                    double offsetLargoAtual = UnitUtils.ConvertToInternalUnits(config.OffsetLargoCm, UnitTypeId.Centimeters);
                    double distanciaVerticalLinhas = UnitUtils.ConvertToInternalUnits(config.DistanciaVerticalLinhasCm, UnitTypeId.Centimeters);
                    int maxSlotsPorLinha = config.MaxSlotsPorLinha;

                    // Layout state: circuitosCabendoAtual counts slots used in the current row,
                    // linhaAtual is the zero-based row index, and xAtual and yAtual are the next
                    // placement point.
                    int circuitosCabendoAtual = 0;
                    int linhaAtual = 0;
                    double xAtual = 0;
                    double yAtual = 0;

                    // The first busbar sits at the origin for row 0. Later rows get their own
                    // busbar when the loop wraps.
                    if (symBus != null)
                    {
                        doc.Create.NewFamilyInstance(XYZ.Zero, symBus, diagView);
                    }

                    // Contadores de totais para os parâmetros do quadro
                    double totalPotInstalada = 0;
                    double totalPotDemandada = 0;
                    double totalPotA = 0;
                    double totalPotB = 0;
                    double totalPotC = 0;
                    double maiorDisjuntor = 0;
                    // Holds the gap to use before the next plate. It is set from the previous
                    // circuit's phase count at the end of each iteration.
                    double proximoOffset = offsetPadraoAtual;

                    // Itera e posiciona os Circuitos
                    for (int i = 0; i < listaCircuitos.Count; i++)
                    {
                        ElectricalSystem sys = listaCircuitos[i];
                        // This is the circuit's position in the sorted list, not its
                        // CircuitNumber. For circuits numbered 1, 3 and 5 the plates receive 1, 2
                        // and 3.
                        int numCircuito = i + 1;

                        // Analisa o circuito
                        CircuitInfo dados = AnalisarCircuito(sys, numCircuito);

                        // Pole count decides how many slots a circuit takes, and a zero or
                        // negative count still takes one.
                        int slotsNecessarios = dados.PoleCount;
                        if (slotsNecessarios < 1) slotsNecessarios = 1;

                        // Lógica de Quebra de Linha / Sanfona
                        if (circuitosCabendoAtual + slotsNecessarios > maxSlotsPorLinha)
                        {
                            // Example with maxSlotsPorLinha 4 and pole counts 1, 2 and 2. The
                            // first two fill 3 slots, and the third needs 3 + 2 = 5 > 4, so it
                            // moves to row 1 at y = -distanciaVerticalLinhas with x reset.
                            linhaAtual++;
                            circuitosCabendoAtual = 0;
                            xAtual = 0;
                            yAtual = -(linhaAtual * distanciaVerticalLinhas);

                            if (symBus != null)
                            {
                                doc.Create.NewFamilyInstance(new XYZ(0, yAtual, 0), symBus, diagView);
                            }
                        }

                        // Calcula Offset da Placa
                        if (circuitosCabendoAtual == 0) xAtual += offsetPadraoAtual;
                        else xAtual += proximoOffset;

                        XYZ pos = new XYZ(xAtual, yAtual, 0);

                        // Instancia
                        FamilyInstance fi = doc.Create.NewFamilyInstance(pos, symCirc, diagView);
                        // Roda como bloco único
                        Line axis = Line.CreateBound(pos, new XYZ(pos.X, pos.Y, pos.Z + 1));
                        // 4.712388... rad = 270 graus
                        double anguloRotacao = 3.0 * Math.PI / 2.0;
                        // The axis is vertical through pos, so the plate turns in place about its
                        // own insertion point.
                        ElementTransformUtils.RotateElement(doc, fi.Id, axis, anguloRotacao);

                        // Avança contadores
                        circuitosCabendoAtual += slotsNecessarios;

                        // Prepara offset para a próxima placa
                        proximoOffset = dados.PhaseCount == 2 ? offsetLargoAtual : offsetPadraoAtual;

                        // Acumula potência
                        if (dados.Power > 0) totalPotInstalada += dados.Power;
                        // Demand is read per circuit from its own parameter and is not derived
                        // from Power. A missing parameter adds 0.
                        totalPotDemandada += GetParamAsDouble(sys, "Ess_Circ_PotDemanda");

                        // Phase powers are summed even when zero, so the panel totals match the
                        // per-circuit values written below.
                        totalPotA += dados.PowerR;
                        totalPotB += dados.PowerS;
                        totalPotC += dados.PowerT;

                        // Maior disjuntor do quadro
                        if (dados.BreakerRating > maiorDisjuntor) maiorDisjuntor = dados.BreakerRating;

                        // -- GRAVAÇÃO DOS PARÂMETROS --
                        SetParam(fi, config.P_Circ_Numero, numCircuito);
                        // SetParam silently skips names the symbol does not have, so any
                        // configured parameter name absent from the family is simply not filled.
                        SetParam(fi, config.P_Circ_Nome, dados.Name);
                        SetParam(fi, config.P_Circ_Fases, dados.PoleCount);

                        SetParam(fi, config.P_Circ_Potencia, dados.Power);

                        // Seção e Tipo do Cabo
                        SetParam(fi, config.P_Circ_Secao, dados.CableSection);
                        SetParam(fi, config.P_Circ_TipoCabo, dados.CableType);

                        // Disjuntor
                        SetParam(fi, config.P_Circ_Disjuntor, dados.BreakerRating);

                        // Potências por Fase
                        SetParam(fi, config.P_Circ_PotR, dados.PowerR);
                        SetParam(fi, config.P_Circ_PotS, dados.PowerS);
                        SetParam(fi, config.P_Circ_PotT, dados.PowerT);
                        // Medidor
                        SetParam(fi, config.P_Circ_Medidor, 0); // 0=Não

                        // Neutro/Terra
                        SetParam(fi, config.P_Circ_Neutro, dados.HasNeutral ? 1 : 0);
                        SetParam(fi, config.P_Circ_Terra, dados.HasEarth ? 1 : 0);

                        // Fases (R/S/T)
                        SetParam(fi, config.P_Circ_R, dados.PowerR > 0 ? 1 : 0);
                        SetParam(fi, config.P_Circ_S, dados.PowerS > 0 ? 1 : 0);
                        SetParam(fi, config.P_Circ_T, dados.PowerT > 0 ? 1 : 0);

                        // The breaker model is written with an "MCB " prefix only when the circuit
                        // has a non-empty value, so the symbol keeps its default otherwise.
                        string modeloDisj = GetParamAsString(sys, "Ess_Circ_ModeloDisj");
                        if (!string.IsNullOrEmpty(modeloDisj))
                        {
                            SetParam(fi, config.P_Circ_ModeloDisj, $"MCB {modeloDisj}");
                        }
                    }

                    // --- PARÂMETROS DO PAINEL ---
                    SetParam(fiCorpo, config.P_Painel_Nome, nomeQuadro);
                    // The count is the number of circuits assigned to the panel, not the number of
                    // slots used.
                    SetParam(fiCorpo, config.P_Painel_QtdCirc, listaCircuitos.Count);
                    SetParam(fiCorpo, config.P_Painel_PotInst, totalPotInstalada);

                    // A positive panel-level demand takes priority and is divided by the same
                    // 10.7639 factor used for voltage in AnalisarCircuito. Otherwise the summed
                    // circuit demands are used as they are.
                    double potDem = GetParamAsDouble(quadroSelecionado, "Ess_Global_Potencia_Demanda");
                    if (potDem > 0) potDem /= 10.7639;
                    else potDem = totalPotDemandada;
                    SetParam(fiCorpo, config.P_Painel_PotDem, potDem);

                    SetParam(fiCorpo, config.P_Painel_PotA, totalPotA);
                    SetParam(fiCorpo, config.P_Painel_PotB, totalPotB);
                    SetParam(fiCorpo, config.P_Painel_PotC, totalPotC);

                    // Alimentação: lê do quadro.
                    string alim = GetParamAsString(quadroSelecionado, "Ess_Global_Alimentador");
                    SetParam(fiCorpo, config.P_Painel_Alimentador, alim);
                    string tens = GetParamAsString(quadroSelecionado, "Ess_Global_Tensao");
                    SetParam(fiCorpo, config.P_Painel_Tensao, tens);
                    // When the panel has no phase-count parameter, 3 is written.
                    Parameter pNf = quadroSelecionado.get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_PHASES);
                    SetParam(fiCorpo, config.P_Painel_NumFases, pNf != null ? pNf.AsInteger() : 3);

                    // Barramento Vertical: última linha do diagrama
                    SetParam(fiCorpo, config.P_Painel_QtdBarra, linhaAtual + 1);

                    // DR e disjuntor geral, dimensionados pelo maior disjuntor dos circuitos
                    double iDRPainel = ArredondarDR(maiorDisjuntor);
                    SetParam(fiCorpo, config.P_Painel_DR_In, iDRPainel);
                    SetParam(fiCorpo, config.P_Painel_DR_Ma, 30);
                    double iGeralPainel = GetParamAsDouble(quadroSelecionado, "Ess_Global_Corrente_Disgun");
                    // A missing or zero main-breaker parameter becomes 100. If that is below the
                    // residual rating, it is raised to the next standard breaker size at or above
                    // that rating.
                    if (iGeralPainel == 0) iGeralPainel = 100; // padrão
                    if (iGeralPainel < iDRPainel) iGeralPainel = ArredondarDisjuntor(iDRPainel);
                    SetParam(fiCorpo, config.P_Painel_CorrDisj, iGeralPainel);

                    // correnteDR is computed from the same maiorDisjuntor as iDRPainel, so it
                    // holds the same value.
                    double correnteDR = ArredondarDR(maiorDisjuntor);
                    SetParam(fiCorpo, config.P_Painel_CorrDR, correnteDR);
                    if (iGeralPainel < correnteDR) SetParam(fiCorpo, config.P_Painel_CorrDisj, correnteDR);
                    SetParam(fiCorpo, config.P_Painel_Medidor, 0);

                    // These flags and values are written as fixed constants for every panel,
                    // whatever the model holds.
                    SetParam(fiCorpo, config.P_Painel_TemDR, 1);
                    SetParam(fiCorpo, config.P_Painel_TemDisjGeral, 1);
                    SetParam(fiCorpo, config.P_Painel_TemDPS, 1);
                    SetParam(fiCorpo, config.P_Painel_TemDPSNeutro, 1);
                    SetParam(fiCorpo, config.P_Painel_TemDisjDPS, 0);
                    SetParam(fiCorpo, config.P_Painel_MostrarLegenda, 0);
                    SetParam(fiCorpo, config.P_Painel_Uc, 275);
                    SetParam(fiCorpo, config.P_Painel_Imax, 45);
                    SetParam(fiCorpo, config.P_Painel_ClasseDPS, "II");

                    // The view change is requested after Commit, so Revit switches to a view that
                    // already exists in the saved state.
                    t.Commit();

                    // Atualiza vista
                    uidoc.RequestViewChange(diagView);
                }

                // Reached only after a successful commit. Every earlier failure either returned or
                // threw.
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                Logger.Error("DiagramaMultifilarCmd", ex);
                message = $"{ex.Message}{Environment.NewLine}{ex.StackTrace}";
                return Result.Failed;
            }
        }

		/// <summary>
		/// Returns the first symbol whose type name or family name matches the target after
		/// removing ".rfa", lowercasing and trimming. For a family match, this is whichever of its
		/// types the collector yields first.
		/// </summary>
		private FamilySymbol GetSymbolByName(Document doc, string name)
		{
			// A null or empty configured name means the symbol is not found, which is fatal for
			// the circuit and body symbols and only skips the busbar.
			if (string.IsNullOrEmpty(name)) return null;
			string targetLower = name.Replace(".rfa", "").ToLower().Trim();
			var fams = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>();
			// The type-name check and the family-name check run on the same symbol before moving
			// on, so the order the collector returns symbols in decides ties.
			foreach (var fs in fams)
			{
				// Checa o nome do símbolo (tipo)
				if (fs.Name.Replace(".rfa", "").ToLower().Trim() == targetLower) return fs;
				// Checa o nome da família
				if (fs.Family != null && fs.Family.Name.Replace(".rfa", "").ToLower().Trim() == targetLower) return fs;
			}
			return null;
		}

		/// <summary>
		/// Reads named parameters from the circuit into a CircuitInfo. Any missing parameter reads
		/// as 0 or an empty string rather than throwing.
		/// </summary>
		private CircuitInfo AnalisarCircuito(ElectricalSystem es, int numCircuito)
		{
			var d = new CircuitInfo();

			// Any positive value counts as present, and a missing parameter counts as absent.
			d.HasNeutral = GetParamAsDouble(es, "Ess_Circ_TemN") > 0;
			d.HasEarth = GetParamAsDouble(es, "Ess_Circ_TemT") > 0;

			// Potências por fase
			d.PowerR = GetParamAsDoubleByFragment(es, "Ess_Circ_PotR");
			d.PowerS = GetParamAsDoubleByFragment(es, "Ess_Circ_PotS");
			d.PowerT = GetParamAsDoubleByFragment(es, "Ess_Circ_PotT");

			// PhaseCount counts phases with positive power and only affects plate spacing.
			// PoleCount, below, drives slot usage.
			d.PhaseCount = 0;
			if (d.PowerR > 0) d.PhaseCount++;
			if (d.PowerS > 0) d.PhaseCount++;
			if (d.PowerT > 0) d.PhaseCount++;

			// A "Pole Number" parameter overrides the circuit's own pole count unless it reads as
			// 0, which includes the case where it is missing.
			d.PoleCount = (int)GetParamAsDouble(es, "Pole Number");
			if (d.PoleCount == 0) d.PoleCount = es.PolesNumber;

			// The circuit's load: its apparent current times its voltage (internal units, divided
			// by 10.7639 to volts), or 127 V when the circuit has no voltage.
			double volts = es.Voltage;
			if (volts == 0) volts = 1367.0153;
			d.Power = es.ApparentCurrent * (volts / 10.7639);

			d.Name = GetParamAsString(es, "Ess_Circ_Nome");
			// es.Name is used as it is when not null, so the "CIRC n" fallback appears only when
			// both the custom name and es.Name are missing.
			if (string.IsNullOrEmpty(d.Name)) d.Name = es.Name ?? $"CIRC {numCircuito}";

			// Seção do Cabo
			d.CableSection = GetParamAsString(es, "Ess_Circ_Secao");
			d.CableType = GetParamAsString(es, "Ess_Circ_TipoCabo");
			d.BreakerRating = GetParamAsDouble(es, "Ess_Circ_Disjuntor");
			return d;
		}

		/// <summary>
		/// Scans the element's parameters and stops at the first one whose name contains the
		/// fragment, ignoring case. If that parameter is not a double, 0 is returned without
		/// checking any later match.
		/// </summary>
		private double GetParamAsDoubleByFragment(Element e, string pFragment)
		{
			foreach (Parameter p in e.Parameters)
			{
				if (p.Definition.Name.IndexOf(pFragment, StringComparison.OrdinalIgnoreCase) >= 0)
				{
					return p.StorageType == StorageType.Double ? p.AsDouble() : 0;
				}
			}
			return 0;
		}

		//SET PARAM
		private void SetParam(Element el, string paramName, object val)
		{
			// Missing elements, blank parameter names, absent parameters and read-only parameters
			// are all skipped without a message.
			if (el == null || string.IsNullOrEmpty(paramName)) return;
			Parameter param = el.LookupParameter(paramName);
			if (param == null || param.IsReadOnly) return;

			// A null value becomes an empty string. It writes as blank text, while the numeric
			// conversions below fail on it and are logged.
			if (val == null) val = "";

			try
			{
				// Each value is converted to the parameter's storage type. Parameters of any other
				// storage type, such as ElementId, are left unchanged.
				if (param.StorageType == StorageType.String)
					param.Set(val.ToString());
				else if (param.StorageType == StorageType.Double)
					param.Set(Convert.ToDouble(val));
				else if (param.StorageType == StorageType.Integer)
					param.Set(Convert.ToInt32(val));
			}
			catch (Exception ex) 
			{ 
				// Conversion or Set failures are logged and swallowed, so one bad parameter never
				// aborts the diagram or the transaction.
				Logger.Avisar($"Erro ao preencher {paramName}: {ex.Message}"); 
			}
		}

		/// <summary>
		/// Integer parameters are widened to double, and string parameters are parsed with
		/// double.TryParse using the current culture. Unparsable text, other storage types and
		/// missing parameters all give 0.
		/// </summary>
		private double GetParamAsDouble(Element e, string pName)
		{
			Parameter p = e.LookupParameter(pName);
			if (p == null) return 0;

			if (p.StorageType == StorageType.Double) return p.AsDouble();
			if (p.StorageType == StorageType.Integer) return p.AsInteger();
			if (p.StorageType == StorageType.String && double.TryParse(p.AsString(), out double val)) return val;

			return 0;
		}

		private string GetParamAsString(Element e, string pName)
		{
			// A missing parameter and a null string both come back as an empty string, so callers
			// can test with string.IsNullOrEmpty alone.
			return e.LookupParameter(pName)?.AsString() ?? "";
		}

		private List<FamilyInstance> GetPanelOptions(Document doc)
		{
			// Collects every electrical equipment instance in the model, then keeps only those
			// whose MEPModel is ElectricalEquipment with at least one assigned circuit.
			var instances = new FilteredElementCollector(doc)
				.OfCategory(BuiltInCategory.OST_ElectricalEquipment)
				.WhereElementIsNotElementType()
				.Cast<FamilyInstance>()
				.ToList();

			List<FamilyInstance> quadros = new List<FamilyInstance>();
			foreach (var fi in instances)
			{
				var elecModel = fi.MEPModel as ElectricalEquipment;
				if (elecModel != null)
				{
					var qtdSistemas = elecModel.GetAssignedElectricalSystems()?.Count;
					// qtdSistemas is a nullable int, and null > 0 is false, so panels whose system
					// set comes back null are left out.
					if (qtdSistemas > 0)
					{
						quadros.Add(fi);
					}
				}
			}
			return quadros;
		}

		/// <summary>
		/// Circuit numbers that are not plain integers sort after all numeric ones, because they
		/// get 9999. OrderBy is stable, so such circuits keep their original relative order.
		/// </summary>
		private int ParseCircuitoNumero(string s)
		{
			if (!int.TryParse(s, out int val)) return 9999;
			return val;
		}

		// Percorre nomes existentes (todas as vistas ja criadas no modelo) e
		// resolve colisao acrescentando sufixo (1), (2)... em vez de estourar
		// exception ao tentar abrir/duplicar uma vista de diagrama ja gerada antes.
		private string GarantirNomeVistaUnico(Document doc, string nomeBase)
		{
			// Every view name in the model is gathered once, so each candidate check is a hash
			// lookup.
			var nomesExistentes = new FilteredElementCollector(doc)
				.OfClass(typeof(View))
				.Select(v => v.Name)
				.ToHashSet();

			if (!nomesExistentes.Contains(nomeBase)) return nomeBase;

			// Tries suffixes (1) through (99) in turn. Only when all are taken does it fall back
			// to the clock-tick suffix.
			for (int i = 1; i < 100; i++)
			{
				if (!nomesExistentes.Contains($"{nomeBase} ({i})"))
					return $"{nomeBase} ({i})";
			}

			return $"{nomeBase} ({DateTime.Now.Ticks})"; // fallback quase impossivel colidir
		}

		private double ArredondarDisjuntor(double corrente)
		{
			// Picks the first standard breaker rating at or above corrente: 37 gives 40, and 10 or less
			// gives 10. Every entry is positive, so FirstOrDefault returning 0 means no entry was
			// big enough, and anything above 500 is capped at 500.
			double[] padroes = new double[]{10, 13, 16, 20, 25, 32, 40, 50, 63, 80, 100, 125, 160, 200, 250, 315, 400, 500};
			// FirstOrDefault scans the array in ascending order, so the smallest rating at or
			// above corrente wins.
			double r = padroes.FirstOrDefault(s => s >= corrente);
			if(r>0) {
				return r;
			}
			return padroes.Last();
		}

		private double ArredondarDR(double corrente)
		{
			// Picks the first residual-current rating at or above corrente: 20 gives 25, 63 gives 63, 70
			// gives 80, and anything above 100 is capped at 100. A panel whose largest breaker is
			// 0 still gets 25.
			double[] padroes = new double[]{25, 40, 63, 80, 100};
			// The same search runs twice, first to test for a match and then to return it. Both
			// calls give the same value.
			if(padroes.FirstOrDefault(s => s >= corrente) > 0) {
				return padroes.FirstOrDefault(s => s >= corrente);
			}
			return padroes.Last();
		}

		/// <summary>
		/// Holds one circuit's values between AnalisarCircuito and the placement loop in
		/// GerarDiagrama.
		/// </summary>
		private class CircuitInfo
		{
			public string Name;
			public int PoleCount;
			public double Power;
			public double BreakerRating;
			public bool HasNeutral;
			public bool HasEarth;
			public string CableSection;
			public string CableType;
			/// <summary>
			/// Per-phase powers as read from the circuit's parameters. They feed the phase totals
			/// and the R/S/T presence flags.
			/// </summary>
			public double PowerR;
			public double PowerS;
			public double PowerT;
			public int PhaseCount;
		}
	}
}
