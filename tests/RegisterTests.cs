/*
 * xUnit tests for the register side: saved settings reaching MainForm, ReadInvoice's field mapping
 * and sale/purchase choice, InvoiceRepo de-duplication, ordering and the processed flag, and the
 * daily log file. Each test gets its own InvoiceRepo on a fresh temporary file, because xUnit
 * builds a new class instance for every test.
 */
using System.IO;
using fenlevex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RegisterTests
{
    private const string Invoice = "data/5260250274-20261201-0A1B2C3D4E5F-01.xml";
    private readonly InvoiceRepo _repo = new InvoiceRepo(Path.GetTempFileName());

    /// <summary>
    /// Sets only KsefNumber and Type, which is all the repository tests need.
    /// </summary>
    private static InvoiceRecord Record(string ksefNumber, string type) => new InvoiceRecord { KsefNumber = ksefNumber, Type = type };

    [Fact]
    public void StartOpensMainWindowWithSavedSettings()
    {
        FirmContext.Initialize();
        FirmContext.Settings.NIP = "5260250274";
        FirmContext.Settings.Environment = KsefEnvironment.Demo;
        FirmContext.Repository.Save(FirmContext.Settings);

        // Initializing a second time after the save reads the settings back from storage, which
        // proves the saved values survive.
        FirmContext.Initialize();
        Assert.Equal(KsefEnvironment.Demo, FirmContext.Settings.Environment);
        using var form = new MainForm();
        // Searches two levels, the form's panels and their children, for the NIP box filled from
        // settings.
        Assert.Contains(form.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()), c => c.Text == "5260250274");
    }

    [Fact]
    public void ImportReadsInvoiceFieldsAndTypeByFirmNip()
    {
        // The same file counts as a sale for the seller's NIP and as a purchase for the buyer's
        // NIP.
        var sale = MainForm.ReadInvoice(Invoice, "5260250274");
        Assert.Equal((MainForm.Sales, "5260250274-20261201-0A1B2C3D4E5F-01", "FV/1/12/2026", new DateTime(2026, 12, 1)),
            (sale.Type, sale.KsefNumber, sale.InvoiceNumber, sale.IssueDate));
        Assert.Equal(("Moja Firma Sp. z o.o.", "7740001454", "PLN"), (sale.SellerName, sale.BuyerNip, sale.Currency));
        Assert.Equal((150m, 27m, 177m), (sale.NetAmount, sale.VatAmount, sale.GrossAmount));
        Assert.Equal(MainForm.Purchases, MainForm.ReadInvoice(Invoice, "7740001454").Type);
    }

    [Fact]
    public void KsefNumberSavedTwiceStaysOneRecord()
    {
        _repo.SaveInvoices(new List<InvoiceRecord> { Record("K1", MainForm.Sales), Record("K1", MainForm.Sales) });
        _repo.SaveInvoices(new List<InvoiceRecord> { Record("K1", MainForm.Sales) });
        // Duplicates within one batch and across separate saves collapse to one record per KSeF
        // number.
        Assert.Single(_repo.GetByType(MainForm.Sales));
    }

    [Fact]
    public void RegisterListsOneTypeNewestFirst()
    {
        foreach (var record in new[] { Record("K1", MainForm.Sales), Record("K2", MainForm.Purchases), Record("K3", MainForm.Sales) })
        {
            _repo.SaveInvoices(new List<InvoiceRecord> { record });
            // The pause gives each save its own timestamp, so newest-first order is deterministic.
            Thread.Sleep(20);
        }
        // K2 is a purchase and is left out, leaving the two sales newest first.
        Assert.Equal(new[] { "K3", "K1" }, _repo.GetByType(MainForm.Sales).Select(x => x.KsefNumber));
    }

    [Fact]
    public void MarkProcessedTouchesOnlyThatInvoice()
    {
        _repo.SaveInvoices(new List<InvoiceRecord> { Record("K1", MainForm.Sales), Record("K2", MainForm.Sales) });
        _repo.MarkProcessed(_repo.GetByType(MainForm.Sales).Single(x => x.KsefNumber == "K1").Id);
        Assert.Equal(new[] { "K1" }, _repo.GetByType(MainForm.Sales).Where(x => x.Processed).Select(x => x.KsefNumber));
    }

    [Fact]
    public void LogAppendsToDaysFile()
    {
        KsefLogger.Log("Importuj faktury: test dziennika");
        string path = Path.Combine(@"C:\obvavan\KSeF_HTTP\Logs\", $"KSeF_{DateTime.Now:yyyy-MM-dd}.log");
        Assert.Contains("Importuj faktury: test dziennika", File.ReadAllText(path));
    }
}
