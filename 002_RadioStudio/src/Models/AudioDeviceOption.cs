/*
 * Pairs an audio device identifier with its display name; both can be set only at initialisation.
 */
namespace RadioStudio.Models;

public sealed class AudioDeviceOption
{
    public string DeviceId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
}
