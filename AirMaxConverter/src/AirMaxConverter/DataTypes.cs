/*
 * Plain data holders with public fields and no behaviour: FileHeader and RawPacket describe a file
 * header and one packet, Samples keeps one growable list per channel, and ReadResult bundles a
 * Samples with the device ID, a packet-loss list, a packet count and the recording start and
 * time-zone offset.
 */
using System;
using System.Collections.Generic;

namespace AirMaxConverter
{
// ── Data read from data.bin ──────────────────────────────────────

class FileHeader
{
    public int FileVersion;
    public int HeaderLength;
    public DateTime RecordingStart;
    public int TzOffsetMinutes;
    public string DeviceIdHex;
}

// One 48-byte packet (12.5 packets a second)
class RawPacket
{
    public int PacketNum;
    public double Battery;
    public double Temp;
    public int AccelX;
    public int AccelY;
    public int AccelZ;
    public int isVibrating;
    public float Noise;
    public int Light;
    public long[] IR;
    public long[] Red;
    /// <summary>
    /// T1 and T2 start as two-element arrays, while IR and Red stay null until assigned.
    /// </summary>
    public int[] T1 = new int[2];
    public int[] T2 = new int[2];
}

// The whole recording, lost packets interpolated
class Samples
{
    /// <summary>
    /// Every list starts empty rather than null, so values can be appended at once.
    /// </summary>
    public List<double> T1 = new List<double>();
    public List<double> T2 = new List<double>();
    public List<long> IR = new List<long>();
    public List<long> Red = new List<long>();
    public List<double> AccelX = new List<double>();
    public List<double> AccelY = new List<double>();
    public List<double> AccelZ = new List<double>();
    public List<double> isVibrating = new List<double>();
    public List<double> Noise = new List<double>();
    public List<double> Battery = new List<double>();
    public List<double> Temp = new List<double>();
    public List<double> Light = new List<double>();
}

class ReadResult
{
    public string DeviceID;
    public Samples Samples;
    public List<int> PacketLoss;
    public int PacketCount;
    public DateTime RecordingStart;
    public int TzOffsetMinutes;
}
}
