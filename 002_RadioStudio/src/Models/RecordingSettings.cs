/*
 * Groups the recording output folder, the MP3 bitrate (128 kbps by default) and the recurring
 * recording schedules.
 */
namespace RadioStudio.Models;

public sealed class RecordingSettings
{
    public string OutputFolder { get; set; } = string.Empty;

    public int BitrateKbps { get; set; } = 128;

    public List<RecordingScheduleEntry> Schedules { get; set; } = new();
}
