/*
 * Collects field-of-view settings in a WPF window and passes them to a CameraFovHandler, which
 * does the Revit work through an ExternalEvent. The constructor creates the handler, gives it a
 * reference back to this window and wraps it in the event. The handler later hides and shows the
 * window and writes to statusText. The render click checks the text boxes, copies the values into
 * the handler's properties and raises the event. The last angle parameter name is saved to a
 * per-user file and restored when the window opens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.UI;
using ElviRel.Utils;

namespace ElviRel.Comandos.Geral.CameraFOV
{
    public partial class CameraFovWindow : Window
    {
        private CameraFovHandler _handler;
        private ExternalEvent _exEvent;
        /// <summary>
        /// Sits under the user's roaming ApplicationData folder and holds only the raw trimmed
        /// parameter name as text, not a JSON object.
        /// </summary>
        private static readonly string _arquivoConfig = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ElviRel", "config_fov.json"
        );

        public CameraFovWindow()
        {
            InitializeComponent();
            
            _handler = new CameraFovHandler();
            // The handler uses this reference to hide the window while the user picks in the model
            // and to report status afterwards.
            _handler.JanelaPrincipal = this;
            _exEvent = ExternalEvent.Create(_handler);

            PreencherComboCores();
            CarregarUltimoParametro();
        }

        private void PreencherComboCores()
        {
            var listaCores = new List<ColorOption>
            {
                new ColorOption("Verde (Padrão)", Colors.LimeGreen, new Autodesk.Revit.DB.Color(50, 205, 50)),
                new ColorOption("Vermelho", Colors.Red, new Autodesk.Revit.DB.Color(255, 0, 0)),
                new ColorOption("Azul", Colors.Blue, new Autodesk.Revit.DB.Color(0, 0, 255)),
                new ColorOption("Laranja", Colors.Orange, new Autodesk.Revit.DB.Color(255, 165, 0)),
                new ColorOption("Ciano", Colors.Cyan, new Autodesk.Revit.DB.Color(0, 255, 255)),
                new ColorOption("Magenta", Colors.Magenta, new Autodesk.Revit.DB.Color(255, 0, 255)),
                new ColorOption("Amarelo Ouro", Colors.Gold, new Autodesk.Revit.DB.Color(255, 215, 0))
            };

            colorCombo.ItemsSource = listaCores;
            colorCombo.SelectedIndex = 0;
        }

        private void CarregarUltimoParametro()
        {
            try
            {
                if (File.Exists(_arquivoConfig))
                {
                    string lido = File.ReadAllText(_arquivoConfig).Trim();
                    if (!string.IsNullOrWhiteSpace(lido))
                        parameterNameBox.Text = lido;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Falha ao carregar config FoV: " + ex.Message);
            }
        }

        private void SalvarUltimoParametro(string nomeParam)
        {
            try
            {
                string dir = Path.GetDirectoryName(_arquivoConfig) ?? "";
                // Creates the ElviRel folder on the first save, so a fresh machine does not fail
                // on WriteAllText.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_arquivoConfig, nomeParam);
            }
            catch (Exception ex)
            {
                Logger.Warn("Falha ao salvar config FoV: " + ex.Message);
            }
        }

        private void txtParamName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            string? nome = parameterNameBox.Text?.Trim();
            // Blank text is never saved, so clearing the box keeps the last non-blank name for the
            // next session.
            if (!string.IsNullOrWhiteSpace(nome))
                SalvarUltimoParametro(nome);
        }

        private void rb_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (manualPanel == null || parameterPanel == null) return; // Previne null no load init

            if (manualAngleRadio.IsChecked == true)
            {
                manualPanel.Visibility = Visibility.Visible;
                parameterPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                manualPanel.Visibility = Visibility.Collapsed;
                parameterPanel.Visibility = Visibility.Visible;
            }
        }

        private void BtnRenderFoV_Click(object sender, RoutedEventArgs e)
        {
            double ang;
            // Accepts values in (0, 360]: "0" and "-5" are rejected, "360" passes; parsing follows
            // the current culture's decimal separator.
            if (!double.TryParse(angleBox.Text, out ang) || ang <= 0 || ang > 360)
            {
                statusText.Text = "Erro: Ângulo precisa ser entre 0.1 e 360.";
                return;
            }

            double dist;
            if (!double.TryParse(rangeBox.Text, out dist) || dist <= 0)
            {
                statusText.Text = "Erro: Distância precisa ser maior que 0.";
                return;
            }

            double manualAngle = 0;
            if (manualAngleRadio.IsChecked == true)
            {
                // Any parsed number is accepted here, including negatives or values above 360; the
                // handler reads it as a clockwise heading from +Y.
                if (!double.TryParse(manualAngleBox.Text, out manualAngle))
                {
                    statusText.Text = "Erro: Angulo manual invalido.";
                    return;
                }
            }

            ColorOption? corSelecionada = colorCombo.SelectedItem as ColorOption;
            if (corSelecionada == null) return;

            _handler.AnguloAbertura = ang;
            _handler.AlcanceMaximoMetros = dist;
            _handler.CorEscolhida = corSelecionada.CorRevit;

            if (manualAngleRadio.IsChecked == true)
            {
                // A null name makes the handler skip the custom parameter lookup.
                _handler.NomeParametroAngulo = null;
                _handler.DirecaoManualGraus = manualAngle;
                _handler.UsarDirecaoManual = true;
            }
            else
            {
                // A blank box gives an empty string rather than "Angle View"; the handler treats
                // blank names as absent and falls back to its built-in parameter names.
                _handler.NomeParametroAngulo = parameterNameBox.Text?.Trim() ?? "Angle View";
                _handler.UsarDirecaoManual = false;
            }

            statusText.Text = "Aguardando seleção da bolha na tela...";
            // Raise only queues the request. Revit calls Execute later in a valid API context, so
            // this status shows until the handler overwrites it.
            _exEvent.Raise();
        }
    }

    /// <summary>
    /// Pairs a display label and WPF color for the combo with the Revit color that the handler
    /// applies as the surface override.
    /// </summary>
    public class ColorOption
    {
        public string Nome { get; set; }
        public Color CorWPF { get; set; }
        public Autodesk.Revit.DB.Color CorRevit { get; set; }

        public ColorOption(string nome, Color wpf, Autodesk.Revit.DB.Color revit)
        {
            Nome = nome;
            CorWPF = wpf;
            CorRevit = revit;
        }
    }
}
