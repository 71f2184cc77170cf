/*
 * One signal drawn in a wave-viewer track: the recording signal it shows and how DrawWave draws it
 * (samples a second, vertical range, zoom and alignment, filters, colours, y ticks, envelope view).
 * An envelope shows the whole night in the track; envelopeZoom shows only the current span of it,
 * and envelopeDirty asks for the next redraw, since an envelope is not redrawn on every move.
 */
using LibEDF_DotNet;
using System.Windows;
using System.Windows.Media;

namespace BrimeZo
{
    public class MySignal
    {
        public string name;
        public myEDFSignal edfSignal;
        public float sps = 256;

        public double? physMin;
        public double? physMax;
        public float zoom = 1;
        public bool invert = false;
        public VerticalAlignment align = VerticalAlignment.Center;

        /// <summary>
        /// Value the drawn line is filled down to, or null for a plain line.
        /// </summary>
        public double? fillto = null;
        public double[] yticks = new double[] { };

        public Color color;
        /// <summary>
        /// Colour of each sample, used instead of color when set.
        /// </summary>
        public Color[] colorArray = null;

        public double cut_low;
        public double cut_high;
        public bool useCursor = false;

        public bool isEnvelope = false;
        public bool envelopeZoom = false;
        public bool envelopeDirty = true;

        /// <summary>
        /// Samples prepared by the last draw, reused when a redraw brings no new data.
        /// </summary>
        public double[] drawCache;
    }
}
