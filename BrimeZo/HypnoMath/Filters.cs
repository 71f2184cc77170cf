using System;

namespace HypnoMath
{
    /// <summary>An IIR filter as a cascade of second-order sections, each { b0, b1, b2, a1, a2 } with a0 = 1.</summary>
    public class FilterWeights
    {
        internal readonly double[][] Sections;

        internal FilterWeights(params double[][] sections)
        {
            Sections = sections;
        }
    }

    /// <summary>
    /// Filter designs (bilinear, as in the audio-EQ cookbook) for 256 Hz data, the ZMax EEG rate, and filtering.
    /// </summary>
    public static class FilterBuilder
    {
        private const double SPS = 256;

        /// <summary>Band-pass 0.1 to 20 Hz: second-order Butterworth high-pass and low-pass.</summary>
        public static FilterWeights BPF_0_1to20_0() => new FilterWeights(Section("HP", 0.1, SPS, Math.Sqrt(0.5)), Section("LP", 20, SPS, Math.Sqrt(0.5)));

        /// <summary>The 8 Hz comb's band-stops: notches 0.2 Hz wide at 8, 16, 24 and 32 Hz.</summary>
        public static FilterWeights BSF_7_9to8_1() => new FilterWeights(Section("BS", 8, SPS, 8 / 0.2));
        public static FilterWeights BSF_15_9to16_1() => new FilterWeights(Section("BS", 16, SPS, 16 / 0.2));
        public static FilterWeights BSF_23_9to24_1() => new FilterWeights(Section("BS", 24, SPS, 24 / 0.2));
        public static FilterWeights BSF_31_9to32_1() => new FilterWeights(Section("BS", 32, SPS, 32 / 0.2));

        /// <summary>Filters forward, then backward over the result: no phase shift, squared magnitude. Returns a new array.</summary>
        public static double[] ProcessZeroPhase(FilterWeights w, double[] data)
        {
            double[] y = (double[])data.Clone();
            foreach (double[] s in w.Sections)
                Apply(s, y);
            Array.Reverse(y);
            foreach (double[] s in w.Sections)
                Apply(s, y);
            Array.Reverse(y);
            return y;
        }

        /// <summary>Second-order Butterworth low-pass at `cutoff` Hz for samples `dt` seconds apart, in place
        /// (one causal pass). A cut-off at or above the Nyquist frequency leaves the data as it is.</summary>
        public static void Butterworth(double[] data, double dt, double cutoff)
        {
            if (cutoff * dt < 0.5)
                Apply(Section("LP", cutoff, 1 / dt, Math.Sqrt(0.5)), data);
        }

        private static double[] Section(string type, double f0, double sps, double q)
        {
            double w0 = 2 * Math.PI * f0 / sps, cos = Math.Cos(w0), alpha = Math.Sin(w0) / (2 * q);
            double[] b = type == "LP" ? new[] { (1 - cos) / 2, 1 - cos, (1 - cos) / 2 }
                : type == "HP" ? new[] { (1 + cos) / 2, -(1 + cos), (1 + cos) / 2 }
                : new[] { 1, -2 * cos, 1 };
            double a0 = 1 + alpha;
            return new[] { b[0] / a0, b[1] / a0, b[2] / a0, -2 * cos / a0, (1 - alpha) / a0 };
        }

        /// <summary>One section in place (transposed direct form II), starting in the steady state of the first
        /// sample so that an offset gives no start-up transient.</summary>
        private static void Apply(double[] s, double[] x)
        {
            if (x.Length == 0)
                return;
            double gain = (s[0] + s[1] + s[2]) / (1 + s[3] + s[4]);
            double z1 = (gain - s[0]) * x[0], z2 = (s[2] - s[4] * gain) * x[0];
            for (int i = 0; i < x.Length; i++)
            {
                double input = x[i], y = s[0] * input + z1;
                z1 = s[1] * input - s[3] * y + z2;
                z2 = s[2] * input - s[4] * y;
                x[i] = y;
            }
        }
    }
}
