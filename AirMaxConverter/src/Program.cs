/*
 * Turns paired red and infrared PPG sample arrays, taken at a fixed 50 Hz, into beat locations,
 * per-beat and per-sample heart rate, HRV and SpO2 estimates, and five per-sample confidence
 * traces. Process max-filters, smooths and zero-phase high-pass filters both channels. It then
 * scores each sample by how well a stored beat template, stretched by three factors, correlates
 * with the signal around it. Peaks of that score define an envelope that is subtracted from the
 * filtered channels. Scoring and peak search then run again on the detrended channels, and the
 * second peak sets drive the confidence windows and the BPM, HRV and SpO2 builders. The helpers
 * keep no state of their own beyond the static constants, stretch factors and template.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

/// <summary>
/// Signal processing for red/IR PPG recordings.
/// All arrays are 0-indexed.
/// </summary>
public static class PpgProcessor
{
    // ── Constants ──
    private const double Fs = 50; // Sampling frequency Hz
    private const double HpfCutoff = 0.5;
    /// <summary>
    /// Width of the running maximum; MaxFilt uses (w-1)/2 samples on each side, so 3 gives a window
    /// of each sample and its two neighbours.
    /// </summary>
    private const int MaxFiltWidth = 3;
    /// <summary>
    /// Smooth uses w/2 samples on each side, so 4 gives a 5-sample moving average away from the
    /// edges.
    /// </summary>
    private const int SmoothWidth = 4;
    /// <summary>
    /// Minimum spacing, in samples, that FindPeaks keeps between accepted peaks. At Fs = 50 it is
    /// 0.5 s, or 120 beats per minute, though the clean-up pass may insert peaks closer than this.
    /// </summary>
    private const int MinPeakDistance = 25;
    /// <summary>
    /// Number of inter-beat intervals per RMSSD value in BuildHrv; it yields HrvWindow − 1 = 4
    /// successive differences.
    /// </summary>
    private const int HrvWindow = 5;

    // ── Helpers ──

    private static double[] GetSegment(double[] buffer, int startPos, int endPos)
    {
        // Copies buffer[startPos..endPos); the caller must keep startPos ≤ endPos ≤ buffer.Length,
        // and equal bounds give an empty array.
        double[] ret = new double[endPos - startPos];
        for (int i = 0; i < ret.Length; i++)
        {
            ret[i] = buffer[i + startPos];
        }
        return ret;
    }

    private static double MeanOfSegment(double[] buffer, int startPos, int endPos)
    {
        double sum = 0;
        for (int i = startPos; i < endPos; i++)
            sum += buffer[i];
        // An empty range divides 0 by 0 and returns NaN.
        return sum / (endPos - startPos);
    }

    /// <summary>
    /// Peak-to-peak range over [startPos, endPos); the default endPos of −1 stands for the whole
    /// buffer. An empty range leaves both sentinels untouched, so the result is double.MinValue −
    /// double.MaxValue, which overflows to negative infinity.
    /// </summary>
    private static double SwayOfSegment(double[] buffer, int startPos = 0, int endPos = -1)
    {
        if (endPos == -1)
            endPos = buffer.Length;
        double minVal = double.MaxValue, maxVal = double.MinValue;
        for (int i = startPos; i < endPos; i++)
        {
            minVal = buffer[i] < minVal ? buffer[i] : minVal;
            maxVal = buffer[i] > maxVal ? buffer[i] : maxVal;
        }
        return (maxVal - minVal);
    }

    // ── Main processing ──

    public static Result Process(
        double[] r,
        double[] ir,
        List<double> apneaStarts,
        List<double> apneaEnds)
    {
        // Both channels must be non-null and of equal length because every later stage indexes
        // them sample by sample with a shared n.
        if (r == null) throw new ArgumentNullException(nameof(r));
        if (ir == null) throw new ArgumentNullException(nameof(ir));
        if (r.Length != ir.Length)
            throw new ArgumentException("R and IR must be the same length.");

        int n = r.Length;

        // 2. Max filter
        double[] rFilt = MaxFilt(r, MaxFiltWidth);
        double[] irFilt = MaxFilt(ir, MaxFiltWidth);

        // 3. Smooth
        rFilt = Smooth(rFilt, SmoothWidth);
        irFilt = Smooth(irFilt, SmoothWidth);

        // 4. HPF
        double[] rSig = Hpf0550(rFilt);
        // The high-pass runs through FiltFilt, which pads 15 samples by reflection, so each
        // channel needs at least 16 samples.
        double[] irSig = Hpf0550(irFilt);

        // Each score is the best squared, positive-only normalized correlation over the three
        // template stretches. It therefore lies in [0, 1] and is high where a beat-shaped waveform
        // is centred on that sample.
        double[] normRed = MultiScaleNcc(rSig, KBase, Scales, n);
        double[] normIr = MultiScaleNcc(irSig, KBase, Scales, n);

        // The first pass adds the two channel scores, giving a range of [0, 2].
        double[] normSignal = new double[n];
        for (int i = 0; i < n; i++)
            normSignal[i] = normRed[i] + normIr[i];

        double peakThreshold = 0.05;
        double peakThreshold_Clean = 0.05;


        // The loose 0.05 threshold admits weak matches, while the strict 0.7 run keeps only strong
        // ones; the loose set is what the detrending below is built from.
        int[] peakLocations_orig = FindPeaks_withCleanUp(normSignal, MinPeakDistance, peakThreshold);
        int[] peakLocations_strict = FindPeaks_withCleanUp(normSignal, MinPeakDistance, 0.7);

        // Peaks found only at the loose threshold; the BPM and HRV builders receive this list as
        // well.
        int[] badLocs_0 = SetDiff(peakLocations_orig, peakLocations_strict);
        int[] peakLocations = peakLocations_strict;

        // Drift removal works on the max-filtered, smoothed signals rather than the high-passed
        // ones. A line through the filtered value at each loose peak is subtracted, so every loose
        // peak sample becomes zero and the beats hang below it.
        double[] irNoDrift = SubtractPeakEnvelope(irFilt, peakLocations_orig);
        double[] redNoDrift = SubtractPeakEnvelope(rFilt, peakLocations_orig);


        // From here the detrended channels replace the high-passed ones for the second scoring
        // pass and the confidence windows.
        irSig = irNoDrift;
        rSig = redNoDrift;

        normRed = MultiScaleNcc(rSig, KBase, Scales, n);
        normIr = MultiScaleNcc(irSig, KBase, Scales, n);

        normSignal = new double[n];
        // The second pass takes the smaller channel score, so a sample scores high only when red
        // and IR both match the template; the range is [0, 1].
        for (int i = 0; i < n; i++)
            normSignal[i] = Math.Min(normRed[i], normIr[i]);

        // Both peak sets are recomputed on the combined second-pass score, now with a strict
        // threshold of 0.6. The loose set from this pass is the one returned as PeakLocs and used
        // for SpO2.
        peakLocations_orig = FindPeaks_withCleanUp(normSignal, MinPeakDistance, peakThreshold_Clean);
        peakLocations_strict = FindPeaks_withCleanUp(normSignal, MinPeakDistance, 0.6);
        badLocs_0 = SetDiff(peakLocations_orig, peakLocations_strict);
        peakLocations = peakLocations_strict;

        // Confidence arrays start at zero, so samples outside any filled beat window, including
        // those around the first two and last two peaks, keep zero confidence.
        int secondLen = normSignal.Length;
        double[] confShape = new double[secondLen];
        double[] confTime = new double[secondLen];
        double[] confMean = new double[secondLen];
        double[] confNeighbors = new double[secondLen];
        double[] confMag = new double[secondLen];
        double previousMeanShifting = 0;
        // Each step needs two loose peaks on both sides, so at least five peaks are needed before
        // any window is filled.
        for (int i = 2; i < peakLocations_orig.Length - 2; i++)
        {
            // Each beat window runs from the midpoint with the previous peak to the midpoint with
            // the next. The pre and post windows are the neighbouring beats, and they abut window
            // A since locPreB equals locA and locPostA equals locB.
            int locA = (peakLocations_orig[i - 1] + peakLocations_orig[i]) / 2;
            int locB = (peakLocations_orig[i] + peakLocations_orig[i + 1]) / 2;
            int locPreA = (peakLocations_orig[i - 2] + peakLocations_orig[i - 1]) / 2;
            int locPreB = (peakLocations_orig[i - 1] + peakLocations_orig[i]) / 2;
            int locPostA = (peakLocations_orig[i] + peakLocations_orig[i + 1]) / 2;
            int locPostB = (peakLocations_orig[i + 1] + peakLocations_orig[i + 2]) / 2;
            double[] rSegment_A = GetSegment(rSig, locA, locB);
            double[] irSegment_A = GetSegment(irSig, locA, locB);
            double[] rSegment_preA = GetSegment(rSig, locPreA, locPreB);
            double[] irSegment_preA = GetSegment(irSig, locPreA, locPreB);
            double[] rSegment_postA = GetSegment(rSig, locPostA, locPostB);
            double[] irSegment_postA = GetSegment(irSig, locPostA, locPostB);
            // SqrCorr1D returns a mean squared sample difference, so larger values mean the
            // neighbouring beat differs more from beat A. The lengths can differ, and only the
            // shared prefix is compared.
            double r_preCorrelationCoeff = SqrCorr1D(rSegment_preA, rSegment_A);
            double ir_preCorrelationCoeff = SqrCorr1D(irSegment_preA, irSegment_A);
            double r_postCorrelationCoeff = SqrCorr1D(rSegment_postA, rSegment_A);
            double ir_postCorrelationCoeff = SqrCorr1D(irSegment_postA, irSegment_A);
            double preCorrMax = Math.Max(r_preCorrelationCoeff, ir_preCorrelationCoeff);
            double postCorrMax = Math.Max(r_postCorrelationCoeff, ir_postCorrelationCoeff);
            // The largest difference over both neighbours and both channels, that is, the worst
            // case.
            double corrMax = Math.Max(preCorrMax, postCorrMax);
            double rSway = SwayOfSegment(rSegment_A);
            double irSway = SwayOfSegment(irSegment_A);
            double rPreSway = SwayOfSegment(rSegment_preA);
            double irPreSway = SwayOfSegment(irSegment_preA);
            double rPostSway = SwayOfSegment(rSegment_postA);
            double irPostSway = SwayOfSegment(irSegment_postA);
            // Relative change of peak-to-peak amplitude against each neighbour, |a−b|/(a+b); for
            // sways 2 and 3 it is 1/5 = 0.2. Two flat windows make it 0/0, NaN.
            double rSwayDist = Math.Max(Math.Abs(rSway - rPreSway) / (rSway + rPreSway), Math.Abs(rSway - rPostSway) / (rSway + rPostSway));
            double irSwayDist = Math.Max(Math.Abs(irSway - irPreSway) / (irSway + irPreSway), Math.Abs(irSway - irPostSway) / (irSway + irPostSway));
            double swayDist = Math.Max(rSwayDist, irSwayDist);  // 越小越好

            // rMax and irMax are the best template scores of each channel inside the window; the
            // indices found below come from the detrended signals instead.
            double rMax = Double.MinValue, irMax = Double.MinValue;
            double rSigMax = Double.MinValue, irSigMax = Double.MinValue;
            double rMin = Double.MaxValue, irMin = Double.MaxValue;
            int rMaxInd = -1, irMaxInd = -1;
            int rMinInd = -1, irMinInd = -1;
            for (int ii = locA; ii < locB; ii++)
            {
                if (normRed[ii] > rMax)
                {
                    rMax = normRed[ii];
                }
                if (normIr[ii] > irMax)
                {
                    irMax = normIr[ii];
                }
            }
            // Positions of the highest and lowest detrended sample in each channel, used to check
            // whether red and IR peak and trough at the same time.
            for (int ii = locA; ii < locB; ii++)
            {
                if (rSig[ii] > rSigMax)
                {
                    rSigMax = rSig[ii];
                    rMaxInd = ii;
                }
                if (irSig[ii] > irSigMax)
                {
                    irSigMax = irSig[ii];
                    irMaxInd = ii;
                }
                if (rSig[ii] < rMin)
                {
                    rMin = rSig[ii];
                    rMinInd = ii;
                }
                if (irSig[ii] < irMin)
                {
                    irMin = irSig[ii];
                    irMinInd = ii;
                }
            }
            double rMean = MeanOfSegment(rSig, locA, locB);
            double irMean = MeanOfSegment(irSig, locA, locB);

            // Shape confidence is the weaker channel's best template match inside the window.
            double rReliability = Math.Min(rMax, irMax);
            // Timing offset between channels, scaled so that 25 samples (0.5 s at Fs) counts as 1.
            // Maxima 5 samples apart and minima 2 apart give 0.2 and a confTime of 0.8. Offsets
            // beyond 25 samples push confTime below zero.
            double timeShifting = Math.Max(Math.Abs(rMaxInd - irMaxInd) / 25.0, Math.Abs(rMinInd - irMinInd) / 25.0);

            // The baseline level per window is the larger absolute channel mean scaled by 1/1000.
            // Confidence compares it with the previous window's value, and the first window
            // compares against zero.
            double meanShifting = Math.Max(Math.Abs(rMean), Math.Abs(irMean)) / 1000;
            double meanShifting_diff = Math.Abs(meanShifting - previousMeanShifting);
            previousMeanShifting = meanShifting;
            // Writes [locA, locB). Consecutive iterations cover adjacent windows of ascending
            // peaks, so each sample is written at most once.
            for (int h = locA; h < locB; h++)
            {
                confShape[h] = rReliability;
                confTime[h] = 1 - timeShifting;
                confMean[h] = 1 - meanShifting_diff;
                // The neighbour difference is divided by the window length times 10000; for a
                // corrMax of 5000 over 50 samples that is 5000 / 500000 = 0.01, giving 0.99.
                confNeighbors[h] = 1 - (corrMax / ((locB - locA) * 10000));
                confMag[h] = 1 - swayDist;
            }
        }

        // If no valid peaks, return empty result
        if (peakLocations.Length < 2)
        {
            // With fewer than two strict peaks there is no interval, so the rate outputs are all
            // NaN and the raw arrays are empty. SecondsRaw stays null, and the no-drift fields
            // hold copies of the unprocessed inputs.
            return new Result
            {
                BpmFull = Fill(n, double.NaN),
                HrvFull = Fill(n, double.NaN),
                Spo2Full = Fill(n, double.NaN),
                PeakLocs = new int[0],
                ppgXCorr = normSignal,
                ConfidenceShape = confShape,
                ConfidenceTime = confTime,
                ConfidenceMean = confMean,
                ConfidenceNeighbors = confNeighbors,
                ConfidenceMag = confMag,
                BpmRaw = new double[0],
                HrvRaw = new double[0],
                Spo2Raw = new double[0],
                IrNoDrift = (double[])ir.Clone(),
                RedNoDrift = (double[])r.Clone()
            };
        }

        // 11. BPM
        BuildBpm(peakLocations, badLocs_0, n, out double[] bpm, out double[] bpmRaw);

        // 12. HRV
        BuildHrv(peakLocations, badLocs_0, n, out double[] hrvAbs, out double[] hrvRaw);

        // 13. Seconds
        double[] seconds = BuildSeconds(peakLocations);

        // 14. SpO2
        BuildSpo2(peakLocations_orig, null, redNoDrift, irNoDrift, rFilt, irFilt, n,
                  out double[] spo2Full, out double[] spo2Raw);

        // Rates and HRV come from the strict peak set, while PeakLocs and SpO2 use the loose set,
        // so PeakLocs can hold more entries than BpmRaw has plus one.
        return new Result
        {
            BpmFull = bpm,
            HrvFull = hrvAbs,
            Spo2Full = spo2Full,
            PeakLocs = peakLocations_orig,
            ppgXCorr = normSignal,
            ConfidenceShape = confShape,
            ConfidenceTime = confTime,
            ConfidenceMean = confMean,
            ConfidenceNeighbors = confNeighbors,
            ConfidenceMag = confMag,
            BpmRaw = bpmRaw,
            HrvRaw = hrvRaw,
            Spo2Raw = spo2Raw,
            SecondsRaw = seconds,
            IrNoDrift = irNoDrift,
            RedNoDrift = redNoDrift
        };
    }

    /// <summary>
    /// Zeroes Confidence over beats inside a time window whose shape differs from the rest. Seconds
    /// convert to samples at Fs by truncation, so 12.37 s becomes sample 618. idx1 is the first
    /// peak at or after s1, and idx2 is the last peak at or before s2, found as the one before the
    /// first peak past s2. If no peak lies past s2, idx2 stays −1 and nothing changes.
    /// </summary>
    private static void UpdateConfidence(int[] locsAll, double[] IRa, double[] Ra, double startSeconds, double endSeconds, ref double[] Confidence, bool bSaveImage)
    {


        int s1 = (int)(startSeconds * Fs);
        int s2 = (int)(endSeconds * Fs);
        int idx1 = -1, idx2 = -1;
        for (int j = 0; j < locsAll.Length; j++)
        {
            if (locsAll[j] >= s1 && idx1 == -1)
                idx1 = j;
            if (locsAll[j] > s2 && idx2 == -1)
                idx2 = j - 1;
        }
        if (idx1 > -1 && idx2 > -1)
        {
            // Beats are the spans between consecutive peaks. LINQ Average throws on an empty list,
            // so the window needs at least two peaks inside it.
            int nBeats = idx2 - idx1;
            var irBeats = new List<double[]>();
            var rBeats = new List<double[]>();
            for (int i = 0; i < nBeats; i++)
            {
                var beatIR = CopyRange(IRa, locsAll[idx1 + i], locsAll[idx1 + i + 1]);
                var beatR = CopyRange(Ra, locsAll[idx1 + i], locsAll[idx1 + i + 1]);
                irBeats.Add(beatIR);
                rBeats.Add(beatR);
            }
            // Average per-beat peak-to-peak range of each channel, later used to place the
            // expected valley position.
            double avgIrSway = irBeats.Average(seg => seg.Max() - seg.Min());
            double avgRedSway = rBeats.Average(seg => seg.Max() - seg.Min());

            // Only the lower triangle (j < i) of each matrix is filled; the rest stays zero, and
            // the row sums below read the lower entry for both orders.
            double[][] simIr = new double[nBeats][];
            double[][] simRed = new double[nBeats][];
            double[][] simThreshold = new double[nBeats][];
            for (int i = 0; i < nBeats; i++)
            {
                simIr[i] = new double[nBeats];
                simRed[i] = new double[nBeats];
                simThreshold[i] = new double[nBeats];
            }
            List<double> simOfThreshold = new List<double>();
            for (int i = 0; i < nBeats; i++)
            {
                for (int j = 0; j < nBeats; j++)
                {
                    if (j < i)
                    {
                        // — IR —
                        int lenI = irBeats[i].Length;
                        int lenJ = irBeats[j].Length;
                        int maxLen = Math.Max(lenI, lenJ);
                        // Each pair is stretched to the longer beat's length and mean-centred, so
                        // beats of different duration and baseline compare sample by sample; a
                        // score of 0 means identical shape.
                        var segAiR = MeanCenter(ResizeStretch(irBeats[i], maxLen));
                        var segBiR = MeanCenter(ResizeStretch(irBeats[j], maxLen));
                        simIr[i][j] = SqrCorr1D(segAiR, segBiR);

                        // — Red —
                        lenI = rBeats[i].Length;
                        lenJ = rBeats[j].Length;
                        maxLen = Math.Max(lenI, lenJ);
                        var segAr = MeanCenter(ResizeStretch(rBeats[i], maxLen));
                        var segBr = MeanCenter(ResizeStretch(rBeats[j], maxLen));
                        simRed[i][j] = SqrCorr1D(segAr, segBr);

                        // The pair score is the larger difference of the two channels, so a beat
                        // must resemble the other in both channels to score low.
                        simThreshold[i][j] = Math.Max(simIr[i][j], simRed[i][j]);
                        simOfThreshold.Add(simThreshold[i][j]);
                    }
                }
            }
            // Each beat's row sum totals its difference from every other beat, so an outlier beat
            // has a large sum.
            double[] rIrBeatsSum = new double[nBeats];
            HashSet<int> lowScoreBeatIndexAll = new HashSet<int>();
            for (int i = 0; i < nBeats; i++)
            {
                List<double> oneRow = new List<double>();
                for (int j = 0; j < nBeats; j++)
                {
                    if (j != i)
                    {
                        var s = (j < i) ? simThreshold[i][j] : simThreshold[j][i];
                        oneRow.Add(s);
                    }
                }
                double sum = 0d;
                for (int x = 0; x < oneRow.Count; x++)
                {
                    sum += oneRow[x];
                }
                rIrBeatsSum[i] = sum;
            }
            // Density of the row sums on a 512-point grid; a valley between clusters separates
            // typical beats from outliers.
            var (xGrid, yGrid) = ComputeKde(rIrBeatsSum, 512);

            // 4) 寻找唯一的低谷
            List<int> valleys = new List<int>();
            double maxY = -10000d;
            // A strict local minimum of the density, excluding the two grid ends, counts as a
            // valley.
            for (int i = 1; i < yGrid.Length - 1; i++)
            {
                if (yGrid[i] > maxY)
                    maxY = yGrid[i];
                if (yGrid[i] < yGrid[i - 1] && yGrid[i] < yGrid[i + 1])
                {
                    valleys.Add(i);
                }
            }

            if (valleys.Count == 0)
            {
                Console.WriteLine("No dip found in density; skipping bad beat detection.");
            }
            else
            {
                // The expected threshold position grows with the average beat amplitude of both
                // channels by a fixed factor. The valley closest to it wins, and ties keep the
                // earlier valley.
                double preferredRowSum = 6115 * (avgIrSway + avgRedSway);
                int chosenValley = valleys[0];
                double minDistance = Math.Abs(xGrid[chosenValley] - preferredRowSum);
                foreach (var loc in valleys)
                {
                    double distance = Math.Abs(xGrid[loc] - preferredRowSum);
                    if (distance < minDistance)
                    {
                        minDistance = distance;
                        chosenValley = loc;
                    }
                }
                double rowSumThreshold = xGrid[chosenValley];

                // Beats whose total difference lies above the chosen valley are treated as unlike
                // the rest.
                for (int i = 0; i < nBeats; i++)
                {
                    if (rIrBeatsSum[i] > rowSumThreshold)
                        lowScoreBeatIndexAll.Add(i);
                }


                foreach (var index in lowScoreBeatIndexAll)
                {
                    // The beat index plus idx1 points at the beat's starting peak, and its end
                    // peak must exist. Confidence is then zeroed over [start peak, end peak).
                    if (index + idx1 + 1 < locsAll.Length)
                    {
                        double t1 = locsAll[index + idx1] / Fs;
                        double t2 = locsAll[index + idx1 + 1] / Fs;
                        Console.WriteLine("Bad beat at " + t1 + "-" + t2 + "s (rowSum=" + rIrBeatsSum[index].ToString("F2") + ")");
                        for (int i = locsAll[index + idx1]; i < locsAll[index + idx1 + 1]; i++)
                            Confidence[i] = 0;
                    }
                }
            }

            // The image path is built from the two window bounds, and values are drawn on a fixed
            // [0, 1000] scale in 10-pixel cells.
            if (bSaveImage)
                SaveMatricesAsImage(simIr, simRed, simThreshold, startSeconds + "-" + endSeconds + ".png", 1000, 0, false, 10);
        }

    }


    /// <summary>
    /// Gaussian kernel density estimate of data on gridPoints evenly spaced points, returning grid
    /// positions and density values. The sample standard deviation divides by n − 1, so a single
    /// value gives 0/0.
    /// </summary>
    private static (double[] middleValues, double[] pdfValues) ComputeKde(double[] data, int gridPoints = 256)
    {
        int n = data.Length;
        double mean = data.Average();
        double std = Math.Sqrt(data.Sum(x => (x - mean) * (x - mean)) / (n - 1));

        // 1) 排序数据
        var sorted = data.OrderBy(x => x).ToArray();

        // 2) 计算 IQR 并作为鲁棒尺度
        double q25 = Percentile(sorted, 0.25);
        double q75 = Percentile(sorted, 0.75);
        double iqr = q75 - q25;
        // Scale is the smaller of the standard deviation and IQR/1.34. It falls back to the
        // standard deviation when the quartiles coincide, and to 1 when that is also zero. With n
        // = 32, n^−0.2 = 0.5, so the bandwidth becomes 0.45 × scale.
        double scale = (iqr > 0) ? Math.Min(std, iqr / 1.34) : std;
        if (scale <= 0) scale = 1.0;

        // 3) Silverman 规则带宽
        double bandwidth = 0.9 * scale * Math.Pow(n, -0.2);

        // 4) 定义网格范围：[min−extend, max+extend]
        double minData = data.Min();
        double maxData = data.Max();
        double range = maxData - minData;
        // The grid extends 10% of the data range past each end so the tails fall off inside it;
        // constant data has zero range and gets a fixed extension of 1.
        double extend = range * 0.1;
        if (extend <= 0) extend = 1.0;
        double gridMin = minData - extend;
        double gridMax = maxData + extend;

        var middleValues = new double[gridPoints];
        var pdfValues = new double[gridPoints];
        // Spacing between grid points; gridPoints must be at least 2.
        double stride = (gridMax - gridMin) / (gridPoints - 1);

        // 5) 在每个 x 点上直接求和
        for (int i = 0; i < gridPoints; i++)
        {
            double xi = gridMin + i * stride;
            middleValues[i] = xi;
            double sum = 0.0;
            foreach (var xj in data)
            {
                double u = (xi - xj) / bandwidth;
                sum += Math.Exp(-0.5 * u * u);
            }
            // Dividing by n·h·√(2π) makes the density integrate to about 1 over the real line.
            pdfValues[i] = sum / (n * bandwidth * Math.Sqrt(2 * Math.PI));
        }

        return (middleValues, pdfValues);
    }

    // 辅助：排序后取分位数
    private static double Percentile(double[] sortedData, double p)
    {
        // Linear interpolation between order statistics; with 4 values and p = 0.25, idx = 0.75,
        // so the result is s[0] + 0.75 × (s[1] − s[0]). The input must be sorted ascending and
        // non-empty.
        double idx = p * (sortedData.Length - 1);
        int lo = (int)Math.Floor(idx);
        int hi = (int)Math.Ceiling(idx);
        if (lo == hi) return sortedData[lo];
        double frac = idx - lo;
        return sortedData[lo] + frac * (sortedData[hi] - sortedData[lo]);
    }

    /// <summary>Subtract mean to whiten waveform for correlation.</summary>
    private static double[] MeanCenter(double[] a)
    {
        // LINQ Average throws on an empty array.
        double mean = a.Average();
        var centered = new double[a.Length];
        for (int i = 0; i < a.Length; i++)
            centered[i] = a[i] - mean;
        return centered;
    }

    /// <summary>
    /// Writes three matrices side by side into one PNG image,
    /// separated by a gap, each colour-mapped over its own value range.
    /// </summary>
    private static void SaveMatricesAsImage(
        double[][] matrixIR,
        double[][] matrixR,
        double[][] matrixMax,
        string path,
        double maxAbs = 1.0,
        double min = 0.0,
        bool normalize = false,
        int cellSize = 4,
        int gap = 10)
    {
        // Reads row 0 of every matrix, so each needs at least one row, and every row is taken to
        // have row 0's length.
        int irRows = matrixIR.Length;
        int irCols = matrixIR[0].Length;
        int rRows = matrixR.Length;
        int rCols = matrixR[0].Length;
        int rcRows = matrixMax.Length;
        int rcCols = matrixMax[0].Length;

        // Without normalize, all three panels share the fixed range [min, maxAbs]; with it, each
        // panel uses its own observed minimum and maximum.
        double irMin = min, irMax = maxAbs;
        double rMin = min, rMax = maxAbs;
        double rcMin = min, rcMax = maxAbs;

        if (normalize)
        {
            irMin = double.MaxValue;
            irMax = double.MinValue;
            for (int i = 0; i < irRows; i++)
                for (int j = 0; j < irCols; j++)
                {
                    if (matrixIR[i][j] < irMin) irMin = matrixIR[i][j];
                    if (matrixIR[i][j] > irMax) irMax = matrixIR[i][j];
                }

            rMin = double.MaxValue;
            rMax = double.MinValue;
            for (int i = 0; i < rRows; i++)
                for (int j = 0; j < rCols; j++)
                {
                    if (matrixR[i][j] < rMin) rMin = matrixR[i][j];
                    if (matrixR[i][j] > rMax) rMax = matrixR[i][j];
                }

            rcMin = double.MaxValue;
            rcMax = double.MinValue;
            for (int i = 0; i < rcRows; i++)
                for (int j = 0; j < rcCols; j++)
                {
                    if (matrixMax[i][j] < rcMin) rcMin = matrixMax[i][j];
                    if (matrixMax[i][j] > rcMax) rcMax = matrixMax[i][j];
                }
        }

        // A range below 1e-12 is replaced by 1 to avoid dividing by zero, which maps every cell of
        // that panel near the bottom colour.
        double irRange = (irMax - irMin) > 1e-12 ? (irMax - irMin) : 1.0;
        double rRange = (rMax - rMin) > 1e-12 ? (rMax - rMin) : 1.0;
        double rcRange = (rcMax - rcMin) > 1e-12 ? (rcMax - rcMin) : 1.0;

        int w1 = irCols * cellSize;
        int w2 = rCols * cellSize;
        int w3 = rcCols * cellSize;
        // The image is as tall as the tallest matrix and as wide as the three panels plus two
        // gaps; shorter panels leave white below them.
        int height = Math.Max(Math.Max(irRows, rRows), rcRows) * cellSize;
        int width = w1 + gap + w2 + gap + w3;

        using (var bmp = new Bitmap(width, height))
        {
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);

                for (int i = 0; i < irRows; i++)
                {
                    for (int j = 0; j < irCols; j++)
                    {
                        double v = (matrixIR[i][j] - irMin) / irRange;
                        v = Math.Max(0, Math.Min(1, v));
                        // Colour map: v = 0 is pure blue, v = 0.5 is (127, 255, 127) and v = 1 is
                        // pure red, with green peaking in the middle.
                        int rVal = (int)(v * 255);
                        int bVal = (int)((1 - v) * 255);
                        int gVal = (int)((1 - Math.Abs(v - 0.5) * 2) * 255);
                        // A brush is created and disposed for each cell; the cell is a cellSize
                        // square at column j, row i.
                        using (var brush = new SolidBrush(Color.FromArgb(rVal, gVal, bVal)))
                        {
                            g.FillRectangle(brush, j * cellSize, i * cellSize, cellSize, cellSize);
                        }
                    }
                }

                // The second panel begins after the first panel and one gap.
                int x0 = w1 + gap;
                for (int i = 0; i < rRows; i++)
                {
                    for (int j = 0; j < rCols; j++)
                    {
                        double v = (matrixR[i][j] - rMin) / rRange;
                        v = Math.Max(0, Math.Min(1, v));
                        int rVal = (int)(v * 255);
                        int bVal = (int)((1 - v) * 255);
                        int gVal = (int)((1 - Math.Abs(v - 0.5) * 2) * 255);
                        using (var brush = new SolidBrush(Color.FromArgb(rVal, gVal, bVal)))
                        {
                            g.FillRectangle(brush, x0 + j * cellSize, i * cellSize, cellSize, cellSize);
                        }
                    }
                }

                // The third panel is offset past both earlier panels and both gaps.
                int x1 = w1 + gap + w2 + gap;
                for (int i = 0; i < rcRows; i++)
                {
                    for (int j = 0; j < rcCols; j++)
                    {
                        double v = (matrixMax[i][j] - rcMin) / rcRange;
                        v = Math.Max(0, Math.Min(1, v));
                        int rVal = (int)(v * 255);
                        int bVal = (int)((1 - v) * 255);
                        int gVal = (int)((1 - Math.Abs(v - 0.5) * 2) * 255);
                        using (var brush = new SolidBrush(Color.FromArgb(rVal, gVal, bVal)))
                        {
                            g.FillRectangle(brush, x1 + j * cellSize, i * cellSize, cellSize, cellSize);
                        }
                    }
                }
            }

            // Written only after all three panels are drawn and the Graphics object is disposed.
            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
    }


    /// <summary>
    /// Copy a contiguous range of doubles from source[startIndex] up to (but not including) endIndex.
    /// </summary>
    /// <param name="source">The original array.</param>
    /// <param name="startIndex">The index at which to start copying (inclusive).</param>
    /// <param name="endIndex">The index at which to stop copying (exclusive).</param>
    /// <returns>A new array containing source[startIndex .. endIndex-1].</returns>
    public static double[] CopyRange(double[] source, int startIndex, int endIndex)
    {
        int length = endIndex - startIndex;
        double[] result = new double[length];
        // This will throw ArgumentOutOfRangeException if any index is outside bounds
        Array.Copy(source, startIndex, result, 0, length);
        return result;
    }

    // ─────────────────────────────────────────────────────────────────────
    // Filter helpers
    // ─────────────────────────────────────────────────────────────────────

    private static double[] MaxFilt(double[] x, int w)
    {
        // Sliding maximum: each output is the largest input within half samples on each side, with
        // the window clipped at the ends. For [1, 5, 2, 0] and w = 3 the output is [5, 5, 5, 2].
        // An even w rounds down, so 4 also gives a half-width of 1.
        int n = x.Length;
        int half = (w - 1) / 2;
        var ret = new double[n];
        for (int i = 0; i < n; i++)
        {
            int lo = i - half < 0 ? 0 : i - half;
            int hi = i + half >= n ? n - 1 : i + half;
            double m = x[lo];
            for (int j = lo + 1; j <= hi; j++)
                if (x[j] > m) m = x[j];
            ret[i] = m;
        }
        return ret;
    }

    private static double[] Smooth(double[] x, int w)
    {
        // Centred moving average over i−w/2..i+w/2. Near the edges the window shrinks and the
        // divisor counts only the samples present, so at i = 0 with w = 4 the output is the mean
        // of x[0..2].
        int n = x.Length;
        var ret = new double[n];
        int half = w / 2;
        for (int i = 0; i < n; i++)
        {
            int lo = i - half < 0 ? 0 : i - half;
            int hi = i + half >= n ? n - 1 : i + half;
            double s = 0;
            for (int j = lo; j <= hi; j++) s += x[j];
            ret[i] = s / (hi - lo + 1);
        }
        return ret;
    }

    /// <summary>
    /// Fifth-order IIR coefficients applied forwards and backwards by FiltFilt. The numerator sums
    /// to zero, so a constant input is removed entirely, and the two passes cancel the phase shift
    /// so beat timing is not moved.
    /// </summary>
    private static double[] Hpf0550(double[] x)
    {
        double[] b = {
            0.903314275335156,
           -4.51657137667578,
            9.03314275335156,
           -9.03314275335156,
            4.51657137667578,
           -0.903314275335156
        };
        double[] a = {
            1.0,
           -4.79668159981781,
            9.20724237509201,
           -8.84036968250099,
            4.24578647328992,
           -0.815976680024278
        };
        return FiltFilt(b, a, x);
    }

    /// <summary>
    /// Same structure as Hpf0550 with different coefficients; its numerator also sums to zero, so a
    /// constant input is removed.
    /// </summary>
    private static double[] Hpf0250(double[] x)
    {
        double[] b = {
            0.960148851838195,
           -4.80074425919098,
            9.60148851838195,
           -9.60148851838195,
            4.80074425919098,
           -0.960148851838195
        };
        double[] a = {
            1.0,
           -4.91866936540545,
            9.67797498721925,
           -9.52182644150419,
            4.68440664700716,
           -0.921885817686205
        };
        return FiltFilt(b, a, x);
    }

    /// <summary>
    /// Zero-phase filtering: the IIR runs forwards, the result is reversed, the IIR runs again and
    /// the result is reversed back, so the output stays aligned in time with x.
    /// </summary>
    private static double[] FiltFilt(double[] b, double[] a, double[] x)
    {
        // 15 samples of padding on each end; the reflections read x[15] and x[n − 16], so x needs
        // at least 16 samples.
        int pad = 15;
        double[] zi = ComputeZi(b, a);
        int n = x.Length;

        var xpad = new double[n + 2 * pad];
        // Odd reflection about the first sample: padded value i is 2·x[0] − x[15 − i]. The padding
        // thus continues the signal's slope instead of jumping, which limits edge transients.
        for (int i = 0; i < pad; i++)
            xpad[i] = 2 * x[0] - x[pad - i];
        for (int i = 0; i < x.Length; i++)
            xpad[i + pad] = x[i];
        // Same odd reflection about the last sample, mirroring x[n − 2] down to x[n − 16].
        for (int i = 0; i < pad; i++)
            xpad[x.Length + pad + i] = 2 * x[x.Length - 1] - x[x.Length - 2 - i];

        // The steady-state state for a unit input, scaled by the first padded value, so the filter
        // starts as if it had long seen that value rather than from rest.
        var zi1 = new double[zi.Length];
        for (int j = 0; j < zi.Length; j++)
            zi1[j] = zi[j] * xpad[0];

        var y1 = IirFilter(b, a, xpad, zi1);

        Array.Reverse(y1);

        // The backward pass is started the same way, from the first sample of the reversed forward
        // output.
        for (int j = 0; j < zi.Length; j++)
            zi1[j] = zi[j] * y1[0];

        var y2 = IirFilter(b, a, y1, zi1);

        Array.Reverse(y2);

        var result = new double[n];
        // Drops the padding so the result has x's length and alignment.
        for (int i = 0; i < n; i++)
            result[i] = y2[i + pad];

        return result;
    }

    /// <summary>
    /// Transposed direct-form II IIR: y[i] = b[0]·x[i] + state[0], then each state takes the next
    /// coefficient pair plus the state after it. a[0] is taken as 1 and not divided out, and b and
    /// a need zi.Length + 1 entries. zi is cloned, so the caller's array is not changed.
    /// </summary>
    private static double[] IirFilter(double[] b, double[] a, double[] x, double[] zi)
    {
        int order = zi.Length;
        var y = new double[x.Length];
        var state = (double[])zi.Clone();

        for (int i = 0; i < x.Length; i++)
        {
            y[i] = b[0] * x[i] + state[0];

            for (int j = 0; j < order - 1; j++)
            {
                state[j] = b[j + 1] * x[i] - a[j + 1] * y[i] + state[j + 1];
            }

            state[order - 1] = b[order] * x[i] - a[order] * y[i];
        }

        return y;
    }

    /// <summary>
    /// Solves for the initial filter state whose output stays constant for a constant unit input.
    /// The 5×5 system matches IirFilter's state updates with x = 1: row k says state[k] = b[k+1] −
    /// a[k+1]·y + state[k+1], with y = b[0] + state[0]. The order is fixed at 5, so only
    /// six-coefficient filters fit.
    /// </summary>
    private static double[] ComputeZi(double[] b, double[] a)
    {
        int order = 5;
        var A = new double[order, order];
        A[0, 0] = 1.0 + a[1];
        for (int k = 1; k < order; k++)
            A[k, 0] = a[k + 1];
        for (int k = 1; k < order; k++)
            A[k, k] = 1.0;
        for (int k = 0; k < order - 1; k++)
            A[k, k + 1] = -1.0;

        var rhs = new double[order];
        for (int k = 0; k < order; k++)
            rhs[k] = b[k + 1] - b[0] * a[k + 1];

        var M = (double[,])A.Clone();
        var r = (double[])rhs.Clone();

        // Gaussian elimination with partial pivoting: for each column, the row with the largest
        // absolute entry is swapped up before eliminating below it, which avoids dividing by a
        // small pivot when a larger one is available.
        for (int col = 0; col < order; col++)
        {
            int pivot = col;
            for (int row = col + 1; row < order; row++)
                if (Math.Abs(M[row, col]) > Math.Abs(M[pivot, col]))
                    pivot = row;

            for (int j = 0; j < order; j++)
            {
                double tmp = M[col, j];
                M[col, j] = M[pivot, j];
                M[pivot, j] = tmp;
            }
            double tmpRhs = r[col];
            r[col] = r[pivot];
            r[pivot] = tmpRhs;

            for (int row = col + 1; row < order; row++)
            {
                double factor = M[row, col] / M[col, col];
                for (int j = col; j < order; j++)
                    M[row, j] -= factor * M[col, j];
                r[row] -= factor * r[col];
            }
        }

        var x = new double[order];
        // Back substitution on the upper-triangular result, from the last unknown up.
        for (int i = order - 1; i >= 0; i--)
        {
            x[i] = r[i];
            for (int j = i + 1; j < order; j++)
                x[i] -= M[i, j] * x[j];
            x[i] /= M[i, i];
        }
        return x;
    }

    /// <summary>
    /// A mean squared difference, not a correlation: it sums over the shorter length but divides by
    /// a.Length. a = [1, 2, 3] and b = [1, 4] give (0 + 4) / 3 ≈ 1.33, and an empty a gives 0/0,
    /// NaN. Zero means identical over the compared part.
    /// </summary>
    private static double SqrCorr1D(double[] a, double[] b)
    {
        double sum = 0;
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            sum += Math.Abs(a[i] - b[i]) * Math.Abs(a[i] - b[i]);

        sum = sum / (a.Length);
        return sum;
    }

    /// <summary>
    /// Full‐mode 1D normalized cross‐correlation, zero‐mean, unit‐norm (like MATLAB's normxcorr2).
    /// </summary>
    /// <param name="t">Template vector (length ≥ 1).</param>
    /// <param name="x">Signal vector (length ≥ 1).</param>
    /// <returns>
    /// An array of length (t.Length + x.Length - 1), each entry in [−1, +1] where
    ///   +1 = perfect match, −1 = perfect inverse, 0 = no correlation.
    /// </returns>
    private static double[] NormXCorr1D(double[] t, double[] x)
    {
        // Output index k aligns the template's last sample with x[k], so index 0 overlaps only
        // x[0] and index N + M − 2 overlaps only x[N − 1].
        int M = t.Length;
        int N = x.Length;
        int outLen = N + M - 1;

        // Both vectors are lifted so their minimum is at least zero. The template's offset drops
        // out of the numerator, but the signal's level matters where a window extends past its
        // ends, since those positions count as zeros.
        var tVec = ShiftData(t);
        var xVec = ShiftData(x);

        // 1) Template mean and norm
        double tMean = tVec.Average();

        double tNorm = Math.Sqrt(tVec.Sum(v => (v - tMean) * (v - tMean)));
        // A flat template has no shape to match, so every lag scores zero.
        if (tNorm == 0)
            return new double[outLen];
        double sumT = tVec.Sum();

        // 3) Build cumulative‐sum & cumulative‐sumsquares of x (0 outside [0, N))
        //    length = (N + 2*M + 1) so we can query any window x[i … i+M].
        int L = N + 2 * M;
        var cumsumX = new double[L + 1];
        var csumX2 = new double[L + 1];

        // Index i of the padded signal holds x[i − M] inside [M, M + N) and zero elsewhere.
        // cumsumX[i] includes element i, so cumsumX[k + M] − cumsumX[k] sums padded elements
        // k+1..k+M, the x samples under the template at lag k.
        for (int i = 0; i < L; i++)
        {
            double xi = (i < M || i >= M + N) ? 0.0 : xVec[i - M];
            if (i == 0)
            {
                cumsumX[0] = xi;
                csumX2[0] = xi * xi;
            }
            else
            {
                cumsumX[i] = cumsumX[i - 1] + xi;
                csumX2[i] = csumX2[i - 1] + xi * xi;
            }
        }

        // 4) Compute numerator & denominator in “full” mode
        var numer = new double[outLen];
        var rawDenom = new double[outLen];

        var sumXWindow = new double[outLen];
        var sumX2Window = new double[outLen];

        for (int i = 0; i < outLen; i++)
        {
            sumXWindow[i] = cumsumX[i + M] - cumsumX[i];
            sumX2Window[i] = csumX2[i + M] - csumX2[i];
        }

        // 4b) Raw full cross‐correlation: rawCrossCorr[i + j] += tVec[M−1−i] * xVec[j]
        var rawCrossCorr = new double[outLen];
        for (int i = 0; i < M; i++)
        {
            for (int j = 0; j < N; j++)
            {
                // The reversed template times the signal, which is the correlation at each lag
                // written as a convolution.
                rawCrossCorr[i + j] += tVec[M - 1 - i] * xVec[j];
            }
        }

        // 4c) Build numerator and rawDenom[i] = (∑x² in window i) − (sum_x_window)² / M
        for (int i = 0; i < outLen; i++)
        {
            // Σt·x − ΣtΣx/M equals Σ(t − mean t)·x over the window, the centred numerator.
            double term1 = rawCrossCorr[i];
            double term2 = sumT * sumXWindow[i] / M;
            numer[i] = term1 - term2;

            // Denominator when no center‐subtraction on x:
            rawDenom[i] = sumX2Window[i]
                          - (sumXWindow[i] * sumXWindow[i]) / M;
        }

        var denom = new double[outLen];
        double maxRaw = 0.0;
        for (int i = 0; i < outLen; i++)
        {
            // rawDenom is Σ(x − mean)² over the window; rounding can make it slightly negative, so
            // it is clamped at zero before the root.
            double d = Math.Sqrt(Math.Max(rawDenom[i], 0.0));
            denom[i] = tNorm * d;
            if (denom[i] > maxRaw)
                maxRaw = denom[i];
        }

        // 5) Threshold small denominators to avoid spurious spikes
        double tolerance = Math.Sqrt(maxRaw * 2.220446049250313e-16);

        // 6) Final normalized cross‐correlation = numer[i] / denom[i];
        //    values outside [−1, +1] and near-zero denominators yield 0.
        var result = new double[outLen];
        for (int i = 0; i < outLen; i++)
        {
            // Lags whose denominator falls below √(largest denominator × 2⁻⁵²) are treated as flat
            // windows and score zero; for a largest denominator of 100, that cut-off is about 1.5
            // × 10⁻⁷.
            if (denom[i] <= tolerance)
            {
                result[i] = 0.0;  // treat as “zero‐correlation” if window is essentially flat
            }
            else
            {
                double rvalRaw = numer[i] / denom[i];
                // Keeps ratios whose magnitude exceeds 1 by no more than √double.Epsilon, a
                // vanishingly small margin, and zeroes the rest.
                if (Math.Abs(rvalRaw) - 1.0 <= Math.Sqrt(double.Epsilon))
                {
                    result[i] = rvalRaw;
                }
                else
                {
                    result[i] = 0.0;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Shifts a vector so that its minimum is zero (if negative) and returns a new array.
    /// </summary>
    /// <param name="a">The input vector as a double[].</param>
    /// <returns>A new array whose smallest element is not below zero.</returns>
    private static double[] ShiftData(double[] a)
    {
        // find the minimum value
        double minVal = double.MaxValue;
        // An empty array leaves minVal at double.MaxValue, takes the no-shift branch and returns
        // an empty array.
        foreach (var v in a)
            if (v < minVal) minVal = v;

        // prepare shifted array
        var result = new double[a.Length];

        // For example, [−2, 1, 3] becomes [0, 3, 5], and [1, 4] comes back as an unchanged copy.
        if (minVal < 0)
        {
            // positive offset to bring minimum to zero
            double offset = -minVal;
            for (int i = 0; i < a.Length; i++)
                result[i] = a[i] + offset;
        }
        else
        {
            // no shift needed
            double offset = 0.0;
            for (int i = 0; i < a.Length; i++)
                result[i] = a[i] + offset;
        }

        return result;
    }

    /// <summary>
    /// Full‐mode 1D convolution of two vectors a and b.
    /// Returns an array of length = a.Length + b.Length − 1
    /// where
    ///   result[n] = sum_{k=0..a.Length-1} a[k] * b[n - k]
    /// with out‐of‐range b indices treated as zero.
    /// </summary>
    private static double[] Conv1DFull(double[] a, double[] b)
    {
        // Every pair of indices adds into ret[n + k]; for a = [1, 2] and b = [1, 1] the result is
        // [1, 3, 2].
        int la = a.Length;
        int lb = b.Length;
        var lenOut = la + lb - 1;
        var ret = new double[lenOut];

        // Standard convolution sum
        for (int n = 0; n < la; n++)
        {
            for (int k = 0; k < lb; k++)
            {
                ret[n + k] += a[n] * b[k];
            }
        }

        return ret;
    }

    // ─────────────────────────────────────────────────────────────────────
    // Template stretch factors
    // ─────────────────────────────────────────────────────────────────────
    private static readonly double[] Scales = new double[] { 0.8, 1.0, 1.2 };

    // ─────────────────────────────────────────────────────────────────────
    // Hard‐coded template beat shape
    // ─────────────────────────────────────────────────────────────────────
    private static readonly double[] KBase = new double[]
    {
        -0.335700444105192,
        -0.581789398470586,
        -0.803070513008434,
        -0.953501197296496,
        -1.06529235246402,
        -1.13613056274986,
        -1.2074320763223,
        -1.27227929318807,
        -1.33065887509536,
        -1.34803317228436,
        -1.3589116849715,
        -1.30343834572013,
        -1.24374079107119,
        -1.15908907241669,
        -1.05176872248286,
        -0.990810955622595,
        -0.849611696372547,
        -0.766249176884681,
        -0.644039430364188,
        -0.482964978613436,
        -0.322135186022423,
        -0.163833913257392,
        -0.10240848546874,
         0.0416827128494269,
         0.180997054476198,
         0.278726731032743,
         0.401635219877946,
         0.556644500425331,
         0.723057234436501,
         0.831842429755804,
         0.998095763774955,
         1.14588073457739,
         1.34426044242046,
         1.44824986374791,
         1.62357784027398,
         1.69763930139773,
         1.74409854573829,
         1.71923835944402,
         1.69442037663651,
         1.58449771954581,
         1.40329124695095,
         1.09787524230772,
         0.778736205829302,
         0.404455345095987,
        -0.0433707318602871,
        -0.392114083494572,
        -0.676290094556352,
        -0.831446270608676,
        -0.986463855446662,
        -1.07919263774532,
        -1.10272081066885,
        -1.12608922804546,
        -1.14929134005419,
        -1.17232079379943,
        -1.21128251584661,
        -1.25005933813422,
        -1.30245483941635,
        -1.26028852449674,
        -1.14887204395875,
        -0.940580561126542,
        -0.791916274245831,
        -0.71207975759916,
        -0.650430282361581,
        -0.606962017580097,
        -0.48270081334232,
        -0.342085199863195,
        -0.122966319322512,
         0.0158523237251319,
         0.150329248520764,
         0.259756360133409,
         0.369457395102336,
         0.435708534644146,
         0.539071781414126,
         0.693363176195363,
         0.831843274863602,
         0.933804481272222,
         1.05449169426971,
         1.19851498648778,
         1.28992897171218,
         1.34945507471684,
         1.37019580259304,
         1.39128556740966,
         1.37590654856672,
         1.36089191545091,
         1.22426547869134,
         1.04889257940413,
         0.800257818558271,
         0.52440162669698,
         0.26276153591512,
        -0.0675103653396607,
        -0.256960023772338
    };


    /// <summary>
    /// Compute the “max over scales” of squared‐positive NCC₁D between the current signal
    /// (length sigLen) and kBase stretched by each factor in Scales.
    /// Returns a double[sigLen] identical to the MATLAB “largescale_and_squared” loop.
    /// </summary>
    private static double[] MultiScaleNcc(
        double[] signalA,
        double[] kBase,
        double[] scales,
        int n)   // = sigLen
    {
        // 1) Initialize a zero‐filled array of length sigLen
        var retOut = new double[n];

        // 2) Running maximum over scales
        var tempResult = new double[n];

        // 3) Loop over each scale factor
        for (int s = 0; s < scales.Length; ++s)
        {
            // Each factor resizes the template; a 10-sample template at factor 1.2 becomes 12
            // samples, and the offset below is then round(6) − 1 = 5.
            double factor = scales[s];

            // 3a) Compute new length L = round(kBase.Length * factor), ties AwayFromZero
            int newLen = (int)Math.Round(kBase.Length * factor, MidpointRounding.AwayFromZero);

            // 3b) Resize kBase to exactly L samples using ResizeStretch
            var stretched = ResizeStretch(kBase, newLen);

            // 3c) Compute 1D normalized‐correlation:
            //       corrFull = NormXCorr1D(stretched, signalA)
            //     This yields an array of length (stretched.Length + sigLen − 1).
            var corrFull = NormXCorr1D(stretched, signalA);

            // 3d) Compute the MATLAB “lt = round(L/2) − 1”, then do “corrFull[j] = corrFull[j + lt]”
            int offset = (int)Math.Round(newLen / 2.0, MidpointRounding.AwayFromZero) - 1;

            // Shifting by offset turns the score at j into the match for the template roughly
            // centred on sample j. Reads at j + offset never fall behind the write index j, so the
            // in-place shift never reads an already-shifted value. tempResult starts at zero and
            // the squares are non-negative, so the maximum stays in [0, 1].
            for (int j = 0; j < n; ++j)
            {
                // “corrFull[j] = corrFull[j + lt]”: j + offset stays within corrFull’s length.
                corrFull[j] = corrFull[j + offset];

                // “corrFull[corrFull < 0] = 0” → negative → treat as zero
                if (corrFull[j] < 0.0)
                    corrFull[j] = 0.0;

                // “corrFull[j] = corrFull[j] ^ 2;” → square it
                corrFull[j] = corrFull[j] * corrFull[j];

                // keep the maximum over all scales
                tempResult[j] = Math.Max(tempResult[j], corrFull[j]);
            }
        }

        // 4) Return the final “max over all scales” array
        return tempResult;
    }


    /// <summary>
    /// Resize (“stretch”) a 1D signal src to exactly newLen points by
    /// (a) computing the scaled index idx = i * (src.Length−1)/(newLen−1),
    /// (b) taking floor(idx) and ceil(idx), then
    /// (c) linearly interpolating between src[floor] and src[ceil].
    /// </summary>
    private static double[] ResizeStretch(double[] src, int newLen)
    {
        // Endpoints map to endpoints: output 0 is src[0], and output newLen − 1 sits at src index
        // src.Length − 1. Stretching 3 samples to 5 gives a scale of 0.5, so output 1 is the
        // average of src[0] and src[1]. newLen must be at least 2, since the scale divides by
        // newLen − 1.
        var outSig = new double[newLen];

        // (M – 1) / (newLen – 1), as double
        double scale = (src.Length - 1.0) / (newLen - 1.0);

        for (int i = 0; i < newLen; ++i)
        {
            // (e.g. yIdx = i * scale)
            double idx = i * scale;

            // floor(idx) is the lower “base” index
            int i0 = (int)Math.Floor(idx);                   // e.g. MATLAB’s floor(yIdx)
            // At the last output, idx can land on the final index; i1 is then clamped to it and t
            // is about zero.
            int i1 = (i0 + 1 < src.Length) ? i0 + 1 : src.Length - 1;
            // ceil index, but don’t let it go past (src.Length−1)

            // the fractional part “t” = idx − i0, so that:
            //    interpolated = src[i0] * (1−t) + src[i1] * t
            double t = idx - i0;    // in [0,1)
            outSig[i] = src[i0] * (1 - t) + src[i1] * t;
        }

        return outSig;
    }

    // ─────────────────────────────────────────────────────────────────────
    // FindPeaks & CleanUp
    // ─────────────────────────────────────────────────────────────────────

    private static int[] FindPeaks_withCleanUp(double[] x, int minDist, double minHeight)
    {
        // Step 1: initial peaks
        var loc = FindPeaks(x, minDist, minHeight);

        // Step 2: clean‐up logic
        var insertPeaks = new List<int>();
        var removePeaks = new List<int>();

        // The pattern reads loc[i − 1] to loc[i + 3], so the loop runs only with at least six
        // peaks, and peaks near both ends are never tested. Decisions use the original list, so
        // overlapping windows can both insert and remove.
        for (int i = 2; i < loc.Length - 3; i++)
        {
            // pattern: loc[i-1], loc[i], loc[i+1], loc[i+2]
            var pos1 = loc[i];
            var distAfter = loc[i + 1] - loc[i];
            var distBefore = loc[i] - loc[i - 1];
            var distAfter2 = loc[i + 2] - loc[i + 1];
            var distAfter3 = loc[i + 3] - loc[i + 2];
            double RISE_FACTOR = 1.9;   // gap much longer than its neighbours → a beat was missed
            double SINK_FACTOR = 0.6;   // two gaps much shorter than their neighbours → an extra peak

            // Insert rule example: gaps of 50, 100 and 50 samples give 100 > 95 on both sides, so
            // a peak is added at loc[i] + 50, using integer halving of the gap.
            if (distAfter > distBefore * RISE_FACTOR && distAfter > distAfter2 * RISE_FACTOR)
            {
                // insert a missing peak in the middle of the gap
                insertPeaks.Add(loc[i] + distAfter / 2);
            }
            else if (
                distAfter < distBefore * SINK_FACTOR &&
                distAfter < distAfter3 * SINK_FACTOR &&
                distAfter2 < distBefore * SINK_FACTOR &&
                distAfter2 < distAfter3 * SINK_FACTOR
                )
            {
                // drop the spurious extra peak
                removePeaks.Add(loc[i + 1]);
            }
        }

        // Removal example: gaps of 50, 20, 25 and 50 leave both short gaps under 0.6 × 50 = 30, so
        // loc[i + 1] is dropped. Inserted peaks are then merged in and the list is re-sorted
        // ascending.
        var removeHashSet = new HashSet<int>(removePeaks);
        var newLoc = new List<int>();
        foreach (var idx in loc)
        {
            if (!removeHashSet.Contains(idx))
                newLoc.Add(idx);
        }
        newLoc.AddRange(insertPeaks);
        newLoc.Sort();

        return newLoc.ToArray();
    }

    /// <summary>
    /// Finds local maxima of x at or above minHeight. A sample must be strictly above its left
    /// neighbour and at least equal to its right, so a flat top reports its first sample. The first
    /// and last samples are never peaks.
    /// </summary>
    private static int[] FindPeaks(double[] x, int minDist, double minHeight)
    {
        int n = x.Length;
        var peaks = new List<int>();
        for (int i = 1; i < n - 1; i++)
        {
            if (x[i] <= x[i - 1]) continue;
            if (x[i] < x[i + 1]) continue;
            if (x[i] < minHeight) continue;
            // A candidate closer than minDist to the last kept peak replaces it only if strictly
            // higher. With minDist 25, peaks at 100 (0.8) and 110 (0.9) leave just 110, and later
            // spacing is measured from 110.
            if (peaks.Count == 0 || (i - peaks[peaks.Count - 1]) >= minDist)
            {
                peaks.Add(i);
            }
            else
            {
                if (x[i] > x[peaks[peaks.Count - 1]])
                {
                    peaks[peaks.Count - 1] = i;
                }
            }
        }
        return peaks.ToArray();
    }

    // ─────────────────────────────────────────────────────────────────────
    // Build BPM, HRV, Seconds
    // ─────────────────────────────────────────────────────────────────────

    private static void BuildBpm(
        int[] peakLocations,
        int[] badLocs,
        int n,
        out double[] bpmFull,
        out double[] bpmRaw)
    {
        // NaN marks samples before the first peak and after the last.
        bpmFull = Fill(n, double.NaN);
        var tmp = new double[peakLocations.Length - 1];

        for (int i = 0; i < peakLocations.Length - 1; i++)
        {
            // 60 / (interval / Fs): 50 samples at 50 Hz is 1 s, giving 60 bpm, and 40 samples
            // gives 75 bpm.
            double val = 60.0 / ((peakLocations[i + 1] - peakLocations[i]) / Fs);
            tmp[i] = val;
            // Constant fill over [peak i, peak i+1] inclusive; the shared end sample is
            // overwritten by the next interval's value.
            FillRangeLinear(bpmFull, peakLocations[i], peakLocations[i + 1], val, val);
        }
        bpmRaw = tmp;
    }

    private static void BuildHrv(
        int[] peakLocations,
        int[] badLocs,
        int n,
        out double[] hrvFull,
        out double[] hrvRaw)
    {
        hrvFull = Fill(n, double.NaN);
        var tmp = Fill(peakLocations.Length - 1, double.NaN);

        var ibi = new double[peakLocations.Length - 1];
        for (int i = 0; i < ibi.Length; i++)
            ibi[i] = (peakLocations[i + 1] - peakLocations[i]) / Fs * 1000.0;

        // The value at interval i − 1 is the RMSSD of the five intervals ibi[i − 5..i − 1]. The
        // first four intervals and the final one stay NaN, so at least seven peaks are needed for
        // any value. Intervals of 1000, 1020, 990, 1010 and 1000 ms have differences 20, −30, 20
        // and −10, whose squares sum to 1800, and √(1800 / 4) ≈ 21.2 ms.
        for (int i = HrvWindow; i <= peakLocations.Length - 2; i++)
        {
            double acc = 0.0;
            for (int k = i - HrvWindow; k < i - 1; k++)
            {
                double d = ibi[k + 1] - ibi[k];
                acc += d * d;
            }
            double val = Math.Sqrt(acc / (HrvWindow - 1));
            tmp[i - 1] = val;
            FillRangeLinear(hrvFull, peakLocations[i - 1], peakLocations[i], val, val);
        }
        hrvRaw = tmp;
    }

    private static double[] BuildSeconds(int[] peakLocations)
    {
        // Start time of each inter-beat interval, so entry i lines up with bpmRaw[i]; a peak at
        // sample 125 gives 2.5 s. The last peak starts no interval and is left out.
        var tmp = new double[peakLocations.Length - 1];
        for (int i = 0; i < tmp.Length; i++)
            tmp[i] = peakLocations[i] / Fs;
        return tmp;
    }

    // ─────────────────────────────────────────────────────────────────────
    // Build SpO2
    // ─────────────────────────────────────────────────────────────────────

    private static void BuildSpo2(
        int[] peakLocations,
        int[] badLocs,
        double[] Ra,
        double[] IRa,
        double[] R,
        double[] IR,
        int n,
        out double[] spo2Full,
        out double[] spo2Raw)
    {
        spo2Full = Fill(n, double.NaN);
        var tmp = Fill(peakLocations.Length - 1, double.NaN);

        // Segments run from the midpoint with the previous peak to the midpoint with the next,
        // inclusive of segEnd. i runs from 1 to length − 3, so tmp[0] and the last entry stay NaN,
        // and at least four peaks are needed.
        for (int i = 1; i < peakLocations.Length - 2; i++)
        {
            int segStart = (peakLocations[i] + peakLocations[i - 1]) / 2;
            int segEnd = (peakLocations[i] + peakLocations[i + 1]) / 2;

            double dIR_max = IRa[segStart], dIR_min = IRa[segStart];
            double dR_max = Ra[segStart], dR_min = Ra[segStart];
            double sumIR = 0, sumR = 0;
            int count = 0;
            // The AC parts are peak-to-peak ranges of the detrended channels Ra and IRa; the DC
            // parts are means of the filtered, not detrended, R and IR over the same samples.
            for (int k = segStart; k <= segEnd; k++)
            {
                if (IRa[k] > dIR_max)
                {
                    dIR_max = IRa[k];
                }
                if (IRa[k] < dIR_min)
                {
                    dIR_min = IRa[k];
                }
                if (Ra[k] > dR_max)
                {
                    dR_max = Ra[k];
                }
                if (Ra[k] < dR_min)
                {
                    dR_min = Ra[k];
                }
                sumIR += IR[k];
                sumR += R[k];
                count++;
            }
            double dIRdiff = dIR_max - dIR_min;
            double dIRmean = sumIR / count;
            double dRdiff = dR_max - dR_min;
            double dRmean = sumR / count;
            // A ratio of ratios (AC/DC of red over AC/DC of IR) mapped linearly: a ratio of 0.5
            // gives 110 − 12.5 = 97.5, and 1.0 gives 85. A flat IR segment makes the ratio divide
            // by zero.
            double ratio = (dRdiff / dRmean) / (dIRdiff / dIRmean);
            double val = 110 - 25 * ratio;
            tmp[i] = val;
            // Adjacent segments share their boundary sample, which takes the later segment's
            // value.
            FillRange(spo2Full, segStart, segEnd, tmp[i]);
        }
        spo2Raw = tmp;
    }

    // ─────────────────────────────────────────────────────────────────────
    // Utility Functions
    // ─────────────────────────────────────────────────────────────────────

    private static bool HasBadBetween(int[] bad, int lo, int hi)
    {
        // Uses strict bounds, so a bad location equal to lo or hi does not count.
        return bad.Any(b => b > lo && b < hi);
    }

    private static int[] SetDiff(int[] a, int[] b)
    {
        // Keeps the entries of a not found in b, in a's order; the nested scan costs |a| × |b|
        // comparisons.
        var ret = new List<int>();
        for (int i = 0; i < a.Length; i++)
        {
            bool found = false;
            for (int j = 0; j < b.Length; j++)
            {
                if (b[j] == a[i]) { found = true; break; }
            }
            if (!found) ret.Add(a[i]);
        }
        return ret.ToArray();
    }

    private static double[] Fill(int n, double v)
    {
        var ret = new double[n];
        for (int i = 0; i < n; i++)
            ret[i] = v;
        return ret;
    }

    private static void FillRangeLinear(double[] arr, int lo, int hi, double vLo, double vHi)
    {
        // Fills [lo, hi] inclusive with a straight line from vLo at lo to vHi at hi, stopping at
        // the array end. lo = 10, hi = 14, vLo = 0 and vHi = 4 write 0, 1, 2, 3, 4. A zero or
        // negative range writes vLo at lo alone.
        int end = Math.Min(hi, arr.Length - 1);
        int range = hi - lo;
        if (range <= 0)
        {
            if (lo < arr.Length) arr[lo] = vLo;
            return;
        }
        for (int i = lo; i <= end; i++)
        {
            double t = (double)(i - lo) / (double)range;
            arr[i] = vLo + (vHi - vLo) * t;
        }
    }

    private static void FillRange(double[] arr, int lo, int hi, double v)
    {
        // Inclusive of hi and clipped to the last element.
        int end = hi < arr.Length ? hi : arr.Length - 1;
        for (int i = lo; i <= end; i++)
            arr[i] = v;
    }


    /// <summary>
    /// Build a piecewise‐linear interpolated envelope on every sample i from 0..n−1.
    /// - Before first peak (i < peakLocs[0]): envelope = raw[peakLocs[0]] (constant).
    /// - Between peakLocs[k] and peakLocs[k+1]: linear ramp from raw[peakLocs[k]] to raw[peakLocs[k+1]].
    /// - After last peak (i > peakLocs.Last()): envelope = raw[peakLocs.Last()] (constant).
    ///
    /// If peakLocs.Length == 0 → returns a copy of raw (no subtraction possible).
    /// </summary>
    private static double[] BuildEnvelope(double[] raw, int[] peakLocs)
    {
        int n = raw.Length;
        var envelope = new double[n];

        if (peakLocs.Length == 0)
        {
            // no peaks → envelope = original signal → subtraction yields zero
            Array.Copy(raw, envelope, n);
            return envelope;
        }

        if (peakLocs.Length == 1)
        {
            // only one peak → constant envelope over the whole signal
            double val = raw[peakLocs[0]];
            for (int i = 0; i < n; i++)
                envelope[i] = val;
            return envelope;
        }

        // 1) fill [0 .. peakLocs[0]) as constant = raw[ peakLocs[0] ]
        {
            // Peaks are assumed ascending; indices are clamped so that a peak at or beyond n reads
            // the last sample.
            int firstP = Math.Min(peakLocs[0], n - 1);
            double val0 = raw[firstP];
            for (int i = 0; i <= firstP; i++)
                envelope[i] = val0;
        }

        // 2) interpolate between each adjacent pair of peaks
        for (int k = 0; k < peakLocs.Length - 1; k++)
        {
            int pA = peakLocs[k];
            int pB = peakLocs[k + 1];
            // Out-of-order or repeated pairs are skipped, leaving their span to neighbouring
            // segments.
            if (pB <= pA) continue;

            double valA = raw[pA];
            double valB = raw[Math.Min(pB, n - 1)];
            int kEnd = Math.Min(pB, n - 1);
            int segLen = pB - pA; // length of interval

            // Each segment writes both of its end peaks, and the next segment rewrites the shared
            // peak with the same value, so the envelope passes exactly through raw at each peak.
            for (int i = pA; i <= kEnd; i++)
            {
                double t = (double)(i - pA) / (double)segLen;
                envelope[i] = valA + (valB - valA) * t;
            }
        }

        // 3) fill (lastPeak .. end) as constant = raw[peakLocs.Last()]
        {
            int lastP = Math.Min(peakLocs[peakLocs.Length - 1], n - 1);
            double valEnd = raw[lastP];
            for (int i = lastP; i < n; i++)
                envelope[i] = valEnd;
        }

        return envelope;
    }

    /// <summary>
    /// Build piecewise‐linear envelope from raw + peakLocs,
    /// then return (raw[i] - envelope[i]) for every i.
    /// </summary>
    private static double[] SubtractPeakEnvelope(double[] raw, int[] peakLocs)
    {
        // 1) build the envelope array (same length as raw)
        var env = BuildEnvelope(raw, peakLocs);

        // 2) subtract, sample by sample
        var result = new double[raw.Length];
        // Peaks at 0 and 10 with values 5 and 7 give an envelope of 6 at sample 5, so a raw value
        // of 4 there becomes −2. Points between peaks thus measure how far the signal dips below
        // the line joining them.
        for (int i = 0; i < raw.Length; i++)
            result[i] = raw[i] - env[i];

        return result;
    }

    /// <summary>
    /// Outputs of Process. The Full arrays have one value per input sample, with NaN where
    /// undefined. The Raw arrays have one entry per inter-beat interval of the peaks they were
    /// built from.
    /// </summary>
    public sealed class Result
    {
        public double[] BpmFull;
        public double[] HrvFull;
        public double[] Spo2Full;
        /// <summary>
        /// Loose-threshold peaks from the second pass, not the strict set used for BPM and HRV.
        /// </summary>
        public int[] PeakLocs;
        /// <summary>
        /// Per-sample combined template score from the second pass, the smaller of the two channel
        /// scores.
        /// </summary>
        public double[] ppgXCorr;
        public double[] ConfidenceShape;
        public double[] ConfidenceTime;
        public double[] ConfidenceMean;
        public double[] ConfidenceNeighbors;
        public double[] ConfidenceMag;
        public double[] BpmRaw;
        public double[] HrvRaw;
        public double[] Spo2Raw;
        /// <summary>
        /// Null when Process returns early for lack of peaks.
        /// </summary>
        public double[] SecondsRaw;
        public double[] IrNoDrift;
        public double[] RedNoDrift;
    }
}
