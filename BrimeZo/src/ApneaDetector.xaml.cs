/*
 * Hosts the detector settings dialog. One ApneaDetectorSettings instance is the DataContext that
 * the text boxes and slider bind to, and every action works on whichever instance Settings holds
 * at that moment. The constructor, Load and Defaults each put in a new instance and reassign
 * DataContext, so the bindings follow the swap. Detect and Batch do not detect anything here; they
 * raise events carrying the settings and a mode string read from the radio buttons, and the
 * subscriber does the work. Save writes indented JSON to a file, and Export QR encodes compact
 * JSON into a QR image shown in a modal window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Windows.Media;
using static BrimeZo.HDViewer;
using Newtonsoft.Json;
using QRCoder;
using Microsoft.Win32;

namespace BrimeZo
{
    public partial class ApneaDetector : Window
    {
        bool _helpVisible = true;

        /// <summary>
        /// Load and Defaults replace this object rather than changing it, so a subscriber that kept
        /// an earlier reference does not see edits made afterwards.
        /// </summary>
        public ApneaDetectorSettings Settings { get; private set; }

        public ApneaDetector(ApneaDetectorSettings existing = null)
        {
            InitializeComponent();
            // Copies the values field by field, so edits in the dialog never change the caller's
            // object. Version is not copied, and the copy takes CurrentVersion from its
            // initializer.
            Settings = existing == null ? new ApneaDetectorSettings() : new ApneaDetectorSettings
            {
                 WinSeconds=existing.WinSeconds,
                StepSeconds=existing.StepSeconds,
                Threshold = existing.Threshold,
                FromHz = existing.FromHz,
                ToHz = existing.ToHz,
                AccelThreshold = existing.AccelThreshold,
                MinLen = existing.MinLen,
                DipBy = existing.DipBy
            };
            // Binds the form to the copy. Each text box writes back into it when the text box
            // loses focus.
            DataContext = Settings;
        }

        private void menuShowHelp_Checked(object sender, RoutedEventArgs e)
        {
            // The XAML declares the menu item with IsChecked true before the help text blocks, so
            // Checked fires during InitializeComponent while these fields are still null. The
            // guard skips that first call, and the blocks are visible by default anyway.
            if (helpIntro == null) return;

            var vis = Visibility.Visible;
            helpIntro.Visibility = vis;
            
            helpThreshold.Visibility = vis;
            helpDipBy.Visibility = vis;
            helpMinLen.Visibility = vis;
            helpWinSeconds.Visibility = vis;
            helpStepSeconds.Visibility = vis;
            helpHz.Visibility = vis;
            helpHz2.Visibility = vis;
            helpAccelThreshold.Visibility = vis;
        }

        private void menuShowHelp_Unchecked(object sender, RoutedEventArgs e)
        {
            if (helpIntro == null) return;

            // Collapsed rather than Hidden, so the help lines give up their space and the
            // SizeToContent window shrinks.
            var vis = Visibility.Collapsed;
            helpIntro.Visibility = vis;
            helpThreshold.Visibility = vis;
            helpDipBy.Visibility = vis;
            helpMinLen.Visibility = vis;
            helpWinSeconds.Visibility = vis;
            helpStepSeconds.Visibility = vis;
            helpHz.Visibility = vis;
            helpHz2.Visibility = vis;
            helpAccelThreshold.Visibility = vis;
        }




        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the user drag the window by pressing on any spot that does not handle the mouse
            // press itself.
            DragMove();
        }


        /// <summary>
        /// The mode is REALTIME, OFFLINE, FROMFILE or an empty string, as built by GetCurrentMode.
        /// </summary>
        public delegate void apneaDetectorRequest(ApneaDetectorSettings m, string mode);

        public event apneaDetectorRequest? apneaDetect = null;

        public event apneaDetectorRequest? batchProcess = null;
        public event SimpleEvent? optimizeDisplay;
        public delegate void SimpleEvent();

        /// <summary>
        /// Checks the radio buttons in a fixed order and returns the first one checked; the button
        /// labelled Simulate maps to REALTIME. Offline starts checked in the XAML, so the empty
        /// string comes back only if no button is checked.
        /// </summary>
        string GetCurrentMode()
        {
            if (radioRealTime.IsChecked.Value)
                return "REALTIME";
            if (radioOffline.IsChecked.Value)
                return "OFFLINE";
            if (radioFromFile.IsChecked.Value)
                return "FROMFILE";

            return "";
        }



        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            // The dialog stays open after raising the event, so the user can change settings and
            // detect again. The same Settings object is passed every time.
            if (apneaDetect!=null)
                apneaDetect(Settings, GetCurrentMode());
        }

  


        private void HelpMark_Click(object sender, MouseButtonEventArgs e)
        {
            var tag = (FrameworkElement)sender;
            // Picks the popup text by the sender's x:Name. The three checks are independent, and a
            // name that matches none of them leaves the previous text in place.
            if (tag.Name=="helpOffline")
                helpPopupText.Text = "OFFLINE\r\n\r\nOffline mode is the best " +
                    "way to report apneas in a recording with or without stimulations.\r\n\r\n- " +
                    "It evaluates the whole signal and does not use any of the files produced by the mobile app.\r\n\r\n- " +
                    "Accelerometer signal is ignored.";
            if (tag.Name == "helpFromFile")
                helpPopupText.Text = "FROM FILE\r\n\r\nUses " +
                    "detections from the app, de-lags the start time by the detection window, " +
                    "then evaluates SpO2 drop.\r\n\r\n- The detection window used is from detect.json.\r\n\r\n- There should not be a need to use this modality.";
            if (tag.Name=="helpRealTime")
                helpPopupText.Text = "SIMULATE\r\n\r\nAttempts to simulate second by second the behavior (detection on/off state) of " +
                    "the app, including its detection window lag.\r\n\r\n- It uses the settings below. It is future blind. " +
                    "It uses accelerometer movement as an apnea cut off signal. It does not simulate Cluster Buster function.\r\n\r\n- This function is meant to allow you to take a stim-free night " +
                    "and calibrate best settings for a particular individual.";
            // Anchors the popup under the clicked mark. StaysOpen is false in the XAML, so the
            // next click elsewhere closes it.
            helpPopup.PlacementTarget = tag;
            helpPopup.IsOpen = true;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void menuLoad_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Apnea detector settings|*.json",
                FileName = "detect.json"
            };
            if (dlg.ShowDialog() == true)
            {
                // Deserializing builds the object with its default constructor, so any property
                // missing from the file keeps its default. That includes Version, which then
                // equals CurrentVersion and passes the check below.
                ApneaDetectorSettings settings;
                try
                {
                    settings = JsonConvert.DeserializeObject<ApneaDetectorSettings>(File.ReadAllText(dlg.FileName));
                }
                catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
                {
                    MessageBox.Show(ex.Message, "Could not read the settings file", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                if (settings != null)
                {
                    // Only older files are refused. For example, a file with Version 0 is rejected
                    // while CurrentVersion is 1, but a file with a higher version is accepted.
                    if (settings.Version < ApneaDetectorSettings.CurrentVersion)
                    {
                        MessageBox.Show(
                            $"This settings file is version {settings.Version}, but the current version is {ApneaDetectorSettings.CurrentVersion}. " +
                            $"Please reconfigure your settings.",
                            "Incompatible settings file",
                                     MessageBoxButton.OK, MessageBoxImage.Hand);
                        return;
                    }
                    // Replaces the object instead of copying into it, so the bindings move to the
                    // loaded values.
                    Settings = settings;
                    DataContext = Settings;
                }
            }
        }

        private void buttonDefaults_Click(object sender, RoutedEventArgs e)
        {
            // A fresh instance carries the field initializer values, for example a 5 second window
            // and a 0.96 second step.
            Settings = new ApneaDetectorSettings();
            DataContext = Settings;
        }

        private void menuBatch_Click(object sender, RoutedEventArgs e)
        {
            // Sends the same settings and mode as Detect, to the batch subscriber.
            this.batchProcess?.Invoke(Settings, GetCurrentMode());
        }

        private void menuSave_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog
            {
                Filter = "Apnea detector settings|*.json",
                FileName = "brimezo_detect.json"
            };
            if (dlg.ShowDialog() == true)
            {
                // Compares only the file name, in lower case, so Detect.JSON in any folder is
                // refused as well.
                var fn = System.IO.Path.GetFileName(dlg.FileName).ToLower();
                if (fn == "detect.json")
                {
                    MessageBox.Show("detect.json is the standard file name used by the app."+
                        " If you overwrite it, you will lose a record of what detection"+
                        " settings were used for this recording.", "Please choose another file name", MessageBoxButton.OK, 
                        MessageBoxImage.Hand);
                    // Reopens the save dialog by calling itself. Each refusal nests one more call,
                    // until the user cancels or picks another name.
                    menuSave_Click(sender, e);
                    return;
                }
                // Files get indented JSON, while the QR export below encodes compact JSON.
                File.WriteAllText(dlg.FileName, JsonConvert.SerializeObject(Settings, Formatting.Indented));
            }
        }

        private void menuExportQR_Click(object sender, RoutedEventArgs e)
        {
            // Serialize current settings
            var json = JsonConvert.SerializeObject((ApneaDetectorSettings)DataContext);

            // Generate QR code
            using var qrgen = new QRCodeGenerator();
            // Error correction level Q lets the code survive some damage at the cost of capacity.
            // The whole JSON string is encoded, so more or longer values make a denser code.
            using var qrData = qrgen.CreateQrCode(json, QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new BitmapByteQRCode(qrData);
            // Ten pixels per module, with dark modules in the red shade and light modules in
            // black. The result is image bytes held in memory.
            var png = qrCode.GetGraphic(10, "#cc4444", "#000000");

            // Convert to BitmapImage
            using var ms = new MemoryStream(png);
            var bi = new System.Windows.Media.Imaging.BitmapImage();
            bi.BeginInit();
            // OnLoad decodes the image at EndInit, so the BitmapImage no longer needs the stream
            // when the stream is disposed at the end of this method.
            bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bi.StreamSource = ms;
            bi.EndInit();

            // Create a small dialog window
            var dlg = new Window
            {
                Title = "QR Code — scan with mobile",
                Width = 400,
                Height = 460,
                WindowStyle = System.Windows.WindowStyle.ToolWindow,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                Owner = this,
                Background = Brushes.Black,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen
            };

            var panel = new System.Windows.Controls.StackPanel
            {
                Background = Brushes.Black
            };
            // The #fff shorthand converts to white. The pattern match falls back to Colors.White
            // if the conversion gives anything other than a Color.
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Scan to import settings on AirMax app",
                Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.ColorConverter.ConvertFromString("#fff") is System.Windows.Media.Color c
                        ? c : System.Windows.Media.Colors.White),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new System.Windows.Thickness(10, 10, 10, 0),
                FontSize = 13
            });

            panel.Children.Add(new System.Windows.Controls.Image
            {
                Source = bi,
                Margin = new System.Windows.Thickness(10),
            });

            dlg.Content = panel;
            // Blocks until the QR window is closed. Owner keeps the QR window above this dialog.
            dlg.ShowDialog();
        }

        private void menuOptimizeDisplay_Click(object sender, RoutedEventArgs e)
        {
            if (optimizeDisplay != null)
                optimizeDisplay();
        }
    }

    /// <summary>
    /// A settings object shared by the bindings, the JSON files and the QR export. Every setter
    /// raises PropertyChanged, so the form refreshes when code sets a value. The event field is
    /// marked NonSerialized, so binary serialization does not carry the subscribers.
    /// </summary>
    [Serializable]
    public class ApneaDetectorSettings : System.ComponentModel.INotifyPropertyChanged
    {
        // Always increment this constant when making breaking changes to this class.
        public const int CurrentVersion = 1;

        /// <summary>
        /// These initial values serve both new instances and any property missing from a loaded
        /// file. Starting Version at CurrentVersion means each saved file records the format it was
        /// written with.
        /// </summary>
        private int _version = CurrentVersion;
        private float _winSeconds = 5f;
        private float _stepSeconds = 0.96f;
        private int _threshold = 5000;
        private float _fromHz = 0.2f;
        private float _toHz = 0.8f;
        private int _accelThreshold = 5000;
        private int _minLen = 1;
        private float _dipby = 0.5f;

        /// <summary>
        /// Each setter raises PropertyChanged even when the new value equals the old one.
        /// </summary>
        public int Version { get => _version; set { _version = value; OnPropertyChanged(nameof(Version)); } }
        public float WinSeconds { get => _winSeconds; set { _winSeconds = value; OnPropertyChanged(nameof(WinSeconds)); } }
        public float StepSeconds { get => _stepSeconds; set { _stepSeconds = value; OnPropertyChanged(nameof(StepSeconds)); } }
        public int Threshold { get => _threshold; set { _threshold = value; OnPropertyChanged(nameof(Threshold)); } }
        public float FromHz { get => _fromHz; set { _fromHz = value; OnPropertyChanged(nameof(FromHz)); } }
        public float ToHz { get => _toHz; set { _toHz = value; OnPropertyChanged(nameof(ToHz)); } }
        public int AccelThreshold { get => _accelThreshold; set { _accelThreshold = value; OnPropertyChanged(nameof(AccelThreshold)); } }
        public int MinLen { get => _minLen; set { _minLen = value; OnPropertyChanged(nameof(MinLen)); } }
        public float DipBy { get => _dipby; set { _dipby = value; OnPropertyChanged(nameof(DipBy)); } }

        [field: NonSerialized]
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}
