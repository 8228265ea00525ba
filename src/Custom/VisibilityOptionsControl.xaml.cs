/*
 * Lets the user pick how a field is displayed. Each of three buttons writes "text", "password" or
 * "secret" into the Type of the object held in Tag, then closes the ShowHidePopup that hosts the
 * control. A RecordTypeField gets only its Type changed. A RecordField also gets IsMask, which is
 * cleared for text and set for the other two modes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using MahApps.Metro.Controls;
using SyvaRa.DataObjects;


namespace SyvaRa.Custom
{
    /// <summary>
    /// Interaction logic for VisibilityOptionsControl.xaml
    /// </summary>
    public partial class VisibilityOptionsControl : UserControl
    {
        

        public VisibilityOptionsControl()
        {
            InitializeComponent();
        }

        private void btnVisible_Click(object sender, RoutedEventArgs e)
        {
            // The check needs an exact type match, so a subclass of either type falls through both
            // branches and is left unchanged; a null Tag throws here.
            if (Tag.GetType() == typeof(RecordTypeField))
            {
                (Tag as RecordTypeField).Type = "text";
            } else if (Tag.GetType() == typeof(RecordField))
            {
                (Tag as RecordField).Type = "text";
                (Tag as RecordField).IsMask = false;
            }
            // Climbs three logical parents up from this control and passes that ancestor and the
            // name ShowHidePopup to TreeHelper.FindChild to get the popup to close.
            var popup = TreeHelper.FindChild<Popup>(LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(this))), "ShowHidePopup");
            popup.IsOpen = false;
        }

        private void btnInVisible_Click(object sender, RoutedEventArgs e)
        {
            if (Tag.GetType() == typeof(RecordTypeField))
            {
                (Tag as RecordTypeField).Type = "password";
            } else if (Tag.GetType() == typeof(RecordField))
            {
                (Tag as RecordField).Type = "password";
                (Tag as RecordField).IsMask = true;
            }
            var popup = TreeHelper.FindChild<Popup>(LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(this))), "ShowHidePopup");
            popup.IsOpen = false;
        }

        private void btnSecret_Click(object sender, RoutedEventArgs e)
        {
            // Secret is masked the same way as password; only the Type string tells them apart.
            if (Tag.GetType() == typeof(RecordTypeField))
            {
                (Tag as RecordTypeField).Type = "secret";
            } else if (Tag.GetType() == typeof(RecordField))
            {
                (Tag as RecordField).Type = "secret";
                (Tag as RecordField).IsMask = true;
            }
            var popup = TreeHelper.FindChild<Popup>(LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(LogicalTreeHelper.GetParent(this))), "ShowHidePopup");
            popup.IsOpen = false;
        }
    }
}
