/*
 * Keeps downloaded invoice records in the LiteDB "invoices" collection, and every method opens and
 * disposes its own connection to the path given to the constructor. SaveInvoices adds only records
 * whose KsefNumber is not yet stored, GetByType lists them newest first, and MarkProcessed sets
 * the flag on one record by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;

namespace fenlevex
{
    public class InvoiceRepo
    {
        private readonly string _dbPath;

        public InvoiceRepo(string dbPath)
        {
            _dbPath = dbPath;
        }

        public void SaveInvoices(List<InvoiceRecord> list)
        {
            using (var db = new LiteDatabase(_dbPath))
            {
                var col = db.GetCollection<InvoiceRecord>("invoices");
                // The unique index rejects a second KsefNumber at insert time. The lookup below
                // skips such records instead, so a repeated number, even within the same list, is
                // silently ignored.
                col.EnsureIndex(x => x.KsefNumber, unique: true);
                foreach (var inv in list)
                {
                    if (col.FindOne(x => x.KsefNumber == inv.KsefNumber) == null)
                    {
                        // The caller's object is changed too, since this same instance is
                        // inserted.
                        inv.DownloadedAt = DateTime.Now; // Wymuszamy aktualny czas na wszelki wypadek
                        col.Insert(inv);
                    }
                }
            }
        }

        public List<InvoiceRecord> GetByType(string type)
        {
            using (var db = new LiteDatabase(_dbPath))
            {
                var col = db.GetCollection<InvoiceRecord>("invoices");

                // The type must match exactly, and sorting by download time happens in memory
                // after the query.
                return col.Find(x => x.Type == type).OrderByDescending(x => x.DownloadedAt).ToList();
            }
        }

        public void MarkProcessed(int id)
        {
            using (var db = new LiteDatabase(_dbPath))
            {
                var col = db.GetCollection<InvoiceRecord>("invoices");
                var inv = col.FindById(id);
                // An unknown id is ignored without error.
                if (inv == null) return;
                inv.Processed = true;
                col.Update(inv);
            }
        }
    }
}
