/*
 * Describes one recurring recording window: its weekdays, start and end times of day, a name, and
 * whether it is enabled. The defaults span 09:00 to 10:00.
 */
namespace RadioStudio.Models;

public sealed class RecordingScheduleEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = "Yayın Kaydı";

    public List<int> DaysOfWeek { get; set; } = new();

    public TimeSpan StartTime { get; set; } = TimeSpan.FromHours(9);

    public TimeSpan EndTime { get; set; } = TimeSpan.FromHours(10);

    public bool Enabled { get; set; } = true;
}
