/*
 * Chooses the Invitee template for Invitee items and the member template for everything else,
 * including null.
 */
using System.Windows;
using System.Windows.Controls;
using SyvaRa.DataObjects;

namespace SyvaRa
{
    public class DTS : DataTemplateSelector
    {
        public DataTemplate InviteeTemplate { get; set; }
        public DataTemplate MemberTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is Invitee)
            {
                return InviteeTemplate;
            }
            else
            {
                return MemberTemplate;
            }
        }
    }
}
