/*
 * Stand-in for the EDF library the programs were written against (not served by NuGet).
 * Written from the EDF format: the header fields and the per-signal values they hold.
 */
namespace LibEDF_DotNet
{
    public class EDFField
    {
        public string Name { get; }
        public int Length { get; }

        public EDFField(string name, int length)
        {
            Name = name;
            Length = length;
        }
    }

    /// <summary>The per-signal header fields of the EDF format, with their widths in bytes.</summary>
    public static class HeaderItems
    {
        public static readonly EDFField Label = new EDFField("Label", 16);
        public static readonly EDFField TransducerType = new EDFField("TransducerType", 80);
        public static readonly EDFField PhysicalDimension = new EDFField("PhysicalDimension", 8);
        public static readonly EDFField PhysicalMinimum = new EDFField("PhysicalMinimum", 8);
        public static readonly EDFField PhysicalMaximum = new EDFField("PhysicalMaximum", 8);
        public static readonly EDFField DigitalMinimum = new EDFField("DigitalMinimum", 8);
        public static readonly EDFField DigitalMaximum = new EDFField("DigitalMaximum", 8);
        public static readonly EDFField Prefiltering = new EDFField("Prefiltering", 80);
        public static readonly EDFField NumberOfSamplesInDataRecord = new EDFField("NumberOfSamplesInDataRecord", 8);
        public static readonly EDFField SignalsReserved = new EDFField("SignalsReserved", 32);
    }

    /// <summary>A field with one value.</summary>
    public class FixedLengthString
    {
        public EDFField Field { get; }
        public string Value { get; set; } = "";

        public FixedLengthString(EDFField field) { Field = field; }
    }

    /// <summary>A field with one value a signal.</summary>
    public class VariableLengthString
    {
        public EDFField Field { get; }
        public string[] Value { get; set; } = new string[0];

        public VariableLengthString(EDFField field) { Field = field; }
    }

    public class VariableLengthDouble
    {
        public EDFField Field { get; }
        public double[] Value { get; set; } = new double[0];

        public VariableLengthDouble(EDFField field) { Field = field; }
    }

    public class VariableLengthInt
    {
        public EDFField Field { get; }
        public int[] Value { get; set; } = new int[0];

        public VariableLengthInt(EDFField field) { Field = field; }
    }
}
