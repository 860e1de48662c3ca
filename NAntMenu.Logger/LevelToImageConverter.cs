/*
 * Converts a NAnt Level into a 16-pixel icon for data binding and supports only one-way
 * conversion. Warning, Error and Info each map to an image resource in the NAntMenu.Logger
 * assembly. That image is loaded on first use and cached in a static field shared by all converter
 * instances.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Globalization;

using NAnt.Core;

namespace NAntMenu.Logger {
    /// <summary>
    /// Level to Image converter
    /// </summary>
    public class LevelToImageConverter : IValueConverter {
        private const string AssemblyName = "NAntMenu.Logger";
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture) {

            Image image = null;
            if (value is Level) {
                Level level = (Level)value;
                // Verbose, Debug, None and any non-Level value match no case here, so they return
                // null and show no icon.
                switch (level) {
                    case Level.Warning:
                        if (_warningImage == null)
                            _warningImage = new BitmapImage(
                                new Uri(string.Format("/{0};component/images/Warning.png", AssemblyName), UriKind.RelativeOrAbsolute));
                        // A new Image is created on each call because a WPF element can have only
                        // one parent, while the bitmap source can be shared.
                        image = new Image();
                        image.Source = _warningImage;
                        break;
                    case Level.Error:
                        if (_errorImage == null)
                            _errorImage = new BitmapImage(
                                new Uri(string.Format("/{0};component/images/Error.png", AssemblyName), UriKind.RelativeOrAbsolute));
                        image = new Image();
                        image.Source = _errorImage;
                        break; 
                    case Level.Info:
                        if (_infoImage == null)
                            _infoImage = new BitmapImage(
                                new Uri(string.Format("/{0};component/images/Info.png", AssemblyName), UriKind.RelativeOrAbsolute));
                        image = new Image();
                        image.Source = _infoImage;
                        break; 
                }
                if (image != null)
                {
                    image.MaxHeight = 16;
                    image.MaxWidth = 16;
                }
            }
            return image;
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture) {

            // Binding back from an icon to a level is not supported.
            throw new NotSupportedException();
        }

        private static BitmapImage _errorImage;
        private static BitmapImage _warningImage;
        private static BitmapImage _infoImage;
    }
}
