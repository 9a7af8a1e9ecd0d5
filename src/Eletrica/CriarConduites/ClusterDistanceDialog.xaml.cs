/*
 * Shows a modal window pre-filled with a clustering distance and a multi-derivation flag, and
 * exposes the confirmed values through two properties. The caller reads them only after
 * DialogResult comes back true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace ElviRel.Comandos.Eletrica.CriarConduites
{
    public partial class ClusterDistanceDialog : Window
    {
        public double ClusterDistanceMeters { get; private set; }
        public bool CreateMultiDerivationsFromTray { get; private set; }

        public ClusterDistanceDialog(double currentDistanceMeters, bool createMultiTray)
        {
            InitializeComponent();
            // Seeded here so the properties hold the caller's values even if the dialog is
            // cancelled or closed.
            ClusterDistanceMeters = currentDistanceMeters;
            CreateMultiDerivationsFromTray = createMultiTray;
            DistanceTextBox.Text = currentDistanceMeters.ToString("F2");
            MultiTrayCheckBox.IsChecked = createMultiTray;
        }

        private void BtnConfirmar_Click(object sender, RoutedEventArgs e)
        {
            // A comma is turned into a dot before parsing with the invariant culture, so "1,5" and
            // "1.5" both give 1.5. Zero, negative or unparsable text fails and leaves the
            // properties unchanged.
            if (double.TryParse(DistanceTextBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out double value) && value > 0)
            {
                ClusterDistanceMeters = value;
                CreateMultiDerivationsFromTray = MultiTrayCheckBox.IsChecked == true;
                DialogResult = true;
            }
            else
            {
                // DialogResult is not set on this path, so the window stays open for another try.
                MessageBox.Show("Informe uma distancia valida.", "Validacao", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
