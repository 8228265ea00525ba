/*
 * Shows a message in a dialog that closes when OK is clicked.
 */
using MahApps.Metro.Controls;
using System.Windows;

namespace SyvaRa
{
    /// <summary>
    /// Interaction logic for MessageWindow.xaml
    /// </summary>
    public partial class MessageWindow : MetroWindow
    {
        /// <summary>
        /// Nothing here reads or sets Message; the constructor writes its argument straight to the
        /// text block.
        /// </summary>
        public string Message
        {
            get;
            set;
        }

        public MessageWindow(string message)
        {
            InitializeComponent();

            MessageTextBlock.Text = message;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
