/*
 * xUnit tests for the FA(3) file service, the schema validator, the invoice stylesheet transform
 * and the XML resolver, run against a local HTTP server that is reached through the http_proxy
 * variable. CrdServer is a class fixture, so one server process serves every test in Fa3Tests,
 * while each test's constructor resets the proxy. The tests share fixed local paths for the
 * schema, stylesheet and cache, so each one relies on what earlier forced downloads left there.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using fenlevex;
using Xunit;

/// <summary>
/// Starts the crd.gov.pl stand-in (stubs/crd_server.py) and points the proxy setting at it.
/// </summary>
public sealed class CrdServer : IDisposable
{
    /// <summary>
    /// Resolves to a stubs folder four levels above the test binaries; it holds both the server
    /// script and the files the tests compare against.
    /// </summary>
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    public readonly string Proxy;
    private readonly Process _server;

    public CrdServer()
    {
        // Binding to port 0 lets the system choose a free port. The listener is stopped at once so
        // the script can bind that same number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _server = Process.Start(new ProcessStartInfo("python3", $"\"{Stubs}/crd_server.py\" {port}") { UseShellExecute = false, RedirectStandardError = true })!;
        // Polls up to 50 times, 100 ms apart, so it waits about five seconds at most. If the
        // server never listens, the constructor carries on and the tests fail on their requests.
        for (int i = 0; i < 50 && !Listening(port); i++) Thread.Sleep(100);
        Proxy = "http://127.0.0.1:" + port;
        FirmContext.Initialize();
    }

    private static bool Listening(int port)
    {
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>
    /// Kills the python process when xUnit disposes the fixture after the class's tests.
    /// </summary>
    public void Dispose() => _server.Kill();
}

public class Fa3Tests : IClassFixture<CrdServer>
{
    private const string SchemaPath = @"C:\obvavan\FA3_schema.xsd";
    private static readonly string Invoice = File.ReadAllText("data/5260250274-20261201-0A1B2C3D4E5F-01.xml");
    private static readonly byte[] StubSchema = File.ReadAllBytes(CrdServer.Stubs + "/crd/wzor/2025/06/25/13775/schemat.xsd");
    private readonly Fa3Service _fa3 = new Fa3Service();

    public Fa3Tests(CrdServer server)
    {
        // xUnit builds a new instance per test, so this undoes the unreachable proxy that
        // UnreachableServerFallsBackToFiles sets.
        Environment.SetEnvironmentVariable("http_proxy", server.Proxy);
    }

    [Fact]
    public async Task ForcedUpdateFetchesFilesIntoDatabase()
    {
        var (schema, styl) = await _fa3.EnsureFa3FilesAsync(forceUpdate: true);
        // The forced download must return exactly the server's schema bytes, store them in the
        // database, and write the stylesheet to the local path that PreviewInvoice reads.
        Assert.Equal(StubSchema, schema);
        var stored = _fa3.GetFa3FilesFromDb();
        Assert.Equal(schema, stored.schema);
        Assert.Equal(styl, stored.styl);
        Assert.Equal(styl, File.ReadAllBytes(@"C:\obvavan\FA3_styl.xsl"));
    }

    [Fact]
    public async Task DailyRuleSkipsDownloadUnlessForced()
    {
        await _fa3.EnsureFa3FilesAsync(forceUpdate: true);
        // Overwriting the local schema shows where data comes from: an unforced call returns this
        // text, so nothing was downloaded, while a forced call brings back the server's bytes.
        File.WriteAllText(SchemaPath, "<lokalny/>");
        Assert.Equal("<lokalny/>", System.Text.Encoding.UTF8.GetString((await _fa3.EnsureFa3FilesAsync()).schema));
        Assert.Equal(StubSchema, (await _fa3.EnsureFa3FilesAsync(forceUpdate: true)).schema);
    }

    [Fact]
    public async Task UnreachableServerFallsBackToFiles()
    {
        await _fa3.EnsureFa3FilesAsync(forceUpdate: true);
        File.WriteAllText(SchemaPath, "<lokalny/>");
        // Points the proxy at a port where the test expects no listener, so every download fails.
        Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:9");
        // With the server unreachable, a forced update falls back to the local file instead of
        // throwing.
        Assert.Equal("<lokalny/>", System.Text.Encoding.UTF8.GetString((await _fa3.EnsureFa3FilesAsync(forceUpdate: true)).schema));
        File.Delete(SchemaPath);
        // With neither the server nor the local file available, the update throws, yet the
        // database still holds the content from the last fallback.
        await Assert.ThrowsAnyAsync<Exception>(() => _fa3.EnsureFa3FilesAsync(forceUpdate: true));
        Assert.Equal("<lokalny/>", System.Text.Encoding.UTF8.GetString(_fa3.GetFa3FilesFromDb().schema!));
    }

    [Fact]
    public async Task ValidatorAcceptsInvoiceAndReportsSchemaErrors()
    {
        await _fa3.EnsureFa3FilesAsync(forceUpdate: true);
        Assert.True(KsefValidator.ValidateFa3(Invoice, out string errors), errors);
        // Removing P_2, or writing P_1 as day.month.year, makes validation fail with that element
        // named in errors. Unparsable XML also fails, with Wyjątek in errors rather than a thrown
        // exception.
        Assert.False(KsefValidator.ValidateFa3(Invoice.Replace("<P_2>FV/1/12/2026</P_2>", ""), out errors));
        Assert.Contains("P_2", errors);
        Assert.False(KsefValidator.ValidateFa3(Invoice.Replace("2026-12-01<", "01.12.2026<"), out errors));
        Assert.Contains("P_1", errors);
        Assert.False(KsefValidator.ValidateFa3("<Faktura>", out errors));
        Assert.Contains("Wyjątek", errors);
    }

    [Fact]
    public async Task PreviewShowsInvoiceThroughImportedStylesheet()
    {
        await _fa3.EnsureFa3FilesAsync(forceUpdate: true);
        string html = KsefVisualizer.TransformXmlWithXsl(Invoice, await KsefXslManager.PrepareXslAsync(@"C:\obvavan\FA3_styl.xsl"), "KSEF-123");
        // Both the KSeF number passed in and the text of the stylesheet's imported shared template
        // must reach the HTML.
        Assert.Contains("KSEF-123", html);
        Assert.Contains("Klient S.A., NIP 7740001454", html);
        Assert.Contains("Wizualizacja wspólnymi szablonami KSeF.", html);
        string scripted = Path.Combine(Path.GetTempPath(), "skrypt.xsl");
        // A stylesheet with an msxsl:script block must make the transform throw rather than run
        // the embedded C#.
        File.WriteAllText(scripted, @"<xsl:stylesheet version=""1.0"" xmlns:xsl=""http://www.w3.org/1999/XSL/Transform"" xmlns:msxsl=""urn:schemas-microsoft-com:xslt"" xmlns:u=""urn:u"">
            <msxsl:script language=""C#"" implements-prefix=""u"">public string f() { return ""skrypt""; }</msxsl:script><xsl:template match=""/""><xsl:value-of select=""u:f()""/></xsl:template></xsl:stylesheet>");
        Assert.ThrowsAny<Exception>(() => KsefVisualizer.TransformXmlWithXsl(Invoice, scripted, "KSEF-123"));
    }

    [Fact]
    public void ResolverCachesFilesAndStandsInOffline()
    {
        var resolver = new KsefXmlResolver();
        string Read(string url)
        {
            using var reader = new StreamReader((Stream)resolver.GetEntity(new Uri(url), null, null));
            return reader.ReadToEnd();
        }
        // The cache entry for the shared template is deleted first so that the first read has to
        // go to the server.
        string cached = Path.Combine(@"C:\obvavan\xmlcache\", "szablony.xsl");
        File.Delete(cached);
        Assert.Contains("Stopka", Read("http://crd.gov.pl/xml/wspolne/szablony.xsl"));
        // Once the cache file exists, its content is returned in place of the server's.
        File.WriteAllText(cached, "<z-pamieci/>");
        Assert.Equal("<z-pamieci/>", Read("http://crd.gov.pl/xml/wspolne/szablony.xsl"));
        // An unknown schema URL yields an empty XML Schema document rather than an error.
        Assert.Equal("<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"></xs:schema>", Read("http://crd.gov.pl/brak/inny.xsd"));
    }
}
