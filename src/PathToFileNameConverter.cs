/*
 * Turns a full file path into just its file name for one-way binding; values that are not strings
 * pass through unchanged, and converting back throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;

namespace GeminiSubtitleTranslator
{
    public class PathToFileNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string path)
            {
                return Path.GetFileName(path);
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
