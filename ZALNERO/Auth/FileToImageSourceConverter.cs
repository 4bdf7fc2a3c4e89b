using System;
using System.Globalization;
using Xamarin.Forms;

namespace ZALNERO.Auth
{
    /// <summary>
    /// Turns an image path or URL from the view model into an ImageSource; empty gives no image.
    /// </summary>
    public class FileToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string path = value as string;
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            return path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? ImageSource.FromUri(new Uri(path)) : ImageSource.FromFile(path);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
