/*
 * Carries the result of a license check, both as LicenseService returns it and as it is saved to
 * disk, along with a message for the user.
 */
namespace RadioStudio.Models;

public sealed class LicenseInfo
{
    public bool IsValid { get; set; }
    public string LicenseKey { get; set; } = string.Empty;
    public string Token { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string PlanName { get; set; } = "PRO";
    public string LicenseType { get; set; } = "PRO";
    public int MaxStreams { get; set; } = 1;
    public string AllowedHost { get; set; } = string.Empty;
    public DateTime? ExpiresAt { get; set; }
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Uses PlanName when it has text and LicenseType otherwise; for example, an empty PlanName
    /// with LicenseType PRO gives Lisans: PRO.
    /// </summary>
    public string DisplayText => string.IsNullOrWhiteSpace(PlanName)
        ? "Lisans: " + LicenseType
        : "Lisans: " + PlanName;
}
