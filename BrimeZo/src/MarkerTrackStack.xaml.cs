/*
 * The marker tracks, stacked top to bottom, one of them active (drawn lighter). Track indexes
 * follow the stack order and close up when a track is removed. Where a method takes a track index,
 * -1 means the active track. A marker added while there is no track gets a new one.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrimeZo
{
    /// <summary>
    /// Interaction logic for MarkerTrackStack.xaml
    /// </summary>
    public partial class MarkerTrackStack : UserControl
    {
        public delegate void TrackEvent(MarkerTrack mt);
        public event TrackEvent TrackAdded;
        public event TrackEvent TrackRemoved;
        public delegate void IndexEvent(int index);
        public event IndexEvent ActiveIndexChanged;

        static readonly Brush ActiveBrush = new SolidColorBrush(Color.FromArgb(255, 0x40, 0x40, 0x40));
        static readonly Brush InactiveBrush = new SolidColorBrush(Color.FromArgb(255, 0x20, 0x20, 0x20));

        List<MarkerTrack> tracks = new List<MarkerTrack>();
        double trackWidth = double.NaN;

        public int Count { get { return tracks.Count; } }
        public int ActiveIndex { get; private set; } = -1;

        public MarkerTrackStack()
        {
            InitializeComponent();
        }

        MarkerTrack GetTrack(int index)
        {
            if (index == -1)
                index = ActiveIndex;
            return (index >= 0 && index < tracks.Count) ? tracks[index] : null;
        }

        public MarkerTrack AddTrack()
        {
            MarkerTrack mt = new MarkerTrack();
            mt.TrackIndex = tracks.Count;
            mt.Width = trackWidth;
            mt.Clicked += (t) => SetActive(t.TrackIndex);
            tracks.Add(mt);
            TracksPanel.Children.Add(mt);
            TrackAdded?.Invoke(mt);
            SetActive(mt.TrackIndex);
            return mt;
        }

        public void RemoveTrack(int index)
        {
            MarkerTrack mt = GetTrack(index);
            if (mt == null)
                return;
            tracks.Remove(mt);
            TracksPanel.Children.Remove(mt);
            for (int i = 0; i < tracks.Count; i++)
                tracks[i].TrackIndex = i;
            int active = ActiveIndex > mt.TrackIndex ? ActiveIndex - 1 : ActiveIndex;
            SetActive(System.Math.Min(active, tracks.Count - 1));
            TrackRemoved?.Invoke(mt);
        }

        public void SetActive(int index)
        {
            ActiveIndex = index;
            for (int i = 0; i < tracks.Count; i++)
                tracks[i].Background = i == index ? ActiveBrush : InactiveBrush;
            ActiveIndexChanged?.Invoke(index);
        }

        public void AddMarker(Marker m, int trackIndex)
        {
            if (tracks.Count == 0)
                AddTrack();
            GetTrack(trackIndex)?.markers.Add(m);
        }

        public void DeleteMarker(Marker m, int trackIndex)
        {
            GetTrack(trackIndex)?.DeleteMarker(m);
        }

        public void DeleteSelectedMarker(int trackIndex)
        {
            MarkerTrack mt = GetTrack(trackIndex);
            if (mt != null && mt.selectedMarker != null)
                mt.DeleteMarker(mt.selectedMarker);
        }

        /// <summary>
        /// Draws track trackIndex's markers between t1 and t2 seconds.
        /// </summary>
        public void RefreshEpoch(double t1, double t2, int epochsize, bool showLabels, int trackIndex)
        {
            GetTrack(trackIndex)?.RefreshEpoch(t1, t2, showLabels);
        }

        /// <summary>
        /// Draws the whole-night strip of track trackIndex, or of every track for -2.
        /// </summary>
        public void RefreshOverview(int totEpochs, int trackIndex)
        {
            if (trackIndex == -2)
                foreach (MarkerTrack mt in tracks)
                    mt.RefreshOverview(totEpochs);
            else
                GetTrack(trackIndex)?.RefreshOverview(totEpochs);
        }

        public void SetWidth(double w)
        {
            trackWidth = w;
            foreach (MarkerTrack mt in tracks)
                mt.Width = w;
        }
    }
}
