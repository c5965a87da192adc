using System.Diagnostics;
using System.Text.Json;
using RadioStudio.Models;
using RadioStudio.Services;

namespace RadioStudio.Tests;

/// <summary>The local icecast2 that ./test.sh starts from stubs/icecast/icecast.xml.</summary>
internal static class Icecast
{
    public const int Port = 18000;
    public const string SourcePassword = "studio-source";
    public const string ShoutcastMount = "/live";

    public static EncoderSettings Settings(string serverType, string mount) => new()
    {
        ServerType = serverType,
        Host = "127.0.0.1",
        Port = Port,
        MountOrStreamId = mount,
        Password = SourcePassword,
        StreamName = "RadioStudio test"
    };

    /// <summary>Feeds a tone into the streamer in 20 ms slices by the clock, as a sound card would.</summary>
    public static void FeedRealTime(BroadcastStreamer streamer, TimeSpan duration)
    {
        var slice = Pcm.Sine(440, 0.02);
        var clock = Stopwatch.StartNew();
        for (var sent = 0; clock.Elapsed < duration; sent++)
        {
            streamer.EnqueuePcm(slice, 0, slice.Length);
            var due = TimeSpan.FromMilliseconds(20 * (sent + 1)) - clock.Elapsed;
            if (due > TimeSpan.Zero)
            {
                Thread.Sleep(due);
            }
        }
    }

    /// <summary>The title that status-json.xsl shows for a mount (icecast takes a new title with the next audio it reads), or null when the mount is not on the server.</summary>
    public static string? Title(string mount)
    {
        using var client = new HttpClient();
        var json = client.GetStringAsync($"http://127.0.0.1:{Port}/status-json.xsl").Result;
        var icestats = JsonDocument.Parse(json).RootElement.GetProperty("icestats");
        if (!icestats.TryGetProperty("source", out var sources))
        {
            return null;
        }

        var list = sources.ValueKind == JsonValueKind.Array ? sources.EnumerateArray().ToList() : new List<JsonElement> { sources };
        var source = list.FirstOrDefault(s => s.GetProperty("listenurl").GetString()!.EndsWith(mount, StringComparison.Ordinal));
        if (source.ValueKind == JsonValueKind.Undefined)
        {
            return null;
        }

        // Icecast keeps titles as ISO-8859-1 and shows other characters as HTML entities.
        return source.TryGetProperty("title", out var title) ? System.Net.WebUtility.HtmlDecode(title.ToString()) : string.Empty;
    }
}
