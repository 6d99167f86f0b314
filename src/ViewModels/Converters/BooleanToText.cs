/*
 * Maps a bound bool to one of two strings fixed when the converter is built, such as "Ja" and
 * "Nee". The mapping only works one way.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace GaltaTia.ViewModels.Converters
{
    /// <summary>
    /// Shows trueText or falseText for a bool.
    /// </summary>
    public class BooleanToText : IValueConverter
    {
        readonly string trueText, falseText;

        public BooleanToText(string trueText, string falseText)
        {
            this.trueText = trueText;
            this.falseText = falseText;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-bool value throws on the unboxing cast.
            return (bool)value ? trueText : falseText;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting text back to a bool is not supported, so this converter only suits
            // one-way bindings.
            throw new NotSupportedException();
        }
    }
}
