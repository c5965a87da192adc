/*
 * Runs BroadcastStreamer against the local icecast2 on port 18000. An Icecast mount must serve
 * MPEG audio and take a title once enough real-time audio has gone out. Both Shoutcast types must
 * log in over ICY on the next port and set titles that appear on the server's Shoutcast mount. The
 * probe must accept the source password and report a 401 for a wrong one, and a port with nothing
 * listening must fail with that port's number. Audio is fed through Icecast.FeedRealTime and
 * titles are read back through Icecast.Title.
 */
using System.Net.Http.Headers;
using NAudio.Wave;
using RadioStudio.Services;

namespace RadioStudio.Tests;

/// <summary>R3, R4, R5 against the local icecast2; one class, so the tests that share its ICY mount never overlap.</summary>
public class BroadcastStreamerTests
{
    /// <summary>
    /// The same 44.1 kHz, 16-bit stereo format that PlaylistBroadcast streams.
    /// </summary>
    private static readonly WaveFormat s_format = new(44100, 16, 2);

    [Fact]
    public async Task IcecastStreamsMp3AndShowsTheTitle()
    {
        var settings = Icecast.Settings("Icecast", "/icecast-test");
        var statuses = new List<string>();
        using var streamer = new BroadcastStreamer();
        streamer.StatusChanged += statuses.Add;

        streamer.Start(settings, s_format);
        // One second of audio is enough for the mount to be listed in status-json, so Title gives
        // a string, possibly empty, instead of null.
        Icecast.FeedRealTime(streamer, TimeSpan.FromSeconds(1));
        Assert.NotNull(Icecast.Title("/icecast-test"));

        using (var listener = new HttpClient())
        using (var response = await listener.GetAsync("http://127.0.0.1:18000/icecast-test", HttpCompletionOption.ResponseHeadersRead))
        {
            Assert.Equal(new MediaTypeHeaderValue("audio/mpeg"), response.Content.Headers.ContentType);
            var stream = await response.Content.ReadAsStreamAsync();
            var received = new byte[4096];
            await stream.ReadExactlyAsync(received);
            // Looks for the byte pair 0xFF 0xFB, the start of an MPEG-1 Layer III frame header
            // without CRC, anywhere in the first 4096 bytes a listener receives.
            Assert.Contains(Enumerable.Range(0, received.Length - 1), i => received[i] == 0xFF && received[i + 1] == 0xFB);
        }

        // Brings the audio sent to about 3.6 s before the title is set, the same span the
        // Shoutcast test feeds; the playlist test notes that a title goes out only once the server
        // has had the source for 3.5 s.
        Icecast.FeedRealTime(streamer, TimeSpan.FromSeconds(2.6));
        Assert.True(await streamer.TryUpdateMetadataAsync(settings, "Icecast Şarkı"));
        // Icecast applies a new title with the next audio it reads, so half a second more is fed
        // before the title is read back.
        Icecast.FeedRealTime(streamer, TimeSpan.FromSeconds(0.5));
        Assert.Equal("Icecast Şarkı", Icecast.Title("/icecast-test"));
        Assert.True(streamer.IsStreaming);

        streamer.Stop();
        Assert.Equal("Yayın kapalı", streamer.LastStatus);
        // The last two statuses must be the start message naming port 18000 and then the closed
        // message that Stop sets.
        Assert.Equal(new[] { "Icecast yayını başladı (Port: 18000)", "Yayın kapalı" }, statuses.Skip(statuses.Count - 2));
    }

    [Theory]
    [InlineData("Shoutcast 1")]
    [InlineData("Shoutcast 2")]
    public async Task ShoutcastLogsInOnTheIcyPortAndSetsTheTitleThroughAdminCgi(string serverType)
    {
        // For Shoutcast, "1" is passed as the stream id, while the title is read back from
        // Icecast.ShoutcastMount.
        var settings = Icecast.Settings(serverType, "1");
        using var streamer = new BroadcastStreamer();

        streamer.Start(settings, s_format);
        Assert.True(streamer.ConnectedViaIcy);
        // The ICY login goes to Port + 1, which is 18001.
        Assert.Equal(Icecast.Port + 1, streamer.ConnectedPort);

        Icecast.FeedRealTime(streamer, TimeSpan.FromSeconds(3.6));
        Assert.True(await streamer.TryUpdateMetadataAsync(settings, serverType + " title"));
        Icecast.FeedRealTime(streamer, TimeSpan.FromSeconds(0.5));
        Assert.Equal(serverType + " title", Icecast.Title(Icecast.ShoutcastMount));
        streamer.Stop();
    }

    [Fact]
    public void ProbeAcceptsTheSourcePasswordAndReportsTheServersRefusal()
    {
        var settings = Icecast.Settings("Icecast", "/probe");
        Assert.Equal("Icecast bağlantısı kabul edildi (Port: 18000)", BroadcastStreamer.ProbeSourceConnection(settings));

        settings.Password = "wrong";
        // With a wrong password, the probe throws instead of returning, and its message carries
        // the server's 401 status.
        var error = Assert.Throws<InvalidOperationException>(() => BroadcastStreamer.ProbeSourceConnection(settings));
        Assert.Contains("(401)", error.Message);
    }

    [Fact]
    public void StartOnAPortWhereNothingListensNamesTheRefusedPort()
    {
        var settings = Icecast.Settings("Icecast", "/refused");
        // Nothing listens on 18090, so the connection is refused.
        settings.Port = 18090;
        using var streamer = new BroadcastStreamer();

        var error = Assert.Throws<InvalidOperationException>(() => streamer.Start(settings, s_format));
        Assert.Contains("Port 18090 erişilemedi (ConnectionRefused)", error.Message);
        // A failed Start must leave the streamer not streaming.
        Assert.False(streamer.IsStreaming);
    }
}
