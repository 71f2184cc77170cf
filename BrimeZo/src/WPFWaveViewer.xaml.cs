/*
 * One track of the track manager. SimpleViewer draws its signals into waveImage2 (MainGrid), over
 * which sit the header labels, the y-tick labels, a position cursor and the selection band; a
 * column of buttons on the right raises TrackUp, TrackDown, TrackPropertiesButtonClick and
 * TrackClosed, and XZoomButton switches envelopes between the whole night and the current span.
 * Dragging over the wave selects a range of MainGrid pixels (BeginSelection on press, NewSelection
 * on release) and a double-click raises TrackDoubleClick.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrimeZo
{
    /// <summary>
    /// Interaction logic for WPFWaveViewer.xaml
    /// </summary>
    public partial class WPFWaveViewer : UserControl
    {
        public delegate void TrackEvent(WPFWaveViewer sender);
        public event TrackEvent TrackUp;
        public event TrackEvent TrackDown;
        public event TrackEvent TrackClosed;
        public event TrackEvent TrackPropertiesButtonClick;
        public event TrackEvent TrackDoubleClick;
        public event TrackEvent MustRedraw;

        public delegate void RangeEvent(WPFWaveViewer sender, double x1, double x2);
        public event RangeEvent BeginSelection;
        public event RangeEvent NewSelection;

        public string trackUID;
        public List<MySignal> signals = new List<MySignal>();

        /// <summary>
        /// Signals drawn only as a colour: where one falls below its threshold of the same index,
        /// the main signal takes that signal's colour.
        /// </summary>
        public List<MySignal> referenceSignals = new List<MySignal>();
        public List<double> referenceThresholds = new List<double>();

        /// <summary>
        /// The track's bitmap (grid and tick lines) that the first signal builds and every signal
        /// draws onto.
        /// </summary>
        public byte[] pixels;

        /// <summary>
        /// Sample span of the last draw of an envelope.
        /// </summary>
        public int envelopeDrawX1;
        public int envelopeDrawX2;

        /// <summary>
        /// Selected range in MainGrid pixels, X where the drag began and Y where it ended. A
        /// negative X means no selection.
        /// </summary>
        public Point SelectionRange = new Point(-1, -1);
        bool selecting = false;

        string header;

        public WPFWaveViewer()
        {
            InitializeComponent();
            UpButton.Click += (s, e) => TrackUp?.Invoke(this);
            DownButton.Click += (s, e) => TrackDown?.Invoke(this);
            PropertiesButton.Click += (s, e) => TrackPropertiesButtonClick?.Invoke(this);
            CloseButton.Click += (s, e) => TrackClosed?.Invoke(this);
            XZoomButton.Click += XZoomButton_Click;
            MainGrid.MouseLeftButtonDown += MainGrid_MouseLeftButtonDown;
            MainGrid.MouseMove += MainGrid_MouseMove;
            MainGrid.MouseLeftButtonUp += MainGrid_MouseLeftButtonUp;
            MainGrid.LostMouseCapture += MainGrid_LostMouseCapture;
        }

        /// <summary>
        /// The name the host finds the track by. A track without labels of its own
        /// (CreateHeaderLabels) shows it as its label.
        /// </summary>
        public string Header
        {
            get { return header; }
            set
            {
                header = value;
                if (headerPanel.Children.Count == 0)
                    headerPanel.Children.Add(new TextBlock { Text = value, Foreground = Brushes.LightGray });
            }
        }

        public void CreateHeaderLabels(string[] names, Color[] colors)
        {
            headerPanel.Children.Clear();
            for (int i = 0; i < names.Length; i++)
                headerPanel.Children.Add(new TextBlock { Text = names[i], Foreground = new SolidColorBrush(colors[i]), Margin = new Thickness(0, 0, 8, 0) });
        }

        /// <summary>
        /// Labels each tick at its pixel row; ticks outside the track have a null row.
        /// </summary>
        public void SetYTicks(double[] ticks, double?[] pixelticks)
        {
            yTicksCanvas.Children.Clear();
            for (int i = 0; i < ticks.Length; i++)
            {
                if (pixelticks[i] == null) continue;
                TextBlock t = new TextBlock { Text = ticks[i].ToString(), FontSize = 9, Foreground = Brushes.Gray };
                Canvas.SetLeft(t, 2);
                Canvas.SetTop(t, Math.Max(0, pixelticks[i].Value - 12));
                yTicksCanvas.Children.Add(t);
            }
        }

        /// <summary>
        /// The cursor marks the shown position within a whole-night envelope, g being the fraction
        /// of the night, so other tracks do not show it.
        /// </summary>
        public void SetCursorFraction(double g)
        {
            if (signals.Count == 0 || !signals[0].isEnvelope || signals[0].envelopeZoom) return;
            cursorLine.Margin = new Thickness(g * MainGrid.Width, 0, 0, 0);
            cursorLine.Visibility = Visibility.Visible;
        }

        public void HideCursor()
        {
            cursorLine.Visibility = Visibility.Collapsed;
        }

        public void selectPixelRange(double x1, double x2)
        {
            SelectionRange = new Point(x1, x2);
            selectionRect.Margin = new Thickness(Math.Min(x1, x2), 0, 0, 0);
            selectionRect.Width = Math.Max(1, Math.Abs(x2 - x1));
            selectionRect.Visibility = Visibility.Visible;
        }

        public void ClearSelection()
        {
            SelectionRange = new Point(-1, -1);
            selectionRect.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Envelopes are redrawn in the other view; the host redraws on MustRedraw.
        /// </summary>
        private void XZoomButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (MySignal s in signals)
            {
                s.envelopeZoom = !s.envelopeZoom;
                s.envelopeDirty = true;
            }
            MustRedraw?.Invoke(this);
        }

        /// <summary>
        /// The event is left unhandled so that TrackManager can still start a resize; when it
        /// does, it takes the mouse capture and the selection is dropped.
        /// </summary>
        private void MainGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                ClearSelection();
                TrackDoubleClick?.Invoke(this);
                return;
            }
            double x = e.GetPosition(MainGrid).X;
            selecting = true;
            MainGrid.CaptureMouse();
            selectPixelRange(x, x);
            BeginSelection?.Invoke(this, x, x);
        }

        private void MainGrid_MouseMove(object sender, MouseEventArgs e)
        {
            if (!selecting) return;
            double x = Math.Max(0, Math.Min(MainGrid.ActualWidth, e.GetPosition(MainGrid).X));
            selectPixelRange(SelectionRange.X, x);
        }

        private void MainGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!selecting) return;
            selecting = false;
            MainGrid.ReleaseMouseCapture();
            NewSelection?.Invoke(this, SelectionRange.X, SelectionRange.Y);
        }

        private void MainGrid_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (!selecting) return;
            selecting = false;
            ClearSelection();
        }
    }
}
