/*
 * Lets the user choose detail-component families in the open Revit project and map their parameter
 * names to diagram settings, then saves those settings. The constructor loads the saved settings
 * through LoadSettings, which fills the family lists from the document and then the parameter
 * lists for each chosen family. The selection handlers refill the parameter lists when the user
 * picks another family, but the isLoading flag makes them return while LoadSettings runs. Save
 * builds a new settings object from the controls' text and persists it, and Reset shows the
 * default values. Load Families loads family files from a folder beside the assembly in one
 * transaction and then reloads the saved settings to refresh the lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using static Module;

namespace ElviRel.Comandos.Eletrica.DiagramaUnifilar
{
    public partial class SingleLineDiagramWindow : Window
    {
        /// <summary>
        /// The Revit document that the collectors query and that receives any loaded families.
        /// </summary>
        private Document document;
        /// <summary>
        /// Starts as true, so selection events raised during InitializeComponent return before
        /// anything reads the document, which is still null at that point.
        /// </summary>
        private bool isLoading = true; // flag para saber que estamos carregando os campos (evita recarregar as listas ao preencher a janela)

        /// <summary>
        /// InitializeComponent must run first because LoadSettings writes to the controls, and
        /// document must be set first because LoadSettings queries it.
        /// </summary>
        public SingleLineDiagramWindow(Document doc)
        {
            InitializeComponent();
            document = doc;
            LoadSettings(DiagramSettings.Load());
        }

        /// <summary>
        /// Every message, dialog title, folder segment, file pattern and transaction name in this
        /// window comes through this helper, which passes the bytes to StringCipher.DecryptString.
        /// </summary>
        private static string Decrypt(byte[] data) => StringCipher.DecryptString(data, dh.dux, dg.duv);

        /// <summary>
        /// Setting SelectedItem here raises the selection handlers, but they return early, so the
        /// parameter combos are filled directly from the saved family names. If a saved name is
        /// empty, FillParameterCombos leaves those combos' previous lists in place.
        /// </summary>
        private void LoadSettings(DiagramSettings settings)
        {
            isLoading = true;

            // popula as listas de Famílias (FamilySymbol) de itens de detalhe encontradas no projeto
            var familyNames = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).OfCategory(
                BuiltInCategory.OST_DetailComponents).Cast<FamilySymbol>().Select(fs => fs.FamilyName).Distinct().OrderBy(n => n).ToList();

            circuitFamilyCombo.ItemsSource = familyNames;
            bodyFamilyCombo.ItemsSource = familyNames;
            rcdFamilyCombo.ItemsSource = familyNames;

            // preenche as famílias selecionadas
            circuitFamilyCombo.SelectedItem = settings.NomeFamiliaCircuito;
            bodyFamilyCombo.SelectedItem = settings.NomeFamiliaCorpo;
            rcdFamilyCombo.SelectedItem = settings.NomeFamiliaGrupoDR;

            // Circuito/Circuitos
            FillParameterCombos(settings.NomeFamiliaCircuito, new List<ComboBox> { circuitNumberCombo, circuitNameCombo, circuitPowerCombo, circuitBreakerCombo, circuitHasDRGroupCombo, circuitNeutralCombo, circuitEarthCombo, circuitSectionCombo, circuitCableTypeCombo });
            // Circuitos/Corpo
            FillParameterCombos(settings.NomeFamiliaCorpo, new List<ComboBox> { panelMeterCombo, panelHasDRCombo, panelHasMainBreakerCombo, panelHasSpdCombo, panelBreakerCurrentCombo, panelDrCurrentCombo });
            // Grupo/DR
            FillParameterCombos(settings.NomeFamiliaGrupoDR, new List<ComboBox> { drGroupCurrentCombo });
            // Texts are assigned after the lists are filled, so a saved parameter name is shown as
            // the saved text.
            baseViewTextBox.Text = settings.NomeVistaBase;
            // ToString and the TryParse calls in SaveButton_Click both use the current culture, so
            // the values round-trip on the same machine.
            scaleTextBox.Text = settings.Escala.ToString();
            verticalOffsetTextBox.Text = settings.OffsetVerticalCm.ToString();
            panelMeterCombo.Text = settings.P_Painel_Medidor; panelHasDRCombo.Text = settings.P_Painel_TemDR; panelHasMainBreakerCombo.Text = settings.P_Painel_TemDisjGeral; panelHasSpdCombo.Text = settings.P_Painel_TemDPS; panelBreakerCurrentCombo.Text = settings.P_Painel_CorrDisj; panelDrCurrentCombo.Text = settings.P_Painel_CorrDR;
            drGroupCurrentCombo.Text = settings.P_GrupoDR_Corrente;
            circuitNumberCombo.Text = settings.P_Circ_Numero; circuitNameCombo.Text = settings.P_Circ_Nome; circuitPowerCombo.Text = settings.P_Circ_Potencia; circuitBreakerCombo.Text = settings.P_Circ_Disjuntor; circuitHasDRGroupCombo.Text = settings.P_Circ_TemGrupoDR; circuitNeutralCombo.Text = settings.P_Circ_Neutro; circuitEarthCombo.Text = settings.P_Circ_Terra; circuitSectionCombo.Text = settings.P_Circ_Secao; circuitCableTypeCombo.Text = settings.P_Circ_TipoCabo;

            // From here on, selection changes come from the user and trigger a refill.
            isLoading = false;
        }

        /// <summary>
        /// This refills the same nine circuit combos as LoadSettings. It does nothing while loading
        /// or when the selection is cleared.
        /// </summary>
        private void CircuitFamilyCombo_SelectionChanged(object sender, SelectionChangedEventArgs args) { if (isLoading || circuitFamilyCombo.SelectedItem == null) return; FillParameterCombos(circuitFamilyCombo.SelectedItem.ToString(), new List<ComboBox> { circuitNumberCombo, circuitNameCombo, circuitPowerCombo, circuitBreakerCombo, circuitHasDRGroupCombo, circuitNeutralCombo, circuitEarthCombo, circuitSectionCombo, circuitCableTypeCombo }); }

        private void BodyFamilyCombo_SelectionChanged(object sender, SelectionChangedEventArgs args) { if (isLoading || bodyFamilyCombo.SelectedItem == null) return; FillParameterCombos(bodyFamilyCombo.SelectedItem.ToString(), new List<ComboBox> { panelMeterCombo, panelHasDRCombo, panelHasMainBreakerCombo, panelHasSpdCombo, panelBreakerCurrentCombo, panelDrCurrentCombo }); }

        private void RcdFamilyCombo_SelectionChanged(object sender, SelectionChangedEventArgs args) { if (isLoading || rcdFamilyCombo.SelectedItem == null) return; FillParameterCombos(rcdFamilyCombo.SelectedItem.ToString(), new List<ComboBox> { drGroupCurrentCombo }); }

        /// <summary>
        /// Prefers the parameters of a placed instance of the family and falls back to its first
        /// type. Only parameters that don't store an ElementId are kept. The single sorted list it
        /// builds is shared as ItemsSource by every combo passed in. A family with neither an
        /// instance nor a type gives every combo an empty list.
        /// </summary>
        private void FillParameterCombos(string familyName, List<ComboBox> combos)
        {
            if (string.IsNullOrEmpty(familyName)) return;
            var nomes = new List<string>();

            // tenta pegar via instância primeiro
            var instancia = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_DetailComponents).OfClass(typeof(FamilyInstance))
                .WhereElementIsNotElementType().Cast<FamilyInstance>().FirstOrDefault(fi => fi.Symbol.FamilyName == familyName);
            // Read-only parameters are skipped only on the instance path.
            if (instancia != null) { foreach (Parameter p in instancia.Parameters) { if (!p.IsReadOnly && p.StorageType != StorageType.ElementId) nomes.Add(p.Definition.Name); } }
            else
            {
                // fallback no Símbolo/Tipo (busca os tipos configurados)
                var tipo = new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_DetailComponents).Cast<FamilySymbol>().FirstOrDefault(fs => fs.FamilyName == familyName);
                // On the type path, read-only parameters are not filtered out.
                if (tipo != null) { foreach (Parameter p in tipo.Parameters) { if (p.StorageType != StorageType.ElementId) nomes.Add(p.Definition.Name); } }
            }

            // Distinct makes a name that appears on more than one parameter show up once.
            nomes = nomes.Distinct().OrderBy(n => n).ToList();
            foreach (ComboBox combo in combos) { combo.ItemsSource = nomes; }
        }

        /// <summary>
        /// A fresh object is filled instead of editing the loaded one. Family names come from Text,
        /// not SelectedItem, so whatever is typed into a family combo is what gets saved.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs args)
        {
            // ── Salva as configurações do diagrama ──
            DiagramSettings config = new DiagramSettings();
            
            config.NomeFamiliaCircuito = circuitFamilyCombo.Text;
            config.NomeFamiliaCorpo = bodyFamilyCombo.Text;
            config.NomeFamiliaGrupoDR = rcdFamilyCombo.Text;
            config.NomeVistaBase = baseViewTextBox.Text;

            // If parsing fails, for example "abc" or "1,5" under a culture that uses a dot for
            // decimals, the new object's own default is kept and no error is shown.
            if (int.TryParse(scaleTextBox.Text, out int escala)) config.Escala = escala;
            if (double.TryParse(verticalOffsetTextBox.Text, out double offset)) config.OffsetVerticalCm = offset;

            config.P_Painel_Medidor = panelMeterCombo.Text;
            config.P_Painel_TemDR = panelHasDRCombo.Text;
            config.P_Painel_TemDisjGeral = panelHasMainBreakerCombo.Text;
            config.P_Painel_TemDPS = panelHasSpdCombo.Text;
            config.P_Painel_CorrDisj = panelBreakerCurrentCombo.Text;
            config.P_Painel_CorrDR = panelDrCurrentCombo.Text;

            config.P_GrupoDR_Corrente = drGroupCurrentCombo.Text;

            config.P_Circ_Numero = circuitNumberCombo.Text;
            config.P_Circ_Nome = circuitNameCombo.Text;
            config.P_Circ_Potencia = circuitPowerCombo.Text;
            config.P_Circ_Disjuntor = circuitBreakerCombo.Text;
            config.P_Circ_TemGrupoDR = circuitHasDRGroupCombo.Text;
            config.P_Circ_Neutro = circuitNeutralCombo.Text;
            config.P_Circ_Terra = circuitEarthCombo.Text;
            config.P_Circ_Secao = circuitSectionCombo.Text;
            config.P_Circ_TipoCabo = circuitCableTypeCombo.Text;

            // grava as configurações
            config.Save();

            // The confirmation is shown only after Save returns, and then the window closes.
            MessageBox.Show(Decrypt(ByteTable22.Bytes22), Decrypt(ByteTable23.Bytes23));
            Close();
        }

        /// <summary>
        /// On Yes, the window shows the values from a new DiagramSettings. Nothing is stored until
        /// Save is pressed, so closing the window keeps the previous file.
        /// </summary>
        private void ResetButton_Click(object sender, RoutedEventArgs args)
        {
            if (MessageBox.Show(Decrypt(ByteTable24.Bytes24), Decrypt(ByteTable25.hex), MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            { LoadSettings(new DiagramSettings()); }
        } 

        private void LoadFamiliesButton_Click(object sender, RoutedEventArgs args)
        {
            // The folder is resolved relative to the directory of the running assembly, not the
            // project file.
            string basePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string folder = Path.Combine(basePath, Decrypt(ByteTable26.Bytes26), Decrypt(ByteTable27.Bytes27));

            if (!Directory.Exists(folder))
            {
                MessageBox.Show(Decrypt(ByteTable28.Bytes28) + folder + Decrypt(ByteTable29.Bytes29), Decrypt(ByteTable30.Bytes30), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Subfolders are searched too, so files nested at any depth are loaded.
            string[] files = Directory.GetFiles(folder, Decrypt(ByteTable31.Bytes31), SearchOption.AllDirectories);
            if (files.Length == 0)
            {
                MessageBox.Show(Decrypt(ByteTable32.Bytes32) + folder, Decrypt(ByteTable33.Bytes33), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int loaded = 0, skipped = 0;
            var erros = new List<string>();

            // Precisamos de uma transação para carregar famílias
            using (Transaction t = new Transaction(document, Decrypt(ByteTable34.Bytes34)))
            {
                // A single transaction covers all files. Each file's failure is caught inside the
                // loop, so one bad file doesn't stop the rest, and the commit keeps whatever did
                // load.
                t.Start();
                foreach (string file in files)
                {
                    try
                    {
                        // The duplicate check compares the file name with Family.Name, so it only
                        // catches a family whose name matches its file name.
                        string famName = Path.GetFileNameWithoutExtension(file);

                        // Verifica se a família JÁ EXISTE no documento atual
                        var existingFam = new FilteredElementCollector(document)
                            .OfClass(typeof(Family))
                            .Cast<Family>()
                            .FirstOrDefault(f => f.Name == famName);

                        // Families already present are counted as skipped and not reloaded.
                        if (existingFam != null)
                        {
                            skipped++;
                            continue;
                        }

                        // Carrega a família pura
                        if (document.LoadFamily(file, out Family loadedFamily))
                        {
                            loaded++;
                        }
                        else
                        {
                            // A false result from LoadFamily adds the family name to the error
                            // list instead of throwing.
                            erros.Add(Decrypt(ByteTable35.Bytes35) + famName);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are reported with the file name and the exception message.
                        erros.Add(Path.GetFileName(file) + Decrypt(ByteTable36.Bytes36) + ex.Message);
                    }
                }
                // After the commit, LoadSettings runs with the saved settings so the new families
                // appear in the lists. That also replaces any unsaved edits in the window with the
                // saved values.
                t.Commit();
            }

            // Atualiza a UI para mostrar as novas famílias
            LoadSettings(DiagramSettings.Load());

            // Exibe Relatório
            string msg = Decrypt(ByteTable37.Bytes37) + loaded + Decrypt(ByteTable38.Bytes38) + skipped;
            // The report lists at most five errors. With 8 errors, for example, it shows the count
            // 8, the first five errors, and a note for the remaining 3.
            if (erros.Count > 0)
            {
                msg += Decrypt(ByteTable39.Bytes39) + erros.Count + Decrypt(ByteTable40.Bytes40) + string.Join(Decrypt(ByteTable41.Bytes41), erros.Take(5));
                if (erros.Count > 5) msg += Decrypt(ByteTable42.Bytes42) + (erros.Count - 5) + Decrypt(ByteTable43.Bytes43);
            }
            // The warning icon appears whenever nothing was loaded, even if every file was just
            // skipped as already present.
            MessageBox.Show(msg, Decrypt(ByteTable44.Bytes44), MessageBoxButton.OK, loaded > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
    }
}
