/*
 * Plays two WAV entries through PlaylistBroadcast.RunAsync into the local icecast2 while polling
 * the mount's title every 200 ms. The titles seen must appear in playlist order, and the single
 * recording must last as long as both entries together.
 */
using NAudio.Wave;
using RadioStudio.Models;
using RadioStudio.Services;

namespace RadioStudio.Tests;

public class PlaylistBroadcastTests
{
    [Fact]
    public async Task PlaysTheEntriesIntoTheBroadcastWithTheirTitlesAndRecordsThem()
    {
        var folder = Directory.CreateTempSubdirectory("playlist-").FullName;
        var settings = new AppSettings { Encoder = Icecast.Settings("Icecast", "/playlist-test") };
        settings.Recording.OutputFolder = Path.Combine(folder, "recordings");
        // A 22050 Hz mono file makes PlaylistBroadcast upmix it to stereo and resample it to 44.1
        // kHz.
        settings.PlaylistEntries.Add(new PlaylistEntry { Source = WriteWav(folder, "first.wav", 22050, 1, 4.5), Title = "Birinci" });
        settings.PlaylistEntries.Add(new PlaylistEntry { Source = WriteWav(folder, "second.wav", 44100, 2, 2.5), Title = "İkinci" });

        var titles = new List<string?>();
        // No token is passed, so the run ends only when the playlist is exhausted.
        var playing = PlaylistBroadcast.RunAsync(settings);
        while (!playing.IsCompleted)
        {
            titles.Add(Icecast.Title("/playlist-test"));
            await Task.Delay(200);
        }

        await playing;
        // The first title goes out once the server has had the source for 3.5 s, the second when its entry starts.
        Assert.Equal(new[] { "Birinci", "İkinci" }, titles.Where(title => !string.IsNullOrEmpty(title)).Distinct());
        var recording = Assert.Single(Directory.GetFiles(settings.Recording.OutputFolder, "*.mp3"));
        var seconds = Pcm.CountMp3Frames(File.ReadAllBytes(recording), 128) * 1152 / 44100.0;
        // 4.5 s plus 2.5 s gives 7 s of audio, with up to 0.2 s allowed for the encoder's padding
        // frames.
        Assert.InRange(seconds, 7.0, 7.2);
    }

    private static string WriteWav(string folder, string name, int sampleRate, int channels, double seconds)
    {
        var path = Path.Combine(folder, name);
        using var writer = new WaveFileWriter(path, new WaveFormat(sampleRate, 16, channels));
        var pcm = Pcm.Sine(330, seconds, sampleRate, channels);
        writer.Write(pcm, 0, pcm.Length);
        return path;
    }
}
