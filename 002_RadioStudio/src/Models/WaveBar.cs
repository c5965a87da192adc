/*
 * Holds the height of one bar in a wave display and notifies bindings when the height changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RadioStudio.Models;

public sealed class WaveBar : INotifyPropertyChanged
{
    private double _height;

    public double Height
    {
        get => _height;
        set
        {
            // Changes smaller than 0.1 are dropped, so a move from 10.00 to 10.05 keeps the old
            // height and raises no event. This holds back notifications for tiny jitter.
            if (Math.Abs(_height - value) < 0.1)
            {
                return;
            }

            _height = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
