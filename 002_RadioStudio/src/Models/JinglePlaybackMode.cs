/*
 * An enum with one named value, EveryTrack, which the settings round-trip test stores.
 */
namespace RadioStudio.Models;

public enum JinglePlaybackMode
{
    EveryTrack
}
