/*
 * WPF binding converter that decodes image bytes into a frozen BitmapImage. It returns UnsetValue
 * for null, non-array or empty input, so the binding falls back to its default.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace ConciliacionCfdiSAT.UI.Infrastructure;

public sealed class ByteArrayToBitmapImageConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not byte[] payload || payload.Length == 0)
        {
            return DependencyProperty.UnsetValue;
        }

        using var stream = new MemoryStream(payload);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the image stays valid after the
        // using-scoped stream is disposed.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing makes the image immutable and usable from other threads.
        image.Freeze();

        return image;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
