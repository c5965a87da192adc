/*
 * A single-window WinForms updater that reads a version manifest, compares it with the file
 * version of the installed program, and downloads and launches a setup executable when the
 * manifest is newer. Clicking the start button runs DownloadAndRunAsync, which first deletes stale
 * temp installers, then reads the manifest through GetManifestAsync, normalizes both version
 * strings, streams the download to a temporary part file, renames it to an exe and starts it with
 * retries. The form closes and the application exits only after the installer process has started.
 * Any failure along that path re-enables both buttons and shows the exception message.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RadioStudioUpdater;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new UpdaterForm());
    }
}

internal sealed class UpdaterForm : Form
{
    /// <summary>
    /// The base address comes from an environment variable when it is set, and all three derived
    /// URLs are built from it once, when the type is first initialized.
    /// </summary>
    private static readonly string s_updateBaseUrl = Environment.GetEnvironmentVariable("RADIOSTUDIO_UPDATE_URL") ?? "https://cdn.example/radio";
    private static readonly string ManifestUrl = s_updateBaseUrl + "/version.json";
    private static readonly string AltManifestUrl = s_updateBaseUrl + "/versiyon.json";
    private static readonly string FallbackSetupUrl = s_updateBaseUrl + "/BRAVANIA-RadioStudio-Setup.exe";
    /// <summary>
    /// Case-insensitive matching lets lowercase keys such as version or downloadurl bind to the
    /// unattributed properties of UpdateManifest.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly Label _titleLabel;
    private readonly Label _statusLabel;
    private readonly ProgressBar _progressBar;
    private readonly Button _startButton;
    private readonly Button _closeButton;

    public UpdaterForm()
    {
        Text = "BRAVANIA Radio Studio Güncelle";
        Width = 560;
        Height = 240;
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.FromArgb(16, 31, 34);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10F);

        _titleLabel = new Label
        {
            Left = 20,
            Top = 20,
            Width = 500,
            Height = 34,
            Text = "BRAVANIA Radio Studio güncelleme aracı",
            Font = new Font("Segoe UI", 15F, FontStyle.Bold),
            ForeColor = Color.White
        };

        _statusLabel = new Label
        {
            Left = 20,
            Top = 70,
            Width = 500,
            Height = 42,
            Text = "Kurulu sürümü kontrol eder, yeni sürüm varsa indirir.",
            ForeColor = Color.White
        };

        _progressBar = new ProgressBar
        {
            Left = 20,
            Top = 122,
            Width = 500,
            Height = 24,
            Minimum = 0,
            Maximum = 100
        };

        _startButton = new Button
        {
            Left = 280,
            Top = 164,
            Width = 240,
            Height = 34,
            Text = "Kontrol Et ve Güncelle",
            BackColor = Color.FromArgb(30, 107, 62),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        _startButton.FlatAppearance.BorderColor = Color.FromArgb(82, 168, 116);
        // Exceptions inside DownloadAndRunAsync are caught there, so the async lambda does not
        // surface unhandled errors.
        _startButton.Click += async (_, _) => await DownloadAndRunAsync();

        _closeButton = new Button
        {
            Left = 130,
            Top = 164,
            Width = 130,
            Height = 34,
            Text = "Kapat",
            BackColor = Color.FromArgb(20, 50, 78),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        _closeButton.FlatAppearance.BorderColor = Color.FromArgb(53, 101, 139);
        _closeButton.Click += (_, _) => Close();

        Controls.Add(_titleLabel);
        Controls.Add(_statusLabel);
        Controls.Add(_progressBar);
        Controls.Add(_closeButton);
        Controls.Add(_startButton);
    }

    private async Task DownloadAndRunAsync()
    {
        _startButton.Enabled = false;
        _closeButton.Enabled = false;
        _progressBar.Value = 0;
        _statusLabel.Text = "Sürüm bilgisi kontrol ediliyor...";

        try
        {
            // Cleanup runs before the new file names are chosen, so the file about to be written
            // is never a candidate.
            CleanupOldTempInstallers();
            using var manifestClient = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            var manifest = await GetManifestAsync(manifestClient);
            // A missing or blank URL, or one containing the listed path fragment, falls back to
            // the fixed setup URL.
            var downloadUrl = manifest?.EffectiveDownloadUrl;
            if (string.IsNullOrWhiteSpace(downloadUrl) ||
                downloadUrl.Contains("license.example/download", StringComparison.OrdinalIgnoreCase))
            {
                downloadUrl = FallbackSetupUrl;
            }

            var installedVersion = GetInstalledVersion();
            var latestVersion = NormalizeVersionString(manifest?.EffectiveVersion);
            if (Version.TryParse(installedVersion, out var current) &&
                Version.TryParse(latestVersion, out var latest) &&
                latest <= current)
            {
                _progressBar.Value = 100;
                _statusLabel.Text = $"Güncel sürüm yüklü: {current}";
                _closeButton.Enabled = true;
                _startButton.Enabled = true;
                MessageBox.Show($"Bilgisayarınızdaki sürüm güncel.\n\nKurulu sürüm: {current}", "BRAVANIA Radio Studio Güncelle", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var tempDir = Path.GetTempPath();
            // One millisecond timestamp is shared by the part file, the final exe name and the
            // query parameter, so the three belong to the same attempt.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var partialPath = Path.Combine(tempDir, $"BRAVANIA-RadioStudio-Setup-{now}.part");
            var targetPath = Path.Combine(tempDir, $"BRAVANIA-RadioStudio-Setup-{now}.exe");

            _statusLabel.Text = "Yeni sürüm bulundu: " + latestVersion + ". Kurulum paketi indiriliyor...";

            // Appends the timestamp as an extra query parameter, for example a URL already ending
            // in ?a=1 gets &t=..., otherwise ?t=....
            var separator = downloadUrl.Contains('?', StringComparison.Ordinal) ? '&' : '?';
            using var downloadClient = new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
            // Reading headers only lets the body stream in chunks instead of being buffered whole
            // in memory.
            using var response = await downloadClient.GetAsync($"{downloadUrl}{separator}t={now}", HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();

            // ContentLength can be null, and then the loop writes data without moving the progress
            // bar.
            var totalBytes = response.Content.Headers.ContentLength;
            using var input = await response.Content.ReadAsStreamAsync();
            using var output = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);

            var buffer = new byte[81920];
            long totalRead = 0;
            while (true)
            {
                var read = await input.ReadAsync(buffer);
                if (read <= 0)
                {
                    break;
                }

                await output.WriteAsync(buffer.AsMemory(0, read));
                totalRead += read;

                if (totalBytes > 0)
                {
                    // Integer percentage, for example 40960 of 81920 bytes gives 50, and it is
                    // clamped in case the server sends more bytes than it declared.
                    var progress = (int)Math.Clamp(totalRead * 100 / totalBytes.Value, 0, 100);
                    if (_progressBar.Value != progress)
                    {
                        _progressBar.Value = progress;
                        _statusLabel.Text = $"İndiriliyor... %{progress}";
                        // The UI is only repainted when the percentage changes, which limits the
                        // updates to about 100 for the whole download.
                        Application.DoEvents();
                    }
                }
            }

            await output.FlushAsync();
            await output.DisposeAsync();
            await input.DisposeAsync();
            response.Dispose();

            // Writing to a part file and renaming it afterwards means a complete exe never sits
            // under the final name while it is still partial.
            File.Move(partialPath, targetPath, overwrite: true);
            _progressBar.Value = 100;
            _statusLabel.Text = "Kurulum başlatılıyor...";
            Application.DoEvents();

            await StartInstallerWithAntivirusRetryAsync(targetPath, tempDir);
            Close();
            Application.Exit();
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "İndirme hatası: " + ex.Message;
            _closeButton.Enabled = true;
            _startButton.Enabled = true;
            MessageBox.Show("Güncelleme indirilemedi.\n\n" + ex.Message, "BRAVANIA Radio Studio Güncelle", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Starts the installer through the shell and tries up to eight times, 750 ms apart, for
    /// example while another process still holds the new file. Only Win32Exception and IOException
    /// are retried.
    /// </summary>
    private static async Task StartInstallerWithAntivirusRetryAsync(string installerPath, string workingDir)
    {
        Exception? lastError = null;

        for (var attempt = 1; attempt <= 8; attempt++)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = installerPath,
                    WorkingDirectory = workingDir,
                    UseShellExecute = true
                });
                return;
            }
            catch (Win32Exception ex) when (attempt < 8)
            {
                lastError = ex;
                await Task.Delay(750);
            }
            catch (IOException ex) when (attempt < 8)
            {
                lastError = ex;
                await Task.Delay(750);
            }
        }

        throw lastError ?? new InvalidOperationException("Kurulum dosyası başlatılamadı.");
    }

    /// <summary>
    /// Deletes every temp file matching the setup name prefix, whether part or exe, whose last
    /// write is more than ten minutes old. Every error is swallowed at both levels.
    /// </summary>
    private static void CleanupOldTempInstallers()
    {
        try
        {
            var tempDir = Path.GetTempPath();
            foreach (var file in Directory.EnumerateFiles(tempDir, "BRAVANIA-RadioStudio-Setup*"))
            {
                try
                {
                    var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(file);
                    if (age.TotalMinutes > 10)
                    {
                        File.Delete(file);
                    }
                }
                catch
                {
                    // Indirme sirasinda aktif olabilecek dosyayi ve kilitli paketleri birakiyoruz.
                }
            }
        }
        catch
        {
            // Gecici klasor temizligi guncellemeyi engellememeli.
        }
    }

    /// <summary>
    /// Tries the primary manifest and then the alternate one, returning the first that deserializes
    /// with a non-blank effective version. Null means neither succeeded.
    /// </summary>
    private static async Task<UpdateManifest?> GetManifestAsync(HttpClient httpClient)
    {
        // A seconds-based query value keeps intermediate caches from serving a stale manifest.
        var cacheBust = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var manifestCandidates = new[]
        {
            $"{ManifestUrl}?t={cacheBust}",
            $"{AltManifestUrl}?t={cacheBust}"
        };

        foreach (var candidate in manifestCandidates)
        {
            try
            {
                var manifestText = await httpClient.GetStringAsync(candidate);
                var manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestText, s_jsonOptions);
                // A manifest that parses but has no version falls through to the next candidate,
                // just as a network or JSON error does.
                if (manifest is not null && !string.IsNullOrWhiteSpace(manifest.EffectiveVersion))
                {
                    return manifest;
                }
            }
            catch
            {
                // Bir manifest okunamazsa digeri denensin.
            }
        }

        return null;
    }

    private static string GetInstalledVersion()
    {
        try
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var appExe = Path.Combine(localAppData, "Programs", "BRAVANIA Teknoloji", "Radio Studio", "RadioStudio.exe");
            if (!File.Exists(appExe))
            {
                return "0.0.0.0";
            }

            var fileVersionInfo = FileVersionInfo.GetVersionInfo(appExe);
            return NormalizeVersionString(fileVersionInfo.FileVersion);
        }
        catch
        {
            return "0.0.0.0";
        }
    }

    private static string NormalizeVersionString(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return "0.0.0.0";
        }

        if (Version.TryParse(version, out _))
        {
            return version;
        }

        // Non-numeric parts become 0, for example 1.2.x becomes 1, 2, 0.
        var cleaned = version!.Split('.', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => int.TryParse(part, out var number) ? number.ToString() : "0")
            .ToList();

        while (cleaned.Count < 4)
        {
            cleaned.Add("0");
        }

        // Anything past four parts is dropped, so 1.2.3.4.5 returns 1.2.3.4.
        return string.Join('.', cleaned.Take(4));
    }

    /// <summary>
    /// Accepts both naming styles of manifest keys, plain version or latest_version and downloadUrl
    /// or download_url.
    /// </summary>
    private sealed class UpdateManifest
    {
        public string? Version { get; set; }
        [JsonPropertyName("latest_version")]
        public string? LatestVersion { get; set; }
        public string? DownloadUrl { get; set; }
        [JsonPropertyName("download_url")]
        public string? DownloadUrlAlt { get; set; }

        /// <summary>
        /// The plain-named property wins whenever it is not blank, and the snake_case one is used
        /// only as a fallback.
        /// </summary>
        public string? EffectiveVersion => !string.IsNullOrWhiteSpace(Version) ? Version : LatestVersion;
        public string? EffectiveDownloadUrl => !string.IsNullOrWhiteSpace(DownloadUrl) ? DownloadUrl : DownloadUrlAlt;
    }
}
