/*
 * The whole-night overview above the tracks: the X-ray (bag) or the spectrogram (bann_grid), one
 * column an epoch and 0 Hz at the top, switched by xHypButton; the hypnogram strip below it; the
 * position bar, the lights-out and lights-on lines and the head-position line over it. A click
 * raises PositionChange with the fraction of the width. A drag, but on an AirMax grid, draws a
 * patch Border on myPatchCanvas, whose Tag is Point(start, end) as fractions of the width, and
 * raises NewPatch: a left-button drag is a Spindle patch, a right-button drag a NonSpindle one.
 * Positions are kept as fractions and placed again when the width changes, which also raises
 * OnScaleChanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrimeZo
{
    /// <summary>
    /// The hypnogram image; besto holds the stages the host hands it.
    /// </summary>
    public class SegmImage : Image
    {
        public int[] besto;
    }

    /// <summary>
    /// Interaction logic for SpectrogramViewer.xaml
    /// </summary>
    public partial class SpectrogramViewer : UserControl
    {
        public delegate void PositionEvent(double x);
        public event PositionEvent PositionChange;
        public delegate void PatchEvent(Border patchBorder, PatchType pt);
        public event PatchEvent NewPatch;
        public delegate void ScaleEvent(object sender, int w);
        public event ScaleEvent OnScaleChanged;
        public delegate void StringEvent(string s);
        public event StringEvent AccelTypeChange;

        public ImageSource bag = null;
        public ImageSource bann_grid = null;
        bool showXray = true;

        double barFraction = 0;
        double lightsOutFraction = -1;
        double lightsOnFraction = -1;

        Point dragStart;
        bool dragging = false;
        Border dragBorder = null;
        PatchType dragType;

        // Hypnogram stages as the host numbers them (1 N1, 2 N2, 3 N3, 4 R, 5 W): their row from the
        // top (W, R, N1, N2, N3) and their colour, those of the stage label.
        static readonly int[] HypRow = { 0, 2, 3, 4, 1, 0 };
        static readonly System.Drawing.Color[] HypColor = { System.Drawing.Color.Black,
            System.Drawing.Color.FromArgb(200, 200, 0), System.Drawing.Color.FromArgb(0, 180, 255),
            System.Drawing.Color.FromArgb(33, 60, 122), System.Drawing.Color.FromArgb(205, 0, 0),
            System.Drawing.Color.FromArgb(200, 0, 155) };

        public SpectrogramViewer()
        {
            InitializeComponent();

            xHypButton.Click += XHypButton_Click;
            spectroArea.MouseDown += SpectroArea_MouseDown;
            spectroArea.MouseMove += SpectroArea_MouseMove;
            spectroArea.MouseUp += SpectroArea_MouseUp;
            spectroArea.SizeChanged += SpectroArea_SizeChanged;

            accelTypeBox.Items.Add("SC7A20");
            accelTypeBox.Items.Add("LIS2DH12");
            accelTypeBox.SelectedIndex = 0;
            accelTypeBox.SelectionChanged += (s, e) => AccelTypeChange?.Invoke((string)accelTypeBox.SelectedItem);
        }

        public void RefreshSpectroOrXray()
        {
            spectroImage.Source = showXray ? bag : bann_grid;
            xHypButton.Content = showXray ? "XR" : "SP";
        }

        private void XHypButton_Click(object sender, RoutedEventArgs e)
        {
            showXray = !showXray;
            RefreshSpectroOrXray();
        }

        public void EnableAccelType()
        {
            accelTypeBox.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// x is the fraction of the width where the bar stands.
        /// </summary>
        public void setBarPos(double x)
        {
            barFraction = x;
            PlaceLines();
        }

        /// <summary>
        /// Lines at the epochs of lights out and lights on; a negative epoch hides its line, and
        /// equal epochs (the host's default 1 and 1) mean no lights, as in SimpleViewer.SetLights.
        /// </summary>
        public void SetLights(int lout, int lon, int totEpochs)
        {
            if (lout == lon)
                lout = lon = -1;
            lightsOutFraction = (lout < 0 || totEpochs <= 0) ? -1 : (double)lout / totEpochs;
            lightsOnFraction = (lon < 0 || totEpochs <= 0) ? -1 : (double)lon / totEpochs;
            PlaceLines();
        }

        void PlaceLines()
        {
            double w = spectroArea.ActualWidth;
            barRect.Margin = new Thickness(barFraction * w, 0, 0, 0);
            lightsOutLine.Visibility = lightsOutFraction < 0 ? Visibility.Collapsed : Visibility.Visible;
            lightsOutLine.Margin = new Thickness(Math.Max(0, lightsOutFraction) * w, 0, 0, 0);
            lightsOnLine.Visibility = lightsOnFraction < 0 ? Visibility.Collapsed : Visibility.Visible;
            lightsOnLine.Margin = new Thickness(Math.Max(0, lightsOnFraction) * w, 0, 0, 0);
        }

        /// <summary>
        /// One column an epoch, one row a stage level, drawn through DirectBitmap; stage 0 stays
        /// empty.
        /// </summary>
        public void createHypnogramBitmap(int[] h)
        {
            using (DirectBitmap db = new DirectBitmap(h.Length, 5))
            {
                for (int i = 0; i < h.Length; i++)
                    if (h[i] > 0)
                        db.SetPixel(i, HypRow[h[i]], HypColor[h[i]]);
                segmImage.Source = BitmapSource.Create(db.Width, db.Height, 96, 96, PixelFormats.Pbgra32, null, db.Bits, db.Width * 4);
            }
        }

        /// <summary>
        /// Draws envelope (values 0 to 1, one an epoch, 1 at the top) as a line into target, shifted
        /// down by yOffset pixels. pwr, when given, sets each epoch's opacity (0 to 1).
        /// </summary>
        public void CreateEnvelopeImage(double[] envelope, double[] pwr, int epochs, Image target, int yOffset, int r, int g, int b)
        {
            int H = 40;
            using (DirectBitmap db = new DirectBitmap(epochs, H))
            {
                int prev = -1;
                for (int i = 0; i < Math.Min(epochs, envelope.Length); i++)
                {
                    if (double.IsNaN(envelope[i]))
                        continue;
                    int y = (int)Math.Round((1 - Math.Max(0, Math.Min(1, envelope[i]))) * (H - 1)) + yOffset;
                    y = Math.Max(0, Math.Min(H - 1, y));
                    if (prev < 0)
                        prev = y;
                    int a = pwr == null ? 255 : (int)(255 * Math.Max(0, Math.Min(1, pwr[i])));
                    for (int j = Math.Min(prev, y); j <= Math.Max(prev, y); j++)
                        db.SetPixel(i, j, System.Drawing.Color.FromArgb(a, a * r / 255, a * g / 255, a * b / 255));
                    prev = y;
                }
                target.Source = BitmapSource.Create(db.Width, db.Height, 96, 96, PixelFormats.Pbgra32, null, db.Bits, db.Width * 4);
            }
        }

        private void SpectroArea_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left && e.ChangedButton != MouseButton.Right)
                return;
            dragStart = e.GetPosition(spectroArea);
            dragType = e.ChangedButton == MouseButton.Right ? PatchType.NonSpindle : PatchType.Spindle;
            dragging = true;
            Focus(); // so the viewer gets the Delete key that removes a patch
            spectroArea.CaptureMouse();
        }

        private void SpectroArea_MouseMove(object sender, MouseEventArgs e)
        {
            double x = Math.Max(0, Math.Min(spectroArea.ActualWidth, e.GetPosition(spectroArea).X));
            // The AirMax grid (after EnableAccelType) lacks the X-ray rows a patch profiles: no patches there.
            if (!dragging || spectroImage.Source == null || accelTypeBox.Visibility == Visibility.Visible || (dragBorder == null && Math.Abs(x - dragStart.X) < 3))
                return;
            if (dragBorder == null)
            {
                Color c = dragType == PatchType.Spindle ? Color.FromArgb(255, 45, 170, 255) : Color.FromArgb(255, 161, 230, 64);
                dragBorder = new Border();
                dragBorder.BorderBrush = new SolidColorBrush(c);
                dragBorder.BorderThickness = new Thickness(1);
                dragBorder.Background = new SolidColorBrush(Color.FromArgb(40, c.R, c.G, c.B));
                dragBorder.Height = myPatchCanvas.ActualHeight;
                myPatchCanvas.Children.Add(dragBorder);
            }
            Canvas.SetLeft(dragBorder, Math.Min(x, dragStart.X));
            dragBorder.Width = Math.Abs(x - dragStart.X);
        }

        private void SpectroArea_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!dragging)
                return;
            dragging = false;
            spectroArea.ReleaseMouseCapture();
            double w = spectroArea.ActualWidth;

            if (dragBorder == null)
            {
                if (e.ChangedButton == MouseButton.Left)
                    PositionChange?.Invoke(dragStart.X / w);
                return;
            }

            Border b = dragBorder;
            dragBorder = null;
            double left = Canvas.GetLeft(b);
            b.Tag = new Point(left / w, (left + b.Width) / w);
            NewPatch?.Invoke(b, dragType);
        }

        private void SpectroArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double w = spectroArea.ActualWidth;
            foreach (UIElement el in myPatchCanvas.Children)
            {
                if (el is Border b && b.Tag is Point p)
                {
                    Canvas.SetLeft(b, p.X * w);
                    b.Width = (p.Y - p.X) * w;
                    b.Height = myPatchCanvas.ActualHeight;
                }
            }
            HeadPosLine.Width = w;
            PlaceLines();
            if (e.WidthChanged)
                OnScaleChanged?.Invoke(this, (int)w);
        }
    }
}
