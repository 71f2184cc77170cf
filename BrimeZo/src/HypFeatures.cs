/*
 * The features a recording's ext folder can hold, each a text file of one value a line. A row is:
 * id, file name in ext, display name (the Features panel entry and the track header), tooltip,
 * and the track colour as a hex string.
 */
namespace BrimeZo
{
    /// <summary>
    /// Holds nothing but the feature table, which is read as info[row, column] with the columns in
    /// the order the header gives.
    /// </summary>
    public static class HypFeatures
    {
        /// <summary>
        /// There are 24 rows, and each id in column 0 equals the index of its row, from 0 to 23.
        /// Column 4 is a #AARRGGBB string, and every row has full alpha (FF). The readonly keyword
        /// only fixes which array the field refers to, so its cells can still be assigned.
        /// </summary>
        public static readonly string[,] info = new string[,]
        {
            { "0", "spindenv.txt", "SPINDLES", "Sleep spindle envelope", "#FF2DAAFF" },
            { "1", "kc.txt", "KCOMPLEX", "K-complexes", "#FFA1E640" },
            { "2", "deltas.txt", "DELTA", "Delta waves", "#FF5C6BC0" },
            { "3", "sems.txt", "SEM", "Slow eye movements", "#FFBA68C8" },
            { "4", "rems.txt", "REM", "Rapid eye movements", "#FFCD0000" },
            { "5", "blinks.txt", "BLINKS", "Eye blinks", "#FFFFC107" },
            { "6", "movmap.txt", "MOVEMENT", "Body movement", "#FF20A26E" },
            { "7", "poschg.txt", "POSCHANGE", "Changes of body position", "#FF8BC34A" },
            { "8", "hr_red.txt", "HR_R", "Heart rate from the red light (beats a minute)", "#FFF44336" },
            { "9", "hr_ir.txt", "HR_IR", "Heart rate from the infrared light (beats a minute)", "#FFFF9800" },
            { "10", "spo2.txt", "SPO2", "Blood oxygen saturation (%)", "#FF00BCD4" },
            { "11", "bodytemp.txt", "BODYTEMP", "Body temperature (degrees C)", "#FFFF4400" },
            { "12", "sweat.txt", "SWEAT", "Sweat artifacts", "#FF03A9F4" },
            { "13", "clip_l.txt", "CLIP_L", "Clipping of the left EEG", "#FF79A0D7" },
            { "14", "clip_r.txt", "CLIP_R", "Clipping of the right EEG", "#FF675C9D" },
            { "15", "art_emg_l.txt", "ART_EMG_L", "Muscle artifacts, left", "#FFE57373" },
            { "16", "art_emg_r.txt", "ART_EMG_R", "Muscle artifacts, right", "#FFEF9A9A" },
            { "17", "art_xyz_l.txt", "ART_XYZ_L", "Movement artifacts, left", "#FF4DB6AC" },
            { "18", "art_xyz_r.txt", "ART_XYZ_R", "Movement artifacts, right", "#FF80CBC4" },
            { "19", "art_eeg_l.txt", "ART_EEG_L", "EEG artifacts, left", "#FF9575CD" },
            { "20", "art_eeg_r.txt", "ART_EEG_R", "EEG artifacts, right", "#FFB39DDB" },
            { "21", "rfgaps.txt", "RFGAPS", "Gaps in the wireless data", "#FF9E9E9E" },
            { "22", "headpos.txt", "HEAD", "Head position", "#FFFFFFFF" },
            { "23", "light.txt", "LIGHT", "Ambient light", "#FFFFEB3B" },
        };
    }
}
