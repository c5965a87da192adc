/*
 * Represents one playlist row bound to the UI, with change notifications for its position,
 * duration and current state. DurationText combines three fields. While the track is current and a
 * remaining time has been supplied through UpdateRemainingTime, it shows that remaining time;
 * otherwise it shows the full duration. Because of this, the Duration and IsCurrent setters and
 * UpdateRemainingTime each raise a notification for DurationText as well.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RadioStudio.Models;

public sealed class PlaylistTrack : INotifyPropertyChanged
{
    private bool _isCurrent;
    private TimeSpan _duration;
    private TimeSpan? _remainingTime;
    private int _index;

    public required string FilePath { get; init; }

    public required string Title { get; init; }

    public bool IsExternalStream { get; init; }

    public string? ResolvedStreamUrl { get; set; }

    public int Index
    {
        get => _index;
        set
        {
            if (_index == value)
            {
                return;
            }

            _index = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IndexText));
        }
    }

    /// <summary>
    /// A position of zero or less shows nothing; position 5 shows #05.
    /// </summary>
    public string IndexText => _index <= 0 ? string.Empty : $"#{_index:D2}";

    public TimeSpan Duration
    {
        get => _duration;
        set
        {
            if (_duration == value)
            {
                return;
            }

            _duration = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DurationText));
        }
    }

    public string DurationText
    {
        get
        {
            // The property pattern both checks that a remaining time exists and unwraps it. A
            // remaining time still stored after IsCurrent turns false is ignored, not shown.
            var displayTime = _isCurrent && _remainingTime is { } remaining ? remaining : _duration;
            // The mm format drops hours, so 1:05:30 displays as 05:30; a zero time shows --:--.
            return displayTime == TimeSpan.Zero ? "--:--" : displayTime.ToString(@"mm\:ss");
        }
    }

    public bool IsCurrent
    {
        get => _isCurrent;
        set
        {
            if (_isCurrent == value)
            {
                return;
            }

            _isCurrent = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DurationText));
        }
    }

    /// <summary>
    /// Passing null returns the display to the full duration. Passing the value already stored
    /// raises no event.
    /// </summary>
    public void UpdateRemainingTime(TimeSpan? remainingTime)
    {
        if (_remainingTime == remainingTime)
        {
            return;
        }

        _remainingTime = remainingTime;
        OnPropertyChanged(nameof(DurationText));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
