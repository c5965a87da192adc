/*
 * Gathers the persisted settings into one object that SettingsStore writes to and reads from JSON.
 * Each collection and nested settings object has an initializer, so a new instance needs no null
 * checks. When the JSON leaves out a property, that property keeps the initializer value shown
 * here. An explicit JSON null is the exception: it replaces the initializer with null.
 */
namespace RadioStudio.Models;

public sealed class AppSettings
{
    public EncoderSettings Encoder { get; set; } = new();
    public List<EncoderSettings> Encoders { get; set; } = new();
    public int SelectedEncoderIndex { get; set; }
    public Dictionary<int, string> EffectAssignments { get; set; } = new();
    public List<string> PlaylistPaths { get; set; } = new();
    public List<PlaylistEntry> PlaylistEntries { get; set; } = new();
    public List<List<PlaylistEntry>> PlaylistTabs { get; set; } = new();
    public int SelectedPlaylistIndex { get; set; }
    public string ThemeName { get; set; } = "Okyanus";
    public double UiScaleMode { get; set; }
    public bool IsRepeatEnabled { get; set; } = true;
    public bool IsSilenceDetectionEnabled { get; set; }
    public List<string> PlaylistTabNames { get; set; } = new();
    public List<string> PlaylistTabColors { get; set; } = new();
    public List<string> PlaylistTabTextColors { get; set; } = new();
    public string YoutubeDownloadFolder { get; set; } = string.Empty;
    public EqualizerSettings Equalizer { get; set; } = new();
    public JingleSettings Jingles { get; set; } = new();
    public List<AdScheduleEntry> AdSchedules { get; set; } = new();
    public RecordingSettings Recording { get; set; } = new();
}
