/*
 * Shows a LightingSettings object as editable text boxes and a tag-type combo, and on save builds
 * a new settings object from what the user typed. The constructor fills the combo first and then
 * loads the values, using defaults for any missing ones. Save requires a chosen tag, then fills
 * Config and TagGeralId and closes with DialogResult true. Cancel closes with false and leaves
 * both null, so callers should read them only after ShowDialog returns true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Comandos.Eletrica.Modelos;

namespace ElviRel.Comandos.Eletrica.TagInterruptores
{
    public partial class JanelaTagInterruptores : Window
    {
        /// <summary>
        /// Stays null until the save button succeeds; the values are stored as the raw text from
        /// the boxes.
        /// </summary>
        internal LightingSettings Config { get; private set; }
        internal ElementId TagGeralId { get; private set; }

        internal JanelaTagInterruptores(LightingSettings currentConfig, List<TagSwitchWindow.SymbolItem> tagItems)
        {
            InitializeComponent();
            
            // Must run before loading the config, because SelecionarTagGeral only selects when
            // ItemsSource is a List of SymbolItem.
            TagTypeCombo.ItemsSource = tagItems;
            CarregarConfigNaTela(currentConfig);
        }

        private void CarregarConfigNaTela(LightingSettings cfg)
        {
            TopYBox.Text = cfg.offsets.cima.y ?? "0";
            TopXBox.Text = cfg.offsets.cima.x ?? "0";
            BottomYBox.Text = cfg.offsets.baixo.y ?? "0";
            BottomXBox.Text = cfg.offsets.baixo.x ?? "0";
            LeftYBox.Text = cfg.offsets.esquerda.y ?? "0";
            LeftXBox.Text = cfg.offsets.esquerda.x ?? "0";
            RightYBox.Text = cfg.offsets.direita.y ?? "0";
            RightXBox.Text = cfg.offsets.direita.x ?? "0";

            VerticalIncrementBox.Text = cfg.incrementos.vertical ?? "0.75";
            HorizontalIncrementBox.Text = cfg.incrementos.horizontal ?? "0.18";

            OffsetXBox.Text = cfg.ajustes_4x4.offset_x ?? "-200.0";
            OffsetYBox.Text = cfg.ajustes_4x4.offset_y ?? "-200.0";
            ExtraWidthBox.Text = cfg.ajustes_4x4.extra_width ?? "150";

            // An empty saved name is replaced with a fixed default, and that default is written
            // back onto cfg itself before the combo lookup.
            if (string.IsNullOrEmpty(cfg.ultima_tag_geral))
            {
                cfg.ultima_tag_geral = "D: 4)->SIMBOLOGIA-TAG-BASE->STEEL-TAG-A4->TAG-A4-EMPRESA->TAG-4x4_2";
            }
            SelecionarTagGeral(TagTypeCombo, cfg.ultima_tag_geral);

        }

        private void SelecionarTagGeral(System.Windows.Controls.ComboBox combo, string nomeAlvo)
        {
            // Clearing the selection first means a name with no match leaves the combo empty,
            // which the save button then rejects.
            combo.SelectedIndex = -1;
            if (string.IsNullOrEmpty(nomeAlvo)) return;

            if (combo.ItemsSource is List<TagSwitchWindow.SymbolItem> items)
            {
                // The match is exact and case-sensitive on Name, so a renamed tag type is not
                // found and nothing is selected.
                var exato = items.FirstOrDefault(x => x.Name == nomeAlvo);
                if (exato != null) combo.SelectedItem = exato;
            }
        }

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            if (TagTypeCombo.SelectedItem == null)
            {
                MessageBox.Show("Selecione a Tag Geral.", "Aviso", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A new object is built rather than editing the one passed in, so it holds only the
            // fields set below plus whatever LightingSettings sets by default. No text is checked
            // as a number here.
            Config = new LightingSettings();
            Config.offsets.cima.y = TopYBox.Text;
            Config.offsets.cima.x = TopXBox.Text;
            Config.offsets.baixo.y = BottomYBox.Text;
            Config.offsets.baixo.x = BottomXBox.Text;
            Config.offsets.esquerda.y = LeftYBox.Text;
            Config.offsets.esquerda.x = LeftXBox.Text;
            Config.offsets.direita.y = RightYBox.Text;
            Config.offsets.direita.x = RightXBox.Text;

            Config.incrementos.vertical = VerticalIncrementBox.Text;
            Config.incrementos.horizontal = HorizontalIncrementBox.Text;

            Config.ajustes_4x4.offset_x = OffsetXBox.Text;
            Config.ajustes_4x4.offset_y = OffsetYBox.Text;
            Config.ajustes_4x4.extra_width = ExtraWidthBox.Text;

            var tagGeralSelected = TagTypeCombo.SelectedItem as TagSwitchWindow.SymbolItem;
            Config.ultima_tag_geral = tagGeralSelected.Name;
            // TagGeralId comes from the combo item, so it is the id of the chosen element, not one
            // looked up again by name.
            TagGeralId = tagGeralSelected.Id;

            DialogResult = true;
            Close();
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
