/*
 * Persists whether jingles are on, how they are picked, when they play, and which files to use;
 * playback defaults to EveryTrack.
 */
namespace RadioStudio.Models;

public sealed class JingleSettings
{
    public bool Enabled { get; set; }
    public JingleSelectionMode SelectionMode { get; set; }
    public JinglePlaybackMode PlaybackMode { get; set; } = JinglePlaybackMode.EveryTrack;
    public List<string> FilePaths { get; set; } = new();
}
