/*
 * Loads and saves AppSettings as indented JSON in settings.json under the local application data
 * folder, the same folder LicenseService uses.
 */
using System.IO;
using System.Text.Json;
using RadioStudio.Models;

namespace RadioStudio.Services;

public sealed class SettingsStore
{
    private readonly string _settingsPath;
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };

    public SettingsStore()
    {
        var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RadioStudioV2");
        Directory.CreateDirectory(baseDir);
        _settingsPath = Path.Combine(baseDir, "settings.json");
    }

    public AppSettings Load()
    {
        // A missing file, an unreadable file, invalid JSON and a JSON null all give default
        // settings, so Load does not throw once the store is constructed.
        if (!File.Exists(_settingsPath))
        {
            return new AppSettings();
        }

        try
        {
            var json = File.ReadAllText(_settingsPath);
            return JsonSerializer.Deserialize<AppSettings>(json, _jsonOptions) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        // A failed write is swallowed, so the caller cannot tell whether the settings reached
        // disk.
        try
        {
            var json = JsonSerializer.Serialize(settings, _jsonOptions);
            File.WriteAllText(_settingsPath, json);
        }
        catch
        {
            // Ignore persistence failures so the player still works.
        }
    }
}
