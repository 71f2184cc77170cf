/*
 * Stand-in for the EDF library's reader (not served by NuGet), written from the EDF format:
 * a 256-byte fixed header, 256 bytes a signal, then data records of little-endian int16 samples,
 * each signal's count a record.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace LibEDF_DotNet
{
    public class EDFHeader
    {
        public DateTime StartDateTime { get; set; }
        public int NumberOfDataRecords { get; set; }
        public double DurationOfDataRecord { get; set; }
        public int NumberOfSignals { get; set; }
        public VariableLengthString Labels { get; } = new VariableLengthString(HeaderItems.Label);
        public VariableLengthDouble PhysicalMinimum { get; } = new VariableLengthDouble(HeaderItems.PhysicalMinimum);
        public VariableLengthDouble PhysicalMaximum { get; } = new VariableLengthDouble(HeaderItems.PhysicalMaximum);
        public VariableLengthInt DigitalMinimum { get; } = new VariableLengthInt(HeaderItems.DigitalMinimum);
        public VariableLengthInt DigitalMaximum { get; } = new VariableLengthInt(HeaderItems.DigitalMaximum);
        public VariableLengthInt NumberOfSamplesInDataRecord { get; } = new VariableLengthInt(HeaderItems.NumberOfSamplesInDataRecord);
    }

    public class EDFSignal
    {
        public string Label { get; set; }
        public short[] Samples { get; set; } = new short[0];
    }

    public class EDFReader : IDisposable
    {
        private readonly Stream stream;
        private EDFHeader header;

        public EDFReader(Stream stream)
        {
            this.stream = stream;
        }

        public EDFHeader ReadHeader()
        {
            if (header != null) return header;
            stream.Position = 0;
            var h = new EDFHeader();
            Ascii(8);                                   // version
            Ascii(80);                                  // patient
            Ascii(80);                                  // recording
            string date = Ascii(8), time = Ascii(8);
            Ascii(8);                                   // header bytes
            Ascii(44);                                  // reserved
            h.NumberOfDataRecords = int.Parse(Ascii(8), CultureInfo.InvariantCulture);
            h.DurationOfDataRecord = double.Parse(Ascii(8), CultureInfo.InvariantCulture);
            int ns = h.NumberOfSignals = int.Parse(Ascii(4), CultureInfo.InvariantCulture);
            if (DateTime.TryParseExact(date + " " + time, "dd.MM.yy HH.mm.ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime start))
                h.StartDateTime = start;

            h.Labels.Value = Strings(ns, 16);
            Strings(ns, 80);                            // transducer type
            Strings(ns, 8);                             // physical dimension
            h.PhysicalMinimum.Value = Array.ConvertAll(Strings(ns, 8), s => double.Parse(s, CultureInfo.InvariantCulture));
            h.PhysicalMaximum.Value = Array.ConvertAll(Strings(ns, 8), s => double.Parse(s, CultureInfo.InvariantCulture));
            h.DigitalMinimum.Value = Array.ConvertAll(Strings(ns, 8), s => int.Parse(s, CultureInfo.InvariantCulture));
            h.DigitalMaximum.Value = Array.ConvertAll(Strings(ns, 8), s => int.Parse(s, CultureInfo.InvariantCulture));
            Strings(ns, 80);                            // prefiltering
            h.NumberOfSamplesInDataRecord.Value = Array.ConvertAll(Strings(ns, 8), s => int.Parse(s, CultureInfo.InvariantCulture));
            Strings(ns, 32);                            // reserved
            return header = h;
        }

        public EDFSignal[] ReadSignals()
        {
            EDFHeader h = ReadHeader();
            int ns = h.NumberOfSignals;
            int[] perRecord = h.NumberOfSamplesInDataRecord.Value;
            int recordBytes = 0;
            for (int s = 0; s < ns; s++) recordBytes += perRecord[s] * 2;

            stream.Position = 256 + ns * 256;
            int records = h.NumberOfDataRecords;
            if (records < 0)                            // -1: unknown, take what the file holds
                records = (int)((stream.Length - stream.Position) / Math.Max(recordBytes, 1));

            var signals = new EDFSignal[ns];
            for (int s = 0; s < ns; s++)
                signals[s] = new EDFSignal { Label = h.Labels.Value[s], Samples = new short[perRecord[s] * records] };

            byte[] record = new byte[recordBytes];
            for (int r = 0; r < records; r++)
            {
                stream.ReadExactly(record);
                int pos = 0;
                for (int s = 0; s < ns; s++)
                {
                    short[] dest = signals[s].Samples;
                    for (int i = 0; i < perRecord[s]; i++, pos += 2)
                        dest[r * perRecord[s] + i] = (short)(record[pos] | (record[pos + 1] << 8));
                }
            }
            return signals;
        }

        private string Ascii(int length)
        {
            byte[] buffer = new byte[length];
            stream.ReadExactly(buffer);
            return Encoding.ASCII.GetString(buffer).Trim();
        }

        private string[] Strings(int count, int length)
        {
            var values = new string[count];
            for (int i = 0; i < count; i++) values[i] = Ascii(length);
            return values;
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
