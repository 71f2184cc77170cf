/*
 * Checks that RecordingLoader, pointed at a temporary folder, reads an AirMax recording made by
 * running the converter on generated data, and that ZMax per-signal EDF files added to that folder
 * change the device type. The constructor writes the data file and runs the converter before each
 * test, and Dispose deletes the folder with everything in it. Signal names, rates and scaled
 * samples are compared with AirMaxData's known values.
 */
using System;
using System.IO;
using System.Linq;
using BrimeZo;
using LibEDF_DotNet;
using Xunit;

namespace Tests
{
    public class RecordingLoaderTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own fresh
        /// folder.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("recording").FullName;

        public RecordingLoaderTests() => AirMaxData.RunConverter(AirMaxData.WriteDataBin(folder));

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Single throws when no signal or more than one signal has the name, so a duplicate name
        /// also fails the test.
        /// </summary>
        static myEDFSignal Find(RecordingLoader rec, string name) => rec.signals.Single(s => s.name == name);

        [Fact]
        public void AirMaxFile_GivesTheNamesTheDetectorAndViewerReadWithTheConvertersValues()
        {
            var rec = new RecordingLoader(folder);

            Assert.Equal("AIRMAX", rec.deviceType);
            Assert.Equal(AirMaxData.Start, rec.acquisitiondatetime);
            // ApneaCalculator matches these names exactly; SimpleViewer looks the rest up ignoring case.
            foreach (string name in new[] { "a_dX", "a_dY", "a_dZ", "a_T1", "a_T2", "a_SpO2",
                "a_PPGSHAPE", "a_PPGTIME", "a_PPGMEAN", "a_PPGNEIG", "a_PPGMAG" })
                Assert.Contains(rec.signals, s => s.name == name);
            foreach (string name in new[] { "a_RedHP", "a_IRHP", "a_Temp", "a_Noise", "a_Light", "a_MOTOR", "a_BPM" })
                Assert.Contains(rec.signals, s => s.name.ToUpper() == name.ToUpper());

            Assert.Equal(25, Find(rec, "a_T1").sps);
            Assert.Equal(12.5f, Find(rec, "a_dX").sps);
            Assert.Equal(50, Find(rec, "a_SpO2").sps);
            // The converter stores T1 raw in a +-2048 range; the viewer's x16 gives the raw value back.
            float[] t1 = Find(rec, "a_T1").dSamples;
            Assert.Equal(1500, t1.Length);
            for (int i = 0; i < t1.Length; i++)
                Assert.InRange(t1[i] * 16 - i / 2 / 10, 0, 1);
            float[] dX = Find(rec, "a_dX").dSamples;
            // At 12.5 samples per second, sample k falls at k / 12.5 seconds; for example, k = 25
            // is at 2 s.
            for (int k = 0; k < dX.Length; k++)
                Assert.Equal(AirMaxData.Accel(k / 12.5)[0], dX[k], 0.01);
            Assert.Equal(AirMaxData.Noise, Find(rec, "a_Noise").dSamples[100], 0.05);
            Assert.Equal(AirMaxData.PulseBpm, Find(rec, "a_BPM").dSamples[1500], 0.5);
            // For this signal only the scaled dSamples are kept, and the raw Samples array stays
            // empty.
            Assert.Empty(Find(rec, "a_T1").Samples);

            // the header overload scales a signal of a many-signal file with that signal's own ranges
            using var reader = new EDFReader(File.OpenRead(Directory.GetFiles(folder, "AirMax *.edf").Single()));
            EDFHeader h = reader.ReadHeader();
            // Index 7 is treated as the Noise signal, because its scaled values must equal
            // a_Noise.
            var noise = new myEDFSignal { Samples = reader.ReadSignals()[7].Samples };
            noise.CalculateSamples(h, noise.Samples.Length, 7);
            Assert.Equal(Find(rec, "a_Noise").dSamples, noise.dSamples);
        }

        [Fact]
        public void ZMaxFiles_AreNamedByFile_AndEegLMakesItAZMaxRecording()
        {
            short[] samples = Enumerable.Repeat((short)16384, 512).ToArray();
            AirMaxData.WriteZMaxEdf(Path.Combine(folder, "dX.edf"), "dX", samples);
            // A dX file on its own leaves the device type as AIRMAX.
            Assert.Equal("AIRMAX", new RecordingLoader(folder).deviceType);

            AirMaxData.WriteZMaxEdf(Path.Combine(folder, "EEG L.edf"), "EEG L", samples);
            var rec = new RecordingLoader(folder);

            Assert.Equal("ZMAX", rec.deviceType);
            // ZMax files are read first, so the ZMax start time is the recording's.
            Assert.Equal(new DateTime(2024, 3, 5, 22, 10, 29), rec.acquisitiondatetime);
            myEDFSignal eeg = Find(rec, "EEG L");
            Assert.Equal(256, eeg.sps);
            Assert.Equal(512, eeg.dSamples.Length);
            Assert.Equal(1.0, eeg.dSamples[0], 0.001);                   // -2 + (16384 + 32768) * 4 / 65535
            Assert.Equal(2, eeg.PhysicalMaximum.Value[0]);
            Assert.Contains(rec.signals, s => s.name == "dX");
            // The file-named ZMax signal and the converter's a_-prefixed signal appear side by
            // side in one list.
            Assert.Contains(rec.signals, s => s.name == "a_dX");
        }
    }
}
