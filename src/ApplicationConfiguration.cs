namespace Updater
{
    /// <summary>
    /// Application start-up settings, as the Windows Forms template generates them for .NET
    /// Framework.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        /// <summary>
        /// Turns on visual styles and GDI+ text rendering by default.
        /// </summary>
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
