/*
 * Holds one EDF signal: its header fields, the raw digital samples, and the physical-valued floats
 * that CalculateSamples derives from them. The rest of the program reads the floats through
 * dSamples and finds the signal by name. Samples must be filled before CalculateSamples, which
 * empties it afterwards. RemoveMin and Invert then adjust dSamples in place.
 */
using System;
using System.Linq;

namespace LibEDF_DotNet
{
    public class myEDFSignal
    {
        // label
        public string name;
        public FixedLengthString Label { get; set; } = new FixedLengthString(HeaderItems.Label);
        // TransducerType
        public FixedLengthString TransducerType { get; set; } = new FixedLengthString(HeaderItems.TransducerType);
        // PhysicalDimension
        public VariableLengthString PhysicalDimension { get; set; } = new VariableLengthString(HeaderItems.PhysicalDimension);

        // PhysicalMinimum
        public VariableLengthDouble PhysicalMinimum { get; set; } = new VariableLengthDouble(HeaderItems.PhysicalMinimum);
        // PhysicalMaximum
        public VariableLengthDouble PhysicalMaximum { get; set; } = new VariableLengthDouble(HeaderItems.PhysicalMaximum);
        // DigitalMinimum
        public VariableLengthInt DigitalMinimum { get; set; } = new VariableLengthInt(HeaderItems.DigitalMinimum);
        // DigitalMaximum
        public VariableLengthInt DigitalMaximum { get; set; } = new VariableLengthInt(HeaderItems.DigitalMaximum);

        // Prefiltering
        public FixedLengthString Prefiltering { get; set; } = new FixedLengthString(HeaderItems.Prefiltering);

        // Reserved
        public FixedLengthString Reserved { get; set; } = new FixedLengthString(HeaderItems.SignalsReserved);

        /// <summary>
        /// Physical values; empty until CalculateSamples runs.
        /// </summary>
        public float[] dSamples { get; set; } = new float[0];
        public short[] Samples { get; set; } = new short[0];

        /// <summary>
        /// Samples per second, 256 unless set; callers use it to turn positions into seconds.
        /// </summary>
        public float sps = 256;



        /// <summary>
        /// Shifts every value so the smallest becomes 0; an empty array is left unchanged.
        /// </summary>
        public void RemoveMin()
        {
            float min = 100000000;

            for (int i = 0; i < dSamples.Length; i++)
            {
                min = Math.Min(min, dSamples[i]);
            }

            for (int i = 0; i < dSamples.Length; i++)
            {
                dSamples[i] = dSamples[i] - min;
            }

        }

        public void Invert()
        {
            for (int i = 0; i < dSamples.Length; i++)
            {
                dSamples[i] = -dSamples[i];
            }
        }




        /// <summary>
        /// Maps each raw value linearly from the digital range to the physical range for the given
        /// signal number. Example: digital −32768..32767 and physical −100..100 turn raw 0 into
        /// about 0.0015.
        /// </summary>
        public void CalculateSamples(EDFHeader h, int len, int signal)
        {
            int digitalRange = h.DigitalMaximum.Value[signal] - h.DigitalMinimum.Value[signal];
            float physicalRange = (float)(h.PhysicalMaximum.Value[signal] - h.PhysicalMinimum.Value[signal]);
            // len must not exceed Samples.Length, or the loop reads past it.
            this.dSamples = new float[len];
            for (int i = 0; i < this.dSamples.Length; i++)
            {
                float sample = (float)this.Samples[i] - (float)h.DigitalMinimum.Value[signal];
                sample /= digitalRange;
                sample *= physicalRange;
                sample += (float)h.PhysicalMinimum.Value[signal];
                this.dSamples[i] = sample;

            }
            // Raw samples are released here, so a second call with a nonzero len finds Samples
            // empty and throws.
            this.Samples = new short[0];

        }


        /// <summary>
        /// Same mapping, with the limits passed in instead of read from a header.
        /// </summary>
        public void CalculateSamples(int digitalMinimum, int digitalMaximum, double physicalMinimum, double physicalMaximum, int len)
        {
            int digitalRange = digitalMaximum - digitalMinimum;
            float physicalRange = (float)(physicalMaximum - physicalMinimum);
            this.dSamples = new float[len];
            for (int i = 0; i < this.dSamples.Length; i++)
            {
                float sample = (float)this.Samples[i] - (float)digitalMinimum;
                sample /= digitalRange;
                sample *= physicalRange;
                sample += (float)physicalMinimum;
                this.dSamples[i] = sample;

            }
            this.Samples = new short[0];

        }

    }
}
