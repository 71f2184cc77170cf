/*
 * One marker track: its MarkerList drawn over the shown span in the upper part, with the time axis
 * of the wave tracks (the width less their 30-pixel button column), and over the whole night in
 * the thin strip below. Clicking a marker selects it (drawn with a white frame); clicking anywhere
 * on the track raises Clicked, so the stack can make it the active track.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BrimeZo
{
    /// <summary>
    /// Interaction logic for MarkerTrack.xaml
    /// </summary>
    public partial class MarkerTrack : UserControl
    {
        public delegate void TrackEvent(MarkerTrack mt);
        public event TrackEvent Clicked;

        public MarkerList markers = new MarkerList();
        public Marker selectedMarker = null;
        public int TrackIndex;

        // The span last drawn, so a deletion can draw it again.
        double shownT1 = 0, shownT2 = 0;
        bool shownLabels = false;

        public MarkerTrack()
        {
            InitializeComponent();
            MouseLeftButtonDown += (s, e) => Clicked?.Invoke(this);
        }

        double AxisWidth()
        {
            return Math.Max(0, (double.IsNaN(Width) ? ActualWidth : Width) - 30);
        }

        /// <summary>
        /// Draws the markers that overlap t1 to t2 seconds, with their labels when showLabels.
        /// </summary>
        public void RefreshEpoch(double t1, double t2, bool showLabels)
        {
            shownT1 = t1;
            shownT2 = t2;
            shownLabels = showLabels;
            EpochGrid.Children.Clear();
            if (t2 <= t1)
                return;

            double w = AxisWidth();
            foreach (Marker m in markers)
            {
                if (m.sec_x2 < t1 || m.sec_x1 > t2)
                    continue;
                double x1 = Math.Max(0, (m.sec_x1 - t1) / (t2 - t1) * w);
                double x2 = Math.Min(w, (m.sec_x2 - t1) / (t2 - t1) * w);

                Border b = new Border();
                b.HorizontalAlignment = HorizontalAlignment.Left;
                b.Margin = new Thickness(x1, 1, 0, 1);
                b.Width = Math.Max(2, x2 - x1);
                b.Background = new SolidColorBrush(Color.FromArgb(140, m.color.R, m.color.G, m.color.B));
                b.BorderBrush = m == selectedMarker ? Brushes.White : new SolidColorBrush(m.color);
                b.BorderThickness = new Thickness(m == selectedMarker ? 2 : 1);
                b.Cursor = Cursors.Hand;
                if (showLabels)
                    b.Child = new TextBlock { Text = m.label, Foreground = Brushes.White, FontSize = 10, Margin = new Thickness(2, 0, 0, 0) };
                Marker marker = m;
                b.MouseLeftButtonDown += (s, e) =>
                {
                    selectedMarker = marker;
                    RefreshEpoch(shownT1, shownT2, shownLabels);
                };
                EpochGrid.Children.Add(b);
            }
        }

        /// <summary>
        /// Draws every marker over the whole night of totEpochs 30-second epochs.
        /// </summary>
        public void RefreshOverview(int totEpochs)
        {
            OverviewGrid.Children.Clear();
            if (totEpochs <= 0)
                return;

            double w = AxisWidth();
            double total = totEpochs * 30.0;
            foreach (Marker m in markers)
            {
                Rectangle r = new Rectangle();
                r.HorizontalAlignment = HorizontalAlignment.Left;
                r.Margin = new Thickness(Math.Max(0, Math.Min(w, m.sec_x1 / total * w)), 0, 0, 0);
                r.Width = Math.Max(1, (m.sec_x2 - m.sec_x1) / total * w);
                r.Fill = new SolidColorBrush(m.color);
                OverviewGrid.Children.Add(r);
            }
        }

        public void DeleteMarker(Marker m)
        {
            markers.Remove(m);
            if (selectedMarker == m)
                selectedMarker = null;
            RefreshEpoch(shownT1, shownT2, shownLabels);
        }
    }
}
