/*
 * Modeless window that collects the tag filter settings and hands them to FilterTagsHandler
 * through an external event. The constructor links the handler back to this window and fills the
 * category list once from the active view's tags. Each click copies the search text, category and
 * rule onto the handler and raises the event. Revit later calls the handler's Execute in API
 * context, and Execute writes the outcome to statusText.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElviRel.Comandos.Geral.FiltrarTags
{
    public partial class FilterTagsWindow : Window
    {
        private FilterTagsHandler handler;
        private ExternalEvent externalEvent;

        public FilterTagsWindow(Document doc)
        {
            InitializeComponent();
            
            handler = new FilterTagsHandler();
            handler.JanelaPrincipal = this;
            // ExternalEvent.Create must be called in a Revit API context. That holds here because
            // the window is constructed from the command's Execute.
            externalEvent = ExternalEvent.Create(handler);
            
            CarregarCategorias(doc);
        }

        private void CarregarCategorias(Document doc)
        {
            var todasAsTags = new FilteredElementCollector(doc, doc.ActiveView.Id)
                                  .OfClass(typeof(IndependentTag))
                                  .Cast<IndependentTag>();

            // The SortedSet drops duplicate category names and keeps them in alphabetical order.
            var categoriasSet = new SortedSet<string>();
            
            foreach (var tag in todasAsTags)
            {
                if (tag.Category != null)
                {
                    categoriasSet.Add(tag.Category.Name);
                }
            }

            // Cria a lista final com a opção "Todas" no topo
            var listaCategorias = new List<string> { "Todas as Categorias" };
            listaCategorias.AddRange(categoriasSet);

            categoryBox.ItemsSource = listaCategorias;
            categoryBox.SelectedIndex = 0; // Deixa "Todas" selecionado por padrão
        }

        private void BtnFiltrar_Click(object sender, RoutedEventArgs e)
        {
            statusText.Text = "Aguardando o Revit...";
            statusText.Foreground = Brushes.Gray;

            handler.TextoBusca = searchTextBox.Text;
            // The items are plain strings, so SelectedValue is the category name itself. It is
            // null when nothing is selected, which the handler treats as all categories.
            handler.CategoriaEscolhida = categoryBox.SelectedValue as string;
            
            // Pega a regra que o usuário escolheu na caixinha de seleção
            var regraSelecionada = ruleBox.SelectedItem as ComboBoxItem;
            // Falls back to Contém when no rule item is selected.
            handler.Regra = regraSelecionada != null ? regraSelecionada.Content.ToString() : "Contém";
            
            // Raise only queues the request. The handler reads its properties when Revit runs it,
            // so a second click before then overwrites the first settings.
            externalEvent.Raise();
        }
    }
}
