/*
 * Writes a generated password into the field this control edits: on a button click, it builds a
 * password from the length box and the numbers and symbols switches.
 */
using System.Windows;
using System.Windows.Controls;

using MahApps.Metro.Controls;
using System.Security.Cryptography;
using SyvaRa.DataObjects;

namespace SyvaRa.Custom
{
    /// <summary>
    /// Interaction logic for GeneratePasswordControl.xaml
    /// </summary>
    public partial class GeneratePasswordControl : UserControl
    {
        public GeneratePasswordControl()
        {
            InitializeComponent();
        }

        private void GenerateBtn_Click(object sender, RoutedEventArgs e)
        {
            RecordField rf = (RecordField)this.Tag;

            // Each nullable value is unwrapped with .Value, so all three inputs must be set; the
            // length is truncated to an int.
            rf.Value = Utils.GeneratePassword((int)PassLengthTextBox.Value.Value, NumbersToggleSwitch.IsChecked.Value, SymbolsToggleSwitch.IsChecked.Value);

        }

        
    }

}
