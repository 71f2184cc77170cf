/*
 * Code-behind for the tab header; ClosableTab wires up its named title label and close button.
 */
using System.Windows.Controls;

namespace BrimeZo
{
    /// <summary>
    /// Interaction logic for CloseableHeader.xaml
    /// </summary>
    public partial class CloseableHeader : UserControl
    {
        public CloseableHeader()
        {
            InitializeComponent();
        }

    }
}
