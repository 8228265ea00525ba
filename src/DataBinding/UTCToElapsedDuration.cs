/*
 * Formats a timestamp string as a coarse "time ago" label relative to the current UTC clock, using
 * only the largest whole unit: seconds, minutes, hours or days. If the value cannot be converted,
 * the original value is shown instead.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using System.Diagnostics;

namespace SyvaRa.DataBinding
{
    public class UTCToElapsedDuration : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                string result = "";
                // A fixed en-US culture keeps the accepted timestamp format independent of the
                // user's locale.
                IFormatProvider provider = new CultureInfo("en-US", true);
                DateTime parsedTime = DateTime.Parse((string)value, provider);

                DateTime now = DateTime.UtcNow;
                // For example, a span of 90 minutes has TotalHours 1.5 and TotalDays below 1, so
                // the hours branch renders its Hours component as "1 hour ago".
                TimeSpan span = now.Subtract(parsedTime);
                
                // Any span of one second or less, including a negative span from a future time,
                // shows "1 sec ago".
                if (span.TotalSeconds <= 1) { result = "1 sec ago";  }
                else if (span.TotalMinutes < 1) { result = span.Seconds + " secs ago"; }
                else if (span.TotalHours < 1) { result = span.Minutes + " " + (span.Minutes == 1 ? "min" : "mins") + " ago"; }
                else if (span.TotalDays < 1) { result = span.Hours + " " + (span.Hours == 1 ? "hour" : "hours") + " ago"; }
                else { result = span.Days + " " + (span.Days == 1 ? "day" : "days") + " ago"; }

                return result;
            }
            catch (Exception) { Debug.WriteLine("Unable to convert time: " + value); }
            // This line is reached only after a failed cast or parse, which is logged to debug
            // output, and the raw input is returned for display.
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
