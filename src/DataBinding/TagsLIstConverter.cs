using System;
using System.Linq;
using System.Windows.Data;
using System.Globalization;
using SyvaRa.DataObjects;
using System.Collections.ObjectModel;

namespace SyvaRa.DataBinding
{
    /// <summary>
    /// Binding to a textbox so a comma delimited string it turned into a list of tags
    /// </summary>
    public class TagsListConverter : IValueConverter
    {
        /// <summary>
        /// Converts an observable collection of RecordTags into a sting;
        /// </summary>
        /// <param name="value">RecordTags to convert</param>
        /// <returns>comma delimited string</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Value must be an ObservableCollection of RecordTag; anything else throws on the
            // cast.
            ObservableCollection<RecordTag> myList = (ObservableCollection<RecordTag>)value;
           
            string tagNames = "";
            for (int i = 0; i < myList.Count; i++)
            {
                RecordTag tag = myList.ElementAt(i);
                tagNames += tag.Name;

                // A comma goes only between names, so tags A and B give "A,B", with no trailing
                // comma.
                if (i < myList.Count - 1)
                {
                    tagNames += ",";
                }
            }

            return tagNames;
        }

        /// <summary>
        /// Converts a sting into a list of RecordTags
        /// </summary>
        /// <param name="value">comma delimited string of tags</param>
        /// <returns>observable collection of RecordTags</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value throws when Split is called.
            string valueString = (String)value;          
            ObservableCollection<RecordTag> myList = new ObservableCollection<RecordTag>();

            // Split keeps empty pieces and spaces, so "" yields one tag with an empty name and "a,
            // b" yields "a" and " b".
            foreach (string name in valueString.Split(','))
            {
                RecordTag tag = new RecordTag();
                tag.Name = name;
                myList.Add(tag);
            }
            return myList;
        }
    }
}
