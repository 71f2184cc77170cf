/*
 * Drives a WPF control that shows a multi-channel recording one window of epochsize seconds at a
 * time, alongside a spectrogram overview of the whole recording, a stack of waveform tracks, a
 * video strip and marker tracks. Input from the spectrogram, the mouse wheel, checkboxes and
 * presets ends in SetXpos or SetEpochSize. These update the shared secx and epochsize, sync video,
 * head angles, markers and the spectrogram bar, and then Paint redraws the stage label and every
 * track through RedrawWaveViewer and DrawWave, which rasterise samples into a WriteableBitmap.
 * Timeline length and epoch counts come from GetMainSignal, which depends on deviceType, so
 * signals and deviceType must be set before positioning or adding tracks. Spectrogram grids are
 * built off the UI thread by CreateXRay, saved under path\ext, and turned into bitmaps by
 * SetSpectroGradient and imagesc_fast, while feature tracks are read from ASCII files in that same
 * ext folder as described by the HypFeatures.info table.
 */
using HypnoMath;
using LibEDF_DotNet;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BrimeZo
{
    /// <summary>
    /// Interaction logic for SimpleViewer.xaml
    /// </summary>
    public partial class SimpleViewer : UserControl
    {
		/// <summary>
		/// Colors for the five PPG error channels, in the order a_PPGSHAPE, a_PPGTIME, a_PPGMEAN,
		/// a_PPGNEIG, a_PPGMAG. The (a)PPGERROR track uses them at full strength, and
		/// AddSpO2ReferenceSignals uses them scaled to 40 % of their RGB values.
		/// </summary>
		private const string PPGERRORCOL1 = "#FFA50808";
		private const string PPGERRORCOL2 = "#FF00267D";
		private const string PPGERRORCOL3 = "#FF005C00";
		private const string PPGERRORCOL4 = "#FF8F8724";
		private const string PPGERRORCOL5 = "#FF7C005F";


		/// <summary>
		/// Read only in DrawWave's envelope-zoom branch. There it is divided by the envelope's
		/// sample count to get the factor that maps window sample indices onto the shorter envelope
		/// array. Both operands are int, so the quotient is truncated.
		/// </summary>
		public int total_signal_samples;
        private float[] lightSignal = null;
		/// <summary>
		/// Selects which of the seven gradient definitions (0 to 6) SetSpectroGradient builds. A
		/// value outside that range adds no gradient stops at all.
		/// </summary>
		public int spectrogram_colortheme = 0;
		/// <summary>
		/// Pixel height given to VideoRow when the video strip is shown. ChBut_Video_Click treats
		/// any row height above zero as meaning the strip is visible.
		/// </summary>
		private const int VIDEO_TRACK_HEIGHT = 80;
		private double[] HRSignal = null;
        private float[] HeadPosSignal = null;
        public bool thicklines = false;
        public const int N_SIGNALS = 18;
        /// <summary>
        /// Start of the visible window in seconds. SetXpos clamps it to between 0 and
        /// GetMaxSeconds(0). Drawing, the stage label, marker refresh, video frames and the time
        /// label all read it.
        /// </summary>
        public double secx = 0;
        /// <summary>
        /// Base time for the wall-clock part of Paint's time label. The label shows this time plus
        /// secx.
        /// </summary>
        public DateTime acquisitiondatetime = new DateTime();
        /// <summary>
        /// Gates the chbutfeat4plus feature group. When false, clicking that group shows a message
        /// instead of adding a track, and the FEATURES preset falls back to chbutfeat4.
        /// </summary>
        public bool licensed = false;
		/// <summary>
		/// Either "ZMAX" or "AIRMAX". It picks the main signal, the spectrogram build in
		/// CreateXRay, and the channel names used for head angles, movement, light and noise. Any
		/// other value makes GetMainSignal return null, so the length-based helpers return 0.
		/// </summary>
		public string deviceType = "ZMAX";
		/// <summary>
		/// Accelerometer name passed to Misc's head-angle functions in AIRMAX mode.
		/// SpectrogramViewer_AccelTypeChange replaces it and rebuilds the head-position envelope.
		/// </summary>
		public string airmaxAccel = "SC7A20";
		/// <summary>
		/// Every loaded channel. Each lookup goes through GetEDFSignal, which compares names
		/// case-insensitively and returns the first match.
		/// </summary>
		public List<myEDFSignal> signals = new List<myEDFSignal>();
        /// <summary>
        /// One stage code per 30-second epoch. Paint maps 0 to a blank label and 1–5 to N1, N2, N3,
        /// R and W. While this is null in ZMAX mode, Paint returns immediately.
        /// </summary>
        public int[] hypnogram = null;
        /// <summary>
        /// Spectrogram grids drawn by imagesc_fast with one array per bitmap row. In ZMAX mode ag
        /// is FFT.XRay of ann_grid. In AIRMAX mode both fields refer to the same 72-row array.
        /// </summary>
        public double[][] ann_grid = null;
        public double[][] ag = null;
        /// <summary>
        /// Grid built by CreateRealTimeXRay. agRealTimeEpochs sets each analysis window to that
        /// many 30-second epochs and must be between 1 and 5, or the build is refused with a
        /// message.
        /// </summary>
        public double[][] agRealTime = null;
        public int agRealTimeEpochs = 0;
        public double[] HRBPM = null;
		public double[] SPO2 = null;
		public double[] HRBPMPWR = null;

        /// <summary>
        /// Passed to each marker track's RefreshEpoch in UpdateMarkersDisplay.
        /// </summary>
        public bool showMarkerLabels = true;

        /// <summary>
        /// When true, DrawWave skips both the 8 Hz comb filter on EEG L/R and the per-signal
        /// Butterworth cutoffs, so samples are drawn as stored.
        /// </summary>
        public bool view_raw = false;
		/// <summary>
		/// Position of the gradient's middle stops, kept in [0, 1]. The mouse wheel over the
		/// spectrogram moves it by 0.03 per notch, and CreateXRay resets it to 0.44 after each
		/// build.
		/// </summary>
		public double spectro_gradient_point = 0.3;
        /// <summary>
        /// Width of the visible window in seconds. Ctrl+wheel doubles or halves it within 30..480,
        /// so it steps through 30, 60, 120, 240 and 480.
        /// </summary>
        public int epochsize = 30;
		/// <summary>
		/// Recording folder. Feature files are read from path + "\ext\", and CreateXRay writes the
		/// serialized grids into the same ext folder.
		/// </summary>
		public string path = "";
        /// <summary>
        /// Lights-out and lights-on epoch indices handed to the spectrogram together with the
        /// 30-second epoch count. SetLights turns an equal pair into -1, -1.
        /// </summary>
        public int lights_out = 1;
        public int lights_on = 1;

		double EEGRow_ex_height = 100;
		double XYZRow_ex_height = 100;
		double PPGRow_ex_height = 100;
		double NoiseRow_ex_height = 100;
		double NasalRow_ex_height = 100;

		/// <summary>
		/// Default text offered in the next marker label dialog. It is replaced by each accepted
		/// answer, so consecutive markers reuse the last label.
		/// </summary>
		public string lastMarkerLabel = "New Marker";

		/// <summary>
		/// Tick rows for heart-rate, SpO2 and body-temperature tracks. The first and last entries
		/// also become the track's physMin and physMax. For example, YTICKS_HR gives a fixed
		/// 30..140 range.
		/// </summary>
		public readonly double[] YTICKS_HR = new double[] {30, 40, 50, 60, 70, 80, 90, 100, 110, 120, 130, 140 };
		public readonly double[] YTICKS_SPO2 = new double[] {50, 55, 60, 65, 70, 75, 80, 85, 90, 95, 100 };
		public readonly double[] YTICKS_BODYTEMP = new double[] {20 , 22, 24, 26, 28, 30, 32, 34, 36, 38,40 };

        public bool SizeWasChanged = false;
        /// <summary>
        /// Wires every track, spectrogram, panel and checkbox event to its handler. It also adds
        /// one feature checkbox per HypFeatures.info row and flips the AirMax channel panel once
        /// from its initial visibility.
        /// </summary>
        public SimpleViewer()
        {
            InitializeComponent();

			signals = new List<myEDFSignal>();

			// ResetFilters has an empty body, so only the zoom reset here has an effect.
			ResetTrackZooms();
            ResetFilters();

            this.PreviewMouseWheel += SimpleViewer_MouseWheel;
            this.MouseMove += SimpleViewer_MouseMove;
            this.SizeChanged += SimpleViewer_SizeChanged;

            StageLabel.Content = "";
            spectrogramViewer.SizeChanged += SpectrogramViewer_SizeChanged;
            spectrogramViewer.PositionChange += SpectrogramViewer_PositionChange;
            spectrogramViewer.NewPatch += SpectrogramViewer_NewPatch;
            this.PreviewKeyUp += SimpleViewer_PreviewKeyUp;
            spectrogramViewer.OnScaleChanged += SpectrogramViewer_OnScaleChanged;
            this.LayoutUpdated += SimpleViewer_LayoutUpdated;
            this.Loaded += SimpleViewer_Loaded;
            trackManager.TrackDoubleClick += TrackManager_TrackDoubleClick;
            trackManager.TrackPropertiesButtonClick += TrackManager_TrackPropertiesButtonClick;
            trackManager.TracksResized += TrackManager_TracksResized;
            trackManager.MustRedraw += TrackManager_MustRedraw;
            trackManager.NewSelection += TrackManager_NewSelection;

            ChannelsPanelButton.MouseUp += ChannelsPanelButton_MouseUp;
            SetsPanelButton.MouseUp += SetsPanelButton_MouseUp;
            FeaturesPanelButton.MouseUp += FeaturesPanelButton_MouseUp;
            AirMaxChannelsPanelButton.MouseUp += AirMaxChannelsPanelButton_MouseUp;

            spectrogramViewer.AccelTypeChange += SpectrogramViewer_AccelTypeChange;

			// HypFeatures.info columns used in this class: 1 is the file name under ext, 2 is the
			// display name, 3 is the tooltip, and 4 is a hex color where an empty value means
			// white. The checkbox text is column 2, which LoadAndAddFeatureTrack later matches to
			// find the file.
			for (int i = 0; i < HypFeatures.info.GetLength(0); i++ )
			{
				string chname = HypFeatures.info[i, 2];

				var cb = new CheckBox();
				cb.Content = chname;
				cb.Style = (Style)FindResource("CheckBoxStyle2");
				FeaturesPanel.Children.Add(cb);

				cb.ToolTip = HypFeatures.info[i, 3];
				cb.Click += FeatureButtonClick;
			}

			ChBut_Video.Click += ChBut_Video_Click;
			ChBut_EEG.Click += ChannelButtonClick;
			ChBut_EEGComp.Click += ChannelButtonClick;
			ChBut_PPG.Click += ChannelButtonClick;
			ChBut_XYZ.Click += ChannelButtonClick;
			ChBut_Noise.Click += ChannelButtonClick;
			ChBut_Airflow.Click += ChannelButtonClick;
			ChBut_VideoResp.Click += ChannelButtonClick;

			ChBut_a_T1T2.Click += A_ChannelButtonClick;
			ChBut_a_XYZ.Click += A_ChannelButtonClick;
			ChBut_a_Temp.Click += A_ChannelButtonClick;
			ChBut_a_Light.Click += A_ChannelButtonClick;
			ChBut_a_Mic.Click += A_ChannelButtonClick;
			ChBut_a_RedIR.Click += A_ChannelButtonClick;
			ChBut_a_SpO2.Click += A_ChannelButtonClick;
			ChBut_a_BPM.Click += A_ChannelButtonClick;
			ChBut_a_PPGERR.Click += A_ChannelButtonClick;
			ChBut_a_MOTOR.Click += A_ChannelButtonClick;

			chbutfeat1.Click += Chbutfeat_Click;
			chbutfeat2.Click += Chbutfeat_Click;
			chbutfeat3.Click += Chbutfeat_Click;
			chbutfeat4.Click += Chbutfeat_Click;
			chbutfeat4plus.Click += Chbutfeat_Click;
			chbutfeat5.Click += Chbutfeat_Click;
			chbutfeat6.Click += Chbutfeat_Click;
			chbutfeat7.Click += Chbutfeat_Click;

			// The toggle handler ignores its arguments, so null is accepted. This flips
			// AirMaxChannelsPanel from whatever visibility the markup gave it.
			AirMaxChannelsPanelButton_MouseUp(null, null);

            // Wire MarkerTrackStack events
            markerTrackStack.TrackAdded += (mt) => { };
            // Removing the last marker track collapses its grid row so no empty band remains. The
            // added and active-index events are subscribed with empty handlers.
            markerTrackStack.TrackRemoved += (mt) => {
                if (markerTrackStack.Count == 0)
                    HideMarkerTrackRow();
            };
            markerTrackStack.ActiveIndexChanged += (idx) => { };
        }

		/// <summary>
		/// The head-position envelope depends on the accelerometer type for AIRMAX, so it is
		/// rebuilt immediately with the new name.
		/// </summary>
		private void SpectrogramViewer_AccelTypeChange(string s)
		{
			airmaxAccel = s;
			CreateHeadPosEnvelope();
		}

		/// <summary>
		/// Toggles the panel and sets the arrow glyph from the resulting visibility. The other
		/// three panel handlers follow the same pattern.
		/// </summary>
		private void AirMaxChannelsPanelButton_MouseUp(object sender, MouseButtonEventArgs e)
		{
			AirMaxChannelsPanel.Visibility = AirMaxChannelsPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
			AirMaxChannelsPanelButtonIcon.Text = AirMaxChannelsPanel.Visibility == Visibility.Visible ? "▼" : "▶";
		}

		/// <summary>
		/// Toggles only when the panel is hidden, so repeated calls leave it open rather than
		/// flipping it closed.
		/// </summary>
		public void ExpandAirMaxChannelsPanel()
		{
			if (AirMaxChannelsPanel.Visibility != Visibility.Visible)
				AirMaxChannelsPanelButton_MouseUp(null, null);
		}

		/// <summary>
		/// Double-clicking a track switches every signal in it between raw waveform and envelope
		/// view. Marking new envelopes dirty matters because RedrawWaveViewer skips clean non-zoom
		/// envelopes.
		/// </summary>
		private void TrackManager_TrackDoubleClick(WPFWaveViewer wv)
		{
			foreach (var sig in wv.signals)
			{
				sig.isEnvelope = !sig.isEnvelope;
				if (sig.isEnvelope)
					sig.envelopeDirty = true;
			}
			RedrawWaveViewer(wv);
		}

		/// <summary>
		/// The row height doubles as the visibility flag: zero means hidden.
		/// </summary>
		private void ChBut_Video_Click(object sender, RoutedEventArgs e)
		{
			if (VideoRow.Height.Value > 0)
				HideVideoTrack();
			else
				ShowVideoTrack();
		}

		/// <summary>
		/// UpdateLayout runs before SizeChangedCleanup so the widths and heights it reads already
		/// reflect the resized row. Otherwise the tracks would be resized to the old layout.
		/// </summary>
		public void HideVideoTrack()
		{
			VideoRow.Height = new GridLength(0);
			videoTrack.HideVideoWindow();
			UpdateLayout();
			SizeChangedCleanup();
		}

		/// <summary>
		/// The video window is shown before the row is given height. Both paths end with the same
		/// layout-then-cleanup sequence.
		/// </summary>
		public void ShowVideoTrack()
		{
			videoTrack.ShowVideoWindow();
			VideoRow.Height = new GridLength(VIDEO_TRACK_HEIGHT);
			UpdateLayout();
			SizeChangedCleanup();
		}

		private void FeaturesPanelButton_MouseUp(object sender, MouseButtonEventArgs e)
		{
			FeaturesPanel.Visibility = FeaturesPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
			FeaturesPanelButtonIcon.Text = FeaturesPanel.Visibility == Visibility.Visible ? "▼" : "▶";
		}

		private void SetsPanelButton_MouseUp(object sender, MouseButtonEventArgs e)
		{
			SetsPanel.Visibility = SetsPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
			SetsPanelButtonIcon.Text = SetsPanel.Visibility == Visibility.Visible ? "▼" : "▶";
		}

		private void ChannelsPanelButton_MouseUp(object sender, MouseButtonEventArgs e)
		{
			ChannelsPanel.Visibility = ChannelsPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
			ChannelsPanelButtonIcon.Text = ChannelsPanel.Visibility == Visibility.Visible ? "▼" : "▶";
		}

		public void ExpandZMaxChannelsPanel()
		{
			if (ChannelsPanel.Visibility != Visibility.Visible)
				ChannelsPanelButton_MouseUp(null, null);
		}

		/// <summary>
		/// Converts a time in seconds to a pixel x inside the track area, which is the control
		/// width minus 30 pixels reserved for buttons. It returns -1 when the time is outside the
		/// window. For example, with secx 60, epochsize 30 and width 630: w = 600, and 75 s maps to
		/// (15/30)·600 = 300.
		/// </summary>
		double trackXFromSeconds(double x)
        {
            if (x < secx || x > secx + epochsize)
                return -1;

            double w = trackManager.ActualWidth- 30 /* space for buttons */;
            return ((x - secx) / epochsize) * w;
        }

        /// <summary>
        /// Inverse of trackXFromSeconds, rounded to hundredths of a second and not bounded to the
        /// window. For example, with secx 60, epochsize 30 and w 600: x 300 gives 60 + 300·30/600 =
        /// 75.00.
        /// </summary>
        double secondsFromTrackX(double x)
        {
            double w = trackManager.ActualWidth - 30 /* space for buttons */;
            return Math.Round((secx + ((x * epochsize) / w)) * 100) / 100;
        }

        /// <summary>
        /// PositionChanged fires at the end of every SetXpos with the clamped secx. NewSelection
        /// forwards track-manager selections unchanged.
        /// </summary>
        public delegate void PositionEvent(SimpleViewer sender, double secx);
        public event PositionEvent PositionChanged;
        public delegate void RangeEvent(WPFWaveViewer sender, double x1, double x2);
        public event SimpleViewer.RangeEvent NewSelection;

        private void TrackManager_NewSelection(WPFWaveViewer sender, double x1, double x2)
        {
            NewSelection?.Invoke(sender, x1, x2);
        }

        private void TrackManager_MustRedraw(WPFWaveViewer wvs)
        {
            RedrawWaveViewer(wvs);
        }

        /// <summary>
        /// Builds one color per sample from a feature file. After Misc.maxenvelope, each value is
        /// doubled and capped at 1, then red and green are set to 255·(1 − v) with blue at 0. For
        /// example, 0.25 → 0.5 → (127, 127, 0), and any value of 0.5 or more gives black. It
        /// returns null when the file does not load.
        /// </summary>
        private Color[] GetHRBadColorArray(string filename)
		{
			double[] hr_bad = FileIO.LoadFromASCII(filename);
			if (hr_bad != null)
			{
				var cc = new Color[hr_bad.Length];
				hr_bad = Misc.maxenvelope(hr_bad, 3, 1);
				for (int i = 0; i < cc.Length; i++)
				{
					double val = hr_bad[i];
					val = Math.Min(1, val * 2);
					double rev = 1 - val;
					cc[i] = Color.FromArgb(255, (byte)(255 * rev), (byte)(255 * rev), 0);
				}
				return cc;
			}
			return null;
		}

		/// <summary>
		/// Maps each group checkbox to a fixed set of feature files. The uid is the concatenated
		/// file names, so the same group always produces the same track id. Without Ctrl, an
		/// existing track with that uid is removed, which makes the checkbox a toggle. CreateTracks
		/// also calls this with a null event argument.
		/// </summary>
		private void Chbutfeat_Click(object sender, RoutedEventArgs e)
		{
			var cb = (CheckBox)sender;

			string[] filename = null;
			double[] yticks = new double[] { };
			bool[] useCursor = new bool[] { };
			Color[] colorArray = null;

			if (cb == chbutfeat1)
			{
				filename = new string[] { "spindenv.txt", "kc.txt" };
				useCursor = new bool[] { false, false };
			}

			if (cb == chbutfeat2)
			{
				filename = new string[] { "deltas.txt", "sems.txt", "rems.txt", "blinks.txt" };
				useCursor = new bool[] { false, false, false, false };
			}

			if (cb == chbutfeat3)
			{
				filename = new string[] { "movmap.txt", "poschg.txt" };
				useCursor = new bool[] { false, false };
			}

			if (cb == chbutfeat4)
			{
				filename = new string[] { "hr_red.txt", "hr_ir.txt" };
				useCursor = new bool[] { true, true };
				yticks = YTICKS_HR;
			}

			if (cb == chbutfeat4plus)
			{
				// The licence check returns before any file is read or any track changes.
				if (licensed == false)
				{
					MessageBox.Show("Not available in free version");
					return;
				}
				filename = new string[] { "hr_red.txt" , "hr_ir.txt" };
				// The per-sample colors are built only for this group. DrawWave then uses them in
				// place of the signal color for every column.
				colorArray = GetHRBadColorArray(path + "\\ext\\hr_bad.txt");
				useCursor = new bool[] { true, true };
				yticks = YTICKS_HR;
			}

			if (cb == chbutfeat5)
			{
				filename = new string[] { "sweat.txt", "clip_l.txt", "clip_r.txt" };
				useCursor = new bool[] { false, false, false };
			}

			if (cb == chbutfeat6)
			{
				filename = new string[] { "art_emg_l.txt", "art_emg_r.txt", "art_xyz_l.txt", "art_xyz_r.txt", "art_eeg_l.txt", "art_eeg_r.txt", "rfgaps.txt" };
				useCursor = new bool[] { false, false, false, false, false, false, false };
			}

			if (cb == chbutfeat7)
			{
				filename = new string[] { "headpos.txt", "light.txt" };
				useCursor = new bool[] { false, false };
			}

			// For example, chbutfeat3 gives the uid "movmap.txtposchg.txt", which GetTrackByUID
			// uses to find the track on the next click.
			String uid = string.Concat(filename);

			// Holding Ctrl skips the removal so a second copy of the group can be added.
			if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
			{
				var wv = trackManager.GetTrackByUID(uid);
				if (wv != null)
				{
					trackManager.RemoveTrack(wv);
					return;
				}
			}

			AddTrackSet(filename, colorArray, yticks, useCursor, uid);
			// Clearing the check after adding keeps the checkbox looking like a push button. The
			// removal path returns earlier and leaves IsChecked as the click set it.
			cb.IsChecked = false;
		}

		/// <summary>
		/// Loads each file of a group and fills per-track header, range and color from the
		/// HypFeatures.info row whose file name matches. A file that fails to load or has no row
		/// keeps a null header, a default Color and a 0..0 range. When yticks are given, they
		/// override the data range.
		/// </summary>
		private void AddTrackSet(string[] filename, Color[] colorArray, double[] yticks, bool[] useCursor, string uid)
		{
			string path = this.path + "\\ext\\";
			int nTracks = filename.Length;
			double[][] data = new double[nTracks][];
			string[] trackheader = new string[nTracks];
			Color[] color = new Color[nTracks];
			double[] physMin = new double[nTracks];
			double[] physMax = new double[nTracks];

			for (var i = 0; i < nTracks; i++)
			{
				data[i] = FileIO.LoadFromASCII(path + filename[i]);
				if (data[i] != null)
				{
					for (int j = 0; j < HypFeatures.info.GetLength(0); j++)
					{
						if (HypFeatures.info[j, 1] == filename[i])
						{
							trackheader[i] = HypFeatures.info[j, 2];

							double mn = HypnoMath.Misc.GetSignalMin(data[i]);
							double mx = HypnoMath.Misc.GetSignalMax(data[i]);
							// Fixed tick sets such as YTICKS_HR pin the range so heart-rate tracks
							// share one scale, instead of each using its own data min and max.
							if (yticks != null && yticks.Length != 0)
							{
								mn = yticks[0];
								mx = yticks[yticks.Length - 1];
							}
							physMin[i] = mn;
							physMax[i] = mx;
							string hexval = HypFeatures.info[j, 4];
							if (hexval == "")
								hexval = "#FFFFFFFF";
							color[i] = ColorFromHex(hexval);
						}
					}
				}
			}
			AddFeatureTracks(trackheader, data, color, colorArray, physMin, physMax, yticks, useCursor, uid);
		}

		/// <summary>
		/// Adds a single feature track chosen by its display name. The file must exist under ext.
		/// Known files get fixed ticks and a cursor. It returns null when the name is unknown, the
		/// file is missing, or an existing copy was removed instead of adding one.
		/// </summary>
		private WPFWaveViewer LoadAndAddFeatureTrack(string chname, bool addmultiple = false)
		{
			for (int i = 0; i < HypFeatures.info.GetLength(0); i++)
			{

				if (HypFeatures.info[i, 2] == chname)
				{
					string filename = HypFeatures.info[i, 1];
					string path = this.path + "\\ext\\";
					string hexval = HypFeatures.info[i, 4];
					if (hexval == "")
						hexval = "#FFFFFF";

					// Only the first HypFeatures row with a matching display name and an existing
					// file is used, because the method returns from inside the loop.
					if (System.IO.File.Exists(path + filename))
					{
						var data = FileIO.LoadFromASCII(path + filename);
						double physMin = Misc.minOfSegment(data);
						double physMax = Misc.maxOfSegment(data);
						double[] yticks = new double[] { };
						bool useCursor = false;

						if (filename == "hr_red.txt")
						{
							yticks = YTICKS_HR;
							useCursor = true;
						}
						if (filename == "hr_ir.txt")
						{
							yticks = YTICKS_HR;
							useCursor = true;
						}
						if (filename == "spo2.txt")
						{
							yticks = YTICKS_SPO2;
							useCursor = true;
						}
						if (filename == "bodytemp.txt")
						{
							yticks = YTICKS_BODYTEMP;
							useCursor = true;
						}

						// For example, spo2.txt uses YTICKS_SPO2, so the track range becomes
						// 50..100 regardless of the data.
						if (yticks != null && yticks.Length != 0)
						{
							physMin = yticks[0];
							physMax = yticks[yticks.Length - 1];
						}

						String uid = filename;

						// addmultiple bypasses the toggle so CreateTracks can add the same feature
						// a second time without removing the first copy.
						if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 && addmultiple == false)
						{
							var wv2 = trackManager.GetTrackByUID(uid);
							if (wv2 != null)
							{
								trackManager.RemoveTrack(wv2);
								return null;
							}
						}

						var wv = AddFeatureTracks(new string[] { chname }, new double[][] { data }, new Color[] { ColorFromHex(hexval) }, null, new double[] { physMin }, new double[] { physMax }, yticks, new bool[] { useCursor }, uid);
						trackManager.EnsureAllTracksVisible();

						RedrawWaveViewer(wv);
						InvalidateVisual();

						return wv;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Handles the per-feature checkboxes built in the constructor. An existing track with that
		/// header is removed directly from TracksHolder. Otherwise, or with Ctrl held,
		/// LoadAndAddFeatureTrack adds a track.
		/// </summary>
		private void FeatureButtonClick(object sender, RoutedEventArgs e)
		{
			if (sender is CheckBox)
			{
				var cb = (CheckBox)sender;
				string chname = (string)cb.Content;

				var wv = trackManager.GetTrackByHeader(chname);

				bool ctrlPressed = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

				if (wv == null | ctrlPressed)
				{
					LoadAndAddFeatureTrack(chname);
				}
				else
				{
					trackManager.TracksHolder.Children.Remove(wv);
					trackManager.EnsureAllTracksVisible();
					RedrawWaveViewer(wv);
				}
				cb.IsChecked = false;
			}
		}

		/// <summary>
		/// Prefixes "(a)" so AirMax checkbox labels such as "XYZ" reach AddNamedTrack as "(a)XYZ".
		/// </summary>
		private void A_ChannelButtonClick(object sender, RoutedEventArgs e)
		{
			if (sender is CheckBox)
			{
				var cb = (CheckBox)sender;
				string chname = (string)cb.Content;
				cb.IsChecked = ShowHideChannelButton("(a)" + chname);
			}
		}

		/// <summary>
		/// The checkbox ends checked only when ShowHideChannelButton reports that a track was
		/// opened.
		/// </summary>
		private void ChannelButtonClick(object sender, RoutedEventArgs e)
		{
			if (sender is CheckBox)
			{
				var cb = (CheckBox)sender;
				string chname = (string)cb.Content;
				cb.IsChecked = ShowHideChannelButton(chname);
			}
		}

		/// <summary>
		/// Opens or closes a basic (not feature) track
		/// </summary>
		/// <param name="chname"></param>
		/// <returns>True if a track was opened</returns>
		private bool ShowHideChannelButton(string chname)
		{
			// The header lookup finds the first track whose header is chname. With Ctrl held, a
			// duplicate is added even when one exists.
			var wv = trackManager.GetTrackByHeader(chname);

			bool ctrlPressed = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

			if (wv == null | ctrlPressed)
			{
				wv = AddNamedTrack(chname);
				if (wv != null)
				{
					trackManager.EnsureAllTracksVisible();
					RedrawWaveViewer(wv);

					// GetMaxSeconds(epochsize) is the full scroll range, so this fraction places
					// the new track's cursor at the window start relative to the recording.
					Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
					{
					// cursor must be set to correct relative postion, after CheckWaveViewerHeight() had a chance to fire
						wv.SetCursorFraction(secx / GetMaxSeconds(epochsize));
					}
					));
					return true;
				}
			}
			else
			{
				trackManager.TracksHolder.Children.Remove(wv);
				trackManager.EnsureAllTracksVisible();
				RedrawWaveViewer(wv);
				return false;
			}
			return false;
		}

		/// <summary>
		/// Opens the properties dialog with one enabled color picker per signal, up to five. The
		/// filter cutoffs and envelope box are read from the first signal. On OK, all signals
		/// receive the same cutoffs and envelope state, and signal k receives picker k's color.
		/// </summary>
		private void TrackManager_TrackPropertiesButtonClick(WPFWaveViewer wv)
        {
            TrackProperties window = new TrackProperties();
            window.Owner = Application.Current.MainWindow;
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            List<MySignal> mySignals = wv.signals;
            
            window.colorPicker1.SelectedColor = Colors.Black;
            window.colorPicker2.SelectedColor = Colors.Black;
            window.colorPicker3.SelectedColor = Colors.Black;
            window.colorPicker4.SelectedColor = Colors.Black;
            window.colorPicker5.SelectedColor = Colors.Black;
            window.colorPicker1.IsEnabled = false;
            window.colorPicker2.IsEnabled = false;
            window.colorPicker3.IsEnabled = false;
            window.colorPicker4.IsEnabled = false;
            window.colorPicker5.IsEnabled = false;
            window.colorPicker1.Visibility = Visibility.Collapsed;
            window.colorPicker2.Visibility = Visibility.Collapsed;
            window.colorPicker3.Visibility = Visibility.Collapsed;
            window.colorPicker4.Visibility = Visibility.Collapsed;
            window.colorPicker5.Visibility = Visibility.Collapsed;

            CheckBox buttonEnvelope = (CheckBox)window.FindName("buttonEnvelope"); 
            buttonEnvelope.IsChecked = wv.signals[0].isEnvelope;

            // Pickers beyond the signal count stay black, disabled and collapsed, as set above.
            if (mySignals.Count>0)
            {
                window.colorPicker1.SelectedColor = mySignals[0].color;
                window.colorPicker1.IsEnabled = true;
                window.colorPicker1.Visibility = Visibility.Visible;
            }
                
            if (mySignals.Count > 1)
            {
                window.colorPicker2.SelectedColor = mySignals[1].color;
                window.colorPicker2.IsEnabled = true;
                window.colorPicker2.Visibility = Visibility.Visible;
            }

            if (mySignals.Count > 2)
            {
                window.colorPicker3.SelectedColor = mySignals[2].color;
                window.colorPicker3.IsEnabled = true;
                window.colorPicker3.Visibility = Visibility.Visible;
            }

            if (mySignals.Count > 3)
            {
                window.colorPicker4.SelectedColor = mySignals[3].color;
                window.colorPicker4.IsEnabled = true;
                window.colorPicker4.Visibility = Visibility.Visible;
            }

            if (mySignals.Count > 4)
            {
                window.colorPicker5.SelectedColor = mySignals[4].color;
                window.colorPicker5.IsEnabled = true;
                window.colorPicker5.Visibility = Visibility.Visible;
            }

            window.SetFilterValues(mySignals[0].cut_low, mySignals[0].cut_high);

            bool? result = window.ShowDialog();

            if (result == true)
            {
				int k = 0;
                foreach (var m in mySignals)
                {
                    m.cut_low = window.GetLowCutFrequency();
                    m.cut_high = window.GetHighCutFrequency();
                    m.color = window.GetColor(k);
                    m.isEnvelope = buttonEnvelope.IsChecked.Value;
                    // Envelopes must be rebuilt because the color or filter may have changed. A
                    // clean full envelope would otherwise keep its old image.
                    m.envelopeDirty = true;
                    k++;
                }

                InvalidateChannels();
            }
        }

        public void ResetFilters()
        {
		}

        /// <summary>
        /// A null array means a redraw of every track through Paint. While a drag is in progress
        /// envelopes are not marked dirty, so full envelopes keep their old image until the drag
        /// ends and the resize event arrives with duringDrag false.
        /// </summary>
        private void TrackManager_TracksResized(WPFWaveViewer[] wvs, bool duringDrag)
        {
            if (wvs == null)
            {
                Paint();
                return;
            }

            for (int i = 0; i < wvs.Length; i++)
            {
                if (duringDrag==false)
                    foreach (var s in wvs[i].signals)
                        if (s.isEnvelope)
                            s.envelopeDirty = true;

                RedrawWaveViewer(wvs[i]);
            }
        }

        /// <summary>
        /// Moves the border between two stacked grids. The dragged grid grows by y, with a minimum
        /// of 20, and the next visible sibling shrinks by y, also with a minimum of 20. For
        /// example, heights 100 and 80 with y = 15 become 115 and 65.
        /// </summary>
        private void StretchButtons_Drag(object sender, double y)
        {
            Grid par = (Grid)VisualTreeHelper.GetParent((DependencyObject)sender);
            double height = Math.Max(20, par.ActualHeight + y);
            par.Height = height;
            Grid rootpar = (Grid)VisualTreeHelper.GetParent(par);
            bool found = false;

            foreach (DependencyObject o in rootpar.Children)
            {
               if (o == par)
                {
                    found = true;
                }
                else if (found)
                {
                    // increases height of the next grid in the stack by the same amount, so in reality we are shifting a border
                    Grid nextchildgrid = (Grid)o;
                    if (nextchildgrid.Visibility == Visibility.Visible)
                    {
                        nextchildgrid.Height = Math.Max(20, nextchildgrid.ActualHeight - y);
                        found = false; // done, only one next grid is resized
                    }
                }
            }
        }

		/// <summary>
		/// Marking the preview event handled stops the scroll viewer from scrolling the features
		/// list with the wheel.
		/// </summary>
		private void FeaturesScrollView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			e.Handled = true;
		}

		private void SpectrogramViewer_SizeChanged(object sender, SizeChangedEventArgs e)
		{
            ResizeGrids();
        }

		private void SimpleViewer_Loaded(object sender, RoutedEventArgs e)
		{
			ResizeGrids();
		}

		private void SimpleViewer_LayoutUpdated(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Hover is forwarded to the video strip only while the pointer is right of the thumbnail
		/// panel's left edge.
		/// </summary>
		private void SimpleViewer_MouseMove(object sender, MouseEventArgs e)
		{
			var pos = e.GetPosition(videoTrack.ThumbnailPanel);
			if (pos.X > 0)
				videoTrack.VideoMouseMove(pos);
		}

		private void SpectrogramViewer_OnScaleChanged(object sender, int w)
		{
		}
		
		/// <summary>
		/// Delete removes every patch whose rectangle is under the mouse, both the canvas border
		/// and the matching list entry. A second pass removes list entries under the mouse. ToList
		/// copies each child set so removing during the loop is allowed.
		/// </summary>
		private void SimpleViewer_PreviewKeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
			{
				//Allows visual deletion of patches.
				spectrogramViewer.myPatchCanvas.Children.OfType<Border>().ToList().ForEach(b =>
				{
					if (b.IsMouseOver)
					{
						patchContainer.Children.OfType<Patch>().ToList().ForEach(p =>
						{
							if (p.rectBorder == b)
								patchContainer.Children.Remove(p);
						});
						spectrogramViewer.myPatchCanvas.Children.Remove(b);
					}
				});
				//In case their rect is not there anymore, but the index is (safety). Not sure if can occur currently.
				patchContainer.Children.OfType<Patch>().ToList().ForEach(p =>
				{
					if (p.IsMouseOver)
					{
						spectrogramViewer.myPatchCanvas.Children.Remove(p.rectBorder);
						patchContainer.Children.Remove(p);
					}
				});
			}
		}

		/// <summary>
		/// The border's Tag holds the patch's normalized start and end in X and Y. These are scaled
		/// to 30-second epoch columns, the ag block in that range is summed into a profile, and the
		/// profile is smoothed, cut to bins 80..344, normalized, and plotted into a 300×100 box.
		/// For example, with 1000 epochs a Tag of (0.2, 0.25) gives columns 200..250.
		/// </summary>
		private void SpectrogramViewer_NewPatch(Border patchBorder, PatchType pt)
		{
			int epochs = GetTotEpochs(30);
			Point tmp = (Point)patchBorder.Tag;
			int x1 = (int)(tmp.X * epochs);
			int x2 = (int)(tmp.Y * epochs);
			double[] v = Misc.SumAcross2(Misc.Cut(ag, 0, ag.Length - 1, x1, x2));
			int indicatorWidth = 300;
			int indicatorHeight = 100;
			v = Misc.Smooth(v, 20);
			v = Misc.GetSegment(v, 80, 344);
			v = Misc.NormMatrix(v);
			PointCollection points = new PointCollection(v.Length);
			double tmpWidth = (double)indicatorWidth / (double)v.Length;
			// The first and last 10 points are skipped. A value of 1 plots at y = 10 and 0 at y =
			// 90, leaving a 10-pixel margin top and bottom.
			for (int i = 10; i < v.Length - 10; i++)
				points.Add(new Point(i * tmpWidth, indicatorHeight - 10 - v[i] * (indicatorHeight - 20)));

			Patch p = new Patch();
			p.Close += S_Close;
			p.HorizontalAlignment = HorizontalAlignment.Stretch;

			// The drag can run right to left, so the bounds are stored ordered.
			p.x1 = Math.Min(x1, x2);
			p.x2 = Math.Max(x1, x2);

			p.prof = v;
			p.SetPoints(points);
			p.Height = indicatorHeight;
			p.Margin = new Thickness(5, 0, 10, 0);
			p.Padding = new Thickness(0, 3, 0, 3);
			patchContainer.Children.Add(p);
			p.SetType(pt);

			p.rectBorder = patchBorder;
			// Hooking the border's hover events lets the list entry react when its rectangle on
			// the spectrogram is hovered.
			patchBorder.MouseEnter += p.PatchBorder_MouseEnter;
			patchBorder.MouseLeave += p.PatchBorder_MouseLeave;
		}

		/// <summary>
		/// Closing a patch removes both its rectangle on the spectrogram and its list entry,
		/// keeping the two in step.
		/// </summary>
		private void S_Close(Patch s)
		{
			spectrogramViewer.myPatchCanvas.Children.Remove(s.rectBorder);
			patchContainer.Children.Remove(s);
		}

		/// <summary>
		/// Converts a normalized spectrogram click into a window start that falls on an epoch
		/// boundary. For example, with a range of 28770 s, epochsize 30 and x = 0.5: 14385 →
		/// floor(14385/30)·30 = 14370.
		/// </summary>
		private void SpectrogramViewer_PositionChange(double x)
		{
			// Transform normalized x to seconds, then regulate according to current epoch size
			x *= GetMaxSeconds(epochsize);
			x = Math.Floor(x / epochsize) * epochsize;
			SetXpos((int)x);

			InvalidateChannels();
		}

		public void InvalidateChannels()
		{
			Paint();
		}
		
		private void RepaintWaves(object sender, SizeChangedEventArgs e)
		{
			Paint();
		}

		private void SimpleViewer_SizeChanged(object sender, SizeChangedEventArgs e)
		{
            SizeWasChanged = true;
		}

        /// <summary>
        /// A null hypnogram is replaced by an all-zero one sized to the recording, so Paint has an
        /// array to read.
        /// </summary>
        public void SetHypnogram(int[] h)
        {
            if (h == null)
            {
                InitHypnogram();
                return;
            }
            hypnogram = h;
			spectrogramViewer.createHypnogramBitmap(h);
        }

        /// <summary>
        /// One zero entry per 30-second epoch. segmImage.besto is reset to the same length so the
        /// spectrogram's stage arrays match.
        /// </summary>
        public void InitHypnogram()
        {
            hypnogram = new int[GetTotEpochs(30)];
            spectrogramViewer.segmImage.besto = new int[hypnogram.Length];
            for (int i = 0; i < hypnogram.Length; i++)
                hypnogram[i] = 0;
            spectrogramViewer.createHypnogramBitmap(hypnogram);
        }

        public void ShowHypnogram()
        {
            spectrogramViewer.myHypCanvas.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Redraws the hypnogram image from the current array and reapplies the lights markers for
        /// the 30-second epoch count.
        /// </summary>
        public void createHypnogramBitmap()
        {
			spectrogramViewer.createHypnogramBitmap(hypnogram);
            spectrogramViewer.SetLights(lights_out, lights_on, GetTotEpochs(30));
        }

        /// <summary>
        /// Equal indices mean no lights period, so both are stored as -1.
        /// </summary>
        public void SetLights(int lout, int lon)
        {
            if (lout == lon)
            {
                lout = -1;
                lon = -1;
            }

            lights_out = lout;
            lights_on = lon;
            spectrogramViewer.SetLights(lout, lon, GetTotEpochs(30));
        }

        /// <summary>
        /// Over the spectrogram, wheel up lowers and wheel down raises spectro_gradient_point,
        /// clamped to [0, 1], and the bitmaps are rebuilt. Over a track, Ctrl+wheel changes
        /// epochsize. A plain wheel rescales each signal's range by alignment: Center scales both
        /// bounds, Bottom scales the maximum only, and Stretch zooms about the value under the
        /// cursor. When several tracks hit-test, the last one in TracksHolder is used.
        /// </summary>
        private void SimpleViewer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);

            if (VisualTreeHelper.HitTest(spectrogramViewer, e.GetPosition(spectrogramViewer)) != null)
            {
                if (e.Delta > 0)
                    spectro_gradient_point-= 0.03;
                else
                    spectro_gradient_point += 0.03;


                spectro_gradient_point = Math.Max(0, spectro_gradient_point);
                
                spectro_gradient_point = Math.Min(1, spectro_gradient_point);

                SetSpectroGradient();

                return;
            }

            WPFWaveViewer wvUnderMouse = null;

            foreach (FrameworkElement fe in trackManager.TracksHolder.Children)
            {
                if (fe is WPFWaveViewer)
                {
                    WPFWaveViewer wv = (WPFWaveViewer)fe;

                    HitTestResult r = VisualTreeHelper.HitTest(wv, e.GetPosition(wv));
                    if (r != null)
                    {
                        wvUnderMouse = wv;
                    }
                }
            }

            bool ctrlPressed = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

            if (wvUnderMouse!=null)
            {
                if (ctrlPressed && wvUnderMouse.signals.Count() > 0)
                {
                    // Wheel up calls ZoomOutEpoch, which halves epochsize, and wheel down doubles
                    // it.
                    if (e.Delta > 0)
                        ZoomOutEpoch();
                    else if (e.Delta < 0)
                        ZoomInEpoch();
                }

                else if (!ctrlPressed && wvUnderMouse.signals.Count() > 0)
                {
                    if (e.Delta < 0 && wvUnderMouse.signals.Count > 0)
                    {
                        foreach (MySignal mys in wvUnderMouse.signals)
                        {
                            // Wheel down multiplies both bounds by 1.2, widening the range so the
                            // waveform looks smaller. For example, −37.5..37.5 becomes −45..45.
                            // Wheel up divides by 1.2 and reverses this.
                            if (mys.align == VerticalAlignment.Center)
                            {
                                mys.physMin *= 1.2;
                                mys.physMax *= 1.2;
                            }

                            if (mys.align == VerticalAlignment.Bottom)
                            {
                                mys.physMax *= 1.2;
                            }

                            // Zooms the range around the value under the pointer and keeps it
                            // inside the first signal's ticks. For example, with 60..100 and the
                            // pointer a quarter of the way down, val = 100 − 0.25·40 = 90. Wheel
                            // down gives max = 10·1.1 + 90 = 101 and min = −30·1.1 + 90 = 57,
                            // which are then clamped to the tick ends. Signals without ticks are
                            // not changed.
                            if (mys.align == VerticalAlignment.Stretch)
                            {
                                if (wvUnderMouse.signals[0].yticks.Length != 0)
                                {
                                    double mn = (double)mys.physMin;
                                    double mx = (double)mys.physMax;
                                    double diff = mx - mn;
                                    var p = e.GetPosition(wvUnderMouse);
                                    double val = mx - (p.Y / wvUnderMouse.ActualHeight) * diff;
                                    mys.physMax = (mys.physMax - val) * 1.1 + val;
                                    mys.physMin = (mys.physMin - val) * 1.1 + val;

                                    mys.physMin = Math.Max((double)mys.physMin, wvUnderMouse.signals[0].yticks[0]);
                                    mys.physMax = Math.Min((double)mys.physMax, wvUnderMouse.signals[0].yticks[wvUnderMouse.signals[0].yticks.Length-1]);
                                }
                            }
                        }
                        InvalidateChannels();
                    }

                    if (e.Delta > 0)
                    {
                        foreach (MySignal mys in wvUnderMouse.signals)
                        {
                            if (mys.align == VerticalAlignment.Center)
                            {
                                mys.physMin /= 1.2;
                                mys.physMax /= 1.2;
                            }

                            if (mys.align == VerticalAlignment.Bottom)
                            {
                                mys.physMax /= 1.2;
                            }

                            if (mys.align == VerticalAlignment.Stretch)
                            {
                                if (wvUnderMouse.signals[0].yticks.Length != 0)
                                {
                                double mn = (double)mys.physMin;
                                double mx = (double)mys.physMax;
                                double diff = mx - mn;
                                var p = e.GetPosition(wvUnderMouse);
                                double val = mx - (p.Y / wvUnderMouse.ActualHeight) * diff;
                                mys.physMax = (mys.physMax - val) / 1.1 + val;
                                mys.physMin = (mys.physMin - val) / 1.1 + val;
                                mys.physMin = Math.Max((double)mys.physMin, wvUnderMouse.signals[0].yticks[0]);
                                mys.physMax = Math.Min((double)mys.physMax, wvUnderMouse.signals[0].yticks[wvUnderMouse.signals[0].yticks.Length - 1]);
                                }
                            }
                        }
                        InvalidateChannels();
                    }
                    
                    // A range change alters the whole envelope image, so envelopes are marked
                    // dirty before the track is redrawn.
                    if (e.Delta != 0)
                    {
                        foreach (var s in wvUnderMouse.signals)
                            if (s.isEnvelope)
                                s.envelopeDirty = true;
                        
                        RedrawWaveViewer(wvUnderMouse);
                    }
                }
            }
        }

        /// <summary>
        /// Halves the window down to a floor of 30 s: 480 → 240 → 120 → 60 → 30.
        /// </summary>
        public void ZoomOutEpoch()
        {
            if (epochsize > 30)
                SetEpochSize(epochsize / 2);
        }

        /// <summary>
        /// Keeps the window centered while changing its width. For example, with secx 100, going
        /// from 30 to 60: xmid = 100 + 15 = 115 and posx = 115 − 30 = 85. Both halvings use integer
        /// division, and SetXpos then clamps the result.
        /// </summary>
        public void SetEpochSize(int reqEpochSize)
        {
            if (epochsize != reqEpochSize)
            {
                double xmid = secx + epochsize / 2;
                epochsize = reqEpochSize;
                double posx = xmid - epochsize / 2;

                SetXpos((int)Math.Round(posx)); //snap to grid
                Paint();
            }
        }

        

        /// <summary>
        /// Doubles the window up to a ceiling of 480 s.
        /// </summary>
        public void ZoomInEpoch()
        {
            if (epochsize < 480)
                SetEpochSize(epochsize * 2);
        }

		/// <summary>
		/// Applies one zoom factor to every signal of the first track with that header. Nothing is
		/// redrawn here.
		/// </summary>
		public void SetZoom(string header, float z)
		{
			var wv = trackManager.GetTrackByHeader(header);
			if (wv != null)
				foreach (MySignal sig in wv.signals)
                    sig.zoom = z;
		}

        /// <summary>
        /// Sets the window start and syncs everything that depends on it: video frames, head
        /// angles, the spectrogram bar, the epoch label, markers, selections and envelope cursors.
        /// The minimum is applied before the maximum, so a recording shorter than one window clamps
        /// to 0. When there is no main signal, secx is stored but nothing else updates.
        /// </summary>
        public void SetXpos(double x)
        {
			x = Math.Min(GetMaxSeconds(0), x);
            x = Math.Max(0, x);

            secx = x;

			myEDFSignal sig = GetMainSignal();
            if (sig == null)
                return;

			{
				// Video
				int x1 = (int)(x * sig.sps);
				// Start and end positions are main-signal sample indices covering exactly one
				// window.
				int x2 = (int)(x1 + sig.sps * epochsize);

				videoTrack.SetStartEndFrame(path, x1, x2);
			}

			// Headpos angles
			myEDFSignal es_dX = null, es_dY = null, es_dZ = null;
			// ZMAX accelerometer names are tried first, then AIRMAX names. Only the X channel is
			// checked, and Y and Z are assumed to exist beside it.
			if (GetEDFSignal("dX") != null)
			{
				es_dX = GetEDFSignal("dX");
				es_dY = GetEDFSignal("dY");
				es_dZ = GetEDFSignal("dZ");
			}
			else if (GetEDFSignal("a_dX") != null)
			{
				es_dX = GetEDFSignal("a_dX");
				es_dY = GetEDFSignal("a_dY");
				es_dZ = GetEDFSignal("a_dZ");
			}
			if (es_dX != null)
			{
				int x1 = (int)(x * es_dX.sps);
				int x2 = (int)(x1 + es_dX.sps * epochsize);
				// The end is clamped to the last sample so the final window near the end of the
				// recording can be shorter.
				x2 = Math.Min(x2, es_dX.dSamples.Length - 1);
				float[] seg_dX = Arrays.SubArray<float>(es_dX.dSamples, x1, (x2 - x1));
				float[] seg_dY = Arrays.SubArray<float>(es_dY.dSamples, x1, (x2 - x1));
				float[] seg_dZ = Arrays.SubArray<float>(es_dZ.dSamples, x1, (x2 - x1));


				double dxval = (Misc.meanOfSegment(Misc.FloatToDouble(seg_dX))) / 4;
				double dyval = (Misc.meanOfSegment(Misc.FloatToDouble(seg_dY))) / 4;
				double dzval = (Misc.meanOfSegment(Misc.FloatToDouble(seg_dZ))) / 4;

				SetHeadAngles(dxval, dyval, dzval);
			}

			spectrogramViewer.setBarPos(x / GetMaxSeconds(0));

			foreach (Window w in Application.Current.Windows)
			{
				if (w.GetType() == typeof(MainWindow))
				{
					// The epoch number is shown only for 30-second windows that start exactly on
					// an epoch boundary. In every other case the label is cleared.
					if (epochsize == 30 && IsEpochEdge())
					{
						int n = (int)Get1BasedEpochN();
						(w as MainWindow).EpochLabel.Content = n.ToString();
					}
					else
					{
						(w as MainWindow).EpochLabel.Content = "";
					}
				}
			}

            // Runs after secx is stored, so markers, the envelope cursor and listeners of
            // PositionChanged see the new position.
            UpdateMarkersDisplay();
            trackManager.ClearSelections();
            trackManager.SetEnvelopesCursorFraction(x / GetMaxSeconds(0));
            PositionChanged?.Invoke(this, secx);
        }

        /// <summary>
        /// True when secx is an exact multiple of epochsize. For example, 90/30 = 3 is true, while
        /// 95/30 is false.
        /// </summary>
        public bool IsEpochEdge() //epoch stages length 30 secs
        {
            return (secx / epochsize) % 1 == 0;
        }

        /// <summary>
        /// For example, secx 90 with epochsize 30 is epoch 4.
        /// </summary>
        public double Get1BasedEpochN()
        {
            return Math.Floor(secx / epochsize) + 1;
        }

        /// <summary>
        /// Largest allowed window start: the recording length rounded up to whole seconds, minus
        /// the window size. For example, 7,372,800 samples at 256 sps is 28800 s, and with a window
        /// of 30 the result is 28770. Passing 0 uses the current epochsize. It returns 0 without a
        /// main signal and can be negative for recordings shorter than one window.
        /// </summary>
        public int GetMaxSeconds(int use_epoch_size)
        {
            if (use_epoch_size == 0) use_epoch_size = epochsize;

            myEDFSignal mainSignal = GetMainSignal();

            if (mainSignal == null)
                return 0;

            return (int)Math.Ceiling(((double)mainSignal.dSamples.Length / (double)mainSignal.sps)) - use_epoch_size;
        }

        
        /// <summary>
        /// The channel whose length and sample rate define the timeline: EEG L for ZMAX and a_T1
        /// for AIRMAX.
        /// </summary>
        public myEDFSignal GetMainSignal()
        {
			if (deviceType == "ZMAX")
				return GetEDFSignal("EEG L");

			if (deviceType == "AIRMAX")
				return GetEDFSignal("a_T1");

			return null;
        }

		/// <summary>
		/// Counts whole epochs only, dropping a trailing partial epoch. For example, 28815 s at 30
		/// s per epoch gives 960. Passing 0 uses the current epochsize.
		/// </summary>
		public int GetTotEpochs(int use_epoch_size)
		{
			if (use_epoch_size == 0) use_epoch_size = epochsize;

			myEDFSignal mainSignal = GetMainSignal();

			if (mainSignal == null)
				return 0;

            return (int)Math.Floor(((double)mainSignal.dSamples.Length / (double)mainSignal.sps) / use_epoch_size);
		}

		public int Get0MaxEpoch(int use_epoch_size)
		{
			return GetTotEpochs(use_epoch_size) - 1;
		}

        /// <summary>
        /// Steps through both EEG channels 30 s at a time. Each window reaches agRealTimeEpochs·30
        /// s ahead and is cut at the end of the signal. A window longer than 30 s yields a spectrum
        /// row blended as (0.5·previous + current)/1.5, which gives one third previous and two
        /// thirds current. Shorter windows yield 512 zeros and leave the running average unchanged.
        /// At most nEpochs rows are kept before the final rotation.
        /// </summary>
        public void CreateRealTimeXRay(double[] eegl, double[] eegr, int nEpochs)
        {
			myEDFSignal mainSignal = GetMainSignal();

			if (agRealTimeEpochs == 0 || agRealTimeEpochs > 5)
            {
                MessageBox.Show("Error in real time spectral epoch length");
                return;
            }

            // Each call builds a fresh array, so earlier real-time grids are never mixed with new
            // data.
            agRealTime = new double[nEpochs][]; //always create new xray

            int sigLength = eegl.Length;
            sigLength = Math.Min(sigLength, eegr.Length);
            int ind1 = 0;
            int i = 0;

            double[] prevGrid = new double[512];
            while (ind1 < sigLength)
            {
                int pos1 = ind1;
                // For example, at 256 sps with agRealTimeEpochs 2, each window spans 15360 samples
                // while the start advances 7680 samples per step.
                int pos2 = (int)(pos1 + agRealTimeEpochs * 30 * mainSignal.sps);
                if (pos2 > sigLength - 1)
                    pos2 = sigLength - 1;

                if (pos2 - pos1 > mainSignal.sps * 30)
                {
                    double[] sig1 = Misc.GetSegment(eegl, pos1, pos2);
                    double[] sig2 = Misc.GetSegment(eegr, pos1, pos2);

                    double[][] spectro = FFT.Ann_CreateSpectro(sig1, sig2, 1, 0, sig1.Length, 1, 0.75);
                    double[][] grid = FFT.XRay(spectro, 1, false);
                    // prevGrid starts as zeros, so the first row is the current spectrum divided
                    // by 1.5.
                    double[] avg2Grid = Misc.divide(Misc.add(Misc.multiply(prevGrid, 0.5), Misc.Rotate(grid)[0]), 1.5);
                    prevGrid = Misc.GetSegment(avg2Grid, 0, avg2Grid.Length - 1);

                    if (i < nEpochs)
                    {
                        agRealTime[i] = avg2Grid;
                        i++;
                    }
                }
                else
                {
                    if (i < nEpochs)    //create empty grid if sig chunk was too small
                    {
                        agRealTime[i] = new double[512];
                        i++;
                    }
                }

                ind1 += (int)(mainSignal.sps * 30);
            }

            agRealTime = Misc.Rotate(agRealTime);   // make the hypnogram and xray components the same length
        }

        /// <summary>
        /// Switches the viewer to AIRMAX. The head-position line and accelerometer selector are
        /// shown, the hypnogram button is hidden, spectrogram labels v1–v10 are rewritten with only
        /// v4 and v10 given text, and the ZMAX channel panel is toggled.
        /// </summary>
        public void AirMaxMode()
        {
			spectrogramViewer.HeadPosLine.Visibility = Visibility.Visible;
			deviceType = "AIRMAX";
			spectrogramViewer.EnableAccelType();
			spectrogramViewer.xHypButton.Visibility = Visibility.Collapsed;
			spectrogramViewer.v1.Text = "";
			spectrogramViewer.v2.Text = "";
			spectrogramViewer.v3.Text = "";
			spectrogramViewer.v4.Text = "PPG";
			spectrogramViewer.v5.Text = "";
			spectrogramViewer.v6.Text = "";
			spectrogramViewer.v7.Text = "";
			spectrogramViewer.v8.Text = "";
			spectrogramViewer.v9.Text = "";
			spectrogramViewer.v10.Text = "TH";

			ChannelsPanelButton_MouseUp(null, null);
		}
       
        /// <summary>
        /// Builds the spectrogram grids on a worker task while a loading label is shown. The
        /// continuation hides the label, reports errors, saves both grids under path\ext with
        /// device-specific file names, and rebuilds the bitmaps on the UI thread. For AIRMAX, a
        /// missing sig3 or sig4 ends the task early, leaving the previous grids in place.
        /// </summary>
        public void CreateXRay(double[] sig1, double[] sig2, double[] sig3, double[] sig4, string path)
        {
            spectrogramViewer.loadingLabel.Visibility = Visibility.Visible;

			var task = Task.Factory.StartNew(() =>
			{
                int epochs = GetTotEpochs(30);

				if (deviceType == "ZMAX")
				{
					ann_grid = FFT.Ann_CreateSpectro(sig1, sig2, epochs, 0, sig1.Length, 1, 0.75);
					ag = FFT.XRay(ann_grid, 1, false);
				}

				if (deviceType == "AIRMAX")
				{
					if (sig3 == null)
						return;
					if (sig4 == null)
						return;

					sig3 = Misc.Smooth(sig3, 8);
					sig4 = Misc.Smooth(sig4, 8);

					try
					{
						double[][] specro_mems = FFT.Ann_CreateSpectro_AirMax(Misc.add(sig1, sig2), 1024, 25, epochs, 0, sig1.Length, 1, 0);
						double[][] specro_accel = FFT.Ann_CreateSpectro_AirMax(Misc.add(sig3,sig4), 512, 50, epochs, 0, sig3.Length, 1, 0);
						double[][] spectro_lt = FFT.Ann_CreateSpectro_AirMax(sig1, 128, 25, epochs, 0, sig1.Length, 1, 0);
						double[][] spectro_rt = FFT.Ann_CreateSpectro_AirMax(sig2, 128, 25, epochs, 0, sig1.Length, 1, 0);

						// The AIRMAX grid stacks four spectra as rows: 0–31 from sig3+sig4, 32–63
						// from sig1+sig2, 64–67 from sig1, and 68–71 from sig2. Only indices below
						// 72 match a branch, so exactly those 72 rows are filled.
						ann_grid = new double[72][];

						for (int i = 0; i < 128; i++)
						{
							if (i < 32)
								ann_grid[i] = specro_accel[i];
							else if (i < 64)
								ann_grid[i] = specro_mems[i - 32];
							else if (i < 68)
								ann_grid[i] = spectro_lt[i - 64];
							else if (i < 72)
								ann_grid[i] = spectro_rt[i - 68];
						}
						ag = ann_grid;
					}
					catch(ArgumentOutOfRangeException)
					{
						MessageBox.Show("Out of range exception");
					}
				}
			})
			.ContinueWith((Task result) =>
			{
				// The continuation runs off the UI thread, so control changes go through the
				// dispatcher.
				Application.Current.Dispatcher.Invoke(new Action(() =>
				{
					spectrogramViewer.loadingLabel.Visibility = Visibility.Hidden;
				}));

				if (result.Exception!=null)
				{
					if (result.Exception != null)
					{
						bool wasOutOfMemoryException = false;
						foreach(var ex in result.Exception.InnerExceptions)
						{
							if (ex is OutOfMemoryException)
								wasOutOfMemoryException = true;
						}

						// Out-of-memory ends the application. Every other exception is shown in
						// full and the method continues to the ag check.
						if (wasOutOfMemoryException)
						{
							MessageBox.Show("Out of memory. Please run this software on a 64 bit system.");
							Application.Current.Shutdown();
							return;
						}
						else
							MessageBox.Show(result.Exception.ToString());
					}
					else
						MessageBox.Show(result.Exception.ToString());
				}
				// A failed build leaves no grid to save or show.
				if (ag == null)
					return;

				string p = path + "\\ext";
				Directory.CreateDirectory(p);

				string ag_file = (deviceType == "ZMAX") ? "ag.dat" : "airmax_ag.dat";
				string ann_grid_file = (deviceType == "ZMAX") ? "ann_grid.dat" : "airmax_ann_grid.dat";

				// Both grids are written with BinaryFormatter. Each File.Create overwrites an
				// earlier file of the same name.
				BinaryFormatter bf = new BinaryFormatter();
				using (FileStream fs = File.Create(p + "\\" + ag_file))
					bf.Serialize(fs, ag);

				using (FileStream fs = File.Create(p + "\\" + ann_grid_file))
					bf.Serialize(fs, ann_grid);

				// Bitmap creation touches WPF objects, so SetSpectroGradient is invoked on the
				// dispatcher.
				spectro_gradient_point = 0.44;
				Application.Current.Dispatcher.Invoke(new Action(() =>
				{
					SetSpectroGradient();
				}));
			});
		}
        

		/// <summary>
		/// Builds a vertical gradient for the selected theme, with inner stops placed relative to
		/// spectro_gradient_point. It samples the gradient into a 64-entry palette and renders both
		/// grids with it. For example, theme 0 at 0.44 has stops at 0, 0.34, 0.44, 0.54, 0.64, 0.94
		/// and 1. Stops can fall outside [0, 1] near the ends, and GetColor clamps only the
		/// sampling ratio.
		/// </summary>
		public void SetSpectroGradient()
        {
            if (ag == null)
                return;

            //define custom gradient (64 steps)

			LinearGradientBrush colorScale = new LinearGradientBrush();
			colorScale.StartPoint = new Point(0.5, 0);
			colorScale.EndPoint = new Point(0.5, 1);

			if (spectrogram_colortheme == 1)
			{
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 0), 0.0));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 0), spectro_gradient_point - 0.3));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 48, 38, 67), spectro_gradient_point - 0.1));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 16, 96, 108), spectro_gradient_point));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 133, 152, 80), spectro_gradient_point + 0.1));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 250, 250, 250), 1.0));
			}

			if (spectrogram_colortheme == 0)
			{
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 0), 0.0));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 10), spectro_gradient_point - 0.1));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 30, 20, 30), spectro_gradient_point));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 111, 20, 20), spectro_gradient_point + 0.1));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 155, 20, 20), spectro_gradient_point + 0.2));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 255, 222), spectro_gradient_point + 0.5));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 255, 222), 1.0));
			}

			if (spectrogram_colortheme == 2)
			{
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 0), 0.0));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 20), spectro_gradient_point - 0.3));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 10, 30, 80), spectro_gradient_point - 0.1));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 20, 90, 140), spectro_gradient_point));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 60, 180, 200), spectro_gradient_point + 0.15));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 220, 250, 255), 1.0));
			}

			if (spectrogram_colortheme == 3)
			{
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 0), 0.0));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 10, 0, 15), spectro_gradient_point - 0.3));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 80, 10, 60), spectro_gradient_point - 0.1));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 160, 20, 40), spectro_gradient_point));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 230, 100, 20), spectro_gradient_point + 0.1));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 210, 60), spectro_gradient_point + 0.3));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 245, 200), 1.0));
			}

			if (spectrogram_colortheme == 4)
			{
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 0), 0.0));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 10, 5), spectro_gradient_point - 0.3));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 10, 60, 30), spectro_gradient_point - 0.1));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 30, 110, 50), spectro_gradient_point));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 150, 170, 40), spectro_gradient_point + 0.1));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 240, 210, 80), spectro_gradient_point + 0.3));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 250, 230), 1.0));
			}

			if (spectrogram_colortheme == 5)
			{
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 0), 0.0));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 5, 0, 15), spectro_gradient_point - 0.3));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 60, 20, 100), spectro_gradient_point - 0.1));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 110, 40, 160), spectro_gradient_point));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 60, 150, 180), spectro_gradient_point + 0.1));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 150, 230, 230), spectro_gradient_point + 0.3));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 240, 255, 255), 1.0));
			}

			if (spectrogram_colortheme == 6)
			{
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 0), 0.0));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 10, 0, 15), spectro_gradient_point - 0.3));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 70, 15, 110), spectro_gradient_point - 0.15));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 140, 30, 160), spectro_gradient_point - 0.05));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 220, 90, 100), spectro_gradient_point + 0.05));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 190, 40), spectro_gradient_point + 0.15));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 240, 150), spectro_gradient_point + 0.35));
				colorScale.GradientStops.Add(new GradientStop(Color.FromArgb(255, 255, 240, 150), 1.0));
			}

			// Entry i samples the gradient at i/64, so the palette covers 0 to 63/64 and never
			// reads the stop at exactly 1.
			double[] r = new double[64], g = new double[64], b = new double[64];
			for (int i = 0; i < g.Length; i++)
			{
				Color c = GetColor(colorScale, (double)i / r.Length);
				r[i] = (double)c.R / 255;
				g[i] = (double)c.G / 255;
				b[i] = (double)c.B / 255;
			}

			ColorPalette cp = new ColorPalette(r, g, b);

			// Each grid gets its own bitmap with its own min/max normalization.
			// RefreshSpectroOrXray then shows whichever one the viewer has selected.
			spectrogramViewer.bag = imagesc_fast(ag, cp);
			spectrogramViewer.bann_grid = imagesc_fast(ann_grid, cp);
			spectrogramViewer.RefreshSpectroOrXray();
        }

		/// <summary>
		/// Draws a jagged array as an Rgb24 image, with rows as pixel rows and columns as pixels.
		/// Values are normalized by the global minimum and maximum of the non-null rows and mapped
		/// to palette index floor((v − min)/range·63). For example, with min 0 and max 10, a value
		/// of 5 gives 31.5 → index 31. a and a[0] must be non-null, because a[0].Length sizes the
		/// bitmap, and every row is assumed as long as a[0].
		/// </summary>
		public static WriteableBitmap imagesc_fast(double[][] a, ColorPalette cp)
		{
			// Convert to colormap indeces
			// Map the indeces to RGB values

			WriteableBitmap wb = new WriteableBitmap(a[0].Length, a.Length, 96, 96, PixelFormats.Rgb24, null);

			if (a != null)
			{
				byte[] r = new byte[64], g = new byte[64], b = new byte[64];
				for (int i = 0; i < 64; i++)
				{
					r[i] = (byte)(cp.r[i] * 255);
					g[i] = (byte)(cp.g[i] * 255);
					b[i] = (byte)(cp.b[i] * 255);
				}

				// Create indexed rgb image
				double min = 100000, max = -100000;
				byte[] pixels = new byte[a.Length * a[0].Length * 3];

				for (int i = 0; i < a.Length; i++)
				{
					for (int j = 0; j < a[0].Length; j++)
					{
						// Null rows are skipped in both passes and stay black in the image.
						if (a[i] != null)
						{
							min = Math.Min(min, a[i][j]);
							max = Math.Max(max, a[i][j]);
						}
					}
				}
				double range = max - min;

				for (int i = 0; i < a.Length; i++)
				{
					for (int j = 0; j < a[0].Length; j++)
					{
						if (a[i] != null)
						{
							double tmp = (a[i][j] - min) / range;

							// A zero range makes the quotient NaN. Those pixels are skipped and
							// stay black.
							if (double.IsNaN(tmp))
								continue;

							tmp *= 63;
							int pos = j * 3 + i * 3 * a[0].Length;

							pixels[pos] = r[(int)tmp];
							pixels[pos + 1] = g[(int)tmp];
							pixels[pos + 2] = b[(int)tmp];
						}
					}
				}

				Int32Rect rect = new Int32Rect(0, 0, a[0].Length, a.Length);
				wb.WritePixels(rect, pixels, a[0].Length * 3, 0);
			}
			return wb;
		}
		/// <summary>
		/// Clamps the ratio to [0, 1], finds the nearest stops at or below and at or above it, and
		/// interpolates between their colors. When both are the same stop, the factor is 0 and that
		/// stop's color is returned. For example, between (0.34, (0,0,10)) and (0.44, (30,20,30)),
		/// a ratio of 0.39 gives a factor of 0.5 and the color (15,10,20).
		/// </summary>
		private Color GetColor(LinearGradientBrush colorScale, double ratio)
		{
			// Here we ensure that we use the Ratio in the valid range of 0-1
			if (ratio < 0)
			{
				ratio = 0.0f;
			}
			if (ratio > 1)
			{
				ratio = 1.0f;
			}

			var first = colorScale.GradientStops.Where(n => n.Offset <= ratio).OrderBy(n => n.Offset).Last();
			var last = colorScale.GradientStops.Where(n => n.Offset >= ratio).OrderBy(n => n.Offset).First();

			Color fromColor = first.Color;
			Color toColor = last.Color;

			float multiple = 0;
			if (first.Offset != last.Offset)
			{
				multiple = (float)((ratio - first.Offset) / (last.Offset - first.Offset));
			}

			Color color = new Color();
			if (colorScale.ColorInterpolationMode == ColorInterpolationMode.ScRgbLinearInterpolation)
			{
				float a = (toColor.ScA - fromColor.ScA) * multiple + fromColor.ScA;
				float r = (toColor.ScR - fromColor.ScR) * multiple + fromColor.ScR;
				float g = (toColor.ScG - fromColor.ScG) * multiple + fromColor.ScG;
				float b = (toColor.ScB - fromColor.ScB) * multiple + fromColor.ScB;

				color = Color.FromScRgb(a, r, g, b);
			}
			else
			{
				// Channel differences are computed as int, scaled by the float factor, and
				// truncated back to byte.
				byte a = (byte)((toColor.A - fromColor.A) * multiple + fromColor.A);
				byte r = (byte)((toColor.R - fromColor.R) * multiple + fromColor.R);
				byte g = (byte)((toColor.G - fromColor.G) * multiple + fromColor.G);
				byte b = (byte)((toColor.B - fromColor.B) * multiple + fromColor.B);

				color = Color.FromArgb(a, r, g, b);
			}

			return color;
		}

		public void CreateHREnvelope(double[] sig_in = null, double[] sig_pwr = null)
		{
		}

		public void CreateSpO2Envelope(double[] sig_in = null, double[] sig_pwr = null)
		{
		}
		
		/// <summary>
		/// Computes a head-angle value per 30-second epoch from the three accelerometer channels,
		/// passes it through Misc.ResizeRange with bounds 0, 300, 0, 1, and draws it in white into
		/// HeadPosLine. AIRMAX returns early when a_dX is absent, while ZMAX expects dX, dY and dZ
		/// to be loaded.
		/// </summary>
		public void CreateHeadPosEnvelope()
        {
			if (deviceType == "ZMAX")
			{
				double[] envelope = Misc.GetHeadAngleEnvelope(GetTotEpochs(30), GetEDFSignal("dX").dSamples, GetEDFSignal("dY").dSamples, GetEDFSignal("dZ").dSamples, "ZMAX", "SC7A20");
				Misc.ResizeRange(ref envelope, 0, 300, 0, 1);
				spectrogramViewer.CreateEnvelopeImage(envelope, null, GetTotEpochs(30), spectrogramViewer.HeadPosLine, 0, 255, 255, 255);
			}

			if (deviceType == "AIRMAX")
			{
				if (GetEDFSignal("a_dX") == null)
					return;

				double[] envelope = Misc.GetHeadAngleEnvelope(GetTotEpochs(30), GetEDFSignal("a_dX").dSamples, GetEDFSignal("a_dY").dSamples, GetEDFSignal("a_dZ").dSamples, deviceType, airmaxAccel);
				Misc.ResizeRange(ref envelope, 0, 300, 0, 1);
				spectrogramViewer.CreateEnvelopeImage(envelope, null, GetTotEpochs(30), spectrogramViewer.HeadPosLine, 0, 255, 255, 255);
			}

			// Matches the line's width to the spectrogram area so the envelope aligns with the
			// epoch columns below it.
			spectrogramViewer.HeadPosLine.Width = spectrogramViewer.spectroArea.ActualWidth;
        }

        /// <summary>
        /// Rotates the two head-angle visuals by the first two angles Misc.CalculateHeadAngle
        /// returns. The AIRMAX path passes the selected accelerometer name, and the ZMAX path
        /// passes an empty one.
        /// </summary>
        public void SetHeadAngles(double dxval, double dyval, double dzval)
        {
			if (deviceType == "ZMAX")
			{
				double[] headangles = Misc.CalculateHeadAngle(dxval, dyval, dzval, "ZMAX", "");
				HeadAngle1.Angle = headangles[0];
				HeadAngle2.Angle = headangles[1];
			}

			if (deviceType == "AIRMAX")
			{
				double[] headangles = Misc.CalculateHeadAngle(dxval, dyval, dzval, "AIRMAX", airmaxAccel);
				HeadAngle1.Angle = headangles[0];
				HeadAngle2.Angle = headangles[1];
			}
			
		}

        /// <summary>
        /// Replaces the third gradient stop (index 2) of the stage label background, at offset 0.5.
        /// The background must be a LinearGradientBrush with at least three stops. Alpha is forced
        /// to 166, so even the transparent black Paint passes becomes partly opaque black.
        /// </summary>
        public void SetEpochColor(Color c)
        {
            LinearGradientBrush b = (LinearGradientBrush)StageLabelGrid.Background;
            c.A = 166;
            b.GradientStops[2] = new GradientStop(c, 0.50);
        }

        /// <summary>
        /// Updates the stage label for ZMAX 30-second windows on an epoch boundary, reapplies
        /// lights, writes the time label, and redraws every track. For example, secx 90 with
        /// epochsize 30 shows start+90 s to start+119 s on the clock, then "90.0s - 120.0s".
        /// </summary>
        public void Paint()
        {
            if (hypnogram == null && (deviceType == "ZMAX"))
                return;

            if (deviceType == "ZMAX")
            {
                if (epochsize != 30)
                {
                    StageLabel.Content = "";
                    SetEpochColor(Color.FromArgb(0, 0, 0, 0));
                }
                else
                {
                    if (IsEpochEdge())
                    {
                        int epochn = (int)Get1BasedEpochN();

                        // An epoch beyond the hypnogram returns early, which also skips the
                        // lights, the time label and the track redraw.
                        if (epochn > hypnogram.Length)
                            return;

                        // Stage 0 clears only the text. The color set by the previous stage
                        // remains.
                        if (hypnogram[epochn - 1] == 0)
                        {
                            StageLabel.Content = "";
                        }
                        if (hypnogram[epochn - 1] == 1)
                        {
                            StageLabel.Content = "N1";
                            SetEpochColor(Color.FromArgb(255, 200, 200, 0));
                        }
                        if (hypnogram[epochn - 1] == 2)
                        {
                            StageLabel.Content = "N2";
                            SetEpochColor(Color.FromArgb(255, 0, 180, 255));
                        }
                        if (hypnogram[epochn - 1] == 3)
                        {
                            StageLabel.Content = "N3";
                            SetEpochColor(Color.FromArgb(255, 33, 60, 122));
                        }
                        if (hypnogram[epochn - 1] == 4)
                        {
                            StageLabel.Content = "R";
                            SetEpochColor(Color.FromArgb(255, 205, 0, 0));
                        }
                        if (hypnogram[epochn - 1] == 5)
                        {
                            StageLabel.Content = "W";
                            SetEpochColor(Color.FromArgb(255, 200, 0, 155));
                        }
                    }
                    else
                    {
                        StageLabel.Content = "";
                    }
                }
            }

            spectrogramViewer.SetLights(lights_out, lights_on, GetTotEpochs(30));

            double val1 = secx;
            double val2 = (val1 + epochsize);

			DateTime n1 = acquisitiondatetime.AddSeconds(secx);
			// epochsize − 1 is used so the clock range names the last whole second inside the
			// window.
			DateTime n2 = n1.AddSeconds(epochsize - 1);

			var timelabel = n1.ToString("T") + " - " + n2.ToString("T") + " -- " + val1.ToString("0.0") + "s - " + val2.ToString("0.0")+"s";

			foreach (Window w in Application.Current.Windows)
            {
                if (w.GetType() == typeof(MainWindow))
                {
                    (w as MainWindow).EpochLabel2.Content = timelabel;
                }
            }

            foreach (FrameworkElement fe in trackManager.TracksHolder.Children)
            {
                if (fe is WPFWaveViewer)
                {
                    WPFWaveViewer wv = (WPFWaveViewer)fe;
                    RedrawWaveViewer(wv);
                }
            }
        }

        /// <summary>
        /// The first signal clears and rebuilds the background grid, and later signals draw over
        /// the same cached pixel buffer. Full-recording envelopes are redrawn only when dirty, and
        /// the flag is cleared as the redraw is taken. Passing datachanged false reuses each
        /// signal's drawCache instead of re-slicing and re-filtering.
        /// </summary>
        public void RedrawWaveViewer(WPFWaveViewer wv, bool datachanged = true)
        {
            for (int i = 0; i < wv.signals.Count(); i++)
            {
                bool clearimage = i == 0;
                MySignal sig = wv.signals[i];
				bool skipDraw = false;

                if (sig.isEnvelope && !sig.envelopeZoom)
                {
                    if (!sig.envelopeDirty)
                        skipDraw = true;
                    else
                        sig.envelopeDirty = false;
                }

                if (!skipDraw)
                    DrawWave(sig, wv, clearimage, datachanged);
            }
        }

        /// <summary>
        /// Comparison is case-insensitive and the first match wins. It returns null when no channel
        /// matches.
        /// </summary>
        public myEDFSignal GetEDFSignal(string name)
        {            
            foreach (myEDFSignal mys in signals)
            {
                if (mys.name.ToUpper() == name.ToUpper())
                    return mys;
            }

            return null;
        }

        public void ResetTrackZooms()
        {
			trackManager.ResetZooms();
		}


        /// <summary>
        /// ColorConverter accepts forms such as #AARRGGBB and #RRGGBB. An unparsable string throws
        /// a FormatException.
        /// </summary>
        public Color ColorFromHex(string s)
        {
            return (Color)(ColorConverter.ConvertFromString(s));
        }

        /// <summary>
        /// Builds one track holding one signal per feature array. The header is the concatenated
        /// names. Data is wrapped in a new myEDFSignal whose sample rate is scaled against the main
        /// signal. Feature signals start in envelope mode and are bottom-aligned unless their name
        /// selects Stretch. When yticks are given, they overwrite the caller's physMin and physMax
        /// entries.
        /// </summary>
        public WPFWaveViewer AddFeatureTracks(string[] trackheader, double[][] data, Color[] color, Color[] colorArray, double[] physMin, double[] physMax, double[] yticks, bool[] useCursor, string uid)
        { 
            int nTracks = trackheader.Length;
   
            WPFWaveViewer newwv = new WPFWaveViewer();
			newwv.trackUID = uid;
            newwv.Width = viewchildren.ActualWidth;
            newwv.MainGrid.Width = newwv.Width - 25;

            string hdr = "";

            for(int i = 0; i < nTracks; i++)
            {
                hdr += trackheader[i];

                MySignal ms = new MySignal();
                ms.sps = 1f / 30f;
                ms.colorArray = colorArray;
                ms.useCursor = useCursor[i];
                ms.yticks = yticks;
                ms.fillto = 0;
				ms.name = trackheader[i];
                ms.align = VerticalAlignment.Bottom;

                myEDFSignal es = new myEDFSignal();
                // The EDF header range is created with placeholders 0 and 1 and then overwritten
                // with the final range a few lines below.
                es.PhysicalMinimum = new LibEDF_DotNet.VariableLengthDouble(new EDFField("PhysicalMinimum", 0));
                es.PhysicalMaximum = new LibEDF_DotNet.VariableLengthDouble(new EDFField("PhysicalMaximum", 1));
                ms.physMin = 0;
                ms.physMax = 1;

                // A null fillto means DrawWave draws a min–max trace instead of filling from a
                // baseline toward the data.
                if (trackheader[i] == "LIGHT" || trackheader[i]=="HEAD")
                    ms.fillto = null;

                if (trackheader[i] == "SPO2" )
                {
                    ms.align = VerticalAlignment.Stretch;
                    ms.fillto = null;
                }

                if (trackheader[i] == "BODYTEMP")
                {
                    ms.align = VerticalAlignment.Stretch;
                }

				if (trackheader[i] == "HR_R" || trackheader[i]== "HR_IR")
				{
					ms.align = VerticalAlignment.Stretch;
					ms.fillto = null;
				}

                if (yticks != null && yticks.Length > 0)
				{
                    physMin[i] = yticks[0];
                    physMax[i] = yticks[yticks.Length - 1];
                }

				es.PhysicalMinimum.Value = new double[] { physMin[i] };
                es.PhysicalMaximum.Value = new double[] { physMax[i] };
                ms.physMin = physMin[i];
                ms.physMax = physMax[i];

                es.dSamples = Misc.DoubleToFloat(data[i]);
                ms.edfSignal = es;

                // The rate is 256 times the ratio of feature length to main-signal length. For
                // example, 960 values against 7,372,800 samples gives 256·960/7372800 ≈ 0.0333.
                // Null samples set the rate to 0, which makes DrawWave skip the signal.
                if (es.dSamples == null)
                    ms.sps = 0;
                else
                    ms.sps = 256 * ((float)es.dSamples.Length) / ((float)GetMainSignal().dSamples.Length);
                
                ms.color = color[i];
				ms.cut_low = 0;
				ms.cut_high = 0;
                ms.zoom = 1;
                ms.isEnvelope = true;

                newwv.signals.Add(ms);
            }

            newwv.CreateHeaderLabels(trackheader, color);
            newwv.Header = hdr;
            trackManager.AddTrack(newwv);
            trackManager.EnsureAllTracksVisible();
            return newwv;
        }

        /// <summary>
        /// Builds the track for a known name from fixed channel names, colors, cutoffs and zooms.
        /// The range comes from the channel's EDF header, except (a)XYZ, which uses a fixed ±1000
        /// at 12.5 sps. The method returns null before anything is added when a checked channel is
        /// missing, and also for an unknown name.
        /// </summary>
        public WPFWaveViewer AddNamedTrack(string name)
        {
            if (name == "EEG" || name == "EEG Comp")
            {
                WPFWaveViewer wv = new WPFWaveViewer();
                wv.Header = name;

                MySignal ms = new MySignal();
                ms.yticks = new double[] { -37.5, 37.5 };
                // For "EEG Comp" this looks up "EEG Comp L" and "EEG Comp R".
                ms.name = name + " L";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                    return null;
                ms.color = ColorFromHex("#FF79A0D7");
                ms.cut_low = 0.10;
                ms.cut_high = 40;
                ms.zoom = 2;
                ms.useCursor = true;
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                wv.signals.Add(ms);

                ms = new MySignal();
                ms.name = name + " R";
                ms.edfSignal = GetEDFSignal(ms.name);
                if (ms.edfSignal == null)
                    return null;
                ms.color = ColorFromHex("#FF675C9D");
                ms.cut_low = 0.10;
                ms.cut_high = 40;
                ms.zoom = 2;
                ms.useCursor = true;
                ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
                ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
                wv.signals.Add(ms);

                wv.Width = viewchildren.ActualWidth;
                wv.MainGrid.Width = wv.Width - 25;
                wv.XZoomButton.Visibility = Visibility.Collapsed;

                trackManager.AddTrack(wv);
                return wv;
            }

			if (name == "XYZ")
			{
				WPFWaveViewer wv = new WPFWaveViewer();
				wv.Header = name;

				MySignal ms = new MySignal();
				ms.name = "dX";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.color = ColorFromHex("#FF2E6962");
				ms.cut_low = 0.5;
				ms.zoom = 4;

				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				wv.signals.Add(ms);

				ms = new MySignal();
				ms.name = "dY";
				ms.edfSignal = GetEDFSignal(ms.name);
				ms.color = ColorFromHex("#FF20A26E");
				ms.cut_low = 0.5;
				ms.zoom = 4;

				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				wv.signals.Add(ms);

				ms = new MySignal();
				ms.name = "dZ";
				ms.edfSignal = GetEDFSignal(ms.name);
				ms.color = ColorFromHex("#FF20A26E");
				ms.cut_low = 0.5;
				ms.zoom = 4;

				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				wv.signals.Add(ms);

				wv.Width = viewchildren.ActualWidth;
				wv.MainGrid.Width = wv.Width - 25;
				wv.XZoomButton.Visibility = Visibility.Collapsed;
				trackManager.AddTrack(wv);
				return wv;
			}

			if (name == "PPG")
			{
				WPFWaveViewer wv = new WPFWaveViewer();
				wv.Header = name;

				MySignal ms = new MySignal();
				ms.name = "OXY_IR_AC";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.color = ColorFromHex("#FF96393C");
				ms.cut_low = 0.1;
				ms.cut_high = 10;
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				wv.signals.Add(ms);

				wv.Width = viewchildren.ActualWidth;
				wv.MainGrid.Width = wv.Width - 25;
				wv.XZoomButton.Visibility = Visibility.Collapsed;
				trackManager.AddTrack(wv);
				return wv;
			}

			if (name == "Noise")
			{
				WPFWaveViewer wv = new WPFWaveViewer();
				wv.Header = "Noise";

				MySignal ms = new MySignal();
				ms.name = "NOISE";
				ms.align = VerticalAlignment.Bottom;
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.color = ColorFromHex("#A5838195");
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				wv.signals.Add(ms);

				wv.Width = viewchildren.ActualWidth;
				wv.MainGrid.Width = wv.Width - 25;
				wv.XZoomButton.Visibility = Visibility.Collapsed;
				trackManager.AddTrack(wv);
				return wv;
			}

			if (name == "VideoResp")
			{
				WPFWaveViewer wv = new WPFWaveViewer();
				wv.Header = name;

				MySignal ms = new MySignal();
				ms.name = "NASAL V" ;
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.color = ColorFromHex("#FFC0C0C0");
				ms.cut_low = 0;
				ms.cut_high = 0;
				ms.zoom = 1;
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				wv.signals.Add(ms);

				wv.Width = viewchildren.ActualWidth;
				wv.MainGrid.Width = wv.Width - 25;
				wv.XZoomButton.Visibility = Visibility.Collapsed;
				trackManager.AddTrack(wv);
				return wv;
			}

			if (name == "Airflow")
			{
				WPFWaveViewer wv = new WPFWaveViewer();
				wv.Header = name;

				MySignal ms = new MySignal();
				ms.name = "NASAL L";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.color = ColorFromHex("#FFDDCD72");
				ms.cut_low = 0;
				ms.cut_high = 0;
				ms.zoom = 1;
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				wv.signals.Add(ms);

				ms = new MySignal();
				ms.name = "NASAL R";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.color = ColorFromHex("#FFBF824A");
				ms.cut_low = 0;
				ms.cut_high = 0;
				ms.zoom = 1;
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				wv.signals.Add(ms);

				wv.Width = viewchildren.ActualWidth;
				wv.MainGrid.Width = wv.Width - 25;
				wv.XZoomButton.Visibility = Visibility.Collapsed;
				trackManager.AddTrack(wv);
				return wv;
			}

			if (name == "(a)XYZ")
			{
				WPFWaveViewer wv = new WPFWaveViewer();
				wv.Header = name;

				MySignal ms = new MySignal();
				ms.name = "a_dX";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.color = ColorFromHex("#FF16672A");
				ms.cut_low = 0.5;
				ms.sps = 12.5f;
				ms.physMin = -1000;
				ms.physMax = 1000;
				wv.signals.Add(ms);

				ms = new MySignal();
				ms.name = "a_dY";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.color = ColorFromHex("#FF8BC34A");
				ms.cut_low = 0.5;
				ms.sps = 12.5f;
				ms.physMin = -1000;
				ms.physMax = 1000;
				wv.signals.Add(ms);

				ms = new MySignal();
				ms.name = "a_dZ";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.color = ColorFromHex("#FFCDDC39");
				ms.cut_low = 0.5;
				ms.sps = 12.5f;
				ms.physMin = -1000;
				ms.physMax = 1000;
				wv.signals.Add(ms);

				wv.Width = viewchildren.ActualWidth;
				wv.MainGrid.Width = wv.Width - 25;
				wv.XZoomButton.Visibility = Visibility.Collapsed;

				trackManager.AddTrack(wv);
				return wv;
			}

			if (name == "(a)T1T2")
			{
				WPFWaveViewer wv = new WPFWaveViewer();
				wv.Header = name;

				MySignal ms = new MySignal();
				ms.name = "a_T1";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				ms.sps = ms.edfSignal.sps;
				ms.color = ColorFromHex("#FF673AB7");
				ms.cut_low = .1;
				ms.cut_high = 3;
				wv.signals.Add(ms);

				ms = new MySignal();
				ms.name = "a_T2";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				ms.sps = ms.edfSignal.sps;
				ms.color = ColorFromHex("#FFBA68C8");
				ms.cut_low = .1;
				ms.cut_high = 3;
				wv.signals.Add(ms);

				wv.Width = viewchildren.ActualWidth;
				wv.MainGrid.Width = wv.Width - 25;
				wv.XZoomButton.Visibility = Visibility.Collapsed;
				trackManager.AddTrack(wv);
				return wv;
			}

			if (name == "(a)PPGERROR")
			{
				WPFWaveViewer wv = new WPFWaveViewer();
				wv.Header = name;

				MySignal ms = new MySignal();
				ms.name = "a_PPGSHAPE";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				ms.sps = ms.edfSignal.sps;
				ms.color = ColorFromHex(PPGERRORCOL1);
				ms.cut_low = 0;
				ms.cut_high = 0;
				wv.signals.Add(ms);

				ms = new MySignal();
				ms.name = "a_PPGTIME";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				ms.sps = ms.edfSignal.sps;
				ms.color = ColorFromHex(PPGERRORCOL2);
				ms.cut_low = 0;
				ms.cut_high = 0;
				wv.signals.Add(ms);

				ms = new MySignal();
				ms.name = "a_PPGMEAN";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				ms.sps = ms.edfSignal.sps;
				ms.color = ColorFromHex(PPGERRORCOL3);
				ms.cut_low = 0;
				ms.cut_high = 0;
				wv.signals.Add(ms);

				ms = new MySignal();
				ms.name = "a_PPGNEIG";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				ms.sps = ms.edfSignal.sps;
				ms.color = ColorFromHex(PPGERRORCOL4);
				ms.cut_low = 0;
				ms.cut_high = 0;
				wv.signals.Add(ms);

				ms = new MySignal();
				ms.name = "a_PPGMAG";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				ms.sps = ms.edfSignal.sps;
				ms.color = ColorFromHex(PPGERRORCOL5);
				ms.cut_low = 0;
				ms.cut_high = 0;
				wv.signals.Add(ms);

				wv.Width = viewchildren.ActualWidth;
				wv.MainGrid.Width = wv.Width - 25;
				wv.XZoomButton.Visibility = Visibility.Collapsed;
				trackManager.AddTrack(wv);
				return wv;
			}

			if (name == "(a)Red/IR")
			{
				WPFWaveViewer wv = new WPFWaveViewer();
				wv.Header = name;

				MySignal ms = new MySignal();
				ms.name = "a_RedHP";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				ms.sps = ms.edfSignal.sps;
				ms.color = ColorFromHex("#FFF44336");
				ms.cut_low = .1;
				ms.cut_high = 5;
				ms.zoom = 1;
				wv.signals.Add(ms);

				ms = new MySignal();
				ms.name = "a_IRHP";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				ms.sps = ms.edfSignal.sps;
				ms.color = ColorFromHex("#FFFF9800");
				ms.cut_low = .1;
				ms.cut_high = 5;
				ms.zoom = 1;
				wv.signals.Add(ms);

				wv.Width = viewchildren.ActualWidth;
				wv.MainGrid.Width = wv.Width - 25;
				wv.XZoomButton.Visibility = Visibility.Collapsed;
				trackManager.AddTrack(wv);
				return wv;
			}

			if (name == "(a)Temp")
			{
				WPFWaveViewer wv = new WPFWaveViewer();
				wv.Header = name;

				MySignal ms = new MySignal();
				ms.name = "a_Temp";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.sps = ms.edfSignal.sps;
				ms.color = ColorFromHex("#FFFF4400");
				ms.cut_low = 0;
				ms.cut_high = 0;
				ms.zoom = 1;
				// Temperature changes slowly, so the track opens as an envelope over the whole
				// recording.
				ms.isEnvelope = true; //default to envelope view
				ms.yticks = new double[] { 20, 30, 40 };
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				ms.align = VerticalAlignment.Stretch;
				wv.signals.Add(ms);

				wv.Width = viewchildren.ActualWidth;
				wv.MainGrid.Width = wv.Width - 25;
				wv.XZoomButton.Visibility = Visibility.Collapsed;

				trackManager.AddTrack(wv);
				return wv;
			}

			if (name == "(a)Noise")
			{
				WPFWaveViewer wv = new WPFWaveViewer();
				wv.Header = name;

				MySignal ms = new MySignal();
				ms.name = "a_Noise";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.sps = ms.edfSignal.sps;
				ms.color = ColorFromHex("#FF888888");
				ms.cut_low = 0;
				ms.cut_high = 0;
				ms.zoom = 1;
				ms.align = VerticalAlignment.Stretch;
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];

				ms.yticks = new double[] { 0, 10, 20, 30 };

				wv.signals.Add(ms);
				wv.Width = viewchildren.ActualWidth;
				wv.MainGrid.Width = wv.Width - 25;
				// This later assignment replaces Stretch, so the signal is drawn bottom-aligned.
				// The wheel handler then scales only its maximum.
				ms.align = VerticalAlignment.Bottom;
				wv.XZoomButton.Visibility = Visibility.Collapsed;
				trackManager.AddTrack(wv);
				return wv;
			}

			if (name == "(a)Light")
			{
				WPFWaveViewer wv = new WPFWaveViewer();
				wv.Header = name;

				MySignal ms = new MySignal();
				ms.name = "a_Light";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.sps = ms.edfSignal.sps;
				ms.color = ColorFromHex("#FFFFEB3B");
				ms.cut_low = 0;
				ms.cut_high = 0;
				ms.isEnvelope = true;
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				wv.signals.Add(ms);

				wv.Width = viewchildren.ActualWidth;
				wv.MainGrid.Width = wv.Width - 25;
				wv.XZoomButton.Visibility = Visibility.Collapsed;
				trackManager.AddTrack(wv);
				return wv;
			}

			if (name == "(a)MOTOR")
			{
				WPFWaveViewer wv = new WPFWaveViewer();
				wv.Header = name;

				MySignal ms = new MySignal();
				ms.name = "a_MOTOR";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.sps = ms.edfSignal.sps;
				ms.color = ColorFromHex("#FF00FF00");
				ms.cut_low = 0;
				ms.cut_high = 0;
				ms.zoom = 1;
				ms.isEnvelope = true;
				ms.yticks = new double[] {60, 70, 80, 90, 95, 100, 110 };
				ms.align = VerticalAlignment.Stretch;
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				wv.signals.Add(ms);

				wv.Width = viewchildren.ActualWidth;
				wv.MainGrid.Width = wv.Width - 25;
				wv.XZoomButton.Visibility = Visibility.Collapsed;
				trackManager.AddTrack(wv);
				return wv;
			}

			if (name == "(a)SpO2")
			{
				WPFWaveViewer wv = new WPFWaveViewer();
				wv.Header = name;

				MySignal ms = new MySignal();
				ms.name = "a_SpO2";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.sps = ms.edfSignal.sps;
				ms.color = ColorFromHex("#FF00BCD4");
				ms.cut_low = 0;
				ms.cut_high = 0;
				ms.zoom = 1;
				ms.isEnvelope = true;
				ms.yticks = new double[] { 60, 70, 80, 90, 95, 100, 110 };
				ms.align = VerticalAlignment.Stretch;
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];

				wv.signals.Add(ms);
				// The reference signals are not drawn as traces. DrawWave recolors SpO2 columns
				// where a reference falls below its threshold.
				AddSpO2ReferenceSignals(wv);

				wv.Width = viewchildren.ActualWidth;
				wv.MainGrid.Width = wv.Width - 25;
				wv.XZoomButton.Visibility = Visibility.Collapsed;

				trackManager.AddTrack(wv);
				return wv;
			}

			if (name == "(a)BPM")
			{
				WPFWaveViewer wv = new WPFWaveViewer();
				wv.Header = name;

				MySignal ms = new MySignal();
				ms.name = "a_BPM";
				ms.edfSignal = GetEDFSignal(ms.name);
				if (ms.edfSignal == null)
					return null;
				ms.sps = ms.edfSignal.sps;
				ms.color = ColorFromHex("#FFFF3357");
				ms.cut_low = 0;
				ms.cut_high = 0;
				ms.isEnvelope = true;
				ms.yticks = new double[] { 30, 40, 50, 60, 70, 80, 90, 100, 110, 120, 130, 140,150 };
				ms.align = VerticalAlignment.Stretch;
				ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
				ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
				wv.signals.Add(ms);

				AddSpO2ReferenceSignals(wv);

				wv.Width = viewchildren.ActualWidth;
				wv.MainGrid.Width = wv.Width - 25;
				wv.XZoomButton.Visibility = Visibility.Collapsed;

				trackManager.AddTrack(wv);
				return wv;
			}

			return null;
		}
		/// <summary>
		/// Adds up to five PPG error channels as reference signals, each paired at the same index
		/// with its cutoff from ApneaCalculator.PpgCutoffs. The first missing channel stops the
		/// method and keeps the pairs already added. Colors are the PPG error colors with each RGB
		/// channel scaled by 0.40, so a channel value of 200 becomes 80.
		/// </summary>
		private void AddSpO2ReferenceSignals(WPFWaveViewer wv)
		{
			double dimFactor = 0.40;
			MySignal ms;

			ms = new MySignal();
			ms.name = "a_PPGSHAPE";
			ms.edfSignal = GetEDFSignal(ms.name);
			if (ms.edfSignal == null)
				return;
			ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
			ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
			ms.sps = ms.edfSignal.sps;
			var tmpCol = ColorFromHex(PPGERRORCOL1);
			ms.color = Color.FromArgb(tmpCol.A, (byte)(tmpCol.R * dimFactor), (byte)(tmpCol.G * dimFactor), (byte)(tmpCol.B * dimFactor));
			ms.cut_low = 0;
			ms.cut_high = 0;
			ms.zoom = 1;
			wv.referenceSignals.Add(ms);
			wv.referenceThresholds.Add(ApneaCalculator.PpgCutoffs["a_PPGSHAPE"]);

			ms = new MySignal();
			ms.name = "a_PPGTIME";
			ms.edfSignal = GetEDFSignal(ms.name);
			if (ms.edfSignal == null)
				return;
			ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
			ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
			ms.sps = ms.edfSignal.sps;
			tmpCol = ColorFromHex(PPGERRORCOL2);
			ms.color = Color.FromArgb(tmpCol.A, (byte)(tmpCol.R * dimFactor), (byte)(tmpCol.G * dimFactor), (byte)(tmpCol.B * dimFactor));
			ms.cut_low = 0;
			ms.cut_high = 0;
			ms.zoom = 1;
			wv.referenceSignals.Add(ms);
			wv.referenceThresholds.Add(ApneaCalculator.PpgCutoffs["a_PPGTIME"]);

			ms = new MySignal();
			ms.name = "a_PPGMEAN";
			ms.edfSignal = GetEDFSignal(ms.name);
			if (ms.edfSignal == null)
				return;
			ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
			ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
			ms.sps = ms.edfSignal.sps;
			ms.cut_low = 0;
			ms.cut_high = 0;
			ms.zoom = 1;
			// The signal is added before its color is set. MySignal is a class, as the wheel
			// handler's field updates in foreach show, so the listed object still receives the
			// dimmed color.
			wv.referenceSignals.Add(ms);
			tmpCol = ColorFromHex(PPGERRORCOL3);
			ms.color = Color.FromArgb(tmpCol.A, (byte)(tmpCol.R * dimFactor), (byte)(tmpCol.G * dimFactor), (byte)(tmpCol.B * dimFactor));
			wv.referenceThresholds.Add(ApneaCalculator.PpgCutoffs["a_PPGMEAN"]);

			ms = new MySignal();
			ms.name = "a_PPGNEIG";
			ms.edfSignal = GetEDFSignal(ms.name);
			if (ms.edfSignal == null)
				return;
			ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
			ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
			ms.sps = ms.edfSignal.sps;
			ms.cut_low = 0;
			ms.cut_high = 0;
			ms.zoom = 1;
			tmpCol = ColorFromHex(PPGERRORCOL4);
			ms.color = Color.FromArgb(tmpCol.A, (byte)(tmpCol.R * dimFactor), (byte)(tmpCol.G * dimFactor), (byte)(tmpCol.B * dimFactor));
			wv.referenceSignals.Add(ms);
			wv.referenceThresholds.Add(ApneaCalculator.PpgCutoffs["a_PPGNEIG"]);

			ms = new MySignal();
			ms.name = "a_PPGMAG";
			ms.edfSignal = GetEDFSignal(ms.name);
			if (ms.edfSignal == null)
				return;
			ms.physMin = ms.edfSignal.PhysicalMinimum.Value[0];
			ms.physMax = ms.edfSignal.PhysicalMaximum.Value[0];
			ms.sps = ms.edfSignal.sps;
			ms.cut_low = 0;
			ms.cut_high = 0;
			ms.zoom = 1;
			tmpCol = ColorFromHex(PPGERRORCOL5);
			ms.color = Color.FromArgb(tmpCol.A, (byte)(tmpCol.R * dimFactor), (byte)(tmpCol.G * dimFactor), (byte)(tmpCol.B * dimFactor));
			wv.referenceSignals.Add(ms);
			wv.referenceThresholds.Add(ApneaCalculator.PpgCutoffs["a_PPGMAG"]);
		}

		/// <summary>
		/// Adds a predefined set of tracks by name. The FEATURES preset calls the group handler
		/// directly, so holding Ctrl at that moment changes its toggle behaviour. The AIRMAX and
		/// APNEAS presets set epochsize to 120 directly, without the re-centering done by
		/// SetEpochSize.
		/// </summary>
		public void CreateTracks(string preset)
		{
			if (preset == "BASIC")
			{
				AddNamedTrack("EEG");
				AddNamedTrack("XYZ");
				AddNamedTrack("PPG");
				AddNamedTrack("Noise");
			}

			if (preset == "EEGCOMP")
			{
				AddNamedTrack("EEG");
				AddNamedTrack("EEG Comp");
				AddNamedTrack("XYZ");
			}

			if (preset == "FEATURES")
			{
				Chbutfeat_Click(chbutfeat2, null);
				Chbutfeat_Click(chbutfeat1, null);
				Chbutfeat_Click(chbutfeat3, null);
				
				if (licensed == true)
					Chbutfeat_Click(chbutfeat4plus, null);
				else
					Chbutfeat_Click(chbutfeat4, null);

				Chbutfeat_Click(chbutfeat5, null);
				Chbutfeat_Click(chbutfeat6, null);
				Chbutfeat_Click(chbutfeat7, null);
				trackManager.EqualizeTrackHeights();
			}

			if (preset == "AIRFLOW")
			{
				AddNamedTrack("XYZ");
				AddNamedTrack("PPG");
				AddNamedTrack("Noise");
				AddNamedTrack("Airflow");
				AddNamedTrack("VideoResp");
				// AIRFLOW adds SPO2 twice. The first copy is pinned to 80..100. The second, added
				// with addmultiple so the first is not removed, also uses envelopeZoom so it
				// follows the window instead of the whole recording.
				var wv = LoadAndAddFeatureTrack("SPO2", false);
				if (wv!=null)
				{
					foreach (MySignal ms in wv.signals)
					{
						ms.edfSignal.PhysicalMinimum.Value[0] = 80;
						ms.edfSignal.PhysicalMaximum.Value[0] = 100;
						ms.physMin = 80;
						ms.physMax = 100;
					}

					wv = LoadAndAddFeatureTrack("SPO2", true);
					foreach (MySignal ms in wv.signals)
					{
						ms.edfSignal.PhysicalMinimum.Value[0] = 80;
						ms.edfSignal.PhysicalMaximum.Value[0] = 100;
						ms.physMin = 80;
						ms.physMax = 100;
						ms.envelopeZoom = true;
					}
				}
			}

			if (preset == "AIRMAX" && GetEDFSignal("a_T1") != null)
			{
				WPFWaveViewer w = AddNamedTrack("(a)T1T2");
				w.signals[0].zoom = 20; //scaling applied in track
				w.signals[1].zoom = 20;
				AddNamedTrack("(a)Red/IR");
				AddNamedTrack("(a)XYZ");
				AddNamedTrack("(a)SpO2");
				// The second SpO2 track switches off envelope mode to show the raw signal beside
				// the envelope copy.
				AddNamedTrack("(a)SpO2").signals[0].isEnvelope = false;

				epochsize = 120;
				Paint();
			}

			if (preset == "APNEAS" && deviceType == "AIRMAX")
			{
				WPFWaveViewer w = AddNamedTrack("(a)T1T2");
				w.signals[0].zoom = 10;
				w.signals[1].zoom = 10;
				epochsize = 120;
				Paint();
				
				AddNamedTrack("(a)Red/IR");
				AddNamedTrack("(a)PPGERROR");
				AddNamedTrack("(a)XYZ");
				AddNamedTrack("(a)SpO2");
				AddNamedTrack("(a)SpO2").signals[0].isEnvelope = false;
			}

			ResetTrackZooms();
			ResizeGrids();
        }


        /// <summary>
        /// Measures movement in a 1-based epoch as the largest Misc.GetSignalHeight over the three
        /// accelerometer axes. For example, epoch 3 with epochsize 30 at 25 sps gives pos1 = 1500
        /// and pos2 = 2249, and SubArray takes pos2 − pos1 = 749 samples. It returns -1 for an
        /// unknown device.
        /// </summary>
        public double GetEpochMovement(int epochn)
        {
			if (deviceType == "ZMAX")
			{
				myEDFSignal es1 = GetEDFSignal("dX");
				myEDFSignal es2 = GetEDFSignal("dY");
				myEDFSignal es3 = GetEDFSignal("dZ");

				int pos1 = (int)(((epochn - 1) * epochsize) * es1.sps);
				int pos2 = (int)(pos1 + epochsize * es1.sps - 1);

				float[] dx = es1.dSamples;
				float[] dy = es2.dSamples;
				float[] dz = es3.dSamples;

				pos2 = Math.Min(pos2, dx.Length - 1);
				pos2 = Math.Min(pos2, dy.Length - 1);
				pos2 = Math.Min(pos2, dz.Length - 1);

				float[] data_dx = Arrays.SubArray<float>(dx, pos1, pos2 - pos1);
				float[] data_dy = Arrays.SubArray<float>(dy, pos1, pos2 - pos1);
				float[] data_dz = Arrays.SubArray<float>(dz, pos1, pos2 - pos1);

				double[] data_dx_d = Misc.FloatToDouble(data_dx);
				double[] data_dy_d = Misc.FloatToDouble(data_dy);
				double[] data_dz_d = Misc.FloatToDouble(data_dz);

				double bbdx = Misc.GetSignalHeight(data_dx_d);
				double bbdy = Misc.GetSignalHeight(data_dy_d);
				double bbdz = Misc.GetSignalHeight(data_dz_d);

				return Math.Max(Math.Max(bbdx, bbdy), bbdz);
			}

			if (deviceType == "AIRMAX")
			{
				myEDFSignal es1 = GetEDFSignal("a_dX");
				myEDFSignal es2 = GetEDFSignal("a_dY");
				myEDFSignal es3 = GetEDFSignal("a_dZ");

				int pos1 = (int)(((epochn - 1) * epochsize) * es1.sps);
				int pos2 = (int)(pos1 + epochsize * es1.sps - 1);

				float[] dx = es1.dSamples;
				float[] dy = es2.dSamples;
				float[] dz = es3.dSamples;

				pos2 = Math.Min(pos2, dx.Length - 1);
				pos2 = Math.Min(pos2, dy.Length - 1);
				pos2 = Math.Min(pos2, dz.Length - 1);

				float[] data_dx = Arrays.SubArray<float>(dx, pos1, pos2 - pos1);
				float[] data_dy = Arrays.SubArray<float>(dy, pos1, pos2 - pos1);
				float[] data_dz = Arrays.SubArray<float>(dz, pos1, pos2 - pos1);

				double[] data_dx_d = Misc.FloatToDouble(data_dx);
				double[] data_dy_d = Misc.FloatToDouble(data_dy);
				double[] data_dz_d = Misc.FloatToDouble(data_dz);

				double bbdx = Misc.GetSignalHeight(data_dx_d);
				double bbdy = Misc.GetSignalHeight(data_dy_d);
				double bbdz = Misc.GetSignalHeight(data_dz_d);

				return Math.Max(Math.Max(bbdx, bbdy), bbdz);
			}
			return -1;
        }

        /// <summary>
        /// Returns 1024 minus the epoch's highest light sample. For example, a maximum of 1000
        /// gives 24. It returns -1 for an unknown device.
        /// </summary>
        public double GetEpochLight(int epochn)
        {
			if (deviceType == "ZMAX")
			{
				myEDFSignal es = GetEDFSignal("LIGHT");
				int pos1 = (int)(((epochn - 1) * epochsize) * es.sps);
				int pos2 = (int)(pos1 + epochsize * es.sps - 1);

				float[] sig = es.dSamples;
				pos2 = Math.Min(pos2, sig.Length - 1);
				double[] data = Misc.FloatToDouble(Arrays.SubArray<float>(sig, pos1, pos2 - pos1));

				return 1024 - Misc.maxOfSegment(data);
			}
			if (deviceType == "AIRMAX")
			{
				myEDFSignal es = GetEDFSignal("a_LIGHT");
				int pos1 = (int)(((epochn - 1) * epochsize) * es.sps);
				int pos2 = (int)(pos1 + epochsize * es.sps - 1);

				float[] sig = es.dSamples;
				pos2 = Math.Min(pos2, sig.Length - 1);
				double[] data = Misc.FloatToDouble(Arrays.SubArray<float>(sig, pos1, pos2 - pos1));

				return 1024 - Misc.maxOfSegment(data);
			}
			return -1;
		}

        /// <summary>
        /// Returns the highest noise sample in the 1-based epoch, sliced the same way as in
        /// GetEpochMovement, or -1 for an unknown device.
        /// </summary>
        public double GetEpochNoise(int epochn)
        {
			if (deviceType == "ZMAX")
			{
				myEDFSignal es = GetEDFSignal("NOISE");
				int pos1 = (int)(((epochn - 1) * epochsize) * es.sps);
				int pos2 = (int)(pos1 + epochsize * es.sps- 1);

				float[] sig = es.dSamples;
				pos2 = Math.Min(pos2, sig.Length - 1);
				double[] data = Misc.FloatToDouble(Arrays.SubArray<float>(sig, pos1, pos2 - pos1));

				return Misc.maxOfSegment(data, 0, data.Length - 1);
			}

			if (deviceType == "AIRMAX")
			{
				myEDFSignal es = GetEDFSignal("a_Noise");
				int pos1 = (int)(((epochn - 1) * epochsize) * es.sps);
				int pos2 = (int)(pos1 + epochsize * es.sps - 1);

				float[] sig = es.dSamples;
				pos2 = Math.Min(pos2, sig.Length - 1);
				double[] data = Misc.FloatToDouble(Arrays.SubArray<float>(sig, pos1, pos2 - pos1));

				return Misc.maxOfSegment(data, 0, data.Length - 1);
			}
			return -1;
		}

        /// <summary>
        /// Each render pass repaints the labels and all tracks.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            Paint();
        }

        /// <summary>
        /// Chains four zero-phase band-stop filters, with each stage filtering the previous stage's
        /// output.
        /// </summary>
        public static double[] CombFilter_8hz(double[] e)
        {
            double[] f = FilterBuilder.ProcessZeroPhase(FilterBuilder.BSF_7_9to8_1(), e);
            f = FilterBuilder.ProcessZeroPhase(FilterBuilder.BSF_15_9to16_1(), f);
            f = FilterBuilder.ProcessZeroPhase(FilterBuilder.BSF_23_9to24_1(), f);
            f = FilterBuilder.ProcessZeroPhase(FilterBuilder.BSF_31_9to32_1(), f);
            return f;
        }

        /// <summary>
        /// Moves secx down to the start of its epoch. For example, secx 95 with epoch size 30
        /// becomes 90. Passing 0 uses the current epochsize.
        /// </summary>
        public void SnaptoEpoch(int use_epoch_size)
        {
            if (use_epoch_size == 0) 
                use_epoch_size = epochsize;

            double epochStart = Math.Floor(secx / use_epoch_size) * use_epoch_size; //start of epoch n
            SetXpos(epochStart);
        }

        /// <summary>
        /// Rasterizes one signal into its track. It slices the window plus one window of padding on
        /// each side so filters settle, clamps indices at the signal edges, filters, and trims back
        /// to the window. Samples are scaled to pixel rows, and one vertical min–max segment per
        /// column is added onto the track's shared pixel buffer. Envelopes use the whole signal
        /// unless envelopeZoom is set.
        /// </summary>
        void DrawWave(MySignal mySignal, WPFWaveViewer wv, bool clearImage, bool datachanged)
        {
			wv.HideCursor();

			if (mySignal.sps == 0)
            {
                return;
            }
            if (mySignal.edfSignal == null)
            {
                return;
            }
            Color col = mySignal.color;

            float[] data_ = mySignal.edfSignal.dSamples;
            if (data_ == null)
                return;
            if (data_.Length == 0)
                return;

            double range_mid = (mySignal.physMax.Value+mySignal.physMin.Value)  / 2;
            double range_height = mySignal.physMax.Value - mySignal.physMin.Value;
            double range_max = mySignal.physMax.Value;

            List<MySignal> referenceSignals = wv.referenceSignals;

            float zoom = mySignal.zoom;
            // Screen rows grow downward, so zoom is negated unless the signal is inverted. This
            // makes higher values plot higher on screen.
            if (mySignal.invert == false)
                zoom = -zoom;

            if (signals == null)
                return;

            int W = (int)wv.MainGrid.Width;
            if (W <= 0)
                return;

            int H = (int)wv.Height;
            if (H < 5)
                return;
            
            // For example, with secx 60, 256 sps and epochsize 30: x1 = 15360 and x2 = 23040, and
            // the padded range is 7680..30720.
            int x1 = (int)(secx * mySignal.sps);
            int x2 = (int)(x1 + epochsize * mySignal.sps);

            int x1Padded = (int)(x1 - epochsize*mySignal.sps);
            int x2Padded = (int)(x2 + epochsize*mySignal.sps);

            if (mySignal.isEnvelope==true)
            {
                if (mySignal.envelopeZoom == true)
                {
                    double scale = (total_signal_samples / data_.Length);
                    if (scale == mySignal.sps - 1)
                        scale = mySignal.sps;

                    // Window indices are divided by the ratio of full to envelope length to
                    // address the shorter envelope array.
                    x1 = (int)(x1 / scale);
                    x2 = (int)(x2 / scale);

                    // in case the signal is < 1 epoch something must be done so that the algorithm goes into the if statement with t2-TX1-1

                    if (GetTotEpochs(0) == data_.Length)
                        x2 = x1;

                    x1Padded = x1;
                    x2Padded = x2;
                } 
                else
                {
                    //complete envelope that has same sps as eeg
                    x1 = 0;
                    x2 = data_.Length - 1;

                    x1Padded = x1;
                    x2Padded = x2;
                }
                                
            }

			// envelope positions must be available at drawing
			wv.envelopeDrawX1 = x1;
			wv.envelopeDrawX2 = x2;

			double[] data_p; // eeg data with prior epoch
            List<double[]> data_p_ref = new List<double[]>();

            foreach (var s in referenceSignals)
            {
                data_p_ref.Add(new double[] { });
            }

			if (datachanged == false)
			{
				data_p = mySignal.drawCache;

				for (int i = 0; i < referenceSignals.Count; i++)
					data_p_ref[i] = referenceSignals[i].drawCache;
			}
			else
			{
				// For example, the padded range 7680..30720 yields 23041 samples.
				data_p = new double[x2Padded - x1Padded + 1];

				for (int i = 0; i < referenceSignals.Count; i++)
					data_p_ref[i] = new double[x2Padded - x1Padded + 1];

				int k = 0;
				for (int i = x1Padded; i <= x2Padded; i++)
				{
					int ind = i;
					// Indices before the start or past the end repeat the edge sample, so early
					// and late windows still get full padding.
					if (ind < 0)
						ind = 0;
					if (ind >= data_.Length)
						ind = data_.Length - 1;

					data_p[k] = data_[ind];
					for (int j = 0; j < referenceSignals.Count; j++)
						data_p_ref[j][k] = referenceSignals[j].edfSignal.dSamples[ind];

					k++;
				}

				if (mySignal.name == "EEG L" || mySignal.name == "EEG R")
				{
					if (view_raw == false)
						data_p = CombFilter_8hz(data_p); //filter out 8hz noise
				}

				if (view_raw == false && mySignal.isEnvelope == false)
				{
					if (mySignal.cut_high > 0)
					{
						FilterBuilder.Butterworth(data_p, (1d / mySignal.sps), mySignal.cut_high);
						FilterBuilder.Butterworth(data_p, (1d / mySignal.sps), mySignal.cut_high);
					}

					if (mySignal.cut_low > 0)
					{
						double[] lowPassed = (double[])data_p.Clone();
						FilterBuilder.Butterworth(lowPassed, (1d / mySignal.sps), mySignal.cut_low);
						for (int i = 0; i < data_p.Length; i++)
							data_p[i] -= lowPassed[i];
						lowPassed = (double[])data_p.Clone();
						FilterBuilder.Butterworth(lowPassed, (1d / mySignal.sps), mySignal.cut_low);
						for (int i = 0; i < data_p.Length; i++)
							data_p[i] -= lowPassed[i];
					}
				}

				if (mySignal.isEnvelope == false)
				{
					// Padding is dropped by skipping one window of samples and keeping x2 − x1.
					// For example, offset 7680 with count 7680 leaves exactly the visible 30 s.
					data_p = (new ArraySegment<double>(data_p, (int)(epochsize * mySignal.sps), x2 - x1)).ToArray();

					for (int i = 0; i < data_p_ref.Count; i++)
					{
						data_p_ref[i] = (new ArraySegment<double>(data_p_ref[i], (int)(epochsize * mySignal.sps), x2 - x1)).ToArray();
					}
				}

				mySignal.drawCache = data_p;

				for (int i = 0; i < referenceSignals.Count; i++)
					referenceSignals[i].drawCache = data_p_ref[i];
			}

            if (data_p == null)
            {
                
                return;
            }

			double[] data_scaled = (double[])data_p.Clone();

			double? filltovalue = null;
            
            if (mySignal.fillto != null)
            {
                // The baseline value is mapped to a pixel row with the same transform as the
                // samples, so fills start at fillto.
                filltovalue = mySignal.fillto - range_mid;
                filltovalue = filltovalue / range_height;
                filltovalue = filltovalue * H * zoom;
                filltovalue = filltovalue + H / 2;
            }

            // For example, with range −37.5..37.5, H = 100 and zoom 2, a value of 10 maps to
            // 10/75·100·(−2) + 50 ≈ 23.3 pixels from the top.
            for (int i = 0; i < data_scaled.Length; i++)
            {
                data_scaled[i] -= range_mid;
                data_scaled[i] /= range_height;
                data_scaled[i] *= H * zoom;
                data_scaled[i] += H / 2;
            }

            //add offset to line
            if (mySignal.name == "OXY_IR_AC" ||mySignal.name=="NASAL L" || mySignal.name == "NASAL R")
            {
                double mm = HypnoMath.Misc.meanOfSegment(data_scaled);
                for (int i = 0; i < data_scaled.Length; i++)
                {
                    data_scaled[i] -= mm;
                    data_scaled[i] += H / 2;
                }
            }
            
            WriteableBitmap bmp = new WriteableBitmap(W, H, 96, 96, PixelFormats.Bgra32, null);
            
            if (data_scaled.Length == 0)
            {
                return;
            }

            double prevMin = data_scaled[0];

            double prevMax = data_scaled[0];

            // Samples per pixel column. Above 1, each column spans several samples and draws their
            // min–max. At 1 or below, each column takes one sample.
            double fact = ((double)(x2 - x1)) / ((double)W);

            byte FA = 255;

            // Only the first signal of a track rebuilds the background. It paints opaque top and
            // bottom rows, one brighter column per second of signal for non-envelopes, and a row
            // per tick that falls inside the track.
            if (clearImage == true) //fill vert and horiz lines
            {
                byte R2 = 60;
                byte G2 = 60;
                byte B2 = 60;

                byte[] pixels = new byte[(W * H) * 4];

                for (int j = 0; j < W; j++)
                {
                    int n = 4 * (j);
                    pixels[n + 0] = R2;
                    pixels[n + 1] = G2;
                    pixels[n + 2] = B2;
                    pixels[n + 3] = FA;
                    n = n + 4 * (W * (H - 1));
                    pixels[n] = R2;
                    pixels[n + 1] = G2;
                    pixels[n + 2] = B2;
                    pixels[n + 3] = FA;
                }

                List<int> grids = new List<int>();

                float xx = x1;
                if (x2 - x1 > 0)
                    while (xx <= x2)
                    {
                        float grid = ((xx - x1) * W / (x2 - x1));

                        grids.Add((int)grid);
                        // x advances by sps samples, so gridlines mark whole seconds of signal
                        // time.
                        xx += mySignal.sps;
                    }

                for (int j = 0; j < W; j++)
                {
                    // A gridline column after a plain column becomes 57 (52 + 5) and opaque. All
                    // other columns are transparent.
                    if (grids.Contains(j) == true && mySignal.isEnvelope == false && j>0)
                    {
                        R2 += 5;
                        G2 += 5;
                        B2 += 5;
                        FA = 255;
                    }
                    else
                    {
                        R2 = 52;
                        G2 = 52;
                        B2 = 52;
                        FA = 0;
                    }

                        for (int i = 1; i < H - 1; i++)
                        {

                            int n = 4 * (i * W + j);

                            pixels[n + 0] = R2;
                            pixels[n + 1] = G2;
                            pixels[n + 2] = B2;
                            pixels[n + 3] = FA;
                        }
                    }

                ///print horiz lines
                double[] ticks = mySignal.yticks;

                Double?[] pixelticks = new Double?[mySignal.yticks.Length];

                int k = 0;
                foreach (var tick in ticks)
                {
                    R2 = 52;
                    G2 = 52;
                    B2 = 52;
                    FA = 255;

                    // Ticks use the same vertical mapping as the data, with the offset taken from
                    // physMax. For example, with range 30..140, zoom 1 and H 110, tick 140 lands
                    // on row 0 and tick 85 on row 55. Center alignment moves rows up by H/2, and
                    // ticks outside the track are recorded as null.
                    double tickY = ((range_max - tick) / (range_height)) * H * (-zoom);
                    if (mySignal.align == VerticalAlignment.Center)
                        tickY -= (H / 2);

                    int tickRow = (int)tickY;
                    
                    if (tickRow >= 0 && tickRow < H)
                    {
                        pixelticks[k] = tickRow;
                        for (int j = 0; j < W; j++)
                        {

                            int n = 4 * (j + W * tickRow);
                            pixels[n + 0] = R2;
                            pixels[n + 1] = G2;
                            pixels[n + 2] = B2;
                            pixels[n + 3] = FA;
                        }
                    } else
                        pixelticks[k] = null;
                    k++;
                }

                wv.SetYTicks(mySignal.yticks, pixelticks);
                wv.pixels = pixels;
            }

            // The buffer is shared across a track's signals, so later signals add onto the
            // background and onto earlier traces.
            byte[] pixels2 = wv.pixels;

            if (pixels2 == null)
                return;

            // draw signal
            int tmp;
            int sampleStep = 1;
            int columnMargin = 1;
            byte A = col.A;
            double[] refMins = new double[referenceSignals.Count];

            for (int j = 0; j < W - columnMargin; j++)
            {
                byte R = col.R;
                byte G = col.G;
                byte B = col.B;

                double colMin = 10000;
                double colMax = -10000;

                int ind_min = -1;
                int ind_max = -1;
                

                if (fact > 1)
                {
                    int i1 = (int)Math.Floor(j * fact);
                    int i2 = (int)Math.Ceiling((j + 1) * fact);

                    for (int i = 0 ; i < referenceSignals.Count; i++)
                        refMins[i] = 1000000;

                    for (int i = i1; i < i2; i += sampleStep)
                    {
                        colMin = Math.Min(colMin, data_scaled[i]);
                        colMax = Math.Max(colMax, data_scaled[i]);
                        for (int i3 = 0; i3 < referenceSignals.Count; i3++)
                            refMins[i3] = Math.Min(refMins[i3], data_p_ref[i3][i]);
                    }

                    // The per-sample color array is indexed by the column's first sample in the
                    // window, which recolors the whole column.
                    if (mySignal.colorArray != null)
                    {
                        A = mySignal.colorArray[i1].A;
                        R = mySignal.colorArray[i1].R;
                        G = mySignal.colorArray[i1].G;
                        B = mySignal.colorArray[i1].B;
                    }
                } else if (fact <= 1)
                {
                    ind_min = (int)Math.Floor(j * fact);
                    ind_max = (int)Math.Ceiling((j + 1) * fact);

                    if (ind_max >= data_scaled.Length)
                        ind_max = data_scaled.Length - 1;
                    if (ind_max == ind_min && ind_max < data_scaled.Length - 1)
                        ind_max++;

                    colMin = data_scaled[ind_min];
                    colMax = data_scaled[ind_min];
                    for (int i = 0; i < referenceSignals.Count; i++)
                        refMins[i] = data_p_ref[i][ind_min];

                    // In the sparse branch the color index is shifted by x1Padded back to an
                    // absolute sample position.
                    int Realind = ind_min + x1Padded;
                    if (mySignal.colorArray != null)
                    {
                        A = mySignal.colorArray[Realind].A;
                        R = mySignal.colorArray[Realind].R;
                        G = mySignal.colorArray[Realind].G;
                        B = mySignal.colorArray[Realind].B;
                    }
                }

                // References are checked from last to first, so when several are below their
                // threshold the lowest-index one sets the color. Each qualifying reference lifts
                // the column top by 2 pixels.
                for (int i3 = referenceSignals.Count - 1; i3 >= 0; i3--)
                {
                    if (refMins[i3] < wv.referenceThresholds[i3])
                    {
                        R = referenceSignals[i3].color.R;
                        G = referenceSignals[i3].color.G;
                        B = referenceSignals[i3].color.B;
                        colMax += 2; // push the pixel up a bit
                        prevMax += 2;
                    }
                }

                // With a baseline set, every column fills from the baseline to the data rather
                // than drawing only the sample span.
                if (filltovalue != null)
                    colMin = (double)filltovalue;

                if (colMax < colMin)
                {
                    double tmpMax = colMin;
                    colMin = colMax;
                    colMax = tmpMax;
                }

                // Each segment is stretched to meet the previous column's span, so steep changes
                // draw as connected lines instead of gaps.
                if (colMin > prevMax)
                        colMin = prevMax;
                if (colMax < prevMin)
                    colMax = prevMin;
                
                // Rows 0 and H−1 hold the border lines, so the trace is kept to rows 1..H−2.
                colMin = Math.Max(colMin, 1);
                colMin = Math.Min(colMin, H - 2);
                colMax = Math.Max(colMax, 1);
                colMax = Math.Min(colMax, H - 2);

                {
                    if (!(Double.IsNaN(colMin) || Double.IsNaN(colMax)))
                    {
                        for (int i = (int)colMin; i <= colMax; i++)
                        {
                            tmp = j * 4 + i * 4 * W;
                            
                            // Colors are added to the existing pixel values, capped at 255, so
                            // overlapping traces brighten rather than overwrite. Bytes are written
                            // in B, G, R, A order to match Bgra32.
                            pixels2[tmp] = (byte)Math.Min(255, pixels2[tmp] + B);
                            pixels2[tmp + 1] = (byte)Math.Min(255, pixels2[tmp + 1] + G);
                            pixels2[tmp + 2] = (byte)Math.Min(255, pixels2[tmp + 2] + R);
                            pixels2[tmp + 3] = (byte)Math.Min(255, pixels2[tmp + 3] + A);
                        }

                        prevMin = colMin;
                        prevMax = colMax;
                    }
                }
			}

			Int32Rect rect = new Int32Rect(0, 0, (int)bmp.Width, (int)bmp.Height);
            int stride = 4 * W;
            bmp.WritePixels(rect, pixels2, stride, 0);
            wv.waveImage2.Source = bmp;
		}

        private void spectrogramViewer_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Shows the marker row, adds a track sized to the view, refreshes its overview for
        /// 30-second epochs, and returns its index.
        /// </summary>
        public int AddMarkerTrack()
        {
            ShowMarkerTrackRow();
            MarkerTrack mt = markerTrackStack.AddTrack();
            mt.Width = viewchildren.ActualWidth;
            markerTrackStack.RefreshOverview(GetTotEpochs(30), mt.TrackIndex);
            return mt.TrackIndex;
        }

        public void RemoveMarkerTrack(int index)
        {
            markerTrackStack.RemoveTrack(index);
        }

        public int GetActiveMarkerTrackIndex()
        {
            return markerTrackStack.ActiveIndex;
        }

        public void SetActiveMarkerTrack(int index)
        {
            markerTrackStack.SetActive(index);
        }

        public void ShowMarkerTrackRow()
        {
            markerTrackRow.Height = GridLength.Auto;
        }

        public void HideMarkerTrackRow()
        {
            markerTrackRow.Height = new GridLength(0);
        }

        /// <summary>
        /// Uses the track selection, whose X and Y are start and end pixels, or, with no selection,
        /// a point marker at the mouse x minus the 30-pixel button area. After the label dialog is
        /// accepted, both ends are converted to seconds and the marker is added to the chosen
        /// track.
        /// </summary>
        public void AddMarkerFromSelection(Color cc, int trackIndex = -1)
        {
            Point? selection = trackManager.GetSelection();
            double x1 = -1;
            double x2 = -1;

            if (selection.HasValue)
            {
                Point sel = selection.Value;
                x1 = sel.X;
                x2 = sel.Y;
            }
            else if (Mouse.GetPosition(trackManager).Y > 0)
            {
                x1 = Mouse.GetPosition(trackManager).X - 30;
                x2 = x1;
            }

            if (x1 == -1)
                return;

            if (x1 > x2)
            {
                double tmpX = x1;
                x1 = x2;
                x2 = tmpX;
            }

            // A one-pixel span is treated as a point marker.
            if (x2 == x1 + 1)
                x2 = x1;

            InputDialog dialog = new InputDialog("Marker label:", lastMarkerLabel);
            if (dialog.ShowDialog().Value)
            {
                Marker m = new Marker();
                m.sec_x1 = secondsFromTrackX(x1);
                m.sec_x2 = secondsFromTrackX(x2);
                m.color = cc;
                m.label = dialog.Answer;
                lastMarkerLabel = dialog.Answer;

                ShowMarkerTrackRow();
                markerTrackStack.AddMarker(m, trackIndex);
                markerTrackStack.RefreshOverview(GetTotEpochs(30), -2);
                trackManager.EnsureAllTracksVisible();
                UpdateMarkersDisplay();
                trackManager.ClearSelections();
            }
        }

        public void DeleteMarker(Marker m, int trackIndex = -1)
        {
            markerTrackStack.DeleteMarker(m, trackIndex);
            markerTrackStack.RefreshOverview(GetTotEpochs(30), -2);
            UpdateMarkersDisplay();
        }

        public void DeleteSelectedMarker(int trackIndex = -1)
        {
            markerTrackStack.DeleteSelectedMarker(trackIndex);
            markerTrackStack.RefreshOverview(GetTotEpochs(30), -2);
        }

        /// <summary>
        /// Each marker track is refreshed for the visible window secx..secx + epochsize.
        /// </summary>
        public void UpdateMarkersDisplay()
        {
            double t1 = secx;
            double t2 = secx + epochsize;
            for (int i = 0; i < markerTrackStack.Count; i++)
                markerTrackStack.RefreshEpoch(t1, t2, epochsize, showMarkerLabels, i);
        }

        /// <summary>
        /// Gives the video strip, marker tracks, wave tracks and spectrogram the width of
        /// viewchildren so their x positions line up.
        /// </summary>
        public void ResizeGrids()
        {
            videoTrack.frameWidth = 0;
            videoTrack.Width = viewchildren.ActualWidth;
            markerTrackStack.SetWidth(viewchildren.ActualWidth);
            trackManager.SetWidth(viewchildren.ActualWidth);
            spectrogramViewer.MainGrid.Width = viewchildren.ActualWidth;
            trackManager.EnsureAllTracksVisible();
        }

        /// <summary>
        /// After a size change, full-recording envelopes must be redrawn for the new width. The
        /// method then resizes the children, refreshes markers, and re-applies secx through SetXpos
        /// so clamping, video and head angles follow the new layout.
        /// </summary>
        public void SizeChangedCleanup()
        {
            foreach (FrameworkElement fe in trackManager.TracksHolder.Children)
            {
                if (fe is WPFWaveViewer)
                {
                    foreach (MySignal s in (fe as WPFWaveViewer).signals)
                    {
                        if (s.isEnvelope && !s.envelopeZoom)
                            s.envelopeDirty = true;
                    }
                }
            }

            ResizeGrids();
            markerTrackStack.RefreshOverview(GetTotEpochs(30), -2);
            UpdateMarkersDisplay();
            SetXpos(secx);
        }

        public void selectVisibleRange()
        {
            // The window end maps to the full track width, so the whole visible window is
            // selected.
            trackManager.selectRange(trackXFromSeconds(secx), trackXFromSeconds(secx + epochsize));
        }
	}
}
