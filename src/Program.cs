/*
 * Starts the launcher by running its main window on the UI thread.
 */
namespace CavemanMagicLauncher
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new Form1());
        }
    }
}
