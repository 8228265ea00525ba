/*
 * Produces the label for a team-membership toggle: a multi-binding supplies a member and a member
 * collection, and the text says whether that member would be added or removed. Only one-way
 * conversion is supported.
 */
using System;
using System.Linq;
using System.Windows.Data;
using System.Globalization;
using System.Collections.ObjectModel;
using SyvaRa.DataObjects;

namespace SyvaRa.DataBinding
{
    public class BooleanToAccessTitleConverter : IMultiValueConverter
    {
        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            Member theMember = (Member)value[0];
            ObservableCollection<Member> theList = (ObservableCollection<Member>)value[1];
            
             // Contains uses the default equality of Member, so a match depends on how Member
             // compares rather than on its Id.
             if (theList.Contains(theMember) == false)
             { return "Add to team"; }
             return "Remove from team";
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
