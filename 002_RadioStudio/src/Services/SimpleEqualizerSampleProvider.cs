/*
 * Runs float samples through a three-band equalizer with a preamp. Each sample is scaled by the
 * preamp gain, passed through low-shelf, peaking and high-shelf biquad filters kept separately for
 * each channel, and then clipped to -1..1. Changing a band gain rebuilds all the filters under the
 * same lock that Read takes. A rebuild therefore never swaps the arrays partway through a block.
 */
using NAudio.Dsp;
using NAudio.Wave;

namespace RadioStudio.Services;

public sealed class SimpleEqualizerSampleProvider : ISampleProvider
{
    private readonly ISampleProvider _source;
    private BiQuadFilter[] _bassFilters;
    private BiQuadFilter[] _midFilters;
    private BiQuadFilter[] _trebleFilters;
    private float _preampDb;
    private float _bassDb;
    private float _midDb;
    private float _trebleDb;
    private readonly object _syncRoot = new();

    public SimpleEqualizerSampleProvider(ISampleProvider source)
    {
        _source = source;
        _bassFilters = Array.Empty<BiQuadFilter>();
        _midFilters = Array.Empty<BiQuadFilter>();
        _trebleFilters = Array.Empty<BiQuadFilter>();
        // Builds flat filters at 0 dB, so Read can index the arrays before any gain is set.
        RebuildFilters();
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    public float PreampDb
    {
        get => _preampDb;
        // The preamp is converted from the stored value on each read, so changing it needs no
        // filter rebuild.
        set => _preampDb = Clamp(value);
    }

    public float BassDb
    {
        get => _bassDb;
        set
        {
            _bassDb = Clamp(value);
            RebuildFilters();
        }
    }

    public float MidDb
    {
        get => _midDb;
        set
        {
            _midDb = Clamp(value);
            RebuildFilters();
        }
    }

    public float TrebleDb
    {
        get => _trebleDb;
        set
        {
            _trebleDb = Clamp(value);
            RebuildFilters();
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        var read = _source.Read(buffer, offset, count);
        if (read <= 0)
        {
            return read;
        }

        lock (_syncRoot)
        {
            // Samples are interleaved, so the index modulo the channel count picks the channel: in
            // stereo, even indexes use filter 0 and odd indexes use filter 1. The channel is
            // counted from offset, so offset must fall at the start of a frame.
            var channels = Math.Max(1, WaveFormat.Channels);
            // Converts decibels to linear amplitude: +6 dB gives about 2.0 and -12 dB about 0.25.
            var preampLinear = MathF.Pow(10, _preampDb / 20f);

            for (var index = 0; index < read; index++)
            {
                var channelIndex = index % channels;
                var sample = buffer[offset + index] * preampLinear;
                sample = _bassFilters[channelIndex].Transform(sample);
                sample = _midFilters[channelIndex].Transform(sample);
                sample = _trebleFilters[channelIndex].Transform(sample);
                // Clipping after the filters keeps boosted output within ±1.
                buffer[offset + index] = Math.Clamp(sample, -1f, 1f);
            }
        }

        return read;
    }

    private void RebuildFilters()
    {
        lock (_syncRoot)
        {
            var channels = Math.Max(1, WaveFormat.Channels);
            // New filter objects start with empty history, so every gain change also resets the
            // state of all the filters.
            _bassFilters = new BiQuadFilter[channels];
            _midFilters = new BiQuadFilter[channels];
            _trebleFilters = new BiQuadFilter[channels];

            for (var index = 0; index < channels; index++)
            {
                _bassFilters[index] = BiQuadFilter.LowShelf(WaveFormat.SampleRate, 180f, 0.85f, _bassDb);
                _midFilters[index] = BiQuadFilter.PeakingEQ(WaveFormat.SampleRate, 1000f, 1.1f, _midDb);
                _trebleFilters[index] = BiQuadFilter.HighShelf(WaveFormat.SampleRate, 4600f, 0.85f, _trebleDb);
            }
        }
    }

    /// <summary>
    /// Limits gains to ±12 dB; for example, 15 becomes 12 and -20 becomes -12.
    /// </summary>
    private static float Clamp(float value)
    {
        return Math.Clamp(value, -12f, 12f);
    }
}
