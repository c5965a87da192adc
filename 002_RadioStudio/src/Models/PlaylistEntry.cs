/*
 * Persisted form of one playlist item: its source path or URL, title, whether it is an external
 * stream, and its length in seconds.
 */
namespace RadioStudio.Models;

public sealed class PlaylistEntry
{
    public string Source { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public bool IsExternalStream { get; set; }
    public double DurationSeconds { get; set; }
}
