/*
 * Reads a recording folder into the viewer's signals, with no WPF types. Each single-signal ZMax
 * file (EEG L.edf, dX.edf, ...) becomes a signal named by its file name. The converter's
 * AirMax *.edf becomes one signal a label, named a_ plus the label without underscores, with
 * Accel_X/Y/Z as a_dX/a_dY/a_dZ (T1 gives a_T1, IR_HP gives a_IRHP, SpO2 gives a_SpO2). The
 * recording is a ZMax one when EEG L is there, else an AirMax one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LibEDF_DotNet;

namespace BrimeZo
{
    public class RecordingLoader
    {
        public List<myEDFSignal> signals = new List<myEDFSignal>();
        public DateTime acquisitiondatetime = new DateTime();
        public string deviceType = "AIRMAX";

        public RecordingLoader(string folder)
        {
            // ZMax files come first, so a recording holding both starts at the ZMax start time.
            foreach (string file in Directory.GetFiles(folder, "*.edf").OrderBy(IsAirMax))
            {
                using (EDFReader reader = new EDFReader(File.OpenRead(file)))
                {
                    EDFHeader h = reader.ReadHeader();
                    EDFSignal[] edfSignals = reader.ReadSignals();
                    if (acquisitiondatetime == new DateTime())
                        acquisitiondatetime = h.StartDateTime;

                    for (int i = 0; i < edfSignals.Length; i++)
                    {
                        myEDFSignal s = new myEDFSignal();
                        s.name = IsAirMax(file) ? AirMaxName(edfSignals[i].Label) : Path.GetFileNameWithoutExtension(file);
                        s.Label.Value = edfSignals[i].Label;
                        s.sps = (float)(h.NumberOfSamplesInDataRecord.Value[i] / h.DurationOfDataRecord);
                        s.PhysicalMinimum.Value = new double[] { h.PhysicalMinimum.Value[i] };
                        s.PhysicalMaximum.Value = new double[] { h.PhysicalMaximum.Value[i] };
                        s.DigitalMinimum.Value = new int[] { h.DigitalMinimum.Value[i] };
                        s.DigitalMaximum.Value = new int[] { h.DigitalMaximum.Value[i] };
                        s.Samples = edfSignals[i].Samples;
                        s.CalculateSamples(h.DigitalMinimum.Value[i], h.DigitalMaximum.Value[i], h.PhysicalMinimum.Value[i], h.PhysicalMaximum.Value[i], s.Samples.Length);
                        signals.Add(s);
                    }
                }
            }

            if (signals.Exists(s => s.name == "EEG L"))
                deviceType = "ZMAX";
        }

        public static bool IsAirMax(string file)
        {
            return Path.GetFileName(file).StartsWith("AirMax ");
        }

        public static string AirMaxName(string label)
        {
            return label.StartsWith("Accel_") ? "a_d" + label.Substring(6) : "a_" + label.Replace("_", "");
        }
    }
}
