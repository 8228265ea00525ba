/*
 * Shows the reveal button only for non-empty "password" fields, or for non-empty "secret" fields
 * when the record's hidden flag is true. All other cases collapse the button. The inputs are the
 * type, the hidden flag and the text, in that order.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace SyvaRa.DataBinding
{
    public class TypeToShowButtonVisibility : IMultiValueConverter
    {
        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            string type = (string)value[0];
            string passwordText = (string)value[2];

            bool isRecordHidden = false;
            // An unresolved hidden flag arrives as UnsetValue and would fail the bool cast, so it
            // is read as false.
            if (value[1] != DependencyProperty.UnsetValue) { isRecordHidden = (bool)value[1]; } 

            if (type == "password" && passwordText.Length > 0) { return Visibility.Visible; }
            if (type == "secret" && isRecordHidden == true && passwordText.Length > 0) { return Visibility.Visible; }

            return Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
