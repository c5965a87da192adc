/*
 * Backs one effect pad in the UI and raises change notifications for its slot number, assigned
 * file and selection. Label, HotkeyText, SlotBadge, DisplayName and HasAssignment are computed
 * from those fields. For that reason each setter also raises notifications for every computed
 * property that depends on the field it changed.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace RadioStudio.Models;

public sealed class EffectPad : INotifyPropertyChanged
{
    private int _slotNumber;
    private string? _assignedFile;
    private bool _isSelected;

    public required int SlotNumber
    {
        get => _slotNumber;
        set
        {
            if (_slotNumber == value)
            {
                return;
            }

            _slotNumber = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(HotkeyText));
            OnPropertyChanged(nameof(SlotBadge));
            // DisplayName falls back to Label only while no file is assigned, so a slot change
            // affects DisplayName only in that case.
            if (string.IsNullOrWhiteSpace(AssignedFile))
            {
                OnPropertyChanged(nameof(DisplayName));
            }
        }
    }

    public string Label => $"Efekt {SlotNumber}";

    /// <summary>
    /// Slots up to 10 show a function-key name, so slot 3 gives F3, while slot 11 gives #11. Zero
    /// or negative numbers also take the first arm, so slot 0 gives F0.
    /// </summary>
    public string HotkeyText => SlotNumber switch
    {
        <= 10 => $"F{SlotNumber}",
        _ => $"#{SlotNumber}"
    };

    /// <summary>
    /// D2 pads the number to two digits, so slot 7 gives PAD 07.
    /// </summary>
    public string SlotBadge => $"PAD {SlotNumber:D2}";

    public string? AssignedFile
    {
        get => _assignedFile;
        set
        {
            if (_assignedFile == value)
            {
                return;
            }

            _assignedFile = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(HasAssignment));
        }
    }

    /// <summary>
    /// A path such as C:\fx\horn.wav displays as horn. An empty or whitespace path shows Label
    /// instead.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(AssignedFile)
        ? Label
        : Path.GetFileNameWithoutExtension(AssignedFile);

    public bool HasAssignment => !string.IsNullOrWhiteSpace(AssignedFile);

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
