/*
 * xUnit tests for UPO rendering and for loading certificates from a PFX file in the data folder.
 * They check that UPO values are HTML-encoded, that non-XML input gives an empty string, and that
 * MainForm.LoadCertificate uses and fills only the current environment's password and slot.
 */
using System.IO;
using fenlevex;
using Xunit;

public class UpoCertificateTests
{
    private const string Pfx = "data/firma.pfx";

    [Fact]
    public void UpoShowsItsFieldsEncodedAndNotXmlGivesEmpty()
    {
        string html = UpoVisualizer.GenerateHtmlFromUpo(@"<Potwierdzenie xmlns=""http://upo.schematy.mf.gov.pl/KSeF/v4-3"">
            <NumerReferencyjnySesji>20261201-SE-1</NumerReferencyjnySesji><Dokument><NipSprzedawcy>5260250274</NipSprzedawcy>
            <NumerKSeFDokumentu>KSEF-123</NumerKSeFDokumentu><NumerFaktury>FV/1&lt;b&gt;</NumerFaktury></Dokument></Potwierdzenie>");
        Assert.Contains("<td>20261201-SE-1</td>", html);
        Assert.Contains("<td>KSEF-123</td>", html);
        // After XML parsing the number is FV/1<b>, so seeing it encoded again proves the HTML
        // escapes values.
        Assert.Contains("<td>FV/1&lt;b&gt;</td>", html);
        Assert.Equal("", UpoVisualizer.GenerateHtmlFromUpo("to nie jest xml"));
    }

    [Fact]
    public void CertificateIsReadWithEnvironmentPasswordIntoItsSlotOnly()
    {
        // The Test password is set but must be ignored, because with Demo selected only
        // CertD_PfxPassword is used.
        var settings = new AppSettings { Environment = KsefEnvironment.Demo, CertT_PfxPassword = "inne", CertD_PfxPassword = "haslo" };
        var info = MainForm.LoadCertificate(settings, Pfx);
        Assert.Contains("CN=Firma Testowa", info.Subject);
        Assert.True(info.HasPrivateKey);
        Assert.Equal(File.ReadAllBytes(Pfx), settings.CertD_Pfx);
        Assert.Null(settings.CertT_Pfx);
        Assert.Null(settings.CertP_Pfx);
    }

    [Fact]
    public void WrongPasswordThrowsAndKeepsNothing()
    {
        var settings = new AppSettings { Environment = KsefEnvironment.Production, CertP_PfxPassword = "zle" };
        // With Production selected, the P password is the one checked, and it is wrong here.
        Assert.ThrowsAny<Exception>(() => MainForm.LoadCertificate(settings, Pfx));
        Assert.Null(settings.CertP_Pfx);
    }
}
