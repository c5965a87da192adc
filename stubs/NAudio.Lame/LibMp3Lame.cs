// Replacement for NAudio.Lame's LameDLLWrap.LibMp3Lame (the package is not served here): an MP3
// encoder over LAME's C API in Debian's libmp3lame.so.0, with only the members RadioStudio calls.
using System.Runtime.InteropServices;

namespace LameDLLWrap;

/// <summary>
/// Only vbr_off is defined; LAME's vbr_mode also has variable and average bitrate modes, so this
/// enum cannot select them.
/// </summary>
public enum VBRMode
{
    vbr_off = 0
}

public sealed class LibMp3Lame : IDisposable
{
    internal const string LibraryName = "libmp3lame.so.0";

    private IntPtr _context;

    public LibMp3Lame()
    {
        _context = lame_init();
        if (_context == IntPtr.Zero)
        {
            throw new InvalidOperationException("lame_init failed.");
        }
    }

    /// <summary>
    /// These are plain auto-properties that reach LAME only when InitParams runs, so a value
    /// changed afterwards has no effect on encoding. The package's properties call LAME's setters
    /// and getters directly instead.
    /// </summary>
    public int InputSampleRate { get; set; } = 44100;
    public int OutputSampleRate { get; set; } = 44100;
    public int NumChannels { get; set; } = 2;
    public int BitRate { get; set; } = 128;
    public int Quality { get; set; } = 2;
    public VBRMode VBR { get; set; } = VBRMode.vbr_off;
    public bool WriteVBRTag { get; set; }
    public bool ID3WriteTagAutomatic { get; set; }

    public bool InitParams()
    {
        lame_set_in_samplerate(_context, InputSampleRate);
        lame_set_out_samplerate(_context, OutputSampleRate);
        lame_set_num_channels(_context, NumChannels);
        lame_set_brate(_context, BitRate);
        lame_set_quality(_context, Quality);
        lame_set_VBR(_context, (int)VBR);
        lame_set_bWriteVbrTag(_context, WriteVBRTag ? 1 : 0);
        lame_set_write_id3tag_automatic(_context, ID3WriteTagAutomatic ? 1 : 0);
        return lame_init_params(_context) >= 0;
    }

    /// <summary>Encodes count shorts (interleaved when stereo) and returns the MP3 bytes written to output.</summary>
    public int Write(short[] samples, int count, byte[] output, int outputLength, bool mono)
    {
        var result = mono
            ? lame_encode_buffer(_context, samples, samples, count, output, outputLength)
            : lame_encode_buffer_interleaved(_context, samples, count / 2, output, outputLength);
        return CheckEncodeResult(result);
    }

    /// <summary>Encodes what LAME still holds and returns the last MP3 bytes.</summary>
    public int Flush(byte[] output, int outputLength)
    {
        return CheckEncodeResult(lame_encode_flush(_context, output, outputLength));
    }

    public void Dispose()
    {
        if (_context != IntPtr.Zero)
        {
            lame_close(_context);
            _context = IntPtr.Zero;
        }
    }

    private static int CheckEncodeResult(int result)
    {
        return result >= 0 ? result : throw new InvalidOperationException($"LAME encoding failed ({result}).");
    }

    [DllImport(LibraryName)] private static extern IntPtr lame_init();
    [DllImport(LibraryName)] private static extern int lame_set_in_samplerate(IntPtr context, int value);
    [DllImport(LibraryName)] private static extern int lame_set_out_samplerate(IntPtr context, int value);
    [DllImport(LibraryName)] private static extern int lame_set_num_channels(IntPtr context, int value);
    [DllImport(LibraryName)] private static extern int lame_set_brate(IntPtr context, int value);
    [DllImport(LibraryName)] private static extern int lame_set_quality(IntPtr context, int value);
    [DllImport(LibraryName)] private static extern int lame_set_VBR(IntPtr context, int value);
    [DllImport(LibraryName)] private static extern int lame_set_bWriteVbrTag(IntPtr context, int value);
    [DllImport(LibraryName)] private static extern void lame_set_write_id3tag_automatic(IntPtr context, int value);
    [DllImport(LibraryName)] private static extern int lame_init_params(IntPtr context);
    [DllImport(LibraryName)] private static extern int lame_encode_buffer(IntPtr context, short[] left, short[] right, int samplesPerChannel, byte[] output, int outputLength);
    [DllImport(LibraryName)] private static extern int lame_encode_buffer_interleaved(IntPtr context, short[] samples, int samplesPerChannel, byte[] output, int outputLength);
    [DllImport(LibraryName)] private static extern int lame_encode_flush(IntPtr context, byte[] output, int outputLength);
    [DllImport(LibraryName)] private static extern int lame_close(IntPtr context);
}
