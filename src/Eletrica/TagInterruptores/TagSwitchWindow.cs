/*
 * Window that loads a tag settings profile from JSON files beside the add-in assembly, lets the
 * user edit it in a dialog and saves it back, and triggers tag generation through an
 * ExternalEvent. The constructor builds the handler and event once, lists the document's lighting
 * device tag types, then loads the default profile, which needs that list to resolve its saved
 * tag. Generating copies the current settings, tag type and mode into the handler and raises the
 * event; the handler reports back through AtualizarStatus, which re-enables the button.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Comandos.Eletrica.Modelos;
using ElviRel.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElviRel.Comandos.Eletrica.TagInterruptores
{
    public partial class TagSwitchWindow : Window
    {
        private ExternalEvent _exEvent;
        private TagSwitchCommand _handler;
        private UIDocument _uidoc;
        private string _pastaJson;
        private LightingSettings _configAtual;
        /// <summary>
        /// Tag types labelled "Family: Type"; a profile refers to its tag by this display string.
        /// </summary>
        private List<SymbolItem> _tagsNoProjeto;
        private ElementId _tagGeralId;
        private string _perfilAtual = "padrao";
        private static readonly SolidColorBrush BRUSH_ROXO = new SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 20, 140));
        private static readonly SolidColorBrush BRUSH_ROXO_CLR = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245));

        public TagSwitchWindow(UIApplication uiapp)
        {
            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            // Positioned after layout so ActualWidth and ActualHeight are known: the centre sits
            // at a quarter of the work area width and half its height, e.g. a 1920-wide area puts
            // it at x=480.
            this.Loaded += (s, e) =>
            {
                Rect workArea = SystemParameters.WorkArea;
                double painelWidth = workArea.Width / 4.0;
                this.Left = workArea.Left + painelWidth - (this.ActualWidth / 2.0);
                this.Top = workArea.Top + (workArea.Height / 2.0) - (this.ActualHeight / 2.0);
            };
            _uidoc = uiapp.ActiveUIDocument;
            _handler = new TagSwitchCommand();
            _handler.UpdateStatusAction = AtualizarStatus;
            // The single handler instance is reused; each Raise runs it with whatever properties
            // were last assigned.
            _exEvent = ExternalEvent.Create(_handler);
            _pastaJson = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Must run before TrocarPerfil, which looks up the profile's saved tag in
            // _tagsNoProjeto.
            CarregarFamiliasDisponiveis();
            TrocarPerfil("padrao");
        }

        private void CarregarFamiliasDisponiveis()
        {
            var coll = new FilteredElementCollector(_uidoc.Document).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_LightingDeviceTags).Cast<FamilySymbol>().OrderBy(x => x.Name).ToList();
            _tagsNoProjeto = new List<SymbolItem>();
            foreach (var f in coll) { _tagsNoProjeto.Add(new SymbolItem { Name = f.FamilyName + ": " + f.Name, Id = f.Id }); }
        }

        private void TrocarPerfil(string perfil)
        {
            // Reads the file SalvarPerfilAtual writes for this profile.
            string caminho = Path.Combine(_pastaJson, perfil == "padrao" ? "config_tags.json" : "config_tags_" + perfil + ".json");
            LightingSettings cfg = null;
            if (File.Exists(caminho))
            {
                try { string json = File.ReadAllText(caminho); cfg = JsonSerializer.Deserialize<LightingSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
                catch (Exception ex) { Logger.Info("Erro ao ler perfil: " + caminho + " - " + ex.Message); cfg = null; }
            }
            // A missing or unreadable profile falls back to the base file, except "teste", which
            // starts from empty settings.
            if (cfg == null && perfil != "teste")
            {
                string jsonBasePath = Path.Combine(_pastaJson, "config_tags_base.json");
                if (File.Exists(jsonBasePath))
                {
                    try { string json = File.ReadAllText(jsonBasePath); cfg = JsonSerializer.Deserialize<LightingSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); if (cfg != null) cfg.descricao = "CARREGADO DE BASE (Perfil Antigo)"; }
                    catch (Exception ex) { Logger.Info("Erro ao ler base: " + ex.Message); cfg = null; }
                }
            }
            if (cfg == null) { cfg = new LightingSettings(); cfg.descricao = perfil == "teste" ? "Novo Perfil de Teste" : "Novo Perfil Criado"; }
            // Fills missing sections so the command can read offsets for every direction without
            // null checks.
            if (cfg.offsets == null) cfg.offsets = new EdgeOffsets();
            if (cfg.offsets.cima == null) cfg.offsets.cima = new OffsetPoint();
            if (cfg.offsets.baixo == null) cfg.offsets.baixo = new OffsetPoint();
            if (cfg.offsets.esquerda == null) cfg.offsets.esquerda = new OffsetPoint();
            if (cfg.offsets.direita == null) cfg.offsets.direita = new OffsetPoint();
            if (cfg.incrementos == null) cfg.incrementos = new IncrementSettings();
            _configAtual = cfg;
            var familyTagGeral = _tagsNoProjeto.FirstOrDefault(x => x.Name == cfg.ultima_tag_geral);
            // No match leaves _tagGeralId null, which BtnGerar_Click rejects until a tag is chosen
            // in the dialog.
            _tagGeralId = familyTagGeral != null ? familyTagGeral.Id : null;
        }

        private void BtnConfig_Click(object sender, RoutedEventArgs e)
        {
            JanelaTagInterruptores cfgWindow = new JanelaTagInterruptores(_configAtual, _tagsNoProjeto);
            cfgWindow.Owner = this;
            // Cancelling keeps the previous settings; accepting applies them in memory even when
            // saving fails.
            if (cfgWindow.ShowDialog() == true) { _configAtual = cfgWindow.Config; _tagGeralId = cfgWindow.TagGeralId; if (SalvarPerfilAtual()) AtualizarStatus("Config aplicada!", "verde"); else AtualizarStatus("Config aplicada, mas não foi salva no perfil.", "vermelho"); }
        }

        private bool SalvarPerfilAtual()
        {
            // Overwrites the file that TrocarPerfil reads for the profile named by _perfilAtual.
            try { string nomeArquivo = _perfilAtual == "padrao" ? "config_tags.json" : "config_tags_" + _perfilAtual + ".json"; string json = JsonSerializer.Serialize(_configAtual, new JsonSerializerOptions { WriteIndented = true }); File.WriteAllText(Path.Combine(_pastaJson, nomeArquivo), json); return true; }
            catch (Exception ex) { Logger.Info("Erro salver: " + ex.Message); return false; }
        }

        private void AtualizarStatus(string texto, string tipo)
        {
            // Invoke runs the update on the window's dispatcher, so callers on any thread can use
            // it.
            this.Dispatcher.Invoke(() =>
            {
                StatusText.Text = texto;
                StatusText.Foreground = tipo == "verde" ? Brushes.Green : (tipo == "vermelho" ? Brushes.Red : Brushes.Gray);
                // Only final results re-enable the button; "Processando..." and configuration
                // messages leave it as it is.
                if (texto.StartsWith("Sucesso") || texto.StartsWith("Erro")) ApplyButton.IsEnabled = true;
            });
        }

        private void BtnGerar_Click(object sender, RoutedEventArgs e)
        {
            if (_tagGeralId == null) { AtualizarStatus("Selecione a Tag primeiro.", "vermelho"); return; }
            ApplyButton.IsEnabled = false;
            AtualizarStatus("Processando...", "cinza");
            _handler.ConfigAtual = _configAtual;
            _handler.TagGeralId = _tagGeralId;
            // Checked means skip devices that already have a tag; otherwise the view's tags are
            // deleted and regenerated.
            _handler.Mode = ModeSelectedRadio.IsChecked == true ? "apenasnovos" : "tags";
            // Raise only queues the request; the command runs later when Revit calls the handler,
            // so the button stays disabled until it reports back.
            _exEvent.Raise();
        }

        public class SymbolItem
        {
            public string Name { get; set; }
            public ElementId Id { get; set; }
        }
    }
}
