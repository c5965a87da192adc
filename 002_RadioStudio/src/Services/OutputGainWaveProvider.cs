/*
 * Applies a volume factor in place to 16-bit little-endian PCM as it is read from the source.
 */
using NAudio.Wave;

namespace RadioStudio.Services;

public sealed class OutputGainWaveProvider : IWaveProvider
{
    private readonly IWaveProvider _source;

    public float Volume { get; set; } = 1f;

    public OutputGainWaveProvider(IWaveProvider source)
    {
        _source = source;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(byte[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        if (read <= 0)
        {
            return read;
        }

        // Volume is clamped to 0..1, so it can only attenuate. At full volume the buffer is
        // returned untouched.
        var safeVolume = Math.Clamp(Volume, 0f, 1f);
        if (Math.Abs(safeVolume - 1f) < 0.0001f)
        {
            return read;
        }

        // Steps two bytes at a time, so a trailing odd byte is left unchanged.
        for (var index = offset; index + 1 < offset + read; index += 2)
        {
            short sample = (short)(buffer[index] | (buffer[index + 1] << 8));
            // For example, sample 20000 at volume 0.5 becomes 10000; the cast to short truncates
            // any fraction toward zero.
            var scaled = (short)Math.Clamp(sample * safeVolume, short.MinValue, short.MaxValue);
            buffer[index] = (byte)(scaled & 0xFF);
            buffer[index + 1] = (byte)((scaled >> 8) & 0xFF);
        }

        return read;
    }
}
