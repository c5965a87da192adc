/*
 * Encodes audio to a timestamped MP3 file through the LAME writer. A single lock guards the
 * writer, so Start, Write and Stop can be called from different threads. Start closes any open
 * file before it opens a new one. Write does nothing while no recording is active.
 */
using NAudio.Lame;
using NAudio.Wave;

namespace RadioStudio.Services;

public sealed class LocalBroadcastRecorder : IDisposable
{
    private readonly object _sync = new();
    private LameMP3FileWriter? _writer;

    public bool IsRecording
    {
        get
        {
            lock (_sync)
            {
                return _writer is not null;
            }
        }
    }

    public string? CurrentFilePath { get; private set; }

    public void Start(WaveFormat format, string outputFolder, int bitrateKbps)
    {
        lock (_sync)
        {
            StopInternal();

            Directory.CreateDirectory(outputFolder);
            // The name uses local time to the second, so two Starts within the same second produce
            // the same file name.
            CurrentFilePath = Path.Combine(outputFolder, $"RadioStudio_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.mp3");
            _writer = new LameMP3FileWriter(CurrentFilePath, format, bitrateKbps);
        }
    }

    public void Write(byte[] buffer, int offset, int count)
    {
        lock (_sync)
        {
            _writer?.Write(buffer, offset, count);
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            StopInternal();
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            StopInternal();
        }
    }

    /// <summary>
    /// Callers must hold _sync. The writer is flushed before it is disposed so that pending encoded
    /// data reaches the file. Clearing CurrentFilePath marks that no file is open.
    /// </summary>
    private void StopInternal()
    {
        _writer?.Flush();
        _writer?.Dispose();
        _writer = null;
        CurrentFilePath = null;
    }
}
