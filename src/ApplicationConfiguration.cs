namespace CavemanMagicLauncher
{
    /// <summary>
    /// The application's start-up settings for Windows Forms.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
