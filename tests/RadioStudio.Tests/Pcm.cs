namespace RadioStudio.Tests;

/// <summary>Generated test sound and a reader for the MP3 frames that the encoders write.</summary>
internal static class Pcm
{
    /// <summary>A sine tone as interleaved little-endian 16-bit PCM.</summary>
    public static byte[] Sine(double frequency, double seconds, int sampleRate = 44100, int channels = 2, double amplitude = 0.5)
    {
        var frames = (int)(sampleRate * seconds);
        var bytes = new byte[frames * channels * 2];
        for (var frame = 0; frame < frames; frame++)
        {
            var sample = (short)(Math.Sin(2 * Math.PI * frequency * frame / sampleRate) * amplitude * short.MaxValue);
            for (var channel = 0; channel < channels; channel++)
            {
                BitConverter.TryWriteBytes(bytes.AsSpan((frame * channels + channel) * 2), sample);
            }
        }

        return bytes;
    }

    /// <summary>Walks MPEG-1 Layer III frames from the first byte on and returns how many follow one another to the end.</summary>
    public static int CountMp3Frames(byte[] data, int expectedBitrateKbps)
    {
        int[] bitrates = { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 };
        int[] sampleRates = { 44100, 48000, 32000 };
        var position = 0;
        var frames = 0;
        while (position + 4 <= data.Length)
        {
            Assert.True(data[position] == 0xFF && (data[position + 1] & 0xFE) == 0xFA, $"no MPEG-1 Layer III sync word at byte {position}");
            var bitrate = bitrates[data[position + 2] >> 4];
            Assert.Equal(expectedBitrateKbps, bitrate);
            var sampleRate = sampleRates[(data[position + 2] >> 2) & 3];
            var padding = (data[position + 2] >> 1) & 1;
            position += 144 * bitrate * 1000 / sampleRate + padding;
            frames++;
        }

        Assert.Equal(data.Length, position);
        return frames;
    }
}
