/*
 * Converts a binary recording of fixed 48-byte packets into text files, marker files and an EDF
 * file. ReadCacheBin decodes the header and the packets. It fills counter gaps by linear
 * interpolation, using disconnect counts parsed from sync.txt when present, and returns
 * per-channel sample lists at fixed multiples of the packet rate. ConvertToEdf runs the pipeline:
 * apnea markers and sync.txt first, then the packets, then PpgProcessor. When all sync files
 * exist, every channel is stretched and shifted to match a second recorder, found by
 * cross-correlating motion. Sham classification and WriteEdf run last, on the possibly realigned
 * samples.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using LibEDF_DotNet;
using System.Text.RegularExpressions;

namespace AirMaxConverter
{
/// <summary>
/// Static helpers only; the sole shared values are the disconnect offset constant and XorKey, which
/// are read and never written.
/// </summary>
static class AirMaxConverter
{
    /// <summary>
    /// Added to the count of real packets written so far when a disconnect entry is looked up by
    /// its packet index. With this value, an entry whose index is 102 matches the gap found while
    /// 100 real packets have been emitted.
    /// </summary>
    private const int DISCONNECT_MARKER_PACKET_OFFSET = 2;

    // ── File header ───────────────────────────────────────────────

    static readonly byte[] XorKey = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

    /// <summary>
    /// Reads the 16-bit little-endian header length and the version byte, then dispatches by
    /// version. Input under 3 bytes, or shorter than the declared length, throws
    /// InvalidDataException. Example: leading bytes 0x12 0x00 0x01 give a length of 18 and version
    /// 1.
    /// </summary>
    static FileHeader ParseFileHeader(byte[] data)
    {
        if (data.Length < 3) throw new InvalidDataException("File too short to contain a header");

        int headerLen = data[0] | (data[1] << 8);   // bytes 0-1: uint16 little-endian
        int version   = data[2];                     // byte  2:  uint8 version

        if (data.Length < headerLen)
            throw new InvalidDataException($"File shorter than declared header length ({headerLen} bytes)");

        switch (version)
        {
            case 1: return ParseHeaderV1(data, headerLen);
            // Unknown versions still yield a header. HeaderLength comes from the file, so packet
            // decoding goes on. RecordingStart is DateTime.MinValue, which ReadCacheBin checks to
            // skip logging the start time.
            default:
                Log.Warn($"Unknown file version {version}");
                return new FileHeader { FileVersion = version, HeaderLength = headerLen,
                    RecordingStart   = DateTime.MinValue,
                    TzOffsetMinutes  = 0,
                    DeviceIdHex      = "??:??:??:??:??:??" };
        }
    }

    /// <summary>
    /// Decodes the version-1 fields at fixed offsets; the 18-byte minimum covers the last MAC byte
    /// at offset 17. The DateTime constructor throws ArgumentOutOfRangeException when the stored
    /// date or time fields are out of range, so a damaged header aborts the conversion.
    /// </summary>
    static FileHeader ParseHeaderV1(byte[] data, int headerLength)
    {
        if (headerLength < 18) throw new InvalidDataException($"V1 header too short (expected 18 bytes, got {headerLength})");

        // Bytes 3-4:   year  (uint16 LE)
        int year = data[3] | (data[4] << 8);

        // Bytes 5-9:   month, day, hour, min, sec  (uint8 each)
        // Byte 10:     tzOffsetHours (int8, can be negative)
        // Byte 11:     tzMinutes     (uint8)
        int tzH = unchecked((sbyte)data[10]);
        // The sign of the hour byte also applies to the minutes. Example: hour byte 0xFB reads as
        // -5 and minutes 30, giving -5*60 - 30 = -330. An hour byte of 0 always adds the minutes,
        // so the result is then zero or positive.
        int tzM = data[11];
        int tzOffsetMinutes = tzH * 60 + (tzH >= 0 ? tzM : -tzM);

        // Bytes 12-17: XORed MAC address — XOR with key to recover
        byte[] mac = new byte[6];
        // Each stored byte is XORed with the matching XorKey byte, which has itself been XORed
        // with 1.
        for (int i = 0; i < 6; i++)
            mac[i] = (byte)(data[12 + i] ^ (byte)(XorKey[i] ^ 1));
        // Formats the bytes as six upper-case hex pairs joined by colons, the same shape as the
        // placeholder used for unknown versions.
        string devIdHex = string.Join(":", mac.Select(b => b.ToString("X2")));

        return new FileHeader
        {
            FileVersion     = 1,
            RecordingStart  = new DateTime(year, data[5], data[6], data[7], data[8], data[9]),
            TzOffsetMinutes = tzOffsetMinutes,
            DeviceIdHex     = devIdHex,
            HeaderLength    = headerLength,
        };
    }

    /// <summary>
    /// Decodes every complete 48-byte packet after the header into RawPacket objects. It then walks
    /// them in order to build Samples, inserting interpolated packets wherever the 8-bit counter
    /// skips. Per packet, the lists receive 2 T1, 2 T2, 4 IR and 4 Red values and 1 value for each
    /// slow channel, and PacketLoss receives one entry per packet slot. specialInterpolatedEntries
    /// holds (missed count, packet index) pairs that override the counter-derived gap size.
    /// </summary>
    static ReadResult ReadCacheBin(string filename, List<(int, int)> specialInterpolatedEntries)
    {
        byte[] data = File.ReadAllBytes(filename);
        FileHeader header = ParseFileHeader(data);

        // Builds a zone label such as UTC-05:30 from -330 minutes: 330/60 = 5 and 330%60 = 30,
        // each padded to two digits.
        string tz = "UTC" + (header.TzOffsetMinutes >= 0 ? "+" : "-") +
                    (Math.Abs(header.TzOffsetMinutes) / 60).ToString("D2") + ':' +
                    (Math.Abs(header.TzOffsetMinutes) % 60).ToString("D2");

        Log.Info($"File version : {header.FileVersion}");
        if (header.RecordingStart != DateTime.MinValue)
            Log.Info($"Recorded     : {header.RecordingStart:yyyy-MM-dd HH:mm:ss} {tz}");
        Log.Info($"Device ID    : {header.DeviceIdHex}");
        
        int dataOffset = header.HeaderLength;
        // packets keeps the decoded packets in file order; numPackets counts them for the final
        // log.
        List<RawPacket> packets = new List<RawPacket>();
        int numPackets = 0;
        // Only whole packets are read; a trailing fragment under 48 bytes is dropped. Example: an
        // 18-byte header in a 118-byte file gives packets at offsets 18 and 66, and the last 4
        // bytes are ignored. Packet layout: counter at 0, T1[1] and T2[1] at 1-4, battery 5-6,
        // temperature 7-8, accelerometer 9-14, four red/IR pairs 15-38, T1[0] and T2[0] 39-42,
        // noise float 43-46, light 47.
        for (int offset = dataOffset; offset + 48 <= data.Length; offset += 48)
        {
           
            int idx = offset;

            int cnt = data[idx++];

            int raw_t1_1 = (data[idx] | (data[idx + 1] << 8)); idx += 2;
            int raw_t2_1 = (data[idx] | (data[idx + 1] << 8)); idx += 2;

            int raw_batt = (data[idx] | (data[idx + 1] << 8)); idx += 2;
            // Scales the raw value by 6/4096; a raw 2048 gives 3.0.
            double battery = raw_batt * 2.0 * 3.0 / 4096.0;

            int raw_temp = (data[idx] | (data[idx + 1] << 8)); idx += 2;
            // The reading sits in the top 12 bits. After the shift, values of 2048 or more are
            // folded to negative 12-bit two's complement, then scaled by 1/16 around 25. Example:
            // raw 0x0100 gives 16, so 26.0; raw 0xFFF0 gives 4095, then -1, so 24.9375.
            raw_temp = raw_temp >> 4;
            if (raw_temp >= 2048) raw_temp -= 4096;
            double temp = raw_temp / 16.0 + 25.0;

            // Bit 0 of the first X byte carries the vibration flag and is masked out of the X
            // value, since & binds tighter than |.
            bool bit_vibr = ((data[idx] & 1) > 0);
            int accelx = (data[idx] & 0xFE | (data[idx + 1] << 8)); idx += 2;
            int accely = (data[idx] | (data[idx + 1] << 8)); idx += 2;
            int accelz = (data[idx] | (data[idx + 1] << 8)); idx += 2;

            // Read from a fixed offset rather than from idx, in the platform's byte order.
            float noise = BitConverter.ToSingle(data, offset + 43);

            int light = data[offset + 47];

            // The [0] values of T1 and T2 sit near the end of the packet, while the [1] values
            // follow the counter; output order is [0] then [1].
            int t1_0 = data[offset + 39] | (data[offset + 40] << 8);
            int t2_0 = data[offset + 41] | (data[offset + 42] << 8);
            long[] IR = new long[4];
            long[] R = new long[4];

            for (int i = 0; i < 4; i++)
            {
                // Each value is 18 bits, big-endian: the low two bits of the first byte become
                // bits 16-17. Example: bytes 0x01 0x02 0x03 give 0x010203 = 66051. Red comes
                // before IR in each 6-byte pair.
                long red = ((data[idx] & 3L) << 16 | (long)(data[idx + 1] << 8) | data[idx + 2]); idx += 3;
                long ir = ((data[idx] & 3L) << 16 | (long)(data[idx + 1] << 8) | data[idx + 2]); idx += 3;
                IR[i] = ir;
                R[i] = red;
            }
            // Accelerometer values and the T channels pass through ParseNum to become signed
            // 16-bit; the vibration bit is stored as 10000 or 0.
            RawPacket packet = new RawPacket
            {
                PacketNum = cnt,
                Battery = battery,
                Temp = temp,
                AccelX = ParseNum(accelx),
                AccelY = ParseNum(accely),
                AccelZ = ParseNum(accelz),
                isVibrating = bit_vibr ? 10000 : 0,
                Noise = noise,
                Light = light,
                IR = IR,
                Red = R,
            };
            packet.T1[0] = ParseNum(t1_0);
            packet.T1[1] = ParseNum(raw_t1_1);

            packet.T2[0] = ParseNum(t2_0);
            packet.T2[1] = ParseNum(raw_t2_1);

            packets.Add(packet);
            numPackets++;

        }

        // Second pass: real and interpolated packets are written into Samples in packet order, so
        // every list stays in step with the packet count at its fixed ratio.
        Samples samples = new Samples();
        List<int> packetLoss = new List<int>();       // one a packet: a gap's missed count at its first lost packet, else 0
        int? prevNum = null;
        RawPacket prevPacket = null;
        int realPacketsWritten = 0;
        int totalPackets = 0;
        foreach (RawPacket p in packets)
        {
            // missed stays 0 for the first packet and whenever the counter follows on directly.
            int missed = 0;
            if (prevNum.HasValue)
            {
                // Example: after counter 255 the next expected value is 0.
                int expected = (prevNum.Value + 1) % 256;     // packet_num wraps at 256
                if (p.PacketNum != expected)
                {
                    // A gap is matched to a disconnect entry by packet index. If one matches, its
                    // missed count replaces the counter difference, which can only express gaps
                    // from 1 to 255.
                    int disconnectIdx = specialInterpolatedEntries.FindIndex(e => e.Item2 == realPacketsWritten + DISCONNECT_MARKER_PACKET_OFFSET);
                    if (disconnectIdx >= 0)
                    {
                        missed = specialInterpolatedEntries[disconnectIdx].Item1;
                        Log.Error("Injecting time-based count of " + missed + " - Due to an AirMax disconnection during the recording, there may be a signal gap!");
                    }                       
                    else
                    {
                        // Counter difference with wrap-around. Example: expected 250, got 3, so
                        // 256 - 250 + 3 = 9 missing packets.
                        missed  = p.PacketNum > expected ? p.PacketNum - expected : 256 - expected + p.PacketNum;
                    }
                    // The gap's size goes in the slot of its first missing packet. The loop adds 0
                    // for each further missing packet (k > 1), keeping PacketLoss at one entry per
                    // packet slot.
                    packetLoss.Add(missed);
                    // Packets come at 12.5 per second, so a totalPackets of 250 logs 20.00 s.
                    float timeInSec = totalPackets / 12.5f;
                    int before = samples.AccelX.Count;
                    if (prevPacket is not null)
                    {
                        // IR and Red carry four values per packet, so a gap of missed packets
                        // needs missed*4 fill values.
                        int missedSlots = missed * 4;
                        for (int k = 1; k <= missed; k++)
                        {
                            // Fractions are evenly spaced strictly between the two real packets.
                            // Example: missed 3 gives 0.25, 0.5 and 0.75.
                            double alpha = (double)k / (missed + 1);
                            // -32768 marks an invalid T value. If either endpoint holds it, the
                            // fill stays -32768 instead of blending toward it.
                            bool t1a1Invalid = prevPacket.T1[1] == -32768 || p.T1[0] == -32768;
                            bool t2a2Invalid = prevPacket.T2[1] == -32768 || p.T2[0] == -32768;
                            // Each missing packet gets two equal T1 and two equal T2 values,
                            // interpolated from the previous packet's last value to this packet's
                            // first.
                            samples.T1.Add(t1a1Invalid ? -32768 : Lerp(prevPacket.T1[1], p.T1[0], alpha));
                            samples.T1.Add(t1a1Invalid ? -32768 : Lerp(prevPacket.T1[1], p.T1[0], alpha));
                            samples.T2.Add(t2a2Invalid ? -32768 : Lerp(prevPacket.T2[1], p.T2[0], alpha));
                            samples.T2.Add(t2a2Invalid ? -32768 : Lerp(prevPacket.T2[1], p.T2[0], alpha));
                            for (int j = 0; j < 4; j++)
                            {
                                // Fractions run across all fill slots of the gap, from the
                                // previous packet's last IR/Red value to this packet's first.
                                // Example: missed 2 gives 8 slots with fractions 1/9 to 8/9.
                                double alpha2 = (double)((k - 1) * 4 + j + 1) / (missedSlots + 1);
                                samples.IR.Add((long)Math.Round(Lerp(prevPacket.IR[3], p.IR[0], alpha2)));
                                samples.Red.Add((long)Math.Round(Lerp(prevPacket.Red[3], p.Red[0], alpha2)));
                            }
                            // Slow channels get one value per missing packet; isVibrating can
                            // become fractional between 0 and 10000.
                            samples.AccelX.Add(Lerp(prevPacket.AccelX, p.AccelX, alpha));
                            samples.AccelY.Add(Lerp(prevPacket.AccelY, p.AccelY, alpha));
                            samples.AccelZ.Add(Lerp(prevPacket.AccelZ, p.AccelZ, alpha));
                            samples.isVibrating.Add(Lerp(prevPacket.isVibrating, p.isVibrating, alpha));
                            samples.Noise.Add(Lerp(prevPacket.Noise, p.Noise, alpha));
                            samples.Battery.Add(Lerp(prevPacket.Battery, p.Battery, alpha));
                            samples.Temp.Add(Lerp(prevPacket.Temp, p.Temp, alpha));
                            samples.Light.Add(Lerp(prevPacket.Light, p.Light, alpha));
                            if (k > 1) packetLoss.Add(0);
                            totalPackets++;
                        }
                        // before and after bracket the accelerometer count, so the log shows how
                        // many slots this gap added.
                        int after = samples.AccelX.Count;
                        Log.Warn($"Missed {missed} packet(s) at real: {realPacketsWritten}, total:{totalPackets} ({timeInSec:F2}s) between #{prevNum.Value} and #{p.PacketNum} -- Before: {before}, after: {after}");
                    }
                    else
                    {
                        Log.Error($"LastValid is null!");
                    }

                }
            }
            // Updated only after gap filling, so each gap is bounded by the previous real packet,
            // never by an interpolated one.
            prevNum = p.PacketNum;
            prevPacket = p;


            // T1 and T2 are interleaved per packet as [0], [1].
            for (int ch = 0; ch < 2; ch++)
            {
                samples.T1.Add(p.T1[ch]);
                samples.T2.Add(p.T2[ch]);
            }

            samples.AccelX.Add(p.AccelX);
            samples.AccelY.Add(p.AccelY);
            samples.AccelZ.Add(p.AccelZ);
            samples.isVibrating.Add(p.isVibrating);
            samples.Noise.Add(p.Noise);
            samples.Battery.Add(p.Battery);
            samples.Temp.Add(p.Temp);
            samples.Light.Add(p.Light);
            for (int k = 0; k < 4; k++)
            {
                samples.IR.Add(p.IR[k]);
                samples.Red.Add(p.Red[k]);
            }
            packetLoss.Add(0);
            totalPackets++;
            // realPacketsWritten counts only decoded packets; it is the value disconnect entries
            // are matched against.
            realPacketsWritten++;
        }

        // shift t1/t2 to start at 0
        double t1_0_val = samples.T1[0];
        // Every T1 and T2 value, including -32768 markers, is reduced by the first sample of its
        // list. The file must hold at least one packet, or indexing the empty list throws.
        double t2_0_val = samples.T2[0];
        for (int i = 0; i < samples.T1.Count; i++) { samples.T1[i] -= t1_0_val; samples.T2[i] -= t2_0_val; }

        // despike IR/Red
        for (int i = 0; i < samples.IR.Count - 2; i++) { if (samples.IR[i + 1] < samples.IR[i] - 2000 && samples.IR[i + 1] < samples.IR[i + 2] - 2000) samples.IR[i + 1] = (samples.IR[i] + samples.IR[i + 2]) / 2; }
        // Both passes run left to right in place. A value more than 2000 below both neighbours is
        // replaced by their integer mean, and the corrected value then serves as left neighbour
        // for the next test. Only dips are removed, not peaks. Example: 100000, 97000, 100200
        // becomes 100000, 100100, 100200.
        for (int i = 0; i < samples.Red.Count - 2; i++) { if (samples.Red[i + 1] < samples.Red[i] - 2000 && samples.Red[i + 1] < samples.Red[i + 2] - 2000) samples.Red[i + 1] = (samples.Red[i] + samples.Red[i + 2]) / 2; }

        // The loss percentage uses totalPackets, which includes the interpolated packets, as its
        // denominator.
        int totalLost = packetLoss.Sum();
        Log.Ok($"Received {numPackets} packets, total with interpolation: {totalPackets}");
        if (totalLost > 0)
            Log.Warn($"Lost: {totalLost} packets ({100.0 * totalLost / totalPackets:F1}%)");
        else
            Log.Ok("No packet loss");

        // After a run, T1 holds two, IR four and Accel one value per packet slot.
        Log.Info($"T1: {samples.T1.Count} IR: {samples.IR.Count} Accel: {samples.AccelX.Count}");

        // PacketCount includes interpolated slots, so it matches the accelerometer list length.
        return new ReadResult
        {
            DeviceID = header.DeviceIdHex,
            Samples = samples,
            PacketLoss = packetLoss,
            PacketCount = totalPackets,
            RecordingStart = header.RecordingStart,
            TzOffsetMinutes = header.TzOffsetMinutes
        };
    }

    static List<double> InterpolateStimAreas(List<double> values, int increaseLength)
    {
        return new List<double>();
    }

    /// <summary>
    /// Reinterprets a 0-65535 value as signed 16-bit. Example: 65535 becomes -1 and 32768 becomes
    /// -32768.
    /// </summary>
    static int ParseNum(int raw)
    {
        if (raw <= 32767) return raw;
        return raw - 65536;
    }

    /// <summary>
    /// Linear blend: t of 0 returns a, t of 1 returns b.
    /// </summary>
    static double Lerp(double a, double b, double t) => a + (b - a) * t;

    // ── Filters ──────

    static double[] UniformFilter1d(double[] data, int window)
    {
        // A window of 0 or 1 returns a copy rather than averaging.
        if (window <= 1) return (double[])data.Clone();
        int n = data.Length;
        // The window covers half samples on each side, 2*half+1 in all, so an even window of 4
        // spans 5 samples. Near the ends the window is cut off and the sum is divided by the
        // samples present. Example: [1,2,3,4,5] with window 3 gives 1.5 at index 0 and 3 at index
        // 2. Range sums come from the prefix array, in O(n).
        int half = window / 2;
        double[] output = new double[n];
        double[] cumsum = new double[n + 1];
        for (int i = 0; i < n; i++) cumsum[i + 1] = cumsum[i] + data[i];
        for (int i = 0; i < n; i++)
        {
            int lo = Math.Max(0, i - half);
            int hi = Math.Min(n - 1, i + half);
            output[i] = (cumsum[hi + 1] - cumsum[lo]) / (hi - lo + 1);
        }
        return output;
    }
    /// <summary>
    /// Subtracts a centred moving average (77 samples on each side by default) from each value,
    /// leaving only the fast part of the signal.
    /// </summary>
    static double[] HighPassFilter(IList<long> data, int window = 155)
    {
        double[] x = data.Select(v => (double)v).ToArray();
        double[] smooth = UniformFilter1d(x, window);
        double[] output = new double[x.Length];
        for (int i = 0; i < x.Length; i++) output[i] = x[i] - smooth[i];
        return output;
    }

    /// <summary>
    /// Piecewise-linear resampling of (xOld, yOld) at xNew; xOld must be ascending and non-empty.
    /// Points at or before the first x take leftVal, at or after the last take rightVal, and exact
    /// hits take yOld. Example: xOld [0,1,2], yOld [10,20,40], xi 1.5: BinarySearch returns the
    /// complement of 2, so 20 + 20*0.5 = 30.
    /// </summary>
    static double[] Interp(double[] xNew, double[] xOld, double[] yOld, double leftVal, double rightVal)
    {
        double[] result = new double[xNew.Length];
        for (int i = 0; i < xNew.Length; i++)
        {
            double xi = xNew[i];
            if (xi <= xOld[0]) { result[i] = leftVal; continue; }
            if (xi >= xOld[xOld.Length - 1]) { result[i] = rightVal; continue; }

            int idx = Array.BinarySearch(xOld, xi);
            if (idx >= 0) { result[i] = yOld[idx]; continue; }
            idx = ~idx;
            double x0 = xOld[idx - 1], x1 = xOld[idx];
            double y0 = yOld[idx - 1], y1 = yOld[idx];
            result[i] = y0 + (y1 - y0) * (xi - x0) / (x1 - x0);
        }
        return result;
    }

    static double[] Linspace(double start, double stop, int num)
    {
        // A num of 0 or 1 returns just start.
        if (num <= 1) return new[] { start };
        double[] result = new double[num];
        // Endpoints are inclusive. Example: 0 to 9 with num 4 gives 0, 3, 6, 9.
        for (int i = 0; i < num; i++)
            result[i] = start + (stop - start) * i / (num - 1);
        return result;
    }

    /// <summary>
    /// Prefix sums with a leading 0: result[k] is the sum of the first k values, so a range sum is
    /// result[hi+1] - result[lo].
    /// </summary>
    static double[] CumSum(double[] a)
    {
        double[] result = new double[a.Length + 1];
        for (int i = 0; i < a.Length; i++)
            result[i + 1] = result[i] + a[i];
        return result;
    }

    /// <summary>
    /// Centred rolling maximum with the same clipped window as UniformFilter1d; cost grows with n
    /// times window.
    /// </summary>
    static double[] RollingMax(double[] data, int window)
    {
        int n = data.Length;
        int half = window / 2;
        double[] output = new double[n];
        for (int i = 0; i < n; i++)
        {
            int lo = Math.Max(0, i - half);
            int hi = Math.Min(n - 1, i + half);
            double max = data[lo];
            for (int j = lo + 1; j <= hi; j++)
                if (data[j] > max) max = data[j];
            output[i] = max;
        }
        return output;
    }

    static double[] RemoveImpulsiveSpikes(double[] data, double threshold)
    {
        // A sample is a spike when it differs from both neighbours by more than the threshold;
        // it is replaced by the mean of its neighbours. Two passes, only the first is counted.
        double[] output = (double[])data.Clone();
        // Replacement is in place, so a corrected sample is compared as a neighbour in the same
        // pass; the second pass re-tests against corrected values. The first and last samples are
        // never changed.
        int n = output.Length;
        int total = 0;
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 1; i < n - 1; i++)
            {
                if (Math.Abs(output[i] - output[i - 1]) > threshold && Math.Abs(output[i] - output[i + 1]) > threshold)
                {
                    output[i] = (output[i - 1] + output[i + 1]) * 0.5;
                    if (pass == 0) total++;
                }
            }
        }
        if (total > 0)
            Log.Warn($"Removed {total} impulsive spike(s) (threshold {threshold})");
        return output;
    }

    /// <summary>
    /// Linear resampling to targetLen that keeps both endpoints; equal lengths return the same
    /// array instance. Example: [0,10,20] to 5 gives ratio 0.5 and 0, 5, 10, 15, 20. A targetLen of
    /// 1 returns src[0].
    /// </summary>
    static double[] ResizeWindow(double[] src, int targetLen)
    {
        if (src.Length == targetLen) return src;
        double[] output = new double[targetLen];
        double ratio = (src.Length - 1.0) / Math.Max(targetLen - 1, 1);
        for (int i = 0; i < targetLen; i++)
        {
            double p = i * ratio;
            int A = (int)p;
            int B = Math.Min(A + 1, src.Length - 1);
            double frac = p - A;
            output[i] = src[A] * (1 - frac) + src[B] * frac;
        }
        return output;
    }

    /// <summary>
    /// Each position takes three consecutive zero crossings A, B and C. It compares segment B..C
    /// against A..B resized to the same length and stores their mean absolute difference in sim.
    /// sime is 1000 when the two intervals differ by more than 60% of C-B, or either lies outside
    /// 17..75 samples, else 0. Example: C-B 40 and B-A 30 give a limit of 24 and a difference of
    /// 10, so 0. Windows start at zc[2].
    /// </summary>
    static void ComputeShapeSimilarity(double[] acSignal, int[] zc, out double[] sim, out double[] sime)
    {
        int n = zc.Length - 4;
        sim = new double[n];
        sime = new double[n];

        for (int i = 0; i < n; i++)
        {
            int B = zc[3 + i];
            int C = zc[3 + i + 1];
            int A = zc[2 + i];

            int d1 = C - B;
            int d2 = B - A;
            double win = d1 * 0.6;
            if (Math.Abs(d1 - d2) > win || d1 < 17 || d1 > 75 || d2 < 17 || d2 > 75)
                sime[i] = 1000;
            else
                sime[i] = 0;

            // Bounds are clamped to the signal, so crossings beyond its end give shorter or empty
            // windows; empty windows score 0.
            int idx1Start = Math.Max(0, Math.Min(B, acSignal.Length - 1));
            int idx1End = Math.Max(0, Math.Min(C, acSignal.Length));
            int idx2Start = Math.Max(0, Math.Min(A, acSignal.Length - 1));
            int idx2End = Math.Max(0, Math.Min(B, acSignal.Length));
            double[] w1 = new double[idx1End - idx1Start];
            double[] w2 = new double[idx2End - idx2Start];
            Array.Copy(acSignal, idx1Start, w1, 0, w1.Length);
            Array.Copy(acSignal, idx2Start, w2, 0, w2.Length);

            if (w1.Length == 0 || w2.Length == 0)
            {
                sim[i] = 0;
                continue;
            }

            // The earlier segment is resized to the later one's length so the two compare sample
            // by sample.
            double[] w2Rs = ResizeWindow(w2, w1.Length);
            double sum = 0;
            for (int k = 0; k < w1.Length; k++) sum += Math.Abs(w1[k] - w2Rs[k]);
            sim[i] = sum / w1.Length;
        }
    }

    // ── SyncHelpers ────────────────────────────────────────────────────────────────

    static double[] FullArrayToSlow(double[] full, int totalSlow)
    {
        // Fills NaN gaps, then resamples to totalSlow points. Leading NaNs copy the first valid
        // value, trailing ones copy the last, and interior ones interpolate linearly between the
        // nearest valid neighbours. Example: [NaN, 2, NaN, 6, NaN] becomes [2, 2, 4, 6, 6]. An
        // all-NaN input returns totalSlow zeros.
        int n = full.Length;
        double[] filled = new double[n];

        // Find first and last valid indices
        int firstValid = -1, lastValid = -1;
        for (int i = 0; i < n; i++)
        {
            if (!double.IsNaN(full[i])) { firstValid = i; break; }
        }
        for (int i = n - 1; i >= 0; i--)
        {
            if (!double.IsNaN(full[i])) { lastValid = i; break; }
        }
        if (firstValid < 0) return new double[totalSlow];

        for (int i = 0; i < n; i++)
        {
            if (!double.IsNaN(full[i]))
                filled[i] = full[i];
            else if (i < firstValid)
                filled[i] = full[firstValid];
            else if (i > lastValid)
                filled[i] = full[lastValid];
            else
            {
                // Interior gap — linear interpolate
                int prev = i - 1;
                while (prev >= 0 && double.IsNaN(full[prev])) prev--;
                int next = i + 1;
                while (next < n && double.IsNaN(full[next])) next++;
                double frac = (double)(i - prev) / (next - prev);
                filled[i] = full[prev] + (full[next] - full[prev]) * frac;
            }
        }

        // Downsample to totalSlow using linear interpolation
        double[] slow = new double[totalSlow];
        for (int i = 0; i < totalSlow; i++)
        {
            // Both ends align: with n 5 and totalSlow 3, the source positions are 0, 2 and 4.
            double srcF = (double)i * (n - 1) / Math.Max(totalSlow - 1, 1);
            int lo = (int)srcF;
            int hi = Math.Min(lo + 1, n - 1);
            double tt = srcF - lo;
            slow[i] = filled[lo] * (1 - tt) + filled[hi] * tt;
        }

        return slow;
    }

    static double[] BuildBadChannel(double[] full, int totalSlow)
    {
        // Marks NaN samples as 1 and others as 0. It then picks the nearest source sample for each
        // of totalSlow points, using the same end-aligned mapping as FullArrayToSlow. Example: n 5
        // and totalSlow 2 read indices 0 and 4.
        int n = full.Length;
        double[] badFull = new double[n];
        for (int i = 0; i < n; i++)
            badFull[i] = double.IsNaN(full[i]) ? 1.0 : 0.0;

        double[] bad = new double[totalSlow];
        for (int i = 0; i < totalSlow; i++)
        {
            int srcIdx = (int)Math.Round((double)i * (n - 1) / Math.Max(totalSlow - 1, 1));
            srcIdx = Math.Max(0, Math.Min(srcIdx, n - 1));
            bad[i] = badFull[srcIdx];
        }
        return bad;
    }

    // ── WriteEDF ──────────────────────────────────────────────────────────────────

    static void WriteEdf(string folder,
        Samples samples, int packetCount, List<int> packetLoss,
        DateTime recordingStart, int tzOffsetMinutes,
        double[] spo2Full, double[] bpmFull, double[] ppgRedNoDrift, double[] ppgIRNoDrift,
        double[] ppgConfidenceShape, double[] ppgConfidenceTime, double[] ppgConfidenceMean,
        double[] ppgConfidenceNeighbors, double[] ppgConfidenceMag,
        string deviceID)
    {
        // Each record covers 2 seconds and holds 50 T1 samples; samples left after the last full
        // record are dropped. Example: 1234 T1 values give 24 records.
        int numRecords = samples.T1.Count / 50;

        // Zone label without a colon, e.g. UTC-0530 for -330 minutes; it is used in the recording
        // field and in the file name.
        string tz2 = "UTC" + (tzOffsetMinutes >= 0 ? "+" : "-") +
                    (Math.Abs(tzOffsetMinutes / 60)).ToString("D2") +
                    (Math.Abs(tzOffsetMinutes) % 60).ToString("D2");
        string startDT = recordingStart.ToString($"yyyyMMdd HHmmss") + " " + tz2;
        string fileDT = recordingStart.ToString($"yyyyMMdd_HHmmss_{tz2}");
        string outFile = Path.Combine(folder, "AirMax " + fileDT + ".edf");

        // The largest absolute value of each drift-free PPG trace sets its symmetric physical
        // range below.
        double irMax = Math.Max(Math.Abs(ppgIRNoDrift.Min()),Math.Abs(ppgIRNoDrift.Max())); // used for the IR physical range
        double redMax = Math.Max(Math.Abs(ppgRedNoDrift.Min()), Math.Abs(ppgRedNoDrift.Max()));

        // Resample Light (stim activations from device) to numRecords*2
        double[] light = samples.Light.ToArray();
        // Light, one value per packet, is linearly resampled to 2 values per record over its index
        // range, holding the end values outside it.
        double[] lightResamp = Interp(Linspace(0, light.Length - 1, numRecords * 2),
                              Enumerable.Range(0, light.Length).Select(i => (double)i).ToArray(),
                              light, light[0], light[light.Length - 1]);

        // EDF signal definitions
        List<string> labels = new() { "T1", "T2", "IR_HP", "RED_HP", "Accel_X", "Accel_Y", "Accel_Z", "Noise", "Battery", "Temp", "PktLoss", "Light", "Motor" };
        // Samples per 2-second record, not Hz: 50 means 25 Hz, 100 means 50 Hz, 25 means 12.5 Hz
        // and 2 means 1 Hz. Every list here, plus pmin, pmax, dmin and dmax, must stay in the
        // order of labels and of the writes in the record loop.
        List<int> fs  = new() { 50, 50, 100, 100, 25, 25, 25, 25, 25, 25, 25, 2, 25 };
        // Physical range for IR/Red: sized to the actual signal amplitude (10% headroom).
        int irHpRange  = (int)(irMax  * 1.1);
        // 10% headroom, truncated to int. Example: irMax 4000 gives a range of -4400..4400.
        int redHpRange = (int)(redMax * 1.1);
        List<int> pmin = new() { -2048,-2048, -irHpRange, -redHpRange, -32768, -32768, -32768,     0, 0,  0, -32768, 0, -32768 };
        List<int> pmax = new() {  2048, 2048,  irHpRange,  redHpRange,  32767,  32767,  32767,    10, 5, 50,  32767, 255, 32767 };
        List<int> dmin = new(), dmax = new();
        // The 13 fixed signals all use the full int16 digital range.
        for (int i = 0; i < 13; i++) { dmin.Add(-32768); dmax.Add(32767); }
        // Optional signals are appended in the order SpO2, BPM, then the five confidence traces.
        // The record loop writes them in the same order, each at 100 samples per record.
        if (spo2Full != null) { labels.Add("SpO2"); fs.Add(100); pmin.Add(-1); pmax.Add(110); dmin.Add(-32768); dmax.Add(32767); }
        if (bpmFull  != null) { labels.Add("BPM");  fs.Add(100); pmin.Add(-1); pmax.Add(300); dmin.Add(-32768); dmax.Add(32767); }
        if (ppgConfidenceShape != null) { labels.Add("PPG_SHAPE"); fs.Add(100); pmin.Add(0); pmax.Add(1); dmin.Add(-32768); dmax.Add(32767); }
        if (ppgConfidenceTime != null) { labels.Add("PPG_TIME"); fs.Add(100); pmin.Add(0); pmax.Add(1); dmin.Add(-32768); dmax.Add(32767); }
        if (ppgConfidenceMean != null) { labels.Add("PPG_MEAN"); fs.Add(100); pmin.Add(0); pmax.Add(1); dmin.Add(-32768); dmax.Add(32767); }
        if (ppgConfidenceNeighbors != null) { labels.Add("PPG_NEIG"); fs.Add(100); pmin.Add(0); pmax.Add(1); dmin.Add(-32768); dmax.Add(32767); }
        if (ppgConfidenceMag != null) { labels.Add("PPG_MAG"); fs.Add(100); pmin.Add(0); pmax.Add(1); dmin.Add(-32768); dmax.Add(32767); }
        int nSig = labels.Count;

        // FileMode.Create overwrites an existing output file of the same name.
        using var fs2 = new FileStream(outFile, FileMode.Create);
        using var w = new BinaryWriter(fs2);

        // The fixed header fields total 8+80+80+8+8+8+44+8+8+4 = 256 bytes. Each signal adds
        // 16+80+8+8+8+8+8+80+8+32 = 256 bytes, which gives the header size written below as 256 +
        // nSig*256.
        WriteAscii(w, "0       ", 8);                                                           // version   8
        WriteAscii(w, "AirMax " + deviceID, 80);                                                // local ID  80
        WriteAscii(w, "AirMax " + startDT, 80);                                                 // recording 80
        // EDF start date and time use dd.MM.yy and HH.mm.ss, with dots as separators.
        WriteAscii(w, recordingStart.ToString("dd.MM.yy"), 8);                                  // startdate 8
        WriteAscii(w, recordingStart.ToString("HH.mm.ss"), 8);                                  // starttime 8
        WriteAscii(w, (256 + nSig * 256).ToString(), 8);                                        // header    8
        WriteAscii(w, " ", 44);                                                                  // reserved  44
        WriteAscii(w, numRecords.ToString(), 8);                                                // nrecords  8
        WriteAscii(w, "2       ", 8);                                                           // duration  8
        WriteAscii(w, nSig.ToString(), 4);                                                      // nsignals  4

        // Field labels
        foreach (var label in labels) WriteAscii(w, label, 16);
        // Transducer types (types 80 — empty)
        for (int i = 0; i < nSig; i++) WriteAscii(w, " ", 80);
        // Phys dims (type 8 — empty)
        for (int i = 0; i < nSig; i++) WriteAscii(w, " ", 8);
        // minPhys (type 8)
        foreach (double v in pmin) WriteAscii(w, v.ToString(), 8);
        // maxPhys
        foreach (double v in pmax) WriteAscii(w, v.ToString(), 8);
        // minDigit (type 8)
        foreach (int v in dmin) WriteAscii(w, v.ToString(), 8);
        // maxDigit
        foreach (int v in dmax) WriteAscii(w, v.ToString(), 8);
        // prefiltering (type 80 — empty)
        for (int i = 0; i < nSig; i++) WriteAscii(w, " ", 80);
        // nsamples (type 8 — sample counts per signal)
        foreach (int v in fs) WriteAscii(w, v.ToString(), 8);
        // reserved (type 32 — empty)
        for (int i = 0; i < nSig; i++) WriteAscii(w, " ", 32);

        // Signals already in int16 units are rounded and clamped by ClipToInt16. The others go
        // through Prescale, which maps the header's physical range onto -32768..32767.
        short[] t1Out     = ClipToInt16(samples.T1);                                               // int16
        short[] t2Out     = ClipToInt16(samples.T2);                                               // int16
        short[] irOut     = Prescale(ppgIRNoDrift, -irHpRange, irHpRange);                         // dynamic range
        short[] redOut    = Prescale(ppgRedNoDrift, -redHpRange, redHpRange);                      // dynamic range
        short[] accXout   = ClipToInt16(samples.AccelX);                                           // int16
        short[] accYout   = ClipToInt16(samples.AccelY);                                           // int16
        short[] accZout   = ClipToInt16(samples.AccelZ);                                           // int16
        short[] noiseOut  = Prescale(samples.Noise.ToArray(), 0, 10);                              // range 0-10
        short[] battOut   = Prescale(samples.Battery.ToArray(), 0, 5);                             // range 0-5
        short[] tempOut   = Prescale(samples.Temp.ToArray(), 0, 50);                               // range 0-50
        // Loss counts are written raw: a gap of 5 appears as a single 5 at its first slot, with
        // zeros around it.
        short[] pktOut    = ClipToInt16(packetLoss.Select(v => (double)v));                        // int16
        short[] lightOut  = Prescale(lightResamp, 0, 255);                                         // range 0-255
        short[] vibOut    = ClipToInt16(samples.isVibrating);                                      // int16
        short[]? sConfShape = ppgConfidenceShape != null ? Prescale(ppgConfidenceShape, 0, 1) : null;
        short[]? sConfTime = ppgConfidenceTime != null ? Prescale(ppgConfidenceTime, 0, 1) : null;
        short[]? sConfMean = ppgConfidenceMean != null ? Prescale(ppgConfidenceMean, 0, 1) : null;
        short[]? sConfNeig = ppgConfidenceNeighbors != null ? Prescale(ppgConfidenceNeighbors, 0, 1) : null;
        short[]? sConfMag = ppgConfidenceMag != null ? Prescale(ppgConfidenceMag, 0, 1) : null;
        short[]? spo2Out  = spo2Full != null ? Prescale(spo2Full, -1, 110) : null;    // range -1-110
        short[]? bpmOut   = bpmFull != null ? Prescale(bpmFull, -1, 300) : null;      // range -1-300

        // Each record writes every signal's block in header order. WriteInt16Array writes zeros
        // past the end of an array, so a shorter signal is padded in later records.
        for (int r = 0; r < numRecords; r++)
        {
            // T1 & T2 (50 samples/record)
            WriteInt16Array(w, t1Out,  r * 50,  50);
            WriteInt16Array(w, t2Out,  r * 50,  50);
            // IR & RED (100 samples/record)
            WriteInt16Array(w, irOut,  r * 100, 100);
            WriteInt16Array(w, redOut, r * 100, 100);
            // Others (25 samples/record)
            WriteInt16Array(w, accXout,   r * 25,  25);
            WriteInt16Array(w, accYout,   r * 25,  25);
            WriteInt16Array(w, accZout,   r * 25,  25);
            WriteInt16Array(w, noiseOut,  r * 25,  25);
            WriteInt16Array(w, battOut,   r * 25,  25);
            WriteInt16Array(w, tempOut,   r * 25,  25);
            WriteInt16Array(w, pktOut,    r * 25,  25);
            // Light (2 samples/record)
            WriteInt16Array(w, lightOut,  r * 2,  2);
            // Motor (25 samples/record)
            WriteInt16Array(w, vibOut,   r * 25,  25);
            // SpO2 & BPM (100 samples/record)
            if (spo2Out != null) WriteInt16Array(w, spo2Out, r * 100, 100);
            if (bpmOut  != null) WriteInt16Array(w, bpmOut,  r * 100, 100);
            // Confidence Shape
            if (sConfShape != null) WriteInt16Array(w, sConfShape, r * 100, 100);
            // Confidence Time
            if (sConfTime != null) WriteInt16Array(w, sConfTime, r * 100, 100);
            // Confidence Mean
            if (sConfMean != null) WriteInt16Array(w, sConfMean, r * 100, 100);
            // Confidence Neighbors
            if (sConfNeig != null) WriteInt16Array(w, sConfNeig, r * 100, 100);
            // Confidence Mag
            if (sConfMag != null) WriteInt16Array(w, sConfMag, r * 100, 100);
        }
    }

    /// <summary>
    /// Writes a fixed-width field: longer text is cut and shorter text is padded with spaces.
    /// Encoding.ASCII turns non-ASCII characters into '?'.
    /// </summary>
    static void WriteAscii(BinaryWriter w, string s, int width)
    {
        if (s.Length > width) s = s.Substring(0, width);
        byte[] bytes = System.Text.Encoding.ASCII.GetBytes(s);
        w.Write(bytes);
        for (int i = bytes.Length; i < width; i++) w.Write((byte)' ');
    }

    /// <summary>
    /// BinaryWriter writes each short little-endian, as EDF data records require; indexes past the
    /// array end write 0.
    /// </summary>
    static void WriteInt16Array(BinaryWriter w, short[] arr, int start, int count)
    {
        for (int i = start; i < start + count; i++)
            w.Write(i < arr.Length ? arr[i] : (short)0);
    }

    /// <summary>
    /// Rounds with Math.Round's default to-even rule, then clamps. Example: 2.5 becomes 2 and 40000
    /// becomes 32767.
    /// </summary>
    static short[] ClipToInt16(IEnumerable<double> values)
    {
        return values.Select(v => {
            int rounded = (int)Math.Round(v);
            rounded = Math.Max(-32768, Math.Min(32767, rounded));
            return (short)rounded;
        }).ToArray();
    }

    /// <summary>
    /// Linear map from pmin..pmax to -32768..32767, then clamped, so values outside the range
    /// saturate. Example: battery 3.0 in 0..5 gives 0.6*65535 - 32768 = 6553.
    /// </summary>
    static short[] Prescale(double[] arr, double pmin, double pmax)
    {
        return arr.Select(v => {
            int val = (int)Math.Round((v - pmin) / (pmax - pmin) * 65535.0 - 32768.0);
            val = Math.Max(-32768, Math.Min(32767, val));
            return (short)val;
        }).ToArray();
    }

    /// <summary>
    /// Resamples to round(n * stretchRatio) points, keeping the first and last values at the ends
    /// and interpolating linearly between. Example: 5 values with ratio 2 give 10 points at source
    /// positions i*4/9.
    /// </summary>
    static double[] Interp1(double[] data, double stretchRatio)
    {
        int n = data.Length;
        int outLen = (int)Math.Round(n * stretchRatio);
        double[] output = new double[outLen];

        for (int i = 0; i < outLen; i++)
        {
            double x = (double)i / (outLen - 1) * (n - 1);
            int x0 = (int)Math.Floor(x);
            int x1 = (int)Math.Ceiling(x);
            // At whole-number positions Floor and Ceiling match, and the sample is copied
            // directly.
            if (x0 == x1) 
            { 
                output[i] = data[x0]; 
                continue; 
            }
            double t = x - x0;
            output[i] = data[x0] * (1.0 - t) + data[x1] * t;
        }
        return output;
    }

    /// <summary>
    /// Least-squares slope of y on x. Example: x [0,1,2], y [1,3,5] gives 2. If all x are equal,
    /// both sums are 0 and the result is NaN.
    /// </summary>
    static double PolyfitSlope(long[] x, long[] y)
    {
        int n = x.Length;
        double sumX = 0, sumY = 0;
        for (int i = 0; i < n; i++) { sumX += x[i]; sumY += y[i]; }
        double xMean = sumX / n; double yMean = sumY / n;
        double num = 0, den = 0;
        for (int i = 0; i < n; i++)
        {
            double dx = x[i] - xMean;
            num += dx * (y[i] - yMean);
            den += dx * dx;
        }
        return num / den;
    }

    static double[] Normalize(double[] data)
    {
        // z-score: subtract mean, divide by std
        int n = data.Length;
        double mean = 0;
        for (int i = 0; i < n; i++) { mean += data[i]; }
        mean = mean / n;
        double std = 0;
        for (int i = 0; i < n; i++) { var d = (data[i] - mean); std += d * d; }
        // Uses the sample deviation, dividing by n-1. Example: [1,2,3] has mean 2 and deviation 1,
        // giving -1, 0, 1.
        std = Math.Sqrt(std / (n - 1));
        double[] result = new double[n];
        for (int i = 0; i < n; i++) result[i] = (data[i] - mean) / std;
        return result;
    }

    /// <summary>
    /// Classifies each stim marker as real or sham by the motion around it, then writes shams.mrk
    /// and sham_regions.mrk. Motion per packet is the summed absolute change of the three axes to
    /// the next packet; the last value stays 0. Marker times map to packets at 12.5 per second.
    /// </summary>
    static void WriteShamsMarker(string folder, string stimMrkPath, List<double> accelX, List<double> accelY, List<double> accelZ)
    {
        int n = accelX.Count;
        double[] diff = new double[n];
        for (int i = 0; i < n - 1; i++)
            diff[i] = Math.Abs(accelX[i + 1] - accelX[i]) +
                      Math.Abs(accelY[i + 1] - accelY[i]) +
                      Math.Abs(accelZ[i + 1] - accelZ[i]);

        var culture = System.Globalization.CultureInfo.InvariantCulture;
        // Matches lines of the form start s-end s plus any trailing text; lines that don't match
        // are treated as headers.
        var regex = new Regex(@"^(\d+(?:\.\d+)?)s-(\d+(?:\.\d+)?)s(.*)$");

        var outputLines = new List<string>();
        var regionInfos = new List<(double endSec, bool isSham)>();
        int shamCount = 0, realCount = 0;

        foreach (string line in File.ReadAllLines(stimMrkPath))
        {
            Match m = regex.Match(line);
            if (!m.Success)
            {
                // Color and Name header lines are replaced with fixed values; other non-marker
                // lines are copied as they are.
                if (line.StartsWith("[Color"))
                    outputLines.Add("[Color = #FF0000]");
                else if (line.StartsWith("[Name"))
                    outputLines.Add("[Name = AirMax shams]");
                else
                    outputLines.Add(line);
                continue;
            }

            double timeSec = double.Parse(m.Groups[1].Value, culture);

            // Example: a marker at 10.0 s gives packet 125. The in-peak window is 119-131, the
            // left flank 107-118 and the right flank 132-143, each clipped to the recording.
            int peakIdx = (int)Math.Round(timeSec * 12.5);
            int inPeakStart  = Math.Max(0, peakIdx - 6);
            int inPeakEnd    = Math.Min(n - 1, peakIdx + 6);
            int outPeakStart = Math.Max(0, peakIdx - 18);
            int outPeakEnd   = Math.Min(n - 1, peakIdx + 18);
            int leftFlankEnd    = Math.Max(0, peakIdx - 6 - 1);
            int rightFlankStart = Math.Min(n - 1, peakIdx + 6 + 1);

            double inPeakActivity = 0, leftFlankActivity = 0, rightFlankActivity = 0;
            for (int i = inPeakStart; i <= inPeakEnd; i++) inPeakActivity += diff[i];
            for (int i = outPeakStart; i <= leftFlankEnd; i++) leftFlankActivity += diff[i];
            for (int i = rightFlankStart; i <= outPeakEnd; i++) rightFlankActivity += diff[i];

            // A real stim shows in-peak motion of more than twice the motion on each side
            bool isSham = !(inPeakActivity > 2 * leftFlankActivity) || !(inPeakActivity > 2 * rightFlankActivity);
            regionInfos.Add((timeSec, isSham));

            if (isSham)
            {
                // A sham becomes a zero-length marker at its start time; real markers keep their
                // original line.
                outputLines.Add($"{timeSec.ToString("F2", culture)}s-{timeSec.ToString("F2", culture)}s, #ffff0000, SHAM");
                shamCount++;
            }
            else
            {
                outputLines.Add(line);
                realCount++;
            }
        }

        File.WriteAllLines(Path.Combine(folder, "shams.mrk"), outputLines);
        Log.Info($"Written shams.mrk ({shamCount} shams, {realCount} real)");

        // sham_regions.mrk
        if (regionInfos.Count > 0)
        {
            // Writes a segment each time the classification flips, from the last flip time to this
            // marker's start, labelled with the state before the flip. A final segment runs to the
            // end of the recording. Example: real at 5, sham at 10 and real at 30 give 0-10 NO
            // SHAM, 10-30 SHAM, then 30-end NO SHAM.
            var regionLines = new List<string> { "ZMAX MARKER FILE", "[Color = #FF0000]", "[Name = Sham regions]" };
            bool prevSham = false;
            double prevSec = 0;
            foreach (var (endSec, isSham) in regionInfos)
            {
                if (isSham != prevSham)
                {
                    regionLines.Add($"{prevSec.ToString("F2", culture)}s-{endSec.ToString("F2", culture)}s, {(prevSham ? "#ffff0000, SHAM" : "#ff00ff00, NO SHAM")}");
                    prevSec = endSec;
                    prevSham = isSham;
                }
            }
            // Recording length in seconds, from the accelerometer count at 12.5 per second.
            double totalSec = n / 12.5;
            regionLines.Add($"{prevSec.ToString("F2", culture)}s-{totalSec.ToString("F2", culture)}s, {(prevSham ? "#ffff0000, SHAM" : "#ff00ff00, NO SHAM")}");
            File.WriteAllLines(Path.Combine(folder, "sham_regions.mrk"), regionLines);
            Log.Info($"Written sham_regions.mrk");
        }
    }

    static void WriteTxtData(string filename, IEnumerable<double> data)
    {
        // One value per line, formatted with G in the current culture.
        File.WriteAllLines(filename, data.Select(v => v.ToString("G")).ToArray());
    }
    static void WritePeakTxt(string filename, double[] rawValues)
    {
        // NaN values are written as -1; a null array writes no file at all.
        if (rawValues != null)
            File.WriteAllLines(filename,
                rawValues.Select(v => double.IsNaN(v) ? "-1" : v.ToString("G")).ToArray());
    }
    /// <summary>
    /// Opens the EDF file, reads its signals and keeps only the first; the reader is disposed
    /// before returning.
    /// </summary>
    static EDFSignal GetZMaxEDF(string Filename)
    {
        EDFSignal signal;
        using (EDFReader reader = new EDFReader(File.Open(Filename, FileMode.Open)))
        {
            signal = reader.ReadSignals()[0];
        }
        return signal;
    }

    /// <summary>
    /// Runs one conversion, with all outputs in the input file's folder. Order matters: disconnect
    /// entries from sync.txt must exist before ReadCacheBin, and PPG results are computed on
    /// unaligned samples. Alignment rewrites the samples and PPG traces in place before sham
    /// classification and WriteEdf read them.
    /// </summary>
    static void ConvertToEdf(string binFilename, string apneaMrkFilename)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(binFilename))!;
        string irTxt = Path.Combine(folder, "ir.txt");
        string redTxt = Path.Combine(folder, "red.txt");
        string spo2Txt = Path.Combine(folder, "spo2_calc.txt");
        string bpmTxt = Path.Combine(folder, "bpm.txt");
        string hrvTxt = Path.Combine(folder, "hrv.txt");
        string secTxt = Path.Combine(folder, "seconds.txt");
        string stimMrk = Path.Combine(folder, "stim.mrk");

        // checking if we have the ZMax data along with sync files
        string zmaxX = Path.Combine(folder, "dX.edf");
        string zmaxY = Path.Combine(folder, "dY.edf");
        string zmaxZ = Path.Combine(folder, "dZ.edf");
        string zmaxsync = Path.Combine(folder, "zmaxsync.txt");
        string syncFile = Path.Combine(folder, "sync.txt");
        string ppgxcorrTxt = Path.Combine(folder, "ppgxcorr.txt");

        // Alignment runs only when sync.txt, zmaxsync.txt and all three axis EDF files exist;
        // disconnect entries are still read from sync.txt without them.
        bool sync = false;
        // checking if there were disconnections during the recording, because they leave a gap in the data

        int disconnectionsNum = 0;
        List<(int, int)> specialInterpolatedEntries = new();
        var apneaStarts = new List<double>();
        var apneaEnds = new List<double>();

        // Apnea events: read the same "seconds-seconds" format stim.mrk uses, ignoring the description.
        if (File.Exists(apneaMrkFilename))
        {
            // Each line containing s- yields one start/end pair. Example: '12.5s-20.0s, apnea' is
            // cut at the comma, loses every s and splits at '-' into 12.5 and 20.0.
            foreach (var line in File.ReadAllLines(apneaMrkFilename))
            {
                if (!line.Contains("s-")) continue;
                string[] range = line.Split(',')[0].Trim().Replace("s", "").Split('-');
                double t1 = double.Parse(range[0], System.Globalization.CultureInfo.InvariantCulture);
                double t2 = double.Parse(range[1], System.Globalization.CultureInfo.InvariantCulture);
                apneaStarts.Add(t1);
                apneaEnds.Add(t2);
            }
        }

        if (File.Exists(syncFile))
        {
            if (File.Exists(zmaxsync) && File.Exists(syncFile)
                && File.Exists(zmaxX) && File.Exists(zmaxY) && File.Exists(zmaxZ))
            {
                sync = true;
                Log.Info("ZMax EDF files and sync files found in the same folder. The output will be aligned to ZMax data.");
            }
            // Every INTERPOLATED_COUNT_WITH_MILLISECONDS line counts as a disconnection, but it
            // becomes an entry only when fields 1 and 2 parse as integers. Example: a line with
            // fields 30 and 102 adds (30, 102).
            foreach (var line in File.ReadLines(syncFile))
            {
                if (line.StartsWith("INTERPOLATED_COUNT_WITH_MILLISECONDS")){
                    Log.Error("Disconnection was logged");
                    disconnectionsNum++;
                }
                var parts = line.Split(' ');
                if (line.StartsWith("INTERPOLATED_COUNT_WITH_MILLISECONDS") && parts.Length >= 3 &&
                    int.TryParse(parts[1], out int missedCount) &&
                    int.TryParse(parts[2], out int packetIndex))
                {
                    specialInterpolatedEntries.Add((missedCount, packetIndex));
                }
            }
        }

        // The else pairs with the inner if, so only the sync case gets the extra warning.
        if (disconnectionsNum > 0)
            if (sync)
                Log.Warn("There were " + disconnectionsNum + " disconnections during the recording, consequently an equal number of gaps are present. The synchronization will not be perfect!");
            else
                Log.Warn("There were " + disconnectionsNum + " disconnections during the recording, consequently an equal number of gaps are present.");

        Log.Info($"Reading {binFilename}...");
        ReadResult result = ReadCacheBin(binFilename,specialInterpolatedEntries);

        // 0.08 s per packet slot, interpolated slots included.
        Log.Ok($"Duration: {result.PacketCount * 0.08:F2} seconds");

        // Write IR/RED raw as text
        Log.Info($"Writing {irTxt}...");
        WriteTxtData(irTxt, result.Samples.IR.Select(v => (double)v));
        Log.Info($"Writing {redTxt}...");
        WriteTxtData(redTxt, result.Samples.Red.Select(v => (double)v));

        // Calculate BPM, HRV and SpO2
        Log.Info("Calculating BPM, HRV, SpO2...");
        // Red and IR go in at four values per packet. The PPG traces returned are later aligned
        // with the same stretch and offset as the samples.
        var ppg  = PpgProcessor.Process(
            result.Samples.Red.Select(v => (double)v).ToArray(),
            result.Samples.IR.Select(v => (double)v).ToArray(),
            apneaStarts,
            apneaEnds);
        if (ppg.BpmRaw.Length > 0)
            Log.Ok($"BPM: {ppg.BpmRaw.Length} beats, mean {ppg.BpmRaw.Average():F1} BPM");
        if (ppg.Spo2Raw.Length > 0)
        {
            var validSpo2 = ppg.Spo2Raw.Where(x => !double.IsNaN(x));
            if (validSpo2.Any())
                Log.Ok($"SpO2: {ppg.Spo2Raw.Length} values, mean {validSpo2.Average():F1}%");
            else
                Log.Ok($"SpO2: no valid values");
        }

        // Align to the ZMax data: the stretch ratio comes from the sync counters,
        // the offset from cross-correlating the accelerometer activity of both devices
        if (sync){
            EDFSignal zmaxSigX = GetZMaxEDF(zmaxX);
            EDFSignal zmaxSigY = GetZMaxEDF(zmaxY);
            EDFSignal zmaxSigZ = GetZMaxEDF(zmaxZ);
            // Motion is the summed absolute change of the three axes per sample, and the final
            // element stays 0. The same trace is built from the device's own accelerometer below.
            double[] zmaxMotion = new double[zmaxSigX.Samples.Length];
            for (int i = 0; i < zmaxMotion.Length - 1; i++)
                zmaxMotion[i] = Math.Abs(zmaxSigX.Samples[i + 1] - zmaxSigX.Samples[i]) +
                                Math.Abs(zmaxSigY.Samples[i + 1] - zmaxSigY.Samples[i]) +
                                Math.Abs(zmaxSigZ.Samples[i + 1] - zmaxSigZ.Samples[i]);
            double[] airmaxMotion = new double[result.Samples.AccelX.Count];
            for (int i = 0; i < airmaxMotion.Length - 1; i++)
                airmaxMotion[i] = Math.Abs(result.Samples.AccelX[i + 1] - result.Samples.AccelX[i]) +
                                  Math.Abs(result.Samples.AccelY[i + 1] - result.Samples.AccelY[i]) +
                                  Math.Abs(result.Samples.AccelZ[i + 1] - result.Samples.AccelZ[i]);

            // Sample rates from the counter/microsecond columns of the second and the second-to-last sync line
            string[] syncLines = File.ReadAllLines(syncFile).Where(ln => !string.IsNullOrWhiteSpace(ln)).ToArray();
            string[] firstSync = syncLines[1].Split(' ');
            string[] lastSync = syncLines[syncLines.Length - 2].Split(' ');
            // Each rate is 1e6 divided by microseconds per count over the span. Example: column 0
            // rising by 1000 while column 1 rises by 4,000,000 gives 4000 per count, so 250 per
            // second. double.Parse here follows the current culture.
            double zmaxRate = 1e6 / ((double.Parse(lastSync[1]) - double.Parse(firstSync[1])) /
                                     (double.Parse(lastSync[0]) - double.Parse(firstSync[0])));
            double airmaxRate = 1e6 / ((double.Parse(lastSync[3]) - double.Parse(firstSync[3])) /
                                       (double.Parse(lastSync[2]) - double.Parse(firstSync[2])));
            double rateRatio = zmaxRate / airmaxRate;
            // rateRatio stretches the motion trace for correlation, while stretchratio, with the
            // extra factor 12.5/256, stretches every output channel. Example: a rateRatio of 20.5
            // gives a stretchratio of about 1.001.
            double stretchratio = zmaxRate / airmaxRate * 12.5 / 256.0;

            zmaxMotion = Normalize(zmaxMotion);
            airmaxMotion = Normalize(airmaxMotion);
            airmaxMotion = Interp1(airmaxMotion, rateRatio);
            // Zero-padding makes both traces the same length before correlation.
            if (airmaxMotion.Length > zmaxMotion.Length) Array.Resize(ref zmaxMotion, airmaxMotion.Length);
            if (airmaxMotion.Length < zmaxMotion.Length) Array.Resize(ref airmaxMotion, zmaxMotion.Length);

            const int maxLag = 512;
            int overlap = Math.Min(airmaxMotion.Length, zmaxMotion.Length);
            // Raw cross-correlation over lags -512..512: at lag L, airmax sample i is paired with
            // zmax sample i - L. Cost is about 1025 times the trace length.
            double[] xcorr = new double[2 * maxLag + 1];
            for (int lag = -maxLag; lag <= maxLag; lag++)
            {
                double sum = 0;
                for (int i = 0; i < overlap; i++)
                {
                    int j = i - lag;
                    if (j >= 0 && j < overlap) sum += airmaxMotion[i] * zmaxMotion[j];
                }
                xcorr[lag + maxLag] = sum;
            }
            int bestIdx = 0;
            double bestVal = xcorr[0];
            // Strict greater-than keeps the first maximum, which is the most negative lag, on
            // ties.
            for (int i = 1; i < xcorr.Length; i++)
                if (xcorr[i] > bestVal) { bestVal = xcorr[i]; bestIdx = i; }
            // shift is the negated best lag. Example: a peak at lag +20 sits at index 532, giving
            // shift -20. A positive shift delays airmaxMotion by prepending zeros; a negative one
            // delays zmaxMotion instead.
            int shift = maxLag - bestIdx;

            if (shift > 0)
            {
                double[] shifted = new double[airmaxMotion.Length + shift];
                Array.Copy(airmaxMotion, 0, shifted, shift, airmaxMotion.Length);
                airmaxMotion = shifted;
            }
            else if (shift < 0)
            {
                double[] shifted = new double[zmaxMotion.Length - shift];
                Array.Copy(zmaxMotion, 0, shifted, -shift, zmaxMotion.Length);
                zmaxMotion = shifted;
            }
            if (airmaxMotion.Length > zmaxMotion.Length) Array.Resize(ref zmaxMotion, airmaxMotion.Length);
            if (airmaxMotion.Length < zmaxMotion.Length) Array.Resize(ref airmaxMotion, zmaxMotion.Length);

            using (var xyzWriter = new StreamWriter(Path.Combine(folder, "xyzsync.txt"), false, System.Text.Encoding.ASCII))
            {
                // Writes one line per block of 10 aligned samples, holding both block sums at full
                // precision; a trailing partial block is skipped.
                for (int i = 0; i < airmaxMotion.Length - 9; i += 10)
                {
                    double airmaxSum = 0, zmaxSum = 0;
                    for (int k = 0; k < 10; k++) { airmaxSum += airmaxMotion[i + k]; zmaxSum += zmaxMotion[i + k]; }
                    xyzWriter.WriteLine(airmaxSum.ToString("G17") + " " + zmaxSum.ToString("G17"));
                }
            }

            // Motion was stretched to the external rate, so the shift is in its samples; dividing
            // by zmaxRate turns it into seconds.
            double offsetSeconds = shift / zmaxRate;
            Log.Info($"Sync offset: {shift} ZMax samples = {offsetSeconds:F3}s");

            // Stretches an array by stretchratio, then shifts it by offsetSeconds at the given
            // rate. A positive offset prepends copies of the first value (NaN stays NaN); a
            // negative one drops leading samples. Example: an offset of 0.4 s at 12.5 per second
            // prepends 5 samples.
            Func<double[], double, double[]> applySync = (arr, sampleRate) =>
            {
                // Null and empty arrays are returned unchanged.
                if (arr == null || arr.Length == 0) return arr;
                arr = Interp1(arr, stretchratio);
                int offsetSamples = (int)Math.Round(offsetSeconds * sampleRate);
                if (offsetSamples == 0) return arr;
                if (offsetSamples > 0)
                {
                    // Prepend the leading gap, repeating the first sample.
                    var padded = new double[arr.Length + offsetSamples];
                    double pad = double.IsNaN(arr[0]) ? double.NaN : arr[0];
                    for (int i = 0; i < offsetSamples; i++) padded[i] = pad;
                    Array.Copy(arr, 0, padded, offsetSamples, arr.Length);
                    return padded;
                }
                // Trimming is capped at the array length, so an offset longer than the data leaves
                // an empty array.
                int trim = Math.Min(-offsetSamples, arr.Length);
                var trimmed = new double[arr.Length - trim];
                if (trimmed.Length > 0) Array.Copy(arr, trim, trimmed, 0, trimmed.Length);
                return trimmed;
            };
            // Long lists go through the double version and are rounded back.
            Func<List<long>, double, List<long>> applySyncLong = (list, sampleRate) =>
            {
                // Convert to double[] and back
                var doubles = list.Select(v => (double)v).ToArray();
                return applySync(doubles, sampleRate).Select(v => (long)Math.Round(v)).ToList();
            };

            // Rates follow the per-packet counts at 12.5 packets per second: 2 T1 values give 25,
            // 4 IR values give 50, and one accelerometer value gives 12.5.
            result.Samples.T1 = applySync(result.Samples.T1.ToArray(), 25).ToList();
            result.Samples.T2 = applySync(result.Samples.T2.ToArray(), 25).ToList();
            result.Samples.IR = applySyncLong(result.Samples.IR, 50);
            result.Samples.Red = applySyncLong(result.Samples.Red, 50);
            result.Samples.AccelX = applySync(result.Samples.AccelX.ToArray(), 12.5).ToList();
            result.Samples.AccelY = applySync(result.Samples.AccelY.ToArray(), 12.5).ToList();
            result.Samples.AccelZ = applySync(result.Samples.AccelZ.ToArray(), 12.5).ToList();
            result.Samples.Noise = applySync(result.Samples.Noise.ToArray(), 12.5).ToList();
            result.Samples.Battery = applySync(result.Samples.Battery.ToArray(), 12.5).ToList();
            result.Samples.Temp = applySync(result.Samples.Temp.ToArray(), 12.5).ToList();
            result.Samples.Light = applySync(result.Samples.Light.ToArray(), 12.5).ToList();
            result.Samples.isVibrating = applySync(result.Samples.isVibrating.ToArray(), 12.5).ToList();
            // PacketLoss is interpolated like the other channels and rounded back to integers.
            result.PacketLoss = applySync(result.PacketLoss.Select(v => (double)v).ToArray(), 12.5).Select(v => (int)Math.Round(v)).ToList();
            if (ppg.Spo2Full != null) ppg.Spo2Full = applySync(ppg.Spo2Full, 50);
            if (ppg.BpmFull != null) ppg.BpmFull = applySync(ppg.BpmFull, 50);
            if (ppg.IrNoDrift != null) ppg.IrNoDrift = applySync(ppg.IrNoDrift, 50);
            if (ppg.RedNoDrift != null) ppg.RedNoDrift = applySync(ppg.RedNoDrift, 50);
            if (ppg.ppgXCorr != null) ppg.ppgXCorr = applySync(ppg.ppgXCorr, 50);
            if (ppg.ConfidenceShape != null) ppg.ConfidenceShape = applySync(ppg.ConfidenceShape, 50);
            if (ppg.ConfidenceTime != null) ppg.ConfidenceTime = applySync(ppg.ConfidenceTime, 50);
            if (ppg.ConfidenceMean != null) ppg.ConfidenceMean = applySync(ppg.ConfidenceMean, 50);
            if (ppg.ConfidenceNeighbors != null) ppg.ConfidenceNeighbors = applySync(ppg.ConfidenceNeighbors, 50);
            if (ppg.ConfidenceMag != null) ppg.ConfidenceMag = applySync(ppg.ConfidenceMag, 50);
            // Shift beat times by the sync offset.
            if (ppg.SecondsRaw != null)
            {
                // Beat times get the offset added; NaN entries are left as they are.
                for (int i = 0; i < ppg.SecondsRaw.Length; i++)
                    if (!double.IsNaN(ppg.SecondsRaw[i])) ppg.SecondsRaw[i] += offsetSeconds;
            }

            // After alignment, the slot count is taken from the stretched accelerometer list.
            result.PacketCount = result.Samples.AccelX.Count;
            Log.Ok($"Sync offset applied: {offsetSeconds:F3}s, {result.PacketCount} samples");

            // Apply same sync to event marker files (apneas.mrk, stim_log.mrk)
            {
                // For each matching marker line, start and end are mapped to s*stretchratio +
                // offsetSeconds and saved to name_sync.mrk; other lines are copied. Example: 100 s
                // with a stretchratio of 1.001 and an offset of 0.4 gives 100.50 s.
                string[] mrkFilenames = new[] { "apneas.mrk", "stim_log.mrk" };
                var culture = System.Globalization.CultureInfo.InvariantCulture;
                var shiftRegex = new System.Text.RegularExpressions.Regex(@"^(\d+(?:\.\d+)?)s-(\d+(?:\.\d+)?)s(.*)$");
                foreach (string mrkName in mrkFilenames)
                {
                    string mrkSrc = Path.Combine(folder, mrkName);
                    string mrkSync = Path.Combine(folder, Path.GetFileNameWithoutExtension(mrkName) + "_sync.mrk");
                    if (!File.Exists(mrkSrc)) continue;
                    var shifted = new List<string>();
                    foreach (var raw in File.ReadAllLines(mrkSrc))
                    {
                        var m = shiftRegex.Match(raw);
                        if (!m.Success) { shifted.Add(raw); continue; }
                        double s = double.Parse(m.Groups[1].Value, culture);
                        double e = double.Parse(m.Groups[2].Value, culture);
                        string rest = m.Groups[3].Value;
                        double s2 = s * stretchratio + offsetSeconds;
                        double e2 = e * stretchratio + offsetSeconds;
                        shifted.Add($"{s2.ToString("F2", culture)}s-{e2.ToString("F2", culture)}s{rest}");
                    }
                    File.WriteAllLines(mrkSync, shifted);
                    Log.Info($"Written {Path.GetFileName(mrkSync)}");
                }
            }

            // Re-write ir.txt and red.txt with sync applied
            Log.Info($"Rewriting {irTxt} with sync applied...");
            WriteTxtData(irTxt, result.Samples.IR.Select(v => (double)v));
            Log.Info($"Rewriting {redTxt} with sync applied...");
            WriteTxtData(redTxt, result.Samples.Red.Select(v => (double)v));
        }

        // Classify stims as sham or real from accel activity
        string stimLog = Path.Combine(folder, "stim_log.mrk");
        string stimLogSync = Path.Combine(folder, "stim_log_sync.mrk");
        // The aligned stim log is preferred when present, so classification matches the aligned
        // accelerometer lists.
        string stimMrkPath = File.Exists(stimLogSync) ? stimLogSync : stimLog;
        if (File.Exists(stimMrkPath))
            WriteShamsMarker(folder, stimMrkPath, result.Samples.AccelX, result.Samples.AccelY, result.Samples.AccelZ);

        // Remove stale ir_nodrift.txt / red_nodrift.txt files.
        File.Delete(Path.Combine(folder, "ir_nodrift.txt"));
        File.Delete(Path.Combine(folder, "red_nodrift.txt"));
        Log.Info($"Writing {ppgxcorrTxt}...");
        WriteTxtData(ppgxcorrTxt, ppg.ppgXCorr);
        Log.Info($"Writing {spo2Txt}...");
        WritePeakTxt(spo2Txt, ppg.Spo2Raw);
        Log.Info($"Writing {bpmTxt}...");
        WritePeakTxt(bpmTxt, ppg.BpmRaw);
        Log.Info($"Writing {hrvTxt}...");
        WritePeakTxt(hrvTxt, ppg.HrvRaw);
        Log.Info($"Writing {secTxt}...");
        WritePeakTxt(secTxt,ppg.SecondsRaw);

        Log.Info($"Writing EDF to {folder}...");
        // WriteEdf receives the lists and PPG traces after any alignment.
        WriteEdf(folder, result.Samples, result.PacketCount, result.PacketLoss, result.RecordingStart, result.TzOffsetMinutes,
            ppg.Spo2Full, ppg.BpmFull, ppg.RedNoDrift, ppg.IrNoDrift, ppg.ConfidenceShape, ppg.ConfidenceTime, ppg.ConfidenceMean, ppg.ConfidenceNeighbors, ppg.ConfidenceMag,
            result.DeviceID);

        Log.Ok("Done!");
    }

    /// <summary>
    /// Each argument is converted in turn. A name not ending in .bin is taken as a folder, and
    /// data.bin is appended. A missing file stops all remaining arguments after a key press, while
    /// an exception inside one conversion is logged and the loop moves on.
    /// </summary>
    static void Main(string[] args)
    {
        ConsoleHelper.ApplyTheme();
        Console.WriteLine(@"
▄████▄ ▄▄ ▄▄▄▄  ██▄  ▄██  ▄▄▄  ▄▄ ▄▄ 
██▄▄██ ██ ██▄█▄ ██ ▀▀ ██ ██▀██ ▀█▄█▀ 
██  ██ ██ ██ ██ ██    ██ ██▀██ ██ ██ 
                                     ");
        Log.Info("Seldarel AirMax data file extractor");
        if(args.Length == 0)
        {
            // Without arguments nothing is converted; it waits for a key and exits.
            Log.Error($"Drag data.bin onto this executable to convert.");
            Console.ReadKey(true);
            return;
        }
        foreach(string arg in args)
        {
            string filename = arg.Trim();
            if (!filename.EndsWith(".bin"))
            {
                // A trailing separator gets data.bin directly; otherwise a backslash is inserted
                // first.
                if (filename.EndsWith("\\") || filename.EndsWith("/"))
                {
                    filename += "data.bin";
                } else
                {
                    filename += "\\data.bin";
                }
            }
            if (!File.Exists(filename))
            {
                Log.Error($"{filename} not found! Drag data.bin onto this executable to convert.");
                Console.ReadKey(true);
                return;
            }

            // The apnea marker file is expected in the same folder as the .bin file; ConvertToEdf
            // skips it when absent.
            string apneaMrkFilename = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(filename))!, "apneas.mrk");
            try
            {
                ConvertToEdf(filename, apneaMrkFilename);
            }
            catch (Exception ex) { 
                Log.Error(ex.Message);
            }
        }
        return;
    }
}
}
