/*
 * A four-step wizard for exporting sheets: it loads the document's sheets once into _allSheets,
 * lets the user filter and tick them, and builds a file-name template from clickable parameter
 * chips with a live preview. The user then picks formats and an output folder, and the export is
 * handed to a handler that runs through a Revit ExternalEvent. Selection lives on the SheetItem
 * objects themselves, so _filteredSheets only narrows what the list shows. Counts, chips, previews
 * and the execution list all read IsSelected from _allSheets. On step 4 the Next button's text
 * decides whether a click starts the export or closes the window.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using ElviRel.Utils;

namespace ElviRel.Comandos.Geral.ExportarEmLote
{
    /// <summary>
    /// Janela WPF do Exportar em Lote. Quatro etapas sequenciais com navegacao:
    /// (1) selecao de folhas com busca; (2) nomeacao por template com parametros
    /// inseriveis e preview ao vivo; (3) selecao do(s) formato(s) e pasta de saida com
    /// seus parametros; (4) execucao com log.
    /// A exportacao ocorre via ExportarEmLoteHandler + ExternalEvent, de modo que a janela
    /// fica aberta e o log e atualizado ao final da exportacao.
    /// </summary>
    public partial class SheetExportWindow : Window
    {
        /// <summary>
        /// The document is read only while loading sheets and DWG setups; the handler and its event
        /// are created together in the constructor and reused for every export.
        /// </summary>
        private readonly Document _doc;
        private readonly ExportarEmLoteHandler _handler;
        private readonly ExternalEvent _externalEvent;

        /// <summary>
        /// The source of truth for selection; _filteredSheets holds the same SheetItem instances,
        /// so ticking a row in a filtered view marks it here too.
        /// </summary>
        private List<SheetItem> _allSheets = new List<SheetItem>();
        private List<SheetItem> _filteredSheets = new List<SheetItem>();

        // Indica em qual etapa o wizard esta: 1=Selecao, 2=Nome, 3=Formato, 4=Execucao.
        private int _currentStep = 1;

        public SheetExportWindow(Document doc)
        {
            InitializeComponent();
            _doc = doc;
            _handler = new ExportarEmLoteHandler();
            // Dispatcher.Invoke runs OnExportCompleted on the window's dispatcher thread, so its
            // control updates come from the thread that owns them, whatever thread calls
            // OnCompleted.
            _handler.OnCompleted = () => Dispatcher.Invoke(OnExportCompleted);
            // The ExternalEvent lets the handler run later inside a Revit API context while this
            // modeless window stays open.
            _externalEvent = ExternalEvent.Create(_handler);

            LoadSheets();
            LoadDwgSetups();
        }

        private void LoadSheets()
        {
            try
            {
                // Sheets with a null number are dropped and the rest are sorted as strings, so
                // "A10" comes before "A2".
                _allSheets = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ViewSheet))
                    .Cast<ViewSheet>()
                    .Where(s => s.SheetNumber != null)
                    .OrderBy(s => s.SheetNumber)
                    .Select(s => new SheetItem
                    {
                        Id = s.Id.ToString(),
                        SheetNumber = s.SheetNumber,
                        Name = s.Name,
                        IsSelected = false,
                        Parameters = GetSheetParameters(s)
                    })
                    .ToList();

                // This is a copy, so later searches replace _filteredSheets without reordering or
                // shrinking _allSheets.
                _filteredSheets = new List<SheetItem>(_allSheets);
                sheetList.ItemsSource = _filteredSheets;
                UpdateSelectionCount();
            }
            catch (System.Exception ex)
            {
                // If collection fails, _allSheets keeps its initial empty list and the list
                // control gets no items source.
                Logger.Error(Module.FluxoColorirTags.FalhaAoCarregarPlanilha, ex);
            }
        }

        /// <summary>
        /// Collects only editable string parameters with a non-blank value, keyed by definition
        /// name; these keys become the custom chips in step 2. A repeated name keeps the last
        /// value, because the indexer overwrites where Add would throw.
        /// </summary>
        private Dictionary<string, string> GetSheetParameters(ViewSheet sheet)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            foreach (Parameter p in sheet.Parameters)
            {
                if (p.Definition != null && !p.IsReadOnly && p.StorageType == StorageType.String)
                {
                    string val = p.AsString();
                    if (!string.IsNullOrWhiteSpace(val))
                    {
                        dict[p.Definition.Name] = val;
                    }
                }
            }
            return dict;
        }

        private void LoadDwgSetups()
        {
            IList<string> setups = BaseExportOptions.GetPredefinedSetupNames(_doc);
            dwgSetupCombo.Items.Clear();
            // The default entry always sits at index 0, and BuildCurrentExportConfig depends on
            // that position to mean no named setup.
            dwgSetupCombo.Items.Add(Module.Concessionaria.ExportarEmLoteConfiguracaoPadrao);
            foreach (string s in setups)
            {
                dwgSetupCombo.Items.Add(s);
            }
            dwgSetupCombo.SelectedIndex = 0;

            // With no predefined setups only the default entry remains, and the tooltip explains
            // why.
            if (setups.Count == 0)
            {
                dwgSetupCombo.ToolTip = Module.Concessionaria.ExportarEmLoteNenhumaConfiguracaoEncontrada;
            }
        }

        // ----- Etapa 1: Filtros e Selecao em Massa -----

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Lowercasing both the query and the fields makes the match case-insensitive; for
            // example, "a1" matches number "A101". A query of only whitespace shows every sheet,
            // but the query is not trimmed otherwise.
            string q = searchBox.Text.ToLowerInvariant();
            _filteredSheets = string.IsNullOrWhiteSpace(q)
                ? new List<SheetItem>(_allSheets)
                : _allSheets.Where(s =>
                    (s.SheetNumber != null && s.SheetNumber.ToLowerInvariant().Contains(q)) ||
                    (s.Name != null && s.Name.ToLowerInvariant().Contains(q))).ToList();

            sheetList.ItemsSource = _filteredSheets;
        }

        /// <summary>
        /// Marks only the visible rows, so the user can search, select all, then search again to
        /// add more.
        /// </summary>
        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Aplica na lista visivel (filtrada), para que a busca permita selecao granular.
            foreach (var s in _filteredSheets)
            {
                s.IsSelected = true;
            }
            // Redraws the rows so their checkboxes show the flags changed in code.
            sheetList.Items.Refresh();
            UpdateSelectionCount();
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            // Unlike select-all, this clears every sheet, including those hidden by the current
            // search.
            foreach (var s in _allSheets)
            {
                s.IsSelected = false;
            }
            sheetList.Items.Refresh();
            UpdateSelectionCount();
        }

        private void SheetCheckbox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            UpdateSelectionCount();
        }

        private void UpdateSelectionCount()
        {
            // Counts over all sheets rather than the filtered view, so the label shows
            // selected-of-total whatever the search is.
            int count = _allSheets.Count(s => s.IsSelected);
            countLabel.Text = $"{count} {Module.Concessionaria.ExportarEmLoteDeTotal} {_allSheets.Count}";
        }

        // ----- Etapa 2: Parâmetros e Preview ao Vivo -----

        private void UpdateParameterChips()
        {
            // Chips are rebuilt from scratch: the two fixed placeholders first, then the union of
            // parameter names across the selected sheets, deduplicated and sorted. For example,
            // sheets with {Disciplina} and {Disciplina, Revisao} give two extra chips.
            insertTokenPanel.Children.Clear();

            AddParameterChip(Module.Concessionaria.ExportarEmLoteVariavelNumero);
            AddParameterChip(Module.Concessionaria.ExportarEmLoteVariavelTitulo);

            var selected = _allSheets.Where(s => s.IsSelected).ToList();
            var customKeys = selected.SelectMany(s => s.Parameters.Keys).Distinct().OrderBy(k => k).ToList();

            foreach (string key in customKeys)
            {
                AddParameterChip(Module.Concessionaria.ExportarEmLoteVariavelAbreChave + key + Module.Concessionaria.ExportarEmLoteVariavelFechaChave);
            }
        }

        private void AddParameterChip(string paramStr)
        {
            Button chip = new Button
            {
                Content = paramStr,
                Margin = new Thickness(0, 0, 6, 4),
                Padding = new Thickness(6, 2, 6, 2),
                FontSize = 11,
                Cursor = Cursors.Hand
            };

            chip.Click += (s, e) =>
            {
                // The caret is read before Text is replaced, because setting Text moves it. With
                // text "AB", caret 1 and chip "X", the result is "AXB" and the caret goes to 2, so
                // the next chip lands after it. Selected text is not replaced.
                int start = namingTemplateBox.SelectionStart;
                namingTemplateBox.Text = namingTemplateBox.Text.Insert(start, paramStr);
                namingTemplateBox.SelectionStart = start + paramStr.Length;
                namingTemplateBox.Focus();
            };

            insertTokenPanel.Children.Add(chip);
        }

        private void TemplateBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // Returns while previewGrid is still null, which covers TextChanged events raised
            // before every named control exists.
            if (previewGrid == null) return;

            var selected = _allSheets.Where(s => s.IsSelected).ToList();
            // The grid binds to these anonymous properties by name; Nome is what FileNameBuilder
            // produces from the current template for each selected sheet.
            var previewList = selected.Select(s => new
            {
                Numero = s.SheetNumber,
                Titulo = s.Name,
                Nome = FileNameBuilder.BuildFileName(namingTemplateBox.Text, s)
            }).ToList();

            previewGrid.ItemsSource = previewList;
        }

        // ----- Etapa 3: Configurações do DWG, PDF e Saída -----

        private void DwgCheck_Changed(object sender, RoutedEventArgs e)
        {
            // Same null guard as the preview, for change events raised during initialization.
            if (dwgSetupGrid == null) return;
            // An indeterminate checkbox (null) counts as unchecked here and in
            // BuildCurrentExportConfig.
            dwgSetupGrid.IsEnabled = exportDwgCheck.IsChecked ?? false;
            UpdateFormatSummary();
        }

        private void FormatCheck_Changed(object sender, RoutedEventArgs e)
        {
            UpdateFormatSummary();
        }

        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dialog = new OpenFolderDialog
            {
                Title = Module.Concessionaria.ExportarEmLoteTituloSeletorPasta
            };

            if (dialog.ShowDialog() == true)
            {
                outputFolderBox.Text = dialog.FolderName;
            }
            // The summary is refreshed even when the folder dialog is cancelled and the folder is
            // unchanged.
            UpdateFormatSummary();
        }

        // ----- Etapa 4: Exportacao e Callback Assincrono -----

        private void StartExport()
        {
            outputList.Items.Clear();
            statusLabel.Text = Module.Concessionaria.ExportarEmLoteExportandoEmLote;
            progressBar.IsIndeterminate = true;
            nextButton.IsEnabled = false;
            backButton.IsEnabled = false;
            openFolderButton.Visibility = Visibility.Collapsed;

            // The handler receives the full sheet list with each item's IsSelected flag, plus
            // options read from the controls at this moment.
            _handler.SheetsToExport = _allSheets;
            _handler.Config = BuildCurrentExportConfig();

            // Raise only queues the request, so StartExport returns at once; the buttons stay
            // disabled until OnExportCompleted re-enables them.
            _externalEvent.Raise();
        }

        private ExportOptions BuildCurrentExportConfig()
        {
            // Index 0 is the default entry and becomes null; any other index passes the setup name
            // through.
            string selectedSetup = dwgSetupCombo.SelectedIndex > 0 ? dwgSetupCombo.SelectedItem?.ToString() : null;

            return new ExportOptions
            {
                NamingTemplate = namingTemplateBox.Text,
                OutputFolder = outputFolderBox.Text,
                ExportDwg = exportDwgCheck.IsChecked ?? false,
                DwgSetupName = selectedSetup,
                ExportPdf = exportPdfCheck.IsChecked ?? false,
                SeparateIntoFolders = separateFoldersCheck.IsChecked ?? false
            };
        }

        private void OnExportCompleted()
        {
            progressBar.IsIndeterminate = false;
            progressBar.Value = 100;
            backButton.IsEnabled = true;

            // With 5 results and 1 failure, successCount is 4 and errorCount is 1, so the status
            // turns OrangeRed; it turns green only when nothing failed.
            var results = _handler.Results;
            int successCount = results.Count(r => r.Success);
            int errorCount = results.Count - successCount;

            outputList.Items.Clear();
            foreach (var r in results)
            {
                string status = r.Success ? Module.Concessionaria.ExportarEmLoteSucessoMarcador : Module.Concessionaria.ExportarEmLoteFalhaMarcador;
                string prefix = $"[{status}]";
                string msg = r.Success
                    ? $"{prefix} {Module.Concessionaria.ExportarEmLoteAbreColchete}{r.Format}{Module.Concessionaria.ExportarEmLoteFechaColchetes}{r.FileName}"
                    : $"{prefix} {Module.Concessionaria.ExportarEmLoteAbreColchete}{r.Format}{Module.Concessionaria.ExportarEmLoteFechaColchetes}{r.FileName}{Module.Concessionaria.ExportarEmLoteSeparadorErro}{r.ErrorMessage}";
                outputList.Items.Add(msg);
            }

            statusLabel.Text = $"{successCount}{Module.Concessionaria.ExportarEmLoteResumoDeTotal}{results.Count}{Module.Concessionaria.ExportarEmLoteResumoExportados}";
            statusLabel.Foreground = errorCount == 0 ? new SolidColorBrush(Colors.Green) : new SolidColorBrush(Colors.OrangeRed);

            // Setting this text is what makes the next click in BtnNext_Click close the window
            // instead of exporting again.
            nextButton.Content = Module.Concessionaria.ExportarEmLoteConcluir;
            nextButton.IsEnabled = true;
            openFolderButton.Visibility = Visibility.Visible;
        }

        private void OpenExportedFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(outputFolderBox.Text))
                {
                    // Opens the folder in Windows Explorer; a failure is only logged, with no
                    // message to the user.
                    Process.Start("explorer.exe", new[] { outputFolderBox.Text });
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error(Module.FluxoColorirTags.FalhaAoAbrirPastaExportada, ex);
            }
        }

        // ----- Sistema de Navegação do Wizard -----

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing on step 1.
            if (_currentStep > 1)
            {
                SetCurrentStep(_currentStep - 1);
            }
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_currentStep == 4)
            {
                // The decision rests on the button text: PrepareExecutionStep sets the start text
                // and OnExportCompleted sets the finish text.
                if (nextButton.Content.ToString() == Module.Concessionaria.ExportarEmLoteConcluir)
                {
                    Close();
                }
                else
                {
                    StartExport();
                }
                return;
            }

            // A null result from validation keeps the wizard on the current step.
            if (ValidateCurrentStep() == null)
            {
                return;
            }

            SetCurrentStep(_currentStep + 1);
        }

        /// <summary>
        /// Lista na etapa de execucao os arquivos que serao gerados para as folhas selecionadas.
        /// </summary>
        private void PrepareExecutionStep()
        {
            // Lists one line per chosen format for each selected sheet; for example, 3 sheets with
            // both DWG and PDF give 6 lines, and that count appears in the status.
            outputList.Items.Clear();

            var selected = _allSheets.Where(s => s.IsSelected).ToList();
            ExportOptions options = BuildCurrentExportConfig();

            foreach (SheetItem sheet in selected)
            {
                string fileName = FileNameBuilder.BuildFileName(options.NamingTemplate, sheet);
                if (options.ExportDwg)
                {
                    outputList.Items.Add(Module.Concessionaria.ExportarEmLotePreviaDwgInicio + fileName + Module.Concessionaria.ExportarEmLotePreviaDwgFim);
                }
                if (options.ExportPdf)
                {
                    outputList.Items.Add(Module.Concessionaria.ExportarEmLotePreviaPdfInicio + fileName + Module.Concessionaria.ExportarEmLotePreviaPdfFim);
                }
            }

            statusLabel.Text = Module.Concessionaria.ExportarEmLoteArquivosPrevistosInicio + outputList.Items.Count + Module.Concessionaria.ExportarEmLoteArquivosPrevistosFim;
            statusLabel.Foreground = new SolidColorBrush(Colors.DimGray);
            progressBar.Value = 0;
            nextButton.Content = Module.Concessionaria.ExportarEmLoteIniciarExportacao;
        }

        private void UpdateVisualSteps()
        {
            // FindResource throws if either style key cannot be found in the window's resource
            // lookup.
            var activeStyle = FindResource("StepActive") as Style;
            var inactiveStyle = FindResource("StepInactive") as Style;

            step1Label.Style = _currentStep == 1 ? activeStyle : inactiveStyle;
            step2Label.Style = _currentStep == 2 ? activeStyle : inactiveStyle;
            step3Label.Style = _currentStep == 3 ? activeStyle : inactiveStyle;
            step4Label.Style = _currentStep == 4 ? activeStyle : inactiveStyle;
        }
    }
}
