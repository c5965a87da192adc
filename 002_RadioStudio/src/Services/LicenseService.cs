/*
 * Activates and validates a license key against a remote HTTP API and keeps the last valid result
 * in license.json under the local application data folder. ActivateAsync and
 * ValidateSavedLicenseAsync both go through PostAsync. PostAsync does not throw: it turns HTTP
 * failures, unusable replies and exceptions into an invalid LicenseInfo with a message. A valid
 * reply overwrites the saved file. Validation needs a saved key and token, which only an earlier
 * successful reply provides, and a failure that looks transient falls back to the saved record.
 * Each request identifies the machine by a hashed MachineId.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using RadioStudio.Models;
using Microsoft.Win32;

namespace RadioStudio.Services;

public sealed class LicenseService
{
    public const string ApiBaseUrl = "https://lisans3.bravania.net.tr/api";

    private readonly string _licenseFilePath;
    /// <summary>
    /// One client serves the lifetime of the service, with an 8-second timeout. A timeout surfaces
    /// as an exception, which PostAsync turns into its unreachable message.
    /// </summary>
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>
    /// Computed once, when the instance is constructed.
    /// </summary>
    public string MachineId { get; } = BuildMachineId();

    public LicenseService()
    {
        // Uses the same folder as SettingsStore. The folder is created up front so that
        // SaveLicense can write without checking for it.
        var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RadioStudioV2");
        Directory.CreateDirectory(baseDir);
        _licenseFilePath = Path.Combine(baseDir, "license.json");
    }

    public string GetSavedLicenseKey()
    {
        // Returns empty when the file is missing, unreadable or unparsable.
        return LoadSavedLicense()?.LicenseKey ?? string.Empty;
    }

    public async Task<LicenseInfo> ValidateSavedLicenseAsync(CancellationToken cancellationToken = default)
    {
        var saved = LoadSavedLicense();
        // Unless both a key and a token are saved, no request is sent.
        if (saved is null || string.IsNullOrWhiteSpace(saved.LicenseKey) || string.IsNullOrWhiteSpace(saved.Token))
        {
            return new LicenseInfo { IsValid = false, Message = "Lisans kodu girilmemiş." };
        }

        var response = await PostAsync(
            "validate.php",
            new
            {
                license_key = saved.LicenseKey,
                token = saved.Token,
                machine_id = MachineId,
                machine_name = Environment.MachineName,
                app_version = typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "2.3.4"
            },
            cancellationToken);

        // A valid reply replaces the saved record, which refreshes the token, expiry and the other
        // fields.
        if (response.IsValid)
        {
            SaveLicense(response);
            return response;
        }

        // Falls back to the saved record only for failures that look transient. An HTTP rejection,
        // for example status 403, has a message containing none of the matched words, so it is
        // returned as invalid.
        if (saved is not null && IsTransientValidationFailure(response))
        {
            // Marks only the in-memory copy as valid; the file is not rewritten, so its stored
            // fields stay as they were last saved.
            saved.IsValid = true;
            saved.Message = "Lisans sunucusuna geçici olarak ulaşılamadı. Kayıtlı lisans ile devam edildi.";
            return saved;
        }

        return response;
    }

    public async Task<LicenseInfo> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        // Leading and trailing spaces are trimmed before sending. licenseKey must not be null,
        // because Trim runs before PostAsync's exception handling.
        var response = await PostAsync(
            "activate.php",
            new
            {
                license_key = licenseKey.Trim(),
                machine_id = MachineId,
                machine_name = Environment.MachineName,
                user_name = Environment.UserName,
                app_version = typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "2.3.4"
            },
            cancellationToken);

        // Only a valid activation is saved, so a failed attempt leaves any earlier saved license
        // in place.
        if (response.IsValid)
        {
            SaveLicense(response);
        }

        return response;
    }

    private LicenseInfo? LoadSavedLicense()
    {
        // A read or parse error returns null, as does a JSON null, and callers treat that the same
        // as having no saved license.
        try
        {
            if (!File.Exists(_licenseFilePath))
            {
                return null;
            }

            var json = File.ReadAllText(_licenseFilePath);
            return JsonSerializer.Deserialize<LicenseInfo>(json);
        }
        catch
        {
            return null;
        }
    }

    private void SaveLicense(LicenseInfo license)
    {
        // Writes indented JSON. An I/O exception here is not caught, so it reaches the caller of
        // ActivateAsync or ValidateSavedLicenseAsync.
        var json = JsonSerializer.Serialize(license, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_licenseFilePath, json);
    }

    private async Task<LicenseInfo> PostAsync(string endpoint, object payload, CancellationToken cancellationToken)
    {
        try
        {
            // Posts the payload as JSON to the base URL joined with the endpoint name. The body is
            // read on every response but is used only on success.
            using var response = await _httpClient.PostAsJsonAsync($"{ApiBaseUrl}/{endpoint}", payload, cancellationToken);
            var json = await response.Content.ReadAsStringAsync(cancellationToken);

            // A non-success status puts the numeric code in the message and ignores the body;
            // status 500, for example, ends the message with : 500.
            if (!response.IsSuccessStatusCode)
            {
                return new LicenseInfo
                {
                    IsValid = false,
                    Message = $"Lisans sunucusu reddetti: {(int)response.StatusCode}"
                };
            }

            // Case-insensitive matching is added on top of the explicit JSON names. A literal null
            // body returns null and produces the invalid-reply message, while malformed JSON
            // throws and lands in the catch.
            var apiResponse = JsonSerializer.Deserialize<ApiLicenseResponse>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (apiResponse is null)
            {
                return new LicenseInfo { IsValid = false, Message = "Lisans sunucusu geçersiz yanıt verdi." };
            }

            // Normalises the reply before returning it. A missing plan name falls back to the
            // license type and then to PRO. A max stream count of zero or less becomes 1. The
            // allowed host is reduced to a lowercase host name, and an expiry that cannot be
            // parsed becomes null.
            return new LicenseInfo
            {
                IsValid = apiResponse.Ok,
                LicenseKey = apiResponse.LicenseKey ?? string.Empty,
                Token = apiResponse.Token ?? string.Empty,
                CustomerName = apiResponse.CustomerName ?? string.Empty,
                PlanName = apiResponse.PlanName ?? apiResponse.LicenseType ?? "PRO",
                LicenseType = apiResponse.LicenseType ?? "PRO",
                MaxStreams = apiResponse.MaxStreams <= 0 ? 1 : apiResponse.MaxStreams,
                AllowedHost = NormalizeHostName(apiResponse.AllowedHost),
                ExpiresAt = ParseDate(apiResponse.ExpiresAt),
                Message = apiResponse.Message ?? string.Empty
            };
        }
        catch (Exception ex)
        {
            // Catches every exception, including cancellation and the client timeout. The message
            // starts with the same unreachable wording that IsTransientValidationFailure looks
            // for.
            return new LicenseInfo
            {
                IsValid = false,
                Message = "Lisans sunucusuna ulaşılamadı. Detay: " + ex.Message
            };
        }
    }

    private static bool IsTransientValidationFailure(LicenseInfo response)
    {
        if (response.IsValid)
        {
            return false;
        }

        var message = response.Message ?? string.Empty;
        // Matches four fixed words without regard to case. PostAsync's exception message always
        // contains the first one, so network errors and timeouts count as transient. A server
        // message counts only if it contains one of these words.
        return message.Contains("ulaşılamadı", StringComparison.OrdinalIgnoreCase)
            || message.Contains("zaman aşımı", StringComparison.OrdinalIgnoreCase)
            || message.Contains("timeout", StringComparison.OrdinalIgnoreCase)
            || message.Contains("geçici", StringComparison.OrdinalIgnoreCase);
    }

    private static DateTime? ParseDate(string? value)
    {
        // Parses with the current culture; null, empty or unrecognised text gives null.
        return DateTime.TryParse(value, out var parsed) ? parsed : null;
    }

    private static string NormalizeHostName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        if (!trimmed.Contains("://", StringComparison.Ordinal))
        {
            trimmed = "http://" + trimmed;
        }

        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            return uri.Host.Trim().ToLowerInvariant();
        }

        // Used only when Uri rejects the text. It trims spaces and slashes and lowercases the
        // original value, but leaves any port or path in place.
        return value.Trim().Trim('/').ToLowerInvariant();
    }

    private static string BuildMachineId()
    {
        // The current user's SID is included only on Windows, so two accounts on the same Windows
        // machine get different IDs.
        var raw = new List<string>
        {
            Environment.MachineName,
            Environment.UserDomainName,
            OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().User?.Value ?? string.Empty : string.Empty,
            ReadMachineGuid()
        };

        // The four parts are joined with | and hashed with SHA-256, and the 32-byte hash becomes
        // 64 lowercase hex characters. A part that cannot be read counts as an empty string.
        // Renaming the machine or changing its domain therefore changes the ID.
        var combined = string.Join("|", raw);
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(combined));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string ReadMachineGuid()
    {
        try
        {
            // Reads the MachineGuid value from the registry's Cryptography key. A missing key or
            // value, or any exception, gives an empty string.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Shape of the API's JSON reply. ExpiresAt stays a string so that ParseDate can turn a bad
    /// value into null without breaking deserialisation.
    /// </summary>
    private sealed class ApiLicenseResponse
    {
        [System.Text.Json.Serialization.JsonPropertyName("ok")] public bool Ok { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("message")] public string? Message { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("license_key")] public string? LicenseKey { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("token")] public string? Token { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("customer_name")] public string? CustomerName { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("plan_name")] public string? PlanName { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("license_type")] public string? LicenseType { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("max_streams")] public int MaxStreams { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("allowed_host")] public string? AllowedHost { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
    }
}
