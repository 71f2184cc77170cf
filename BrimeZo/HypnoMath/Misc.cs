using System;
using System.Linq;

namespace HypnoMath
{
    /// <summary>
    /// Array helpers of the viewer and the apnea detector. Segment ends are inclusive:
    /// GetSegment(x, 0, x.Length - 1) copies all of x. Grids are [row][column].
    /// </summary>
    public static class Misc
    {
        public static double[] FloatToDouble(float[] data)
        {
            return data?.Select(v => (double)v).ToArray();
        }

        public static float[] DoubleToFloat(double[] data)
        {
            return data?.Select(v => (float)v).ToArray();
        }

        public static double[] multiply(double[] data, double factor)
        {
            return data.Select(v => v * factor).ToArray();
        }

        public static double[] divide(double[] data, double divisor)
        {
            return data.Select(v => v / divisor).ToArray();
        }

        /// <summary>Element-wise sum, as long as the shorter array.</summary>
        public static double[] add(double[] a, double[] b)
        {
            return a.Zip(b, (x, y) => x + y).ToArray();
        }

        /// <summary>Copy of data[start..end], end included.</summary>
        public static double[] GetSegment(double[] data, int start, int end)
        {
            return data.Skip(start).Take(end - start + 1).ToArray();
        }

        public static double maxOfSegment(double[] data)
        {
            return data.Max();
        }

        /// <summary>Maximum of data[start..end], end included.</summary>
        public static double maxOfSegment(double[] data, int start, int end)
        {
            return GetSegment(data, start, end).Max();
        }

        public static double minOfSegment(double[] data)
        {
            return data.Min();
        }

        public static double meanOfSegment(double[] data)
        {
            return data.Average();
        }

        public static double GetSignalMin(double[] data)
        {
            return data.Min();
        }

        public static double GetSignalMax(double[] data)
        {
            return data.Max();
        }

        /// <summary>Peak-to-peak height: maximum minus minimum.</summary>
        public static double GetSignalHeight(double[] data)
        {
            return data.Max() - data.Min();
        }

        /// <summary>Running maximum over a centred window of `width` samples, applied `passes` times; same length.</summary>
        public static double[] maxenvelope(double[] data, int width, int passes)
        {
            double[] result = data;
            for (int p = 0; p < passes; p++)
            {
                double[] src = result;
                result = new double[src.Length];
                for (int i = 0; i < src.Length; i++)
                {
                    int from = Math.Max(0, i - (width - 1) / 2), to = Math.Min(src.Length - 1, i + width / 2);
                    result[i] = maxOfSegment(src, from, to);
                }
            }
            return result;
        }

        /// <summary>Sum of each row across its columns: one value a row.</summary>
        public static double[] SumAcross2(double[][] grid)
        {
            return grid.Select(row => row.Sum()).ToArray();
        }

        /// <summary>Rows row1..row2 and columns col1..col2 of a grid, ends included; the columns may come
        /// in either order and are kept inside the grid.</summary>
        public static double[][] Cut(double[][] grid, int row1, int row2, int col1, int col2)
        {
            int from = Math.Max(0, Math.Min(col1, col2));
            int to = Math.Min(grid[0].Length - 1, Math.Max(col1, col2));
            return grid.Skip(row1).Take(row2 - row1 + 1).Select(row => GetSegment(row, from, to)).ToArray();
        }

        /// <summary>Centred moving average of `width` samples (fewer at the ends); same length.</summary>
        public static double[] Smooth(double[] data, int width)
        {
            double[] result = new double[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                int from = Math.Max(0, i - width / 2), to = Math.Min(data.Length - 1, i + (width - 1) / 2);
                double sum = 0;
                for (int j = from; j <= to; j++)
                    sum += data[j];
                result[i] = sum / (to - from + 1);
            }
            return result;
        }

        /// <summary>Scales the values onto 0..1 (minimum 0, maximum 1).</summary>
        public static double[] NormMatrix(double[] data)
        {
            double min = data.Min(), range = data.Max() - min;
            return data.Select(v => range == 0 ? 0 : (v - min) / range).ToArray();
        }

        /// <summary>Transpose of a grid; a missing (null) row becomes NaN in each new row.</summary>
        public static double[][] Rotate(double[][] grid)
        {
            int columns = grid.First(row => row != null).Length;
            return Enumerable.Range(0, columns)
                .Select(c => grid.Select(row => row == null ? double.NaN : row[c]).ToArray()).ToArray();
        }

        /// <summary>Maps fromMin..fromMax linearly onto toMin..toMax, in place.</summary>
        public static void ResizeRange(ref double[] data, double fromMin, double fromMax, double toMin, double toMax)
        {
            for (int i = 0; i < data.Length; i++)
                data[i] = toMin + (data[i] - fromMin) * (toMax - toMin) / (fromMax - fromMin);
        }

        /// <summary>One value a 30 s epoch: the first head angle of CalculateHeadAngle of the epoch's mean
        /// acceleration, its -180..180 degrees mapped onto 0..300, the range the callers draw, with face up
        /// at 150 (the wrap lies at face down).
        /// Each epoch is dX.Length / epochs samples, whatever the accelerometer's rate.</summary>
        public static double[] GetHeadAngleEnvelope(int epochs, float[] dX, float[] dY, float[] dZ, string device, string accelType)
        {
            int length = Math.Min(dX.Length, Math.Min(dY.Length, dZ.Length)) / Math.Max(1, epochs);
            double[] envelope = new double[epochs];
            for (int e = 0; e < epochs; e++)
            {
                double mean(float[] a) => length == 0 ? 0 : a.Skip(e * length).Take(length).Average(v => (double)v);
                envelope[e] = (CalculateHeadAngle(mean(dX), mean(dY), mean(dZ), device, accelType)[0] + 180) * 300 / 360;
            }
            return envelope;
        }

        /// <summary>
        /// The two head-dial angles in degrees from one acceleration (gravity's reaction, any unit):
        /// [0] roll seen from the feet: 0 face up, +90 / -90 on either side, 180 face down;
        /// [1] pitch: 0 lying flat, 90 head straight up.
        /// Axes: ZMAX and the AirMax's SC7A20 have x along the head (towards its top), y across it and z out
        /// of the face; the AirMax's LIS2DH12 sits turned half a turn in its plane (x and y reversed).
        /// </summary>
        public static double[] CalculateHeadAngle(double dx, double dy, double dz, string device, string accelType)
        {
            if (device == "AIRMAX" && accelType == "LIS2DH12")
            {
                dx = -dx;
                dy = -dy;
            }
            double roll = Math.Atan2(dy, dz) * 180 / Math.PI;
            double pitch = Math.Atan2(dx, Math.Sqrt(dy * dy + dz * dz)) * 180 / Math.PI;
            return new double[] { roll, pitch };
        }
    }

    public static class Arrays
    {
        /// <summary>Copy of `length` elements from `index`.</summary>
        public static T[] SubArray<T>(T[] data, int index, int length)
        {
            T[] result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }
    }

    /// <summary>A colour map: equal-length red, green and blue ramps of 0..1 values.</summary>
    public class ColorPalette
    {
        public double[] r, g, b;

        public ColorPalette(double[] r, double[] g, double[] b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
        }
    }
}
