/*
 * Plain mutable record for one invoice: identifiers, parties, dates, amounts, currency, the saved
 * XML location and two status flags. Nothing here checks or derives values, so NetAmount,
 * VatAmount and GrossAmount are kept independently of each other.
 */
using System;

namespace fenlevex
{
    public class InvoiceRecord
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public string KsefNumber { get; set; }
        public string InvoiceNumber { get; set; }
        public DateTime IssueDate { get; set; }
        public DateTime InvoicingDate { get; set; }
        public DateTime AcquisitionDate { get; set; }
        public DateTime PermanentStorageDate { get; set; }
        public string SellerName { get; set; }
        public string BuyerName { get; set; }
        public string SellerNip { get; set; }
        public string BuyerNip { get; set; }
        public decimal NetAmount { get; set; }
        public decimal GrossAmount { get; set; }
        public decimal VatAmount { get; set; }
        public string Currency { get; set; }
        public string XmlPath { get; set; }
        public bool Processed { get; set; }
        public bool IsNew { get; set; }
        /// <summary>
        /// Set to local time when the object is constructed, unless a caller overwrites it.
        /// </summary>
        public DateTime DownloadedAt { get; set; } = DateTime.Now;
    }
}
