using System.Windows;
using System.Windows.Controls;

namespace SmartClipboardBRIVERIA.Controls
{
    /// <summary>The item list, each item shown by ClipboardItemControl3, and the popup that shows one item whole.</summary>
    public partial class ClipboardViewControl : UserControl
    {
        public ClipboardViewControl()
        {
            InitializeComponent();
        }

        private void buttonClosePopup_Click(object sender, RoutedEventArgs e)
        {
            popupListViewItem.IsOpen = false;
        }
    }
}
