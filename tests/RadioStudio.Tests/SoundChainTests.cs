/*
 * Measures the sound chain. The equalizer's bass, mid and treble bands must each move only their
 * own frequencies by up to 12 dB, with larger settings clamped. The preamp must scale the signal,
 * and the output must stop at full scale. The output gain stage must scale 16-bit samples and cap
 * the volume at 1. The broadcast tap must report one peak level per read and pass on the same
 * bytes it reads.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using RadioStudio.Services;

namespace RadioStudio.Tests;

public class SoundChainTests
{
    /// <summary>The RMS of a tone after the equalizer, measured once the filters have settled.</summary>
    private static double Rms(double frequency, Action<SimpleEqualizerSampleProvider> set, float amplitude = 0.2f)
    {
        // A mono one-second sine at the given frequency and amplitude.
        var tone = new SignalGenerator(44100, 1) { Frequency = frequency, Gain = amplitude, Type = SignalGeneratorType.Sin };
        var equalizer = new SimpleEqualizerSampleProvider(tone.Take(TimeSpan.FromSeconds(1)));
        set(equalizer);
        var samples = new float[44100];
        equalizer.Read(samples, 0, samples.Length);
        // Only the second half of the 44100 samples is used, after the first 22050, so the
        // filters' start-up transient does not enter the RMS.
        return Math.Sqrt(samples.Skip(22050).Average(s => (double)s * s));
    }

    private static double GainDb(double frequency, Action<SimpleEqualizerSampleProvider> set)
    {
        // Ratio of the RMS with the setting to the RMS with a flat equalizer, in decibels; for
        // example, an RMS ratio of 2 gives about 6.02 dB.
        return 20 * Math.Log10(Rms(frequency, set) / Rms(frequency, _ => { }));
    }

    [Fact]
    public void BassAndTrebleLiftOnlyTheirOwnBand()
    {
        Action<SimpleEqualizerSampleProvider> bass = eq => eq.BassDb = 12, treble = eq => eq.TrebleDb = 12;
        // A 12 dB boost must give 11 to 12.5 dB in its own band and stay within half a decibel
        // elsewhere.
        Assert.InRange(GainDb(50, bass), 11, 12.5);
        Assert.InRange(GainDb(1000, bass), -0.5, 0.5);
        Assert.InRange(GainDb(12000, bass), -0.5, 0.5);
        Assert.InRange(GainDb(12000, treble), 11, 12.5);
        Assert.InRange(GainDb(1000, treble), -0.5, 0.5);
        Assert.InRange(GainDb(50, treble), -0.5, 0.5);
        Assert.InRange(GainDb(1000, eq => eq.MidDb = -12), -12.5, -11);
    }

    [Fact]
    public void GainsBeyondTwelveDecibelsAreClamped()
    {
        // The third argument compares to three decimal places, so 40 dB must act exactly like 12
        // dB, and -40 dB like -12 dB.
        Assert.Equal(GainDb(50, eq => eq.BassDb = 12), GainDb(50, eq => eq.BassDb = 40), 3);
        Assert.Equal(GainDb(12000, eq => eq.TrebleDb = -12), GainDb(12000, eq => eq.TrebleDb = -40), 3);
    }

    [Fact]
    public void PreampScalesAndTheOutputStaysWithinFullScale()
    {
        Assert.InRange(GainDb(1000, eq => eq.PreampDb = -6), -6.1, -5.9);

        // A 0.9 square wave with 24 dB of preamp and bass boost would go far past 1, so the
        // largest magnitude must be exactly 1.
        var tone = new SignalGenerator(44100, 2) { Frequency = 100, Gain = 0.9, Type = SignalGeneratorType.Square };
        var equalizer = new SimpleEqualizerSampleProvider(tone) { PreampDb = 12, BassDb = 12 };
        // 8820 floats are 0.1 s of 44.1 kHz stereo.
        var samples = new float[8820];
        equalizer.Read(samples, 0, samples.Length);
        Assert.Equal(1f, samples.Max(Math.Abs));
    }

    [Fact]
    public void OutputVolumeScalesSixteenBitSamplesAndStopsAtOne()
    {
        var pcm = Pcm.Sine(440, 0.1);
        short[] Play(float volume)
        {
            var gain = new OutputGainWaveProvider(new RawSourceWaveStream(pcm, 0, pcm.Length, new WaveFormat(44100, 16, 2))) { Volume = volume };
            var bytes = new byte[pcm.Length];
            gain.Read(bytes, 0, bytes.Length);
            return Enumerable.Range(0, bytes.Length / 2).Select(i => BitConverter.ToInt16(bytes, i * 2)).ToArray();
        }

        var original = Play(1f);
        // Half volume must match each sample times 0.5, truncated to short.
        Assert.Equal(original.Select(s => (short)(s * 0.5f)), Play(0.5f));
        // A volume of 3 must leave the samples unchanged, so volume is capped at 1.
        Assert.Equal(original, Play(3f));
    }

    [Fact]
    public void TapMeasuresThePeakAndHandsOnTheSameBytes()
    {
        var pcm = Pcm.Sine(440, 0.1, amplitude: 0.25);
        using var streamer = new BroadcastStreamer();
        var tap = new BroadcastTapWaveProvider(new RawSourceWaveStream(pcm, 0, pcm.Length, new WaveFormat(44100, 16, 2)), streamer);
        var levels = new List<float>();
        byte[]? captured = null;
        tap.LevelMeasured += levels.Add;
        tap.PcmCaptured += (buffer, offset, count) => captured = buffer.AsSpan(offset, count).ToArray();

        var output = new byte[pcm.Length + 100];
        // Reading at offset 100 checks that the tap measures and captures only the span it wrote,
        // not the start of the buffer.
        var read = tap.Read(output, 100, pcm.Length);

        Assert.Equal(pcm.Length, read);
        // One read gives exactly one level, equal to the tone's 0.25 amplitude within three
        // decimal places.
        Assert.Equal(0.25f, Assert.Single(levels), 3);
        Assert.Equal(pcm, captured);
    }
}
