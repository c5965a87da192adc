using System.Diagnostics;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using RadioStudio.Models;

namespace RadioStudio.Services;

/// <summary>
/// Plays settings.PlaylistEntries into the broadcast: each WAV source goes through the sound chain
/// (equalizer, 16-bit, broadcast tap, output gain) whose end is read by the clock, as the sound card
/// would pull it, while the streamer sends it to the server and the recorder writes it to disk.
/// </summary>
public static class PlaylistBroadcast
{
    private const int SliceMs = 20;

    private static readonly WaveFormat s_broadcastFormat = new(44100, 16, 2);

    public static async Task RunAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        using var streamer = new BroadcastStreamer();
        using var recorder = new LocalBroadcastRecorder();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        streamer.StatusChanged += Console.WriteLine;
        streamer.ConnectionDropped += stop.Cancel;

        streamer.Start(settings.Encoder, s_broadcastFormat);
        if (!string.IsNullOrWhiteSpace(settings.Recording.OutputFolder))
        {
            recorder.Start(s_broadcastFormat, settings.Recording.OutputFolder, settings.Recording.BitrateKbps);
        }

        try
        {
            foreach (var entry in settings.PlaylistEntries)
            {
                if (stop.IsCancellationRequested)
                {
                    break;
                }

                await PlayEntryAsync(entry, settings, streamer, recorder, stop.Token);
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Ctrl+C or a dropped connection ends the playlist.
        }
        finally
        {
            streamer.Stop();
            recorder.Stop();
        }
    }

    private static async Task PlayEntryAsync(PlaylistEntry entry, AppSettings settings, BroadcastStreamer streamer, LocalBroadcastRecorder recorder, CancellationToken cancellationToken)
    {
        using var reader = new WaveFileReader(entry.Source);
        ISampleProvider samples = reader.ToSampleProvider();
        if (samples.WaveFormat.Channels == 1)
        {
            samples = new MonoToStereoSampleProvider(samples);
        }

        if (samples.WaveFormat.SampleRate != s_broadcastFormat.SampleRate)
        {
            samples = new WdlResamplingSampleProvider(samples, s_broadcastFormat.SampleRate);
        }

        var equalizer = new SimpleEqualizerSampleProvider(samples)
        {
            PreampDb = settings.Equalizer.PreampDb,
            BassDb = settings.Equalizer.BassDb,
            MidDb = settings.Equalizer.MidDb,
            TrebleDb = settings.Equalizer.TrebleDb
        };
        var tap = new BroadcastTapWaveProvider(new SampleToWaveProvider16(equalizer), streamer);
        tap.PcmCaptured += recorder.Write;
        var output = new OutputGainWaveProvider(tap);

        var slice = new byte[s_broadcastFormat.AverageBytesPerSecond * SliceMs / 1000];
        var clock = Stopwatch.StartNew();
        for (long played = 0; !cancellationToken.IsCancellationRequested; played += SliceMs)
        {
            if (output.Read(slice, 0, slice.Length) <= 0)
            {
                break;
            }

            try
            {
                await streamer.TryUpdateMetadataAsync(settings.Encoder, entry.Title);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // A title the server did not take in time leaves the broadcast running.
            }

            var due = played + SliceMs - clock.ElapsedMilliseconds;
            if (due > 0)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(due), cancellationToken);
            }
        }
    }
}
