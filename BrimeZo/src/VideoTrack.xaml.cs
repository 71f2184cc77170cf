/*
 * The video track: a row of thumbnails of the recording folder's video over the shown span, each
 * the frame at the time of its middle, with the time axis of the wave tracks (their width less the
 * 30-pixel button column). The video starts with the recording, so sample x of the main signal
 * is second x / sps of the video. ShowVideoWindow opens a window playing the video, which
 * VideoMouseMove seeks to the time under the pointer. A folder without a video leaves the track
 * empty and opens no window.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BrimeZo
{
    /// <summary>
    /// Interaction logic for VideoTrack.xaml
    /// </summary>
    public partial class VideoTrack : UserControl
    {
        static readonly string[] VideoExtensions = { ".mp4", ".avi", ".wmv", ".mkv", ".mov", ".mpg" };

        /// <summary>
        /// Width of one thumbnail; 0 has it worked out again (4:3 at the track's height) on the next
        /// SetStartEndFrame.
        /// </summary>
        public int frameWidth = 0;

        /// <summary>
        /// Rate of the main signal whose sample numbers SetStartEndFrame gets; the host sets it.
        /// </summary>
        public double sps = 256;

        string videoPath = null;
        string videoFile = null;
        double startSeconds = 0;
        double endSeconds = 0;
        Window videoWindow = null;
        MediaElement windowPlayer = null;

        public VideoTrack()
        {
            InitializeComponent();
        }

        double AxisWidth()
        {
            return (double.IsNaN(Width) ? ActualWidth : Width) - 30;
        }

        /// <summary>
        /// x1 and x2 are sample numbers of the main signal (at sps) of the span shown.
        /// </summary>
        public void SetStartEndFrame(string path, int x1, int x2)
        {
            if (path != videoPath)
            {
                videoPath = path;
                videoFile = Directory.Exists(path) ? Directory.GetFiles(path).FirstOrDefault(f => VideoExtensions.Contains(Path.GetExtension(f).ToLower())) : null;
                ThumbnailPanel.Children.Clear();
            }
            startSeconds = x1 / sps;
            endSeconds = x2 / sps;

            if (videoFile == null || ActualHeight == 0)
                return;

            if (frameWidth == 0)
            {
                frameWidth = Math.Max(1, (int)(ActualHeight * 4 / 3));
                ThumbnailPanel.Children.Clear();
            }

            double w = AxisWidth();
            int n = Math.Max(1, (int)(w / frameWidth));
            if (ThumbnailPanel.Children.Count != n)
            {
                ThumbnailPanel.Children.Clear();
                for (int i = 0; i < n; i++)
                {
                    MediaElement me = new MediaElement();
                    me.Width = frameWidth;
                    me.LoadedBehavior = MediaState.Manual;
                    me.ScrubbingEnabled = true;
                    me.IsMuted = true;
                    me.MediaOpened += (s, e) => me.Position = (TimeSpan)me.Tag;
                    me.Source = new Uri(videoFile);
                    ThumbnailPanel.Children.Add(me);
                    me.Pause();
                }
            }

            for (int i = 0; i < n; i++)
            {
                MediaElement me = (MediaElement)ThumbnailPanel.Children[i];
                me.Tag = TimeSpan.FromSeconds(startSeconds + (i + 0.5) * frameWidth / w * (endSeconds - startSeconds));
                me.Position = (TimeSpan)me.Tag;
            }
        }

        /// <summary>
        /// pos is the pointer relative to ThumbnailPanel; the video window goes to the time at its X.
        /// </summary>
        public void VideoMouseMove(Point pos)
        {
            if (windowPlayer == null)
                return;
            windowPlayer.Position = TimeSpan.FromSeconds(startSeconds + pos.X / AxisWidth() * (endSeconds - startSeconds));
        }

        public void ShowVideoWindow()
        {
            if (videoFile == null || videoWindow != null)
                return;

            windowPlayer = new MediaElement();
            windowPlayer.LoadedBehavior = MediaState.Manual;
            windowPlayer.MediaOpened += (s, e) => windowPlayer.Position = TimeSpan.FromSeconds(startSeconds);
            windowPlayer.Source = new Uri(videoFile);

            videoWindow = new Window();
            videoWindow.Title = Path.GetFileName(videoFile);
            videoWindow.Width = 480;
            videoWindow.Height = 360;
            videoWindow.Content = windowPlayer;
            videoWindow.Closed += (s, e) =>
            {
                windowPlayer.Close();
                windowPlayer = null;
                videoWindow = null;
            };
            videoWindow.Show();
            windowPlayer.Play();
        }

        public void HideVideoWindow()
        {
            if (videoWindow != null)
                videoWindow.Close();
        }
    }
}
