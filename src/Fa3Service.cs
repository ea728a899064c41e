/*
 * Downloads the FA3 XSD schema and XSL stylesheet at most once per calendar day. It mirrors them
 * to local files and stores their bytes in the single LiteDB parameter record with Id 1.
 * GetFa3FilesFromDb reads those bytes back with no network or file access. It returns non-null
 * arrays only after EnsureFa3FilesAsync has completed at least once.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using LiteDB;

namespace fenlevex
{
    public class Fa3Service
    {
        private const string SchemaUrl = "http://crd.gov.pl/wzor/2025/06/25/13775/schemat.xsd";
        private const string StylUrl = "http://crd.gov.pl/wzor/2025/06/25/13775/styl.xsl";
        private readonly string _schemaPath = @"C:\obvavan\FA3_schema.xsd";
        private readonly string _stylPath = @"C:\obvavan\FA3_styl.xsl";
        private readonly string _dbPath = @"C:\obvavan\ksef.db";
        /// <summary>
        /// Pobiera i zapisuje pliki XSD i XSL dla FA3, jeśli są nowsze lub ich nie ma. Zapisuje też do bazy LiteDB.
        /// </summary>
        public async Task<(byte[] schema, byte[] styl)> EnsureFa3FilesAsync(bool forceUpdate = false)
        {
            using var db = new LiteDatabase(_dbPath);
            var col = db.GetCollection<KsefParam>("KsefParam");
            var param = col.FindById(1) ?? new KsefParam { Id = 1 };
            // A refresh happens when forced, when no stamp is stored, or when the stamp's date is
            // before today. For example, a stamp of yesterday 23:59 triggers a refresh at 00:01
            // today, while a stamp of today 08:00 does not.
            bool needUpdate = forceUpdate || param.LastFa3Update == null || param.LastFa3Update.Value.Date < DateTime.Today;
            byte[]? schemaBytes = null, stylBytes = null;
            if (needUpdate)
            {
                try
                {
                    using var http = new HttpClient();
                    schemaBytes = await http.GetByteArrayAsync(SchemaUrl);
                    stylBytes = await http.GetByteArrayAsync(StylUrl);
                    File.WriteAllBytes(_schemaPath, schemaBytes);
                    File.WriteAllBytes(_stylPath, stylBytes);
                    // The stamp is set only after both downloads and both file writes succeed. On
                    // the fallback path it stays unchanged, so the next call tries the download
                    // again.
                    param.LastFa3Update = DateTime.Now;
                }
                catch
                {
                    // Jeśli nie udało się pobrać, spróbuj z plików
                    if (File.Exists(_schemaPath)) schemaBytes = File.ReadAllBytes(_schemaPath);
                    if (File.Exists(_stylPath)) stylBytes = File.ReadAllBytes(_stylPath);
                    // Rethrows the original error if either local copy is missing, so a partial
                    // pair never reaches the database.
                    if (schemaBytes == null || stylBytes == null) throw;
                }
            }
            else
            {
                // When no refresh is due, both local files must exist. A missing file throws here,
                // before the database record is touched.
                schemaBytes = File.ReadAllBytes(_schemaPath);
                stylBytes = File.ReadAllBytes(_stylPath);
            }
            param.SchemaFA3 = schemaBytes!;
            param.StylFA3 = stylBytes!;
            // Upsert inserts the Id 1 record on the first run and overwrites it afterwards, so
            // only one parameter record is ever kept.
            col.Upsert(param);
            return (schemaBytes!, stylBytes!);
        }

        /// <summary>
        /// Odczytuje pliki XSD i XSL z bazy do użycia w walidacji XML.
        /// </summary>
        public (byte[]? schema, byte[]? styl) GetFa3FilesFromDb()
        {
            using var db = new LiteDatabase(_dbPath);
            var col = db.GetCollection<KsefParam>("KsefParam");
            // Null until EnsureFa3FilesAsync has stored the record, in which case both tuple items
            // are null.
            var param = col.FindById(1);
            return (param?.SchemaFA3, param?.StylFA3);
        }
    }
}
