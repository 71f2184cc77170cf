using System.Globalization;
using System.IO;
using System.Linq;

namespace HypnoMath
{
    public static class FileIO
    {
        /// <summary>Reads a text file of one number a line (blank lines skipped); null when the file is missing.</summary>
        public static double[] LoadFromASCII(string path)
        {
            if (!File.Exists(path))
                return null;
            return File.ReadLines(path).Where(line => line.Trim().Length > 0)
                .Select(line => double.Parse(line, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
