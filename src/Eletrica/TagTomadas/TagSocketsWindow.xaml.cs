/*
 * Modeless window for tagging outlets. It lists the electrical fixture tag types in the active
 * document and loads a JSON config from the add-in folder, with fallbacks. The user edits the
 * config in TagConfigWindow. On Apply, the window gives the config, the chosen tag and the mode to
 * a TagOutletsCommand handler and raises an ExternalEvent, so model work runs when Revit serves
 * the event, not inside the click. The handler reports back through UpdateStatusAction, and Apply
 * is enabled again when a message starts with "Concluído" or "Erro". The constructor must load
 * tags before the config, because resolving the saved tag name searches _tagItems.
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

namespace ElviRel.Comandos.Eletrica.TagTomadas
{
    public partial class TagSocketsWindow : Window
    {
        /// <summary>
        /// Created once around the handler. Raise queues a call that Revit makes later in a valid
        /// API context.
        /// </summary>
        private ExternalEvent _revitEvent;
        private TagOutletsCommand _revitHandler;
        private UIDocument _uiDoc;

        private const string _nomeArquivoConfig = "config_tomadas.json";

        private const string _nomeArquivoPadrao = "config_default.json";
        private string _diretorioDll;
        /// <summary>
        /// Chooses the file that saves go to: "padrao" writes config_tomadas.json, while a value
        /// such as "obra" would write config_tomadas_obra.json.
        /// </summary>
        private string _perfilConfig = "padrao";
        private LightingSettings _configAtual;
        private List<TagItem> _tagItems;
        /// <summary>
        /// Stays null until a tag whose display name contains the saved ultima_tag_geral is found,
        /// or until one is chosen in the configuration dialog. Running is blocked while it is null.
        /// </summary>
        private ElementId _tagGeralId;

        public TagSocketsWindow(UIApplication uiapp)
        {
            InitializeComponent();

            this.WindowStartupLocation = WindowStartupLocation.Manual; // Usado para controlar o posicionamento manual

            // Adiciona o handler para reposicionar após o carregamento na tela
            this.Loaded += (s, e) =>
            {
                // Obtém a área de trabalho disponível (exclui a barra de tarefas)
                var workArea = SystemParameters.WorkArea;

                // Calcula o deslocamento de um quarto da largura da tela
                double quarterScreenOffset = workArea.Width / 4;

                // Centraliza a janela na metade esquerda da área de trabalho
                this.Left = workArea.Left + quarterScreenOffset - this.ActualWidth / 2;
                // ActualWidth and ActualHeight are only measured once the window has loaded, which
                // is why this runs in Loaded. For example, a 1920×1040 work area at the origin and
                // an 800×600 window give Left = 480 − 400 = 80 and Top = 520 − 300 = 220.
                this.Top = workArea.Top + (workArea.Height / 2) - (this.ActualHeight / 2);
            };

            _uiDoc = uiapp.ActiveUIDocument;
            _revitHandler = new TagOutletsCommand();
            // The handler may call this from another thread; UpdateStatus marshals the call
            // through the Dispatcher.
            _revitHandler.UpdateStatusAction = (msg, type) => UpdateStatus(msg, type);
            _revitEvent = ExternalEvent.Create(_revitHandler);

            // Config files are read from, and written to, the folder that holds this assembly.
            _diretorioDll = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            CarregarTags();
            CarregarConfiguracao(_nomeArquivoConfig);
        }

        private static readonly System.Windows.Media.SolidColorBrush _primaryBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 20, 140));
        private static readonly System.Windows.Media.SolidColorBrush _lightBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245));
        
        private void CarregarTags()
        {
            // 1. Busca Famílias de Símbolo na categoria de Tags Elétricas
            var tipos = new FilteredElementCollector(_uiDoc.Document)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_ElectricalFixtureTags)
                .Cast<FamilySymbol>()
                .OrderBy(t => t.Name)
                .ToList();

            // A display name joins family and type, so family F with type T gives "F - T". The
            // saved tag is later matched against these names by substring.
            _tagItems = new List<TagItem>();
            foreach (var tipo in tipos)
            {
                _tagItems.Add(new TagItem
                {
                    Name = $"{tipo.FamilyName} - {tipo.Name}",
                    Id = tipo.Id,
                });
            }
        }

        /// <summary>
        /// Tries the named file first, then config_default.json, then a new LightingSettings. A
        /// missing file, unreadable JSON or a JSON null each moves on to the next step.
        /// </summary>
        private void CarregarConfiguracao(string nomeArquivo)
        {
            // Tenta carregar o arquivo passado como parâmetro
            string caminhoCompleto = Path.Combine(_diretorioDll, nomeArquivo);
            LightingSettings novaConfig = null;

            if (File.Exists(caminhoCompleto))
            {
                try
                {
                    string json = File.ReadAllText(caminhoCompleto);
                    novaConfig = JsonSerializer.Deserialize<LightingSettings>(
                        json,
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                    );
                }
                catch (Exception ex)
                {
                    Logger.Info($"Erro ao ler o arquivo {caminhoCompleto}. Usando padrão.\n" + ex.Message);
                    novaConfig = null;
                }
            }

            // Se não encontrou o arquivo específico, tenta o config_default.json
            if (novaConfig == null && nomeArquivo != _nomeArquivoPadrao)
            {
                string caminhoPadrao = Path.Combine(_diretorioDll, _nomeArquivoPadrao);
                if (File.Exists(caminhoPadrao))
                {
                    try
                    {
                        string jsonPadrao = File.ReadAllText(caminhoPadrao);
                        novaConfig = JsonSerializer.Deserialize<LightingSettings>(
                            jsonPadrao,
                            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                        );
                        if (novaConfig != null)
                        {
                            novaConfig.descricao = "Configuração Padrão (Carregada)";
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Info($"Erro ao ler o arquivo {_nomeArquivoPadrao}. Criando novo config.\n" + ex.Message);
                        novaConfig = null;
                    }
                }
            }

            if (novaConfig == null)
            {
                novaConfig = new LightingSettings();
                // Labels the new object by the file that was requested: "Novo Config" for
                // config_tomadas.json, otherwise "Fallback Inicial".
                novaConfig.descricao = nomeArquivo == _nomeArquivoConfig ? "Novo Config" : "Fallback Inicial";
            }

            // Garante que propriedades aninhadas existam
            if (novaConfig.offsets == null) novaConfig.offsets = new EdgeOffsets();
            if (novaConfig.offsets.cima == null) novaConfig.offsets.cima = new OffsetPoint();
            if (novaConfig.offsets.baixo == null) novaConfig.offsets.baixo = new OffsetPoint();
            if (novaConfig.offsets.esquerda == null) novaConfig.offsets.esquerda = new OffsetPoint();
            if (novaConfig.offsets.direita == null) novaConfig.offsets.direita = new OffsetPoint();
            if (novaConfig.incrementos == null) novaConfig.incrementos = new IncrementSettings();
            if (novaConfig.ajustes_4x4 == null) novaConfig.ajustes_4x4 = new GridAdjustments();

            _configAtual = novaConfig; // Atualiza a configuração ativa

            // Busca o TagGeral na lista com base no nome salvo ou padrão
            _tagGeralId = _tagItems.FirstOrDefault(t => _configAtual.ultima_tag_geral != null && t.Name.Contains(_configAtual.ultima_tag_geral))?.Id;
        }

        internal class TagItem
        {
            public string Name { get; set; }
            public ElementId Id { get; set; }
        }

        private void btnConfigurar_Click(object sender, RoutedEventArgs e)
        {
            // The dialog receives the live config object. On OK, this window takes the config and
            // tag id the dialog returns, then tries to save; on Cancel, both stay as they were.
            var configWin = new TagConfigWindow(_configAtual, _tagItems);
            configWin.Owner = this;

            if (configWin.ShowDialog() == true)
            {
                _configAtual = configWin.Config;
                _tagGeralId = configWin.TagGeralId;
                if (SalvarConfiguracaoAtual()) UpdateStatus("Configuração Atualizada", "Info");
                else UpdateStatus("Configuração aplicada, mas não foi salva no arquivo.", "Warning");
            }
        }

        private bool SalvarConfiguracaoAtual()
        {
            try
            {
                string nomeArquivo = _perfilConfig == "padrao" ? _nomeArquivoConfig : "config_tomadas_" + _perfilConfig + ".json";
                string caminho = Path.Combine(_diretorioDll, nomeArquivo);

                // Written with the default property names, which the case-insensitive read in
                // CarregarConfiguracao accepts.
                string json = JsonSerializer.Serialize(_configAtual, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                // Writes next to the add-in DLL; a failure, such as a read-only install folder, is
                // logged and reported, and the in-memory config still applies for this session.
                File.WriteAllText(caminho, json);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Info("Erro ao salvar config: " + ex.Message);
                return false;
            }
        }
        
        private void UpdateStatus(string message, string type)
        {
            // Garante que a atualização da UI ocorra na thread correta, caso o evento
            // externo seja levantado de uma thread de background.
            this.Dispatcher.Invoke(() =>
            {
                StatusText.Text = message;

                // Define a cor com base no tipo de log.
                StatusText.Foreground = type switch
                {
                    "Warning" => System.Windows.Media.Brushes.DarkOrange,
                    "Error" => System.Windows.Media.Brushes.Red,
                    _ => System.Windows.Media.Brushes.Gray,
                };

                // Se a execução foi bem-sucedida ou com erro, reativa o botão de execução.
                if (message.StartsWith("Concluído") || message.StartsWith("Erro"))
                {
                    ApplyButton.IsEnabled = true;
                }
            });
        }
        /// <summary>
        /// The handler reads ConfigAtual, TagGeralId and Mode when the event runs, so they must be
        /// assigned before Raise.
        /// </summary>
        private void CommandExecutar_Click(object sender, RoutedEventArgs e)
        {
            if (_tagGeralId == null)
            {
                UpdateStatus("Selecione uma tag na configuração", "Warning");
                return;
            }
            // Apply stays disabled until a status message starting with "Concluído" or "Erro"
            // arrives.
            ApplyButton.IsEnabled = false;
            UpdateStatus("Executando...", "Info");

            _revitHandler.ConfigAtual = _configAtual;
            _revitHandler.TagGeralId = _tagGeralId;
            // Any state other than the "Apenas novas" radio being checked replaces existing tags.
            _revitHandler.Mode = SelectedModeRadio.IsChecked == true ? "apenas_novas" : "substituir";

            // Raise returns at once; the tagging runs later, when Revit serves the event.
            _revitEvent.Raise();
        }
    }
}
