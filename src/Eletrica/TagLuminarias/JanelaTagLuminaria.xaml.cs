/*
 * Window for tagging lighting fixtures in the active view. It lists the lighting-fixture tag types
 * in the document and loads a JSON config from the assembly's folder. Users can map the fixture
 * families found in the view to tag types, and the result is saved back to the same file. Running
 * copies the config, a mode and a family-to-tag-id dictionary onto one shared TagPlacementHandler
 * and raises its ExternalEvent. The handler reports back through AtualizarStatus, which re-enables
 * the run button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Comandos.Eletrica.Modelos;
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.TagLuminarias
{
    public partial class TagLuminariasWindow : Window
    {
        private ExternalEvent _externalEvent;
        /// <summary>
        /// A single handler is kept for the window's lifetime; each run overwrites its properties
        /// before the event is raised.
        /// </summary>
        private TagPlacementHandler _controlador;
        private UIDocument _uidoc;
        private string _diretorioApp;
        /// <summary>
        /// File name, combined with the assembly folder when loading and saving.
        /// </summary>
        private string _nomeArquivoConfig = "tag_luminaria_config.json";
        
        private LightingSettings _configCarregada;
        /// <summary>
        /// Filled once in the constructor, so tag types added to the document later are not offered
        /// until the window is reopened.
        /// </summary>
        private List<SymbolItem> ListaTagsDisponiveis;

        // Modelos locais da janela
        public class SymbolItem
        {
            /// <summary>
            /// The text is compared as-is with TagMapping.TagName when building the family-to-id
            /// dictionary.
            /// </summary>
            public string Name { get; set; } // Ex: "Família - Tipo"
            public ElementId Id { get; set; }
        }

        public class TagMapping
        {
            public string FamilyName { get; set; }
            public string TagName { get; set; }
        }

        public TagLuminariasWindow(UIApplication uiapp)
        {
            InitializeComponent();
            _uidoc = uiapp.ActiveUIDocument;
            
            _controlador = new TagPlacementHandler();
            // The handler has no reference to the window; this delegate is its only way to report
            // progress.
            _controlador.UpdateStatusAction = AtualizarStatus; // Passa a ação para a janela pintar
            _externalEvent = ExternalEvent.Create(_controlador);

            _diretorioApp = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            CarregarFamiliasETags();
            CarregarConfiguracao(_nomeArquivoConfig);
        }

        private void CarregarFamiliasETags()
        {
            // Pega os tipos de tag de luminárias (FamilySymbols)
            var simbolosLuminarias = new FilteredElementCollector(_uidoc.Document)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_LightingFixtureTags)
                .Cast<FamilySymbol>()
                .OrderBy(x => x.Name)
                .ToList();

            // Name joins family and type with " - ", e.g. family "Tag A" and type "Tipo 1" give
            // "Tag A - Tipo 1". Saved mappings must hold exactly this string.
            ListaTagsDisponiveis = simbolosLuminarias.Select(s => new SymbolItem
            {
                Name = s.FamilyName + " - " + s.Name,
                Id = s.Id
            }).ToList();
        }

        /// <summary>
        /// A missing file, a read or parse error, or JSON that deserializes to null all fall
        /// through to the default config below. Errors are only logged.
        /// </summary>
        private void CarregarConfiguracao(string nomeArquivo)
        {
            string caminhoCompleto = Path.Combine(_diretorioApp, nomeArquivo);
            LightingSettings config = null;

            if (File.Exists(caminhoCompleto))
            {
                try
                {
                    string json = File.ReadAllText(caminhoCompleto);
                    config = JsonSerializer.Deserialize<LightingSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch (Exception ex)
                {
                    Logger.Error("Erro ao ler config: " + caminhoCompleto + " " + ex.Message);
                }
            }

            if (config == null)
            {
                // The default starts with an empty mapping list so later loops over
                // mapeamento_luminarias have something to enumerate.
                config = new LightingSettings { descricao = "Configuração Luminárias - Schneider" };
                // Preenche mapeamento vazio
                config.mapeamento_luminarias = new List<TagMapping>();
            }

            _configCarregada = config;
        }

        /// <summary>
        /// Only families with instances in the active view are offered for mapping; the dialog's
        /// Config keeps the mappings of other families.
        /// </summary>
        private void btnMapear_Click(object sender, RoutedEventArgs e)
        {
            // Coleta as famílias de luminárias presentes na vista ativa
            var luminariasNaTela = new FilteredElementCollector(_uidoc.Document, _uidoc.Document.ActiveView.Id)
                .OfCategory(BuiltInCategory.OST_LightingFixtures)
                .WhereElementIsNotElementType()
                .Cast<FamilyInstance>()
                .Select(f => f.Symbol.FamilyName)
                .Distinct() // Pega apenas as famílias únicas que estão na tela
                .ToList();

            // Para cada família na tela, busca a tag salva no JSON anterior
            var pendentes = luminariasNaTela.Select(nomeFamilia => new TagMapping
            {
                FamilyName = nomeFamilia,
                TagName = _configCarregada.mapeamento_luminarias?.FirstOrDefault(x => x.FamilyName == nomeFamilia)?.TagName
            }).ToList();

            // The dialog gets the whole current config as well as the pending rows for families in
            // this view.
            var janela = new LuminaireMappingWindow(_configCarregada, ListaTagsDisponiveis, pendentes);
            janela.Owner = this;
            
            if (janela.ShowDialog() == true)
            {
                // The dialog's Config replaces the whole loaded config, so that dialog is what
                // keeps mappings for families not in view.
                _configCarregada = janela.Config;
                if (SalvarConfiguracao()) AtualizarStatus("Mapeamento concluído. Salvo!", "success");
                else AtualizarStatus("Mapeamento concluído, mas não foi possível salvá-lo.", "error");
            }
        }

        /// <summary>
        /// Errors are logged and reported to the caller as false.
        /// </summary>
        private bool SalvarConfiguracao()
        {
            try
            {
                // Saves to the same file CarregarConfiguracao reads.
                string caminhoCompleto = Path.Combine(_diretorioApp, _nomeArquivoConfig);
                // Indented output keeps the file readable; it is overwritten in full on every
                // save.
                string novoJson = JsonSerializer.Serialize(_configCarregada, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(caminhoCompleto, novoJson);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Erro ao salvar: " + ex.Message);
                return false;
            }
        }

        private void btnRodar_Click(object sender, RoutedEventArgs e)
        {
            // Re-enabled only by AtualizarStatus when a message starts with "Sucesso" or "Erro",
            // which the handler sends when it finishes.
            TagButton.IsEnabled = false;
            
            // Passa os dados pro controlador e lança o ExternalEvent
            _controlador.ConfigAtual = _configCarregada;
            // Any state of the radio other than checked, including null, selects "todas".
            _controlador.Mode = SecondModeRadio.IsChecked == true ? "apenas_novo" : "todas";
            
            // O dicionário reverso para achar o ID da tag pelo nome da família
            _controlador.MapFamiliaToTagId = new Dictionary<string, ElementId>();
            foreach (var mapItem in _configCarregada.mapeamento_luminarias)
            {
                // A mapping whose TagName matches no current tag type is dropped from the
                // dictionary, so those fixtures are skipped. If a family appears twice, the later
                // mapping wins.
                var tagItem = ListaTagsDisponiveis.FirstOrDefault(t => t.Name == mapItem.TagName);
                if (tagItem != null)
                {
                    _controlador.MapFamiliaToTagId[mapItem.FamilyName] = tagItem.Id;
                }
            }

            // Raise only queues the request; Revit calls the handler later, which is why every
            // property is set before this line.
            _externalEvent.Raise();
        }

        private void AtualizarStatus(string texto, string cor)
        {
            // Invoke runs the update on the window's dispatcher, because both the window and the
            // handler call this method.
            this.Dispatcher.Invoke(() =>
            {
                StatusText.Text = texto;
                if (cor == "success") StatusText.Foreground = System.Windows.Media.Brushes.Green;
                else if (cor == "error") StatusText.Foreground = System.Windows.Media.Brushes.Red;
                else StatusText.Foreground = System.Windows.Media.Brushes.Gray;

                // The prefix check is what unlocks the button, so other status texts, such as the
                // mapping messages, leave its state unchanged.
                if (texto.StartsWith("Sucesso") || texto.StartsWith("Erro"))
                {
                    TagButton.IsEnabled = true;
                }
            });
        }
    }
}
