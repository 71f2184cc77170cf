/*
 * The viewer's Application. App.xaml holds the shared resources (darkGray for unselected tab
 * headers, CheckBoxStyle2 for the side panel's check boxes) and starts MainWindow.
 */
using System.Windows;

namespace BrimeZo
{
    public partial class HDViewer : Application
    {
    }
}
