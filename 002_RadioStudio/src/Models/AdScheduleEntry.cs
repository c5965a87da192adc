/*
 * Holds one scheduled ad break: the weekdays and start time it fires at, the audio files it plays,
 * and whether it is active.
 */
namespace RadioStudio.Models;

public sealed class AdScheduleEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = "Reklam Kuşağı";

    public List<int> DaysOfWeek { get; set; } = new();

    public TimeSpan StartTime { get; set; } = TimeSpan.FromHours(10);

    public List<string> FilePaths { get; set; } = new();

    public bool Enabled { get; set; } = true;
}
