using System.Windows.Forms;

namespace OCUpdater
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Enabling Windows XP visual effects before any controls are created
            Application.EnableVisualStyles();
            // Must run before the first window is created, otherwise WinForms throws.
            Application.SetCompatibleTextRenderingDefault(false);

            // Create the main window and run it
            Application.Run(new AppMain());
            // The exit code is always zero, whatever happens inside the window.
            return 0;
        }
    }
}
