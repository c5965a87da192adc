namespace RadioStudioUpdater;

/// <summary>What the Windows Forms generator writes for this program: the start-up settings that Main applies.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
