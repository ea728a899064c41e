/*
 * Stores application settings as one LiteDB document with Id 1 in the "settings" collection. The
 * document holds the environment, company identity, and per-environment certificates, passwords
 * and key blobs for T, D and P. SettingsRepository opens the database on every call. Load creates
 * and stores a default record when none exists, and Save upserts whatever object it is given.
 */
using LiteDB;

namespace fenlevex
{
    public class AppSettings
    {
        /// <summary>
        /// The default of 1 makes Load and Save address the same single record, as long as callers
        /// keep it unchanged.
        /// </summary>
        public int Id { get; set; } = 1;
        public KsefEnvironment Environment { get; set; }
        public string? NIP { get; set; }
        public string? CompanyName { get; set; }
        public byte[]? MfEncryptionKey { get; set; }

        // Środowisko Testowe (T)
        public byte[]? CertT_Pfx { get; set; }
        public byte[]? CertT_Cer { get; set; }
        public string? CertT_PfxPassword { get; set; }
        public byte[]? MfKey_T_1 { get; set; }
        public byte[]? MfKey_T_2 { get; set; }

        // Środowisko Demo (D)
        public byte[]? CertD_Pfx { get; set; }
        public byte[]? CertD_Cer { get; set; }
        public string? CertD_PfxPassword { get; set; }
        public byte[]? MfKey_D_1 { get; set; }
        public byte[]? MfKey_D_2 { get; set; }

        // Środowisko Produkcyjne (P)
        public byte[]? CertP_Pfx { get; set; }
        public byte[]? CertP_Cer { get; set; }
        public string? CertP_PfxPassword { get; set; }
        public byte[]? MfKey_P_1 { get; set; }
        public byte[]? MfKey_P_2 { get; set; }

        public string? MFToken { get; set; }
    }

    public class SettingsRepository
    {
        private readonly string _dbPath;

        public SettingsRepository(string dbPath)
        {
            _dbPath = dbPath;
        }

        public AppSettings Load()
        {
            using var db = new LiteDatabase(_dbPath);
            var col = db.GetCollection<AppSettings>("settings");
            var settings = col.FindById(1);
            // On first run a record with every optional field null and the default enum value is
            // inserted, so later loads return the stored record rather than a fresh default.
            if (settings == null)
            {
                settings = new AppSettings { Id = 1 };
                col.Insert(settings);
            }
            return settings;
        }

        public void Save(AppSettings settings)
        {
            using var db = new LiteDatabase(_dbPath);
            var col = db.GetCollection<AppSettings>("settings");
            // Upsert matches by Id: an object with any Id other than 1 creates a separate record
            // that Load never reads.
            col.Upsert(settings);
        }
    }
}
