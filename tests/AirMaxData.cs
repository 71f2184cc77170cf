using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Tests
{
    /// <summary>
    /// Synthetic AirMax recordings, and the converter run as its Main runs it.
    /// </summary>
    public static class AirMaxData
    {
        public const double PulseBpm = 75;                          // 40 samples a beat at 50 Hz
        public const double Noise = 2.5;
        public static readonly DateTime Start = new DateTime(2024, 3, 5, 22, 10, 30);
        public static readonly double[] MotionSeconds = { 8, 21, 37, 50 };   // centres of 0.8 s head movements

        static readonly object ConsoleLock = new object();

        /// <summary>
        /// Writes folder/data.bin as ReadCacheBin reads it: an 18-byte version-1 header (start time,
        /// time zone +01:00, XORed device id), then 12.5 packets a second of 48 bytes each.
        /// The packets listed in lostPackets (indices from 0) are left out, so the counter jumps.
        /// </summary>
        public static string WriteDataBin(string folder, int seconds = 60, params int[] lostPackets)
        {
            var lost = new HashSet<int>(lostPackets);
            var bytes = new List<byte> { 18, 0, 1, (byte)(Start.Year & 0xFF), (byte)(Start.Year >> 8),
                (byte)Start.Month, (byte)Start.Day, (byte)Start.Hour, (byte)Start.Minute, (byte)Start.Second, 1, 0 };
            bytes.AddRange(new byte[] { 0x12, 0x34, 0x56, 0x78, 0x9A, 0xBC }.Select(b => (byte)(b ^ 1)));

            int packets = (int)(seconds * 12.5);
            for (int k = 0; k < packets; k++)
            {
                if (lost.Contains(k)) continue;
                var p = new byte[48];
                p[0] = (byte)(k % 256);                                  // packet counter
                Put16(p, 1, 500 + k / 10);                               // T1[1]
                Put16(p, 3, 600 + k / 10);                               // T2[1]
                Put16(p, 5, 2800);                                       // battery 2800 * 6 / 4096 V
                Put16(p, 7, 128 << 4);                                   // temperature 25 + 128 / 16 = 33
                double[] accel = Accel(k / 12.5);
                Put16(p, 9, (int)accel[0]);                              // bit 0 of X: not vibrating
                Put16(p, 11, (int)accel[1]);
                Put16(p, 13, (int)accel[2]);
                for (int i = 0; i < 4; i++)
                {
                    double pulse = Pulse((k * 4 + i) / 50.0);
                    Put18(p, 15 + i * 6, (long)(80000 + 600 * pulse));     // lands in Samples.Red
                    Put18(p, 18 + i * 6, (long)(100000 + 1000 * pulse));   // lands in Samples.IR
                }
                Put16(p, 39, 500 + k / 10);                              // T1[0]
                Put16(p, 41, 600 + k / 10);                              // T2[0]
                BitConverter.GetBytes((float)Noise).CopyTo(p, 43);
                p[47] = 0;                                               // light
                bytes.AddRange(p);
            }
            string path = Path.Combine(folder, "data.bin");
            File.WriteAllBytes(path, bytes.ToArray());
            return path;
        }

        /// <summary>Accelerometer X, Y, Z at a time: still, but a 3 Hz wobble around each of MotionSeconds.</summary>
        public static double[] Accel(double t)
        {
            double wobble = MotionSeconds.Any(m => Math.Abs(t - m) < 0.4) ? Math.Sin(2 * Math.PI * 3 * t) : 0;
            return new[] { 2 * Math.Round(50 + 400 * wobble), Math.Round(-200 + 800 * wobble), Math.Round(16000 + 400 * wobble) };
        }

        static double Pulse(double t) => Math.Sin(2 * Math.PI * t * PulseBpm / 60) + 0.3 * Math.Sin(4 * Math.PI * t * PulseBpm / 60);

        static void Put16(byte[] p, int at, int v) { p[at] = (byte)(v & 0xFF); p[at + 1] = (byte)((v >> 8) & 0xFF); }

        static void Put18(byte[] p, int at, long v) { p[at] = (byte)((v >> 16) & 3); p[at + 1] = (byte)(v >> 8); p[at + 2] = (byte)v; }

        /// <summary>Writes a single-signal EDF as ZMax stores each channel: one-second records of int16 samples.</summary>
        public static void WriteZMaxEdf(string path, string label, short[] samples, int samplesPerSecond = 256)
        {
            int records = samples.Length / samplesPerSecond;
            var header = new StringBuilder();
            foreach (var (text, width) in new[] { ("0", 8), ("ZMax", 80), ("ZMax", 80), ("05.03.24", 8), ("22.10.29", 8),
                ("512", 8), ("", 44), (records.ToString(), 8), ("1", 8), ("1", 4), (label, 16), ("", 80), ("g", 8),
                ("-2", 8), ("2", 8), ("-32768", 8), ("32767", 8), ("", 80), (samplesPerSecond.ToString(), 8), ("", 32) })
                header.Append(text.PadRight(width));
            using var w = new BinaryWriter(File.Create(path));
            w.Write(Encoding.ASCII.GetBytes(header.ToString()));
            for (int i = 0; i < records * samplesPerSecond; i++) w.Write(samples[i]);
        }

        /// <summary>
        /// Runs the converter's Main with these arguments and returns what it printed. Give it a data.bin
        /// that exists: without one Main waits for a key.
        /// </summary>
        public static string RunConverter(params string[] args)
        {
            MethodInfo main = typeof(PpgProcessor).Assembly.GetType("AirMaxConverter.AirMaxConverter")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            lock (ConsoleLock)
            {
                TextWriter console = Console.Out;
                var output = new StringWriter();
                Console.SetOut(output);
                try
                {
                    main.Invoke(null, new object[] { args });
                }
                finally
                {
                    Console.SetOut(console);
                }
                return output.ToString();
            }
        }
    }
}
