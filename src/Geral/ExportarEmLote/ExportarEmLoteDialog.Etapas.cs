using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ElviRel.Comandos.Geral.ExportarEmLote
{
    /// <summary>
    /// Navegacao entre as quatro etapas do wizard: troca da grade visivel, validacao antes de
    /// avancar e resumo de formatos e pasta da etapa 3.
    /// </summary>
    public partial class SheetExportWindow
    {
        private void SetCurrentStep(int step)
        {
            _currentStep = step;
            // A message left by a failed validation belongs to the step being left.
            footerLabel.Text = string.Empty;

            // Only the grid of the current step is shown; the others keep their state.
            searchGrid.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            sheetsGrid.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            exportOptionsGrid.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
            progressGrid.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;
            UpdateVisualSteps();

            if (step == 2)
            {
                // An empty box starts from the default template, "{SheetNumber}_{SheetName}".
                if (string.IsNullOrWhiteSpace(namingTemplateBox.Text))
                {
                    namingTemplateBox.Text = new ExportOptions().NamingTemplate;
                }
                // The chips depend on the sheets chosen in step 1, so they are rebuilt each time.
                UpdateParameterChips();
                UpdatePreview();
            }
            else if (step == 3)
            {
                if (string.IsNullOrWhiteSpace(outputFolderBox.Text))
                {
                    outputFolderBox.Text = new ExportOptions().OutputFolder;
                }
                UpdateFormatSummary();
            }

            backButton.IsEnabled = step > 1;
            nextButton.IsEnabled = true;
            if (step == 4)
            {
                // PrepareExecutionStep sets the start label on the next button.
                PrepareExecutionStep();
            }
            else
            {
                nextButton.Content = Module.Concessionaria.ExportarEmLoteProximo;
                openFolderButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Confere o que a etapa atual exige antes de avancar. Null mostra o motivo no rodape e
        /// mantem o wizard na etapa.
        /// </summary>
        private bool? ValidateCurrentStep()
        {
            string erro = null;
            switch (_currentStep)
            {
                case 1:
                    if (!_allSheets.Any(s => s.IsSelected)) erro = Module.Concessionaria.ExportarEmLoteSelecioneFolha;
                    break;
                case 2:
                    if (string.IsNullOrWhiteSpace(namingTemplateBox.Text)) erro = Module.Concessionaria.ExportarEmLoteInformeModelo;
                    break;
                case 3:
                    if (exportDwgCheck.IsChecked != true && exportPdfCheck.IsChecked != true) erro = Module.Concessionaria.ExportarEmLoteEscolhaFormato;
                    else if (string.IsNullOrWhiteSpace(outputFolderBox.Text)) erro = Module.Concessionaria.ExportarEmLoteInformePasta;
                    break;
            }

            if (erro != null)
            {
                footerLabel.Text = erro;
                return null;
            }
            footerLabel.Text = string.Empty;
            return true;
        }

        private void UpdateFormatSummary()
        {
            // The check boxes fire Checked while the XAML loads, before folderLabel exists.
            if (folderLabel == null) return;

            var formatos = new List<string>();
            if (exportDwgCheck.IsChecked == true) formatos.Add("DWG");
            if (exportPdfCheck.IsChecked == true) formatos.Add("PDF");

            string textoFormatos = formatos.Count > 0 ? string.Join(" + ", formatos) : Module.Concessionaria.ExportarEmLoteNenhumFormato;
            folderLabel.Text = Module.Concessionaria.ExportarEmLoteResumoFormatos + textoFormatos + Module.Concessionaria.ExportarEmLoteResumoPasta + outputFolderBox.Text;
        }
    }
}
