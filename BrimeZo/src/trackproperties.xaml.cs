/*
 * Modal dialog that edits a track's filter cut-offs and five colours. The caller fills the boxes
 * with SetFilterValues and, after a true DialogResult, reads the values back through the getters.
 * OK and Return close the dialog only when both cut-offs parse as numbers, while Cancel and Escape
 * close it with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrimeZo
{
    /// <summary>
    /// Interaction logic for TrackProperties.xaml
    /// </summary>
    public partial class TrackProperties : Window
    {
        public TrackProperties()
        {
            InitializeComponent();
            buttonOK.Click += ButtonOK_Click;
            buttonCancel.Click += ButtonCancel_Click;
            this.PreviewKeyUp += TrackProperties_PreviewKeyUp;
        }

        private void TrackProperties_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) ButtonCancel_Click(null, null);
            if (e.Key == Key.Return) ButtonOK_Click(null, null);

        }

        /// <summary>
        /// Both getters parse with the current culture and throw on text that is not a number,
        /// which ButtonOK_Click tests before closing.
        /// </summary>
        public double GetLowCutFrequency() {
            return Double.Parse(cutLo.Text);
        }

        public double GetHighCutFrequency()
        {
            return Double.Parse(cutHi.Text);
        }

        /// <summary>
        /// Indices 0 to 4 map to the five pickers and any other index gives black. A picker with no
        /// colour selected makes Value throw.
        /// </summary>
        public Color GetColor(int j)
        {
            if (j == 0) return colorPicker1.SelectedColor.Value;
            if (j == 1) return colorPicker2.SelectedColor.Value;
            if (j == 2) return colorPicker3.SelectedColor.Value;
            if (j == 3) return colorPicker4.SelectedColor.Value;
            if (j == 4) return colorPicker5.SelectedColor.Value;
            return Colors.Black;
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Both values are parsed only to test them; on any failure the message is shown and the
        /// dialog stays open.
        /// </summary>
        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Double a = GetLowCutFrequency();
                Double b = GetHighCutFrequency();
                
            }
            catch(Exception)
            {
                MessageBox.Show("Please enter valid numbers as frequency");
                return;
            }
            
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// ToString uses the current culture, matching the parsing in the getters.
        /// </summary>
        public void SetFilterValues(double a, double b)
        {
            cutLo.Text = a.ToString();
            cutHi.Text = b.ToString();
        }
    }
}
