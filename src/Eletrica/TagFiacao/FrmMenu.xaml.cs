/*
 * Menu dialog that records which tag action the user clicked. Each button stores its TagAction in
 * AcaoEscolhida and sets DialogResult to true, which closes a window opened with ShowDialog. The
 * caller reads AcaoEscolhida afterwards, and Nenhum remains when the window is closed any other
 * way.
 */
using System.Windows;

namespace ElviRel.Comandos.Eletrica.TagFiacao
{
    public partial class ActionPickerWindow : Window
    {
        public enum TagAction { Nenhum, ColocarTudo, MoverManual, AlinharCentro, Apagar, Configuracao }
        /// <summary>
        /// Only the window's own click handlers can set it.
        /// </summary>
        public TagAction AcaoEscolhida { get; private set; } = TagAction.Nenhum;

        public ActionPickerWindow()
        {
            InitializeComponent();
        }

        private void BtnConfiguracao_Click(object sender, RoutedEventArgs e)
        {
            AcaoEscolhida = TagAction.Configuracao;
            DialogResult = true;
        }

        private void BtnColocarTudo_Click(object sender, RoutedEventArgs e)
        {
            AcaoEscolhida = TagAction.ColocarTudo;
            DialogResult = true;
        }

        private void BtnMoverManual_Click(object sender, RoutedEventArgs e)
        {
            AcaoEscolhida = TagAction.MoverManual;
            DialogResult = true;
        }

        private void BtnAlinharCentro_Click(object sender, RoutedEventArgs e)
        {
            AcaoEscolhida = TagAction.AlinharCentro;
            DialogResult = true;
        }

        private void BtnApagar_Click(object sender, RoutedEventArgs e)
        {
            AcaoEscolhida = TagAction.Apagar;
            DialogResult = true;
        }
    }
}
