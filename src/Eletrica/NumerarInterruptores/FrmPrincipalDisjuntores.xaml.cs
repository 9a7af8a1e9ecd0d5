/*
 * Lists every lighting device in a Revit document with the current value of one text parameter,
 * and turns button clicks into requests for an external event. The window owns one
 * NumberingEventHandler and the ExternalEvent that wraps it. Each click writes the action and its
 * inputs into the handler's properties and then calls Raise, so the document is changed later,
 * when Revit runs the handler. After numbering or a manual edit, the handler calls back into
 * RefreshSwitchList, which rebuilds the grid from the document.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.NumerarInterruptores
{
    /// <summary>
    /// One grid row: ElementIdRef is the id passed back to the handler, and ValorAtual is the text
    /// shown in the row and copied into the manual box.
    /// </summary>
    public class SwitchRow
    {
        public int ElementIdValue { get; set; }
        public string Nome { get; set; }
        public string ValorAtual { get; set; }
        public ElementId ElementIdRef { get; set; }
    }

    public partial class NumberingWindow : Window
    {
        private NumberingEventHandler _handler;
        private ExternalEvent _evento;

        public NumberingWindow(Document doc)
        {
            InitializeComponent();

            _handler = new NumberingEventHandler();
            _handler.JanelaPrincipal = this; // Link de volta para atualizar a lista
            // ExternalEvent.Create needs a valid Revit API context; it is met here because
            // NumerarInterruptoresCmd constructs this window from inside its command Execute.
            _evento = ExternalEvent.Create(_handler);

            RefreshSwitchList(doc);
        }

        public void RefreshSwitchList(Document doc)
        {
            try
            {
                var coletor = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_LightingDevices).WhereElementIsNotElementType();
                var lista = new List<SwitchRow>();

                foreach (Element interruptor in coletor)
                {
                    // Every device is listed, numbered or not, so the automatic result can be
                    // checked and any device, on a circuit or not, numbered by hand.
                    Parameter p = interruptor.LookupParameter(StringCipher.DecryptString(Module.Blob15.Data15, Module.KeyBlob.Key, Module.IvBlob.Iv));
                    // When the device lacks the parameter, the row shows a fixed fallback text;
                    // otherwise the result of AsString is shown as it is.
                    string valor = p != null ? p.AsString() : StringCipher.DecryptString(Module.Blob16.Data16, Module.KeyBlob.Key, Module.IvBlob.Iv);

                    lista.Add(new SwitchRow
                    {
                        ElementIdValue = (int)ElementIdConverter.GetIdValue(interruptor.Id),
                        Nome = interruptor.Name,
                        ValorAtual = valor,
                        ElementIdRef = interruptor.Id
                    });
                }
                // The new list replaces the old one, so the rows show the document as it stood at
                // this call.
                SwitchesGrid.ItemsSource = lista;
            }
            catch (Exception ex)
            {
                // If collecting fails, only a warning is logged and the grid keeps whatever list
                // it had before.
                Logger.Warn(StringCipher.DecryptString(Module.Blob17.Data17, Module.KeyBlob.Key, Module.IvBlob.Iv) + ex.Message);
            }
        }

        // --- EVENTOS ---

        private void btnExecutar_Click(object sender, RoutedEventArgs e)
        {
            _handler.AcaoAtual = NumberingEventHandler.NumberingAction.NumerarAutomatico;
            _handler.Prefixo = PrefixTextBox.Text;
            // IsChecked is nullable, and an indeterminate radio counts as unchecked, which numbers
            // the whole document.
            _handler.ApenasVistaAtual = CurrentViewRadio.IsChecked ?? false;
            // Raise only queues the request. The handler reads Prefixo and the scope when Revit
            // runs it, so a later click before then overwrites them.
            _evento.Raise();
        }

        private void btnAplicarManual_Click(object sender, RoutedEventArgs e)
        {
            var itemSelecionado = SwitchesGrid.SelectedItem as SwitchRow;
            // With no row selected, no event is raised and the user only gets a message.
            if (itemSelecionado != null)
            {
                _handler.AcaoAtual = NumberingEventHandler.NumberingAction.AplicarManual;
                _handler.IdParaEditar = itemSelecionado.ElementIdRef;
                _handler.ValorManual = ManualValueTextBox.Text;
                _evento.Raise();
            }
            else
            {
                MessageBox.Show(StringCipher.DecryptString(Module.Blob18.Data18, Module.KeyBlob.Key, Module.IvBlob.Iv));
            }
        }

        private void dgPreview_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var item = SwitchesGrid.SelectedItem as SwitchRow;
            // Starts the manual edit from the row's current value.
            if (item != null) ManualValueTextBox.Text = item.ValorAtual;
        }

        private void btnMostrar_Click(object sender, RoutedEventArgs e)
        {
            var item = SwitchesGrid.SelectedItem as SwitchRow;
            // The zoom button does nothing when no row is selected.
            if (item != null)
            {
                _handler.AcaoAtual = NumberingEventHandler.NumberingAction.Zoom;
                _handler.IdParaZoom = item.ElementIdRef;
                _evento.Raise();
            }
        }
    }
}
