using System.IO;

namespace fenlevex
{
    /// <summary>
    /// Creates the data folder and holds the firm's settings loaded from the database that
    /// Fa3Service uses.
    /// </summary>
    public static class FirmContext
    {
        public const string DbPath = @"C:\obvavan\ksef.db";
        public static SettingsRepository Repository { get; private set; } = null!;
        public static AppSettings Settings { get; private set; } = null!;

        public static void Initialize()
        {
            Directory.CreateDirectory(@"C:\obvavan\");
            Repository = new SettingsRepository(DbPath);
            Settings = Repository.Load();
        }
    }
}
