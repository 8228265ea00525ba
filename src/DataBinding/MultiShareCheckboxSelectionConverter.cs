/*
 * Decides whether a share checkbox is checked for a row that is either a member or a team. The
 * multi-binding must supply, in order, a bool, the synced member Ids, the synced team Ids and the
 * row object. The row's runtime type picks which Id list is searched for its Id. Only one-way
 * conversion exists.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Data;
using System.Globalization;
using SyvaRa.DataObjects;
using System.Windows;

namespace SyvaRa.DataBinding
{
    public class MultiShareCheckboxSelectionConverter : IMultiValueConverter
    {
        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            bool hideCheckbox = (bool)value[0];
            bool targetisSelected = false;
            
            // This is an exact type check, so any row that is not exactly a Member, including a
            // subclass of Member, goes to the Team branch and must cast to Team.
            if (value[3].GetType() == typeof(Member))
            {
                ObservableCollection<int> synchedMembers = (ObservableCollection<int>)value[1];
                Member theMember = (Member)value[3];
                // A row counts as selected when its Id appears anywhere in the list.
                targetisSelected = (synchedMembers.IndexOf(theMember.Id) == -1) ? false : true;
            }
            else
            {
                ObservableCollection<int> synchedTeams = (ObservableCollection<int>)value[2];
                Team theTeam = (Team)value[3];
                targetisSelected = (synchedTeams.IndexOf(theTeam.Id) == -1) ? false : true;
            }

            return targetisSelected;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
