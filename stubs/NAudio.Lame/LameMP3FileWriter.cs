// Replacement for NAudio.Lame's LameMP3FileWriter: a write-only Stream that encodes the 16-bit PCM
// written to it into an MP3 file (CBR), through Debian's libmp3lame.so.0.
using LameDLLWrap;
using NAudio.Wave;

namespace NAudio.Lame;

public sealed class LameMP3FileWriter : Stream
{
    private readonly FileStream _output;
    private readonly LibMp3Lame _encoder;
    private readonly bool _mono;
    private byte[] _mp3Buffer = new byte[8192];
    private short[] _samples = Array.Empty<short>();
    private bool _closed;

    public LameMP3FileWriter(string path, WaveFormat format, int bitrateKbps)
    {
        _mono = format.Channels == 1;
        _encoder = new LibMp3Lame
        {
            InputSampleRate = format.SampleRate,
            OutputSampleRate = format.SampleRate,
            NumChannels = format.Channels,
            BitRate = bitrateKbps,
            VBR = VBRMode.vbr_off
        };

        if (!_encoder.InitParams())
        {
            _encoder.Dispose();
            throw new ArgumentException("LAME does not accept this format or bitrate.", nameof(format));
        }

        _output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => !_closed;
    public override long Length => _output.Length;

    public override long Position
    {
        get => _output.Position;
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// Every byte pair is taken as one 16-bit sample and the format's bit depth is never checked,
    /// whereas the package's writer also accepts 32-bit IEEE float input.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count)
    {
        var shortCount = count / 2;
        if (_samples.Length < shortCount)
        {
            _samples = new short[shortCount];
            // LAME's worst case: 1.25 * samples + 7200 bytes.
            _mp3Buffer = new byte[shortCount * 5 / 4 + 7200];
        }

        Buffer.BlockCopy(buffer, offset, _samples, 0, shortCount * 2);
        var produced = _encoder.Write(_samples, shortCount, _mp3Buffer, _mp3Buffer.Length, _mono);
        _output.Write(_mp3Buffer, 0, produced);
    }

    /// <summary>Ends the MP3 stream: LAME's buffered frames are written out and the file is flushed.</summary>
    public override void Flush()
    {
        if (_closed)
        {
            return;
        }

        var produced = _encoder.Flush(_mp3Buffer, _mp3Buffer.Length);
        _output.Write(_mp3Buffer, 0, produced);
        _output.Flush();
        _closed = true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Flush();
            _encoder.Dispose();
            _output.Dispose();
        }

        base.Dispose(disposing);
    }

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
