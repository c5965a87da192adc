using System.Runtime.CompilerServices;

namespace RadioStudio.Tests;

internal static class AppDataFolder
{
    /// <summary>LocalApplicationData (XDG_DATA_HOME on Linux) is a fresh folder for the whole test run, so no real settings or licence are touched.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryFolder()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("appdata-").FullName);
    }

    public static string RadioStudioV2 => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RadioStudioV2");
}
