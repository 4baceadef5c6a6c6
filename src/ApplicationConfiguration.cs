namespace RiffManager;

/// <summary>
/// The start-up settings that .NET's Windows Forms generator writes for net6+, written out for
/// net48.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

/// <summary>
/// net48's folder dialog has no UseDescriptionForTitle; it shows the description inside itself, so
/// the setting is accepted and has nothing to change.
/// </summary>
internal static class FolderBrowserDialogExtensions
{
    extension(FolderBrowserDialog dialog)
    {
        internal bool UseDescriptionForTitle { set { } }
    }
}
