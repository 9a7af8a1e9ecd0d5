/*
 * Settings window for the multifilar diagram. It lists the project's detail-component and
 * generic-annotation families, and lists the editable parameters of whichever families are
 * selected. It also loads stored settings into its controls and writes the edited values back
 * through DiagramSettings. The _carregando flag stops the family selection handlers from running
 * while CarregarTela rewrites the controls. A separate button loads every .rfa file in the
 * plugin's Resources\Diagramas folder into the project inside one transaction. The window then
 * refreshes its lists so the new families can be chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace ElviRel.Comandos.Eletrica.DiagramaMultifilar
{
    public partial class MultifilarDiagramWindow : Window
    {
        private Document _doc;
        /// <summary>
        /// True while CarregarTela fills the controls. Assigning ItemsSource or SelectedItem raises
        /// SelectionChanged, and without this flag the handlers would reload parameter lists
        /// mid-fill.
        /// </summary>
        private bool _carregando = true;

        public bool DeveCarregarFamilias { get; private set; } = false;
        public List<string> FamiliasParaCarregar { get; private set; } = new List<string>();

        /// <summary>
        /// The screen starts from the stored file, or from defaults when no file can be read.
        /// </summary>
        public MultifilarDiagramWindow(Document doc)
        {
            InitializeComponent();
            _doc = doc;
            CarregarTela(DiagramSettings.Load());
        }

        /// <summary>
        /// Rebuilds every list from the current project and then puts the values of s into the
        /// controls. It is called on open, on restoring defaults and after loading families, so
        /// whatever the user had typed is replaced each time.
        /// </summary>
        private void CarregarTela(DiagramSettings s)
        {
            _carregando = true;
            // Circuit families come from detail components, while body and busbar families come
            // from generic annotations. Both annotation combos share the same list object.
            var tipos = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_DetailComponents).Cast<FamilySymbol>().Select(fs => fs.FamilyName).Distinct().OrderBy(n => n).ToList();
            var annot = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_GenericAnnotation).Cast<FamilySymbol>().Select(fs => fs.FamilyName).Distinct().OrderBy(n => n).ToList();

            circuitFamilyCombo.ItemsSource = tipos; bodyFamilyCombo.ItemsSource = annot; busbarFamilyCombo.ItemsSource = annot;
            
            // If a stored family name is not in the project, the list has no match and the combo
            // is left with no selection.
            circuitFamilyCombo.SelectedItem = s.NomeFamiliaCircuito;
            bodyFamilyCombo.SelectedItem = s.NomeFamiliaCorpo;
            busbarFamilyCombo.SelectedItem = s.NomeFamiliaBarramento;

            // Parameter lists are filled from the stored family names before the stored parameter
            // names are written as Text below.
            CarregarParametrosCircuito(s.NomeFamiliaCircuito, new List<ComboBox> { circuitNumberCombo, circuitNameCombo, circuitBreakerCombo, circuitBreakerModelCombo, circuitSectionCombo, circuitPowerRCombo, circuitPowerSCombo, circuitPowerTCombo });
            CarregarParametrosPainel(s.NomeFamiliaCorpo, new List<ComboBox> { panelPowerInstalledCombo, panelPowerDemandCombo, panelFeederCombo, panelVoltageCombo, panelBreakerCurrentCombo, panelRcdCurrentCombo, panelBusbarCountCombo });

            baseViewBox.Text = s.NomeVistaBase; scaleBox.Text = s.Escala.ToString(); maxSlotsBox.Text = s.MaxSlotsPorLinha.ToString();
            standardOffsetBox.Text = s.OffsetPadraoCm.ToString(); longOffsetBox.Text = s.OffsetLargoCm.ToString(); verticalDistanceBox.Text = s.DistanciaVerticalLinhasCm.ToString();

            panelPowerInstalledCombo.Text = s.P_Painel_PotInst; panelPowerDemandCombo.Text = s.P_Painel_PotDem; panelFeederCombo.Text = s.P_Painel_Alimentador;
            panelVoltageCombo.Text = s.P_Painel_Tensao; panelBreakerCurrentCombo.Text = s.P_Painel_CorrDisj; panelRcdCurrentCombo.Text = s.P_Painel_CorrDR;
            panelBusbarCountCombo.Text = s.P_Painel_QtdBarra;

            circuitNumberCombo.Text = s.P_Circ_Numero; circuitNameCombo.Text = s.P_Circ_Nome; circuitBreakerCombo.Text = s.P_Circ_Disjuntor;
            circuitBreakerModelCombo.Text = s.P_Circ_ModeloDisj; circuitSectionCombo.Text = s.P_Circ_Secao; circuitPowerRCombo.Text = s.P_Circ_PotR;
            circuitPowerSCombo.Text = s.P_Circ_PotS; circuitPowerTCombo.Text = s.P_Circ_PotT;

            _carregando = false;
        }

        /// <summary>
        /// Reloads the circuit parameter lists only for a real user change, and only when a family
        /// is actually selected.
        /// </summary>
        private void Circuito_Changed(object sender, SelectionChangedEventArgs e) 
        {
            if (_carregando || circuitFamilyCombo.SelectedItem == null) return;
            CarregarParametrosCircuito(circuitFamilyCombo.SelectedItem.ToString(), new List<ComboBox> { circuitNumberCombo, circuitNameCombo, circuitBreakerCombo, circuitBreakerModelCombo, circuitSectionCombo, circuitPowerRCombo, circuitPowerSCombo, circuitPowerTCombo });
        }

        private void Painel_Changed(object sender, SelectionChangedEventArgs e) 
        {
            if (_carregando || bodyFamilyCombo.SelectedItem == null) return;
            CarregarParametrosPainel(bodyFamilyCombo.SelectedItem.ToString(), new List<ComboBox> { panelPowerInstalledCombo, panelPowerDemandCombo, panelFeederCombo, panelVoltageCombo, panelBreakerCurrentCombo, panelRcdCurrentCombo, panelBusbarCountCombo });
        }

        /// <summary>
        /// The circuit family is looked up among detail components and the panel family among
        /// generic annotations, matching where CarregarTela found them.
        /// </summary>
        private void CarregarParametrosCircuito(string nomeFam, List<ComboBox> combos)
        {
            var parametros = ObterParametros(nomeFam, BuiltInCategory.OST_DetailComponents);
            foreach (var cb in combos) cb.ItemsSource = parametros;
        }

        private void CarregarParametrosPainel(string nomeFam, List<ComboBox> combos)
        {
            var parametros = ObterParametros(nomeFam, BuiltInCategory.OST_GenericAnnotation);
            foreach (var cb in combos) cb.ItemsSource = parametros;
        }

        /// <summary>
        /// Returns the sorted, unique names of number or text parameters of the family named
        /// nomeFam. The names come from a placed instance when one exists, and otherwise from one
        /// of the family's types. An empty name, or a family with neither an instance nor a type,
        /// gives an empty list.
        /// </summary>
        private List<string> ObterParametros(string nomeFam, Autodesk.Revit.DB.BuiltInCategory categoria)
        {
            if (string.IsNullOrEmpty(nomeFam)) return new List<string>();

            List<string> nomesParams = new List<string>();

            // Tentativa 1: Busca uma instancia de fato (Type NÃO É ElementType)
            var instancia = new FilteredElementCollector(_doc).OfCategory(categoria).OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType().Cast<FamilyInstance>().FirstOrDefault(i => i.Symbol != null && i.Symbol.FamilyName == nomeFam);
            
            // Only the first matching instance is read. Its parameter set includes both instance
            // and type parameters.
            if (instancia != null)
            {
                foreach (Autodesk.Revit.DB.Parameter p in instancia.Parameters)
                {
                    // Read-only parameters are dropped here, since the diagram must be able to set
                    // them.
                    if (!p.IsReadOnly && ObterTipoRevit(p) != null) nomesParams.Add(p.Definition.Name);
                }
            }
            else
            {
                // Tentativa 2: Busca apenas o Tipo (Symbol) se o usuario nao colocou a familia no projeto ainda
                var tipo = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).OfCategory(categoria).Cast<FamilySymbol>().FirstOrDefault(s => s.FamilyName == nomeFam);
                // In this branch there is no read-only check. Type parameters are listed whenever
                // their storage is text or a number.
                if (tipo != null)
                {
                     foreach (Autodesk.Revit.DB.Parameter p in tipo.Parameters)
                     {
                         if (ObterTipoRevit(p) != null) nomesParams.Add(p.Definition.Name);
                     }
                }
            }

            // Parameters from different sources can share a name, so duplicates are removed before
            // the alphabetical sort.
            return nomesParams.Distinct().OrderBy(n => n).ToList();
        }

        /// <summary>
        /// The value type a diagram parameter is set from: text or a number. Other storage types
        /// (element ids, none) give null and are left out of the lists.
        /// </summary>
        private static Type ObterTipoRevit(Autodesk.Revit.DB.Parameter p)
        {
            switch (p.StorageType)
            {
                case StorageType.String: return typeof(string);
                case StorageType.Double: return typeof(double);
                case StorageType.Integer: return typeof(int);
                default: return null;
            }
        }

        /// <summary>
        /// Builds a new settings object rather than editing the loaded one. Fields with no control
        /// on this screen are saved with their defaults, and a number box that fails to parse also
        /// saves its default; for example, "abc" in the scale box saves 50.
        /// </summary>
        private void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            DiagramSettings s = new DiagramSettings();
            s.NomeFamiliaCircuito = circuitFamilyCombo.Text;
            s.NomeFamiliaCorpo = bodyFamilyCombo.Text;
            s.NomeFamiliaBarramento = busbarFamilyCombo.Text;
            s.NomeVistaBase = baseViewBox.Text;

            if (int.TryParse(scaleBox.Text, out int esc)) s.Escala = esc;
            if (int.TryParse(maxSlotsBox.Text, out int slots)) s.MaxSlotsPorLinha = slots;
            if (double.TryParse(standardOffsetBox.Text, out double offP)) s.OffsetPadraoCm = offP;
            if (double.TryParse(longOffsetBox.Text, out double offL)) s.OffsetLargoCm = offL;
            if (double.TryParse(verticalDistanceBox.Text, out double dl)) s.DistanciaVerticalLinhasCm = dl;

            s.P_Painel_PotInst = panelPowerInstalledCombo.Text; s.P_Painel_PotDem = panelPowerDemandCombo.Text; s.P_Painel_Alimentador = panelFeederCombo.Text;
            s.P_Painel_Tensao = panelVoltageCombo.Text; s.P_Painel_CorrDisj = panelBreakerCurrentCombo.Text; s.P_Painel_CorrDR = panelRcdCurrentCombo.Text;
            s.P_Painel_QtdBarra = panelBusbarCountCombo.Text;

            s.P_Circ_Numero = circuitNumberCombo.Text; s.P_Circ_Nome = circuitNameCombo.Text; s.P_Circ_Disjuntor = circuitBreakerCombo.Text;
            s.P_Circ_ModeloDisj = circuitBreakerModelCombo.Text; s.P_Circ_Secao = circuitSectionCombo.Text;
            s.P_Circ_PotR = circuitPowerRCombo.Text; s.P_Circ_PotS = circuitPowerSCombo.Text; s.P_Circ_PotT = circuitPowerTCombo.Text;

            // The confirmation message and closing of the window follow whether or not the write
            // succeeded.
            s.Save();
            MessageBox.Show("Configurações salvas com sucesso!", "Diagrama Unifilar");
            this.Close();
        }

        /// <summary>
        /// Only refreshes the screen with defaults. Nothing is written until the user saves.
        /// </summary>
        private void BtnPadrao_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Deseja restaurar as configurações padrões do sistema?", "Atenção", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                CarregarTela(new DiagramSettings());
            }
        }

        private void BtnCarregarFamilias_Click(object sender, RoutedEventArgs e)
        {
            // The families are expected in Resources\Diagramas beside the plugin DLL. Only that
            // top folder is searched.
            string pastaPlugin = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Resources", "Diagramas");

            if (!Directory.Exists(pastaPlugin))
            {
                MessageBox.Show($"A pasta de famílias não foi encontrada em:\n{pastaPlugin}", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string[] arquivosRfa = Directory.GetFiles(pastaPlugin, "*.rfa", SearchOption.TopDirectoryOnly);

            if (arquivosRfa.Length == 0)
            {
                MessageBox.Show($"Nenhum arquivo .rfa encontrado na pasta:\n{pastaPlugin}", "Aviso", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int carregadas = 0;
            int jaExistiam = 0;
            List<string> novasFamilias = new List<string>();

            // All files are loaded inside one transaction. A failure on one file is recorded and
            // the loop moves on, and whatever loaded is committed together at the end.
            using (Transaction t = new Transaction(_doc, "Carregar Familias Diagrama ElviRel"))
            {
                t.Start();
                foreach (string arquivo in arquivosRfa)
                {
                    try
                    {
                        string nomeSemExtensao = Path.GetFileNameWithoutExtension(arquivo);
                        // A file is skipped when any family in the project already has the file's
                        // name without its extension. For example, QDF_DIAGRAMA_CORPO.rfa is
                        // skipped if a QDF_DIAGRAMA_CORPO family exists, so an existing family is
                        // never reloaded or updated.
                        var familiaExistente = new FilteredElementCollector(_doc)
                            .OfClass(typeof(Family))
                            .Cast<Family>()
                            .FirstOrDefault(f => f.Name == nomeSemExtensao);

                        if (familiaExistente != null)
                        {
                            jaExistiam++;
                            continue;
                        }

                        Family novaFamilia;
                        // A false result counts as an error entry. Only a true result is counted
                        // as loaded.
                        bool sucesso = _doc.LoadFamily(arquivo, out novaFamilia);
                        
                        if (sucesso) carregadas++;
                        else novasFamilias.Add($"Falha ao carregar {nomeSemExtensao}");
                    }
                    catch (Exception ex)
                    {
                        // Despite its name, novasFamilias collects only error lines: either a
                        // LoadFamily failure or a thrown exception's message for that file.
                        novasFamilias.Add($"{Path.GetFileName(arquivo)}: {ex.Message}");
                    }
                }
                t.Commit();
            }

            // The screen is reloaded so the new families appear in the combos. Stored settings are
            // reapplied, replacing any unsaved edits.
            CarregarTela(DiagramSettings.Load());
            string msg = $"Processamento do diretório concluído.\n\n✅ Famílias novas carregadas: {carregadas}\n⏭️ Já existiam no projeto: {jaExistiam}";
            
            if (novasFamilias.Count > 0) 
            {
                // At most five errors are listed. With 7 errors, the first 5 are shown followed by
                // "...e mais 2 problemas."
                msg += $"\n\n❌ Erros encontrados ({novasFamilias.Count}):\n" + string.Join("\n", novasFamilias.Take(5));
                if (novasFamilias.Count > 5) msg += $"\n...e mais {novasFamilias.Count - 5} problemas.";
            }
            
            // Shown with a warning icon whenever no new family was loaded, even when every file
            // was simply skipped as already present.
            MessageBox.Show(msg, "Diagrama Unifilar", MessageBoxButton.OK, carregadas > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
    }
}
