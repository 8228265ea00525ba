/*
 * Shows the copy button for a field unless its text is empty or it is a "secret" field whose
 * record is not hidden. The inputs are the type, the hidden flag and the field text, in that
 * order.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace SyvaRa.DataBinding
{
    public class TypeToCopyButtonVisibility : IMultiValueConverter
    {
        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            string type = (string)value[0];
            string fieldText = (string)value[2];

            bool isRecordHidden = false;
            // An unresolved hidden flag arrives as UnsetValue, which cannot be cast to bool, so it
            // is treated as false.
            if (value[1] != DependencyProperty.UnsetValue) { isRecordHidden = (bool)value[1]; }

            // Example: type "secret", hidden false, text "abc" gives Collapsed, while the same
            // field with hidden true gives Visible.
            if ((type == "secret" && isRecordHidden == false) || fieldText.Length == 0
                || (type == "password" && fieldText.Length == 0))
                { return Visibility.Collapsed; }
            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
