/*
 * Shows a row of thirteen fixed colour swatches, with the selected one drawn larger. Selection has
 * no separate field; it is stored in the swatch size, and getSelectedColor finds it by looking for
 * the larger width. The first swatch, white, starts selected.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace BrimeZo
{
    public partial class ColorPicker : UserControl
    {
        /// <summary>
        /// w is the side of an unselected swatch and sw the side of the selected one. The two must
        /// differ, or getSelectedColor cannot tell which swatch is selected.
        /// </summary>
        int w = 16;
        int sw = 22;
        public ColorPicker()
        {
            InitializeComponent();

            string[] clrs = new string[] {"#FFFFFF",
                                "#eef34d",
                                "#dadb9c",
                                "#e8a71a",
                                "#e84646",
                                "#d148cc",
                                "#9d58c5",
                                "#3535da",
                                "#0099ff",
                                "#6af0f0",
                                "#47e1a4",
                                "#44a344",
                                "#c2ee6a"};

            int i = 0;
            foreach (string clr in clrs)
            {
                Color clrB = (Color)ColorConverter.ConvertFromString(clr);
                System.Windows.Shapes.Rectangle r = new System.Windows.Shapes.Rectangle();
                r.Width = w;
                r.Height = w;
                r.Fill = new SolidColorBrush(clrB);
                r.Margin = new System.Windows.Thickness(1);
                r.MouseEnter += R_MouseEnter;
                r.MouseLeave += R_MouseLeave;
                r.MouseDown += R_MouseDown;
                r.StrokeThickness = 0;
                // The white stroke has zero thickness, so it is never drawn.
                r.Stroke = new SolidColorBrush(Colors.White);
                // Makes the first swatch the initial selection.
                if (i==0)
                {
                    r.Width = sw;
                    r.Height = sw;
                }
                ColorPanel.Children.Add(r);
                i++;
            }
        }

        /// <summary>
        /// Returns the colour of the first swatch whose width equals sw, or white if there is none.
        /// For example, after the fourth swatch is clicked its width is 22, so its colour is
        /// returned.
        /// </summary>
        public Color getSelectedColor()
        {
            foreach (System.Windows.Shapes.Rectangle child in ColorPanel.Children)
            {
                if (child.Width == sw) return ((SolidColorBrush)child.Fill).Color;
            }
            return Colors.White;
        }

        private void R_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Shrinks every swatch before enlarging the clicked one, so exactly one swatch stays
            // selected.
            foreach (System.Windows.Shapes.Rectangle child in ColorPanel.Children)
            {
                child.Width = w;
                child.Height = w;
            }
            var r = (System.Windows.Shapes.Rectangle)sender;
            r.Width = sw;
            r.Height = sw;
        }

        private void R_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var r = (System.Windows.Shapes.Rectangle)sender;
        }

        private void R_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var r = (System.Windows.Shapes.Rectangle)sender;
        }
    }
}
