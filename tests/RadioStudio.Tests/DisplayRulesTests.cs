/*
 * Checks the display text that the models derive and the order of the PropertyChanged events they
 * raise: a playlist track's index, duration and remaining time, an effect pad's label, hotkey,
 * badge and assigned name, and a wave bar that ignores small height changes.
 */
using System.ComponentModel;
using RadioStudio.Models;

namespace RadioStudio.Tests;

public class DisplayRulesTests
{
    /// <summary>
    /// The returned list keeps filling after the call, so each test creates it right before the
    /// changes it wants to record.
    /// </summary>
    private static List<string?> Changes(INotifyPropertyChanged model)
    {
        var changes = new List<string?>();
        model.PropertyChanged += (_, e) => changes.Add(e.PropertyName);
        return changes;
    }

    [Fact]
    public void PlaylistTrackShowsIndexDurationAndRemainingTime()
    {
        var track = new PlaylistTrack { FilePath = "/music/a.mp3", Title = "A" };
        var changes = Changes(track);
        Assert.Equal(string.Empty, track.IndexText);
        Assert.Equal("--:--", track.DurationText);

        track.Index = 7;
        track.Duration = TimeSpan.FromSeconds(205);
        Assert.Equal("#07", track.IndexText);
        Assert.Equal("03:25", track.DurationText);

        // Remaining time is stored while the track is not current and is shown only once IsCurrent
        // becomes true. A null remaining time returns the text to the full duration.
        track.UpdateRemainingTime(TimeSpan.FromSeconds(70));
        Assert.Equal("03:25", track.DurationText);
        track.IsCurrent = true;
        Assert.Equal("01:10", track.DurationText);
        track.UpdateRemainingTime(null);
        Assert.Equal("03:25", track.DurationText);

        // Trace: Index gives Index and IndexText, Duration gives Duration and DurationText, each
        // UpdateRemainingTime gives DurationText even when the text stays the same, and IsCurrent
        // gives IsCurrent then DurationText, for eight events in all.
        Assert.Equal(new[] { "Index", "IndexText", "Duration", "DurationText", "DurationText", "IsCurrent", "DurationText", "DurationText" }, changes);
    }

    [Fact]
    public void EffectPadShowsLabelHotkeyBadgeAndAssignedName()
    {
        var pad = new EffectPad { SlotNumber = 3 };
        Assert.Equal(("Efekt 3", "F3", "PAD 03", "Efekt 3"), (pad.Label, pad.HotkeyText, pad.SlotBadge, pad.DisplayName));
        Assert.Equal("F10", new EffectPad { SlotNumber = 10 }.HotkeyText);
        // Slots up to 10 get function-key hotkeys; slot 11 falls back to "#11", and the badge
        // keeps two digits.
        Assert.Equal(("#11", "PAD 11"), (new EffectPad { SlotNumber = 11 }.HotkeyText, new EffectPad { SlotNumber = 11 }.SlotBadge));

        var changes = Changes(pad);
        pad.AssignedFile = "/fx/Air Horn.wav";
        Assert.Equal("Air Horn", pad.DisplayName);
        Assert.True(pad.HasAssignment);
        pad.SlotNumber = 4;
        // Assigning a file also raises DisplayName and HasAssignment, and changing the slot raises
        // every text derived from it.
        Assert.Equal(new[] { "AssignedFile", "DisplayName", "HasAssignment", "SlotNumber", "Label", "HotkeyText", "SlotBadge" }, changes);
    }

    [Fact]
    public void WaveBarReportsOnlyChangesOfATenthOrMore()
    {
        var bar = new WaveBar();
        var changes = Changes(bar);

        // A change of 0.05 is below a tenth and raises no event; the following change to 0.5
        // raises exactly one.
        bar.Height = 0.05;
        bar.Height = 0.5;
        Assert.Equal(0.5, bar.Height);
        Assert.Equal(new[] { "Height" }, changes);
    }
}
