/*
 * Starts the built program as a separate process with an empty home folder and no arguments, and
 * expects it to stop at the licence check: exit code 1 and only the missing-licence message on
 * stdout.
 */
using System.Diagnostics;
using RadioStudio.Services;

namespace RadioStudio.Tests;

public class ProgramTests
{
    [Fact]
    public void StartWithoutASavedLicenceStopsAtTheLicenceCheck()
    {
        var home = Directory.CreateTempSubdirectory("home-").FullName;
        // Runs the RadioStudio assembly itself through dotnet, so Main is exercised exactly as at
        // start-up.
        var start = new ProcessStartInfo("dotnet", typeof(LicenseService).Assembly.Location)
        {
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        start.Environment["HOME"] = home;
        // Without XDG_DATA_HOME, .NET on Linux puts LocalApplicationData under HOME/.local/share,
        // which here is the fresh folder.
        start.Environment.Remove("XDG_DATA_HOME");

        using var program = Process.Start(start)!;
        var output = program.StandardOutput.ReadToEnd();
        program.WaitForExit();

        Assert.Equal(1, program.ExitCode);
        Assert.Equal("Lisans kodu girilmemiş.", output.Trim());
    }
}
