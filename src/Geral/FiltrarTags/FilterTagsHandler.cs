/*
 * Filters the tags of the active view and selects the matches, running inside Revit's API context
 * when the window raises its external event. The window sets CategoriaEscolhida, TextoBusca and
 * Regra before raising it. Execute then calls TagsQueAtendem, replaces the current selection with
 * the result, and reports progress and the match count in the window's status text through its
 * Dispatcher. Any exception is logged and shown both in the status text and in a Revit dialog.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ElviRel.Comandos.Geral.FiltrarTags
{
    public class FilterTagsHandler : IExternalEventHandler
    {
        /// <summary>
        /// Optional back reference. When it is null the filter still runs, and only the status
        /// messages are skipped.
        /// </summary>
        public FilterTagsWindow JanelaPrincipal { get; set; }
        public string CategoriaEscolhida { get; set; }
        public string TextoBusca { get; set; }
        /// <summary>
        /// Must equal one of the rule labels in the switch in TagsQueAtendem. Any other value,
        /// including null, selects nothing.
        /// </summary>
        public string Regra { get; set; }

        public void Execute(UIApplication uiapp)
        {
            try
            {
                UIDocument uidoc = uiapp.ActiveUIDocument;
                Document doc = uidoc.Document;

                if (JanelaPrincipal != null)
                {
                    // Dispatcher.Invoke runs the update on the window's UI thread and waits for
                    // it, so the text is set before filtering starts.
                    JanelaPrincipal.Dispatcher.Invoke(() => {
                        JanelaPrincipal.statusText.Text = "Processando filtro...";
                        JanelaPrincipal.statusText.Foreground = Brushes.Gray;
                    });
                }

                var elementosParaSelecionar = TagsQueAtendem(doc);

                if (elementosParaSelecionar.Count > 0)
                {
                    // SetElementIds replaces the selection rather than adding to it. No
                    // transaction is opened here.
                    uidoc.Selection.SetElementIds(elementosParaSelecionar);
                    uidoc.RefreshActiveView();

                    if (JanelaPrincipal != null)
                    {
                        JanelaPrincipal.Dispatcher.Invoke(() => {
                            JanelaPrincipal.statusText.Text = $"A destacar {elementosParaSelecionar.Count} elementos na planta!";
                            JanelaPrincipal.statusText.Foreground = Brushes.Green;
                        });
                    }
                }
                else
                {
                    // Clearing the selection keeps tags from an earlier filter from staying
                    // selected when nothing matches.
                    uidoc.Selection.SetElementIds(new List<ElementId>());
                    
                    if (JanelaPrincipal != null)
                    {
                        JanelaPrincipal.Dispatcher.Invoke(() => {
                            JanelaPrincipal.statusText.Text = "Nenhuma etiqueta encontrada com esse filtro!";
                            JanelaPrincipal.statusText.Foreground = Brushes.Red;
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Falha no filtro de tags", ex);
                
                if (JanelaPrincipal != null)
                {
                    JanelaPrincipal.Dispatcher.Invoke(() => {
                        JanelaPrincipal.statusText.Text = "Erro interno: " + ex.Message;
                        JanelaPrincipal.statusText.Foreground = Brushes.Red;
                    });
                }
                
                // The dialog appears in addition to the status text, so the error is visible even
                // when JanelaPrincipal is null.
                TaskDialog.Show("Erro", "Ocorreu um erro: " + ex.Message);
            }
        }

        /// <summary>
        /// The tags of the active view whose category and text meet the category, search text and
        /// rule set on the handler.
        /// </summary>
        internal List<ElementId> TagsQueAtendem(Document doc)
        {
            // Only IndependentTag elements in the view that is active when this runs are
            // considered. That view may differ from the one the window's category list was loaded
            // from.
            var coletorTags = new FilteredElementCollector(doc, doc.ActiveView.Id)
                                      .OfClass(typeof(IndependentTag))
                                      .Cast<IndependentTag>()
                                      .ToList();

            var elementosParaSelecionar = new List<ElementId>();

            // The search text is parsed once. The result is null for blank or non-numeric text,
            // which makes Maior que and Menor que select nothing and makes Igual a compare as
            // text.
            var numeroConvertido = ConverterParaDouble(TextoBusca);
            // Both sides are lowercased, so comparisons ignore case. A null search becomes empty,
            // and then Contém, Inicia com and Termina com match every tag while Não Contém matches
            // none.
            string termoLower = TextoBusca?.ToLower() ?? "";

            foreach (IndependentTag tag in coletorTags)
            {
                // An empty category or the window's Todas as Categorias label accepts every tag.
                // Otherwise the category name must match exactly, and tags with no category are
                // skipped.
                bool categoriaCorresponde = string.IsNullOrEmpty(CategoriaEscolhida) ||
                                            CategoriaEscolhida == "Todas as Categorias" ||
                                            (tag.Category != null && tag.Category.Name == CategoriaEscolhida);

                if (!categoriaCorresponde) continue;

                string textoTag = tag.TagText ?? "";
                string textoTagLower = textoTag.ToLower();

                var numeroTag = ConverterParaDouble(textoTag);

                bool bateu = false;

                switch (Regra)
                {
                    case "Contém":
                        bateu = textoTagLower.Contains(termoLower);
                        break;
                    case "Não Contém":
                        bateu = !textoTagLower.Contains(termoLower);
                        break;
                    case "Igual a":
                        // Compares as numbers when both sides parse. For example, tag 2,50 and
                        // search 2.5 both give 2.5 and match. Otherwise it falls back to
                        // case-insensitive text equality.
                        bateu = (numeroTag.HasValue && numeroConvertido.HasValue) ? (numeroTag.Value == numeroConvertido.Value) : (textoTagLower == termoLower);
                        break;
                    case "Inicia com":
                        bateu = textoTagLower.StartsWith(termoLower);
                        break;
                    case "Termina com":
                        bateu = textoTagLower.EndsWith(termoLower);
                        break;
                    case "Maior que":
                        // Maior que and Menor que stay false unless both sides parse, so a tag
                        // reading ABC never matches either rule.
                        if (numeroTag.HasValue && numeroConvertido.HasValue) bateu = (numeroTag.Value > numeroConvertido.Value);
                        break;
                    case "Menor que":
                        if (numeroTag.HasValue && numeroConvertido.HasValue) bateu = (numeroTag.Value < numeroConvertido.Value);
                        break;
                }

                if (bateu)
                {
                    elementosParaSelecionar.Add(tag.Id);
                }
            }

            return elementosParaSelecionar;
        }

        public string GetName() => "Evento Filtrar Tags Avançado";

        /// <summary>
        /// Commas are read as decimal points and parsing uses the invariant culture, so 3,5 and 3.5
        /// both give 3.5 whatever the system locale.
        /// </summary>
        private double? ConverterParaDouble(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return null;
            
            if (double.TryParse(texto.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double resultado))
            {
                return resultado;
            }
            return null;
        }
    }
}
