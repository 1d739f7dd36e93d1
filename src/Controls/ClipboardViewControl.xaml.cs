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
    }
}
