/*
 * Draws one frequency-profile patch: a polyline over faint vertical guides at 7 to 14 Hz, with a
 * type label and a close button. Callers supply the curve with SetPoints and its category with
 * SetType. After each layout pass the guides and their labels are placed using HztoXPos, which
 * needs an explicit Width. Hovering thickens rectBorder and darkens the gradient, and Select tints
 * the top gradient stop with the type colour. Releasing the mouse on the close button raises Close
 * with the patch, so the owner can remove it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrimeZo
{
    /// <summary>
    /// Interaction logic for patch.xaml
    /// </summary>
    public partial class Patch : UserControl
    {
        public double[] prof;
        /// <summary>
        /// Set only by Select; records whether the patch is currently drawn in its selected tint.
        /// </summary>
        public bool isSelected;
        public Border rectBorder;
        public delegate void GenericEvent(Patch s);
        /// <summary>
        /// Raised with this patch when the close button is released; the patch does not remove
        /// itself, so removal is left to subscribers.
        /// </summary>
        public event GenericEvent Close;
        public double x1;
        public double x2;
        /// <summary>
        /// Last value passed to SetType, stored even when it is neither Spindle nor NonSpindle.
        /// </summary>
        public PatchType swatchType;

        public Patch()
        {
            InitializeComponent();
            this.closeButton.PreviewMouseLeftButtonUp += this.CloseButton_PreviewMouseLeftButtonUp;
            // LayoutUpdated fires after every layout pass, so the guide lines follow any later
            // change of Width.
            this.LayoutUpdated += Swatch_LayoutUpdated;
            this.MouseEnter += Patch_MouseEnter;
            this.MouseLeave += Patch_MouseLeave;
            this.line.Opacity = 0.7;
        }
        /// <summary>
        /// In the highlighted state the border is thicker, the top stop is opaque and the curve is
        /// fully opaque. The plain state restores the constructor's 0.7 curve opacity and the XAML
        /// gradient values. Both states write GradStop1, so a tint set by Select is replaced on the
        /// next hover.
        /// </summary>
        void Highlight(bool isHighlight)
        {
            if (isHighlight)
            {
                rectBorder.BorderThickness = new Thickness(2);
                GradStop1.Color = Color.FromArgb(255, 0x00, 0x00, 0x00);
                GradStop2.Color = Color.FromArgb(85, 0x11, 0x11, 0x11);
                line.Opacity = 1.0;
            }
            else
            {
                rectBorder.BorderThickness = new Thickness(1);
                GradStop1.Color = Color.FromArgb(187, 0x00, 0x00, 00);
                GradStop2.Color = Color.FromArgb(35, 0x11, 0x11, 0x11);
                line.Opacity = 0.7;
            }
        }
        void Patch_MouseLeave(object sender, MouseEventArgs e)
        {
            Highlight(false);
        }
        void Patch_MouseEnter(object sender, MouseEventArgs e)
        {
            Highlight(true);
        }
        void Swatch_LayoutUpdated(object sender, EventArgs e)
        {
            // Width is NaN until it is set explicitly, which makes every position NaN, so the
            // guides stay untouched until then.
            if (!Double.IsNaN(HztoXPos(7)))
            {
                this.line7hz.X1 = HztoXPos(7);
                this.line8hz.X1 = HztoXPos(8);
                this.line9hz.X1 = HztoXPos(9);
                this.line10hz.X1 = HztoXPos(10);
                this.line11hz.X1 = HztoXPos(11);
                this.line12hz.X1 = HztoXPos(12);
                this.line13hz.X1 = HztoXPos(13);
                this.line14hz.X1 = HztoXPos(14);
                this.line7hz.X2 = this.line7hz.X1;
                this.line8hz.X2 = this.line8hz.X1;
                this.line9hz.X2 = this.line9hz.X1;
                this.line10hz.X2 = this.line10hz.X1;
                this.line11hz.X2 = this.line11hz.X1;
                this.line12hz.X2 = this.line12hz.X1;
                this.line13hz.X2 = this.line13hz.X1;
                this.line14hz.X2 = this.line14hz.X1;
                // Each label is shifted left of its line by a fixed number of pixels: 9 for the
                // one-digit label and 12 for the two-digit ones.
                label8hz.Margin = new Thickness(line8hz.X1 - 9, -2, 0, 0);
                label10hz.Margin = new Thickness(line10hz.X1 - 12, -2, 0, 0);
                label12hz.Margin = new Thickness(line12hz.X1 - 12, -2, 0, 0);
                label14hz.Margin = new Thickness(line14hz.X1 - 12, -2, 0, 0);

            }
        }
        /// <summary>
        /// Maps a frequency linearly onto the width: 5 Hz sits at x = 0 and each hertz takes 16/264
        /// of the width, so the right edge is 21.5 Hz. For example, with Width 264, 7 Hz gives (2 *
        /// 16 / 264) * 264 = 32.
        /// </summary>
        public double HztoXPos(double hz)
        {
            double w = Width;

            return ((hz - 5) * 16 / 264) * w;
        }
        public void Select(bool t)
        {
            isSelected = t;
            // The cast needs the label foreground to be a SolidColorBrush, which holds for the
            // XAML default and after SetType.
            if (t) GradStop1.Color = ((SolidColorBrush)typeLabel.Foreground).Color;
            else GradStop1.Color = Color.FromArgb(187, 0x00, 0x00, 0x00);
        }

        private void CloseButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Close?.Invoke(this);
        }

        /// <summary>
        /// Same effect as the control's own MouseEnter and MouseLeave handlers.
        /// </summary>
        public void PatchBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            Highlight(true);
        }

        public void PatchBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            Highlight(false);
        }
        /// <summary>
        /// The points are used as given, in the patch's own coordinates; no HztoXPos scaling is
        /// applied here.
        /// </summary>
        public void SetPoints(PointCollection p)
        {
            line.Points = p;
        }
        /// <summary>
        /// Colours the label and curve by type and sets the label text. Any other PatchType value
        /// leaves the label and curve as they were. The close button takes the outer border's
        /// brush, which is Gray in the XAML.
        /// </summary>
        public void SetType(PatchType t)
        {
            var spinTypeColor = Color.FromArgb(0xFF, 45, 170, 255);
            var nonSpinTypeColor = Color.FromArgb(0xFF, 161, 230, 64);

            if (t == PatchType.Spindle)
            {
                typeLabel.Foreground = new SolidColorBrush(spinTypeColor);
                line.Stroke = new SolidColorBrush(spinTypeColor);
                spinTypeColor.R = (byte)(spinTypeColor.R / 2);
                spinTypeColor.G = (byte)(spinTypeColor.G / 2);
                spinTypeColor.B = (byte)(spinTypeColor.B / 2);
                typeLabel.Content = "Spindle";
            }
            if (t == PatchType.NonSpindle)
            {
                typeLabel.Foreground = new SolidColorBrush(nonSpinTypeColor);
                line.Stroke = new SolidColorBrush(nonSpinTypeColor);
                nonSpinTypeColor.R = (byte)(nonSpinTypeColor.R / 2);
                nonSpinTypeColor.G = (byte)(nonSpinTypeColor.G / 2);
                nonSpinTypeColor.B = (byte)(nonSpinTypeColor.B / 2);
                typeLabel.Content = "Non-Spindle";
            }
            
            swatchType = t;
        
            closeButton.Background = border.BorderBrush;
        }
    }
}
