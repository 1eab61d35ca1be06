/*
 * WPF binding converter that maps a boolean to a light background brush: true gives pale green,
 * and anything else, including false or null, gives pale red.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ConciliacionCfdiSAT.UI.Infrastructure;

public sealed class BooleanToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is true)
        {
            return new SolidColorBrush(Color.FromRgb(236, 253, 245));
        }

        return new SolidColorBrush(Color.FromRgb(254, 242, 242));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // One-way only; converting back throws.
        throw new NotSupportedException();
    }
}
