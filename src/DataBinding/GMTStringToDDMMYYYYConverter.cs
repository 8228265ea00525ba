using System;
using System.Windows.Data;
using System.Globalization;
using SyvaRa.DataObjects;

namespace SyvaRa.DataBinding
{
    /// <summary>
    /// Converts dates to a MM/DD/YYYY format
    /// </summary>
    public class GMTStringToDDMMYYYYConverter : IValueConverter
    {
        /// <summary>
        /// Converts a string to a date in MM/DD/YYYY format
        /// </summary>
        /// <param name="value">date to convert</param>
        /// <returns>MM/DD/YYYY date</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string time = (string)value;

            // Empty text and the all-zero date string both show "Not set" instead of being parsed.
            if (String.IsNullOrEmpty(time) || time == "0000-00-00 00:00:00")
            {
                return "Not set";
            }

            try
            {
                // Parsing always uses en-US rules, whatever culture the binding passes in.
                IFormatProvider culture2 = new CultureInfo("en-US", true);
                DateTime targetTime = DateTime.Parse(time, culture2);

                return String.Format("{0:MM/dd/yyyy}", targetTime);
            }
            catch (Exception)
            {
                // Unparseable text is shown as it is, not as some other date.
                return time;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
