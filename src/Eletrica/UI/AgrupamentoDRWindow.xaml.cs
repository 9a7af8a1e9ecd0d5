/*
 * Lets the user split electrical circuits into DR groups, or keep them all under one general DR.
 * Each ElectricalSystem is wrapped in a CircuitItem whose GrupoDR starts at a decrypted default.
 * Shortcut buttons or a typed name assign a group to the rows selected in the grid, and
 * StringToColorConverter gives each distinct group name a colour. On confirm, ResultadoAgrupado
 * maps group names to circuits: in general mode, one decrypted key holds every circuit; otherwise
 * there is one key per distinct GrupoDR value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.ComponentModel;
using Autodesk.Revit.DB.Electrical;
using ElviRel.Security;
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.UI
{
    public partial class AgrupamentoDRWindow : Window
    {
        public ObservableCollection<CircuitItem> Circuitos { get; set; }
        public Dictionary<string, List<ElectricalSystem>> ResultadoAgrupado { get; private set; }
        /// <summary>
        /// Starts true and is kept in step with the radio buttons by AtualizarVisibilidade.
        /// </summary>
        public bool UsarDRGeral { get; private set; } = true; 

        public AgrupamentoDRWindow(List<ElectricalSystem> sistemas)
        {
            InitializeComponent();
            
            Circuitos = new ObservableCollection<CircuitItem>();
            foreach (var s in sistemas)
            {
                Circuitos.Add(new CircuitItem
                {
                    Elemento = s,
                    Numero = s.CircuitNumber,
                    Nome = s.LoadName,
                    GrupoDR = CriptografiaHelper.Descriptografar("Y1e8S5FNpapXgAJ+H/bCTDwfbbWp5i2TcVO5i9OBajs=") 
                });
            }

            CircuitsGrid.ItemsSource = Circuitos;
            // Called once after the grid is filled, so the panels match the radio buttons' initial
            // state.
            AtualizarVisibilidade();
        }

        private void Radio_Checked(object sender, RoutedEventArgs e)
        {
            AtualizarVisibilidade();
        }

        private void AtualizarVisibilidade()
        {
            // Radio_Checked can run while InitializeComponent is still creating the named
            // controls; returning early avoids touching ones that are still null.
            if (GeneralDrRadio == null || GroupInputPanel == null || CircuitsGrid == null || GeneralDrBorder == null) return;

            if (GeneralDrRadio.IsChecked == true)
            {
                UsarDRGeral = true;
                CircuitsGrid.Visibility = Visibility.Collapsed;
                GroupInputPanel.Visibility = Visibility.Collapsed;
                GeneralDrBorder.Visibility = Visibility.Visible;
            }
            else
            {
                UsarDRGeral = false;
                CircuitsGrid.Visibility = Visibility.Visible;
                GroupInputPanel.Visibility = Visibility.Visible;
                GeneralDrBorder.Visibility = Visibility.Collapsed;
            }
        }

        private void Atalho_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                // The group name for a shortcut comes from the clicked button's Tag.
                string valor = btn.Tag.ToString();
                AplicarValor(valor);
            }
        }

        private void btnAplicarManual_Click(object sender, RoutedEventArgs e)
        {
            // Blank or whitespace-only names are ignored, so no row can be set to an empty group
            // from the text box.
            if (!string.IsNullOrWhiteSpace(GroupNameTextBox.Text))
            {
                AplicarValor(GroupNameTextBox.Text);
            }
        }

        /// <summary>
        /// Only rows currently selected in the grid change. Each assignment raises PropertyChanged,
        /// so the bound cell and its colour refresh.
        /// </summary>
        private void AplicarValor(string valor)
        {
            var selecionados = CircuitsGrid.SelectedItems.Cast<CircuitItem>().ToList();
            foreach (var item in selecionados)
            {
                item.GrupoDR = valor;
            }
        }

        private void btnConfirmar_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilt on every confirm, so it holds only the grouping chosen at the last click.
            ResultadoAgrupado = new Dictionary<string, List<ElectricalSystem>>();

            if (UsarDRGeral)
            {
                ResultadoAgrupado[CriptografiaHelper.Descriptografar("RSvJC0BmpeZBBGQdlJ4n0tc43ISERX0TvjxyGLHJG9Q=")] = Circuitos.Select(c => c.Elemento).ToList();
            }
            else
            {
                // Circuits with identical GrupoDR strings share one entry; names that differ only
                // in case or spacing become separate groups.
                var grupos = Circuitos.GroupBy(c => c.GrupoDR);
                foreach (var grupo in grupos)
                {
                    // A null or empty group name is stored under a decrypted fallback key.
                    string chave = string.IsNullOrEmpty(grupo.Key) ? CriptografiaHelper.Descriptografar("i6ZiWaSas0iYsO4OriqQ3phQ55Q8qHpp0iK4B3Qe7+8=") : grupo.Key;
                    ResultadoAgrupado[chave] = grupo.Select(c => c.Elemento).ToList();
                }
            }

            this.DialogResult = true;
            this.Close();
        }
    }

    /// <summary>
    /// Assigns palette brushes in first-seen order and remembers them per string, so a group name
    /// keeps its colour until ResetCache is called. The state is static and shared by every
    /// instance. With ten colours, the eleventh distinct name wraps around: counter 10 % 10 = 0
    /// gives DodgerBlue again.
    /// </summary>
    public class StringToColorConverter : System.Windows.Data.IValueConverter
    {
        private static Dictionary<string, SolidColorBrush> _cache = new Dictionary<string, SolidColorBrush>();
        private static List<SolidColorBrush> _palette = new List<SolidColorBrush>
        {
            Brushes.DodgerBlue, Brushes.Crimson, Brushes.SeaGreen, Brushes.DarkOrange, 
            Brushes.BlueViolet, Brushes.Teal, Brushes.SaddleBrown, Brushes.DeepPink,
            Brushes.OliveDrab, Brushes.SlateGray
        };
        private static int _counter = 0;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string key = value as string;
            // Null, empty or non-string values get gray and use up no palette slot.
            if (string.IsNullOrEmpty(key)) return Brushes.Gray; 

            if (_cache.ContainsKey(key)) return _cache[key];

            // The counter advances only for new keys, so repeated lookups of a known name never
            // shift later colours.
            var color = _palette[_counter % _palette.Count];
            _cache[key] = color;
            _counter++;
            return color;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Clears the mapping and restarts at the first palette colour for every converter
        /// instance.
        /// </summary>
        public static void ResetCache() 
        {
            _cache.Clear();
            _counter = 0;
        }
    }

    public class CircuitItem : INotifyPropertyChanged
    {
        public ElectricalSystem Elemento { get; set; }
        public string Numero { get; set; }
        public string Nome { get; set; }
        
        private string _grupoDR;
        public string GrupoDR
        {
            get => _grupoDR;
            // Raises the change notification with a decrypted property name on every set, even
            // when the value is unchanged.
            set { _grupoDR = value; RaisePropertyChanged(CriptografiaHelper.Descriptografar("B4G/5kWofJ+A/912HQCprA==")); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void RaisePropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
