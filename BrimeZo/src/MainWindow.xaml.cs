/*
 * The viewer's main window: the menus, the marker colour swatches, the epoch labels SimpleViewer
 * writes, and a tab control with one ClosableTab a recording folder, each holding a SimpleViewer.
 * The menus act on the current tab, the one last activated; after a resize a timer has the current
 * tab's parts fill its new size. The window also answers the apnea detector: Detect puts the
 * apneas of the current recording into a new marker track, Batch writes them as a marker file into
 * every recording folder below a chosen folder, and Optimize display shows the APNEAS preset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using HypnoMath;
using LibEDF_DotNet;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace BrimeZo
{
    public partial class MainWindow : Window
    {
        SimpleViewer current = null;
        ApneaDetectorSettings apneaSettings = null;

        public MainWindow()
        {
            InitializeComponent();

            // The viewer only notes a size change; its parts follow once the size has settled.
            DispatcherTimer resizeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            resizeTimer.Tick += (o, a) =>
            {
                if (current == null || !current.SizeWasChanged)
                    return;
                current.SizeWasChanged = false;
                current.SizeChangedCleanup();
            };
            resizeTimer.Start();
        }

        private void menuOpen_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dlg = new OpenFolderDialog();
            if (dlg.ShowDialog() == true)
                OpenRecording(dlg.FolderName);
        }

        public void OpenRecording(string folder)
        {
            RecordingLoader rec = new RecordingLoader(folder);
            if (!rec.signals.Exists(s => s.name == "EEG L" || s.name == "a_T1"))
            {
                MessageBox.Show("No ZMax or AirMax recording in " + folder);
                return;
            }

            SimpleViewer viewer = new SimpleViewer();
            ClosableTab tab = new ClosableTab();
            tab.Title = Path.GetFileName(folder);
            tab.Content = viewer;
            tab.Closing += (o) => { if (current == viewer) current = null; tabControl.Items.Remove(o); };
            tab.TabActivated += (o) => current = viewer;
            tabControl.Items.Add(tab);
            tabControl.SelectedItem = tab;
            // Lays the new tab out now, so the tracks and the head position line get their widths.
            tabControl.UpdateLayout();

            viewer.signals = rec.signals;
            viewer.path = folder;
            viewer.acquisitiondatetime = rec.acquisitiondatetime;
            viewer.deviceType = rec.deviceType;
            viewer.total_signal_samples = viewer.GetMainSignal().dSamples.Length;
            viewer.videoTrack.sps = viewer.GetMainSignal().sps;
            if (viewer.GetEDFSignal("a_T1") != null)
            {
                if (rec.deviceType == "AIRMAX")
                    viewer.AirMaxMode();
                viewer.ExpandAirMaxChannelsPanel();
            }
            viewer.SetHypnogram(null);
            if (viewer.deviceType == "ZMAX")
                viewer.CreateXRay(Samples(viewer, "EEG L"), Samples(viewer, "EEG R"), null, null, folder);
            else
                viewer.CreateXRay(Samples(viewer, "a_T1"), Samples(viewer, "a_T2"), Samples(viewer, "a_IRHP"), Samples(viewer, "a_RedHP"), folder);
            viewer.CreateTracks(viewer.deviceType == "ZMAX" ? "BASIC" : "AIRMAX");
            viewer.SetXpos(0);
            viewer.CreateHeadPosEnvelope();
        }

        static double[] Samples(SimpleViewer viewer, string name)
        {
            myEDFSignal s = viewer.GetEDFSignal(name);
            return s == null ? null : Misc.FloatToDouble(s.dSamples);
        }

        void ShowPreset(string preset)
        {
            if (current == null)
                return;
            UIElement[] shown = current.trackManager.TracksHolder.Children.Cast<UIElement>().ToArray();
            current.trackManager.RemoveAllTracks();
            current.CreateTracks(preset);
            // A preset whose tracks this recording cannot show leaves the tracks as they were.
            if (current.trackManager.TracksHolder.Children.Count == 0)
                foreach (UIElement track in shown)
                    current.trackManager.TracksHolder.Children.Add(track);
            // Brings the marker tracks and the video up to the preset's span.
            current.SetXpos(current.secx);
        }

        private void menuPreset_Click(object sender, RoutedEventArgs e)
        {
            ShowPreset((string)((MenuItem)sender).Tag);
        }

        private void menuRaw_Click(object sender, RoutedEventArgs e)
        {
            if (current == null)
                return;
            current.view_raw = !current.view_raw;
            current.InvalidateChannels();
        }

        private void menuLabels_Click(object sender, RoutedEventArgs e)
        {
            if (current == null)
                return;
            current.showMarkerLabels = !current.showMarkerLabels;
            current.UpdateMarkersDisplay();
        }

        private void menuTheme_Click(object sender, RoutedEventArgs e)
        {
            if (current == null)
                return;
            // SetSpectroGradient knows the themes 0 to 6.
            current.spectrogram_colortheme = (current.spectrogram_colortheme + 1) % 7;
            current.SetSpectroGradient();
        }

        private void menuAddMarkerTrack_Click(object sender, RoutedEventArgs e)
        {
            current?.AddMarkerTrack();
        }

        private void menuRemoveMarkerTrack_Click(object sender, RoutedEventArgs e)
        {
            current?.RemoveMarkerTrack(current.GetActiveMarkerTrackIndex());
        }

        private void menuAddMarker_Click(object sender, RoutedEventArgs e)
        {
            current?.AddMarkerFromSelection(markerColorPicker.getSelectedColor());
        }

        private void menuAddMarkerCustom_Click(object sender, RoutedEventArgs e)
        {
            if (current == null)
                return;
            ColorPickerWindow dlg = new ColorPickerWindow(markerColorPicker.getSelectedColor());
            dlg.Owner = this;
            if (dlg.ShowDialog() == true)
                current.AddMarkerFromSelection(dlg.SelectedColor);
        }

        private void menuDeleteMarker_Click(object sender, RoutedEventArgs e)
        {
            current?.DeleteSelectedMarker();
        }

        private void menuApneaDetector_Click(object sender, RoutedEventArgs e)
        {
            ApneaDetector detector = new ApneaDetector(apneaSettings);
            detector.Owner = this;
            detector.apneaDetect += Detector_apneaDetect;
            detector.batchProcess += Detector_batchProcess;
            detector.optimizeDisplay += () => ShowPreset("APNEAS");
            // The next opening starts from the settings this one ends with.
            detector.Closed += (o, a) => apneaSettings = detector.Settings;
            detector.Show();
        }

        private void Detector_apneaDetect(ApneaDetectorSettings settings, string mode)
        {
            if (current == null || current.GetEDFSignal("a_T1") == null)
            {
                MessageBox.Show("Open an AirMax recording first.");
                return;
            }
            List<Marker> markers = DetectApneas(current.signals, current.path, settings, mode);
            int track = current.AddMarkerTrack();
            foreach (Marker m in markers)
                current.markerTrackStack.AddMarker(m, track);
            current.markerTrackStack.RefreshOverview(current.GetTotEpochs(30), -2);
            current.UpdateMarkersDisplay();
        }

        private void Detector_batchProcess(ApneaDetectorSettings settings, string mode)
        {
            OpenFolderDialog dlg = new OpenFolderDialog();
            if (dlg.ShowDialog() != true)
                return;
            List<string> folders = Directory.GetFiles(dlg.FolderName, "AirMax *.edf", SearchOption.AllDirectories).Select(Path.GetDirectoryName).Distinct().ToList();
            foreach (string folder in folders)
            {
                // The converter's marker file format.
                List<string> lines = new List<string> { "ZMAX MARKER FILE", "[Color = #9BDE9B]", "[Name = Apneas " + mode + "]" };
                foreach (Marker m in DetectApneas(new RecordingLoader(folder).signals, folder, settings, mode))
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "{0:F2}s-{1:F2}s, {2}, {3}", m.sec_x1, m.sec_x2, m.color.ToString().ToLower(), m.label));
                File.WriteAllLines(Path.Combine(folder, "apneas_" + mode.ToLower() + ".mrk"), lines);
            }
            MessageBox.Show("Marker files written in " + folders.Count + " recording folders.");
        }

        /// <summary>
        /// REALTIME simulates the app. OFFLINE lets CalcStats find the apneas; FROMFILE gives it the
        /// app's detections instead. Either way each apnea is labelled with its SpO2 range.
        /// </summary>
        static List<Marker> DetectApneas(List<myEDFSignal> signals, string folder, ApneaDetectorSettings settings, string mode)
        {
            if (mode == "REALTIME")
                return ApneaCalculator.SimulateRealTime(signals, settings);

            myEDFSignal Get(string name) => signals.Find(t => t.name.ToUpper() == name.ToUpper());

            // The thermistors are scaled as SimulateRealTime scales them.
            double[] t1 = Misc.multiply(Misc.FloatToDouble(Get("a_T1").dSamples), 16);
            double[] t2 = Misc.multiply(Misc.FloatToDouble(Get("a_T2").dSamples), 16);
            List<float[]> ppg = new List<float[]>();
            List<double> cutoffs = new List<double>();
            foreach (var cutoff in ApneaCalculator.PpgCutoffs)
            {
                if (Get(cutoff.Key) == null)
                    continue;
                ppg.Add(Get(cutoff.Key).dSamples);
                cutoffs.Add(cutoff.Value);
            }
            double[] beats = FileIO.LoadFromASCII(Path.Combine(folder, "seconds.txt"));

            var results = ApneaCalculator.CalcStats(
                Misc.FloatToDouble(Get("a_dX").dSamples), Misc.FloatToDouble(Get("a_dY").dSamples), Misc.FloatToDouble(Get("a_dZ").dSamples), Get("a_dX").sps,
                t1, t2, Get("a_T1").sps, Get("a_MOTOR")?.dSamples,
                Misc.FloatToDouble(Get("a_SpO2").dSamples), Get("a_SpO2").sps, ppg, cutoffs,
                beats == null ? new List<double>() : beats.ToList(), settings,
                mode == "FROMFILE" ? ReadAppDetections(folder, settings.WinSeconds) : null);

            return results.Select(r => new Marker
            {
                sec_x1 = r.startPos,
                sec_x2 = r.endPos,
                color = Color.FromRgb(155, 222, 155),
                label = r.spo2Min > r.spo2Max ? "SpO2 n/a" : string.Format("SpO2 {0:F0}-{1:F0}%", r.spo2Max, r.spo2Min)
            }).ToList();
        }

        /// <summary>
        /// The app's detections (apneas_sync.mrk when the converter aligned them, else apneas.mrk),
        /// each start moved back by the detection window the app used, read from detect.json.
        /// </summary>
        static List<Marker> ReadAppDetections(string folder, float winSeconds)
        {
            string detect = Path.Combine(folder, "detect.json");
            if (File.Exists(detect))
                winSeconds = JsonConvert.DeserializeObject<ApneaDetectorSettings>(File.ReadAllText(detect)).WinSeconds;
            string file = Path.Combine(folder, "apneas_sync.mrk");
            if (!File.Exists(file))
                file = Path.Combine(folder, "apneas.mrk");

            List<Marker> markers = new List<Marker>();
            if (!File.Exists(file))
                return markers;
            foreach (string line in File.ReadAllLines(file))
            {
                Match m = Regex.Match(line, @"^(\d+(?:\.\d+)?)s-(\d+(?:\.\d+)?)s");
                if (m.Success)
                    markers.Add(new Marker
                    {
                        sec_x1 = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) - winSeconds,
                        sec_x2 = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)
                    });
            }
            return markers;
        }
    }
}
