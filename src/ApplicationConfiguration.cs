namespace fenlevex
{
    /// <summary>
    /// On .NET 6+ a source generator writes this class; net48 has none, so this is its net48 part.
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
