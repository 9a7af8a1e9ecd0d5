using System;
using System.Globalization;
using System.Windows.Data;

namespace ElviRel.Comandos.Eletrica.DimensionarCircuitos
{
    public class RatioConverter : IValueConverter
    {
        /// <summary>
        /// Returns true only when the value is a double strictly greater than the parameter; for
        /// example 0.5 with parameter "0.4" gives true.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // 'parameter' é o ratio minimo
            if (value is double ratio && double.TryParse(parameter?.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out double minRatio))
            {
                // Retorna TRUE se o ratio for MAIOR que o minimo
                return ratio > minRatio;
            }
            // Se parsing falhar, assume false
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
