/*
 * Edits the socket tag placement settings in a modal dialog. The constructor fills the combo box
 * with the caller's tag items and then copies a LightingSettings into the text boxes, using a
 * decrypted default for each null field. On confirm, the dialog builds a fresh LightingSettings
 * from the current text of every box and the chosen tag's name, and exposes the chosen tag's
 * ElementId separately. The caller should read Config and TagGeralId after DialogResult is true.
 * Values stay strings throughout: nothing here parses or validates the numbers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using ElviRel.Comandos.Eletrica.Modelos;
using ElviRel.Security;
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.TagTomadas
{
    public partial class TagConfigWindow : Window
    {
        /// <summary>
        /// Null until the user confirms, then replaced by a new instance, so the object passed to
        /// the constructor is never modified here.
        /// </summary>
        internal LightingSettings Config { get; private set; }
        /// <summary>
        /// Id of the tag picked in LastTagComboBox, set only on confirm, together with Config.
        /// </summary>
        public ElementId TagGeralId { get; private set; }

        internal TagConfigWindow(LightingSettings currentConfig, List<TagSocketsWindow.TagItem> tagItems)
        {
            InitializeComponent();
            
            // ItemsSource must be set before loading the settings, because
            // SelecionarComboBoxPorNome searches this list for the saved tag name.
            LastTagComboBox.ItemsSource = tagItems;
            CarregarConfiguracao(currentConfig);
        }

        /// <summary>
        /// Each null field falls back to a default obtained by decrypting a fixed string. Non-null
        /// fields, empty strings included, are shown unchanged.
        /// </summary>
        private void CarregarConfiguracao(LightingSettings c)
        {
            TopYTextBox.Text = c.offsets.cima.y ?? CriptografiaHelper.Descriptografar("RsFO/KFmtXshLOJr+35Kdw==");
            TopXTextBox.Text = c.offsets.cima.x ?? CriptografiaHelper.Descriptografar("RsFO/KFmtXshLOJr+35Kdw==");
            
            BottomYTextBox.Text = c.offsets.baixo.y ?? CriptografiaHelper.Descriptografar("AuIAmmZbrhtoSO09YCSKTw==");
            BottomXTextBox.Text = c.offsets.baixo.x ?? CriptografiaHelper.Descriptografar("RsFO/KFmtXshLOJr+35Kdw==");

            LeftYTextBox.Text = c.offsets.esquerda.y ?? CriptografiaHelper.Descriptografar("RsFO/KFmtXshLOJr+35Kdw==");
            LeftXTextBox.Text = c.offsets.esquerda.x ?? CriptografiaHelper.Descriptografar("h2XjJU7Zc6G4b/DvQdskkw==");

            RightYTextBox.Text = c.offsets.direita.y ?? CriptografiaHelper.Descriptografar("RsFO/KFmtXshLOJr+35Kdw==");
            RightXTextBox.Text = c.offsets.direita.x ?? CriptografiaHelper.Descriptografar("RsFO/KFmtXshLOJr+35Kdw==");

            VerticalIncrementTextBox.Text = c.incrementos.vertical ?? CriptografiaHelper.Descriptografar("m4qG1ligcu/Zjk+Je6CXDQ==");
            HorizontalIncrementTextBox.Text = c.incrementos.horizontal ?? CriptografiaHelper.Descriptografar("m4qG1ligcu/Zjk+Je6CXDQ==");

            OffsetXTextBox.Text = c.ajustes_4x4.offset_x ?? CriptografiaHelper.Descriptografar("m4qG1ligcu/Zjk+Je6CXDTASs+vnTWqUWz/vfL+4/Nh0=");
            OffsetYTextBox.Text = c.ajustes_4x4.offset_y ?? CriptografiaHelper.Descriptografar("RsFO/KFmtXshLOJr+35Kdw==");
            ExtraWidthTextBox.Text = c.ajustes_4x4.extra_width ?? CriptografiaHelper.Descriptografar("oD7ID3/tWh5FgB4A5ph5GQ==");
            
            AlignmentToleranceTextBox.Text = c.tolerancia_alinhamento ?? CriptografiaHelper.Descriptografar("h2XjJU7Zc6G4b/DvQdskkw==");

            SelecionarComboBoxPorNome(LastTagComboBox, c.ultima_tag_geral);
        }

        /// <summary>
        /// Clears the selection first, so a missing or unmatched name leaves the combo box empty
        /// and the user must pick a tag before confirming. Only the first item whose Name matches
        /// exactly is selected, and the lookup works only when ItemsSource is a List of TagItem.
        /// </summary>
        private void SelecionarComboBoxPorNome(ComboBox cb, string nome)
        {
            cb.SelectedIndex = -1;
            if (string.IsNullOrEmpty(nome)) return;
            
            var itens = cb.ItemsSource as List<TagSocketsWindow.TagItem>;
            if (itens != null)
            {
                var item = itens.FirstOrDefault(t => t.Name == nome);
                if (item != null) cb.SelectedItem = item;
            }
        }

        private void btnConfirmar_Click(object sender, RoutedEventArgs e)
        {
            // Confirming without a selected tag is blocked, which also guarantees
            // selectedItemGeral is non-null further down.
            if (LastTagComboBox.SelectedItem == null)
            {
                 MessageBox.Show(CriptografiaHelper.Descriptografar("/kyEQm2ZAOcv8vecJLxom1LfbvjApfKC0NJn/acuXpTiQjs1AKp0byd1/T8R0dvC"), 
                     CriptografiaHelper.Descriptografar("qOj7TrR7pZxFCMXIKqQ5Ew=="), 
                     MessageBoxButton.OK, 
                     MessageBoxImage.Warning);
                return;
            }
            
            // Box contents are copied verbatim as text, so whatever the user typed reaches the
            // consumer of Config unchecked.
            Config = new LightingSettings();
            Config.offsets.cima.y = TopYTextBox.Text;
            Config.offsets.cima.x = TopXTextBox.Text;
            
            Config.offsets.baixo.y = BottomYTextBox.Text;
            Config.offsets.baixo.x = BottomXTextBox.Text;
            
            Config.offsets.esquerda.y = LeftYTextBox.Text;
            Config.offsets.esquerda.x = LeftXTextBox.Text;
            
            Config.offsets.direita.y = RightYTextBox.Text;
            Config.offsets.direita.x = RightXTextBox.Text;
            
            Config.incrementos.vertical = VerticalIncrementTextBox.Text;
            Config.incrementos.horizontal = HorizontalIncrementTextBox.Text;
            
            Config.ajustes_4x4.offset_x = OffsetXTextBox.Text;
            Config.ajustes_4x4.offset_y = OffsetYTextBox.Text;
            Config.ajustes_4x4.extra_width = ExtraWidthTextBox.Text;
            
            Config.tolerancia_alinhamento = AlignmentToleranceTextBox.Text;

            var selectedItemGeral = LastTagComboBox.SelectedItem as TagSocketsWindow.TagItem;
            
            Config.ultima_tag_geral = selectedItemGeral.Name;
            TagGeralId = selectedItemGeral.Id;

            // Setting DialogResult ends a ShowDialog call with true, which signals that Config and
            // TagGeralId are filled.
            this.DialogResult = true;
            this.Close();
        }
        
        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            // Leaves Config and TagGeralId untouched, so after a cancel they keep their earlier
            // values.
            this.DialogResult = false;
            this.Close();
        }
    }
}
