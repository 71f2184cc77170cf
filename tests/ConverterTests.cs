/*
 * Tests of the AirMax converter, reached by reflection because its class and methods are not
 * public. Each test writes synthetic recordings with AirMaxData into its own temporary folder. It
 * then either runs Main in-process or calls one private method through Call. Finally it reads back
 * the text files, the marker files and the EDF, the EDF through the LibEDF_DotNet reader. Field
 * reads results by public field name, so renaming those fields breaks the tests at run time, not
 * at compile time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using LibEDF_DotNet;
using Xunit;

namespace Tests
{
    public class ConverterTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test has its own folder, and Dispose
        /// deletes it with everything inside.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("airmax").FullName;

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Looked up by name string: Assembly.GetType gives null for a name it cannot find, so a
        /// renamed class fails only when Call or RunWithoutInput first uses it.
        /// </summary>
        static readonly Type Converter = typeof(PpgProcessor).Assembly.GetType("AirMaxConverter.AirMaxConverter");

        /// <summary>
        /// Only non-public static methods are found. An exception thrown inside comes back wrapped
        /// in TargetInvocationException, which the header test unwraps.
        /// </summary>
        static object Call(string method, params object[] args) =>
            Converter.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        /// <summary>
        /// GetField without binding flags finds public fields only, so properties on the
        /// converter's result types would not be found.
        /// </summary>
        static object Field(object o, string name) => o.GetType().GetField(name).GetValue(o);

        string[] Lines(string name) => File.ReadAllLines(Path.Combine(folder, name));

        /// <summary>
        /// Linear EDF scaling from digital to physical using the header of signal s: pmin + (d -
        /// dmin) * (pmax - pmin) / (dmax - dmin). With the ZMax header written by AirMaxData (-2..2
        /// over -32768..32767), d = 32767 gives 2.
        /// </summary>
        static double Physical(EDFHeader h, int s, short d) =>
            h.PhysicalMinimum.Value[s] + (d - h.DigitalMinimum.Value[s]) * (h.PhysicalMaximum.Value[s] - h.PhysicalMinimum.Value[s]) /
            (h.DigitalMaximum.Value[s] - h.DigitalMinimum.Value[s]);

        [Fact]
        public void Convert_WritesEdfAndTextFiles()
        {
            // A 60-second data.bin with no packets left out, so no gaps are expected.
            string output = AirMaxData.RunConverter(AirMaxData.WriteDataBin(folder));

            Assert.Contains("No packet loss", output);
            Assert.Contains("Done!", output);
            foreach (string name in new[] { "ir.txt", "red.txt", "ppgxcorr.txt", "spo2_calc.txt", "bpm.txt", "hrv.txt", "seconds.txt" })
                Assert.True(File.Exists(Path.Combine(folder, name)), name);
            // 60 s × 12.5 packets × 4 IR samples a packet = 3000 lines.
            Assert.Equal(3000, Lines("ir.txt").Length);

            // The name is built from AirMaxData.Start and the header's time-zone bytes 1, 0, which
            // WriteDataBin documents as +01:00.
            string edf = Path.Combine(folder, "AirMax 20240305_221030_UTC+0100.edf");
            using var reader = new EDFReader(File.OpenRead(edf));
            EDFHeader h = reader.ReadHeader();
            EDFSignal[] signals = reader.ReadSignals();
            Assert.Equal(new[] { "T1", "T2", "IR_HP", "RED_HP", "Accel_X", "Accel_Y", "Accel_Z", "Noise", "Battery", "Temp", "PktLoss",
                "Light", "Motor", "SpO2", "BPM", "PPG_SHAPE", "PPG_TIME", "PPG_MEAN", "PPG_NEIG", "PPG_MAG" }, h.Labels.Value);
            Assert.Equal(AirMaxData.Start, h.StartDateTime);
            Assert.Equal(30, h.NumberOfDataRecords);                      // 60 s in 2 s records
            // At 2 s a record these counts are rates: 50 is 25 Hz (two T values a packet), 100 is
            // 50 Hz (four PPG samples a packet), 25 is 12.5 Hz (one value a packet), and Light's 2
            // is 1 Hz.
            Assert.Equal(new[] { 50, 50, 100, 100, 25, 25, 25, 25, 25, 25, 25, 2, 25, 100, 100, 100, 100, 100, 100, 100 },
                h.NumberOfSamplesInDataRecord.Value);
            // 30 records × 50 samples.
            Assert.Equal(1500, signals[0].Samples.Length);
            // WriteDataBin stores 500 + k / 10 for packet k, and sample i belongs to packet i / 2,
            // so the expected values are the written ones minus 500.
            Assert.Equal(Enumerable.Range(0, 1500).Select(i => (short)(i / 2 / 10)), signals[0].Samples);   // T1 from 0
            // One X value a packet, equal to the raw accelerometer value written for that packet.
            Assert.Equal(Enumerable.Range(0, 750).Select(k => (short)AirMaxData.Accel(k / 12.5)[0]), signals[4].Samples);
            // Index 100 of a 25-per-record channel is packet 100, at 8 s. The checks compare to 3
            // decimals after scaling back with Physical.
            Assert.Equal(AirMaxData.Noise, Physical(h, 7, signals[7].Samples[100]), 3);
            // 2800 * 6 / 4096 ≈ 4.102 V.
            Assert.Equal(2800 * 6 / 4096.0, Physical(h, 8, signals[8].Samples[100]), 3);
            Assert.Equal(33, Physical(h, 9, signals[9].Samples[100]), 2);
            // Index 1500 of a 100-per-record channel is 30 s in, well away from the recording's
            // ends.
            Assert.Equal(AirMaxData.PulseBpm, Physical(h, 14, signals[14].Samples[1500]), 0);

            // bpm.txt: one heart rate a beat, that of the pulse
            double[] bpm = Lines("bpm.txt").Select(l => double.Parse(l, CultureInfo.InvariantCulture)).ToArray();
            // 75 bpm over 60 s gives at most about 75 beats; the lower bound leaves room for
            // fewer.
            Assert.InRange(bpm.Length, 65, 75);
            // Within 3 bpm of PulseBpm.
            Assert.All(bpm, v => Assert.InRange(v, 72, 78));
            // seconds.txt: the time of each of those beats, so each rate is that of the span to the next beat
            double[] seconds = Lines("seconds.txt").Select(l => double.Parse(l, CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(bpm.Length, seconds.Length);
            // The last beat has no next one, so the loop stops one short. For example, beats 0.8 s
            // apart must give 75.
            for (int i = 0; i < seconds.Length - 1; i++)
                Assert.Equal(bpm[i], 60 / (seconds[i + 1] - seconds[i]), 6);
        }

        [Fact]
        public void Sync_AlignsToZMaxAndShiftsMarkers()
        {
            // ZMax sample j is Accel at j / 256 - 1 s, so every movement appears one second later
            // than in data.bin. That offset is the one the assertions below expect to be undone.
            AirMaxData.WriteDataBin(folder);
            // ZMax started one second earlier: its accelerometer shows the same movements one second later
            for (int axis = 0; axis < 3; axis++)
                AirMaxData.WriteZMaxEdf(Path.Combine(folder, "d" + "XYZ"[axis] + ".edf"), "d" + "XYZ"[axis],
                    Enumerable.Range(0, 62 * 256).Select(j => (short)AirMaxData.Accel(j / 256.0 - 1)[axis]).ToArray());
            // counters and microseconds of ZMax (256 Hz) and AirMax (12.5 Hz)
            File.WriteAllLines(Path.Combine(folder, "sync.txt"),
                new[] { "0 0 0 0", "2560 10000000 125 10000000", "15360 60000000 750 60000000", "15616 61000000 762 61000000" });
            File.WriteAllText(Path.Combine(folder, "zmaxsync.txt"), "0\n");
            File.WriteAllLines(Path.Combine(folder, "apneas.mrk"), new[] { "ZMAX MARKER FILE", "10.00s-20.00s, #ffff0000, APNEA" });
            File.WriteAllLines(Path.Combine(folder, "stim_log.mrk"), new[] { "ZMAX MARKER FILE", "21.00s-21.00s, #ff00ff00, STIM" });

            string output = AirMaxData.RunConverter(Path.Combine(folder, "data.bin"));

            Assert.Contains("Done!", output);
            Assert.True(Lines("xyzsync.txt").Length > 1000);
            // The 1 s shift applied to the 10–20 s apnea marker.
            Assert.Equal("11.00s-21.00s, #ffff0000, APNEA", Lines("apneas_sync.mrk")[1]);
            Assert.Equal("22.00s-22.00s, #ff00ff00, STIM", Lines("stim_log_sync.mrk")[1]);
            // 50 IR samples a second × 1 s.
            Assert.Equal(3000 + 50, Lines("ir.txt").Length);                // one second of IR put in front
            Assert.Equal("22.00s-22.00s, #ff00ff00, STIM", Lines("shams.mrk")[1]);   // the movement moved with it

            // every beat-confidence channel of the EDF moved with the beats
            using var reader = new EDFReader(File.OpenRead(Directory.GetFiles(folder, "AirMax *.edf").Single()));
            EDFSignal[] signals = reader.ReadSignals();
            // short.MinValue marks samples with no beat value. At 50 Hz, index 51 is just past the
            // one second put in front, and 500 is 10 s.
            int firstBeat = Array.FindIndex(signals[15].Samples, d => d > short.MinValue);
            Assert.InRange(firstBeat, 51, 500);
            // Channels 16–19 are PPG_TIME, PPG_MEAN, PPG_NEIG and PPG_MAG in the label order
            // asserted in the first test.
            for (int s = 16; s < 20; s++)
                Assert.Equal(firstBeat, Array.FindIndex(signals[s].Samples, d => d > short.MinValue));
        }

        [Fact]
        public void DisconnectionLine_GivesTheGapTheLoggedCount()
        {
            // packets 100-104 lost in a disconnection that lasted 30 packets; 203-205 lost in plain packet loss,
            // where an ordinary sync line (AirMax counter 200) must not set the count
            string bin = AirMaxData.WriteDataBin(folder, 60, 100, 101, 102, 103, 104, 203, 204, 205);
            // The ordinary line's AirMax counter 200 sits just before the second gap at 203.
            File.WriteAllLines(Path.Combine(folder, "sync.txt"),
                new[] { "0 0 0 0", "2560 1000 200 1000", "INTERPOLATED_COUNT_WITH_MILLISECONDS 30 102", "5120 2000 400 2000" });

            string output = AirMaxData.RunConverter(bin);

            Assert.Contains("Injecting time-based count of 30", output);
            // 750 − 8 left-out packets = 742 received. Adding 30 from the logged count and 3
            // interpolated gives 775.
            Assert.Contains("Received 742 packets, total with interpolation: 775", output);
            Assert.Equal(775 * 4, Lines("ir.txt").Length);
        }

        [Fact]
        public void StimLog_ClassifiesShams()
        {
            string bin = AirMaxData.WriteDataBin(folder);
            // The test expects the header lines to be replaced and each marker classified. 21 s is
            // one of MotionSeconds, so it stays STIM; 30 s has no movement, so it becomes a red
            // SHAM.
            File.WriteAllLines(Path.Combine(folder, "stim_log.mrk"), new[] { "ZMAX MARKER FILE", "[Color = #00FF00]", "[Name = Stims]",
                "21.00s-21.00s, #ff00ff00, STIM", "30.00s-30.00s, #ff00ff00, STIM" });

            AirMaxData.RunConverter(bin);

            Assert.Equal(new[] { "ZMAX MARKER FILE", "[Color = #FF0000]", "[Name = AirMax shams]",
                "21.00s-21.00s, #ff00ff00, STIM", "30.00s-30.00s, #ffff0000, SHAM" }, Lines("shams.mrk"));
            Assert.True(File.Exists(Path.Combine(folder, "sham_regions.mrk")));
        }

        [Fact]
        public void MissingDataBin_PrintsNotFound()
        {
            // No argument at all gives the usage message.
            Assert.Contains("Drag data.bin onto this executable to convert.", RunWithoutInput());
            string missing = Path.Combine(folder, "data.bin");
            // A path to a file that does not exist, since this test wrote no data.bin.
            Assert.Contains(missing + " not found!", RunWithoutInput(missing));
        }

        // Main waits for a key after these messages: run it as a program with no console input (it then
        // stops at Console.ReadKey), since in-process it would wait on the terminal of whoever runs the tests.
        static string RunWithoutInput(params string[] args)
        {
            // Input is redirected so it can be closed below; output and error are redirected so
            // they can be captured.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // The converter's assembly is started through the dotnet host, with the test's
            // arguments after it.
            start.ArgumentList.Add(Converter.Assembly.Location);
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using Process process = Process.Start(start);
            process.StandardInput.Close();
            // Standard error is drained concurrently while standard output is read to the end, so
            // a full error pipe cannot stall the child while the test waits on output.
            var errors = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        [Fact]
        public void PacketLoss_IsInterpolatedAcrossGapsAndCounterWrap()
        {
            // a gap of 3 packets, and a gap of 4 across the counter's wrap from 255 to 0
            string bin = AirMaxData.WriteDataBin(folder, 60, 100, 101, 102, 254, 255, 256, 257);

            object result = Call("ReadCacheBin", bin, new List<(int, int)>());
            object samples = Field(result, "Samples");

            // 743 received + 7 interpolated = 750.
            Assert.Equal(750, Field(result, "PacketCount"));
            var loss = (List<int>)Field(result, "PacketLoss");
            Assert.Equal(7, loss.Sum());
            Assert.Equal(750, loss.Count);                                  // one a packet, as the other 12.5 Hz channels
            // The whole 3-packet gap is counted at index 100, its first missing position.
            Assert.Equal(3, loss[100]);
            // 750 × 4 IR and 750 × 2 T1 values, so interpolated packets fill every per-packet
            // channel.
            Assert.Equal(3000, ((List<long>)Field(samples, "IR")).Count);
            Assert.Equal(1500, ((List<double>)Field(samples, "T1")).Count);
            var x = (List<double>)Field(samples, "AccelX");
            Assert.Equal(Enumerable.Range(0, 750).Select(k => AirMaxData.Accel(k / 12.5)[0]).Take(100), x.Take(100));
            for (int k = 100; k <= 103; k++)                                 // a straight line from packet 99 to 103
                Assert.Equal(x[99] + (x[103] - x[99]) * (k - 99) / 4, x[k], 6);
            // After the gap across the wrap, packet 258 is back at its own index with its written
            // value.
            Assert.Equal(AirMaxData.Accel(258 / 12.5)[0], x[258]);
        }

        [Fact]
        public void Header_GivesStartTimeZoneAndDeviceId()
        {
            // Bytes 3–4 are year 0x07E8 = 2024, little-endian. Time zone bytes −3 and 30 give −3 ×
            // 60 − 30 = −210 minutes. The id bytes are stored XOR 1, so 0x13 reads back as 12.
            byte[] v1 = { 18, 0, 1, 0xE8, 0x07, 12, 31, 23, 59, 58, unchecked((byte)-3), 30, 0x13, 0x35, 0x57, 0x79, 0x9B, 0xBD };
            object header = Call("ParseFileHeader", v1);
            Assert.Equal(new DateTime(2024, 12, 31, 23, 59, 58), Field(header, "RecordingStart"));
            Assert.Equal(-210, Field(header, "TzOffsetMinutes"));
            Assert.Equal("12:34:56:78:9A:BC", Field(header, "DeviceIdHex"));

            // A header of version 2 gives an empty start time rather than an error.
            object unknown = Call("ParseFileHeader", new byte[] { 3, 0, 2 });
            Assert.Equal(DateTime.MinValue, Field(unknown, "RecordingStart"));
            // The first bytes promise an 18-byte version-1 header, but only four bytes follow.
            var tooShort = Assert.Throws<TargetInvocationException>(() => Call("ParseFileHeader", new byte[] { 18, 0, 1, 0 }));
            Assert.IsType<InvalidDataException>(tooShort.InnerException);
        }

        [Fact]
        public void ShamRule_NeedsMotionAtTheStimAboveBothSides()
        {
            // 40 s at 12.5 Hz: movement at 10 s (a real stim), beside 20 s (a sham), none at 30 s (a sham)
            var x = Enumerable.Range(0, 500).Select(i => (i >= 122 && i <= 128) || (i >= 260 && i <= 266) ? 100.0 * (i % 2) : 0).ToList();
            var still = Enumerable.Repeat(0.0, 500).ToList();
            string stims = Path.Combine(folder, "stims.mrk");
            File.WriteAllLines(stims, new[] { "10.00s-10.00s, A", "20.00s-20.00s, B", "30.00s-30.00s, C" });

            Call("WriteShamsMarker", folder, stims, x, still, still);

            // The real stim's line is left as written, while shams get the red colour and the SHAM
            // label.
            Assert.Equal(new[] { "10.00s-10.00s, A", "20.00s-20.00s, #ffff0000, SHAM", "30.00s-30.00s, #ffff0000, SHAM" }, Lines("shams.mrk"));
            // 500 samples at 12.5 Hz are 40 s, split here into two 20 s regions.
            Assert.Equal(new[] { "ZMAX MARKER FILE", "[Color = #FF0000]", "[Name = Sham regions]",
                "0.00s-20.00s, #ff00ff00, NO SHAM", "20.00s-40.00s, #ffff0000, SHAM" }, Lines("sham_regions.mrk"));
        }
    }
}
