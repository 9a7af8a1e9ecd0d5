/*
 * Edits a luminaire tagging config in a modal dialog. The constructor copies the four direction
 * offsets into text boxes and builds one row per family mapping: a family label next to a combo
 * box of tag symbols. On OK, the box text and the combo selections are written back into the same
 * config object that was passed in, and DialogResult becomes true. Cancel only sets DialogResult
 * false, so the config is left as it was. Config exposes the updated object once OK has run.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ElviRel.Comandos.Eletrica.Modelos;

namespace ElviRel.Comandos.Eletrica.TagLuminarias
{
    public partial class LuminaireMappingWindow : Window
    {
        public List<TagLuminariasWindow.SymbolItem> TagItems;
        public List<TagLuminariasWindow.TagMapping> Mappings;

        /// <summary>
        /// Null until OK is clicked; after that it refers to the object passed to the constructor,
        /// not to a copy.
        /// </summary>
        public LightingSettings Config { get; private set; }
        private LightingSettings _configAtual;

        /// <summary>
        /// The two lists are held by reference, not copied; the dialog reads them and updates the
        /// config passed in on OK.
        /// </summary>
        public LuminaireMappingWindow(LightingSettings currentConfig, List<TagLuminariasWindow.SymbolItem> tagItems, List<TagLuminariasWindow.TagMapping> mappings)
        {
            InitializeComponent();
            TagItems = tagItems;
            Mappings = mappings;
            _configAtual = currentConfig;
            CarregarOffsets(currentConfig);
            CriarLinhasMapeamento();
        }

        private void CarregarOffsets(LightingSettings config)
        {
            // A null coordinate string shows as "0". The offsets object and each direction object
            // must already exist, because they are dereferenced without a check.
            TopYBox.Text = config.offsets.cima.y ?? "0";
            TopXBox.Text = config.offsets.cima.x ?? "0";
            BottomYBox.Text = config.offsets.baixo.y ?? "0";
            BottomXBox.Text = config.offsets.baixo.x ?? "0";
            LeftYBox.Text = config.offsets.esquerda.y ?? "0";
            LeftXBox.Text = config.offsets.esquerda.x ?? "0";
            RightYBox.Text = config.offsets.direita.y ?? "0";
            RightXBox.Text = config.offsets.direita.x ?? "0";
        }

        private void CriarLinhasMapeamento()
        {
            // Clearing first stops rows from piling up if this runs again. OK also casts every
            // panel child to Grid, so the panel must hold only the rows built here.
            MappingPanel.Children.Clear();

            foreach (var mapping in Mappings)
            {
                var linha = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });

                var nomeFamilia = new TextBlock
                {
                    Text = mapping.FamilyName,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 11
                };

                // The family name goes into Tag so that OK can rebuild the mapping from the row
                // alone. Every combo shares the same TagItems list as its source.
                var combo = new ComboBox
                {
                    Height = 25,
                    ItemsSource = TagItems,
                    DisplayMemberPath = "Name",
                    Tag = mapping.FamilyName
                };

                // Preselection needs an exact match on the display name. If no symbol matches, the
                // combo starts empty, and unless the user picks a tag, OK removes that family's
                // mapping.
                var selecionado = TagItems.FirstOrDefault(t => t.Name == mapping.TagName);
                if (selecionado != null)
                {
                    combo.SelectedItem = selecionado;
                }

                Grid.SetColumn(nomeFamilia, 0);
                Grid.SetColumn(combo, 1);
                linha.Children.Add(nomeFamilia);
                linha.Children.Add(combo);
                MappingPanel.Children.Add(linha);
            }
        }

        /// <summary>
        /// The config passed in takes the offsets from the boxes and the mappings of the families
        /// listed here; its other fields and the mappings of other families are kept. Box text is
        /// stored unvalidated.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Config = _configAtual;
            Config.offsets.cima.y = TopYBox.Text;
            Config.offsets.cima.x = TopXBox.Text;
            Config.offsets.baixo.y = BottomYBox.Text;
            Config.offsets.baixo.x = BottomXBox.Text;
            Config.offsets.esquerda.y = LeftYBox.Text;
            Config.offsets.esquerda.x = LeftXBox.Text;
            Config.offsets.direita.y = RightYBox.Text;
            Config.offsets.direita.x = RightXBox.Text;

            // Removes every stored mapping for a family shown in this dialog, so each one is
            // replaced by the current selection. Mappings of families that are not listed are
            // kept, and a null list starts empty.
            Config.mapeamento_luminarias = (Config.mapeamento_luminarias ?? new List<TagLuminariasWindow.TagMapping>())
                .Where(m => !Mappings.Any(p => p.FamilyName == m.FamilyName)).ToList();
            foreach (object child in MappingPanel.Children)
            {
                var combo = ((Grid)child).Children.OfType<ComboBox>().FirstOrDefault();
                if (combo == null) continue;

                // An empty combo adds nothing, so that family ends up with no mapping.
                if (combo.SelectedItem is TagLuminariasWindow.SymbolItem tag)
                {
                    Config.mapeamento_luminarias.Add(new TagLuminariasWindow.TagMapping
                    {
                        FamilyName = combo.Tag.ToString(),
                        TagName = tag.Name
                    });
                }
            }

            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
