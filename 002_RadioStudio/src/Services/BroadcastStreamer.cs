/*
 * Streams live PCM audio as constant-bitrate MP3 to an Icecast- or Shoutcast-style source server
 * over a raw TCP socket, and pushes now-playing titles through the server's HTTP admin endpoints.
 * Start validates the host, then tries protocol-specific logins (HTTP PUT/SOURCE, or the ICY
 * password line) across candidate ports, credentials and mounts. A successful attempt leaves an
 * open socket and a primed LAME encoder in shared fields. EnqueuePcm applies gain and stores
 * block-aligned PCM in a lock-guarded ring buffer, which a background worker drains at real-time
 * rate, filling gaps with silence and watching the socket for rejections. Stop, Dispose or a
 * detected drop tears everything down, and ProbeSourceConnection runs the same logins on a
 * throwaway instance without sending audio.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using LameDLLWrap;
using NAudio.Lame;
using NAudio.Wave;
using RadioStudio.Models;

namespace RadioStudio.Services;

/// <summary>
/// One instance holds at most one socket, encoder and worker at a time; every connection attempt
/// overwrites those shared fields, and StopInternal or DisposeConnection clears them again.
/// </summary>
public sealed class BroadcastStreamer : IDisposable
{
    /// <summary>
    /// Length of the encoded silence written right after a handshake; with 50 ms slices this gives
    /// 4 slices, and InitializeEncoderAndPrePrime never encodes fewer than 3.
    /// </summary>
    private const int PrePrimeDurationMs = 200;
    private const int PostHandshakeVerifyMs = 650; // Longer verification window to catch slow rejection schema
    /// <summary>
    /// Sleep between iterations of the paced worker loop; each tick recomputes from the wall clock
    /// how much audio should have been sent by now.
    /// </summary>
    private const int PacerTickMs = 20;
    /// <summary>
    /// Size of one silence or verification slice; at 44.1 kHz 16-bit stereo (176400 bytes/s) this
    /// is 8820 bytes, i.e. 2205 sample frames.
    /// </summary>
    private const int SilenceSliceMs = 50;
    /// <summary>
    /// How far the paced worker may fall behind real time with no PCM before it injects silence;
    /// 38808 bytes at 176400 bytes/s.
    /// </summary>
    private const int JitterGraceMs = 220;
    /// <summary>
    /// Ring capacity in milliseconds of PCM; at 176400 bytes/s this is 67032 bytes, and
    /// ResetRingBuffer enforces a floor of 35280 bytes whatever the format.
    /// </summary>
    private const int MaxRingBufferMs = 380;
    /// <summary>
    /// How far ahead of the wall clock the worker may send; 21168 bytes at 176400 bytes/s.
    /// </summary>
    private const int MaxLeadAllowanceMs = 120;

    /// <summary>
    /// Captures the three-digit code after an 'HTTP/x.y' or 'ICY' token, ignoring case, so a reply
    /// such as 'ICY 401 Service Unauthorized' yields 401; every match in a reply is examined.
    /// </summary>
    private static readonly Regex s_httpStatusRegex = new Regex(@"(?:HTTP/\d\.\d|ICY)\s+(\d{3})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Initial one second of 44.1 kHz 16-bit stereo; ResetRingBuffer replaces the array on every
    /// Start, and the reference is swapped only under _ringLock.
    /// </summary>
    private byte[] _ringBuffer = new byte[44100 * 2 * 2]; // Default 1s
    /// <summary>
    /// _ringReadPos is the oldest unread byte, _ringWritePos the next free byte and _ringCount the
    /// bytes held; all three change only under _ringLock, positions stay below the capacity and the
    /// count never exceeds it.
    /// </summary>
    private int _ringReadPos;
    private int _ringWritePos;
    private int _ringCount;

    /// <summary>
    /// Used only for metadata requests, never for the audio socket, so admin calls cannot disturb
    /// the source connection.
    /// </summary>
    private readonly HttpClient _metadataClient;
    /// <summary>
    /// Format of the PCM handed to EnqueuePcm and to the encoder; it is null while stopped, which
    /// makes EnqueuePcm drop its input.
    /// </summary>
    private WaveFormat? _encoderWaveFormat;
    private CancellationTokenSource? _cancellationTokenSource;
    private Task? _workerTask;

    /// <summary>
    /// Serializes Start and Stop. Start holds it for the whole multi-port handshake, so a Stop from
    /// another thread waits until Start has finished trying.
    /// </summary>
    private readonly object _lifecycleLock = new();
    /// <summary>
    /// Guards the ring array and its three indices between EnqueuePcm, the verification loop, the
    /// paced worker and the resets.
    /// </summary>
    private readonly object _ringLock = new();

    /// <summary>
    /// Replaced by OpenConnection on every attempt and nulled by DisposeSocketOnly, so a non-null
    /// stream means the current attempt or session is still open.
    /// </summary>
    private TcpClient? _tcpClient;
    private NetworkStream? _networkStream;
    /// <summary>
    /// A new encoder is created for each primed attempt; EncodeAndSendShorts does nothing while
    /// this is null.
    /// </summary>
    private LibMp3Lame? _lameEncoder;
    private EncoderSettings? _activeSettings;
    /// <summary>
    /// Volatile because EnqueuePcm reads it without a lock, while Start, StopInternal and the
    /// worker's failure path change it.
    /// </summary>
    private volatile bool _acceptingPcm;

    /// <summary>
    /// The ICY login line that succeeded; it is reused as the admin.cgi pass value for Shoutcast
    /// metadata.
    /// </summary>
    private string? _activeIcyAuthLine;
    /// <summary>
    /// Mount and username of the HTTP source login that succeeded; a recorded mount routes metadata
    /// to the Icecast admin endpoint.
    /// </summary>
    private string? _activeHttpMount;
    private string? _activeHttpUsername;
    /// <summary>
    /// Last title the server accepted, and last title tried; TryUpdateMetadataAsync skips any title
    /// equal to either one.
    /// </summary>
    private string? _lastSentMetadataTitle;
    private string? _lastAttemptedMetadataTitle;
    /// <summary>
    /// Set once every credential tried on the live ICY socket port has failed for metadata, so
    /// later updates stop trying that port.
    /// </summary>
    private bool _connectedPortHttpMetadataDisabled;
    /// <summary>
    /// Admin URI and credential form of the last successful Shoutcast metadata request; it is tried
    /// first next time and cleared when it fails.
    /// </summary>
    private (Uri BaseAdminUri, AuthenticationHeaderValue? Auth, string? PassQuery, int? Sid)? _cachedShoutcastMetadataTarget;

    /// <summary>
    /// Linear multiplier for 16-bit PCM in EnqueuePcm; values within 0.001 of 1.0 bypass
    /// processing, and any other value has its results clamped to the 16-bit range.
    /// </summary>
    public float StreamGain { get; set; } = 0.8f;

    /// <summary>
    /// Raised from SetStatus on whichever thread calls it; for a dropped stream that is the worker
    /// thread.
    /// </summary>
    public event Action<string>? StatusChanged;
    /// <summary>
    /// Raised by the worker after it has torn down the connection because of a send, receive or
    /// rejection error; Stop never raises it.
    /// </summary>
    public event Action? ConnectionDropped;

    /// <summary>
    /// True from StartPacedWorker until StopInternal or a worker failure; the worker loop exits
    /// once it turns false.
    /// </summary>
    public bool IsStreaming { get; private set; }
    public string LastStatus { get; private set; } = "Yayın kapalı";
    /// <summary>
    /// The port that accepted the login, which can be the configured port + 1; metadata port
    /// selection compares against it.
    /// </summary>
    public int ConnectedPort { get; private set; }
    /// <summary>
    /// True for an ICY password-line session and false for HTTP PUT/SOURCE; metadata routing
    /// depends on it.
    /// </summary>
    public bool ConnectedViaIcy { get; private set; }
    /// <summary>
    /// Set once a handshake succeeds; TryUpdateMetadataAsync refuses updates during the following
    /// 3.5 s.
    /// </summary>
    public DateTime ConnectedAtUtc { get; private set; }

    public BroadcastStreamer()
    {
        // A 4 s timeout bounds each metadata HTTP request.
        _metadataClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(4)
        };

        _metadataClient.DefaultRequestHeaders.UserAgent.ParseAdd("ShoutcastDSP (Mozilla Compatible)");
    }

    /// <summary>
    /// Case-insensitive match of the configured server type; matching types get Icecast-style
    /// metadata even when no HTTP mount is recorded.
    /// </summary>
    public static bool IsIcecastCompatible(string serverType)
    {
        return string.Equals(serverType, "Icecast", StringComparison.OrdinalIgnoreCase)
               || string.Equals(serverType, "BRAVANIACast", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Three spellings of version 1, compared ignoring case; these get ICY login without sid
    /// suffixes.
    /// </summary>
    public static bool IsShoutcast1(string serverType)
    {
        return string.Equals(serverType, "Shoutcast 1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(serverType, "Shoutcast1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(serverType, "Shoutcast v1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A bare 'Shoutcast' also counts as version 2 here, so it gets the ':#sid' login variants and
    /// the '/stream?sid=N' mount.
    /// </summary>
    public static bool IsShoutcast2(string serverType)
    {
        return string.Equals(serverType, "Shoutcast 2", StringComparison.OrdinalIgnoreCase)
               || string.Equals(serverType, "Shoutcast2", StringComparison.OrdinalIgnoreCase)
               || string.Equals(serverType, "Shoutcast v2", StringComparison.OrdinalIgnoreCase)
               || string.Equals(serverType, "Shoutcast", StringComparison.OrdinalIgnoreCase);
    }

    public static string NormalizeServerHost(string? rawHost)
    {
        if (string.IsNullOrWhiteSpace(rawHost))
        {
            return string.Empty;
        }

        var normalized = rawHost.Trim();
        if (Uri.TryCreate(normalized.Contains("://", StringComparison.Ordinal) ? normalized : $"http://{normalized}", UriKind.Absolute, out var uri)
            && !string.IsNullOrWhiteSpace(uri.Host))
        {
            return uri.Host.Trim();
        }

        return normalized.Trim('/');
    }

    /// <summary>
    /// Tests whether the server accepts the source login without streaming audio, using a separate
    /// disposable instance so the caller's live connection fields are untouched. Returns a status
    /// text on success and throws InvalidOperationException listing the errors otherwise.
    /// </summary>
    public static string ProbeSourceConnection(EncoderSettings settings)
    {
        using var tester = new BroadcastStreamer();
        return tester.ProbeInternal(settings);
    }

    public void Start(EncoderSettings settings, WaveFormat waveFormat)
    {
        // The previous session is stopped first under the same lock, so calling Start again
        // replaces the old connection.
        lock (_lifecycleLock)
        {
            StopInternal();

            var normalizedHost = NormalizeServerHost(settings.Host);
            // The port must be in 1–65535; port + 1 candidates are range-checked again later.
            if (string.IsNullOrWhiteSpace(normalizedHost) || settings.Port <= 0 || settings.Port > 65535)
            {
                throw new InvalidOperationException("Sunucu adresi veya port bilgisi geçersiz.");
            }

            // Loads the native LAME library from the application base directory before the
            // handshake path creates any encoder.
            LameDLL.LoadNativeDLL(AppDomain.CurrentDomain.BaseDirectory);

            _activeSettings = settings;
            _encoderWaveFormat = waveFormat;
            // Session-scoped protocol and metadata state is cleared so nothing from an earlier
            // server affects routing or caching.
            _activeIcyAuthLine = null;
            _activeHttpMount = null;
            _activeHttpUsername = null;
            _lastSentMetadataTitle = null;
            _lastAttemptedMetadataTitle = null;
            _connectedPortHttpMetadataDisabled = false;
            _cachedShoutcastMetadataTarget = null;

            // The ring is sized and PCM is accepted before connecting, so audio arriving during
            // the handshake is buffered and the post-handshake check can send it instead of
            // silence.
            ResetRingBuffer(waveFormat);
            _acceptingPcm = true;

            try
            {
                // Dispatch is by server type; anything not recognised as Shoutcast 1 or 2 takes
                // the Icecast path.
                if (IsShoutcast1(settings.ServerType))
                {
                    StartShoutcast1(normalizedHost, settings, waveFormat);
                }
                else if (IsShoutcast2(settings.ServerType))
                {
                    StartShoutcast2(normalizedHost, settings, waveFormat);
                }
                else
                {
                    StartIcecastOrFallback(normalizedHost, settings, waveFormat);
                }

                // Reached only after a Start* method returns; each one either leaves an open
                // stream and a primed encoder in the fields or throws, which StartPacedWorker
                // relies on.
                ConnectedAtUtc = DateTime.UtcNow;
                StartPacedWorker();
            }
            catch
            {
                // Any failure, including one from StartPacedWorker, stops buffering, releases the
                // socket and encoder, and rethrows to the caller.
                _acceptingPcm = false;
                DisposeConnection();
                IsStreaming = false;
                throw;
            }
        }
    }

    /// <summary>
    /// Takes raw 16-bit PCM in _encoderWaveFormat and drops trailing bytes short of a whole block;
    /// e.g. count 1030 with blockAlign 4 keeps 1028. Input is ignored while not accepting, when
    /// count is zero or negative, or when no format is set.
    /// </summary>
    public void EnqueuePcm(byte[] buffer, int offset, int count)
    {
        if (!_acceptingPcm || count <= 0 || _encoderWaveFormat == null)
        {
            return;
        }

        // BlockAlign is raised to at least 4 bytes, the frame size of 16-bit stereo; the same
        // floor is used by every ring and pacing calculation.
        var blockAlign = Math.Max(4, _encoderWaveFormat.BlockAlign);
        var usable = count / blockAlign * blockAlign;
        if (usable <= 0)
        {
            return;
        }

        byte[] payload;
        int payloadOffset;

        // Gain is applied to a private copy so the caller's buffer is never modified; near 1.0 the
        // caller's bytes go straight in, because WriteToRingBuffer copies them into the ring
        // anyway.
        if (Math.Abs(StreamGain - 1.0f) > 0.001f)
        {
            payload = new byte[usable];
            Buffer.BlockCopy(buffer, offset, payload, 0, usable);
            ApplyStreamGain(payload, usable);
            payloadOffset = 0;
        }
        else
        {
            payload = buffer;
            payloadOffset = offset;
        }

        // Passing the block size lets an overflowing ring discard whole frames only.
        WriteToRingBuffer(payload, payloadOffset, usable, blockAlign);
    }

    public void Stop()
    {
        lock (_lifecycleLock)
        {
            StopInternal();
        }
    }

    /// <summary>
    /// Expects _lifecycleLock to be held. It blocks new PCM and signals the worker, waits up to 900
    /// ms for it, then clears the ring and releases socket and encoder, so the worker has normally
    /// exited before its stream is disposed. Errors from cancellation or from the worker task are
    /// swallowed, and StatusChanged fires every time, even when nothing was running.
    /// </summary>
    private void StopInternal()
    {
        _acceptingPcm = false;
        IsStreaming = false;

        try { _cancellationTokenSource?.Cancel(); } catch { }
        // Wait rethrows, as AggregateException, any exception the worker let escape after
        // cancellation; the empty catch absorbs it.
        try { _workerTask?.Wait(TimeSpan.FromMilliseconds(900)); } catch { }

        lock (_ringLock)
        {
            _ringReadPos = 0;
            _ringWritePos = 0;
            _ringCount = 0;
        }

        DisposeConnection();
        _activeSettings = null;
        _encoderWaveFormat = null;
        _activeIcyAuthLine = null;
        _activeHttpMount = null;
        _activeHttpUsername = null;
        _lastSentMetadataTitle = null;
        _lastAttemptedMetadataTitle = null;
        _connectedPortHttpMetadataDisabled = false;
        _cachedShoutcastMetadataTarget = null;
        ConnectedPort = 0;
        ConnectedViaIcy = false;

        SetStatus("Yayın kapalı");
    }

    /// <summary>
    /// Creates a fresh CBR MP3 encoder for the current attempt, stores it in _lameEncoder and
    /// returns the MP3 bytes for primeDurationMs of digital silence. The array can be empty if the
    /// encoder is still holding the frames in its internal buffer.
    /// </summary>
    private byte[] InitializeEncoderAndPrePrime(WaveFormat waveFormat, int bitrateKbps, int primeDurationMs)
    {
        // Any encoder left by an earlier failed attempt is released before the new one replaces
        // it.
        _lameEncoder?.Dispose();

        // Bitrates outside 32–320 kbps fall back to 128; e.g. 16 becomes 128.
        var safeBitrate = bitrateKbps >= 32 && bitrateKbps <= 320 ? bitrateKbps : 128;
        // Only mono or stereo is passed to the encoder.
        var channels = Math.Clamp(waveFormat.Channels, 1, 2);

        var encoder = new LibMp3Lame
        {
            InputSampleRate = waveFormat.SampleRate,
            OutputSampleRate = waveFormat.SampleRate,
            NumChannels = channels,
            BitRate = safeBitrate,
            Quality = 2,
            VBR = VBRMode.vbr_off,
            WriteVBRTag = false,
            ID3WriteTagAutomatic = false
        };

        // If parameter setup fails, the encoder is disposed and an exception is thrown, which the
        // attempt's catch turns into a failed result carrying this message.
        if (!encoder.InitParams())
        {
            encoder.Dispose();
            throw new InvalidOperationException("MP3 yayın kodlayıcısı (LAME CBR) başlatılamadı.");
        }

        _lameEncoder = encoder;

        // One 50 ms slice of interleaved zero samples; at 44100 Hz stereo that is 44100*50/1000*2
        // = 4410 shorts.
        var primeSamples = new short[waveFormat.SampleRate * SilenceSliceMs / 1000 * channels];
        var encodeBuffer = new byte[32 * 1024];

        using var ms = new MemoryStream(8192);
        // At least three slices are encoded; the 200 ms default gives 200/50 = 4 slices.
        var slices = Math.Max(3, primeDurationMs / SilenceSliceMs);

        for (var i = 0; i < slices; i++)
        {
            // The last argument tells the encoder the samples are mono; output is written into a
            // 32 KB scratch buffer and collected in the memory stream.
            var written = encoder.Write(primeSamples, primeSamples.Length, encodeBuffer, encodeBuffer.Length, channels == 1);

            if (written > 0)
            {
                ms.Write(encodeBuffer, 0, written);
            }
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Tries the ICY password line on the configured port and then on port + 1, each with every
    /// auth candidate, and only afterwards an HTTP PUT/SOURCE login on the configured port. The
    /// first success records the port, transport and auth line and returns; if all fail, it throws
    /// listing up to three distinct ICY errors.
    /// </summary>
    private void StartShoutcast1(string host, EncoderSettings settings, WaveFormat waveFormat)
    {
        // Version 1 logins use no ':#sid' suffixes.
        var authCandidates = BuildIcyAuthCandidates(settings, includeSidVariants: false);
        var attemptedPorts = new[] { settings.Port, settings.Port + 1 };
        var errors = new List<string>();

        foreach (var port in attemptedPorts)
        {
            if (port <= 0 || port > 65535)
            {
                continue;
            }

            foreach (var authLine in authCandidates)
            {
                var result = TryConnectIcyV1(host, port, authLine, settings, waveFormat, sendAudioPrime: true);

                if (result.Success)
                {
                    ConnectedPort = port;
                    ConnectedViaIcy = true;
                    _activeIcyAuthLine = authLine;
                    SetStatus($"Shoutcast 1 yayını başladı (Port: {port})");
                    return;
                }

                errors.Add($"Port {port}: {result.ErrorMessage}");
                // A refused connection, a timeout or a listener-port reply means the port itself
                // is wrong, so the remaining auth lines are skipped and the next port is tried.
                if (result.ShouldTryNextPortImmediately)
                {
                    break;
                }
            }
        }

        // The HTTP fallback uses only the configured port and the mount candidates.
        var fallback = TryConnectAnyHttpMount(
            host,
            settings.Port,
            settings,
            waveFormat,
            BuildIcecastMountCandidates(settings.MountOrStreamId),
            sendAudioPrime: true);

        if (fallback.Success)
        {
            ConnectedPort = settings.Port;
            ConnectedViaIcy = false;
            SetStatus($"Shoutcast 1 yayını başladı (Port: {settings.Port})");
            return;
        }

        throw new InvalidOperationException("Shoutcast 1 bağlantısı kurulamadı (" + FormatDistinctErrors(errors) + ")");
    }

    /// <summary>
    /// Same order as version 1 but with sid-aware login lines: the configured port, then port + 1
    /// if it is still valid, then HTTP on the configured port with '/stream?sid=N' ahead of the
    /// usual mounts. Failures from every stage go into the thrown message.
    /// </summary>
    private void StartShoutcast2(string host, EncoderSettings settings, WaveFormat waveFormat)
    {
        var errors = new List<string>();
        // E.g. MountOrStreamId '2' gives sid 2, so login lines ending in ':#2' are among the
        // candidates.
        var sourceId = ParseSourceId(settings.MountOrStreamId);
        var authCandidates = BuildIcyAuthCandidates(settings, includeSidVariants: true, sid: sourceId);

        foreach (var authLine in authCandidates)
        {
            var response = TryConnectIcyV1(host, settings.Port, authLine, settings, waveFormat, sendAudioPrime: true);
            if (response.Success)
            {
                ConnectedPort = settings.Port;
                ConnectedViaIcy = true;
                _activeIcyAuthLine = authLine;
                SetStatus($"Shoutcast 2 DJ yayını başladı (Port: {settings.Port})");
                return;
            }

            errors.Add($"Port {settings.Port}: {response.ErrorMessage}");
            if (response.ShouldTryNextPortImmediately)
            {
                break;
            }
        }

        var portPlusOne = settings.Port + 1;
        // Only the upper bound needs checking, because Start has already required a positive port.
        if (portPlusOne <= 65535)
        {
            foreach (var authLine in authCandidates)
            {
                var response = TryConnectIcyV1(host, portPlusOne, authLine, settings, waveFormat, sendAudioPrime: true);
                if (response.Success)
                {
                    ConnectedPort = portPlusOne;
                    ConnectedViaIcy = true;
                    _activeIcyAuthLine = authLine;
                    SetStatus($"Shoutcast 2 yayını başladı (Port: {portPlusOne})");
                    return;
                }

                errors.Add($"Port {portPlusOne}: {response.ErrorMessage}");
                if (response.ShouldTryNextPortImmediately)
                {
                    break;
                }
            }
        }

        // E.g. stream id '1' yields '/stream?sid=1', '/live', '/stream', '/'; duplicates are
        // skipped ignoring case.
        var httpMounts = new List<string> { $"/stream?sid={sourceId}" };
        foreach (var mount in BuildIcecastMountCandidates(settings.MountOrStreamId))
        {
            if (!httpMounts.Contains(mount, StringComparer.OrdinalIgnoreCase))
            {
                httpMounts.Add(mount);
            }
        }

        var fallback = TryConnectAnyHttpMount(host, settings.Port, settings, waveFormat, httpMounts, sendAudioPrime: true);
        if (fallback.Success)
        {
            ConnectedPort = settings.Port;
            ConnectedViaIcy = false;
            SetStatus($"Shoutcast 2 yayını başladı (Port: {settings.Port})");
            return;
        }

        errors.Add($"HTTP({settings.Port}): {fallback.ErrorMessage}");
        throw new InvalidOperationException("Shoutcast 2 bağlantısı kurulamadı (" + FormatDistinctErrors(errors) + ")");
    }

    /// <summary>
    /// Used for every server type not matched as Shoutcast 1 or 2. An HTTP PUT/SOURCE login on the
    /// configured port comes first, and ICY logins on the configured port and port + 1 follow only
    /// if it fails. The thrown message carries the HTTP error.
    /// </summary>
    private void StartIcecastOrFallback(string host, EncoderSettings settings, WaveFormat waveFormat)
    {
        var errors = new List<string>();

        // Prioritize standard Icecast HTTP PUT / SOURCE methods
        var httpResult = TryConnectAnyHttpMount(
            host,
            settings.Port,
            settings,
            waveFormat,
            BuildIcecastMountCandidates(settings.MountOrStreamId),
            sendAudioPrime: true);

        if (httpResult.Success)
        {
            ConnectedPort = settings.Port;
            ConnectedViaIcy = false;
            SetStatus($"{settings.ServerType} yayını başladı (Port: {settings.Port})");
            return;
        }

        errors.Add(httpResult.ErrorMessage);

        // Fall back to DJ (ICY) source login when the HTTP source login fails
        var sourceId = ParseSourceId(settings.MountOrStreamId);
        var icyAuthCandidates = BuildIcyAuthCandidates(settings, includeSidVariants: true, sid: sourceId);
        var djPorts = new[] { settings.Port, settings.Port + 1 };

        foreach (var port in djPorts)
        {
            if (port <= 0 || port > 65535)
            {
                continue;
            }

            foreach (var authLine in icyAuthCandidates)
            {
                var result = TryConnectIcyV1(host, port, authLine, settings, waveFormat, sendAudioPrime: true);

                if (result.Success)
                {
                    ConnectedPort = port;
                    ConnectedViaIcy = true;
                    _activeIcyAuthLine = authLine;
                    SetStatus($"{settings.ServerType} DJ yayını başladı (Port: {port})");
                    return;
                }

                if (result.ShouldTryNextPortImmediately)
                {
                    break;
                }
            }
        }

        throw new InvalidOperationException(settings.ServerType + " bağlantısı kurulamadı (" + FormatDistinctErrors(errors) + ")");
    }

    /// <summary>
    /// Walks the mounts in order and, for each, the username candidates; per username it tries PUT
    /// and then SOURCE. The first success records mount and username for metadata and is returned;
    /// otherwise a failure carries the last error seen, or a no-response message when nothing was
    /// tried.
    /// </summary>
    private ConnectionAttemptResult TryConnectAnyHttpMount(
        string host,
        int port,
        EncoderSettings settings,
        WaveFormat? waveFormat,
        IReadOnlyList<string> mounts,
        bool sendAudioPrime)
    {
        var usernameCandidates = BuildHttpUsernameCandidates(settings);
        var lastError = "Sunucu yanıt vermedi.";

        foreach (var mount in mounts)
        {
            foreach (var username in usernameCandidates)
            {
                var putResult = TryConnectHttpMethod(host, port, "PUT", mount, username, settings, waveFormat, sendAudioPrime);
                if (putResult.Success)
                {
                    _activeHttpMount = mount;
                    _activeHttpUsername = username;
                    return putResult;
                }

                lastError = putResult.ErrorMessage;

                // A 401 on PUT means these credentials are refused, so SOURCE is not tried for
                // this username.
                if (!putResult.IsDefinitiveAuthFailure)
                {
                    var sourceResult = TryConnectHttpMethod(host, port, "SOURCE", mount, username, settings, waveFormat, sendAudioPrime);
                    if (sourceResult.Success)
                    {
                        _activeHttpMount = mount;
                        _activeHttpUsername = username;
                        return sourceResult;
                    }

                    lastError = sourceResult.ErrorMessage;

                    // A 403 from SOURCE marks the mount as busy or forbidden; the remaining
                    // usernames for it are skipped and the next mount is tried.
                    if (sourceResult.IsMountBusy)
                    {
                        break;
                    }
                }
            }
        }

        return ConnectionAttemptResult.Fail(lastError);
    }

    /// <summary>
    /// Opens a fresh socket, sends one source request with Basic auth and ice-* stream headers, and
    /// evaluates the reply. With sendAudioPrime and a format it also creates the encoder, writes
    /// primed silence and runs the post-handshake check; without them, as in the probe, a good
    /// status line is enough. Every failure path closes the socket, so only a success leaves
    /// _tcpClient and _networkStream set.
    /// </summary>
    private ConnectionAttemptResult TryConnectHttpMethod(
        string host,
        int port,
        string httpMethod,
        string mount,
        string username,
        EncoderSettings settings,
        WaveFormat? waveFormat,
        bool sendAudioPrime)
    {
        try
        {
            OpenConnection(host, port);

            var isPut = string.Equals(httpMethod, "PUT", StringComparison.OrdinalIgnoreCase);
            // PUT goes out as HTTP/1.1 with Expect: 100-continue, so a '100 Continue' reply counts
            // as acceptance; SOURCE uses HTTP/1.0.
            var httpVersion = isPut ? "HTTP/1.1" : "HTTP/1.0";

            // Basic credentials are the base64 of 'user:password' encoded as UTF-8.
            var authValue = Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + settings.Password));
            // The port is left out of the Host header only for port 80.
            var hostHeader = port == 80 ? host : $"{host}:{port}";
            // Header values go through SanitizeHeaderValue so a CR or LF in user text cannot end a
            // header line early; an empty stream name falls back to a fixed name.
            var streamName = SanitizeHeaderValue(settings.StreamName);
            if (string.IsNullOrWhiteSpace(streamName))
            {
                streamName = "BRAVANIA Radio Studio";
            }

            var genre = SanitizeHeaderValue(settings.Genre);
            var siteUrl = SanitizeHeaderValue(settings.SiteUrl);
            var description = SanitizeHeaderValue(settings.Description);

            var httpHeaders = new StringBuilder(512);
            httpHeaders.Append($"{httpMethod} {mount} {httpVersion}\r\n");
            httpHeaders.Append($"Authorization: Basic {authValue}\r\n");
            httpHeaders.Append($"Host: {hostHeader}\r\n");
            httpHeaders.Append("User-Agent: BRAVANIA-RadioStudio/2.3.4\r\n");
            httpHeaders.Append("Content-Type: audio/mpeg\r\n");
            httpHeaders.Append($"ice-bitrate: {settings.BitrateKbps}\r\n");
            httpHeaders.Append($"ice-name: {streamName}\r\n");
            httpHeaders.Append("ice-public: 1\r\n");

            if (!string.IsNullOrEmpty(siteUrl))
            {
                httpHeaders.Append($"ice-url: {siteUrl}\r\n");
            }

            if (!string.IsNullOrEmpty(genre))
            {
                httpHeaders.Append($"ice-genre: {genre}\r\n");
            }

            if (!string.IsNullOrEmpty(description))
            {
                httpHeaders.Append($"ice-description: {description}\r\n");
            }

            httpHeaders.Append($"ice-audio-info: ice-bitrate={settings.BitrateKbps};ice-channels=2;ice-samplerate=44100\r\n");

            if (isPut)
            {
                httpHeaders.Append("Expect: 100-continue\r\n");
            }

            // The blank line ends the header block; audio then follows on the same connection.
            httpHeaders.Append("\r\n");
            WriteUtf8(httpHeaders.ToString());

            // The server gets 3 s to answer the request.
            var firstResp = ReadHandshakeResponse(timeoutMs: 3000);
            if (firstResp.Kind == HandshakeReadKind.EndOfStream)
            {
                DisposeSocketOnly();
                return ConnectionAttemptResult.Fail($"{httpMethod} bağlantısı sunucu tarafından kapatıldı.");
            }

            if (firstResp.Kind == HandshakeReadKind.Timeout)
            {
                DisposeSocketOnly();
                return ConnectionAttemptResult.Fail($"{httpMethod} {mount} yanıt zaman aşımı.");
            }

            var handshakeEval = EvaluateHttpStreamHandshake(firstResp.Text, isPut);
            if (!handshakeEval.IsSuccess)
            {
                DisposeSocketOnly();
                // Status 401 sets the auth-failure flag and 403 the mount-busy flag, which
                // TryConnectAnyHttpMount uses to cut its loops short.
                return ConnectionAttemptResult.Fail(handshakeEval.ErrorMessage, false, handshakeEval.StatusCode == 401, handshakeEval.StatusCode == 403);
            }

            if (sendAudioPrime && waveFormat != null)
            {
                var primeBytes = InitializeEncoderAndPrePrime(waveFormat, settings.BitrateKbps, PrePrimeDurationMs);
                if (primeBytes.Length > 0)
                {
                    // The stream is non-null here because OpenConnection succeeded and nothing has
                    // closed it since.
                    _networkStream!.Write(primeBytes, 0, primeBytes.Length);
                    _networkStream.Flush();
                }

                // Listening briefly after audio starts catches servers that accept the headers and
                // then reject the stream.
                if (!VerifyStreamStableAfterHandshake(waveFormat, PostHandshakeVerifyMs, out var verifyMsg))
                {
                    DisposeSocketOnly();
                    return ConnectionAttemptResult.Fail(verifyMsg);
                }
            }

            return ConnectionAttemptResult.Ok();
        }
        catch (SocketException sx) when (sx.SocketErrorCode == SocketError.ConnectionRefused || sx.SocketErrorCode == SocketError.TimedOut)
        {
            DisposeSocketOnly();
            return ConnectionAttemptResult.Fail($"Port {port} erişilemedi ({sx.SocketErrorCode}).", shouldTryNextPort: true);
        }
        catch (TimeoutException)
        {
            DisposeSocketOnly();
            return ConnectionAttemptResult.Fail($"Port {port} bağlantı zaman aşımı.", shouldTryNextPort: true);
        }
        catch (Exception ex)
        {
            DisposeSocketOnly();
            return ConnectionAttemptResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// Performs the ICY source login: a single line holding the password (possibly 'user:pass' or
    /// with ':#sid'), a short wait for the reply, then the icy-* headers and, when priming, silence
    /// plus the stability check. Like the HTTP variant it closes the socket on every failure path,
    /// and the result flags tell callers whether to move on to the next port.
    /// </summary>
    private ConnectionAttemptResult TryConnectIcyV1(string host, int port, string authLine, EncoderSettings settings, WaveFormat? waveFormat, bool sendAudioPrime)
    {
        try
        {
            OpenConnection(host, port);
            // The auth line is sent alone, ended by CRLF, before any header.
            WriteUtf8(authLine + "\r\n");

            // Only 350 ms is allowed for the first reply, so servers that wait for headers before
            // answering are detected quickly.
            var firstResp = ReadHandshakeResponse(timeoutMs: 350);
            var icyHeadersSent = false;

            if (firstResp.Kind == HandshakeReadKind.Timeout)
            {
                // No version tag arrived within window: treat as legacy v1, send proactive ICY headers
                WriteUtf8(BuildShoutcastIcyHeaders(settings, host, port, true));
                // Records that the headers, this time with a Host line, are already sent so the
                // priming step does not repeat them; the second read allows 2.5 s.
                icyHeadersSent = true;
                firstResp = ReadHandshakeResponse(timeoutMs: 2500);
            }
            else if (firstResp.Kind == HandshakeReadKind.Data && !firstResp.Text.Contains("\r\n\r\n", StringComparison.Ordinal) && !firstResp.Text.Contains("\n\n", StringComparison.Ordinal))
            {
                // A reply without a blank-line terminator may still be arriving; one extra read
                // waits up to 180 ms (Poll takes microseconds) and appends up to 1024 more bytes.
                var sock = _tcpClient?.Client;
                if (sock != null && sock.Poll(180000, SelectMode.SelectRead) && sock.Available > 0)
                {
                    var leftoverBuffer = new byte[Math.Min(1024, sock.Available)];
                    var count = _networkStream!.Read(leftoverBuffer, 0, leftoverBuffer.Length);
                    if (count > 0)
                    {
                        firstResp = new HandshakeReadResult(HandshakeReadKind.Data, firstResp.Text + Encoding.ASCII.GetString(leftoverBuffer, 0, count));
                    }
                }
            }

            // A close right after the login line is reported as the server dropping the connection
            // at the password or port check.
            if (firstResp.Kind == HandshakeReadKind.EndOfStream)
            {
                DisposeSocketOnly();
                return ConnectionAttemptResult.Fail("Sunucu şifre/port kontrolünde bağlantıyı kapattı.");
            }

            // A timeout here means no reply came even after the headers, which is treated as a
            // port problem so the next port is tried.
            if (firstResp.Kind == HandshakeReadKind.Timeout)
            {
                DisposeSocketOnly();
                return ConnectionAttemptResult.Fail("Sunucudan OK2 yanıtı alınamadı (zaman aşımı).", shouldTryNextPort: true);
            }

            var versionResp = firstResp.Text;
            // Bad-request or listener-style replies mean this is the HTTP listener port, not the
            // source port. The check runs before the validity test so the caller moves to the next
            // port instead of trying further passwords.
            if (IsHttpBadRequestOrListenerPort(versionResp))
            {
                DisposeSocketOnly();
                return ConnectionAttemptResult.Fail("Dinleyici portuna bağlanıldı, kaynak portuna geçiliyor.", shouldTryNextPort: true);
            }

            // An unrecognised or negative reply fails without the next-port flag, so the caller
            // still tries its other auth lines on this port.
            if (!IsValidIcyHandshakeResponse(versionResp))
            {
                DisposeSocketOnly();
                return ConnectionAttemptResult.Fail("Sunucu yanıtı: " + CleanSingleLine(versionResp));
            }

            if (sendAudioPrime && waveFormat != null)
            {
                var primeBytes = InitializeEncoderAndPrePrime(waveFormat, settings.BitrateKbps, PrePrimeDurationMs);

                // When the headers are not yet sent, they and the first MP3 bytes go out in a
                // single write, so audio directly follows the header block.
                if (!icyHeadersSent)
                {
                    var icyHeaders = Encoding.UTF8.GetBytes(BuildShoutcastIcyHeaders(settings, host, port, false));
                    var combined = new byte[icyHeaders.Length + primeBytes.Length];
                    Buffer.BlockCopy(icyHeaders, 0, combined, 0, icyHeaders.Length);
                    Buffer.BlockCopy(primeBytes, 0, combined, icyHeaders.Length, primeBytes.Length);

                    _networkStream!.Write(combined, 0, combined.Length);
                }
                else if (primeBytes.Length > 0)
                {
                    _networkStream!.Write(primeBytes, 0, primeBytes.Length);
                }

                _networkStream!.Flush();

                // Verify stream stability post-handshake for delayed rejections like invalid mount
                if (!VerifyStreamStableAfterHandshake(waveFormat, PostHandshakeVerifyMs, out var verifyMsg))
                {
                    DisposeSocketOnly();
                    return ConnectionAttemptResult.Fail(verifyMsg);
                }
            }
            else if (!icyHeadersSent)
            {
                // Without priming (the probe path) the headers are still sent to complete the
                // login, but no audio follows.
                WriteUtf8(BuildShoutcastIcyHeaders(settings, host, port, false));
            }

            return ConnectionAttemptResult.Ok();
        }
        catch (SocketException sx) when (sx.SocketErrorCode == SocketError.ConnectionRefused || sx.SocketErrorCode == SocketError.TimedOut)
        {
            DisposeSocketOnly();
            return ConnectionAttemptResult.Fail($"Port {port} erişilemedi ({sx.SocketErrorCode}).", shouldTryNextPort: true);
        }
        catch (TimeoutException)
        {
            DisposeSocketOnly();
            return ConnectionAttemptResult.Fail($"Port {port} bağlantı zaman aşımı.", shouldTryNextPort: true);
        }
        catch (Exception ex)
        {
            DisposeSocketOnly();
            return ConnectionAttemptResult.Fail(ex.Message);
        }
    }

    /// <summary>
    /// For verifyDurationMs (650 ms from the Start paths) it keeps the new stream fed and watches
    /// for replies. Every 50 ms it encodes one 50 ms slice, taken from the ring when a full slice
    /// is buffered and zero samples otherwise; between sends it polls the socket. A close, an HTTP
    /// status of 400 or more, or a known rejection phrase fails the check. With sends due at 50,
    /// 100 … 600 ms, about twelve slices go out.
    /// </summary>
    private bool VerifyStreamStableAfterHandshake(WaveFormat waveFormat, int verifyDurationMs, out string errorMessage)
    {
        errorMessage = string.Empty;

        var sock = _tcpClient?.Client;
        // Needs the socket from OpenConnection and the encoder from the priming step that precede
        // it.
        if (sock == null || _networkStream == null || _lameEncoder == null)
        {
            errorMessage = "Soket veya kodlayıcı hazır değil.";
            return false;
        }

        try
        {
            var channels = Math.Clamp(waveFormat.Channels, 1, 2);
            var blockAlign = Math.Max(4, waveFormat.BlockAlign);
            // 176400 * 50 / 1000 = 8820 bytes at 44.1 kHz 16-bit stereo, already a multiple of 4.
            var silenceBytes = AlignToBlock(waveFormat.AverageBytesPerSecond * SilenceSliceMs / 1000, blockAlign);

            var silencePayload = new byte[silenceBytes];
            var silenceShorts = new short[silenceBytes / 2];
            // All-zero samples are sent whenever the ring holds less than a full slice.
            var emptyShorts = new short[silenceBytes / 2];
            var encodeBuffer = new byte[16 * 1024];
            var checkBuffer = new byte[1024];

            var watch = Stopwatch.StartNew();
            var nextSendTime = 50L;

            while (watch.ElapsedMilliseconds < verifyDurationMs)
            {
                // Poll waits until the next send is due, converted to microseconds and clamped to
                // 5–50 ms; e.g. 12 ms left gives 12000 µs.
                var pollUs = Math.Clamp((int)((nextSendTime - watch.ElapsedMilliseconds) * 1000), 5000, 50000);

                // A read-mode Poll is true both when data arrived and when the peer closed, so
                // zero Available here means a close.
                if (sock.Poll(pollUs, SelectMode.SelectRead))
                {
                    var length = sock.Available;
                    if (length <= 0)
                    {
                        errorMessage = "Sunucu el sıkışma sonrası bağlantıyı kapattı (AutoDJ/DJ portu veya yayın kalitesi kbps sınırını kontrol edin).";
                        return false;
                    }

                    var readCount = _networkStream.Read(checkBuffer, 0, Math.Min(checkBuffer.Length, length));
                    if (readCount <= 0)
                    {
                        errorMessage = "Sunucu yayın akışını kabul etmeyip bağlantıyı kapattı.";
                        return false;
                    }

                    var text = Encoding.ASCII.GetString(checkBuffer, 0, readCount);
                    if (ContainsServerRejection(text, out var reason))
                    {
                        errorMessage = "Sunucu yayını reddetti: " + reason;
                        return false;
                    }
                }

                // Sends follow the nextSendTime schedule rather than the loop count, so a late
                // iteration is followed by catch-up sends.
                if (watch.ElapsedMilliseconds >= nextSendTime)
                {
                    if (ReadFromRingBuffer(silencePayload, silenceBytes) == silenceBytes)
                    {
                        Buffer.BlockCopy(silencePayload, 0, silenceShorts, 0, silenceBytes);
                        EncodeAndSendShorts(silenceShorts, silenceShorts.Length, channels == 1, encodeBuffer);
                    }
                    else
                    {
                        EncodeAndSendShorts(emptyShorts, emptyShorts.Length, channels == 1, encodeBuffer);
                    }

                    _networkStream.Flush();
                    nextSendTime += SilenceSliceMs;
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            errorMessage = "Yayın doğrulama hatası: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Decides whether an HTTP source request was accepted. Every status line in the reply is
    /// scanned in order, and any code of 400 or more fails at once with a readable message;
    /// otherwise the last code decides: 200 succeeds, and 100 succeeds only for PUT. E.g. 'HTTP/1.1
    /// 100 Continue' passes a PUT but fails a SOURCE. A reply with no status line is accepted only
    /// if it reads like an ICY OK.
    /// </summary>
    private static (bool IsSuccess, int StatusCode, string ErrorMessage) EvaluateHttpStreamHandshake(string response, bool isPut)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return (false, 0, "Sunucudan boş yanıt alındı.");
        }

        var matches = s_httpStatusRegex.Matches(response);
        if (matches.Count > 0)
        {
            var finalCode = 0;
            foreach (Match match in matches)
            {
                if (int.TryParse(match.Groups[1].Value, out var code))
                {
                    if (code >= 400)
                    {
                        return (false, code, FormatHttpRejectionMessage(code, response));
                    }

                    finalCode = code;
                }
            }

            if (finalCode == 200 || (isPut && finalCode == 100))
            {
                return (true, finalCode, string.Empty);
            }

            return (false, finalCode, $"Sunucu HTTP {finalCode} yanıtı döndürdü.");
        }

        if (IsValidIcyHandshakeResponse(response))
        {
            return (true, 200, string.Empty);
        }

        return (false, 0, "Sunucu yanıtı: " + CleanSingleLine(response));
    }

    /// <summary>
    /// Maps a rejection code to user text; a 403 whose body mentions a used mountpoint or 'too
    /// many' gets the busy message, and other codes include the first 120 characters of the reply.
    /// </summary>
    private static string FormatHttpRejectionMessage(int code, string response)
    {
        return code switch
        {
            401 => "Kullanıcı adı veya yayın şifresi hatalı (401).",
            403 when response.Contains("Mountpoint in use", StringComparison.OrdinalIgnoreCase) ||
                     response.Contains("too many", StringComparison.OrdinalIgnoreCase)
                => "Yayın noktası (mount) şu an dolu / başka bir kaynak bağlı (403).",
            403 => "Sunucu erişimi reddetti (403).",
            404 => "Mount noktası bulunamadı (404).",
            _ => $"Sunucu reddetti ({code}: {CleanSingleLine(response)})"
        };
    }

    /// <summary>
    /// Scans bytes received after the handshake: any status code of 400 or more, or one of five
    /// rejection phrases compared ignoring case, counts as a rejection and fills reason. Blank text
    /// never does.
    /// </summary>
    private static bool ContainsServerRejection(string text, out string reason)
    {
        reason = string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var matches = s_httpStatusRegex.Matches(text);
        foreach (Match match in matches)
        {
            if (int.TryParse(match.Groups[1].Value, out var code) && code >= 400)
            {
                reason = FormatHttpRejectionMessage(code, text);
                return true;
            }
        }

        if (text.Contains("invalid password", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Authentication Required", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Mountpoint in use", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Server Full", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("Access Denied", StringComparison.OrdinalIgnoreCase))
        {
            reason = CleanSingleLine(text);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Builds ICY login lines in try order. E.g. username 'dj', password 'pw' and sid 2 with
    /// variants give 'dj:pw', 'dj:pw:#2', 'pw', 'pw:#2'; with no custom username only 'pw' and
    /// 'pw:#2' remain.
    /// </summary>
    private static List<string> BuildIcyAuthCandidates(EncoderSettings settings, bool includeSidVariants, int sid = 1)
    {
        var auth = new List<string>();
        var pass = settings.Password ?? string.Empty;

        if (HasCustomUsername(settings))
        {
            var user = settings.Username.Trim();
            auth.Add(user + ":" + pass);

            if (includeSidVariants && sid > 0)
            {
                auth.Add($"{user}:{pass}:#{sid}");
            }
        }

        // A non-empty password is always a candidate on its own; the ':#sid' form is skipped when
        // the password already contains one.
        if (!string.IsNullOrEmpty(pass))
        {
            auth.Add(pass);

            if (includeSidVariants && sid > 0 && !pass.Contains(":#", StringComparison.Ordinal))
            {
                auth.Add($"{pass}:#{sid}");
            }
        }

        // Duplicates are removed, keeping the first order; with no custom username and an empty
        // password the list is empty and no ICY attempt runs.
        return auth.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Yields the custom username first, if any, then 'source', with duplicates removed ignoring
    /// case.
    /// </summary>
    private static List<string> BuildHttpUsernameCandidates(EncoderSettings settings)
    {
        var users = new List<string>();

        if (HasCustomUsername(settings))
        {
            users.Add(settings.Username.Trim());
        }

        users.Add("source");
        return users.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Blank input gives three default mounts to probe in order; other text becomes a single mount
    /// with a leading slash, e.g. 'radio' gives '/radio'.
    /// </summary>
    private static List<string> BuildIcecastMountCandidates(string? mountOrStreamId)
    {
        var raw = mountOrStreamId?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new List<string> { "/live", "/stream", "/" };
        }

        // A stream id of '1' is treated like an empty value.
        if (raw == "1")
        {
            return new List<string> { "/live", "/stream", "/" };
        }

        var normalized = raw.StartsWith('/') ? raw : "/" + raw;
        return new List<string> { normalized };
    }

    /// <summary>
    /// A username counts as custom only if it is non-blank and not 'source' in any case, so
    /// 'source' is never sent twice.
    /// </summary>
    private static bool HasCustomUsername(EncoderSettings settings)
    {
        return !string.IsNullOrWhiteSpace(settings.Username)
               && !string.Equals(settings.Username.Trim(), "source", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the icy-* header block sent after an accepted ICY login. The block ends with a blank
    /// line, so whatever is written next is read as audio. The Host line is included only on the
    /// legacy path, where no reply arrived within 350 ms.
    /// </summary>
    private static string BuildShoutcastIcyHeaders(EncoderSettings settings, string host, int port, bool includeHostHeader)
    {
        var streamName = SanitizeHeaderValue(settings.StreamName);
        if (string.IsNullOrWhiteSpace(streamName))
        {
            streamName = "BRAVANIA Radio Studio";
        }

        var genre = SanitizeHeaderValue(settings.Genre);
        var siteUrl = SanitizeHeaderValue(settings.SiteUrl);

        var headers = new StringBuilder(256);

        if (includeHostHeader)
        {
            var hostHeader = port == 80 ? host : $"{host}:{port}";
            headers.Append($"Host: {hostHeader}\r\n");
        }

        headers.Append($"icy-name:{streamName}\r\n");

        if (!string.IsNullOrEmpty(genre))
        {
            headers.Append($"icy-genre:{genre}\r\n");
        }

        if (!string.IsNullOrEmpty(siteUrl))
        {
            headers.Append($"icy-url:{siteUrl}\r\n");
        }

        headers.Append("icy-pub:1\r\n");
        headers.Append($"icy-br:{settings.BitrateKbps}\r\n");
        headers.Append("content-type:audio/mpeg\r\n\r\n");

        return headers.ToString();
    }

    /// <summary>
    /// Bad-request, server-full, invalid-resource or not-found replies to a login are all treated
    /// as signs that this is the listener port.
    /// </summary>
    private static bool IsHttpBadRequestOrListenerPort(string response)
    {
        return response.Contains("400 Bad Request", StringComparison.OrdinalIgnoreCase)
            || response.Contains("HTTP/1.0 400", StringComparison.OrdinalIgnoreCase)
            || response.Contains("HTTP/1.1 400", StringComparison.OrdinalIgnoreCase)
            || response.Contains("ICY 400", StringComparison.OrdinalIgnoreCase)
            || response.Contains("Server Full", StringComparison.OrdinalIgnoreCase)
            || response.Contains("Invalid resource", StringComparison.OrdinalIgnoreCase)
            || response.Contains("404 Not Found", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Negative words are checked first, so a reply with 'OK2' that also says 'busy' is rejected;
    /// otherwise 'OK2', 'icy-caps', a leading 'OK' or '200 OK' accepts. Blank text is rejected.
    /// </summary>
    private static bool IsValidIcyHandshakeResponse(string response)
    {
        if (string.IsNullOrWhiteSpace(response))
        {
            return false;
        }

        if (response.Contains("invalid", StringComparison.OrdinalIgnoreCase) ||
            response.Contains("wrong", StringComparison.OrdinalIgnoreCase) ||
            response.Contains("denied", StringComparison.OrdinalIgnoreCase) ||
            response.Contains("unauthorized", StringComparison.OrdinalIgnoreCase) ||
            response.Contains(" 401", StringComparison.OrdinalIgnoreCase) ||
            response.Contains(" 403", StringComparison.OrdinalIgnoreCase) ||
            response.Contains("busy", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return response.Contains("OK2", StringComparison.OrdinalIgnoreCase)
               || response.Contains("icy-caps", StringComparison.OrdinalIgnoreCase)
               || response.StartsWith("OK", StringComparison.OrdinalIgnoreCase)
               || response.Contains("200 OK", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Requires the format, encoder and stream set by a successful primed attempt, and throws
    /// otherwise so Start's catch tears the attempt down.
    /// </summary>
    private void StartPacedWorker()
    {
        if (_encoderWaveFormat == null || _lameEncoder == null || _networkStream == null)
        {
            throw new InvalidOperationException("Yayın kodlayıcısı hazır değil.");
        }

        // A send blocked by a stalled server now throws after 8 s, which the worker reports as a
        // drop.
        _networkStream.WriteTimeout = 8000;
        _cancellationTokenSource = new CancellationTokenSource();
        // Set before the task starts because the worker loop exits as soon as it reads false.
        IsStreaming = true;

        _workerTask = Task.Run(() => ProcessPacedStream(_cancellationTokenSource.Token), _cancellationTokenSource.Token);
    }

    /// <summary>
    /// Runs on a pool thread until cancellation or failure. Each tick it computes how many PCM
    /// bytes real time allows, encodes buffered PCM up to that mark plus a 120 ms lead, and sends
    /// one silence slice if it has fallen more than 220 ms behind with nothing to send. It then
    /// checks the socket for incoming data. Any error outside cancellation ends the session and
    /// raises ConnectionDropped.
    /// </summary>
    private void ProcessPacedStream(CancellationToken cancellationToken)
    {
        try
        {
            var waveFormat = _encoderWaveFormat!;
            var channels = Math.Clamp(waveFormat.Channels, 1, 2);
            var blockAlign = Math.Max(4, waveFormat.BlockAlign);
            var bytesPerSecond = waveFormat.AverageBytesPerSecond;

            var silenceBytes = AlignToBlock(bytesPerSecond * SilenceSliceMs / 1000, blockAlign);
            var graceBytes = AlignToBlock(bytesPerSecond * JitterGraceMs / 1000, blockAlign);
            var leadAllowanceBytes = AlignToBlock(bytesPerSecond * MaxLeadAllowanceMs / 1000, blockAlign);

            // The read buffer holds two slices (100 ms, 17640 bytes at 176400 bytes/s), the most
            // PCM encoded in one call.
            var ringReadBuffer = new byte[silenceBytes * 2];
            var pcmShorts = new short[ringReadBuffer.Length / 2];
            var silenceShorts = new short[silenceBytes / 2];
            var encodeBuffer = new byte[32 * 1024];
            var rxDrainBuffer = new byte[1024];

            var watch = Stopwatch.StartNew();
            // Counts PCM bytes handed to the encoder, silence included, not MP3 bytes; it is
            // compared against the wall-clock target.
            long totalSentBytes = 0;

            while (!cancellationToken.IsCancellationRequested && IsStreaming)
            {
                var elapsed = watch.Elapsed;
                // E.g. after 1.0 s at 176400 bytes/s the target is 176400, so up to 176400 + 21168
                // = 197568 bytes may have been sent.
                var expectedEmitted = AlignToBlock((long)(elapsed.TotalSeconds * bytesPerSecond), blockAlign);
                var allowedToSendEnd = expectedEmitted + leadAllowanceBytes;

                var burstEncoded = false;

                // Drains buffered PCM in chunks until the ring is empty or the lead allowance is
                // reached, so input bursts go out quickly but never more than 120 ms ahead of real
                // time.
                while (!cancellationToken.IsCancellationRequested && totalSentBytes < allowedToSendEnd)
                {
                    var maxGrab = (int)Math.Min(ringReadBuffer.Length, allowedToSendEnd - totalSentBytes);
                    maxGrab = maxGrab / blockAlign * blockAlign;
                    if (maxGrab <= 0)
                    {
                        break;
                    }

                    var available = ReadFromRingBuffer(ringReadBuffer, maxGrab);
                    if (available <= 0)
                    {
                        break;
                    }

                    var shortCount = available / 2;
                    Buffer.BlockCopy(ringReadBuffer, 0, pcmShorts, 0, available);

                    EncodeAndSendShorts(pcmShorts, shortCount, channels == 1, encodeBuffer);
                    totalSentBytes += available;
                    burstEncoded = true;
                }

                // Silence is added only if no PCM went out this tick and the deficit exceeds the
                // grace; e.g. target 176400 with 130000 sent is 46400 behind, above 38808, so one
                // 8820-byte slice goes out. One slice per 20 ms tick lets the stream catch up at
                // about 2.5 times real time.
                if (!burstEncoded && (expectedEmitted - totalSentBytes) > graceBytes)
                {
                    EncodeAndSendShorts(silenceShorts, silenceShorts.Length, channels == 1, encodeBuffer);
                    totalSentBytes += silenceBytes;
                }

                // Reads anything the server sent and throws on a close or a rejection, so the
                // catch below reports a drop.
                DrainIncomingSocketBytesOrThrow(rxDrainBuffer);

                // Waits one tick but returns at once when cancellation is signalled.
                if (cancellationToken.WaitHandle.WaitOne(PacerTickMs))
                {
                    break;
                }
            }
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Only for failures not caused by cancellation: stops buffering, releases the
            // connection from the worker thread, reports the reason and raises ConnectionDropped.
            // Exceptions after cancellation escape to the task, where StopInternal's wait absorbs
            // them.
            _acceptingPcm = false;
            IsStreaming = false;
            DisposeConnection();
            SetStatus("Yayın kesildi: " + ex.Message);
            ConnectionDropped?.Invoke();
        }
    }

    /// <summary>
    /// Non-blocking: Poll with a zero timeout returns at once, and the method returns when nothing
    /// is pending or the socket is already gone. Reads at most 1024 bytes per call.
    /// </summary>
    private void DrainIncomingSocketBytesOrThrow(byte[] rxDrainBuffer)
    {
        var sock = _tcpClient?.Client;
        if (sock == null || _networkStream == null)
        {
            return;
        }

        if (!sock.Poll(0, SelectMode.SelectRead))
        {
            return;
        }

        var length = sock.Available;
        if (length <= 0)
        {
            throw new IOException("Uzaktaki yayın sunucusu bağlantıyı sonlandırdı.");
        }

        var read = _networkStream.Read(rxDrainBuffer, 0, Math.Min(rxDrainBuffer.Length, length));
        if (read <= 0)
        {
            throw new IOException("Uzaktaki yayın sunucusu bağlantıyı sonlandırdı.");
        }

        var text = Encoding.ASCII.GetString(rxDrainBuffer, 0, read);
        if (ContainsServerRejection(text, out var reason))
        {
            throw new IOException(reason);
        }
    }

    /// <summary>
    /// Encodes shortCount samples and writes whatever MP3 bytes the encoder emits; the encoder may
    /// return zero while it fills a frame, in which case nothing is written. Does nothing if the
    /// encoder or stream is gone or the count is not positive.
    /// </summary>
    private void EncodeAndSendShorts(short[] samples, int shortCount, bool mono, byte[] mp3OutBuffer)
    {
        if (_lameEncoder == null || _networkStream == null || shortCount <= 0)
        {
            return;
        }

        var produced = _lameEncoder.Write(samples, shortCount, mp3OutBuffer, mp3OutBuffer.Length, mono);
        if (produced > 0)
        {
            _networkStream.Write(mp3OutBuffer, 0, produced);
        }
    }

    /// <summary>
    /// Sizes the ring to MaxRingBufferMs of the session format and empties it under the ring lock.
    /// </summary>
    private void ResetRingBuffer(WaveFormat waveFormat)
    {
        var blockAlign = Math.Max(4, waveFormat.BlockAlign);
        var desiredSize = AlignToBlock(waveFormat.AverageBytesPerSecond * MaxRingBufferMs / 1000, blockAlign);
        // Floor of 200 ms of 44.1 kHz 16-bit stereo, 35280 bytes, applied whatever the format.
        desiredSize = Math.Max(desiredSize, 44100 * 2 * 2 * 200 / 1000);

        lock (_ringLock)
        {
            _ringBuffer = new byte[desiredSize];
            _ringReadPos = 0;
            _ringWritePos = 0;
            _ringCount = 0;
        }
    }

    /// <summary>
    /// Appends count bytes and drops the oldest audio when space runs out, so buffered latency
    /// never exceeds the ring size.
    /// </summary>
    private void WriteToRingBuffer(byte[] source, int offset, int count, int blockAlign)
    {
        lock (_ringLock)
        {
            var capacity = _ringBuffer.Length;
            if (capacity <= 0)
            {
                return;
            }

            // Input at least as large as the whole ring keeps only its newest bytes and restarts
            // the ring empty; e.g. capacity 67032 with count 70000 skips the first 2968 bytes.
            if (count >= capacity)
            {
                offset += count - capacity;
                count = capacity / blockAlign * blockAlign;
                _ringReadPos = 0;
                _ringWritePos = 0;
                _ringCount = 0;
            }

            // Overflow is rounded up to whole frames before the read position advances; e.g. 60000
            // held plus 10000 new in a 67032-byte ring overflows by 2968, which frees 2968 bytes
            // and leaves 67032 held after the write.
            var overflow = (_ringCount + count) - capacity;
            if (overflow > 0)
            {
                var blocksToShift = (overflow + blockAlign - 1) / blockAlign * blockAlign;
                blocksToShift = Math.Min(blocksToShift, _ringCount);

                _ringReadPos = (_ringReadPos + blocksToShift) % capacity;
                _ringCount -= blocksToShift;
            }

            // The copy splits at the end of the array when the write position wraps around.
            var firstChunk = Math.Min(count, capacity - _ringWritePos);
            Buffer.BlockCopy(source, offset, _ringBuffer, _ringWritePos, firstChunk);

            var secondChunk = count - firstChunk;
            if (secondChunk > 0)
            {
                Buffer.BlockCopy(source, offset + firstChunk, _ringBuffer, 0, secondChunk);
            }

            _ringWritePos = (_ringWritePos + count) % capacity;
            _ringCount += count;
        }
    }

    /// <summary>
    /// Copies up to maxBytes of the oldest data into destination from index 0, splitting at the
    /// wrap point, and consumes what it copied. Returns 0 when the ring is empty or maxBytes is not
    /// positive.
    /// </summary>
    private int ReadFromRingBuffer(byte[] destination, int maxBytes)
    {
        lock (_ringLock)
        {
            if (_ringCount <= 0 || maxBytes <= 0)
            {
                return 0;
            }

            var toRead = Math.Min(_ringCount, maxBytes);
            var capacity = _ringBuffer.Length;

            var firstChunk = Math.Min(toRead, capacity - _ringReadPos);
            Buffer.BlockCopy(_ringBuffer, _ringReadPos, destination, 0, firstChunk);

            var secondChunk = toRead - firstChunk;
            if (secondChunk > 0)
            {
                Buffer.BlockCopy(_ringBuffer, 0, destination, firstChunk, secondChunk);
            }

            _ringReadPos = (_ringReadPos + toRead) % capacity;
            _ringCount -= toRead;

            return toRead;
        }
    }

    /// <summary>
    /// Rounds down to whole blocks but never below one block; e.g. 8821 with 4 gives 8820, and 3
    /// gives 4. A non-positive blockAlign returns the value unchanged.
    /// </summary>
    private static int AlignToBlock(int value, int blockAlign)
    {
        if (blockAlign <= 0)
        {
            return value;
        }

        return Math.Max(blockAlign, value / blockAlign * blockAlign);
    }

    /// <summary>
    /// Unlike the int overload this can return 0, which the paced worker needs at elapsed time
    /// zero.
    /// </summary>
    private static long AlignToBlock(long value, int blockAlign)
    {
        if (blockAlign <= 0)
        {
            return value;
        }

        return value / blockAlign * blockAlign;
    }

    /// <summary>
    /// Replaces any previous socket with a new TCP connection and allows 4 s to connect. A timeout
    /// throws TimeoutException, and a connect error rethrows the inner exception so the callers'
    /// SocketException filters see the real error code.
    /// </summary>
    private void OpenConnection(string host, int port)
    {
        DisposeSocketOnly();

        var client = new TcpClient
        {
            NoDelay = true,
            SendBufferSize = 32 * 1024,
            ReceiveBufferSize = 8 * 1024
        };

        var connectTask = client.ConnectAsync(host, port);
        if (Task.WaitAny(new Task[] { connectTask }, TimeSpan.FromMilliseconds(4000)) < 0)
        {
            try { client.Close(); client.Dispose(); } catch { }
            throw new TimeoutException($"Sunucuya bağlanılamadı ({host}:{port} zaman aşımı).");
        }

        if (connectTask.IsFaulted && connectTask.Exception != null)
        {
            var inner = connectTask.Exception.InnerException ?? connectTask.Exception;
            try { client.Close(); client.Dispose(); } catch { }
            throw inner;
        }

        try
        {
            // Keep-alive is best effort; a failure to set it does not stop the connection.
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        }
        catch { }

        _tcpClient = client;
        _networkStream = client.GetStream();
        // Defaults for the handshake: ReadHandshakeResponse overrides ReadTimeout for each read,
        // and StartPacedWorker raises WriteTimeout.
        _networkStream.ReadTimeout = 3000;
        _networkStream.WriteTimeout = 5000;
    }

    /// <summary>
    /// Closes stream and client, ignoring errors, and nulls both fields; encoder and worker are
    /// left alone so another attempt can follow a failed one.
    /// </summary>
    private void DisposeSocketOnly()
    {
        try { _networkStream?.Close(); } catch { }
        try { _networkStream?.Dispose(); } catch { }
        try
        {
            if (_tcpClient != null)
            {
                _tcpClient.Close();
                _tcpClient.Dispose();
            }
        }
        catch { }

        _networkStream = null;
        _tcpClient = null;
    }

    /// <summary>
    /// Full teardown of the current attempt or session: socket, encoder, and the cancellation
    /// source, which is cancelled before disposal. The worker task reference is dropped without
    /// waiting.
    /// </summary>
    private void DisposeConnection()
    {
        DisposeSocketOnly();
        try { _lameEncoder?.Dispose(); } catch { }
        try { _cancellationTokenSource?.Cancel(); } catch { }
        try { _cancellationTokenSource?.Dispose(); } catch { }

        _lameEncoder = null;
        _workerTask = null;
        _cancellationTokenSource = null;
    }

    /// <summary>
    /// Outcome of one login attempt. ShouldTryNextPortImmediately means the port itself failed,
    /// IsDefinitiveAuthFailure comes from an HTTP 401, and IsMountBusy from an HTTP 403.
    /// </summary>
    private readonly record struct ConnectionAttemptResult(bool Success, string ErrorMessage, bool ShouldTryNextPortImmediately, bool IsDefinitiveAuthFailure = false, bool IsMountBusy = false)
    {
        public bool Success { get; init; } = Success;
        public string ErrorMessage { get; init; } = ErrorMessage;
        public bool ShouldTryNextPortImmediately { get; init; } = ShouldTryNextPortImmediately;
        public bool IsDefinitiveAuthFailure { get; init; } = IsDefinitiveAuthFailure;
        public bool IsMountBusy { get; init; } = IsMountBusy;

        public static ConnectionAttemptResult Ok() => new(true, string.Empty, false);
        public static ConnectionAttemptResult Fail(string error, bool shouldTryNextPort = false, bool authFailure = false, bool mountBusy = false)
            => new(false, error, shouldTryNextPort, authFailure, mountBusy);
    }

    /// <summary>
    /// Data means bytes arrived, EndOfStream a close or a non-timeout IO error, and Timeout that
    /// nothing arrived within the read timeout.
    /// </summary>
    private enum HandshakeReadKind
    {
        Data,
        EndOfStream,
        Timeout
    }

    private readonly record struct HandshakeReadResult(HandshakeReadKind Kind, string Text)
    {
        public HandshakeReadKind Kind { get; init; } = Kind;
        public string Text { get; init; } = Text;
    }

    /// <summary>
    /// Reads one reply of up to 1024 bytes within timeoutMs, then waits up to 60 ms for a second
    /// chunk so a reply split across packets is mostly captured. Bytes are decoded as ASCII.
    /// </summary>
    private HandshakeReadResult ReadHandshakeResponse(int timeoutMs)
    {
        if (_networkStream == null || !_networkStream.CanRead)
        {
            return new HandshakeReadResult(HandshakeReadKind.EndOfStream, string.Empty);
        }

        // The timeout set here stays on the stream for later reads until it is changed again.
        _networkStream.ReadTimeout = timeoutMs;
        var firstBuffer = new byte[1024];

        try
        {
            var firstRead = _networkStream.Read(firstBuffer, 0, firstBuffer.Length);
            if (firstRead <= 0)
            {
                return new HandshakeReadResult(HandshakeReadKind.EndOfStream, string.Empty);
            }

            var builder = new StringBuilder(Encoding.ASCII.GetString(firstBuffer, 0, firstRead));

            var sock = _tcpClient?.Client;
            if (sock != null && sock.Poll(60000, SelectMode.SelectRead) && sock.Available > 0)
            {
                var leftoverRead = _networkStream.Read(firstBuffer, 0, Math.Min(firstBuffer.Length, sock.Available));
                if (leftoverRead > 0)
                {
                    builder.Append(Encoding.ASCII.GetString(firstBuffer, 0, leftoverRead));
                }
            }

            return new HandshakeReadResult(HandshakeReadKind.Data, builder.ToString());
        }
        catch (IOException ex) when (ex.InnerException is SocketException sex && sex.SocketErrorCode == SocketError.TimedOut)
        {
            // A read timeout surfaces as an IOException wrapping a SocketException with TimedOut;
            // every other IO error is treated as the server closing.
            return new HandshakeReadResult(HandshakeReadKind.Timeout, string.Empty);
        }
        catch (IOException)
        {
            return new HandshakeReadResult(HandshakeReadKind.EndOfStream, string.Empty);
        }
    }

    /// <summary>
    /// Flushes at once so a handshake line is on the wire before the next read waits for the reply.
    /// </summary>
    private void WriteUtf8(string text)
    {
        var asciiSafe = Encoding.UTF8.GetBytes(text);
        _networkStream!.Write(asciiSafe, 0, asciiSafe.Length);
        _networkStream.Flush();
    }

    /// <summary>
    /// Mount used for Icecast metadata when no HTTP mount was recorded; blank or '1' gives '/live',
    /// and other text gets a leading slash.
    /// </summary>
    private static string NormalizeMountPoint(string? mountOrStreamId)
    {
        var trimmed = mountOrStreamId?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(trimmed) || trimmed == "1")
        {
            return "/live";
        }

        return trimmed.StartsWith('/') ? trimmed : "/" + trimmed;
    }

    /// <summary>
    /// Replaces CR and LF with spaces and trims the result; null or blank input gives an empty
    /// string.
    /// </summary>
    private static string SanitizeHeaderValue(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return value.Replace("\r", " ").Replace("\n", " ").Trim();
    }

    /// <summary>
    /// Flattens a reply to one line of at most 120 characters for error messages.
    /// </summary>
    private static string CleanSingleLine(string value)
    {
        var singleLine = SanitizeHeaderValue(value);
        return singleLine.Length <= 120 ? singleLine : singleLine[..120];
    }

    /// <summary>
    /// Joins the first three distinct non-blank errors with ' | ', or returns a generic refusal
    /// text if none remain.
    /// </summary>
    private static string FormatDistinctErrors(IEnumerable<string> errors)
    {
        var distinct = errors.Where(e => !string.IsNullOrWhiteSpace(e)).Distinct().Take(3).ToList();
        return distinct.Count > 0 ? string.Join(" | ", distinct) : "Sunucu bağlantıyı kabul etmedi.";
    }

    /// <summary>
    /// Uses the digits found anywhere in the text: '/stream3' gives 3. No digits, zero, blank input
    /// or a number too big for int all give 1.
    /// </summary>
    private static int ParseSourceId(string? mountOrStreamId)
    {
        if (string.IsNullOrWhiteSpace(mountOrStreamId))
        {
            return 1;
        }

        return int.TryParse(new string(mountOrStreamId.Where(char.IsDigit).ToArray()), out var sid) && sid > 0 ? sid : 1;
    }

    /// <summary>
    /// Mirrors the Start connection order for each server type, but passes no format and
    /// sendAudioPrime false, so a login is judged by the handshake reply alone. DisposeConnection
    /// runs after every attempt, so each try starts from a closed socket. Returns a success text
    /// naming the port, or throws with the collected errors.
    /// </summary>
    private string ProbeInternal(EncoderSettings settings)
    {
        var normalizedHost = NormalizeServerHost(settings.Host);
        if (string.IsNullOrWhiteSpace(normalizedHost) || settings.Port <= 0 || settings.Port > 65535)
        {
            throw new InvalidOperationException("Sunucu adresi veya port bilgisi geçersiz.");
        }

        if (IsShoutcast1(settings.ServerType))
        {
            var authCandidates = BuildIcyAuthCandidates(settings, includeSidVariants: false);
            var attemptedPorts = new[] { settings.Port, settings.Port + 1 };
            var errors = new List<string>();

            foreach (var port in attemptedPorts)
            {
                if (port <= 0 || port > 65535)
                {
                    continue;
                }

                foreach (var authLine in authCandidates)
                {
                    var response = TryConnectIcyV1(normalizedHost, port, authLine, settings, null, sendAudioPrime: false);
                    // The connection is closed whether or not the login worked; the probe never
                    // keeps a socket.
                    DisposeConnection();

                    if (response.Success)
                    {
                        return $"Shoutcast 1 bağlantısı kabul edildi (Port: {port})";
                    }

                    errors.Add($"Port {port}: {response.ErrorMessage}");
                    if (response.ShouldTryNextPortImmediately)
                    {
                        break;
                    }
                }
            }

            var fallbackCheck = TryConnectAnyHttpMount(normalizedHost, settings.Port, settings, null, BuildIcecastMountCandidates(settings.MountOrStreamId), sendAudioPrime: false);
            DisposeConnection();

            if (fallbackCheck.Success)
            {
                return $"Shoutcast 1 bağlantısı kabul edildi (Port: {settings.Port})";
            }

            throw new InvalidOperationException("Shoutcast 1 bağlantısı reddedildi (" + FormatDistinctErrors(errors) + ")");
        }

        if (IsShoutcast2(settings.ServerType))
        {
            var sid = ParseSourceId(settings.MountOrStreamId);
            var icyAuthCandidates = BuildIcyAuthCandidates(settings, includeSidVariants: true, sid: sid);
            // Unlike StartShoutcast2, both ports are tried within one loop here.
            var attemptedPortsV2 = new[] { settings.Port, settings.Port + 1 };
            var errorsV2 = new List<string>();

            foreach (var port in attemptedPortsV2)
            {
                if (port <= 0 || port > 65535)
                {
                    continue;
                }

                foreach (var authLine in icyAuthCandidates)
                {
                    var icyResponse = TryConnectIcyV1(normalizedHost, port, authLine, settings, null, sendAudioPrime: false);
                    DisposeConnection();

                    if (icyResponse.Success)
                    {
                        return $"Shoutcast 2 bağlantısı kabul edildi (Port: {port})";
                    }

                    errorsV2.Add($"Port {port}: {icyResponse.ErrorMessage}");
                    if (icyResponse.ShouldTryNextPortImmediately)
                    {
                        break;
                    }
                }
            }

            var httpMounts = new List<string> { $"/stream?sid={sid}" };
            foreach (var mount in BuildIcecastMountCandidates(settings.MountOrStreamId))
            {
                if (!httpMounts.Contains(mount, StringComparer.OrdinalIgnoreCase))
                {
                    httpMounts.Add(mount);
                }
            }

            var fallbackCheck = TryConnectAnyHttpMount(normalizedHost, settings.Port, settings, null, httpMounts, sendAudioPrime: false);
            DisposeConnection();

            if (fallbackCheck.Success)
            {
                return $"Shoutcast 2 Source bağlantısı kabul edildi (Port: {settings.Port})";
            }

            errorsV2.Add(fallbackCheck.ErrorMessage);
            throw new InvalidOperationException("Shoutcast 2 bağlantısı reddedildi (" + FormatDistinctErrors(errorsV2) + ")");
        }

        // Icecast / BRAVANIACast
        var httpCheck = TryConnectAnyHttpMount(normalizedHost, settings.Port, settings, null, BuildIcecastMountCandidates(settings.MountOrStreamId), sendAudioPrime: false);
        DisposeConnection();

        if (httpCheck.Success)
        {
            return $"{settings.ServerType} bağlantısı kabul edildi (Port: {settings.Port})";
        }

        // The ICY fallback reuses the sid-aware login lines on the configured port and port + 1.
        var fallSid = ParseSourceId(settings.MountOrStreamId);
        var fallbackPorts = new[] { settings.Port, settings.Port + 1 };

        foreach (var port in fallbackPorts)
        {
            if (port <= 0 || port > 65535)
            {
                continue;
            }

            foreach (var authLine in BuildIcyAuthCandidates(settings, includeSidVariants: true, sid: fallSid))
            {
                var icyResponse = TryConnectIcyV1(normalizedHost, port, authLine, settings, null, sendAudioPrime: false);
                DisposeConnection();

                if (icyResponse.Success)
                {
                    return $"{settings.ServerType} DJ bağlantısı kabul edildi (Port: {port})";
                }

                if (icyResponse.ShouldTryNextPortImmediately)
                {
                    break;
                }
            }
        }

        // When the ICY fallback also fails, only the HTTP error is reported.
        throw new InvalidOperationException(settings.ServerType + " bağlantısı reddedildi: " + httpCheck.ErrorMessage);
    }

    /// <summary>
    /// Sends a now-playing title for the running session. It returns false when not streaming, when
    /// host or port is unusable, or within 3.5 s of connecting; it returns true without sending for
    /// a blank or repeated title. Otherwise the title goes to the Icecast or Shoutcast admin
    /// endpoint, and the result says whether the server accepted it.
    /// </summary>
    public async Task<bool> TryUpdateMetadataAsync(EncoderSettings settings, string? songTitle, CancellationToken cancellationToken = default)
    {
        var host = NormalizeServerHost(settings.Host);
        if (!IsStreaming || string.IsNullOrWhiteSpace(host) || settings.Port <= 0)
        {
            return false;
        }

        // Updates within 3.5 s of ConnectedAtUtc return false without contacting the server.
        if ((DateTime.UtcNow - ConnectedAtUtc).TotalMilliseconds < 3500)
        {
            return false;
        }

        var metadataTitle = BuildMetadataTitle(settings, songTitle);
        if (string.IsNullOrWhiteSpace(metadataTitle)
            || string.Equals(metadataTitle, _lastSentMetadataTitle, StringComparison.Ordinal)
            || string.Equals(metadataTitle, _lastAttemptedMetadataTitle, StringComparison.Ordinal))
        {
            return true;
        }

        // Recorded before sending, so a title that failed once is skipped as already attempted
        // until a different title arrives.
        _lastAttemptedMetadataTitle = metadataTitle;

        bool success;
        // HTTP-source sessions use the Icecast admin endpoint if the server type is
        // Icecast-compatible or a mount was recorded; ICY sessions always use admin.cgi.
        if (!ConnectedViaIcy && (IsIcecastCompatible(settings.ServerType) || !string.IsNullOrWhiteSpace(_activeHttpMount)))
        {
            success = await TryUpdateIcecastMetadataAsync(host, settings, metadataTitle, cancellationToken);
        }
        else
        {
            success = await TryUpdateShoutcastMetadataAsync(host, settings, metadataTitle, cancellationToken);
        }

        if (success)
        {
            _lastSentMetadataTitle = metadataTitle;
        }

        return success;
    }

    /// <summary>
    /// Sends one authenticated GET to /admin/metadata with mode, mount, charset and song, over
    /// HTTP/1.0 with Connection: close.
    /// </summary>
    private async Task<bool> TryUpdateIcecastMetadataAsync(string host, EncoderSettings settings, string metadataTitle, CancellationToken cancellationToken)
    {
        var mount = string.IsNullOrWhiteSpace(_activeHttpMount) ? NormalizeMountPoint(settings.MountOrStreamId) : _activeHttpMount;
        // Any query part of the mount is dropped; e.g. '/stream?sid=1' becomes '/stream'.
        mount = mount.Split('?', 2)[0];

        // Uses the username that won the source login if one was recorded, else the configured
        // username, else 'source'.
        var username = !string.IsNullOrWhiteSpace(_activeHttpUsername)
            ? _activeHttpUsername
            : string.IsNullOrWhiteSpace(settings.Username) ? "source" : settings.Username.Trim();

        var baseUri = BuildUri(host, settings.Port, "/admin/metadata", new Dictionary<string, string>
        {
            ["mode"] = "updinfo",
            ["mount"] = mount,
            ["charset"] = "UTF-8",
            ["song"] = metadataTitle
        });

        using var request = new HttpRequestMessage(HttpMethod.Get, baseUri)
        {
            Version = HttpVersion.Version10
        };

        request.Headers.ConnectionClose = true;
        request.Headers.Authorization = BuildBasicAuth(username, settings.Password);

        // Success means any 2xx status; exceptions from SendAsync, such as the 4 s timeout, are
        // not caught here and reach the caller.
        using var response = await _metadataClient.SendAsync(request, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Tries the cached admin target first and then a list of ports, each with several credential
    /// forms, stopping at the first 2xx answer and caching what worked. Returns false when every
    /// combination fails.
    /// </summary>
    private async Task<bool> TryUpdateShoutcastMetadataAsync(string host, EncoderSettings settings, string metadataTitle, CancellationToken cancellationToken)
    {
        if (_cachedShoutcastMetadataTarget is { } cached)
        {
            if (await SendSingleShoutcastMetadataRequestAsync(cached.BaseAdminUri, cached.Auth, cached.PassQuery, cached.Sid, metadataTitle, cancellationToken))
            {
                return true;
            }

            _cachedShoutcastMetadataTarget = null;
        }

        var sid = ParseSourceId(settings.MountOrStreamId);
        var portsToTry = new List<int>();

        // A configured listener or stats port overrides every other choice.
        if (settings.ListenerStatsPort > 0)
        {
            portsToTry.Add(settings.ListenerStatsPort);
        }
        else if (ConnectedViaIcy && ConnectedPort == settings.Port + 1)
        {
            // Connected to configured (port + 1) and received OK2 successfully:
            // The configured port is the Listener HTTP port. Stats query must go here, not to the DJ port!
            portsToTry.Add(settings.Port);
        }
        else
        {
            // E.g. configured port 8000 with an ICY session on 8000 tries 7999 first, then 8000
            // unless it was earlier marked unusable.
            if (ConnectedViaIcy && settings.Port > 1)
            {
                portsToTry.Add(settings.Port - 1);
            }

            if (!_connectedPortHttpMetadataDisabled)
            {
                portsToTry.Add(settings.Port);
            }
        }

        // The accepted ICY login line, which can include 'user:' or ':#sid', is preferred over the
        // bare password.
        var effectivePass = !string.IsNullOrWhiteSpace(_activeIcyAuthLine) ? _activeIcyAuthLine : settings.Password;

        foreach (var port in portsToTry.Where(p => p > 0 && p <= 65535).Distinct())
        {
            // On the port that carries the live ICY source socket, only the first credential form
            // is tried.
            var isLiveIcySocketPort = ConnectedViaIcy && port == ConnectedPort;
            var baseAdminUri = new UriBuilder("http", host, port, "/admin.cgi").Uri;

            var authAttempts = new List<(AuthenticationHeaderValue? Auth, string? PassQuery, int? Sid)>
            {
                (null, effectivePass, null)
            };

            // Other ports also try the bare password, the password with sid, and, for a custom
            // username, Basic auth with sid.
            if (!isLiveIcySocketPort)
            {
                if (!string.Equals(effectivePass, settings.Password, StringComparison.Ordinal))
                {
                    authAttempts.Add((null, settings.Password, null));
                }

                authAttempts.Add((null, settings.Password, sid));

                if (HasCustomUsername(settings))
                {
                    var basicAuth = BuildBasicAuth(settings.Username.Trim(), settings.Password);
                    authAttempts.Add((basicAuth, null, sid));
                }
            }

            var portSucceeded = false;

            foreach (var candidate in authAttempts)
            {
                if (await SendSingleShoutcastMetadataRequestAsync(baseAdminUri, candidate.Auth, candidate.PassQuery, candidate.Sid, metadataTitle, cancellationToken))
                {
                    _cachedShoutcastMetadataTarget = (baseAdminUri, candidate.Auth, candidate.PassQuery, candidate.Sid);
                    portSucceeded = true;
                    return true;
                }
            }

            // Marks the live socket port so later updates skip it after all its attempts failed.
            if (isLiveIcySocketPort && !portSucceeded)
            {
                _connectedPortHttpMetadataDisabled = true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rebuilds the admin.cgi URL on the given host and port with mode, song and the optional sid
    /// and pass values; any exception, including a timeout, is turned into false.
    /// </summary>
    private async Task<bool> SendSingleShoutcastMetadataRequestAsync(
        Uri baseAdminUri,
        AuthenticationHeaderValue? auth,
        string? passQuery,
        int? sid,
        string metadataTitle,
        CancellationToken cancellationToken)
    {
        try
        {
            var queryParams = new Dictionary<string, string>
            {
                ["mode"] = "updinfo",
                ["song"] = metadataTitle
            };

            if (sid.HasValue)
            {
                queryParams["sid"] = sid.Value.ToString();
            }

            if (!string.IsNullOrEmpty(passQuery))
            {
                queryParams["pass"] = passQuery;
            }

            var uri = BuildUri(baseAdminUri.Host, baseAdminUri.Port, "/admin.cgi", queryParams);

            using var request = new HttpRequestMessage(HttpMethod.Get, uri)
            {
                Version = HttpVersion.Version10
            };

            request.Headers.ConnectionClose = true;
            if (auth != null)
            {
                request.Headers.Authorization = auth;
            }

            using var response = await _metadataClient.SendAsync(request, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Picks the song title, then the stream name, then the description, each cleaned of line
    /// breaks; an empty result makes the caller skip the update.
    /// </summary>
    private static string BuildMetadataTitle(EncoderSettings settings, string? songTitle)
    {
        var raw = SanitizeHeaderValue(songTitle);
        if (!string.IsNullOrWhiteSpace(raw))
        {
            return raw;
        }

        var stream = SanitizeHeaderValue(settings.StreamName);
        if (!string.IsNullOrWhiteSpace(stream))
        {
            return stream;
        }

        return SanitizeHeaderValue(settings.Description);
    }

    /// <summary>
    /// Treats the bytes as little-endian signed 16-bit samples and scales each with rounding and
    /// clamping; e.g. 20000 at 0.8 gives 16000, while 30000 at 1.5 clamps to 32767. A trailing odd
    /// byte is left unchanged.
    /// </summary>
    private void ApplyStreamGain(byte[] payload, int count)
    {
        var gain = StreamGain;
        for (var i = 0; i + 1 < count; i += 2)
        {
            var sample = (short)(payload[i] | (payload[i + 1] << 8));
            var boosted = (int)Math.Round(sample * gain);
            var clipped = Math.Clamp(boosted, short.MinValue, short.MaxValue);
            payload[i] = (byte)(clipped & 0xFF);
            payload[i + 1] = (byte)((clipped >> 8) & 0xFF);
        }
    }

    /// <summary>
    /// Stores the text for LastStatus and raises StatusChanged synchronously on the calling thread.
    /// </summary>
    private void SetStatus(string status)
    {
        LastStatus = status;
        StatusChanged?.Invoke(status);
    }

    /// <summary>
    /// Basic auth value from the UTF-8 'username:password' string, base64 encoded.
    /// </summary>
    private static AuthenticationHeaderValue BuildBasicAuth(string username, string password)
    {
        var raw = Encoding.UTF8.GetBytes($"{username}:{password}");
        return new AuthenticationHeaderValue("Basic", Convert.ToBase64String(raw));
    }

    /// <summary>
    /// Query pairs with blank values are dropped, and keys and values are percent-escaped; e.g. an
    /// empty pass is simply not sent.
    /// </summary>
    private static Uri BuildUri(string host, int port, string path, IReadOnlyDictionary<string, string> queryParameters)
    {
        var query = string.Join("&", queryParameters
            .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
            .Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}"));

        var builder = new UriBuilder("http", host, port, path) { Query = query };
        return builder.Uri;
    }

    /// <summary>
    /// Stops any session under the lifecycle lock, then releases the metadata client; the instance
    /// is not reusable for metadata afterwards.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _metadataClient.Dispose();
    }
}
