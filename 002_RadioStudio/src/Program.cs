/*
 * Loads the settings and checks the licence: one command-line argument is activated as a key,
 * otherwise the saved licence is validated. An invalid licence prints its message and exits with
 * 1; otherwise the playlist is broadcast until it ends or Ctrl+C, and the exit code is 0.
 */
using RadioStudio.Services;

namespace RadioStudio;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        var settings = new SettingsStore().Load();
        var licenseService = new LicenseService();
        var license = args.Length == 1
            ? await licenseService.ActivateAsync(args[0])
            : await licenseService.ValidateSavedLicenseAsync();

        if (!license.IsValid)
        {
            Console.WriteLine(license.Message);
            return 1;
        }

        Console.WriteLine(license.DisplayText);

        using var cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Keeps the process alive so the cancelled playlist can still stop its streamer and
            // recorder before Main returns.
            e.Cancel = true;
            cancellation.Cancel();
        };

        await PlaylistBroadcast.RunAsync(settings, cancellation.Token);
        return 0;
    }
}
