/*
 * Carries out, inside Revit's API context, the requests that the numbering window queues through
 * an ExternalEvent. The window sets AcaoAtual and the matching inputs, and Raise then leads Revit
 * to call Execute. Execute dispatches to automatic numbering, a manual edit of one element, or
 * selecting and showing one element. Automatic numbering sorts lighting devices by level and name,
 * and writes Prefixo plus a letter code (A, B, …, Z, AA, …) to one text parameter inside a single
 * transaction. After writing, the handler calls the window back so it reloads its grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.NumerarInterruptores
{
    // Classe para enviar comandos para o Revit
    public partial class NumberingEventHandler : IExternalEventHandler
    {
        /// <summary>
        /// Back reference set by the window; the null-conditional calls below let the handler run
        /// without one.
        /// </summary>
        public NumberingWindow JanelaPrincipal { get; set; }

        public enum NumberingAction { NumerarAutomatico, AplicarManual, Zoom }
        public NumberingAction AcaoAtual { get; set; }

        /// <summary>
        /// The window overwrites this on every numbering click; true limits collection to the
        /// active view.
        /// </summary>
        public bool ApenasVistaAtual { get; set; } = true;
        public string Prefixo { get; set; }
        public ElementId IdParaZoom { get; set; }
        public ElementId IdParaEditar { get; set; }
        public string ValorManual { get; set; }

        public void Execute(UIApplication uiapp)
        {
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;

            try
            {
                // Each run performs only the action chosen last. Input properties left over from
                // earlier clicks are not read by the other branches.
                switch (AcaoAtual)
                {
                    case NumberingAction.NumerarAutomatico:
                        ExecutarNumeracao(doc, uidoc.ActiveView);
                        break;

                    case NumberingAction.AplicarManual:
                        ExecutarEdicaoManual(doc);
                        break;

                    case NumberingAction.Zoom:
                        if (IdParaZoom != null)
                        {
                            uidoc.Selection.SetElementIds(new List<ElementId> { IdParaZoom });
                            // The element is selected first, then ShowElements brings it into
                            // view.
                            uidoc.ShowElements(IdParaZoom);
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Errors from any branch are logged and shown here. A started transaction that was
                // not committed is rolled back when its using block disposes it.
                Logger.Error(StringCipher.DecryptString(Module.Blob03.Data03, Module.KeyBlob.Key, Module.IvBlob.Iv), ex);
                TaskDialog.Show(StringCipher.DecryptString(Module.Blob04.Data04, Module.KeyBlob.Key, Module.IvBlob.Iv), StringCipher.DecryptString(Module.Blob05.Data05, Module.KeyBlob.Key, Module.IvBlob.Iv) + ex.Message);
            }
        }

        private void ExecutarNumeracao(Document doc, View viewAtiva)
        {
            // Numbering commits before the refresh, so the grid reads the new values.
            int contador = NumerarDispositivos(doc, viewAtiva);

            // Chama o método público de atualização
            JanelaPrincipal?.RefreshSwitchList(doc);

            string escopo = ApenasVistaAtual ? StringCipher.DecryptString(Module.Blob09.Data09, Module.KeyBlob.Key, Module.IvBlob.Iv) : StringCipher.DecryptString(Module.Blob08.Data08, Module.KeyBlob.Key, Module.IvBlob.Iv);
            // The summary box is shown through the WPF dispatcher; when no WPF Application is
            // current, the ?. skips it.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                System.Windows.MessageBox.Show($"{StringCipher.DecryptString(Module.SummaryText1.Bytes, Module.KeyBlob.Key, Module.IvBlob.Iv)}{contador}{StringCipher.DecryptString(Module.SummaryText2.Bytes, Module.KeyBlob.Key, Module.IvBlob.Iv)}{escopo}{StringCipher.DecryptString(Module.SummaryText3.Bytes, Module.KeyBlob.Key, Module.IvBlob.Iv)}", StringCipher.DecryptString(Module.SummaryText4.Bytes, Module.KeyBlob.Key, Module.IvBlob.Iv), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            });
        }

        // The numbering itself names no WPF type (the refresh and the summary box above do), so
        // it runs apart from them; returns how many devices got a value.
        private int NumerarDispositivos(Document doc, View viewAtiva)
        {
            FilteredElementCollector coletor;

            // A view-scoped collector returns only the elements visible in the active view.
            if (ApenasVistaAtual)
                coletor = new FilteredElementCollector(doc, viewAtiva.Id);
            else
                coletor = new FilteredElementCollector(doc);

            var todosInterruptores = coletor.OfCategory(BuiltInCategory.OST_LightingDevices).WhereElementIsNotElementType().ToElements();

            int contador = 0;
            using (Transaction t = new Transaction(doc, StringCipher.DecryptString(Module.Blob06.Data06, Module.KeyBlob.Key, Module.IvBlob.Iv)))
            {
                t.Start();
                // Sorting by level id value and then by name fixes which device gets which letter,
                // so rerunning on unchanged devices gives the same codes.
                var lista = todosInterruptores.OrderBy(x => ElementIdConverter.GetIdValue(x.LevelId)).ThenBy(x => x.Name, new ElementNameComparer());

                foreach (Element interruptor in lista)
                {
                    // Only elements with an origin type get letters; RefreshSwitchList lists every
                    // device, so the others can be numbered by hand.
                    if (GetTipoOrigem(interruptor) != null)
                    {
                        // contador is the index of the next letter and rises only after a
                        // successful Set, so a skipped device uses up no letter. With three
                        // devices where the second has a read-only parameter, the first gets A and
                        // the third gets B.
                        string sufixo = ConverterIndice(contador);
                        string novoValor = Prefixo + sufixo;

                        Parameter p = interruptor.LookupParameter(StringCipher.DecryptString(Module.Blob07.Data07, Module.KeyBlob.Key, Module.IvBlob.Iv));
                        if (p != null && !p.IsReadOnly)
                        {
                            p.Set(novoValor);
                            contador++;
                        }
                    }
                }
                t.Commit();
            }
            return contador;
        }

        private void ExecutarEdicaoManual(Document doc)
        {
            // Without a target id, nothing is written and the grid is not refreshed.
            if (IdParaEditar == null) return;

            using (Transaction t = new Transaction(doc, StringCipher.DecryptString(Module.Blob10.Data10, Module.KeyBlob.Key, Module.IvBlob.Iv)))
            {
                t.Start();
                Element el = doc.GetElement(IdParaEditar);
                // An id whose element no longer exists leaves the transaction empty; it still
                // commits and the list is still refreshed.
                if (el != null)
                {
                    Parameter p = el.LookupParameter(StringCipher.DecryptString(Module.Blob11.Data11, Module.KeyBlob.Key, Module.IvBlob.Iv));
                    if (p != null && !p.IsReadOnly)
                        p.Set(ValorManual);
                }
                t.Commit();
            }

            // Chama o método público de atualização
            JanelaPrincipal?.RefreshSwitchList(doc);
        }

        /// <summary>
        /// Turns a zero-based index into a letter code, prepended to the starting string from
        /// Blob13. Each pass takes the last letter from index % 26, then index / 26 - 1 moves on to
        /// the next letter, so the codes run without a zero digit.
        /// </summary>
        private string ConverterIndice(int index)
        {
            string result = StringCipher.DecryptString(Module.Blob13.Data13, Module.KeyBlob.Key, Module.IvBlob.Iv);
            while (true)
            {
                int resto = index % 26;
                char letra = (char)('A' + resto);
                result = letra + result;
                // Example: 0 gives A and 25 gives Z. 26 gives A with index 0 left, which gives
                // another A, so AA. 701 gives ZZ and 702 gives AAA.
                index = (index / 26) - 1;
                if (index < 0) break;
            }
            return result;
        }

        /// <summary>
        /// The name Revit reports for this external event handler.
        /// </summary>
        public string GetName() => StringCipher.DecryptString(Module.Blob14.Data14, Module.KeyBlob.Key, Module.IvBlob.Iv);
    }
}
