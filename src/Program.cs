using System.Runtime.InteropServices;

namespace Gnosis.Desktop;

internal static class Program
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    /// <summary>
    /// Returns the render-pack exit code in command-line mode and 0 after the window closes.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        // --render-pack is a one-shot mode for the build pipeline: it voices the
        // given phrases with the very voice that ships, writes one WAV per
        // phrase and exits before any window exists. The GUI launches with no
        // arguments and never reaches this branch.
        if (args.Length != 0 && args[0] == "--render-pack")
        {
            return RenderPack.Run(args);
        }

        // Set before any window exists so the taskbar groups the app under this fixed ID.
        SetCurrentProcessExplicitAppUserModelID("Gnosis.ScienceAcademy.Desktop");
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
        return 0;
    }
}
