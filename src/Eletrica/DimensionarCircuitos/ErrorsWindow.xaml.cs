/*
 * Lists the circuits that failed sizing for one panel and lets the user locate the faulty element,
 * recheck, or apply anyway. The buttons never change the model here. They set fields on the shared
 * CircuitFixHandler and raise the external event, and the handler later either calls ShowErrors
 * again with reloaded data or closes this window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.DimensionarCircuitos
{
    public partial class ErrorsWindow : Window
    {
        private UIDocument _uidoc;
        private ExternalEvent _exEvent;
        private CircuitFixHandler _handler;
        private List<CircuitSizing> _todosDados;
        private FamilyInstance _quadro;

        internal ErrorsWindow(UIDocument uidoc, List<CircuitSizing> todosDados, FamilyInstance quadro, List<CircuitSizing> erros, ExternalEvent exEvent, CircuitFixHandler handler)
        {
            InitializeComponent();
            _uidoc = uidoc;
            _quadro = quadro;
            _exEvent = exEvent;
            _handler = handler;
            ShowErrors(erros, todosDados);
        }

        /// <summary>
        /// A recheck passes the circuits it reloaded, so the ignore button applies those and not
        /// the ones loaded when the window opened.
        /// </summary>
        internal void ShowErrors(List<CircuitSizing> erros, List<CircuitSizing> todosDados)
        {
            _todosDados = todosDados;
            // Clearing the source first forces the grid to rebuild its rows, even if the same list
            // instance is passed again.
            ErrorsGrid.ItemsSource = null;
            ErrorsGrid.ItemsSource = erros;
        }

        private void BtnIgnorar_Click(object sender, RoutedEventArgs e)
        {
            // Both fields must be set before raising, because the handler reads them only when the
            // event runs. With the flag set, the handler applies the kept circuit list instead of
            // revalidating.
            _handler.IgnorarErros = true;
            _handler.DadosCompletos = _todosDados;
            _exEvent.Raise();
        }

        private void BtnLocalizar_Click(object sender, RoutedEventArgs e)
        {
            Button botao = sender as Button;
            if (botao == null) return;

            CircuitSizing dados = botao.DataContext as CircuitSizing;
            if (dados == null) return;

            // Usa o elemento com falha ou, na falta dele, o primeiro fixture
            ElementId id = dados.FalhaId != ElementId.InvalidElementId ? dados.FalhaId : dados.FixturesIds.FirstOrDefault();
            if (id != null)
            {
                try
                {
                    _uidoc.Selection.SetElementIds(new List<ElementId> { id });
                    _uidoc.ShowElements(id);
                }
                catch (Exception ex)
                {
                    Logger.Error("Erro ao localizar elemento: " + ex.Message);
                }
            }
        }

        private void BtnFechar_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnRevalidar_Click(object sender, RoutedEventArgs e)
        {
            // Raising without the ignore flag makes the handler reload and refilter the circuits,
            // then refresh or close this window.
            _exEvent?.Raise();
        }
    }
}
