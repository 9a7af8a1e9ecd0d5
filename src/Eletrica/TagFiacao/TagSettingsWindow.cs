/*
 * Modal dialog for editing TagSettings against the open Revit document. On opening, it loads the
 * saved settings and fills the family list with the names of the generic annotation families in
 * the project. It then fills seven parameter combo boxes with parameter names read from the saved
 * family. Choosing another family reloads those lists. Save checks the family and the minimum
 * length, copies every field back, writes the file and closes with DialogResult true.
 */
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.TagFiacao
{
    public partial class TagSettingsWindow : Window
    {
        /// <summary>
        /// Settings object loaded in CarregarDados and changed in place by BtnSalvar_Click.
        /// </summary>
        private TagSettings _config;
        private Document _doc;

        public TagSettingsWindow(Document doc)
        {
            InitializeComponent();
            _doc = doc;

            CarregarDados();
        }

        private bool _isLoading = true;

        private void CarregarDados()
        {
            // Set before the controls are filled, because assigning FamilyComboBox.SelectedItem
            // raises SelectionChanged.
            _isLoading = true;
            _config = TagSettings.Load();

            // 1. Preenche os campos de texto
            MinLengthTextBox.Text = _config.ComprimentoMinimoCm.ToString();

            // 2. Busca os NOMES das Famílias de Tag disponíveis no projeto
            var tagsNoProjeto = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_GenericAnnotation)
                .Cast<FamilySymbol>()
                .Select(f => f.FamilyName)
                .Distinct()
                .OrderBy(n => n)
                .ToList();

            FamilyComboBox.ItemsSource = tagsNoProjeto;
            // If the saved family is not in the project, the selection stays empty and saving is
            // refused until one is picked.
            FamilyComboBox.SelectedItem = _config.NomeFamiliaTag;

            // 3. Carrega os parâmetros da família salva
            AtualizarParametrosPorNomeFamilia(_config.NomeFamiliaTag);

            // 4. Pré-seleciona o que já estava salvo nos ComboBox de parâmetros
            ConduitParamComboBox.Text = _config.NomeParametroIdConduite;
            NumberComboBox.Text = _config.Param_Numero;
            GaugeComboBox.Text = _config.Param_Bitola;
            PhaseComboBox.Text = _config.Param_Fase;
            NeutralComboBox.Text = _config.Param_Neutro;
            GroundComboBox.Text = _config.Param_Terra;
            ReturnComboBox.Text = _config.Param_Retorno;

            // From here on, family changes come from the user and reload the parameter lists.
            _isLoading = false;
        }

        private void cmbFamiliaTag_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Skips the event raised while CarregarDados fills the controls, since CarregarDados
            // already loads the parameters itself.
            if (_isLoading) return;
            if (FamilyComboBox.SelectedItem == null) return;

            string nomeFamilia = FamilyComboBox.SelectedItem.ToString();
            AtualizarParametrosPorNomeFamilia(nomeFamilia);
        }

        private void AtualizarParametrosPorNomeFamilia(string nomeFamilia)
        {
            // A null or empty family name leaves the parameter lists as they were.
            if (string.IsNullOrEmpty(nomeFamilia)) return;

            // Lista temporária para armazenar os nomes de TODOS os parâmetros encontrados
            var todosParametros = new System.Collections.Generic.List<string>();

            // Tentativa 1: Buscar em uma Instância
            var instanciaTag = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_GenericAnnotation)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .FirstOrDefault(i => i.Symbol.Family.Name == nomeFamilia);

            // An instance of the family in the document is preferred; the family type's parameters
            // are used only when no instance exists.
            if (instanciaTag != null)
            {
                foreach (Parameter p in instanciaTag.Parameters)
                {
                    // The instance path keeps only writable parameters that do not hold an
                    // ElementId. The type path below drops only the ElementId ones, so read-only
                    // type parameters can appear in the lists.
                    if (!p.IsReadOnly && p.StorageType != StorageType.ElementId)
                        todosParametros.Add(p.Definition.Name);
                }
            }
            else
            {
                // Tentativa 2: Buscar no Tipo de Família
                var tipoTag = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FamilySymbol))
                    .OfCategory(BuiltInCategory.OST_GenericAnnotation)
                    .Cast<FamilySymbol>()
                    .FirstOrDefault(s => s.Family.Name == nomeFamilia);

                if (tipoTag != null)
                {
                    foreach (Parameter p in tipoTag.Parameters)
                    {
                        if (p.StorageType != StorageType.ElementId)
                            todosParametros.Add(p.Definition.Name);
                    }
                }
            }

            // 1. Remove duplicatas (segurança)
            todosParametros = todosParametros.Distinct().OrderBy(p => p).ToList();

            // 2. Preenche TODOS os ComboBoxes com a mesma lista completa
            ConduitParamComboBox.ItemsSource = todosParametros;
            // All seven boxes share the same list instance, and each offers the full set.
            NumberComboBox.ItemsSource = todosParametros;
            GaugeComboBox.ItemsSource = todosParametros;
            PhaseComboBox.ItemsSource = todosParametros;
            NeutralComboBox.ItemsSource = todosParametros;
            GroundComboBox.ItemsSource = todosParametros;
            ReturnComboBox.ItemsSource = todosParametros;
        }

        private void BtnSalvar_Click(object sender, RoutedEventArgs e)
        {
            // A family must be selected; without one, nothing is saved.
            if (FamilyComboBox.SelectedItem == null)
            {
                MessageBox.Show(StringCipher.DecryptString(Module.ByteBlob51.Bytes51, Module.KeyBlob.Key, Module.IvBlob.Iv));
                return;
            }

            // TryParse uses the current culture, the same one ToString used when filling the box,
            // so a loaded value parses back.
            if (!double.TryParse(MinLengthTextBox.Text, out double comprimento))
            {
                MessageBox.Show(StringCipher.DecryptString(Module.ByteBlob52.Bytes52, Module.KeyBlob.Key, Module.IvBlob.Iv));
                return;
            }

            // Salva o NOME (Texto) que está selecionado
            _config.NomeFamiliaTag = FamilyComboBox.SelectedItem.ToString();
            _config.ComprimentoMinimoCm = comprimento;

            // Salva os nomes dos parâmetros
            _config.NomeParametroIdConduite = ConduitParamComboBox.Text;
            // Each parameter field saves whatever text its box shows, which may be empty.
            _config.Param_Numero = NumberComboBox.Text;
            _config.Param_Bitola = GaugeComboBox.Text;
            _config.Param_Fase = PhaseComboBox.Text;
            _config.Param_Neutro = NeutralComboBox.Text;
            _config.Param_Terra = GroundComboBox.Text;
            _config.Param_Retorno = ReturnComboBox.Text;

            // A failed save keeps the dialog open so the user can try again.
            if (!_config.Save())
            {
                MessageBox.Show(Strings.settingsSaveFailed_msg);
                return;
            }

            // The caller sees true only after a successful save.
            DialogResult = true;
            Close();
        }
    }
}
