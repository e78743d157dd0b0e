namespace Gnosis.Desktop;

/// <summary>
/// The start-up settings the SDK generates on .NET 6 and later, written out for .NET Framework.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
