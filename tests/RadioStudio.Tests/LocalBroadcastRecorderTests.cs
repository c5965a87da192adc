/*
 * Records three seconds of generated stereo tone through LocalBroadcastRecorder at 128 kbps, then
 * checks that the file is an unbroken run of 128 kbps MP3 frames lasting 3.0 to 3.2 seconds, with
 * a matching byte size.
 */
using NAudio.Wave;
using RadioStudio.Services;

namespace RadioStudio.Tests;

public class LocalBroadcastRecorderTests
{
    [Fact]
    public void RecordsGeneratedPcmAsConstantBitrateMp3()
    {
        var folder = Directory.CreateTempSubdirectory("recorder-").FullName;
        var pcm = Pcm.Sine(440, seconds: 3);
        using var recorder = new LocalBroadcastRecorder();

        recorder.Start(new WaveFormat(44100, 16, 2), folder, 128);
        var path = recorder.CurrentFilePath!;
        // 17640 bytes is 0.1 s of 44.1 kHz 16-bit stereo (44100 × 4 / 10), so thirty writes cover
        // the three seconds.
        for (var offset = 0; offset < pcm.Length; offset += 17640)
        {
            recorder.Write(pcm, offset, Math.Min(17640, pcm.Length - offset));
        }

        recorder.Stop();

        Assert.False(recorder.IsRecording);
        var mp3 = File.ReadAllBytes(path);
        var frames = Pcm.CountMp3Frames(mp3, 128);
        // Each MPEG-1 Layer III frame holds 1152 samples per channel.
        var seconds = frames * 1152 / 44100.0;
        Assert.InRange(seconds, 3.0, 3.2);
        // 128 kbps is 16000 bytes a second, so three seconds give 48000 to 51200 bytes.
        Assert.InRange(mp3.Length, 128000 / 8 * 3, 128000 / 8 * 3.2);
    }
}
