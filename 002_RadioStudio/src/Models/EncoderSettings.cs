/*
 * Holds the connection details, stream metadata, bitrate and device choices for one streaming
 * encoder, stored inside AppSettings. The defaults describe an Icecast source on port 8000 with
 * mount /live at 128 kbps. Both device numbers start at -1 and both device IDs start empty.
 */
namespace RadioStudio.Models;

public sealed class EncoderSettings
{
    public const string FixedHost = "host10.lanrodex.net";

    public string ServerType { get; set; } = "Icecast";
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 8000;
    public string MountOrStreamId { get; set; } = "/live";
    public string Username { get; set; } = "source";
    public string Password { get; set; } = string.Empty;
    public string StreamName { get; set; } = "Yeni Yayın";
    public string SiteUrl { get; set; } = "https://www.alrolin.com";
    public string Description { get; set; } = "Canlı yayın";
    public string Genre { get; set; } = "Radyo";
    public int BitrateKbps { get; set; } = 128;
    public int MicrophoneDeviceNumber { get; set; } = -1;
    public int OutputDeviceNumber { get; set; } = -1;
    public string MicrophoneDeviceId { get; set; } = string.Empty;
    public string OutputDeviceId { get; set; } = string.Empty;
    public int ListenerStatsPort { get; set; }
    public int ListenerCount { get; set; }
    public bool AutoConnect { get; set; }
}
