/*
 * Kind of a spectrogram patch: a left-button drag marks a spindle, a right-button drag a
 * non-spindle.
 */
namespace BrimeZo
{
    public enum PatchType
    {
        Spindle,
        NonSpindle
    }
}
