using System;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;

namespace HypnoMath
{
    /// <summary>
    /// Discrete Fourier transforms and spectrogram grids. Grids are [frequency row][epoch column].
    /// </summary>
    public static class FFT
    {
        /// <summary>ZMax EEG rate and the X-ray's transform: 4096 points give rows of 1/16 Hz.</summary>
        private const int EEG_SPS = 256, EEG_FFT = 4096, EEG_ROWS = 512;

        /// <summary>Exact n-point DFT of data (zero-padded or cut to n), bin k at k*sps/n.
        /// Returns the n complex bins interleaved: re0, im0, re1, im1, ...</summary>
        public static double[] real_fft(double[] data, int n)
        {
            Complex[] x = new Complex[n];
            for (int i = 0; i < Math.Min(n, data.Length); i++)
                x[i] = data[i];
            Complex[] X = Transform(x);
            double[] result = new double[2 * n];
            for (int k = 0; k < n; k++)
            {
                result[2 * k] = X[k].Real;
                result[2 * k + 1] = X[k].Imaginary;
            }
            return result;
        }

        /// <summary>Magnitudes |X[k]| (not scaled) of the n interleaved bins that real_fft returns.</summary>
        public static double[] Abs(double[] spectrum, int n)
        {
            double[] result = new double[n];
            for (int k = 0; k < n; k++)
                result[k] = Math.Sqrt(spectrum[2 * k] * spectrum[2 * k] + spectrum[2 * k + 1] * spectrum[2 * k + 1]);
            return result;
        }

        /// <summary>
        /// Spectrogram of two 256 Hz EEG channels: `epochs` equal columns over samples [start, end), each the
        /// Welch power (Hann windows of 4096 samples overlapping by `overlap`) averaged over both channels;
        /// 512 rows of 1/16 Hz (0 to 32 Hz). `log` 1 gives the power in dB, 0 as it is.
        /// </summary>
        public static double[][] Ann_CreateSpectro(double[] eeg1, double[] eeg2, int epochs, int start, int end, int log, double overlap)
        {
            double[][] grid1 = Welch(eeg1, EEG_FFT, EEG_ROWS, epochs, start, end, 0, overlap);
            double[][] grid2 = Welch(eeg2, EEG_FFT, EEG_ROWS, epochs, start, end, 0, overlap);
            return grid1.Select((row, i) => row.Select((v, j) => Scale((v + grid2[i][j]) / 2, log)).ToArray()).ToArray();
        }

        /// <summary>
        /// Spectrogram of one signal: `epochs` equal columns over samples [start, end), Welch power with Hann
        /// windows of fftSize samples overlapping by `overlap`; fftSize / 2 rows, row k at k * sps / fftSize Hz
        /// (`sps` only names the rate, the rows are the same for any rate). `log` 1 gives dB, 0 the power.
        /// </summary>
        public static double[][] Ann_CreateSpectro_AirMax(double[] data, int fftSize, int sps, int epochs, int start, int end, int log, double overlap)
        {
            return Welch(data, fftSize, fftSize / 2, epochs, start, end, log, overlap);
        }

        /// <summary>
        /// Contrast-normalised copy of a grid, same shape: each epoch column is brought to mean 0 and
        /// standard deviation 1 over its rows (so a single column stands alone), or each frequency row over
        /// its columns when `perRow` is true; then multiplied by `contrast`.
        /// </summary>
        public static double[][] XRay(double[][] grid, double contrast, bool perRow)
        {
            double[][] source = perRow ? grid : Misc.Rotate(grid);
            double[][] result = source.Select(line =>
            {
                double mean = line.Average();
                double sd = Math.Sqrt(line.Average(v => (v - mean) * (v - mean)));
                return line.Select(v => sd == 0 ? 0 : (v - mean) / sd * contrast).ToArray();
            }).ToArray();
            return perRow ? result : Misc.Rotate(result);
        }

        private static double Scale(double power, int log)
        {
            return log == 1 ? 10 * Math.Log10(power + 1e-12) : power;
        }

        /// <summary>Welch power grid [rows][epochs], columns computed in parallel; a column shorter than a window gets one zero-padded window.</summary>
        private static double[][] Welch(double[] data, int fftSize, int rows, int epochs, int start, int end, int log, double overlap)
        {
            double[] window = Enumerable.Range(0, fftSize).Select(i => 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / fftSize)).ToArray();
            double windowPower = window.Sum(w => w * w);
            int length = (end - start) / epochs;
            int hop = Math.Max(1, (int)(fftSize * (1 - overlap)));
            double[][] grid = Enumerable.Range(0, rows).Select(_ => new double[epochs]).ToArray();
            Parallel.For(0, epochs, e =>
            {
                int from = start + e * length;
                int count = Math.Max(1, (length - fftSize) / hop + 1);
                double[] power = new double[rows];
                for (int w = 0; w < count; w++)
                {
                    Complex[] x = new Complex[fftSize];
                    for (int i = 0; i < fftSize && w * hop + i < length; i++)
                        x[i] = data[from + w * hop + i] * window[i];
                    Complex[] X = Transform(x);
                    for (int k = 0; k < rows; k++)
                        power[k] += (X[k].Real * X[k].Real + X[k].Imaginary * X[k].Imaginary) / windowPower / count;
                }
                for (int k = 0; k < rows; k++)
                    grid[k][e] = Scale(power[k], log);
            });
            return grid;
        }

        /// <summary>Exact DFT of any length: radix-2 for powers of two, else Bluestein's chirp-z.</summary>
        private static Complex[] Transform(Complex[] x)
        {
            int n = x.Length;
            if ((n & (n - 1)) == 0)
            {
                Complex[] a = (Complex[])x.Clone();
                Radix2(a, false);
                return a;
            }
            int m = 1;
            while (m < 2 * n - 1)
                m <<= 1;
            Complex[] chirp = Enumerable.Range(0, n).Select(k => Complex.FromPolarCoordinates(1, -Math.PI * ((long)k * k % (2 * n)) / n)).ToArray();
            Complex[] u = new Complex[m], v = new Complex[m];
            for (int k = 0; k < n; k++)
            {
                u[k] = x[k] * chirp[k];
                v[k] = Complex.Conjugate(chirp[k]);
                if (k > 0)
                    v[m - k] = v[k];
            }
            Radix2(u, false);
            Radix2(v, false);
            for (int i = 0; i < m; i++)
                u[i] *= v[i];
            Radix2(u, true);
            return Enumerable.Range(0, n).Select(k => u[k] / m * chirp[k]).ToArray();
        }

        /// <summary>In-place iterative radix-2 transform (inverse without the 1/n scale).</summary>
        private static void Radix2(Complex[] a, bool inverse)
        {
            int n = a.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                    j ^= bit;
                j ^= bit;
                if (i < j)
                    (a[i], a[j]) = (a[j], a[i]);
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                Complex step = Complex.FromPolarCoordinates(1, (inverse ? 2 : -2) * Math.PI / len);
                for (int i = 0; i < n; i += len)
                {
                    Complex w = 1;
                    for (int k = 0; k < len / 2; k++)
                    {
                        Complex t = a[i + k + len / 2] * w;
                        a[i + k + len / 2] = a[i + k] - t;
                        a[i + k] += t;
                        w *= step;
                    }
                }
            }
        }
    }
}
