/*
 * Detects apnea-like spans from two thermistor signals and summarises SpO2 inside each span.
 * SimulateRealTime steps through the thermistor data the way a live stream would arrive. It
 * measures band-limited FFT magnitude in a sliding window, gates it with accelerometer movement,
 * and pairs recorded start and end sample positions into Markers. CalcStats first linearly bridges
 * the thermistor samples over motor-active runs and samples SpO2 and the reference signals at bar
 * timings through BarsToVals. When no markers are given it builds them offline with a similar
 * windowed FFT test. For each marker it then reports SpO2 min and max and a reference-quality
 * score built from FindBestSegment and LongestPositiveStreak.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using HypnoMath;
using LibEDF_DotNet;

namespace BrimeZo
{
    class ApneaCalculator
    {

        /// <summary>
        /// Cutoff value per named signal, keyed in the same "a_" style as the signal names looked
        /// up in SimulateRealTime.
        /// </summary>
        public static readonly Dictionary<string, double> PpgCutoffs = new Dictionary<string, double>
{
    { "a_PPGSHAPE", 0.7 },
    { "a_PPGTIME", 0.8 },
    { "a_PPGMEAN", 0.8 },
    { "a_PPGNEIG", 0.8 },
    { "a_PPGMAG", 0.8 },
};





        /// <summary>
        /// One row of CalcStats output per marker. startPos and endPos are the marker's seconds.
        /// spo2Min and spo2Max start at the sentinels 100000 and -100000 and keep them when no
        /// value qualifies. ppgWarp holds the reference score, between 0 and 1.
        /// </summary>
        public class ApneaCalculatorResult
        {
            public double startPos, endPos;
            public double spo2Min, spo2Max;
            public double ppgWarp;
            public bool noGoodSpo2Values;
        }

        /// <summary>
        /// Returns the length of the longest run of strictly positive values. For {1,1,0,1,1,1} the
        /// runs are 2 and 3, giving 3; an empty array gives 0.
        /// </summary>
        public static int LongestPositiveStreak(double[] arr)
        {
            int maxStreak = 0;
            int currentStreak = 0;

            foreach (var num in arr)
            {
                if (num > 0)
                {
                    currentStreak++;
                    if (currentStreak > maxStreak)
                    {
                        maxStreak = currentStreak;
                    }
                }
                else
                {
                    currentStreak = 0; // reset the counter when a non-positive number is encountered
                }
            }

            return maxStreak;
        }
        /// <summary>
        /// Finds the shortest stretch holding at least ceil(fraction × total) of the entries
        /// exactly equal to 1, using a two-pointer window. The right end grows one element at a
        /// time, and whenever the window holds enough ones the left end moves in until it no longer
        /// does. Returns inclusive start and end indices, or (-1, -1) when there are no ones. On
        /// equal lengths the earliest stretch wins, because only a strictly smaller size replaces
        /// the best.
        /// </summary>
        public static (int start, int end) FindBestSegment(double[] arr, double fraction = 0.8)
        {
            int totalOnes = arr.Count(x => x == 1);
            if (totalOnes == 0)
            {
                return (-1, -1); // no ones found
            }
            // Example: {1,0,1,1,0,1} with fraction 0.5 needs 2 ones. The window first qualifies as
            // 0..2, then shrinks to 2..3, which is returned. With 0.8 it needs ceil(3.2) = 4, so
            // the whole array 0..5 is returned.
            int requiredOnes = (int)Math.Ceiling(fraction * totalOnes);

            int leftStart = 0, leftOnesCount = 0;
            int bestStart = -1, bestEnd = -1, smallestSize = int.MaxValue;

            for (int rightEnd = 0; rightEnd < arr.Length; rightEnd++)
            {
                // Extend the right end of our segment
                if (arr[rightEnd] == 1) leftOnesCount++;

                // Shrink the left end of our segment until we don't have enough ones
                while (leftOnesCount >= requiredOnes)
                {
                    // Size is end minus start, one less than the element count; it only ranks
                    // windows, so the offset does not change the result.
                    int currentSize = rightEnd - leftStart;
                    if (currentSize < smallestSize)
                    {
                        smallestSize = currentSize;
                        bestStart = leftStart;
                        bestEnd = rightEnd;
                    }

                    if (arr[leftStart] == 1) leftOnesCount--;
                    leftStart++;
                }
            }

            return (bestStart, bestEnd);
        }




        /// <summary>
        /// Turns bar times in seconds into sample indices at a fixed 50 per second, truncating, so
        /// 1.234 s becomes index 61, and returns each index with the buffer value there. Times
        /// whose index is below spos are skipped. The first time whose scaled value reaches epos
        /// ends the scan, so later times are not examined. The default epos of -1 means the buffer
        /// length, which keeps every returned index inside the buffer.
        /// </summary>
        public static (List<int>, List<double>) BarsToVals(double[] buffer, List<double> barTimings, int spos = 0, int epos = -1)
        {
            List<int> outlocs = new List<int>();
            List<double> outvals = new List<double>();
            epos = epos == -1 ? buffer.Length : epos;
            double sRate = 50.0;


            for (int i = 0; i < barTimings.Count; i++)
            {
                // Convert time to index
                int index = (int)(barTimings[i] * sRate);


                // Check if the index is in range
                if (index >= spos)
                {
                    if (barTimings[i] * sRate >= epos)
                        return (outlocs, outvals);
                    // Append to output lists
                    outlocs.Add(index);
                    outvals.Add(buffer[index]);
                }
            }

            return (outlocs, outvals);
        }







        /// <summary>
        /// Replays the recording as a live detector would: a counter moves 12 thermistor samples
        /// per pass, movement is checked every pass, and the spectral test runs only every few
        /// passes. Each signal named in the lookups below must be present, since a missing one
        /// leaves null and the following dSamples access throws.
        /// </summary>
        public static List<Marker> SimulateRealTime(List<myEDFSignal> signals, ApneaDetectorSettings ads)
        {

            bool isSuperClean = false;

            var signalX = signals.Find(t => t.name == "a_dX");
            var signalY = signals.Find(t => t.name == "a_dY");
            var signalZ = signals.Find(t => t.name == "a_dZ");
            var dX = HypnoMath.Misc.FloatToDouble(signalX.dSamples);
            var dY = HypnoMath.Misc.FloatToDouble(signalY.dSamples);
            var dZ = HypnoMath.Misc.FloatToDouble(signalZ.dSamples);

            var signalT1 = signals.Find(t => t.name == "a_T1");
            var signalT2 = signals.Find(t => t.name == "a_T2");
            var T1 = HypnoMath.Misc.FloatToDouble(signalT1.dSamples);
            var T2 = HypnoMath.Misc.FloatToDouble(signalT2.dSamples);
            // Both thermistor traces are scaled by 16 before any spectral sum, so ads.Threshold is
            // compared against the scaled magnitudes.
            T1 = HypnoMath.Misc.multiply(T1, 16);
            T2 = HypnoMath.Misc.multiply(T2, 16);


            if (isSuperClean)
            {
                HypnoMath.FilterWeights bpf0to20 = HypnoMath.FilterBuilder.BPF_0_1to20_0();

                T1 = HypnoMath.FilterBuilder.ProcessZeroPhase(bpf0to20, T1);
                T2 = HypnoMath.FilterBuilder.ProcessZeroPhase(bpf0to20, T2);

            }


            var signalSpO2 = signals.Find(t => t.name == "a_SpO2");
            var spo2 = HypnoMath.Misc.FloatToDouble(signalSpO2.dSamples);


            // The a_T1 rate sets every window, step and sample-to-second conversion here,
            // including the final marker times.
            float sps = signalT1.sps;



            // Window and step in samples; the window length is also the FFT length. Example: 25
            // samples/s with WinSeconds 8 and StepSeconds 1 gives 200 and 25.
            int winLength = (int)(ads.WinSeconds * sps);
            int stepLength = (int)(ads.StepSeconds * sps);



            int holeLength = winLength;


            float[] fftx = new float[holeLength];
            for (int i = 0; i < holeLength; i++)
            {
                // Frequency of FFT bin i is i × sps / N; with 25 samples/s and N = 200 the bins
                // are 0.125 Hz apart.
                fftx[i] = (float)((double)i * sps / holeLength);
            }
            bool[] boolRangeAndUnderNyq = new bool[holeLength];
            double fromHz = ads.FromHz;
            if (isSuperClean && fromHz == (double)0.2f)
                fromHz = 0;
            for (int i = 0; i < holeLength; i++)
            {
                // Marks the bins whose frequency lies in [FromHz, ToHz]; only those magnitudes are
                // summed. In the example, FromHz 0.2 and ToHz 1 select bins 2 through 8.
                boolRangeAndUnderNyq[i] = fftx[i] >= fromHz && fftx[i] <= ads.ToHz;
            }

            // The first window end is the window length rounded up to a whole number of steps, so
            // the first window starts at or after sample 0. A 210-sample window with 25-sample
            // steps starts the counter at 225.
            int ctr = (int)(Math.Ceiling(winLength / (double)stepLength) * stepLength);
            int rstart = 0;
            // The counter moves WAIT_TIME samples per pass while rctr gains 0.48 per pass,
            // independent of sps. The spectral test fires once rctr reaches StepSeconds. With
            // StepSeconds 1 the first test falls on the fourth pass and then every third pass,
            // since 0.48 × 3 = 1.44.
            int WAIT_TIME = 12;
            double rctr = 0.00;

            // lastWasApneaStart is the verdict of the current check; lastWasApneaEnd carries the
            // previous verdict and so means an apnea is open. A start is recorded only when none
            // is open, and an end only when one is open and the verdict turns false.
            bool lastWasApneaStart = false;
            bool lastWasApneaEnd = false;

            // ampList keeps at most this many recent band sums, one per spectral test rather than
            // one per second.
            int SIGNAL_DURATION_SEC = 60;



            List<double> starts = new List<double>();
            List<double> ends = new List<double>();
            List<double> ampList = new List<double>();
            int hungryCounter = 0;
            while (ctr < T1.Length)
            {
                rstart = ctr - winLength;
                // Accelerometer positions are the thermistor positions halved, so the motion
                // channels are read as if sampled at half the thermistor rate.
                int accelRstart = rstart / 2;
                int accelCtr = ctr / 2;
                // accel check
                double[] dXseg = HypnoMath.Misc.GetSegment(dX, accelRstart, accelCtr);
                double dXDiff = HypnoMath.Misc.maxOfSegment(dXseg) - HypnoMath.Misc.minOfSegment(dXseg);
                double[] dYseg = HypnoMath.Misc.GetSegment(dY, accelRstart, accelCtr);
                double dYDiff = HypnoMath.Misc.maxOfSegment(dYseg) - HypnoMath.Misc.minOfSegment(dYseg);
                double[] dZseg = HypnoMath.Misc.GetSegment(dZ, accelRstart, accelCtr);
                double dZDiff = HypnoMath.Misc.maxOfSegment(dZseg) - HypnoMath.Misc.minOfSegment(dZseg);
                // The motion score is the sum of the peak-to-peak ranges of the three axes over
                // the same span.
                double accelSum = Math.Abs(dXDiff) + Math.Abs(dYDiff) + Math.Abs(dZDiff);
                bool isMoving = false;

                // Movement cancels any pending start and closes an open apnea at the current
                // counter, so it can end a span even between spectral tests.
                if (accelSum > ads.AccelThreshold)
                {
                    isMoving = true;
                    lastWasApneaStart = false;

                    if (lastWasApneaEnd && !lastWasApneaStart)
                        ends.Add(ctr);

                    lastWasApneaEnd = false;
                }

                if (rctr >= ads.StepSeconds)
                {
                    rctr = 0;
                    double[] T1seg = HypnoMath.Misc.GetSegment(T1, rstart, ctr - 1);
                    double[] T2seg = HypnoMath.Misc.GetSegment(T2, rstart, ctr - 1);

                    double[] T1abs = HypnoMath.FFT.Abs(HypnoMath.FFT.real_fft(T1seg, holeLength), holeLength);
                    double[] T2abs = HypnoMath.FFT.Abs(HypnoMath.FFT.real_fft(T2seg, holeLength), holeLength);

                    double sumT1 = 0;
                    double sumT2 = 0;
                    for (int i = 0; i < holeLength; i++)
                    {
                        if ((boolRangeAndUnderNyq[i]))
                        {
                            sumT1 += T1abs[i];
                            sumT2 += T2abs[i];
                        }
                    }

                    // Band sums come from both traces' magnitude spectra. The larger is kept, so a
                    // check counts as low only when both traces are quiet in the band.
                    double apneaProcCheck = Math.Max(sumT1, sumT2);



                    ampList.Add(apneaProcCheck);
                    if (ampList.Count > SIGNAL_DURATION_SEC)
                    {
                        ampList.RemoveAt(0);
                    }



                    // A low sum is only a candidate. It is dropped when moving, when the run of
                    // trailing low sums is shorter than MinLen checks, or when DipBy asks for a
                    // drop the run does not show.
                    if (apneaProcCheck > ads.Threshold)
                    {
                        lastWasApneaStart = false;
                    }
                    else
                    {
                        lastWasApneaStart = true;
                        if (isMoving)
                            lastWasApneaStart = false;
                        // count the number of consecutive values under thresh, backwards from the most recent
                        hungryCounter = 0;
                        // Counts trailing entries below Threshold, newest first; the current entry
                        // is included, so a first low check gives 1.
                        for (int i = ampList.Count - 1; i >= 0; i--)
                        {
                            if (ampList[i] >= ads.Threshold)
                                break;
                            hungryCounter++;
                        }

                        if (hungryCounter < ads.MinLen)
                        {
                            // never mind
                            lastWasApneaStart = false;
                        }
                        else if (ads.DipBy > 0)
                        {
                            // if the average of the recent values is greater than X% of the prior values, it is not a good apnea.
                            int additionalAnalysis = (int)Math.Ceiling(ads.WinSeconds / ads.StepSeconds);
                            // get the indecies
                            int oldestIndex = ampList.Count - hungryCounter - additionalAnalysis + 1;
                            // The recent run is compared with an equally long older stretch, at
                            // least 5 entries, that ends before the entries whose windows overlap
                            // the run. Example: 30 entries, a run of 6, WinSeconds 10 and
                            // StepSeconds 1 skip 10 entries and give oldestIndex 15 and priorIndex
                            // 9. So ampList[24..29] is averaged against ampList[9..14].
                            int priorIndex = oldestIndex - hungryCounter;
                            if (oldestIndex - priorIndex < 5)
                                priorIndex = oldestIndex - 5;

                            // Near the start of the list the older stretch is cut at index 0; if
                            // oldestIndex is itself 0 or below, the older average is 0.
                            if (priorIndex < 0) priorIndex = 0;

                            double avgRecent = 0;
                            double avgOlder = 0;

                            for (int i = ampList.Count - hungryCounter; i < ampList.Count; i++)
                            {
                                avgRecent += ampList[i];
                            }
                            for (int i = priorIndex; i < oldestIndex; i++)
                            {
                                avgOlder += ampList[i];
                            }

                            avgRecent /= hungryCounter;
                            avgOlder /= Math.Max(1, oldestIndex - priorIndex);


                            // Keeps the start only when the recent mean is below (1 − DipBy) times
                            // the older mean. With DipBy 0.3 the run must average under 70% of the
                            // older stretch.
                            if (avgRecent >= ((1f - ads.DipBy) * avgOlder))
                            {
                                lastWasApneaStart = false;
                            }

                        }
                    }





                    if ((!lastWasApneaEnd))
                    {
                        if (lastWasApneaStart)
                        {
                            starts.Add(ctr);
                        }
                    }

                    if (lastWasApneaEnd && !lastWasApneaStart)
                        ends.Add(ctr);

                    // The verdict becomes the open flag for the next check, so an apnea stays open
                    // across consecutive qualifying checks without adding new starts.
                    lastWasApneaEnd = lastWasApneaStart;
                }





                ctr += WAIT_TIME;
                rctr += 0.48;
            }





            double tr_value = 0;

            List<Marker> outputMarkers = new List<Marker>();
            // Starts and ends are paired by position. A trailing start with no end is dropped, and
            // pairs whose end is not after their start make no marker. Example: start 2500 and end
            // 2800 at 25 samples/s give 100 s to 112 s, labelled 12.00s.
            for (int i = 0; i < Math.Min(starts.Count, ends.Count); i++)
            {
                double ende = ends[i] / sps;
                double rstt = starts[i] / sps;
                if (ende > rstt)
                {
                    tr_value = ende - rstt;

                    Marker m = new Marker();



                    m.sec_x1 = rstt;
                    m.sec_x2 = ende;
                    m.label = string.Format("{0:F2}s", tr_value);
                    m.color = Color.FromRgb(155, 222, 155);

                    outputMarkers.Add(m);


                }
            }


            return outputMarkers;
        }


        /// <summary>
        /// Produces one ApneaCalculatorResult per marker. When markers is null it first builds them
        /// from t1 and t2; otherwise the given spans are used as they are. When motorSamples is
        /// given, t1 and t2 are edited in place, so the caller's arrays change.
        /// </summary>
        public static List<ApneaCalculatorResult> CalcStats(double[] x, double[] y, double[] z, float accel_sps, double[] t1, double[] t2, float thermistor_sps, float[] motorSamples, double[] spo2, float spo2_sps, List<float[]> refSignalBuffers, List<double> ReferenceThresholds, List<double> barTimings, ApneaDetectorSettings ads, List<Marker> markers)
        {

            List<ApneaCalculatorResult> output = new List<ApneaCalculatorResult>();


            // Each run of positive motor samples is mapped onto thermistor positions by the length
            // ratio, widened by 1 sample before and 5 after, and clamped. Both traces are then
            // replaced by a straight line between the values at its ends. Example: 1000 thermistor
            // and 100 motor samples give ratio 10; a run over motor samples 20 to 24 ends at 25
            // and covers thermistor samples 199 to 255.
            if (motorSamples != null)
            {
                double motorRatio = (double)t1.Length / (double)motorSamples.Length;



                for (int i = 0; i < motorSamples.Length;)
                {

                    if (motorSamples[i] > 0)
                    {
                        int startMP = i;
                        // Move through consecutive positive values
                        while (i < motorSamples.Length && motorSamples[i] > 0) { i++; }
                        int endMP = i;

                        int startReal = Math.Max(0, (int)Math.Round(startMP * motorRatio) - 1);
                        int endReal = Math.Min(t1.Length - 1, (int)Math.Round(endMP * motorRatio) + 5);

                        // Apply linear interpolation
                        if (endReal > startReal)
                        {
                            // The endpoint values stay put while the loop runs: position startReal
                            // gets ratio 0, and endReal only changes on the last pass, at ratio 1.
                            for (int j = startReal; j <= endReal; j++)
                            {
                                double ratio = (double)(j - startReal) / (endReal - startReal);
                                t1[j] = t1[startReal] + (t1[endReal] - t1[startReal]) * ratio;
                                t2[j] = t2[startReal] + (t2[endReal] - t2[startReal]) * ratio;
                            }
                        }
                    }
                    else
                    {
                        i++;
                    }
                }
            }

            // SpO2 is sampled only at bar timings; allSpo2Locs are indices at BarsToVals' 50 per
            // second, and every later window test compares against them.
            var (allSpo2Locs, allSpo2Vals) = ApneaCalculator.BarsToVals(spo2, barTimings);

            // also add the reference signals
            List<List<double>> allRefVals = new List<List<double>>();


            // allRefVals[pc][k] is the value of reference buffer pc at the k-th SpO2 location, so
            // it lines up with allSpo2Locs and allSpo2Vals by k.
            for (int pc = 0; pc < refSignalBuffers.Count; pc++)
            {
                var buff = refSignalBuffers[pc];
                List<double> rv = new List<double>();
                foreach (var loc in allSpo2Locs)
                {
                    rv.Add(buff[loc]);
                }
                allRefVals.Add(rv);
            }

            if (markers == null)
            {

                // if no markers provided, calc real-time
                markers = new List<Marker>();

                float sps = thermistor_sps;



                int winLength = (int)(ads.WinSeconds * sps);
                int stepLength = (int)(ads.StepSeconds * sps);


                int holeLength = winLength;




                float[] fftx = new float[holeLength];
                for (int i = 0; i < holeLength; i++)
                {
                    fftx[i] = (float)((double)i * sps / holeLength);
                }
                bool[] boolRangeAndUnderNyq = new bool[holeLength];
                for (int i = 0; i < holeLength; i++)
                {
                    boolRangeAndUnderNyq[i] = fftx[i] >= ads.FromHz && fftx[i] <= ads.ToHz;
                }

                // Number of whole steps the window can take over the shorter trace; e.g. 1000
                // samples, window 200 and step 25 give 33 intervals.
                int numIntervals = (int)Math.Floor((Math.Min(t1.Length, t2.Length) - winLength) / (double)stepLength) + 1;

                double[] amplitudes = new double[numIntervals];
                for (int i = 0; i < numIntervals; i++)
                {
                    // Interval i covers the winLength samples ending at i × stepLength, which is
                    // why segment indices map to seconds as i × step / sps minus the window.
                    // Windows starting at or before winLength are not analysed and get 1000000, so
                    // they never count as low for any Threshold up to that value. With step 25 and
                    // window 200, intervals 0 to 16 are skipped this way.
                    int winStart = i * (stepLength) - winLength;
                    if (winStart < 0) winStart = 0;
                    if (winStart > winLength)
                    {
                        // in range
                        double[] T1seg = new double[winLength];
                        double[] T2seg = new double[winLength];
                        for (int j = 0; j < winLength; j++)
                        {
                            T1seg[j] = t1[winStart + j];
                            T2seg[j] = t2[winStart + j];
                        }

                        double[] T1abs = HypnoMath.FFT.Abs(HypnoMath.FFT.real_fft(T1seg, holeLength), holeLength);
                        double[] T2abs = HypnoMath.FFT.Abs(HypnoMath.FFT.real_fft(T2seg, holeLength), holeLength);

                        double sumT1 = 0;
                        double sumT2 = 0;
                        for (int j = 0; j < holeLength; j++)
                        {
                            if ((boolRangeAndUnderNyq[j]))
                            {
                                sumT1 += T1abs[j];
                                sumT2 += T2abs[j];
                            }
                        }

                        amplitudes[i] = Math.Max(sumT1, sumT2);
                    }
                    else
                    {
                        amplitudes[i] = 1000000;
                    }
                }

                double thresh = ads.Threshold;
                int len = ads.MinLen;

                List<(int, int)> segments = new List<(int, int)>();
                int consecutiveCount = 0;
                int? start = null;
                bool inSegment = false;

                // Scans for runs of low amplitudes. Once a run reaches MinLen it opens a segment
                // from the run's first index, and each further low interval extends that segment's
                // end; a high interval resets the run. Example: MinLen 3 and low values at 5 to 9
                // give (5,7), then (5,8), then (5,9).
                for (int i = 0; i < numIntervals; i++)
                {
                    if (amplitudes[i] < thresh)
                    {
                        consecutiveCount++;
                        if (start == null)  // Only assign start the first time
                            start = i;
                        if (consecutiveCount >= len)
                        {
                            // This dip test is like SimulateRealTime's, but the older stretch is
                            // at least 10 intervals and ends right at the run's first index. A run
                            // whose older stretch would start before 0, or that does not dip
                            // enough, is skipped for this interval only. The count keeps growing,
                            // so a later interval can still qualify.
                            if (ads.DipBy > 0)
                            {
                                // if the average of the recent values is greater than X% of the prior values, it is not a good apnea.
                                int oldestIndex = i - consecutiveCount + 1;
                                int priorIndex = oldestIndex - consecutiveCount;
                                if (oldestIndex - priorIndex < 10)
                                    priorIndex = oldestIndex - 10;

                                if (priorIndex < 0) continue;

                                double avgRecent = 0;
                                double avgOlder = 0;

                                for (int j = oldestIndex; j <= i; j++)
                                {
                                    avgRecent += amplitudes[j];
                                }
                                for (int j = priorIndex; j < oldestIndex; j++)
                                {
                                    avgOlder += amplitudes[j];
                                }

                                avgRecent /= consecutiveCount;
                                avgOlder /= (oldestIndex - priorIndex);

                                if (avgRecent >= ((1f - ads.DipBy) * avgOlder))
                                {
                                    continue;
                                }
                            }

                            if (!inSegment)
                            {
                                inSegment = true;
                                segments.Add((start.Value, i));
                            }
                            else
                            {
                                var lastSegment = segments[segments.Count - 1];
                                segments[segments.Count - 1] = (lastSegment.Item1, i);
                            }
                        }
                    }
                    else
                    {
                        consecutiveCount = 0;
                        start = null;
                        inSegment = false;
                    }
                }


                // Join adjacent segments in seconds.
                List<(int, int)> joinedSegments = new List<(int, int)>();
                // Merges a segment into the previous joined one when it starts, in seconds, no
                // more than one window length after that one ends. Example: 25 samples/s, step 25
                // and window 200 (8 s) put a previous end index 40 at 40 s and a next start index
                // 52 at 52 − 8 = 44 s. Since 44 ≤ 48, the two merge.
                foreach (var segment in segments)
                {
                    double startPos = segment.Item1 * stepLength / sps - (double)winLength / sps;
                    if (joinedSegments.Count == 0)
                    {
                        joinedSegments.Add(segment);
                        continue;
                    }
                    var lastSegment = joinedSegments[joinedSegments.Count - 1];
                    double lastEndPos = lastSegment.Item2 * stepLength / sps;

                    if (startPos <= lastEndPos + (double)winLength / sps)
                    {
                        joinedSegments[joinedSegments.Count - 1] = (Math.Min(lastSegment.Item1, segment.Item1), Math.Max(lastSegment.Item2, segment.Item2));
                    }
                    else
                    {
                        joinedSegments.Add(segment);
                    }
                }

                segments = joinedSegments;

                for (int i = 0; i < segments.Count; i++)
                {
                    var segment = segments[i];
                    double startPos = segment.Item1 * stepLength / sps - (double)winLength / sps;
                    double endPos = segment.Item2 * stepLength / sps;

                    // Keeps spans longer than 1 s; these markers carry no label or color.
                    if (endPos > startPos + 1)
                    {
                        Marker m = new Marker();
                        m.sec_x1 = startPos;
                        m.sec_x2 = endPos;
                        markers.Add(m);
                    }


                }
            }


            for (int i = 0; i < markers.Count; i++)
            {
                // get the spo2 within this region
                Marker m = markers[i];

                double x1 = m.sec_x1;
                double x2 = m.sec_x2;


                double spo2spos = x1 * spo2_sps;
                double spo2epos = x2 * spo2_sps;



                // The search window runs 25 s past the marker end, but is cut back to the next
                // marker's start when that comes sooner, never ending before x2. Example: x2 112
                // s, next marker at 130 s and spo2_sps 50 turn the extended end of 137 s into 130
                // s, position 6500.
                double ext = 25;
                double spo2epos_ext = x2 + ext;
                if (i < markers.Count - 1)
                {
                    Marker nextMarker = markers[i + 1];
                    double nextMarkerStart = nextMarker.sec_x1;
                    if (nextMarkerStart < spo2epos_ext)
                    {
                        spo2epos_ext = Math.Max(x2, nextMarkerStart);
                    }
                }

                spo2epos_ext *= spo2_sps;
                spo2spos = Math.Max(0, spo2spos);
                spo2epos = Math.Min(spo2epos, spo2.Length - 1);
                spo2epos_ext = Math.Min(spo2epos_ext, spo2.Length - 1);

                double spo2Min = 100000;
                double spo2Max = -100000;
                bool noGoodSpo2Values = true;

                // Keeps the positions k of bar samples lying strictly between the marker start and
                // the extended end; val_inds and spo2_vals are taken at the same k, so all three
                // lists stay aligned.
                var v = allSpo2Locs.Select((loc, k) => k).Where((k => allSpo2Locs[k] > spo2spos && allSpo2Locs[k] < spo2epos_ext)).ToList();

                var val_inds = v.Select((k) => allSpo2Locs[k]).ToList();
                var spo2_vals = v.Select((k) => allSpo2Vals[k]).ToList();


                double refTotal = 0;
                // okay, let's check the reference signals
                if (refSignalBuffers.Count > 0)
                {
                    // The maximum uses only samples before WinSeconds past the marker end, and
                    // val_inds_temp is the first position at or past that point. The minimum uses
                    // every good sample in the extended window.
                    double spo2end = spo2epos + ads.WinSeconds * spo2_sps;
                    int val_inds_temp = val_inds.Count;
                    for (int pp = 0; pp < val_inds.Count; pp++)
                    {
                        if (val_inds[pp] >= spo2end)
                        {
                            val_inds_temp = pp;
                            break;
                        }
                    }


                    // badVals[j] becomes 1 when any reference signal at sample j falls below its
                    // own threshold in ReferenceThresholds, which needs an entry for every
                    // reference buffer.
                    double[] badVals = new double[spo2_vals.Count];

                    for (int refSigNum = 0; refSigNum < refSignalBuffers.Count; refSigNum++)
                    {
                        var refVals_temp = v.Select((k) => allRefVals[refSigNum][k]).ToList();

                        for (int refValLoc = 0; refValLoc < val_inds.Count; refValLoc++)
                        {
                            if (refVals_temp[refValLoc] < ReferenceThresholds[refSigNum])
                            {
                                badVals[refValLoc] = 1;
                            }
                        }
                    }

                    for (int j = 0; j < spo2_vals.Count; j++)
                    {
                        if (badVals[j] == 0)
                        {
                            if (j < val_inds_temp)
                                if (spo2_vals[j] > spo2Max)
                                    spo2Max = spo2_vals[j];
                            if (spo2_vals[j] < spo2Min)
                                spo2Min = spo2_vals[j];

                            noGoodSpo2Values = false;
                        }
                    }



                    // FindBestSegment only tells whether any sample was bad; with none, including
                    // an empty window, the score is 1. Otherwise the longest bad run r is capped
                    // at 8, runs under 3 count as 0, and the score is 1 − r/8. A run of 2 gives 1,
                    // a run of 4 gives 0.5, and a run of 10 gives 0.
                    var (segStart, segEnd) = FindBestSegment(badVals, 0.8);

                    if (segStart == -1 && segEnd == -1)
                    {
                        refTotal = 1;
                    }
                    else
                    {
                        refTotal = LongestPositiveStreak(badVals);
                        if (refTotal > 8) refTotal = 8;
                        if (refTotal < 3) refTotal = 0;
                        refTotal = 1 - refTotal / 8;
                    }
                }
                else if (spo2_vals.Count > 0)
                {
                    spo2Min = spo2_vals.Min();
                    spo2Max = spo2_vals.Max();
                    noGoodSpo2Values = false;
                }

                ApneaCalculatorResult res = new ApneaCalculatorResult();
                res.startPos = x1;
                res.endPos = x2;
                res.spo2Max = spo2Max;
                res.spo2Min = spo2Min;
                res.ppgWarp = refTotal;
                res.noGoodSpo2Values = noGoodSpo2Values;

                output.Add(res);
            }

            return output;


        }






    }





}
