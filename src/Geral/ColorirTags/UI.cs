/*
 * Builds the modeless window that drives TagColorHandler. It fills the palette dropdown with named
 * gradient previews. Its buttons either copy the chosen parameter name, target and palette into
 * the handler, or set clear mode, and then raise the external event. The window and handler hold
 * references to each other, so results come back as status text written by the handler.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.UI;


namespace ElviRel.Comandos.Geral.ColorirTags
{
    // Classe para Item do Dropdown
    public class PaletteItem
    {
        /// <summary>
        /// Name shown with PreviewBrush in the dropdown. Tipo is the value ApplyClick passes to the
        /// handler.
        /// </summary>
        public string Nome { get; set; }
        public System.Windows.Media.Brush PreviewBrush { get; set; }
        public TagPalette Tipo { get; set; }
        public PaletteItem(string nome, System.Windows.Media.Brush brush, TagPalette tipo) { Nome = nome; PreviewBrush = brush; Tipo = tipo; }
    }

    public partial class ColorTagsWindow : Window
    {
        /// <summary>
        /// Created once per window and reused by every raise, so its properties keep the last
        /// values set.
        /// </summary>
        TagColorHandler handler;
        ExternalEvent externalEvent;

        public ColorTagsWindow()
        {
            InitializeComponent();
            handler = new TagColorHandler();
            handler.JanelaPrincipal = this;
            // Revit calls handler.Execute some time after Raise, once it can accept API calls. The
            // window never calls Execute directly.
            externalEvent = ExternalEvent.Create(handler);

            // Inicializa as Paletas
            LoadPalettes();
        }

        void LoadPalettes()
        {
            // Lista de Paletas com Previews visuais
            var paletas = new List<PaletteItem>
    {
        new PaletteItem(StringCipher.DecryptString(Module.ob.eqd, Module.dh.dux, Module.dg.duv), CreateGradient(System.Windows.Media.Colors.Pink, System.Windows.Media.Colors.LightBlue, System.Windows.Media.Colors.LightGreen), TagPalette.Pastel),
        new PaletteItem(StringCipher.DecryptString(Module.oc.eqf, Module.dh.dux, Module.dg.duv), CreateGradient(System.Windows.Media.Colors.Red, System.Windows.Media.Colors.Blue, System.Windows.Media.Colors.Yellow), TagPalette.Vibrante),
        new PaletteItem(StringCipher.DecryptString(Module.od.eqh, Module.dh.dux, Module.dg.duv), CreateGradient(System.Windows.Media.Color.FromRgb(50,0,0), System.Windows.Media.Color.FromRgb(0,0,50), System.Windows.Media.Color.FromRgb(50,50,50)), TagPalette.Escuro),
        new PaletteItem(StringCipher.DecryptString(Module.oe.eqj, Module.dh.dux, Module.dg.duv), CreateGradient(System.Windows.Media.Colors.LightCyan, System.Windows.Media.Colors.DeepSkyBlue, System.Windows.Media.Colors.Navy), TagPalette.Azul),
        new PaletteItem(StringCipher.DecryptString(Module.of.eql, Module.dh.dux, Module.dg.duv), CreateGradient(System.Windows.Media.Colors.Orange, System.Windows.Media.Colors.Red, System.Windows.Media.Colors.DarkRed), TagPalette.Vermelho),
        new PaletteItem(StringCipher.DecryptString(Module.og.eqn, Module.dh.dux, Module.dg.duv), CreateGradient(System.Windows.Media.Colors.LightGray, System.Windows.Media.Colors.Gray, System.Windows.Media.Colors.Black), TagPalette.Cinza)
    };

            PaletteBox.ItemsSource = paletas;
            // Selecting index 0, the Pastel item, means ApplyClick normally finds an item
            // selected.
            PaletteBox.SelectedIndex = 0;
        }

        void ApplyClick(object sender, RoutedEventArgs e)
        {
            // LookupParameter matches names exactly, so the text goes to it without surrounding spaces.
            if (string.IsNullOrWhiteSpace(ParameterBox.Text)) { StatusText.Text = StringCipher.DecryptString(Module.oh.eqp, Module.dh.dux, Module.dg.duv); return; }

            var item = PaletteBox.SelectedItem as PaletteItem;
            // With nothing selected, the click returns without raising the event.
            if (item == null) return;

            StatusText.Text = StringCipher.DecryptString(Module.oi.eqr, Module.dh.dux, Module.dg.duv);
            // Reset needed because ClearClick leaves ModoLimpar true on the shared handler.
            handler.ModoLimpar = false;
            handler.NomeParametro = ParameterBox.Text.Trim();
            // IsChecked is a bool?, so a null state counts as fill mode.
            handler.ModoAplicacao = LineRadio.IsChecked == true ? TagTarget.Outline : TagTarget.Pintura;
            handler.PaletaEscolhida = item.Tipo; // Passa o tipo

            externalEvent.Raise();
        }

        /// <summary>
        /// Only ModoLimpar changes. The other handler settings keep their values and are ignored in
        /// clear mode.
        /// </summary>
        void ClearClick(object sender, RoutedEventArgs e)
        {
            StatusText.Text = StringCipher.DecryptString(Module.oj.eqt, Module.dh.dux, Module.dg.duv);
            handler.ModoLimpar = true;
            externalEvent.Raise();
        }

        // Evento vazio ligado ao SelectionChanged do XAML
        void PaletteSelectionChanged(object sender, SelectionChangedEventArgs e) { }

        // Helper para criar o degradê visual
        System.Windows.Media.Brush CreateGradient(System.Windows.Media.Color c1, System.Windows.Media.Color c2, System.Windows.Media.Color c3)
        {
            // Start and end points both at y 0 make a horizontal left-to-right gradient, with the
            // three colours at left, middle and right.
            var brush = new LinearGradientBrush();
            brush.StartPoint = new System.Windows.Point(0, 0);
            brush.EndPoint = new System.Windows.Point(1, 0);
            brush.GradientStops.Add(new GradientStop(c1, 0.0));
            brush.GradientStops.Add(new GradientStop(c2, 0.5));
            brush.GradientStops.Add(new GradientStop(c3, 1.0));
            return brush;
        }
    }
}
