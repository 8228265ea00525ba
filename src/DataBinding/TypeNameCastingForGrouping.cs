/*
 * Turns a numeric type Id into the Name of the matching entry in GlobalData.AllRecords. It returns
 * an empty string when that list is null or empty, and "#" when no entry has the Id.
 */
using System;
using System.Linq;
using System.Windows.Data;
using System.Globalization;

namespace SyvaRa.DataBinding
{
    public class TypeNameCastingForGrouping : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The bound value must be a boxed int, or this cast throws.
            int typeId = (int)value;

            if (GlobalData.AllRecords != null && GlobalData.AllRecords.Count > 0)
            {
                var results = GlobalData.AllRecords.Where(_ => _.Id == typeId).ToList();
                if (results.Count > 0)
                {
                    // When several entries share the Id, the first one's Name is shown.
                    var record = results.FirstOrDefault();
                    if (record == null) { return ""; }
                    return record.Name;
                }
                else { return "#"; }
            }
            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
