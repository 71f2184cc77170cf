/*
 * A modal RGB picker. Three sliders drive a preview and SelectedColor, and OK or Cancel sets
 * DialogResult, which tells the caller whether to read SelectedColor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrimeZo
{
    public partial class ColorPickerWindow : Window
    {
        public Color SelectedColor { get; private set; }

        public ColorPickerWindow(Color initial)
        {
            InitializeComponent();
            sliderR.Value = initial.R;
            sliderG.Value = initial.G;
            sliderB.Value = initial.B;
            // Setting a slider fires ValueChanged only if its value actually changes. An all-black
            // initial colour leaves all three at zero and fires nothing, so this explicit call
            // fills in the preview and labels.
            UpdatePreview();
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            // The cast truncates, so a slider at 127.9 gives 127.
            byte r = (byte)sliderR.Value;
            byte g = (byte)sliderG.Value;
            byte b = (byte)sliderB.Value;
            SelectedColor = Color.FromRgb(r, g, b);
            colorPreview.Background = new SolidColorBrush(SelectedColor);
            labelR.Content = r.ToString();
            labelG.Content = g.ToString();
            labelB.Content = b.ToString();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
