/*
 * Shows the sizing result of each circuit for inspection. Choosing a circuit row fills the lower
 * grid with its conduits and selects its conduits, fixtures and fittings in Revit. Choosing a
 * conduit row narrows the selection to that one element. The advanced button opens a settings
 * dialog and, if confirmed, recomputes every circuit in place. Confirming this window sets
 * DialogResult to true.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ElviRel.Utils;
using ElviRel.Resources;

namespace ElviRel.Comandos.Eletrica.DimensionarCircuitos
{
    public partial class CircuitDetailsWindow : Window
    {
        private UIDocument _uidoc;
        /// <summary>
        /// Holds the caller's list itself, so recalculations done here change the same objects the
        /// caller later uses.
        /// </summary>
        public List<CircuitSizing> Circuitos { get; private set; }

        public CircuitDetailsWindow(UIDocument uidoc, List<CircuitSizing> dados)
        {
            InitializeComponent();
            _uidoc = uidoc;
            Circuitos = dados;
            CircuitsGrid.ItemsSource = Circuitos;

            CircuitsGrid.SelectionChanged += DgCircuitos_SelectionChanged;
            ConduitsGrid.SelectionChanged += DgConduites_SelectionChanged;
        }

        private void BtnAvancado_Click(object sender, RoutedEventArgs e)
        {
            SettingsWindow win = new SettingsWindow();
            if (win.ShowDialog() == true)
            {
                // Recalcula com os novos padrões na lista atual
                foreach (var dados in Circuitos)
                {
                    dados.UpdateTempFactor();
                    dados.RecalculateReport();         // Aplica regras novas
                }
                // The list object is unchanged, so the grid is told to reread its rows from the
                // modified circuits.
                CircuitsGrid.Items.Refresh();
            }
        }

        private void DgCircuitos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CircuitSizing selectedCircuit = CircuitsGrid.SelectedItem as CircuitSizing;

            if (selectedCircuit != null)
            {
                // Atualiza a grid de conduítes/aterramentos com TODOS os trechos detalhados
                ConduitsGrid.ItemsSource = null;
                // Resetting to null first makes the grid rebind, even if the same collection was
                // shown before.
                ConduitsGrid.ItemsSource = selectedCircuit.ConduitesDoCircuito;

                if (_uidoc != null)
                {
                    try
                    {
                        List<ElementId> idsParaSelecionar = new List<ElementId>();

                        // Adiciona todos os conduítes
                        idsParaSelecionar.AddRange(selectedCircuit.ConduitesDoCircuito.Select(c => c.Id));

                        // Adiciona fixtures e fittings
                        idsParaSelecionar.AddRange(selectedCircuit.FixturesIds);
                        idsParaSelecionar.AddRange(selectedCircuit.FittingsIds);

                        // With nothing to select, the current Revit selection is left alone rather
                        // than cleared.
                        if (idsParaSelecionar.Any())
                        {
                            _uidoc.Selection.SetElementIds(idsParaSelecionar);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Selection failures are logged instead of propagating out of the grid
                        // event.
                        Logger.Error($"{LanguageManager.T(Translations.DimensionarCircuitos.Logger.AutoSelectError)}{ex.Message}");
                    }
                }
            }
        }

        private void DgConduites_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ConduitSizing selectedConduit = ConduitsGrid.SelectedItem as ConduitSizing;

            // SelectedItem can be null when the conduit grid loses its selection, for example
            // after its source is replaced, and then nothing happens.
            if (selectedConduit != null && _uidoc != null)
            {
                try
                {
                    // Seleciona apenas o elemento clicado na grid
                    _uidoc.Selection.SetElementIds(new List<ElementId> { selectedConduit.Id });
                }
                catch (System.Exception ex)
                {
                    Logger.Error($"{LanguageManager.T(Translations.DimensionarCircuitos.Logger.PreciseSelectError)}{ex.Message}");
                }
            }
        }

        private void BtnSim_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
