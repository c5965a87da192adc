/*
 * Saves settings with every nested part filled in and expects Load to give back the same JSON. A
 * broken settings file must load as default settings. With the test run's empty app-data folder,
 * the saved licence check must fail with the missing-licence message and an empty key, while still
 * reporting a machine id of 64 lowercase hex digits.
 */
using System.Text.Json;
using RadioStudio.Models;
using RadioStudio.Services;

namespace RadioStudio.Tests;

public class SettingsAndLicenseTests
{
    [Fact]
    public void SettingsRoundTripWithEveryNestedPartAndABrokenFileGivesDefaults()
    {
        // The same entry is placed both in the playlist and in the first tab, so both paths must
        // carry every field through a round trip.
        var entry = new PlaylistEntry { Source = "/music/a.wav", Title = "A", IsExternalStream = true, DurationSeconds = 12.5 };
        var settings = new AppSettings
        {
            Encoder = new EncoderSettings { ServerType = "Shoutcast 2", Host = "127.0.0.1", Port = 9000, Password = "p", BitrateKbps = 192 },
            Encoders = { new EncoderSettings { MountOrStreamId = "/second" } },
            SelectedEncoderIndex = 1,
            EffectAssignments = { [3] = "/fx/horn.wav" },
            PlaylistEntries = { entry },
            PlaylistTabs = { new List<PlaylistEntry> { entry }, new List<PlaylistEntry>() },
            Equalizer = new EqualizerSettings { PreampDb = -3, BassDb = 6, MidDb = -2, TrebleDb = 4 },
            Jingles = new JingleSettings { Enabled = true, SelectionMode = default, PlaybackMode = JinglePlaybackMode.EveryTrack, FilePaths = { "/j/1.wav" } },
            AdSchedules = { new AdScheduleEntry { Name = "Öğle", DaysOfWeek = { 1, 5 }, StartTime = TimeSpan.FromHours(12.5), FilePaths = { "/ads/x.mp3" }, Enabled = false } },
            Recording = new RecordingSettings
            {
                OutputFolder = "/rec",
                BitrateKbps = 320,
                Schedules = { new RecordingScheduleEntry { DaysOfWeek = { 0 }, StartTime = TimeSpan.FromHours(20), EndTime = TimeSpan.FromHours(21) } }
            }
        };
        var store = new SettingsStore();

        store.Save(settings);
        var loaded = store.Load();

        Assert.True(File.Exists(Path.Combine(AppDataFolder.RadioStudioV2, "settings.json")));
        // Comparing serialized JSON stands in for deep equality across all the nested lists and
        // dictionaries.
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(loaded));

        // The file is cut off inside an array, so parsing fails and Load must fall back to new
        // AppSettings.
        File.WriteAllText(Path.Combine(AppDataFolder.RadioStudioV2, "settings.json"), "{ \"Encoder\": [");
        Assert.Equal(JsonSerializer.Serialize(new AppSettings()), JsonSerializer.Serialize(store.Load()));
    }

    [Fact]
    public async Task WithoutASavedLicenceNothingIsValid()
    {
        var service = new LicenseService();

        // AppDataFolder points app data at a fresh temporary folder for the run, so no licence has
        // been saved.
        var license = await service.ValidateSavedLicenseAsync();

        Assert.False(license.IsValid);
        Assert.Equal("Lisans kodu girilmemiş.", license.Message);
        Assert.Equal(string.Empty, service.GetSavedLicenseKey());
        Assert.Matches("^[0-9a-f]{64}$", service.MachineId);
    }
}
