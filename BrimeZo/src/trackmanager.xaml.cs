/*
 * Stacks wave-viewer tracks in a single-column Grid, one auto-height row per track, and relays
 * each track's events upward so the host handles properties, double-clicks, redraws and new
 * selections. It also keeps rules across tracks: only one track holds a selection, heights are
 * rescaled to fill the control, and tracks are reordered by swapping rows. Dragging the 20-pixel
 * band at the border between two neighbours resizes that pair. MouseMove detects the band and sets
 * the cursor, MouseDown captures the mouse, later moves trade height within the pair, and MouseUp
 * releases the capture and reports the final sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrimeZo
{
    /// <summary>
    /// Interaction logic for TrackManager.xaml
    /// </summary>
    public partial class TrackManager : UserControl
    {
        public delegate void TracksEvent(WPFWaveViewer[] wvs);

        /// <summary>
        /// Raised with null when any track's height may have changed, with the two resized
        /// neighbours after a drag ends, and with the pair plus true on each move during a drag.
        /// </summary>
        public delegate void TracksResizedEvent(WPFWaveViewer[] wvs, bool duringDrag = false);
        public event TracksResizedEvent TracksResized; //nasty hack with the optional argument

        public delegate void TrackEvent(WPFWaveViewer sender);
        public event TrackEvent TrackPropertiesButtonClick;
        public event TrackEvent TrackDoubleClick;
        public event TrackEvent MustRedraw;

        public delegate void RangeEvent(WPFWaveViewer sender, double x1, double x2);
        public event RangeEvent NewSelection;

        /// <summary>
        /// stretching is true between MouseDown and MouseUp, and stretchok is true while the
        /// pointer is over a resize band. The two row numbers name the upper and lower track of the
        /// pair being resized.
        /// </summary>
        bool stretching = false;
        bool stretchok = false;
        int stretchRowA = -1;   // row numbers of the resizable tracks
        int stretchRowB = -1;

        /// <summary>
        /// Pointer position of the last processed move, so each move applies only the change since
        /// the previous one.
        /// </summary>
        Point stretchStartPoint;

        public TrackManager()
        {
            InitializeComponent();
            this.MouseMove += TrackManager_MouseMove;
            this.MouseDown += TrackManager_MouseDown;
            this.MouseUp += TrackManager_MouseUp;
        }

        /// <summary>
        /// Each track starts 100 pixels high in a new Auto row at the bottom. Removals leave their
        /// rows behind, so rows follow the order of Children but may skip numbers.
        /// </summary>
        public void AddTrack(WPFWaveViewer wv)
        {
            RowDefinition rd = new RowDefinition();
            wv.SnapsToDevicePixels = true;
            wv.UseLayoutRounding = true;
            wv.Height = 100;
            wv.TrackUp += Wv_TrackUp;
            wv.TrackDown += Wv_TrackDown;
            wv.TrackClosed += Wv_TrackClosed;
            wv.TrackPropertiesButtonClick += Wv_TrackPropertiesButtonClick;
            wv.TrackDoubleClick += Wv_TrackDoubleClick;
            wv.MustRedraw += Wv_MustRedraw;
            wv.NewSelection += Wv_NewSelection;
            wv.BeginSelection += Wv_BeginSelection;
            rd.Height = new GridLength(1, GridUnitType.Auto);
            wv.VerticalAlignment = VerticalAlignment.Top;
            TracksHolder.RowDefinitions.Add(rd);
            Grid.SetRow(wv, TracksHolder.RowDefinitions.Count - 1);
            TracksHolder.Children.Add(wv);
        }

        private void Wv_TrackDoubleClick(WPFWaveViewer sender)
        {
            TrackDoubleClick?.Invoke(sender);
        }

        /// <summary>
        /// Returns the range of the first track whose SelectionRange.X is non-negative, a negative
        /// X counting as no selection. Returns null when no track has one.
        /// </summary>
        public Point? GetSelection()
        {
            foreach (WPFWaveViewer w in TracksHolder.Children)
                if (w.SelectionRange.X >= 0) return w.SelectionRange;
            return null;
        }

        /// <summary>
        /// Runs when a track starts a selection, so at most one track holds a range and
        /// GetSelection has a single answer.
        /// </summary>
        private void Wv_BeginSelection(WPFWaveViewer sender, double x1, double x2)
        {
            //clear all other selectionranges;
            foreach (WPFWaveViewer w in TracksHolder.Children)
                if (w != sender) w.ClearSelection();
        }

        /// <summary>
        /// Moves the cursor only on tracks whose first signal is an envelope that is not zoomed.
        /// Every track must have at least one signal.
        /// </summary>
        public void SetEnvelopesCursorFraction(double g)
        {
            foreach (WPFWaveViewer w in TracksHolder.Children)
                if (w.signals[0].isEnvelope && !w.signals[0].envelopeZoom)
                    w.SetCursorFraction(g);
        }

        public void ClearSelections()
        {
            foreach (WPFWaveViewer w in TracksHolder.Children)
            {
                w.ClearSelection();
            }
        }

        private void Wv_NewSelection(WPFWaveViewer sender, double x1, double x2)
        {
            NewSelection?.Invoke(sender, x1, x2);
        }

        /// <summary>
        /// Swaps the track with the one below by reinserting it one index later. It then gives
        /// every child the row of its index so the rows follow the new order; the last track
        /// stays put.
        /// </summary>
        private void Wv_TrackDown(WPFWaveViewer sender)
        {
            int currentrow = TracksHolder.Children.IndexOf(sender);
            if (currentrow == TracksHolder.Children.Count - 1) return;
            TracksHolder.Children.RemoveAt(currentrow);
            TracksHolder.Children.Insert(currentrow + 1, sender);
            for (int i = 0; i < TracksHolder.Children.Count; i++)
                Grid.SetRow(TracksHolder.Children[i], i);
        }

        /// <summary>
        /// Mirror of Wv_TrackDown: a track that is not found, or is already at the top, stays where
        /// it is.
        /// </summary>
        private void Wv_TrackUp(WPFWaveViewer sender)
        {
            int currentrow = TracksHolder.Children.IndexOf(sender);
            if (currentrow == -1) return;
            if (currentrow == 0) return;
            TracksHolder.Children.RemoveAt(currentrow);
            TracksHolder.Children.Insert(currentrow - 1, sender);
            for (int i = 0; i < TracksHolder.Children.Count; i++)
                Grid.SetRow(TracksHolder.Children[i], i);
        }

        private void Wv_MustRedraw(WPFWaveViewer sender)
        {
            MustRedraw?.Invoke(sender);
        }

        private void Wv_TrackPropertiesButtonClick(WPFWaveViewer sender)
        {
            TrackPropertiesButtonClick?.Invoke(sender);
        }

        public void RemoveAllTracks()
        {
            TracksHolder.Children.Clear();
        }

        /// <summary>
        /// Both removal paths rescale the remaining tracks so they fill the control again.
        /// </summary>
        public void RemoveTrack(WPFWaveViewer wv)
        {
            TracksHolder.Children.Remove(wv);
            EnsureAllTracksVisible();
        }

        private void Wv_TrackClosed(WPFWaveViewer sender)
        {
            TracksHolder.Children.Remove(sender);
            EnsureAllTracksVisible();
        }

        /// <summary>
        /// Each track's MainGrid is kept 30 pixels narrower than the track itself.
        /// </summary>
        public void SetWidth(double w)
        {
            foreach (WPFWaveViewer wv in TracksHolder.Children)
            {
                wv.Width = w;
                wv.MainGrid.Width = wv.Width - 30;
            }
        }

        /// <summary>
        /// Restores every signal's display range to the physical minimum and maximum from its EDF
        /// header, using the first header value. Signals whose PhysicalMinimum value is null keep
        /// their current range.
        /// </summary>
        public void ResetZooms()
        {
            foreach (WPFWaveViewer wv in TracksHolder.Children)
            {
                foreach (MySignal s in wv.signals)
                {
                    if (s.edfSignal.PhysicalMinimum.Value != null)
                    {
                        s.physMin = s.edfSignal.PhysicalMinimum.Value[0];
                        s.physMax = s.edfSignal.PhysicalMaximum.Value[0];
                    }
                }
            }
        }

        /// <summary>
        /// Height is divided with truncation, so a few pixels can stay unused: 605 pixels over 4
        /// tracks gives 151 each, 604 in all. Raising TracksResized with null signals that all
        /// tracks changed.
        /// </summary>
        public void EqualizeTrackHeights()
        {
            double h = this.ActualHeight;
            foreach (WPFWaveViewer wv in TracksHolder.Children)
            {
                wv.Height = (int)(h / TracksHolder.Children.Count);
            }
            TracksResized?.Invoke(null);
        }

        /// <summary>
        /// Scales every track by the ratio of the control's height to the tracks' total, with a
        /// 20-pixel floor. For example, three 100-pixel tracks in a 600-pixel control become 200
        /// each. Truncation and the floor can leave the sum slightly off the target. With no tracks
        /// nothing changes, but the event still fires.
        /// </summary>
        public void EnsureAllTracksVisible()
        {
            double h = this.ActualHeight;
            double rh = 0;
            foreach (WPFWaveViewer wv in TracksHolder.Children)
            {
                rh += wv.Height;
            }
            if (rh != h)
            {
                foreach (WPFWaveViewer wv in TracksHolder.Children)
                {
                    wv.Height = Math.Max(20, (int)((wv.Height / rh) * h));
                }
            }
            TracksResized?.Invoke(null);
        }

        /// <summary>
        /// Releases the capture taken in MouseDown, rescales to fill the control and marks every
        /// envelope signal dirty. Only then does it report the resized pair, without the drag flag.
        /// </summary>
        private void TrackManager_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (stretching)
            { 
                this.ReleaseMouseCapture();
                EnsureAllTracksVisible();
                foreach (WPFWaveViewer wv in TracksHolder.Children)
                    foreach (MySignal s in wv.signals)
                        if (s.isEnvelope) s.envelopeDirty = true;
                WPFWaveViewer[] wtt = new WPFWaveViewer[2];
                wtt[0] = (WPFWaveViewer)TracksHolder.Children[stretchRowA];
                wtt[1] = (WPFWaveViewer)TracksHolder.Children[stretchRowB];
                TracksResized?.Invoke(wtt);
                stretching = false;
            }
        }

        /// <summary>
        /// A drag starts only when the last mouse move left the pointer over a resize band.
        /// Capturing the mouse keeps moves arriving even when the pointer leaves the control.
        /// </summary>
        private void TrackManager_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (stretchok)
            {
                if (!stretching)
                {
                    stretchStartPoint = e.GetPosition(this);
                    stretching = true;
                    this.CaptureMouse();
                }
            }
        }

        private void TrackManager_MouseMove(object sender, MouseEventArgs e)
        {
            if (stretching)
            {
                WPFWaveViewer wt, wb;
                wt = (WPFWaveViewer)TracksHolder.Children[stretchRowA];
                wb = (WPFWaveViewer)TracksHolder.Children[stretchRowB];
                double wth = wt.Height;
                double wbh = wb.Height;
                Point p = e.GetPosition(this);
                // A positive dif means the pointer moved up, so the upper track shrinks and the
                // lower one grows by the same amount.
                var dif = (stretchStartPoint.Y - p.Y);
                var newtop = wth - dif;
                var newbot = wbh + dif;
                // Each clamp holds one track at 20 pixels and gives the rest of the pair's total
                // to the other. For example, top 100 and bottom 80 dragged down by 70 gives 170
                // and 10, so bottom becomes 20 and top becomes 160.
                if (newbot < 20) { newbot = 20; newtop = wth + wbh - newbot; }
                if (newtop < 20) { newtop = 20; newbot = wth + wbh - newtop; }
                wt.Height = (int)newtop;
                wb.Height = (int)newbot;
                // Resetting the start point makes the next move incremental.
                stretchStartPoint = p;

                WPFWaveViewer[] wtt = new WPFWaveViewer[2];
                wtt[0] = wt;
                wtt[1] = wb;
                // The true flag marks an update during the drag, unlike the final report on
                // MouseUp.
                TracksResized?.Invoke(wtt,true);
            }
            else
            {
                // No drag is active, so every track is hit-tested to decide whether the pointer
                // lies in a resize band.
                stretchok = false;
                int bandHeight = 20;//in pixels
                for (int i = 0; i < TracksHolder.Children.Count; i++)
                {
                    UIElement v = TracksHolder.Children[i];
                    if (v is WPFWaveViewer)
                    {
                        WPFWaveViewer w = (WPFWaveViewer)v;
                        var hitTestResult = VisualTreeHelper.HitTest(w, e.GetPosition(w));
                        if (hitTestResult != null)
                        {
                            Point p = e.GetPosition(w);
                            // The band covers the bottom 20 pixels of any track but the last,
                            // pairing it with the next one, or the top 20 pixels of any track but
                            // the first, pairing it with the previous one. The rightmost 20 pixels
                            // never count. The loop does not stop at a match, so a later track
                            // overrides an earlier one.
                            if (p.X < w.ActualWidth - 20)
                                if (p.Y > w.ActualHeight - bandHeight && i < TracksHolder.Children.Count - 1)
                                {
                                    stretchRowA = i;
                                    stretchRowB = i + 1;
                                    stretchok = true;
                                }
                                else if (p.Y < bandHeight && i >= 1)
                                {
                                    stretchRowA = i - 1;
                                    stretchRowB = i;
                                    stretchok = true;
                                }
                        }
                    }
                }
                if (stretchok) this.Cursor = Cursors.SizeNS;
                else this.Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// The pixel range is applied to the first track only.
        /// </summary>
        public void selectRange(double x1, double x2)
        {
            if (TracksHolder.Children.Count == 0) return;
            WPFWaveViewer w = (WPFWaveViewer)TracksHolder.Children[0];
            w.selectPixelRange(x1, x2);
        }

        /// <summary>
        /// Both lookups return the first track with an equal header or UID, or null when none
        /// matches.
        /// </summary>
        public WPFWaveViewer GetTrackByHeader(string h)
        {
            foreach (var v in TracksHolder.Children)
                if (v is WPFWaveViewer)
                {
                    WPFWaveViewer w = (WPFWaveViewer)v;
                    if (w.Header == h) return w;
                }
            return null;
        }

        public WPFWaveViewer GetTrackByUID(string uid)
        {
            foreach (var v in TracksHolder.Children)
                if (v is WPFWaveViewer)
                {
                    WPFWaveViewer w = (WPFWaveViewer)v;
                    if (w.trackUID == uid) return w;
                }
            return null;
        }
    }
}
