/*
 * Tests of the HypnoMath FFT, filter, geometry and file routines, driven by sine waves and small
 * grids with known answers. Spectrogram tests find the peak row of each column. Filter tests
 * measure RMS residue away from the edges, where transients settle. Angle and envelope tests feed
 * gravity along single axes.
 */
using System;
using System.IO;
using System.Linq;
using HypnoMath;
using Xunit;

namespace Tests
{
    public class HypnoMathTests
    {
        /// <summary>
        /// Sample i is at time i / sps; phase is in radians.
        /// </summary>
        static double[] Sine(double hz, double sps, int n, double phase = 0) =>
            Enumerable.Range(0, n).Select(i => Math.Sin(2 * Math.PI * hz * i / sps + phase)).ToArray();

        /// <summary>
        /// OrderByDescending is stable, so on a tie the lowest row is returned.
        /// </summary>
        static int PeakRow(double[][] grid, int column) =>
            Enumerable.Range(0, grid.Length).OrderByDescending(r => grid[r][column]).First();

        /// <summary>
        /// Half-open range from..to, used to skip filter start-up and end transients.
        /// </summary>
        static double Rms(double[] x, int from, int to) => Math.Sqrt(x.Skip(from).Take(to - from).Average(v => v * v));

        [Fact]
        public void Spectrogram_puts_a_sine_in_row_f_times_16_of_every_epoch_and_XRay_keeps_the_shape()
        {
            double hz = 13.5;
            // The right channel is the same 13.5 Hz sine shifted by 1 rad, so both channels peak
            // in the same row.
            double[] left = Sine(hz, 256, 3 * 30 * 256), right = Sine(hz, 256, 3 * 30 * 256, 1);

            double[][] grid = FFT.Ann_CreateSpectro(left, right, 3, 0, left.Length, 1, 0.75);
            double[][] xray = FFT.XRay(grid, 1, false);

            // Rows are 1/16 Hz apart according to the peak-row check below, so 512 rows reach 32
            // Hz. The 3 columns are the 3 epochs of 30 s × 256 samples.
            Assert.Equal(512, grid.Length);
            Assert.All(grid, row => Assert.Equal(3, row.Length));
            for (int c = 0; c < 3; c++)
            {
                // 13.5 × 16 = row 216.
                Assert.Equal((int)(hz * 16), PeakRow(grid, c));
                Assert.Equal((int)(hz * 16), PeakRow(xray, c));
            }
            Assert.Equal(grid.Length, xray.Length);
            Assert.All(xray, row => Assert.Equal(3, row.Length));
        }

        [Fact]
        public void XRay_of_a_single_column_stands_alone_as_the_real_time_xray_needs()
        {
            double[] eeg = Sine(12, 256, 60 * 256);
            double[][] spectro = FFT.Ann_CreateSpectro(eeg, eeg, 1, 0, eeg.Length, 1, 0.75);

            // Rotate swaps rows and columns, so index 0 is the single epoch's spectrum.
            double[] column = Misc.Rotate(FFT.XRay(spectro, 1, false))[0];

            Assert.Equal(512, column.Length);
            // The expected average of 0 means the single column is centred on its own values
            // alone.
            Assert.Equal(0, column.Average(), 9);
            // 12 Hz × 16 = row 192.
            Assert.Equal(12 * 16, Array.IndexOf(column, column.Max()));
        }

        [Fact]
        public void AirMax_spectrogram_puts_a_sine_at_its_bin()
        {
            int fftSize = 512, sps = 50, bin = 20;
            // 20 × 50 / 512 ≈ 1.953 Hz lies exactly on bin 20. The grid has fftSize / 2 = 256
            // rows.
            double[] signal = Sine(bin * (double)sps / fftSize, sps, 2 * 30 * sps);

            double[][] grid = FFT.Ann_CreateSpectro_AirMax(signal, fftSize, sps, 2, 0, signal.Length, 1, 0);

            Assert.Equal(fftSize / 2, grid.Length);
            Assert.Equal(bin, PeakRow(grid, 0));
            Assert.Equal(bin, PeakRow(grid, 1));
        }

        [Fact]
        public void Real_fft_and_Abs_over_125_samples_at_25_Hz_put_0_4_Hz_in_bin_2()
        {
            // 125 samples at 25 Hz are 5 s, which hold exactly two cycles of 0.4 Hz, so all energy
            // falls in bin 2 and its mirror.
            double[] segment = Sine(0.4, 25, 125);

            double[] magnitude = FFT.Abs(FFT.real_fft(segment, 125), 125);

            Assert.Equal(125, magnitude.Length);
            // An unnormalised DFT of a unit sine gives N / 2 = 62.5 in bin 2 and in its mirror 125
            // − 2 = 123.
            Assert.Equal(125 / 2.0, magnitude[2], 6);
            Assert.Equal(125 / 2.0, magnitude[123], 6);
            Assert.All(magnitude.Where((m, k) => k != 2 && k != 123), m => Assert.True(m < 1e-6));
        }

        /// <summary>
        /// Four narrow band-stops around 8, 16, 24 and 32 Hz are applied one after another. Each is
        /// zero-phase, so the 10 Hz sine stays aligned with its reference.
        /// </summary>
        static double[] Comb(double[] e)
        {
            double[] f = FilterBuilder.ProcessZeroPhase(FilterBuilder.BSF_7_9to8_1(), e);
            f = FilterBuilder.ProcessZeroPhase(FilterBuilder.BSF_15_9to16_1(), f);
            f = FilterBuilder.ProcessZeroPhase(FilterBuilder.BSF_23_9to24_1(), f);
            return FilterBuilder.ProcessZeroPhase(FilterBuilder.BSF_31_9to32_1(), f);
        }

        [Fact]
        public void Band_stops_remove_the_8_Hz_comb_and_keep_10_Hz()
        {
            int n = 60 * 256;
            double[] input = Sine(10, 256, n);
            foreach (double hz in new[] { 8.0, 16, 24, 32 })
                input = input.Zip(Sine(hz, 256, n), (a, b) => a + b).ToArray();
            double[] filtered = Comb(input);

            double[] residue = filtered.Zip(Sine(10, 256, n), (a, b) => a - b).ToArray();
            // Measured over 20–40 s only, away from the filters' edge effects.
            Assert.True(Rms(residue, 20 * 256, 40 * 256) < 0.01);
        }

        [Fact]
        public void Butterworth_cuts_above_its_cut_off_and_keeps_below()
        {
            double[] high = Sine(60, 256, 20 * 256), low = Sine(3, 256, 20 * 256);

            foreach (double[] x in new[] { high, low })
            {
                // Butterworth works in place; its result is read back from the same arrays.
                // Running it twice steepens the cut.
                FilterBuilder.Butterworth(x, 1d / 256, 20);
                FilterBuilder.Butterworth(x, 1d / 256, 20);
            }

            // The sine's RMS is √0.5, so 60 Hz must drop below 1 % of it and 3 Hz keep more than
            // 98 %.
            Assert.True(Rms(high, 256, 19 * 256) < 0.01 * Math.Sqrt(0.5));
            Assert.True(Rms(low, 256, 19 * 256) > 0.98 * Math.Sqrt(0.5));
        }

        [Fact]
        public void Butterworth_at_or_above_Nyquist_leaves_the_data()
        {
            double[] x = Sine(10, 25, 250), copy = (double[])x.Clone();

            // The 35 Hz cut-off is above the 12.5 Hz Nyquist frequency of 25 Hz sampling, so the
            // array must stay unchanged exactly.
            FilterBuilder.Butterworth(x, 1d / 25, 35);

            Assert.Equal(copy, x);
        }

        [Fact]
        public void ProcessZeroPhase_adds_no_delay()
        {
            // A Gaussian bump centred on sample 1000 with width 20. Any phase delay would move the
            // peak away from 1000.
            double[] bump = Enumerable.Range(0, 2048).Select(i => Math.Exp(-Math.Pow((i - 1000) / 20.0, 2))).ToArray();

            double[] filtered = FilterBuilder.ProcessZeroPhase(FilterBuilder.BPF_0_1to20_0(), bump);

            Assert.Equal(1000, Array.IndexOf(filtered, filtered.Max()));
            Assert.True(filtered.Max() > 0.5);
        }

        [Theory]
        [InlineData(0, 0, 1, "ZMAX", "", 0, 0)]
        [InlineData(0, 1, 0, "ZMAX", "", 90, 0)]
        [InlineData(0, -1, 0, "ZMAX", "", -90, 0)]
        [InlineData(0, 0, -1, "ZMAX", "", 180, 0)]
        [InlineData(1, 0, 0, "ZMAX", "", 0, 90)]
        [InlineData(0, 1, 0, "AIRMAX", "SC7A20", 90, 0)]
        [InlineData(0, 1, 0, "AIRMAX", "LIS2DH12", -90, 0)]
        [InlineData(1, 0, 0, "AIRMAX", "LIS2DH12", 0, -90)]
        public void CalculateHeadAngle_for_gravity_along_each_axis(double dx, double dy, double dz, string device, string accel, double roll, double pitch)
        {
            // Gravity of 250 along one axis. LIS2DH12 expects roll and pitch of the opposite sign
            // to SC7A20 and ZMAX.
            double[] angles = Misc.CalculateHeadAngle(dx * 250, dy * 250, dz * 250, device, accel);

            Assert.Equal(roll, angles[0], 9);
            Assert.Equal(pitch, angles[1], 9);
        }

        [Fact]
        public void Head_angle_envelope_gives_one_value_an_epoch()
        {
            float[] Axis(float first, float second, float third) => Enumerable.Repeat(first, 750).Concat(Enumerable.Repeat(second, 750)).Concat(Enumerable.Repeat(third, 750)).ToArray();

            // Face up, on the side, face down: within the 0..300 that the callers map onto the line.
            double[] envelope = Misc.GetHeadAngleEnvelope(3, Axis(0, 0, 0), Axis(0, 1000, 0), Axis(1000, 0, -1000), "AIRMAX", "SC7A20");

            // The expected values rise by 75 for each 90° of roll, from face up (roll 0) through
            // the side (90°) to face down (180°).
            Assert.Equal(new double[] { 150, 225, 300 }, envelope);
        }

        [Fact]
        public void Segments_and_cuts_include_their_ends()
        {
            double[][] grid = { new double[] { 1, 2, 3 }, new double[] { 4, 5, 6 } };

            // Both ends of the index range 1..2 are included.
            Assert.Equal(new double[] { 2, 3 }, Misc.GetSegment(grid[0], 1, 2));
            // The sums are 2 + 3 and 5 + 6: columns 1 to 2 of both rows.
            Assert.Equal(new double[] { 5, 11 }, Misc.SumAcross2(Misc.Cut(grid, 0, 1, 3, 1)));
            Assert.Equal(new double[] { 2, 5 }, Misc.Rotate(grid)[1]);
        }

        [Fact]
        public void LoadFromASCII_reads_a_number_a_line_and_gives_null_for_a_missing_file()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "1.5\n-2\n\n3e2\n");

            // The blank line is skipped and the exponent form 3e2 is read as 300.
            Assert.Equal(new[] { 1.5, -2, 300 }, FileIO.LoadFromASCII(file));
            File.Delete(file);
            // After the file is deleted, the expected result is null rather than an exception.
            Assert.Null(FileIO.LoadFromASCII(file));
        }
    }
}
