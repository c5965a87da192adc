/*
 * Sits in an NAudio chain and passes audio through unchanged while tapping each block it reads.
 * For each block it reports the peak level, hands the bytes to the BroadcastStreamer, and then
 * raises PcmCaptured with the same buffer region. The level calculation reads the data as 16-bit
 * little-endian samples.
 */
using NAudio.Wave;

namespace RadioStudio.Services;

public sealed class BroadcastTapWaveProvider : IWaveProvider
{
    private readonly IWaveProvider _source;
    private readonly BroadcastStreamer _streamer;

    public event Action<float>? LevelMeasured;
    public event Action<byte[], int, int>? PcmCaptured;

    public BroadcastTapWaveProvider(IWaveProvider source, BroadcastStreamer streamer)
    {
        _source = source;
        _streamer = streamer;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public int Read(byte[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        // When the source is at its end or returns no data, every tap is skipped.
        if (read <= 0)
        {
            return read;
        }

        LevelMeasured?.Invoke(CalculatePeakLevel(buffer, offset, read));
        _streamer.EnqueuePcm(buffer, offset, read);
        PcmCaptured?.Invoke(buffer, offset, read);
        return read;
    }

    private static float CalculatePeakLevel(byte[] buffer, int offset, int count)
    {
        float peak = 0f;
        // Steps two bytes at a time, so a trailing odd byte is skipped. A sample of -32768 divided
        // by 32767 gives a value just above 1.0.
        for (var index = offset; index + 1 < offset + count; index += 2)
        {
            short sample = (short)(buffer[index] | (buffer[index + 1] << 8));
            float normalized = Math.Abs(sample / 32767f);
            if (normalized > peak)
            {
                peak = normalized;
            }
        }

        return peak;
    }
}
