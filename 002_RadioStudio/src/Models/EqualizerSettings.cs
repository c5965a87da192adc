/*
 * Persists preamp and three band gains in decibels; the equalizer provider clamps its matching
 * properties to -12..12 dB.
 */
namespace RadioStudio.Models;

public sealed class EqualizerSettings
{
    public float PreampDb { get; set; }
    public float BassDb { get; set; }
    public float MidDb { get; set; }
    public float TrebleDb { get; set; }
}
